/*
 * Wraps the grdlic API to create activation request files, install license responses and list
 * installed Guardant licenses. SaveC2V writes a host fingerprint request and, unless a trial is
 * wanted, one update request per non-trial DL or Sign license into a zip. Each entry is a C2VJson
 * whose payload is base64 split into 72-character lines. ApplyV2C and GetKeyInfoFromV2C read that
 * same JSON shape back. Every license query passes _visibility or a derived filter together with
 * _vendorCodes, and the result is deserialized into the private Root, License and DongleInfo
 * classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using grdlic;
using static grdlic.GrdlicApi;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using SelroLia.Activation.Utils;

namespace SelroLia.Activation
{
    internal static class GuardantService
    {
        /// <summary>
        /// These vendor codes are passed to every GrdGetLicenseInfo call in this class.
        /// </summary>
        private static readonly VendorCodes _vendorCodes = new VendorCodes(0x00000000u, 0u, 0u);
        /// <summary>
        /// The JSON filter for listing licenses. Its dongleModel value is also the fallback
        /// ApplyV2C writes into its own filter.
        /// </summary>
        private const string _visibility = "{\"dongleModel\": 0x480, \"remoteMode\": 1}";

        /// <summary>
        /// The static constructor runs before any member is used, so the native library location is
        /// set before the first GrdlicApi call.
        /// </summary>
        static GuardantService()
        {
            GrdlicApi.SetPathToNativeLib(AppDomain.CurrentDomain.BaseDirectory);
        }

        public static Version GetApiVersion()
        {
            uint major, minor, release;
            // The out arguments come back in the order release, major, minor. Release is
            // discarded, and null is returned on any failure.
            var status = GrdlicApi.GrdGetApiVersion(out release, out major, out minor);
            return status != Status.OK ? null : new Version((int)major, (int)minor);
        }

        /// <summary>
        /// Returns false only when the host fingerprint request cannot be created. A failure to
        /// query licenses or to create an update request still yields true, with fewer zip entries.
        /// A blank machineName falls back to Environment.MachineName for both the file names and
        /// the JSON.
        /// </summary>
        public static bool SaveC2V(ZipFile zipFile, string machineName, bool forTrial)
        {
            if (string.IsNullOrWhiteSpace(machineName))
                machineName = Environment.MachineName;

            var activator = new LicenseActivator("localhost", 443);
            byte[] c2vData;

            {
                var status = activator.CreateActivationRequest(out c2vData);
                if (status != Status.OK)
                    return false;

                // No id is passed, so the fingerprint entry carries Id 0 and HexId "00000000".
                AddC2VJson(zipFile, $"host_fingerptint_{machineName}.c2v.json", "HostFingerprint", c2vData, machineName: machineName);
            }

            // A trial activation needs only the fingerprint, so no update requests are made.
            if (forTrial)
                return true;

            {
                var status = GrdlicApi.GrdGetLicenseInfo(_visibility, _vendorCodes, out var licensesInfo);
                if (status == Status.OK)
                {
                    var root = JsonConvert.DeserializeObject<Root>(licensesInfo);
                    if (root != null && root.licenses != null)
                        foreach (var license in root.licenses)
                        {
                            if (license.dongleInfo == null)
                                continue;

                            if (license.flagsAsFields != null && license.flagsAsFields.isTrial)
                                continue;

                            // The signed dongle id is reinterpreted bit for bit as unsigned, so
                            // ids of 0x80000000 and above stay positive.
                            var id = ToUInt(license.dongleInfo.dongleId);
                            status = activator.CreateUpdateRequest(id, out c2vData);
                            if (status != Status.OK)
                                continue;

                            string type;
                            string extension;
                            // The update request is created before the model check, so licenses of
                            // models other than these two are requested but never written.
                            if (license.dongleInfo.dongleModel == DongleModel.GRD_HASP4_HL)
                            {
                                type = extension = "GuardantSign";
                            }
                            else if (license.dongleInfo.dongleModel == DongleModel.GRD_DL)
                            {
                                type = "GuardantDL";
                                extension = "GuardantDl";
                            }
                            else
                            {
                                continue;
                            }

                            // For example, id 0x1A2B on machine "PC1" becomes
                            // "00001A2B_PC1_GuardantDl.c2v.json". The Type written here
                            // ("GuardantDL") is not one that C2VJson.DongleModel maps, since that
                            // property matches only the Create… and Update… names.
                            AddC2VJson(zipFile, $"{id:X8}_{machineName}_{extension}.c2v.json", type, c2vData, id);
                        }
                }
            }

            return true;
        }

        /// <summary>
        /// Filled by Json.NET from the license-info JSON, with properties matched to keys by name.
        /// </summary>
        private class DongleInfo
        {
            public int dongleId { get; set; }
            public DongleModel dongleModel { get; set; }
            public int firmwareState { get; set; }
            public int typeFlags { get; set; }
            public GrdDriverType driverType { get; set; }
        }

        /// <summary>
        /// The JSON shape for request files written by AddC2VJson and for response files read by
        /// ApplyV2C and GetKeyInfoFromV2C. Id is a public field, so it is serialized alongside the
        /// properties.
        /// </summary>
        private class C2VJson
        {
            public uint Id;
            public string HexId { get; set; }

            /// <summary>
            /// Derived from Type, not stored. Comparisons ignore case under the current culture,
            /// and any other Type, including the default "Unknown", gives null.
            /// </summary>
            [JsonIgnore]
            public DongleModel? DongleModel
            {
                get
                {
                    if (string.IsNullOrEmpty(Type))
                        return null;

                    if (Type.Equals("CreateGuardantDL", StringComparison.CurrentCultureIgnoreCase) ||
                        Type.Equals("UpdateGuardantDL", StringComparison.CurrentCultureIgnoreCase))
                        return grdlic.DongleModel.GRD_DL;

                    if (Type.Equals("CreateGuardantSign", StringComparison.CurrentCultureIgnoreCase) ||
                        Type.Equals("UpdateGuardantSign", StringComparison.CurrentCultureIgnoreCase))
                        return grdlic.DongleModel.GRD_HASP4_HL;

                    return null;
                }
            }
            public string Type = "Unknown";
            public string MachineName = string.Empty;
            public List<string> Data = new List<string>();
        }

        /// <summary>
        /// First tries to read the file as C2VJson and decode its base64 lines. If that throws
        /// ArgumentException, FormatException or JsonException, the raw file bytes are installed
        /// instead. Parsed JSON without Data or a known Type returns ASSERT_FAILED and installs
        /// nothing. After a successful JSON install, the license is queried again, and a broken
        /// license, timer error, bad firmware state or inactive VTC throws
        /// InvalidOperationException to the caller.
        /// </summary>
        public static grdlic.Status ApplyV2C(string fileName)
        {
            byte[] v2cData = File.ReadAllBytes(fileName);

            byte[] licenseData = v2cData;
            uint? licenseId = null;
            DongleModel? dongleModel = null;

            try
            {
                var c2vJson = JsonConvert.DeserializeObject<C2VJson>(Encoding.UTF8.GetString(v2cData));
                if (c2vJson == null || c2vJson.Data == null)
                    return grdlic.Status.ASSERT_FAILED;

                if (!c2vJson.DongleModel.HasValue)
                    return grdlic.Status.ASSERT_FAILED;

                // The capacity assumes 72 characters per line, matching the chunk size AddC2VJson
                // writes.
                StringBuilder sb = new StringBuilder(c2vJson.Data.Count * 72);
                foreach (var item in c2vJson.Data)
                    sb.Append(item);

                // Invalid base64 throws FormatException here, which drops to the raw-bytes path
                // with licenseId still null.
                licenseData = Convert.FromBase64String(sb.ToString());

                // These are set only after decoding succeeds, so on the raw path both stay null.
                licenseId = c2vJson.Id;
                dongleModel = c2vJson.DongleModel;
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }
            catch (JsonException)
            {
            }

            var status = GrdlicApi.InstallLicense(licenseData);
            if (status != grdlic.Status.OK)
                return status;

            // Licenses installed from raw, non-JSON files are not checked further.
            if (!licenseId.HasValue)
                return grdlic.Status.OK;

            try
            {
                // For example, licenseId 305419896 gives {"licenseId": 305419896, "dongleModel":
                // <model number>, "remoteMode": 1}. The id is written in decimal.
                string visibility = "{" +
                    $"\"licenseId\": {licenseId.Value}, " +
                    $"\"dongleModel\": {(dongleModel.HasValue ? (int)dongleModel.Value : 0x480)}, " +
                    "\"remoteMode\": 1}";

                // If this query fails, the install is still reported as OK.
                status = GrdlicApi.GrdGetLicenseInfo(visibility, _vendorCodes, out var licensesInfo);
                if (status == Status.OK)
                {
                    var root = JsonConvert.DeserializeObject<Root>(licensesInfo);
                    if (root != null && root.licenses != null)
                        foreach (var license in root.licenses)
                        {
                            // Only ArgumentException and JsonSerializationException are caught
                            // below, so these InvalidOperationExceptions reach the caller even
                            // though the license is already installed.
                            if (license.isBroken != 0)
                                throw new InvalidOperationException($"isBroken = {license.isBroken}");
                            if (license.flagsAsFields != null && license.flagsAsFields.timerError)
                                throw new InvalidOperationException($"timerError = {license.flagsAsFields.timerError}");
                            if (license.dongleInfo != null)
                            {
                                // For example, a state of 0x82 (remote update plus VTC running)
                                // has no bad bits and passes, while 0x41 fails on the CRC and
                                // timer-stopped bits.
                                GrdFirmwareState state = (GrdFirmwareState)license.dongleInfo.firmwareState;
                                if ((state & _firmwareStateBadFlags) != 0)
                                    throw new InvalidOperationException($"firmwareState = {license.dongleInfo.firmwareState}");
                                // A dongle that supports VTC must have it enabled and must report
                                // the running bit 0x80.
                                if (license.flagsAsFields != null && license.flagsAsFields.isVtcSupported)
                                    if (!license.flagsAsFields.isVtcEnabled || (state & GrdFirmwareState.GRD_FIRMWARE_STATE_VTC_RUNNING) == 0)
                                        throw new InvalidOperationException($"isVtcEnabled = {license.flagsAsFields.isVtcEnabled}, " +
                                            $"firmwareState = {license.dongleInfo.firmwareState}");
                            }
                        }
                }
            }
            catch (ArgumentException)
            {
            }
            catch (JsonSerializationException)
            {
            }

            return grdlic.Status.OK;
        }

        /// <summary>
        /// Unlike ApplyV2C, read and parse exceptions propagate from here. IsHardware is true only
        /// for a Type that maps to GRD_HASP4_HL.
        /// </summary>
        public static KeyInfo GetKeyInfoFromV2C(string fileName)
        {
            byte[] v2cData = File.ReadAllBytes(fileName);
            var c2vJson = JsonConvert.DeserializeObject<C2VJson>(Encoding.UTF8.GetString(v2cData));
            if (c2vJson == null || c2vJson.Data == null)
                return null;

            var isHw = c2vJson.DongleModel != null && c2vJson.DongleModel == DongleModel.GRD_HASP4_HL;

            return new KeyInfo
            {
                Id = c2vJson.Id,
                MachineName = c2vJson.MachineName,
                IsGuardant = true,
                IsHardware = isHw
            };
        }

        /// <summary>
        /// Turns any exception from reading or parsing into a null result.
        /// </summary>
        public static KeyInfo GetKeyInfoFromV2CSafe(string fileName)
        {
            try
            {
                return GetKeyInfoFromV2C(fileName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, and leaves it unchanged if the query
        /// fails. Entries without dongle info and trial licenses are skipped. swOnly also drops
        /// GRD_HASP4_HL keys.
        /// </summary>
        public static void GetKeys(List<KeyInfo> keys, bool swOnly = false)
        {
            var status = GrdlicApi.GrdGetLicenseInfo(_visibility, _vendorCodes, out var licensesInfo);
            if (status != grdlic.Status.OK)
                return;

            var root = JsonConvert.DeserializeObject<Root>(licensesInfo);
            if (root == null || root.licenses == null)
                return;

            foreach (var license in root.licenses)
            {
                if (license.dongleInfo == null)
                    continue;


                var isHw = license.dongleInfo.dongleModel == DongleModel.GRD_HASP4_HL;
                if (swOnly && isHw)
                    continue;

                if (license.flagsAsFields != null && license.flagsAsFields.isTrial)
                    continue;

                // ID Гардианта может быть больше intа, что приводит к отрицательному индексу. Делаем uint, но ListBox-ы работают с индексом int, чего точно не произойдёт
                keys.Add(new KeyInfo { Id = ToUInt(license.dongleInfo.dongleId), IsGuardant = true, IsHardware = isHw });
            }
        }

        /// <summary>
        /// Reuses the same bytes in platform byte order both ways, so -1 becomes 4294967295 and
        /// -2147483648 becomes 2147483648.
        /// </summary>
        private static uint ToUInt(int intValue)
        {
            return BitConverter.ToUInt32(BitConverter.GetBytes(intValue), 0);
        }

        /// <summary>
        /// For example, a 200-character base64 string gives countOfLines 2 and lastLineLecgth 56,
        /// so Data holds lines of 72, 72 and 56 characters. Each call runs its own
        /// BeginUpdate/CommitUpdate, so the archive is committed once per entry.
        /// </summary>
        private static void AddC2VJson(ZipFile zipFile, string fileName, string type, byte[] data, uint id = 0, string machineName = null)
        {
            var json = new C2VJson
            {
                Type = type,
                Id = id,
                HexId = id.ToString("X8"),
                MachineName = !string.IsNullOrWhiteSpace(machineName) ? machineName : Environment.MachineName
            };

            string base64 = Convert.ToBase64String(data);
            int countOfLines = base64.Length / 72;
            int lastLineLecgth = base64.Length % 72;

            for (int i = 0; i < countOfLines; i++)
                json.Data.Add(base64.Substring(i * 72, 72));
            if (lastLineLecgth > 0)
                json.Data.Add(base64.Substring(countOfLines * 72, lastLineLecgth));

            var jsonData = JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented);
            var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonData), false);

            zipFile.BeginUpdate();
            zipFile.Add(new MemoryStreamData(memoryStream), fileName);
            zipFile.CommitUpdate();
        }

        /// <summary>
        /// Deserialized from flagsAsFields. Properties are matched to JSON keys by name.
        /// </summary>
        private class LicenseFlags
        {
            public bool inaccessible { get; set; }
            public bool isTrial { get; set; }
            public bool isVtcEnabled { get; set; }
            public bool isVtcSupported { get; set; }
            public bool timerError { get; set; }
        }

        private class License
        {
            public int isBroken { get; set; }
            public DongleInfo dongleInfo { get; set; }
            public int flags { get; set; }
            public LicenseFlags flagsAsFields { get; set; }
        }

        private class Root
        {
            public List<License> licenses { get; set; }
        }
        
        /// <summary>
        /// A bit set decoded from DongleInfo.firmwareState.
        /// </summary>
        [Flags]
        private enum GrdFirmwareState : int
        {
            GRD_FIRMWARE_STATE_OK = 0,
            GRD_FIRMWARE_STATE_CRC_ERROR = 0x00000001,
            GRD_REMOTE_UPDATE_MODE_ON = 0x00000002,
            GRD_FIRMWARE_STATE_TIMER_FREQUENCY_ERROR = 0x00000004,
            GRD_FIRMWARE_STATE_TIMER_INTEGRITY_ERROR = 0x00000008,
            GRD_FIRMWARE_STATE_TIMER_BATTERY_ERROR = 0x00000010,
            GRD_FIRMWARE_STATE_TIMER_COMMINICATION_ERROR = 0x00000020,
            GRD_FIRMWARE_STATE_TIMER_STOPPED = 0x00000040,
            GRD_FIRMWARE_STATE_VTC_RUNNING = 0x00000080,
        }

        /// <summary>
        /// This mask covers 0x7D. Only the remote-update bit 0x02 and the VTC-running bit 0x80 are
        /// left out of it.
        /// </summary>
        private const GrdFirmwareState _firmwareStateBadFlags =
            GrdFirmwareState.GRD_FIRMWARE_STATE_CRC_ERROR |
            GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_FREQUENCY_ERROR |
            GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_INTEGRITY_ERROR |
            GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_BATTERY_ERROR |
            GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_COMMINICATION_ERROR |
            GrdFirmwareState.GRD_FIRMWARE_STATE_TIMER_STOPPED;
    }
}
