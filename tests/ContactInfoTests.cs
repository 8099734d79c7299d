/*
 * Checks ContactInfo and KeyInfo: trimming on save and reading back, which fields the JSON and XML
 * forms keep, how letter subject and body are built from resource strings, version lookups, and
 * the display text of keys.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using SelroLia.Activation;
using SelroLia.Activation.Properties;
using Xunit;

namespace Security.Tests
{
    public class ContactInfoTests
    {
        private static ContactInfo Sample() => new ContactInfo
        {
            Organization = "Org", FirstName = "Ivan", Patronymic = "Ivanovich", LastName = "Petrov",
            Mail = "ivan@example.com", MachineName = "PC1"
        };

        [Fact]
        public void SaveTrimsEveryFieldAndLoadReadsThemBack()
        {
            // Each field has a different kind of padding (spaces, tab, newline), so Save must trim
            // all of them, and the first assertion checks the object itself was trimmed.
            var info = new ContactInfo { Organization = " Org ", FirstName = "\tIvan", Patronymic = "Ivanovich ", LastName = " Petrov", Mail = " ivan@example.com\n" };
            info.Save();
            Assert.Equal("Org|Ivan|Ivanovich|Petrov|ivan@example.com",
                $"{info.Organization}|{info.FirstName}|{info.Patronymic}|{info.LastName}|{info.Mail}");

            // A fresh instance has nothing set, so matching values after Load can only come from
            // what Save stored.
            var loaded = new ContactInfo();
            loaded.Load();
            Assert.Equal("Org|Ivan|Ivanovich|Petrov|ivan@example.com",
                $"{loaded.Organization}|{loaded.FirstName}|{loaded.Patronymic}|{loaded.LastName}|{loaded.Mail}");
        }

        [Fact]
        public void JsonKeepsTypeAndDropsIsStudentXmlDropsBoth()
        {
            var info = Sample();
            // Both flags are set so the output shows JSON keeping IsForTrial and the Type field
            // but dropping IsStudent, while XML drops both Type and IsStudent.
            info.IsStudent = true;
            info.IsForTrial = true;

            var json = new MemoryStream();
            info.SaveJson(json);
            var jsonObject = JObject.Parse(Encoding.UTF8.GetString(json.ToArray()));
            Assert.Equal("ContactInfo", (string)jsonObject["Type"]);
            Assert.Equal("Org", (string)jsonObject["Organization"]);
            Assert.True((bool)jsonObject["IsForTrial"]);
            Assert.Null(jsonObject["IsStudent"]);

            var xml = new MemoryStream();
            info.SaveXml(xml);
            // Rewound because XDocument.Load reads from the current position; ToArray above reads
            // the whole buffer and needs no rewind.
            xml.Position = 0;
            XElement root = XDocument.Load(xml).Root;
            Assert.Equal("ContactInfo", root.Name.LocalName);
            Assert.Equal("ivan@example.com", (string)root.Element("Mail"));
            Assert.Null(root.Element("Type"));
            Assert.Null(root.Element("IsStudent"));
        }

        [Fact]
        public void LetterSubjectHasTrialStudentAndNoPatronymicVariants()
        {
            var info = Sample();
            // The subject is the prefix, then machine name, full name with patronymic and
            // organization, separated by commas.
            Assert.Equal(Resources.MailSubject + ": PC1, Ivan Ivanovich Petrov, Org", info.ToLetterSubject());

            // An empty patronymic leaves no double space, and IsForTrial switches the prefix
            // resource.
            info.Patronymic = String.Empty;
            info.IsForTrial = true;
            Assert.Equal(Resources.MailSubjectForTrial + ": PC1, Ivan Petrov, Org", info.ToLetterSubject());

            // For a student the mail address replaces name and organization.
            info.IsStudent = true;
            Assert.Equal(Resources.MailSubjectForTrial + ": PC1, ivan@example.com", info.ToLetterSubject());
        }

        [Fact]
        public void LetterContentUsesLabelsWithoutAccessKeyMarks()
        {
            var info = Sample();
            string content = info.ToLetterContent();
            // Label resources carry underscore access-key marks and the body must strip every one;
            // the sample values have no underscore, so any '_' found would come from a label.
            Assert.DoesNotContain("_", content);
            Assert.Contains(Resources.OrganizationLabel.Replace("_", ""), content);
            // Label and value are separated by a tab, and each line ends with Environment.NewLine.
            Assert.Contains(Resources.PatronymicLabel.Replace("_", "") + "\t", content);
            Assert.Contains("Ivanovich" + Environment.NewLine, content);
            Assert.Contains(Resources.MailLabel.Replace("_", "") + "\tivan@example.com", content);
            Assert.Contains(Resources.MachineNameLabel.Replace("_", "") + "\tPC1", content);
            Assert.Contains(Resources.AdditionalInfoLabel.Replace("_", ""), content);

            // For a student the organization line is left out and the body starts with the student
            // mail label.
            info.IsStudent = true;
            content = info.ToLetterContent();
            Assert.DoesNotContain(Resources.OrganizationLabel.Replace("_", ""), content);
            Assert.StartsWith(Resources.MailLabelStudent.Replace("_", "") + "\tivan@example.com", content);
        }

        [Fact]
        public void VersionsComeFromTheAssembliesAndTheCad()
        {
            // Compared on the first three version parts only, since ToString(3) gives
            // major.minor.build.
            Assert.StartsWith(typeof(ContactInfo).Assembly.GetName().Version.ToString(3), ContactInfo.GetAssemblyVersion());
            Assert.StartsWith("18.0", ContactInfo.GetHaspDllVersion());

            // The CAD version is static: a value set here shows in every ContactInfo created
            // afterwards.
            ContactInfo.SetCadVersion("2024.2");
            Assert.Equal("2024.2", new ContactInfo().CadVersion);
            // Whitespace-only input is stored as an empty string.
            ContactInfo.SetCadVersion("  ");
            Assert.Equal(String.Empty, ContactInfo.GetCadVersion());
        }

        [Fact]
        public void KeyInfoNamesSlHlObsoleteAndGuardantKeys()
        {
            // A default KeyInfo is a software Sentinel key, and its id prints in decimal.
            Assert.Equal($"123 ({Resources.KeyTypeSL} Sentinel)", new KeyInfo { Id = 123 }.ToString());
            Assert.Equal($"123 ({Resources.KeyTypeHL} Sentinel, {Resources.KeyTypeHLObsolete})",
                new KeyInfo { Id = 123, IsHardware = true, IsObsolete = true }.ToString());
            // Guardant ids print in hex, so 0x80000ABC shows as 80000ABC.
            Assert.Equal($"80000ABC ({Resources.KeyTypeHL} Guardant)",
                new KeyInfo { Id = 0x80000ABC, IsGuardant = true, IsHardware = true }.ToString());
        }
    }
}
