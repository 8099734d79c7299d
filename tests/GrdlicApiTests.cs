/*
 * Runs the grdlic wrapper against a store named GRDLIC_STUB_STORE, cleared before each test, with
 * the native library looked up in the test directory. Licences are installed as text built by
 * GuardantServiceTests.Licence; the tests then check version and error texts, PlatformInvoker
 * failure mapping, JSON info queries and their filters, offline request building, rehost
 * extraction and removal, and the fixed statuses returned by server, feature and dongle calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using grdlic;
using Xunit;
using static grdlic.GrdlicApi;

namespace Security.Tests
{
    public class GrdlicApiTests
    {
        private static readonly VendorCodes Codes = new VendorCodes(1u, 2u, 3u);
        /// <summary>
        /// Status has no members for these codes, so the tests name them locally by casting.
        /// </summary>
        private const Status LicenseNotActivated = (Status)7, ActivationNotAvailable = (Status)19, DongleNotFound = (Status)33;

        public GrdlicApiTests()
        {
            // xUnit creates a new instance for each test, so every test starts with no installed
            // licences.
            TestStore.Clear("GRDLIC_STUB_STORE");
            SetPathToNativeLib(AppDomain.CurrentDomain.BaseDirectory);
        }

        private static void Install(uint licenseId, uint dongleId, string model) =>
            Assert.Equal(Status.OK, InstallLicense(Encoding.UTF8.GetBytes(GuardantServiceTests.Licence(licenseId, dongleId, model))));

        [Fact]
        public void ApiVersionAndErrorTexts()
        {
            Assert.Equal(Status.OK, GrdGetApiVersion(out uint retval, out uint major, out uint minor));
            // Major sits in the high 16 bits: major 1 with minor 2 would give (1 << 16) + 2 =
            // 65538.
            Assert.Equal((major << 16) + minor, retval);
            Assert.Equal(1u, major);

            Assert.Equal(Status.OK, GrdGetErrorMessage(Status.DLL_NOT_FOUND, GrdLanguageId.EN, out string message));
            Assert.Equal("Library not found", message);
            GrdGetErrorMessage(Status.FUNCTION_NOT_FOUND, GrdLanguageId.EN, out message);
            Assert.Equal("Function not found", message);
            // A Russian-language request for MANAGE_ERROR still expects the English text.
            GrdGetErrorMessage(Status.MANAGE_ERROR, GrdLanguageId.RU, out message);
            Assert.Equal("Internal error", message);
            Assert.Equal(Status.OK, GrdGetErrorMessage(DongleNotFound, GrdLanguageId.EN, out message));
            Assert.Equal("Dongle not found", message);
        }

        [Fact]
        public void PlatformInvokerReportsAMissingEntryPointAndAMissingLibrary()
        {
            // The first call names a library that exists but asks for an entry point it lacks,
            // giving FUNCTION_NOT_FOUND; the second names a file that does not exist, giving
            // DLL_NOT_FOUND even though its returnType is uint.
            string library = AppDomain.CurrentDomain.BaseDirectory + "/grdlic.dll";
            Assert.Equal(Status.FUNCTION_NOT_FOUND, new PlatformInvoker("GrdNoSuchFunction", library, typeof(Status), new Type[0],
                CallingConvention.Winapi, CharSet.Auto).Invoke(new object[0]));
            Assert.Equal(Status.DLL_NOT_FOUND, new PlatformInvoker("GrdGetApiVersion", AppDomain.CurrentDomain.BaseDirectory + "/missing.dll",
                typeof(uint), new[] { typeof(IntPtr), typeof(IntPtr) }, CallingConvention.Winapi, CharSet.Auto).Invoke(new object[] { IntPtr.Zero, IntPtr.Zero }));
        }

        [Fact]
        public void LicenceSessionHostAndFingerprintInformation()
        {
            Install(5, 0x1234, "0x400");
            // 0xFFFFFFFE is reported as a signed 32-bit number, so the JSON shows dongleId -2.
            Install(6, 0xFFFFFFFE, "0x80");

            // The filter is a JSON object: a licenseId filter keeps only licence 6, null lists
            // both, and a dongleModel of 0x400 leaves out licence 6, installed with model 0x80.
            Assert.Equal(Status.OK, GrdGetLicenseInfo("{\"licenseId\": 6}", Codes, out string licenses));
            Assert.Contains("\"dongleId\":-2", licenses);
            Assert.DoesNotContain("\"licenseId\":5", licenses);
            GrdGetLicenseInfo(null, Codes, out licenses);
            Assert.Contains("\"licenseId\":5", licenses);
            Assert.Contains("\"licenseId\":6", licenses);
            GrdGetLicenseInfo("{\"dongleModel\": 0x400}", Codes, out licenses);
            Assert.DoesNotContain("\"licenseId\":6", licenses);

            Assert.Equal(Status.OK, GrdGetSessionInfo(null, Codes, out string sessions));
            // No feature is logged in, so the session list is an empty JSON array.
            Assert.Equal("[]", sessions);
            Assert.Equal(Status.OK, GrdGetHostInfo(null, out string hosts));
            Assert.Contains("\"hostName\"", hosts);
            Assert.Equal(Status.OK, GrdGetHostFingerprint(out string fingerprint, null));
            Assert.Contains("\"fingerprint\"", fingerprint);
            Assert.Equal(Status.OK, GrdGetOfflineLicenseUpdateConfirmationInfo(out string confirmation));
            Assert.Contains("\"licenseId\":6", confirmation);
        }

        [Fact]
        public void OfflineActivationRequestsRemovalAndRehostExtraction()
        {
            var activator = new LicenseActivator("localhost", 443);
            // An activation request can be built with nothing installed, but an update request for
            // licence 5 returns LicenseNotActivated until that licence exists.
            Assert.Equal(Status.OK, activator.CreateActivationRequest(out byte[] request));
            Assert.Contains("request=activation", Encoding.UTF8.GetString(request));
            Assert.Equal(LicenseNotActivated, activator.CreateUpdateRequest(5, out request));

            Install(5, 0x1234, "0x400");
            Assert.Equal(Status.OK, activator.CreateUpdateRequest(5, out request));
            Assert.Contains("licenseId=5", Encoding.UTF8.GetString(request));

            // Extracting for rehost takes the licence off this host: Remove then reports it not
            // activated, installing the extracted bytes brings it back, and after a successful
            // Remove extraction fails.
            Assert.Equal(Status.OK, activator.LicenseExtractForRehost(5, out byte[] donor));
            Assert.Equal(LicenseNotActivated, activator.Remove(5));
            Assert.Equal(Status.OK, InstallLicense(donor));
            Assert.Equal(Status.OK, activator.Remove(5));
            Assert.Equal(LicenseNotActivated, activator.LicenseExtractForRehost(5, out donor));

            Assert.Equal(Status.OK, activator.CheckSerialNumberFormat("ABCD-1234-EF56"));
            // An empty group between two dashes gives a non-OK code, and null gives
            // INVALID_PARAMETER.
            Assert.Equal((Status)5, activator.CheckSerialNumberFormat("ABCD--1234"));
            Assert.Equal(Status.INVALID_PARAMETER, activator.CheckSerialNumberFormat(null));
        }

        [Fact]
        public void TheActivationServerRefusesEveryCall()
        {
            Install(5, 0x1234, "0x400");
            var activator = new LicenseActivator("localhost", 443);
            var customer = new CustomerInfo("Ivan", "Petrov", "ivan@example.com", "Org", "+7 000");
            // Every call that needs the activation server returns ActivationNotAvailable,
            // including the detach and return-to-pool functions called without a LicenseActivator.
            Assert.All(new[]
            {
                activator.Activate("ABCD-1234", customer, out uint licenseId),
                activator.Update(5),
                activator.CheckUpdateIsAvailable(5),
                activator.CheckIsNotBanned(5),
                activator.SendActivationRequest("ABCD-1234", customer, new byte[] { 1 }, out byte[] response),
                activator.SendUpdateRequest(new byte[] { 1 }, out response),
                activator.LicenseRehost(new byte[] { 1 }),
                activator.SendRehostRequest(new byte[] { 1 }, "fingerprint", out response),
                activator.DongleSetLicense(0x1234, "ABCD-1234", 1),
                GrdLicenseDetach(null, new[] { new GrdProductFeaturePair(1, 2) }, 60, 1, "fingerprint", out response),
                GrdLicenseReturnToPool(5, out response),
            }, status => Assert.Equal(ActivationNotAvailable, status));
        }

        [Fact]
        public void AFeatureLoginIsRefusedAndItsCallsHaveNoHandle()
        {
            Install(5, 0x1234, "0x400");
            var feature = new Feature(1);
            // Login is refused, so each later call on the feature, Logout included, returns the
            // same code 1.
            Assert.Equal((Status)2, feature.Login(Codes, null));
            var context = new GrdAesContext();
            Assert.All(new[]
            {
                feature.Check(new byte[] { 1 }),
                feature.GetInfo(out string info),
                feature.Encrypt(new byte[16], FeatureEncryptMode.CBC, context),
                feature.Decrypt(new byte[16], FeatureEncryptMode.ECB, context),
                feature.CryptAndCount(new byte[16], FeatureEncryptMode.OFB, context, true, 1, 0),
                feature.Sign(new byte[] { 1 }, out byte[] sign),
                feature.GetTimeLimit(out long time),
                feature.GetRealTime(out time),
                feature.GetMaxConcurrentResource(out uint value),
                feature.GetRunCounter(out value),
                feature.MemoryGetSize(0, out time),
                feature.MemoryRead(0, 0, 0, new byte[4]),
                feature.MemoryWrite(0, 0, GrdMemoryWriteMode.XOR, 0, new byte[4]),
                feature.Logout(),
            }, status => Assert.Equal((Status)1, status));
            // Digest verification of arbitrary bytes fails with its own code.
            Assert.Equal((Status)35, GrdVerifyDigest(new byte[] { 1 }, new byte[] { 2 }, new byte[] { 3 }));
        }

        [Fact]
        public void DongleLedAndDriverTypeForAHeldAndAnUnknownDongle()
        {
            Install(6, 0x8765, "0x80");
            // LED blink and driver type succeed only for a dongle id held by an installed licence;
            // any other id gives DongleNotFound.
            Assert.Equal(Status.OK, GrdLedBlink(0x8765));
            Assert.Equal(DongleNotFound, GrdLedBlink(0x1111));

            // The driver type set here shows in licence info as its numeric value, WINUSB being 2.
            Assert.Equal(Status.OK, GrdSetDriverType(Codes, 0x8765, (uint)GrdDriverType.WINUSB));
            GrdGetLicenseInfo(null, Codes, out string licenses);
            Assert.Contains("\"driverType\":2", licenses);
            Assert.Equal(DongleNotFound, GrdSetDriverType(Codes, 0x1111, (uint)GrdDriverType.HID));
        }
    }
}
