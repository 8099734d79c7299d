/*
 * Helpers give tests an emptied folder named by an environment variable and scratch text files
 * under HOME.
 */
using System;
using System.IO;
using Xunit;

namespace Security.Tests
{
    // Empties a folder that the test run points a setting at (the stand-ins' stores).
    internal static class TestStore
    {
        public static string Clear(string variable)
        {
            string dir = Environment.GetEnvironmentVariable(variable);
            // Refuses any folder outside the temp path before recursively deleting its contents
            // and recreating it empty.
            Assert.StartsWith(Path.GetTempPath(), dir);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string TempFile(string name, string text)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("HOME"), name);
            // Overwrites any existing file of that name.
            File.WriteAllText(path, text);
            return path;
        }
    }
}
