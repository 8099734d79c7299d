/*
 * Wraps the HASP licensing API to check that the local license manager is version 18.0 or later,
 * to log in to features, to list keys, and to exchange license data as files. Several entry points
 * call ValidateVersion first; it asks the local license manager for its info in XML and parses the
 * version out of it. Fingerprint, recipient and per-key update XML are added as entries to a zip,
 * and each entry gets its own BeginUpdate/CommitUpdate pair. Rehost reads back the recipient entry
 * that SaveRecipient wrote, and ApplyV2C and GetKeyInfoFromV2C read a V2C file.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Collections.Generic;
using Aladdin.HASP;
using ICSharpCode.SharpZipLib.Zip;
using SelroLia.Activation.Utils;

namespace SelroLia.Activation
{
	internal static class HaspService
	{
		private const string _vendorCode = "VENDOR_CODE_PLACEHOLDER";
		/// <summary>
		/// SaveRecipient writes this zip entry and Rehost reads it, so both must use this same
		/// name.
		/// </summary>
		private const string _recipientFileName = "recipient_sentinel.r2h";

		public static HaspStatus ValidateVersion()
		{
			Version version;
			HaspStatus status = GetHaspVersion(out version);
			if (status != HaspStatus.StatusOk)
				return status;

			// Version 17.9 returns DriverTooOld, while 18.0 and above pass.
			if (version < new Version(18, 0))
				return HaspStatus.DriverTooOld;

			return HaspStatus.StatusOk;
		}

		private static HaspStatus GetHaspVersion(out Version version)
		{
			// The scope limits the query to the license manager on the local host.
			const string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<haspscope>" +
					"    <license_manager hostname=\"localhost\" />" +
				"</haspscope>";

			const string format = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<haspformat  root=\"hasp_info\">" +
				"  <license_manager>" +
				"    <element name=\"version\" />" +
				"  </license_manager> " +
				"</haspformat>";

			// The out value is assigned before the first return so that callers always receive a
			// value.
			version = null;

			string xmlResult = null;
			HaspStatus status = Hasp.GetInfo(scope, format, _vendorCode, ref xmlResult);
			if (status != HaspStatus.StatusOk)
				return status;

			var doc = new XmlDocument();
			doc.LoadXml(xmlResult);

			// Walks hasp_info/license_manager/version and keeps the highest entry, so 18.0 and
			// 19.1 yield 19.1.
			if (doc.DocumentElement.Name == "hasp_info")
			{
				foreach (XmlNode node in doc.DocumentElement.ChildNodes)
				{
					if (node.Name == "license_manager")
					{
						foreach (XmlNode attributeNode in node.ChildNodes)
						{
							if (attributeNode.Name == "version")
							{
								// Empty or unparsable version text is skipped instead of failing
								// the call.
								string versionString = attributeNode.FirstChild?.Value;
								Version curVersion;
								if (!String.IsNullOrEmpty(versionString) && Version.TryParse(versionString, out curVersion))
								{
									if (version == null || version < curVersion)
										version = curVersion;
								}
							}
						}
					}
				}
			}

			// When no version parsed, InternalError is returned, which also makes ValidateVersion
			// fail.
			if (version == null)
				return HaspStatus.InternalError;

			return HaspStatus.StatusOk;
		}

		/// <summary>
		/// A non-OK status and any exception, such as malformed XML, both produce new Version(),
		/// that is 0.0.
		/// </summary>
		public static Version GetHaspVersionSafe()
		{
			try
			{
				Version version;
				if (GetHaspVersion(out version) == HaspStatus.StatusOk)
					return version;
			}
			catch (Exception)
			{ }

			return new Version();
		}

		public static HaspStatus Login(int[] features)
		{
			HaspStatus status = ValidateVersion();
			if (status != HaspStatus.StatusOk)
				return status;

			// With an empty features array, no login is tried and FeatureNotFound is returned.
			status = HaspStatus.FeatureNotFound;

			// Features are tried in order; the first successful login returns, and otherwise the
			// status of the last attempt is returned.
			foreach (int feature in features)
			{
				using (var hasp = new Hasp(new HaspFeature(feature)))
				{
					status = hasp.Login(_vendorCode);
					if (status == HaspStatus.StatusOk)
						return status;
				}
			}

			return status;
		}

		public static bool SaveC2V(ZipFile zipFile)
		{
			if (ValidateVersion() != HaspStatus.StatusOk)
				return false;

			// Null means the version check or the info query failed, and then nothing is added to
			// the zip.
			string json = GetFingerPrint();
			if (json == null)
				return false;

			var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(json), false);
			zipFile.BeginUpdate();
			zipFile.Add(new MemoryStreamData(inputStream), "host_fingerprint.c2v");
			zipFile.CommitUpdate();

			var keys = new List<KeyInfo>();
			// Passing false includes hardware keys as well as SL keys, though GetKeys still leaves
			// out trial keys.
			GetKeys(keys, /*slOnly:*/ false);

			foreach (KeyInfo key in keys)
			{
				string xml = GetKeyC2V(key.Id);
				// A key whose update-info query fails is skipped, and the method still returns
				// true.
				if (xml != null)
				{
					inputStream = new MemoryStream(Encoding.UTF8.GetBytes(xml), false);
					zipFile.BeginUpdate();
					zipFile.Add(new MemoryStreamData(inputStream), $"{key.Id}.c2v");
					zipFile.CommitUpdate();
				}
			}

			return true;
		}

		public static bool SaveRecipient(ZipFile zipFile)
		{
			if (ValidateVersion() != HaspStatus.StatusOk)
				return false;

			string recipient = GetRecipient();
			if (recipient == null)
				return false;

			var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(recipient), false);
			zipFile.BeginUpdate();
			zipFile.Add(new MemoryStreamData(inputStream), _recipientFileName);
			zipFile.CommitUpdate();

			return true;
		}

		public static string GetRecipient()
		{
			HaspStatus status = ValidateVersion();
			if (status != HaspStatus.StatusOk)
				return null;

			const string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<haspscope>" +
					"    <license_manager hostname=\"localhost\" />" +
				"</haspscope>";

			// Requests the license manager's id, time, hostname, version and host fingerprint;
			// Rehost uses this XML as the recipient.
			const string format = "<haspformat root=\"location\">" +
				"    <license_manager>" +
				"        <attribute name=\"id\" />" +
				"        <attribute name=\"time\" />" +
				"        <element name=\"hostname\" />" +
				"        <element name=\"version\" />" +
				"        <element name=\"host_fingerprint\" />" +
				"     </license_manager>" +
				"</haspformat>";

			string recipient = null;
			status = Hasp.GetInfo(scope, format, _vendorCode, ref recipient);
			if (status == HaspStatus.StatusOk)
				return recipient;
			return null;
		}

		public static string GetFingerPrint()
		{
			HaspStatus status = ValidateVersion();
			if (status != HaspStatus.StatusOk)
				return null;

			const string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<haspscope>" +
					"    <license_manager hostname=\"localhost\" />" +
				"</haspscope>";

			const string format = "<haspformat format=\"host_fingerprint\"/>";

			string json = null;
			status = Hasp.GetInfo(scope, format, _vendorCode, ref json);
			if (status == HaspStatus.StatusOk)
				return json;
			return null;
		}

		/// <summary>
		/// Appends to the caller's list without clearing it; when the query fails, the list is left
		/// unchanged.
		/// </summary>
		public static void GetKeys(List<KeyInfo> keys, bool slOnly = false)
		{
			const string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<haspscope>" +
					"    <license_manager hostname=\"localhost\" />" +
				"</haspscope>";

			const string format = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<haspformat root=\"hasp_info\">" +
				"    <hasp>" +
				"        <attribute name=\"id\" />" +
				"        <attribute name=\"type\" />" +
				"        <attribute name = \"version\" />" +
				"        <feature>" +
				"            <attribute name=\"id\" />" +
				"            <element name=\"license\" />" +
				"        </feature>" +
				"    </hasp>" +
				"</haspformat>";

			string xmlResult = null;
			HaspStatus status = Hasp.GetInfo(scope, format, _vendorCode, ref xmlResult);
			if (status != HaspStatus.StatusOk)
				return;

			var doc = new XmlDocument();
			doc.LoadXml(xmlResult);

			if (doc.DocumentElement.Name != "hasp_info")
				return;

			foreach (XmlNode node in doc.DocumentElement.ChildNodes)
			{
				// The type is compared in upper case, so "hasp-sl" also counts as an SL key.
				var type = node.Attributes["type"].Value.ToUpper();
				bool isSl = type == "HASP-SL";

				if (slOnly && !isSl)
					continue;
				
				long id = long.Parse(node.Attributes["id"].Value);

				bool isTrialKey = false;
				// Scans feature, then license, then license_type nodes; a "trial" value marks the
				// whole key and stops every loop.
				foreach (XmlNode feature in node.ChildNodes)
				{
					if (feature.Name == "feature")
					{
						foreach (XmlNode license in feature.ChildNodes)
						{
							if (license.Name == "license")
							{
								foreach (XmlNode license_type in license.ChildNodes)
								{
									if (license_type.Name == "license_type")
									{
										string str = license_type.FirstChild?.Value;
										// A non-trial license_type ends only the innermost loop,
										// so the remaining licenses and features are still
										// checked.
										if (String.IsNullOrEmpty(str) || str != "trial")
											break;
										else
										{
											isTrialKey = true;
											break;
										}
									}
								}
							}

							if (isTrialKey)
								break;
						}
					}

					if (isTrialKey)
						break;
				}

				// Trial keys are never added to the list.
				if(!isTrialKey)
				{
					var v = new Version(node.Attributes["version"].Value);

					// Example: a hardware key with version "3.25" is marked obsolete, while SL
					// keys never are.
					keys.Add(new KeyInfo
					{
						Id = id,
						IsGuardant = false,
						IsHardware = !isSl,
						IsObsolete = !isSl && v.Major < 4,	// пока это жестко заточено, что они - 3.0, а мы - 4.0
					});
				}
			}
		}

		public static HaspStatus Rehost(long key, ZipFile recipientZipFile, string resultFileName)
		{
			// A zip with no recipient entry gives InvalidFile before any transfer is tried.
			byte[] bytes = ZipUtils.GetBytes(recipientZipFile, _recipientFileName);
			if (bytes == null)
				return HaspStatus.InvalidFile;

			string recipient = Encoding.UTF8.GetString(bytes);

			const string request = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<rehost>" +
					"<hasp id=\"{0}\" />" +
				"</rehost>";

			const string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<haspscope>" +
					"    <hasp id=\"{0}\" />" +
				"</haspscope>";

			// The key id fills the {0} placeholder in both the request and the scope.
			var reqXml = String.Format(request, key);
			var scopeXml = String.Format(scope, key);

			string xmlResult = null;
			// On success, the transfer data for the recipient host is returned in xmlResult.
			HaspStatus status = Hasp.Transfer(reqXml, scopeXml, _vendorCode, recipient, ref xmlResult);
			if (status == HaspStatus.StatusOk)
			{
				try
				{
					// Any old result file is replaced; if the write throws, the partial file is
					// removed and the exception is rethrown. A non-OK status writes no file.
					File.Delete(resultFileName);
					File.WriteAllText(resultFileName, xmlResult);
				}
				catch
				{
					File.Delete(resultFileName);
					throw;
				}
			}

			return status;
		}

		private static string GetKeyC2V(long key)
		{
			const string scope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<haspscope>" +
					"    <hasp id=\"{0}\" />" +
				"</haspscope>";

			// The updateinfo format returns the key's C2V data, which SaveC2V stores as
			// "<id>.c2v".
			const string format = "<haspformat format=\"updateinfo\"/>";

			var scopeXml = String.Format(scope, key);

			string c2v = null;
			HaspStatus status = Hasp.GetInfo(scopeXml, format, _vendorCode, ref c2v);
			if (status == HaspStatus.StatusOk)
				return c2v;
			return null;
		}

		public static HaspStatus ApplyV2C(string fileName)
		{
			HaspStatus status = ValidateVersion();
			if (status != HaspStatus.StatusOk)
				return status;

			var reader = new StreamReader(fileName);
			string v2c = reader.ReadToEnd();
			reader.Close();

			string response = null;
			// The update response is discarded and only the status is returned.
			return Hasp.Update(v2c, ref response);
		}

		public static KeyInfo GetKeyInfoFromV2C(string fileName)
		{
			var doc = new XmlDocument();
			doc.Load(fileName);

			if (doc.DocumentElement.Name != "hasp_info")
				return null;

			// The expected path is hasp_info/haspscope/vendor/hasp; if any level is missing, the
			// method returns null.
			XmlElement element = doc.DocumentElement["haspscope"];
			if (element == null)
				return null;

			element = element["vendor"];
			if (element == null)
				return null;

			element = element["hasp"];
			if (element == null)
				return null;

			// Only StringId is filled; GetAttribute returns an empty string when there is no id
			// attribute.
			return new KeyInfo
			{
				StringId = element.GetAttribute("id"),
				IsGuardant = false,
				IsHardware = false
			};
		}

		public static KeyInfo GetKeyInfoFromV2CSafe(string fileName)
		{
			try
			{
				// Load or parse exceptions produce null, the same result as a document with the
				// wrong structure.
				return GetKeyInfoFromV2C(fileName);
			}
			catch (Exception)
			{ }

			return null;
		}
	}
}
