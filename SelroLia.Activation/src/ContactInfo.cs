/*
 * Collects a user's contact details along with the machine name, product version, CAD version and
 * UI language. It keeps the personal fields under a per-user registry key, writes the whole record
 * to a stream as JSON or XML, and formats it as the subject and body of an email. Load fills only
 * the fields that have stored values, and Save trims them before writing them back. The CAD
 * version comes from a static field that the property initializer reads at construction, so
 * SetCadVersion must run before the instance is created.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Diagnostics;
using System.Windows;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;
using SelroLia.Activation.Properties;

namespace SelroLia.Activation
{
	public class ContactInfo
	{
		private const string _registryKey = "Software\\Northwind Labs\\Activation";

		/// <summary>
		/// Excluded from XML but still written to JSON, so only the JSON output carries the
		/// "ContactInfo" tag.
		/// </summary>
		[XmlIgnore]
		public string Type { get; set; } = "ContactInfo";

		public string Organization { get; set; } = String.Empty;

		public string FirstName { get; set; } = String.Empty;

		public string Patronymic { get; set; } = String.Empty;

		public string LastName { get; set; } = String.Empty;

		public string Mail { get; set; } = String.Empty;

		/// <summary>
		/// Machine name, product version, CAD version and language are captured once, when the
		/// object is constructed.
		/// </summary>
		public string MachineName { get; set; } = Environment.MachineName;

		public string ProductVersion { get; set; } = GetAssemblyVersion();

		/// <summary>
		/// Later calls to SetCadVersion do not change instances that already exist.
		/// </summary>
		public string CadVersion { get; set; } = GetCadVersion();

		public bool IsForTrial { get; set; } = false;

		/// <summary>
		/// Excluded from both serializers, so it only affects the mail subject and body.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public bool IsStudent { get; set; } = false;

		/// <summary>
		/// Taken from the UI culture at construction, for example "ru" or "en".
		/// </summary>
		public string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

		private static string _cadVersion = String.Empty;
		/// <summary>
		/// Null, empty or whitespace-only input such as "  " is stored as an empty string.
		/// </summary>
		public static void SetCadVersion( string version )
		{
			if( String.IsNullOrWhiteSpace( version ) ) {
				_cadVersion = String.Empty;
				return;
			}
			_cadVersion = version;
		}

		public static string GetCadVersion()
		{
			return _cadVersion;
		}

        public static string GetAssemblyVersion()
		{
			// Reads the product version string from the file version resource of this assembly's
			// file.
			FileVersionInfo fvi = FileVersionInfo.GetVersionInfo( Assembly.GetExecutingAssembly().Location );
			return fvi.ProductVersion;
		}

		// Версия драйвера защиты
		public static string GetHaspDllVersion()
		{
			// The driver DLL is expected in the same directory as this assembly's file.
			FileVersionInfo fvi = FileVersionInfo.GetVersionInfo( Path.Combine( System.IO.Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ), "hasp_windows_46113.dll" ) );
			return fvi.ProductVersion;
		}

		internal void Load()
		{
			// OpenSubKey returns null when the key does not exist yet, which leaves every field at
			// its default.
			using( RegistryKey key = Registry.CurrentUser.OpenSubKey( _registryKey ) ) {
				if( key != null ) {
					object value = key.GetValue( "Organization" );
					// A missing value keeps the current property; a stored value is converted with
					// ToString.
					if( value != null ) Organization = value.ToString();
					value = key.GetValue( "FirstName" );
					if( value != null ) FirstName = value.ToString();
					value = key.GetValue( "Patronymic" );
					if( value != null ) Patronymic = value.ToString();
					value = key.GetValue( "LastName" );
					if( value != null ) LastName = value.ToString();
					value = key.GetValue( "Mail" );
					if( value != null ) Mail = value.ToString();
				}
			}
		}

		internal void Save()
		{
			// The trimmed values also replace the properties, so later serialization and mail text
			// use them.
			Organization = Organization.Trim();
            FirstName = FirstName.Trim();
            Patronymic = Patronymic.Trim();
            LastName = LastName.Trim();
            Mail = Mail.Trim();

            // CreateSubKey opens the key for writing, creating it first if needed.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_registryKey))
			{
				key.SetValue("Organization", Organization);
				key.SetValue("FirstName", FirstName);
				key.SetValue("Patronymic", Patronymic);
				key.SetValue("LastName", LastName);
				key.SetValue("Mail", Mail);
			}
		}

		internal void SaveJson(Stream stream)
		{
			// The JSON includes Type, machine, version and language fields but not IsStudent.
			var json = JsonConvert.SerializeObject(this, Formatting.Indented);
			var bytes = Encoding.UTF8.GetBytes(json);
			stream.Write(bytes, 0, bytes.Length);
		}

		internal void SaveXml(Stream stream)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(ContactInfo), String.Empty);

			XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
			// Mapping the empty prefix to the empty namespace stops the serializer from adding xsi
			// and xsd namespace declarations to the root element.
			namespaces.Add(String.Empty, String.Empty);

			serializer.Serialize(stream, this, namespaces);
		}

		public string ToLetterSubject()
		{
			// The subject prefix comes from a resource string chosen by IsForTrial.
			string str = IsForTrial ? Properties.Resources.MailSubjectForTrial : Properties.Resources.MailSubject;

			if (IsStudent)
			{
				return str + ": " + MachineName + ", " + Mail;
			}
			else
			{
                // With an empty patronymic, FirstName "Ivan" and LastName "Petrov" give "Ivan
                // Petrov"; otherwise all three parts are joined with spaces.
                string person = Patronymic != String.Empty ? FirstName + ' ' + Patronymic + ' ' + LastName : FirstName + ' ' + LastName;
                return str + ": " + MachineName + ", " + person + ", " + Organization;
            }
		}

		public string ToLetterContent()
		{
            // Checks the current thread's UI culture rather than the Language property; Russian
            // labels get extra tabs so that the values line up in a column.
            bool isRussian = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "ru";

            StringBuilder text = new StringBuilder();

            if(!this.IsStudent)
            {
                // Underscores are stripped from each resource label before it is written to the
                // body.
                text.Append(Properties.Resources.OrganizationLabel.Replace("_", String.Empty) + "\t" + (isRussian ? "\t" : String.Empty) + Organization + Environment.NewLine);
                text.Append(Properties.Resources.FirstNameLabel.Replace("_", String.Empty) + "\t" + (isRussian ? "\t\t" : String.Empty) + FirstName + Environment.NewLine);
                text.Append(Properties.Resources.PatronymicLabel.Replace("_", String.Empty) + "\t" + (isRussian ? "\t" : String.Empty) + Patronymic + Environment.NewLine);
                text.Append(Properties.Resources.LastNameLabel.Replace("_", String.Empty) + "\t" + (isRussian ? "\t" : String.Empty) + LastName + Environment.NewLine);
            }

            // Students get only the mail and machine lines, with a mail label of their own.
            string mailLabel = this.IsStudent ? Properties.Resources.MailLabelStudent : Properties.Resources.MailLabel;
			text.Append(mailLabel.Replace("_", String.Empty) + "\t" + Mail + Environment.NewLine);
			text.Append(Properties.Resources.MachineNameLabel.Replace("_", String.Empty) + "\t" + MachineName + Environment.NewLine);
			text.Append(Environment.NewLine);
			// The body ends with the additional-info label followed by blank lines.
			text.Append(Properties.Resources.AdditionalInfoLabel.Replace("_", String.Empty) + Environment.NewLine + Environment.NewLine + Environment.NewLine);
			return text.ToString();
		}
	}
}
