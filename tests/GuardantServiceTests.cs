/*
 * Checks GuardantService against a store cleared before each test: licences are key=value text,
 * applied from temp files either raw or wrapped in a JSON V2C whose Data is that text in base64,
 * cut into 72-character lines. The tests cover which files install and which are refused, which
 * installed licences count as keys, the exception raised by unhealthy licences, the C2V archive
 * written per key, and reading key details back from a JSON V2C.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using grdlic;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using SelroLia.Activation;
using Xunit;

namespace Security.Tests
{
    public class GuardantServiceTests
    {
        public GuardantServiceTests()
        {
            TestStore.Clear("GRDLIC_STUB_STORE");
        }

        /// <summary>
        /// Builds a healthy licence; extra lines are appended after the fixed ones, which is how
        /// the unhealthy-licence theory adds its fault lines. Internal so GrdlicApiTests can reuse
        /// it.
        /// </summary>
        internal static string Licence(uint licenseId, uint dongleId, string model, string extra = "") =>
            $"licenseId={licenseId}\ndongleId={dongleId}\ndongleModel={model}\nfirmwareState=0x80\nisVtcSupported=1\nisVtcEnabled=1\n{extra}";

        private static string V2C(uint id, string type, string licence)
        {
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(licence));
            // (length + 71) / 72 is the ceiling of length / 72: 100 base64 characters give 2
            // lines, of 72 and 28.
            var lines = Enumerable.Range(0, (base64.Length + 71) / 72).Select(i => base64.Substring(i * 72, Math.Min(72, base64.Length - i * 72)));
            return new JObject { ["Id"] = id, ["Type"] = type, ["MachineName"] = "PC1", ["Data"] = new JArray(lines) }.ToString();
        }

        private static Status Apply(string name, string text) => GuardantService.ApplyV2C(TestStore.TempFile(name, text));

        private static List<string> Keys(bool swOnly = false)
        {
            var keys = new List<KeyInfo>();
            GuardantService.GetKeys(keys, swOnly);
            return keys.Select(k => k.ToString()).OrderBy(k => k).ToList();
        }

        [Fact]
        public void ApiVersionComesFromTheRuntime()
        {
            Assert.Equal(new Version(1, 0), GuardantService.GetApiVersion());
        }

        [Fact]
        public void JsonV2CIsInstalledAndListedAsASoftwareKey()
        {
            // The long comment line makes Data span several 72-character lines.
            string licence = Licence(5, 0x1234, "0x400", "comment=" + new string('x', 100) + "\n");
            Assert.Equal(Status.OK, Apply("dl.json", V2C(5, "UpdateGuardantDL", licence)));
            // A raw licence file that is not JSON installs too.
            Assert.Equal(Status.OK, Apply("raw.lic", Licence(6, 0x80000001, "0x80")));
            Assert.Equal(Status.OK, Apply("trial.lic", Licence(7, 0x777, "0x400", "isTrial=true\n")));

            // Trial licence 7 installs but is not listed; Keys sorts the text so the order is
            // fixed, and swOnly leaves out the hardware key.
            Assert.Equal(new[] { new KeyInfo { Id = 0x1234, IsGuardant = true }.ToString(),
                new KeyInfo { Id = 0x80000001, IsGuardant = true, IsHardware = true }.ToString() }, Keys());
            Assert.Equal(new[] { new KeyInfo { Id = 0x1234, IsGuardant = true }.ToString() }, Keys(swOnly: true));
        }

        [Fact]
        public void ApplyV2CRefusesAnUnknownTypeCorruptDataAndALicenceWithoutId()
        {
            // An unknown Type gives ASSERT_FAILED, while Data that is not valid base64 and a
            // licence without licenseId both give code 15; none of them installs a key.
            Assert.Equal(Status.ASSERT_FAILED, Apply("unknown.json", V2C(5, "UpdateSomething", Licence(5, 1, "0x400"))));
            Assert.Equal((Status)15, Apply("corrupt.json", new JObject { ["Id"] = 5, ["Type"] = "UpdateGuardantDL", ["Data"] = new JArray("bGljZW5%zZUlk") }.ToString()));
            Assert.Equal((Status)15, Apply("noid.lic", "dongleId=5\n"));
            Assert.Empty(Keys());
        }

        [Theory]
        [InlineData("isBroken=1\n")]
        [InlineData("timerError=true\n")]
        [InlineData("firmwareState=0xC0\n")]
        [InlineData("firmwareState=0\n")]
        [InlineData("isVtcEnabled=0\n")]
        public void AnUnhealthyInstalledLicenceRaises(string fault)
        {
            // Each fault is appended to an otherwise healthy licence and makes ApplyV2C throw
            // InvalidOperationException instead of returning a status.
            Assert.Throws<InvalidOperationException>(() => Apply("sick.json", V2C(8, "UpdateGuardantSign", Licence(8, 0x88, "0x80", fault))));
        }

        [Fact]
        public void SaveC2VWritesTheFingerprintAndAnUpdateRequestPerKey()
        {
            Apply("sign.lic", Licence(6, 0x80000001, "0x80"));
            Apply("dl.lic", Licence(5, 0x1234, "0x400"));
            Apply("trial.lic", Licence(7, 0x777, "0x400", "isTrial=1\n"));
            string home = Environment.GetEnvironmentVariable("HOME");

            using (ZipFile zip = ZipFile.Create(Path.Combine(home, "guardant.zip")))
            {
                Assert.True(GuardantService.SaveC2V(zip, "PC1", forTrial: false));
                // One update request per non-trial key, named by the eight-digit hex id, machine
                // name and key type, plus one host fingerprint file; trial licence 7 gets none.
                Assert.Equal(new[] { "00001234_PC1_GuardantDl.c2v.json", "80000001_PC1_GuardantSign.c2v.json", "host_fingerptint_PC1.c2v.json" },
                    zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n));

                var json = JObject.Parse(Encoding.UTF8.GetString(SelroLia.Activation.Utils.ZipUtils.GetBytes(zip, "00001234_PC1_GuardantDl.c2v.json")));
                Assert.Equal("GuardantDL", (string)json["Type"]);
                Assert.Equal("00001234", (string)json["HexId"]);
                var lines = json["Data"].Select(l => (string)l).ToList();
                // Every Data line but the last is exactly 72 characters, the same wrapping V2C
                // uses.
                Assert.True(lines.Count > 1 && lines.Take(lines.Count - 1).All(l => l.Length == 72));
                string request = Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(lines)));
                Assert.Contains("request=update", request);
                // 0x1234 is concatenated as its decimal text, so the request must contain
                // dongleId=4660.
                Assert.Contains("dongleId=" + 0x1234, request);
            }

            using (ZipFile zip = ZipFile.Create(Path.Combine(home, "trial.zip")))
            {
                // With forTrial only the fingerprint is written, and a null machine name falls
                // back to Environment.MachineName.
                Assert.True(GuardantService.SaveC2V(zip, null, forTrial: true));
                Assert.Equal(new[] { $"host_fingerptint_{Environment.MachineName}.c2v.json" }, zip.Cast<ZipEntry>().Select(e => e.Name));
            }
        }

        [Fact]
        public void KeyInfoIsReadFromTheJsonV2C()
        {
            // Data holds only licenseId=1, yet id, machine name and hardware flag come out, taken
            // from the JSON fields and the UpdateGuardantSign type.
            KeyInfo key = GuardantService.GetKeyInfoFromV2C(TestStore.TempFile("sign.json", V2C(0x88, "UpdateGuardantSign", "licenseId=1")));
            Assert.Equal("00000088|PC1|True|True", $"{key.StringId}|{key.MachineName}|{key.IsGuardant}|{key.IsHardware}");

            string raw = TestStore.TempFile("raw.lic", Licence(6, 1, "0x80"));
            // A raw licence is not JSON, so GetKeyInfoFromV2C throws and the Safe variant returns
            // null instead.
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => GuardantService.GetKeyInfoFromV2C(raw));
            Assert.Null(GuardantService.GetKeyInfoFromV2CSafe(raw));
        }
    }
}
