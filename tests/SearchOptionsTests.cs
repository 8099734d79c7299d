/*
 * Tests cover SearchOptions and SearchOptionsItem: a save and load round trip with change
 * detection against a copy, key-ID text that is hex or decimal by key type, reading the "Key Type"
 * word from a registry value, merging and removing item values in a test registry subkey, and the
 * product registry path read from a CAD ini. That last test runs inside a separate AppDomain whose
 * base folder sits below the CAD's Bin64.
 */
using System;
using System.IO;
using Microsoft.Win32;
using SelroLia.Activation;
using Xunit;

namespace Security.Tests
{
    public class SearchOptionsTests
    {
        private const string TestKey = @"Software\Security.Tests\SearchOptions";

        [Fact]
        public void SaveThenLoadKeepsTheSettingsAndHasChangesForSaveSeesEdits()
        {
            var options = new SearchOptions();
            options.CurrentUser.KeyType = SearchOptionsKeyType.Guardant;
            options.CurrentUser.KeyIdAsString = "1A2B";
            options.CurrentUser.Address = "keys.example";
            options.Save();

            var loaded = new SearchOptions();
            loaded.Load();
            Assert.Equal(options.CurrentUser, loaded.CurrentUser);
            Assert.Equal(0x1A2B, loaded.CurrentUser.KeyID);

            // With null to compare against, changes are always reported; against a Copy, none are
            // reported until a field is edited.
            Assert.True(loaded.HasChangesForSave(null));
            SearchOptions original = loaded.Copy();
            Assert.False(loaded.HasChangesForSave(original));
            loaded.CurrentUser.Address = "other.example";
            Assert.True(loaded.HasChangesForSave(original));
        }

        [Fact]
        public void KeyIdIsHexExceptForSentinelKeys()
        {
            // Under Guardant the text is trimmed and read as hex, so " ff " gives 255 and renders
            // back as upper-case "FF"; non-hex text throws.
            var item = new SearchOptionsItem { KeyType = SearchOptionsKeyType.Guardant, KeyIdAsString = " ff " };
            Assert.Equal(255, item.KeyID);
            Assert.Equal("FF", item.KeyIdAsString);
            Assert.ThrowsAny<Exception>(() => item.KeyIdAsString = "xyz");

            // Switching to Hasp shows the same 255 in decimal, so hex text such as "ff" is
            // rejected.
            item.KeyType = SearchOptionsKeyType.Hasp;
            Assert.Equal("255", item.KeyIdAsString);
            Assert.ThrowsAny<Exception>(() => item.KeyIdAsString = "ff");

            // Empty text means KeyID 0, and 0 renders back as empty text.
            item.KeyIdAsString = "";
            Assert.Equal(0, item.KeyID);
            Assert.Equal("", item.KeyIdAsString);
        }

        /// <summary>
        /// "Sentinel" maps to Hasp, an empty word to Auto, upper-case "GUARDANT" is still accepted,
        /// and an unknown word gives NotSet.
        /// </summary>
        [Theory]
        [InlineData("Sentinel", SearchOptionsKeyType.Hasp)]
        [InlineData("", SearchOptionsKeyType.Auto)]
        [InlineData("GUARDANT", SearchOptionsKeyType.Guardant)]
        [InlineData("floppy", SearchOptionsKeyType.NotSet)]
        public void TryLoadReadsTheTypeWords(string word, SearchOptionsKeyType expected)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TestKey))
            {
                key.SetValue("Key Type", word);
                var item = new SearchOptionsItem();
                item.TryLoad(key);
                Assert.Equal(expected, item.KeyType);
            }
        }

        [Fact]
        public void TryLoadKeepsValuesAlreadySetAndApplyRemovesUnsetOnes()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TestKey))
            {
                // Apply writes Hasp, 77 and "srv"; TryLoad then fills KeyID and Address but keeps
                // the Guardant type already set on the item.
                new SearchOptionsItem { KeyType = SearchOptionsKeyType.Hasp, KeyID = 77, Address = "srv" }.Apply(key);

                var item = new SearchOptionsItem { KeyType = SearchOptionsKeyType.Guardant };
                item.TryLoad(key);
                Assert.Equal(SearchOptionsKeyType.Guardant, item.KeyType);
                Assert.Equal(77, item.KeyID);
                Assert.Equal("srv", item.Address);

                // Applying a default item deletes every value, leaving the key with no value
                // names.
                new SearchOptionsItem().Apply(key);
                Assert.Empty(key.GetValueNames());
            }
        }

        // The CAD's layout: <root>/Bin64/<cad>.exe and .ini, the activation assembly in <root>/Bin64/<folder>.
        [Fact]
        public void ProductRegistryPathComesFromTheCadIni()
        {
            string bin64 = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "cad", "Bin64");
            string folder = Directory.CreateDirectory(Path.Combine(bin64, "Activation")).FullName;
            File.WriteAllText(Path.Combine(bin64, "NorthCad.exe"), "");
            // The spaces around "company = Northwind" must be trimmed for the expected path to
            // match.
            File.WriteAllText(Path.Combine(bin64, "NorthCad.ini"), "[Settings]\r\n company = Northwind \r\nRegistryName=NorthCad 2025\r\n");
            // Both assemblies go into Activation so the new domain, based there, loads them from
            // beside the CAD.
            foreach (string assembly in new[] { typeof(SearchOptions).Assembly.Location, typeof(SearchOptionsTests).Assembly.Location })
                File.Copy(assembly, Path.Combine(folder, Path.GetFileName(assembly)), true);

            AppDomain domain = AppDomain.CreateDomain("cad", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                // The callback runs inside the domain and returns its string through SetData, read
                // back here with GetData.
                domain.DoCallBack(ReadProductRegistryPath);
                Assert.Equal(@"SOFTWARE\Northwind\NorthCad 2025", domain.GetData("path"));
            }
            finally
            {
                // Unloading in finally removes the domain even when the assertion fails.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Static and parameterless so it fits the delegate that DoCallBack takes.
        /// </summary>
        private static void ReadProductRegistryPath()
        {
            AppDomain.CurrentDomain.SetData("path", new SearchOptions().ProductRegistryPath);
        }
    }
}
