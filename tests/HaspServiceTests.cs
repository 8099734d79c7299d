/*
 * Checks HaspService and HaspEx against a store cleared before each test: every key is applied as
 * a V2C XML document with one vendor scope around the given hasp elements. The tests then check
 * login refusal after the version check, the C2V archive, key listing with its trial and obsolete
 * rules, key details read from V2C files, and moving a key to another host through a recipient
 * archive.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aladdin.HASP;
using ICSharpCode.SharpZipLib.Zip;
using SelroLia.Activation;
using Xunit;

namespace Security.Tests
{
    public class HaspServiceTests
    {
        public HaspServiceTests()
        {
            TestStore.Clear("HASP_STUB_STORE");
        }

        /// <summary>
        /// Only the hasp fragment changes between tests; root, scope and vendor stay fixed.
        /// </summary>
        private static string V2C(string hasp) =>
            $"<?xml version=\"1.0\" encoding=\"UTF-8\" ?><hasp_info><haspscope><vendor id=\"46113\">{hasp}</vendor></haspscope></hasp_info>";

        private static string Apply(string name, string hasp)
        {
            string file = TestStore.TempFile(name, V2C(hasp));
            // Apply asserts success and returns the file path so a test can read the same file
            // back later.
            Assert.Equal(HaspStatus.StatusOk, HaspService.ApplyV2C(file));
            return file;
        }

        private static List<string> Keys(bool slOnly = false)
        {
            var keys = new List<KeyInfo>();
            HaspService.GetKeys(keys, slOnly);
            return keys.Select(k => $"{k.Id}:{k.IsHardware}:{k.IsObsolete}").ToList();
        }

        [Fact]
        public void LoginIsRefusedAfterTheVersionCheck()
        {
            Apply("sl.v2c", "<hasp id=\"111\"><feature id=\"1\" /></hasp>");
            Assert.Equal(HaspStatus.StatusOk, HaspService.ValidateVersion());
            Assert.True(HaspService.GetHaspVersionSafe() >= new System.Version(18, 0));
            // Login for features 0 and 1 is refused with FeatureNotFound even though the version
            // check passed.
            Assert.Equal(HaspStatus.FeatureNotFound, HaspService.Login(new[] { 0, 1 }));
        }

        [Fact]
        public void SaveC2VWritesTheFingerprintAndOneRequestPerKey()
        {
            Apply("sl.v2c", "<hasp id=\"111\" />");
            Apply("hl.v2c", "<hasp id=\"222\" type=\"HASP-HL\" version=\"4.0\" />");

            using (ZipFile zip = ZipFile.Create(Path.Combine(System.Environment.GetEnvironmentVariable("HOME"), "sentinel.zip")))
            {
                Assert.True(HaspService.SaveC2V(zip));
                // One C2V per key, named by its decimal id, plus the host fingerprint.
                Assert.Equal(new[] { "111.c2v", "222.c2v", "host_fingerprint.c2v" }, zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n));
            }
            Assert.NotEmpty(HaspService.GetFingerPrint());
        }

        [Fact]
        public void ApplyV2CInstallsKeysAndRefusesOtherDocuments()
        {
            string file = Apply("sl.v2c", "<hasp id=\"111\" />");
            // HaspEx.Update takes the XML text itself rather than a file path, and adds key 333
            // beside 111.
            Assert.Equal(HaspStatus.StatusOk, HaspEx.Update(V2C("<hasp id=\"333\" />")));
            Assert.Equal(new[] { "111:False:False", "333:False:False" }, Keys());

            // A document whose root is not hasp_info is refused with InvalidFile and installs
            // nothing.
            Assert.Equal(HaspStatus.InvalidFile, HaspService.ApplyV2C(TestStore.TempFile("other.v2c", "<location />")));

            KeyInfo key = HaspService.GetKeyInfoFromV2C(file);
            Assert.Equal("111", key.StringId);
            Assert.False(key.IsGuardant);
            // Well-formed XML with another root gives null, while malformed XML throws
            // XmlException, which the Safe variant turns into null.
            Assert.Null(HaspService.GetKeyInfoFromV2C(TestStore.TempFile("root.v2c", "<other><haspscope /></other>")));
            string broken = TestStore.TempFile("broken.v2c", "<hasp_info><haspscope>");
            Assert.ThrowsAny<System.Xml.XmlException>(() => HaspService.GetKeyInfoFromV2C(broken));
            Assert.Null(HaspService.GetKeyInfoFromV2CSafe(broken));
        }

        [Fact]
        public void GetKeysLeavesOutTrialKeysAndMarksOldHlKeysObsolete()
        {
            Apply("sl.v2c", "<hasp id=\"111\" />");
            // Type HASP-HL marks a key hardware, matched without regard to case as key 333 shows;
            // version 3.25 is marked obsolete and 4.0 is not.
            Apply("old.v2c", "<hasp id=\"222\" type=\"HASP-HL\" version=\"3.25\" />");
            Apply("hl.v2c", "<hasp id=\"333\" type=\"hasp-hl\" version=\"4.0\" />");
            // A feature whose licence_type is trial drops the key from the list, while perpetual
            // keeps it.
            Apply("trial.v2c", "<hasp id=\"444\"><feature id=\"0\"><license><license_type>trial</license_type></license></feature></hasp>");
            Apply("perpetual.v2c", "<hasp id=\"555\"><feature id=\"0\"><license><license_type>perpetual</license_type></license></feature></hasp>");

            Assert.Equal(new[] { "111:False:False", "222:True:True", "333:True:False", "555:False:False" }, Keys());
            // slOnly keeps only the software keys, 111 and 555.
            Assert.Equal(new[] { "111:False:False", "555:False:False" }, Keys(slOnly: true));
        }

        [Fact]
        public void RehostMovesTheKeyToTheRecipient()
        {
            Apply("sl.v2c", "<hasp id=\"111\" />");
            string home = System.Environment.GetEnvironmentVariable("HOME");
            // The rehost result goes to a .h2h file named by the key id.
            string recipientZip = Path.Combine(home, "recipient.zip"), result = Path.Combine(home, "111.h2h");
            using (ZipFile zip = ZipFile.Create(recipientZip))
                Assert.True(HaspService.SaveRecipient(zip));
            // GetRecipient returns the recipient data as XML whose root is location.
            Assert.StartsWith("<location>", HaspService.GetRecipient());

            using (var zip = new ZipFile(recipientZip))
                Assert.Equal(HaspStatus.StatusOk, HaspService.Rehost(111, zip, result));
            // After rehost key 111 is gone from this host; the .h2h file reads as a V2C naming key
            // 111, and applying it restores the key.
            Assert.Empty(Keys());
            Assert.Equal("111", HaspService.GetKeyInfoFromV2C(result).StringId);

            Assert.Equal(HaspStatus.StatusOk, HaspService.ApplyV2C(result));
            Assert.Equal(new[] { "111:False:False" }, Keys());
        }

        [Fact]
        public void RehostRefusesAZipWithoutTheRecipientAndAnUnknownKey()
        {
            string home = System.Environment.GetEnvironmentVariable("HOME");
            string emptyZip = Path.Combine(home, "empty.zip"), recipientZip = Path.Combine(home, "recipient.zip");
            using (ZipFile zip = ZipFile.Create(emptyZip))
            {
                // The archive holds only a directory entry, so it is a valid zip with no recipient
                // data, which Rehost refuses with InvalidFile.
                zip.BeginUpdate();
                zip.AddDirectory("nothing");
                zip.CommitUpdate();
            }
            using (var zip = new ZipFile(emptyZip))
                Assert.Equal(HaspStatus.InvalidFile, HaspService.Rehost(111, zip, Path.Combine(home, "none.h2h")));

            using (ZipFile zip = ZipFile.Create(recipientZip))
                Assert.True(HaspService.SaveRecipient(zip));
            using (var zip = new ZipFile(recipientZip))
                Assert.NotEqual(HaspStatus.StatusOk, HaspService.Rehost(999, zip, Path.Combine(home, "none.h2h")));
            Assert.False(File.Exists(Path.Combine(home, "none.h2h")));
        }
    }
}
