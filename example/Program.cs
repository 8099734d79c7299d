/*
 * Drives the activation library end to end in a fixed order of numbered steps. It prints library
 * and runtime versions and saves contact details, then reads them back into a fresh instance and
 * writes that copy as JSON and XML into the output folder. It shows the four key search settings
 * and applies the licence files named after the folder. Last, it lists the Sentinel and Guardant
 * keys and packs both services' C2V data into request.zip. It returns 2 when no folder is given
 * and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace SelroLia.Activation.Example
{
    // Plays the host application's part: calls the activation library the way the CAD does.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SelroLia.Activation.Example <folder> [licence file ...]");
                return 2;
            }
            // CreateDirectory returns the folder whether or not it already existed, and FullName
            // resolves a relative argument against the current directory.
            string folder = Directory.CreateDirectory(args[0]).FullName;

            Console.WriteLine("1. Versions");
            Console.WriteLine($"   activation {ContactInfo.GetAssemblyVersion()}, hasp_windows_46113.dll {ContactInfo.GetHaspDllVersion()}, " +
                $"Sentinel runtime {HaspService.GetHaspVersionSafe()}, Guardant API {GuardantService.GetApiVersion()}");

            Console.WriteLine("2. Contact details");
            // Saves through a throwaway instance, so the lines below print what Load returns from
            // the store rather than these literal values.
            new ContactInfo { Organization = " Northwind Labs ", FirstName = "Ivan", Patronymic = "Ivanovich", LastName = "Petrov ", Mail = "ivan@example.com" }.Save();
            var contact = new ContactInfo();
            contact.Load();
            Console.WriteLine("   " + contact.ToLetterSubject());
            Console.WriteLine(contact.ToLetterContent());
            using (var json = File.Create(Path.Combine(folder, "contact.json")))
                contact.SaveJson(json);
            using (var xml = File.Create(Path.Combine(folder, "contact.xml")))
                contact.SaveXml(xml);

            Console.WriteLine("3. Key search settings");
            var options = new SearchOptions();
            options.Load();
            // Pairs a printable label with each of the four settings so one loop can print them
            // all.
            var items = new Dictionary<string, SearchOptionsItem> { ["CurrentUser"] = options.CurrentUser, ["LocalMachine"] = options.LocalMachine,
                ["CurrentUserForProduct"] = options.CurrentUserForProduct, ["LocalMachineForProduct"] = options.LocalMachineForProduct };
            foreach (var item in items)
                Console.WriteLine($"   {item.Key}: type {item.Value.KeyType}, key '{item.Value.KeyIdAsString}', address '{item.Value.Address}'");
            if (options.IsProductSet)
                Console.WriteLine($"   product {options.ProductRegistryPath} ({options.ProductName})");

            Console.WriteLine("4. Licence files");
            // args[0] is the folder, so only the later arguments are licence files; with none the
            // loop does nothing.
            foreach (string file in args.Skip(1))
            {
                try
                {
                    // Lowercasing makes .JSON or .V2C match too: .json goes to Guardant, .v2c and
                    // .h2h go to Sentinel, and any other extension is skipped silently.
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    if (extension == ".json")
                        Console.WriteLine($"   {file}: {GuardantService.ApplyV2C(file)}, key {GuardantService.GetKeyInfoFromV2CSafe(file)}");
                    else if (extension == ".v2c" || extension == ".h2h")
                        Console.WriteLine($"   {file}: {HaspService.ApplyV2C(file)}, key {HaspService.GetKeyInfoFromV2CSafe(file)}");
                }
                catch (Exception e)
                {
                    // A failing file only prints its message, and the loop goes on with the next
                    // one.
                    Console.WriteLine($"   {file}: {e.Message}");
                }
            }

            Console.WriteLine("5. Keys on this machine");
            // Both services append to one shared list, so Sentinel keys print before Guardant
            // keys.
            var keys = new List<KeyInfo>();
            HaspService.GetKeys(keys);
            GuardantService.GetKeys(keys);
            foreach (KeyInfo key in keys)
                Console.WriteLine("   " + key);

            Console.WriteLine("6. Request for the vendor");
            string request = Path.Combine(folder, "request.zip");
            // File.Delete does not throw for a missing file; removing an earlier request lets
            // ZipFile.Create start an empty archive.
            File.Delete(request);
            using (ZipFile zip = ZipFile.Create(request))
            {
                Console.WriteLine($"   Sentinel: {HaspService.SaveC2V(zip)}, Guardant: {GuardantService.SaveC2V(zip, null, false)}");
                // Lists whatever entries the archive holds after both SaveC2V calls.
                foreach (ZipEntry entry in zip)
                    Console.WriteLine($"   {request}: {entry.Name}");
            }
            return 0;
        }
    }
}
