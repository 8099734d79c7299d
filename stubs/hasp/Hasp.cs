// Stand-in for the Sentinel LDK runtime (its .NET API Aladdin.HASP, the licence manager and the keys),
// which can't be had here: only what HaspService and HaspEx call. Not the vendor's code.
// Keys live in the folder named by HASP_STUB_STORE, else ~/.hasp_stub: one <id>.xml a key, holding the
// hasp element of the V2C that installed it. Login always refuses: the licence check stays in force.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Aladdin.HASP
{
    public enum HaspStatus
    {
        StatusOk = 0,
        InvalidParameter,
        KeyIdNotFound,
        DriverTooOld,
        InvalidFile,
        FeatureNotFound,
        InternalError,
    }

    public class HaspFeature
    {
        /// <summary>
        /// The feature number is dropped in this stub, whereas the Sentinel API's HaspFeature keeps
        /// it so that Login targets that feature.
        /// </summary>
        public HaspFeature(int feature)
        {
        }
    }

    public class Hasp : IDisposable
    {
        public Hasp(HaspFeature feature)
        {
        }

        // The licence check: the stand-in lets nobody in.
        public HaspStatus Login(string vendorCode)
        {
            return HaspStatus.FeatureNotFound;
        }

        public void Dispose()
        {
        }

        private static string Version => typeof(Hasp).Assembly.GetName().Version.ToString(2);

        private static string StoreDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("HASP_STUB_STORE");
                if (String.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hasp_stub");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string KeyPath(string id) => Path.Combine(StoreDir, id + ".xml");

        private static string Fingerprint()
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)));
        }

        private static XDocument TryParse(string xml)
        {
            try
            {
                return XDocument.Parse(xml);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The stored key that the scope (<haspscope><hasp id="..."/></haspscope>) names, or null.
        private static XElement ScopedKey(string scope)
        {
            string id = TryParse(scope)?.Root?.Element("hasp")?.Attribute("id")?.Value;
            return id != null && File.Exists(KeyPath(id)) ? XElement.Load(KeyPath(id)) : null;
        }

        private static XElement Wrap(XElement key, params object[] more) =>
            new XElement("hasp_info", new XElement("haspscope", new XElement("vendor", key)), more);

        /// <summary>
        /// The vendor code is ignored here, while the Sentinel runtime rejects an invalid vendor
        /// code with its own status.
        /// </summary>
        public static HaspStatus GetInfo(string scope, string format, string vendorCode, ref string info)
        {
            XElement root = TryParse(format)?.Root;
            if (root == null)
                return HaspStatus.InvalidParameter;

            string kind = (string)root.Attribute("format") ?? (string)root.Attribute("root");
            XElement result;
            if (kind == "host_fingerprint")
                result = new XElement("hasp_info", new XElement("host_fingerprint", Fingerprint()));
            else if (kind == "updateinfo")
            {
                XElement key = ScopedKey(scope);
                if (key == null)
                    return HaspStatus.KeyIdNotFound;
                result = Wrap(key, new XElement("host_fingerprint", Fingerprint()));
            }
            else if (kind == "location")
                result = new XElement("location", new XElement("license_manager",
                    new XAttribute("id", Fingerprint()), new XAttribute("time", DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
                    new XElement("hostname", Environment.MachineName), new XElement("version", Version),
                    new XElement("host_fingerprint", Fingerprint())));
            else if (kind == "hasp_info" && root.Element("license_manager") != null)
                result = new XElement("hasp_info", new XElement("license_manager", new XElement("version", Version)));
            else if (kind == "hasp_info" && root.Element("hasp") != null)
                result = new XElement("hasp_info", Directory.GetFiles(StoreDir, "*.xml").OrderBy(f => f).Select(XElement.Load));
            else
                return HaspStatus.InvalidParameter;

            info = result.ToString();
            return HaspStatus.StatusOk;
        }

        public static HaspStatus Update(string update, ref string ack)
        {
            XElement key = TryParse(update)?.Root;
            if (key?.Name != "hasp_info")
                return HaspStatus.InvalidFile;
            key = key.Element("haspscope")?.Element("vendor")?.Element("hasp");
            string id = (string)key?.Attribute("id");
            if (String.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return HaspStatus.InvalidFile;

            var stored = new XElement("hasp", new XAttribute("id", id),
                new XAttribute("type", (string)key.Attribute("type") ?? "HASP-SL"),
                new XAttribute("version", (string)key.Attribute("version") ?? Version),
                key.Elements("feature"));
            stored.Save(KeyPath(id));
            ack = new XElement("ack", new XElement("hasp", new XAttribute("id", id))).ToString();
            return HaspStatus.StatusOk;
        }

        public static HaspStatus Transfer(string action, string scope, string vendorCode, string recipient, ref string info)
        {
            XElement key = ScopedKey(scope);
            if (key == null)
                return HaspStatus.KeyIdNotFound;

            XElement location = TryParse(recipient)?.Root;
            if (location?.Name != "location" || location.Element("license_manager") == null)
                return HaspStatus.InvalidParameter;

            File.Delete(KeyPath((string)key.Attribute("id")));
            info = Wrap(key, new XElement("recipient",
                new XElement("hostname", (string)location.Element("license_manager").Element("hostname")))).ToString();
            return HaspStatus.StatusOk;
        }
    }
}
