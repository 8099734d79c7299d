/*
 * Wraps the exports of a native licensing library in static methods and two nested classes,
 * binding each export at run time through a PlatformInvoker that is built on the first call and
 * then cached in a static field. The library file name lives in GrdDllName, set by the static
 * constructor or by SetPathToNativeLib, and is read only when an invoker is built. That means the
 * path must be chosen before the first call that needs a given export. Each wrapper turns managed
 * arguments into pinned pointers, NUL-terminated UTF-8 strings or native structs, invokes the
 * export and returns its Status. Results the native side allocates are copied into managed strings
 * or arrays and then passed to GrdFree. Feature keeps a handle from Login that all of its other
 * methods send on, and LicenseActivator keeps a host and port that several of its calls pass
 * along.
 */
namespace grdlic {
	/// <summary>
	/// Sealed, and its only instance constructor is private, so callers use it through its static
	/// members and its public nested classes.
	/// </summary>
	public sealed class GrdlicApi
	{
		/// <summary>
		/// Library file name given to each PlatformInvoker at the moment it is built; the static
		/// constructor fills it with the default name before any other static member runs.
		/// </summary>
		static string GrdDllName;

		/// <summary>
		/// Each Invoker field below starts null, is built by the first call to its wrapper and is
		/// reused after that; once built it keeps the library name GrdDllName held at that moment,
		/// so later path changes do not reach it.
		/// </summary>
		static PlatformInvoker GrdGetApiVersionInvoker;

		static PlatformInvoker GrdGetErrorMessageInvoker;

		static PlatformInvoker GrdGetLicenseInfoInvoker;

		static PlatformInvoker GrdLedBlinkInvoker;

		static PlatformInvoker GrdSetDriverTypeInvoker;

		static PlatformInvoker GrdFeatureLoginInvoker;

		static PlatformInvoker GrdFeatureLogoutInvoker;

		static PlatformInvoker GrdFeatureCheckInvoker;

		static PlatformInvoker GrdFeatureGetInfoInvoker;

		static PlatformInvoker GrdFeatureEncryptInvoker;

		static PlatformInvoker GrdFeatureDecryptInvoker;

		static PlatformInvoker GrdFeatureCryptAndCountInvoker;

		static PlatformInvoker GrdFeatureSignInvoker;

		static PlatformInvoker GrdVerifyDigestInvoker;

		static PlatformInvoker GrdFeatureGetTimeLimitInvoker;

		static PlatformInvoker GrdFeatureGetRealTimeInvoker;

		static PlatformInvoker GrdFeatureGetMaxConcurrentResourceInvoker;

		static PlatformInvoker GrdFeatureGetRunCounterInvoker;

		static PlatformInvoker GrdMemoryGetSizeInvoker;

		static PlatformInvoker GrdMemoryReadInvoker;

		static PlatformInvoker GrdMemoryWriteInvoker;

		/// <summary>
		/// Shared by every wrapper that receives memory allocated by the native library and must
		/// release it after copying.
		/// </summary>
		static PlatformInvoker GrdFreeInvoker;

		static PlatformInvoker GrdLicenseCheckSerialNumberFormatInvoker;

		static PlatformInvoker GrdLicenseActivateInvoker;

		static PlatformInvoker GrdLicenseUpdateInvoker;

		static PlatformInvoker GrdLicenseCheckUpdateIsAvailableInvoker;

		static PlatformInvoker GrdLicenseCheckIsNotBannedInvoker;

		static PlatformInvoker GrdLicenseRemoveInvoker;

		static PlatformInvoker GrdLicenseCreateActivationRequestInvoker;

		static PlatformInvoker GrdLicenseCreateUpdateRequestInvoker;

		static PlatformInvoker GrdLicenseSendActivationRequestInvoker;

		static PlatformInvoker GrdLicenseSendUpdateRequestInvoker;

		static PlatformInvoker GrdLicenseExtractForRehostInvoker;

		static PlatformInvoker GrdLicenseRehostInvoker;

		static PlatformInvoker GrdLicenseSendRehostRequestInvoker;

		static PlatformInvoker GrdLicenseDetachInvoker;

		static PlatformInvoker GrdLicenseReturnToPoolInvoker;

		static PlatformInvoker GrdLicenseInstallInvoker;

		static PlatformInvoker GrdGetHostFingerprintInvoker;

		static PlatformInvoker GrdDongleSetLicenseInvoker;

		static PlatformInvoker GrdGetSessionInfoInvoker;

		static PlatformInvoker GrdGetHostInfoInvoker;

		static PlatformInvoker GrdGetOfflineLicenseUpdateConfirmationInfoInvoker;

		/// <summary>
		/// Private and empty, so no GrdlicApi instance can be made outside the class.
		/// </summary>
		GrdlicApi()
		{
		}

		/// <summary>
		/// Counts bytes up to, but not including, the first zero byte, the way strlen does; for the
		/// bytes 'a', 'b', 0 it returns 2. The pointer must reach a terminating zero byte, since
		/// the loop has no other limit.
		/// </summary>
		static unsafe int GetCharArraySize(byte* arr)
		{
			int result = 0;
			while (*arr != 0)
			{
				result++;
				arr++;
			}
			return result;
		}

		/// <summary>
		/// Decodes a NUL-terminated native buffer as UTF-8: GetCharArraySize gives the byte length,
		/// that many bytes are copied into a managed array, and the array is decoded. A buffer
		/// whose first byte is zero returns an empty string without allocating or copying.
		/// </summary>
		static unsafe string GetStringFromByteArray(byte* arr)
		{
			int size = GetCharArraySize(arr);
			if (size == 0)
			{
				return "";
			}

			byte[] text = new byte[size];
			System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)arr), text, 0, text.Length);
			return System.Text.Encoding.UTF8.GetString(text);
		}

		/// <summary>
		/// Packs the three code fields of a VendorCodes object into a GrdVendorCodes value, the
		/// form whose address is handed to the native exports that take vendor codes.
		/// </summary>
		static GrdVendorCodes getRawVendorCodes(VendorCodes vc)
		{
			return new GrdVendorCodes(vc.m_publicCode, vc.m_privateReadCode, vc.m_privateWriteCode);
		}

		/// <summary>
		/// Runs before any static member is used, so GrdDllName holds the default file name from
		/// the start rather than an empty string.
		/// </summary>
		static GrdlicApi()
		{
			GrdDllName = "";
			SetApiPlatform();
		}

		/// <summary>
		/// File name used when no explicit one is given; SetPathToNativeLib appends it to the
		/// caller's directory.
		/// </summary>
		static string GetDefaultNativeLibName()
		{
			return "grdlic.dll";
		}

		/// <summary>
		/// Builds GrdDllName from a directory plus the default file name, adding the platform
		/// separator only when the path does not already end in a slash or backslash. On Windows,
		/// C:\lib gives C:\lib\grdlic.dll, C:\lib\ is used as it is, and an empty path gives just
		/// grdlic.dll. A null path throws when its Length is read. Invokers built earlier keep the
		/// old name.
		/// </summary>
		public static void SetPathToNativeLib(string path)
		{
			if (path.Length != 0)
			{
				char last = path[path.Length - 1];
				if (last != '\\' && last != '/')
				{
					path += System.IO.Path.DirectorySeparatorChar;
				}
			}

			GrdDllName = path + GetDefaultNativeLibName();
		}

		/// <summary>
		/// Same directory handling, but the file name depends on process bitness: IntPtr.Size is 8
		/// in a 64-bit process, which picks libname_x64, and 4 in a 32-bit one, which picks
		/// libname_x86.
		/// </summary>
		public static void SetPathToNativeLib(string pathToNativeLib, string libname_x86, string libname_x64)
		{
			if (pathToNativeLib.Length != 0)
			{
				char last = pathToNativeLib[pathToNativeLib.Length - 1];
				if (last != '\\' && last != '/')
				{
					pathToNativeLib += System.IO.Path.DirectorySeparatorChar;
				}
			}

			if (System.IntPtr.Size == 8)
			{
				GrdDllName = pathToNativeLib + libname_x64;
			}
			else
			{
				GrdDllName = pathToNativeLib + libname_x86;
			}
		}

		/// <summary>
		/// Restores the default file name only when GrdDllName is empty, so a name set by
		/// SetPathToNativeLib is left alone; Feature's constructor calls it as well before any of
		/// its invokers can be built.
		/// </summary>
		static void SetApiPlatform()
		{
			if (GrdDllName == "")
			{
				GrdDllName = GetDefaultNativeLibName();
			}
		}

		/// <summary>
		/// Unlike the other wrappers, this export is declared to return uint, and that value goes
		/// back in retval with Status.OK, while major and minor are written through pinned
		/// pointers. A Status result from Invoke is returned unchanged, and any other result, null
		/// included, becomes MANAGE_ERROR. Testing the type first avoids the cast exception the
		/// other wrappers would get from an unexpected result.
		/// </summary>
		public static unsafe Status GrdGetApiVersion(out uint retval, out uint major, out uint minor)
		{
			if (GrdGetApiVersionInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[2];
				paramTypes[0] = typeof(System.IntPtr);
				paramTypes[1] = typeof(System.IntPtr);
				GrdGetApiVersionInvoker = new PlatformInvoker("GrdGetApiVersion", GrdDllName, typeof(uint), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			// All three outputs are zeroed first, so each one holds 0 on every path where the
			// export does not write it.
			retval = 0;
			major = 0;
			minor = 0;
			System.Object returnValue = null;
			// Taking the address of an out parameter needs fixed, because it may refer to a
			// movable location such as a field of a heap object; both stay pinned for the whole
			// call.
			fixed (uint* _majorPinned = &major)
			{
				fixed (uint* _minorPinned = &minor)
				{
					returnValue = GrdGetApiVersionInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_majorPinned), new System.IntPtr((void*)_minorPinned) }));
				}
			}

			if (returnValue is uint)
			{
				retval = (uint)returnValue;
				return Status.OK;
			}

			if (returnValue is Status)
			{
				return (Status)returnValue;
			}

			return Status.MANAGE_ERROR;
		}

		/// <summary>
		/// Three codes, FUNCTION_NOT_FOUND, DLL_NOT_FOUND and MANAGE_ERROR, get fixed English texts
		/// here without building the invoker or calling the library, so these messages need no
		/// native call at all. Every other code is looked up by the native export in the requested
		/// language.
		/// </summary>
		public static unsafe Status GrdGetErrorMessage(Status error, GrdLanguageId lang, out string message)
		{
			if (error == Status.FUNCTION_NOT_FOUND)
			{
				message = "Function not found";
				return Status.OK;
			}

			if (error == Status.DLL_NOT_FOUND)
			{
				message = "Library not found";
				return Status.OK;
			}

			if (error == Status.MANAGE_ERROR)
			{
				message = "Internal error";
				return Status.OK;
			}

			if (GrdGetErrorMessageInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[4];
				paramTypes[0] = typeof(int);
				paramTypes[1] = typeof(int);
				paramTypes[2] = typeof(System.IntPtr);
				paramTypes[3] = typeof(int);
				GrdGetErrorMessageInvoker = new PlatformInvoker("GrdGetErrorMessage", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			// message keeps Unknown error when the export fails. On success the buffer is decoded
			// up to its first zero byte. The buffer holds 1024 bytes, and that length is passed so
			// the native side knows its limit.
			message = "Unknown error";
			byte[] buf = new byte[1024];
			fixed (byte* _bufPinned = buf)
			{
				// Unboxing needs the returned object to be a Status; anything else makes this cast
				// throw, a pattern shared by every wrapper below.
				Status retval = (Status)GrdGetErrorMessageInvoker.Invoke((new System.Object[] { (int)error, (int)lang, new System.IntPtr((void*)_bufPinned), buf.Length }));
				if (retval == Status.OK)
				{
					message = GetStringFromByteArray(_bufPinned);
				}

				return retval;
			}
		}

		/// <summary>
		/// Vendor codes are optional here: null sends a zero pointer instead of being rejected. The
		/// native side allocates the result text and returns its address through licensesArr; it is
		/// decoded as UTF-8 and released with GrdFree. On failure licenses stays null and nothing
		/// is freed.
		/// </summary>
		public static unsafe Status GrdGetLicenseInfo(string visibility, VendorCodes codes, out string licenses)
		{
			if (GrdGetLicenseInfoInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[3];
				paramTypes[0] = typeof(System.IntPtr);
				paramTypes[1] = typeof(System.IntPtr);
				paramTypes[2] = typeof(byte**);
				GrdGetLicenseInfoInvoker = new PlatformInvoker("GrdGetLicenseInfo", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			licenses = null;
			// Stays zero when codes is null; otherwise it holds the address of the local struct
			// copy made just below.
			System.IntPtr codesArr = System.IntPtr.Zero;
			if (codes != null)
			{
				GrdVendorCodes _rawCodes = getRawVendorCodes(codes);
				codesArr = new System.IntPtr((void*)&_rawCodes);
			}

			// A null visibility leaves an empty array, and fixed on an empty array yields a null
			// pointer, so the export receives null rather than an empty string. Otherwise a
			// trailing NUL is appended before encoding so the native side sees a C string.
			byte[] bytesVisibility = new byte[0];
			if (visibility != null)
			{
				bytesVisibility = System.Text.Encoding.UTF8.GetBytes(visibility + "\0");
			}

			fixed (byte* _bytesVisibilityPinned = bytesVisibility)
			{
				byte* licensesArr;
				Status retval = (Status)GrdGetLicenseInfoInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_bytesVisibilityPinned), codesArr, new System.IntPtr((void*)&licensesArr) }));
				if (retval != Status.OK)
				{
					return retval;
				}

				// The text is copied into a managed string before GrdFree runs, so the returned
				// string does not depend on native memory.
				licenses = GetStringFromByteArray(licensesArr);
				GrdFree(new System.IntPtr((void*)licensesArr));
				return Status.OK;
			}
		}

		/// <summary>
		/// Each array goes across as a length followed by a pointer, in the order key, data,
		/// signature. Null arrays are replaced with empty ones, which reach the export as length 0
		/// with a null pointer. The result is the export's status alone; nothing is written back to
		/// the arrays.
		/// </summary>
		public static unsafe Status GrdVerifyDigest(byte[] publicKey, byte[] data, byte[] signResult)
		{
			if (GrdVerifyDigestInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[6];
				paramTypes[0] = typeof(int);
				paramTypes[1] = typeof(System.IntPtr);
				paramTypes[2] = typeof(int);
				paramTypes[3] = typeof(System.IntPtr);
				paramTypes[4] = typeof(int);
				paramTypes[5] = typeof(System.IntPtr);
				GrdVerifyDigestInvoker = new PlatformInvoker("GrdVerifyDigest", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			if (publicKey == null)
			{
				publicKey = new byte[0];
			}

			if (data == null)
			{
				data = new byte[0];
			}

			if (signResult == null)
			{
				signResult = new byte[0];
			}

			fixed (byte* _publicKeyPinned = publicKey)
			{
				fixed (byte* _dataPinned = data)
				{
					fixed (byte* _signResultPinned = signResult)
					{
						Status retval = (Status)GrdVerifyDigestInvoker.Invoke((new System.Object[] { publicKey.Length, new System.IntPtr((void*)_publicKeyPinned), data.Length, new System.IntPtr((void*)_dataPinned), signResult.Length, new System.IntPtr((void*)_signResultPinned) }));
						return retval;
					}
				}
			}
		}

		/// <summary>
		/// Sends the dongle id straight through with no local checks and returns the export's
		/// status.
		/// </summary>
		public static Status GrdLedBlink(uint dongleId)
		{
			if (GrdLedBlinkInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[1];
				paramTypes[0] = typeof(uint);
				GrdLedBlinkInvoker = new PlatformInvoker("GrdLedBlink", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			return (Status)GrdLedBlinkInvoker.Invoke((new System.Object[] { dongleId }));
		}

		/// <summary>
		/// Null codes return INVALID_PARAMETER without calling the export, although the invoker is
		/// built first. The raw codes sit in a local struct whose address is passed, so they stay
		/// valid for the length of the call.
		/// </summary>
		public static unsafe Status GrdSetDriverType(VendorCodes codes, uint dongleId, uint driverType)
		{
			if (GrdSetDriverTypeInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[3];
				paramTypes[0] = typeof(System.IntPtr);
				paramTypes[1] = typeof(uint);
				paramTypes[2] = typeof(uint);
				GrdSetDriverTypeInvoker = new PlatformInvoker("GrdSetDriverType", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			if (codes == null)
			{
				return Status.INVALID_PARAMETER;
			}

			GrdVendorCodes _rawCodes = getRawVendorCodes(codes);
			return (Status)GrdSetDriverTypeInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)&_rawCodes), dongleId, driverType }));
		}

		/// <summary>
		/// Sends the whole response buffer with its byte length; a null response becomes length 0
		/// with a null pointer.
		/// </summary>
		public static unsafe Status InstallLicense(byte[] response)
		{
			if (GrdLicenseInstallInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[2];
				paramTypes[0] = typeof(System.IntPtr);
				paramTypes[1] = typeof(int);
				GrdLicenseInstallInvoker = new PlatformInvoker("GrdLicenseInstall", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			if (response == null)
			{
				response = new byte[0];
			}

			fixed (byte* _responsePinned = response)
			{
				Status retval = (Status)GrdLicenseInstallInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_responsePinned), response.Length }));
				return retval;
			}
		}

		/// <summary>
		/// Releases memory the library handed back. Each wrapper calls it right after copying a
		/// native result into managed memory and skips it on failure paths, where no pointer was
		/// received. Its status is ignored.
		/// </summary>
		static void GrdFree(System.IntPtr anyObjRef)
		{
			if (GrdFreeInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[1];
				paramTypes[0] = typeof(System.IntPtr);
				GrdFreeInvoker = new PlatformInvoker("GrdFree", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			GrdFreeInvoker.Invoke((new System.Object[] { anyObjRef }));
		}

		/// <summary>
		/// Rejects a null or empty feature list with INVALID_PARAMETER before calling the export;
		/// the check also keeps the later address of arrfeaturesList[0] from being taken on an
		/// empty array, which would throw. On success the export returns a pointer and a byte count
		/// for the recipient license, which is copied into recipientLicense and then freed.
		/// </summary>
		public static unsafe Status GrdLicenseDetach(string visibility, GrdProductFeaturePair[] featuresList, uint durationInSec, ushort concurrentResourceToConsume, string recipientHardwareFingerpint, out byte[] recipientLicense)
		{
			if (GrdLicenseDetachInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[8];
				paramTypes[0] = typeof(System.IntPtr);
				paramTypes[1] = typeof(System.IntPtr);
				paramTypes[2] = typeof(uint);
				paramTypes[3] = typeof(uint);
				paramTypes[4] = typeof(ushort);
				paramTypes[5] = typeof(System.IntPtr);
				paramTypes[6] = typeof(System.IntPtr);
				paramTypes[7] = typeof(System.IntPtr);
				GrdLicenseDetachInvoker = new PlatformInvoker("GrdLicenseDetach", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			recipientLicense = null;
			if (featuresList == null || featuresList.Length == 0)
			{
				return Status.INVALID_PARAMETER;
			}

			byte[] bytesVisibility = new byte[0];
			if (visibility != null)
			{
				bytesVisibility = System.Text.Encoding.UTF8.GetBytes(visibility + "\0");
			}

			uint size = 0;
			// A null fingerprint does not throw here: null concatenated with a NUL is just the
			// NUL, so the export receives an empty C string.
			byte[] bytesRecipientHardwareFingerpint = System.Text.Encoding.UTF8.GetBytes(recipientHardwareFingerpint + "\0");
			// Pairs are copied into GrdProductFeaturePairInternal values, so the export gets one
			// contiguous array in native layout, with the element count passed as a separate uint.
			GrdProductFeaturePairInternal[] arrfeaturesList = new GrdProductFeaturePairInternal[featuresList.Length];
			int i = 0;
			while (i < featuresList.Length)
			{
				arrfeaturesList[i] = new GrdProductFeaturePairInternal(featuresList[i].productNumber, featuresList[i].featureNumber);
				i++;
			}

			// All three input buffers stay pinned together for the single call. The output pointer
			// and size are stack locals and need no pinning.
			fixed (byte* _bytesVisibilityPinned = bytesVisibility)
			{
				fixed (GrdProductFeaturePairInternal* _arrfeaturesListPinned = &arrfeaturesList[0])
				{
					fixed (byte* _bytesRecipientHardwareFingerpintPinned = bytesRecipientHardwareFingerpint)
					{
						byte* recipientLicensePtr;
						// Argument order: visibility, features, feature count, duration, resource
						// count, fingerprint, then the addresses that receive the license pointer
						// and its size.
						Status retval = (Status)GrdLicenseDetachInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_bytesVisibilityPinned), new System.IntPtr((void*)_arrfeaturesListPinned), (uint)featuresList.Length, durationInSec, concurrentResourceToConsume, new System.IntPtr((void*)_bytesRecipientHardwareFingerpintPinned), new System.IntPtr((void*)&recipientLicensePtr), new System.IntPtr((void*)&size) }));
						if (retval != Status.OK)
						{
							return retval;
						}

						// size is the byte count the export reported; a size of 0 gives an empty
						// array.
						recipientLicense = new byte[size];
						System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)recipientLicensePtr), recipientLicense, 0, recipientLicense.Length);
						GrdFree(new System.IntPtr((void*)recipientLicensePtr));
						return Status.OK;
					}
				}
			}
		}

		/// <summary>
		/// Uses the same out-buffer pattern with the license id as the only input: the export fills
		/// a pointer and a byte count, which are copied into licenseToReturn and freed; on failure
		/// the output stays null.
		/// </summary>
		public static unsafe Status GrdLicenseReturnToPool(uint licenseId, out byte[] licenseToReturn)
		{
			if (GrdLicenseReturnToPoolInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[3];
				paramTypes[0] = typeof(uint);
				paramTypes[1] = typeof(System.IntPtr);
				paramTypes[2] = typeof(System.IntPtr);
				GrdLicenseReturnToPoolInvoker = new PlatformInvoker("GrdLicenseReturnToPool", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			licenseToReturn = null;
			uint size = 0;
			byte* licenseToReturnPtr;
			Status retval = (Status)GrdLicenseReturnToPoolInvoker.Invoke((new System.Object[] { licenseId, new System.IntPtr((void*)&licenseToReturnPtr), new System.IntPtr((void*)&size) }));
			if (retval != Status.OK)
			{
				return retval;
			}

			licenseToReturn = new byte[size];
			System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)licenseToReturnPtr), licenseToReturn, 0, licenseToReturn.Length);
			GrdFree(new System.IntPtr((void*)licenseToReturnPtr));
			return Status.OK;
		}

		/// <summary>
		/// The out pointer comes first and visibility second, the reverse of the other info calls.
		/// A null visibility leaves bytesVisibility null, and fixed on a null array yields a null
		/// pointer, so the export gets null just as it does from the empty arrays used elsewhere.
		/// </summary>
		public static unsafe Status GrdGetHostFingerprint(out string hostFingerprintJson, string visibility)
		{
			if (GrdGetHostFingerprintInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[2];
				paramTypes[0] = typeof(System.IntPtr);
				paramTypes[1] = typeof(System.IntPtr);
				GrdGetHostFingerprintInvoker = new PlatformInvoker("GrdGetHostFingerprint", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			hostFingerprintJson = null;
			byte[] bytesVisibility = null;
			if (visibility != null)
			{
				bytesVisibility = System.Text.Encoding.UTF8.GetBytes(visibility + "\0");
			}

			fixed (byte* _bytesVisibilityPinned = bytesVisibility)
			{
				byte* hostFingerprint;
				Status retval = (Status)GrdGetHostFingerprintInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)&hostFingerprint), new System.IntPtr((void*)_bytesVisibilityPinned) }));
				if (retval != Status.OK)
				{
					return retval;
				}

				hostFingerprintJson = GetStringFromByteArray(hostFingerprint);
				GrdFree(new System.IntPtr((void*)hostFingerprint));
				return Status.OK;
			}
		}

		/// <summary>
		/// Mirrors GrdGetLicenseInfo: optional vendor codes, optional visibility JSON, and a
		/// native-allocated UTF-8 result that is decoded into sessionInfoJsonArray and freed,
		/// leaving the output null on failure.
		/// </summary>
		public static unsafe Status GrdGetSessionInfo(string visibilityJson, VendorCodes codes, out string sessionInfoJsonArray)
		{
			if (GrdGetSessionInfoInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[3];
				paramTypes[0] = typeof(System.IntPtr);
				paramTypes[1] = typeof(System.IntPtr);
				paramTypes[2] = typeof(byte**);
				GrdGetSessionInfoInvoker = new PlatformInvoker("GrdGetSessionInfo", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			sessionInfoJsonArray = null;
			System.IntPtr codesArr = System.IntPtr.Zero;
			if (codes != null)
			{
				GrdVendorCodes _rawCodes = getRawVendorCodes(codes);
				codesArr = new System.IntPtr((void*)&_rawCodes);
			}

			byte[] bytesVisibility = new byte[0];
			if (visibilityJson != null)
			{
				bytesVisibility = System.Text.Encoding.UTF8.GetBytes(visibilityJson + "\0");
			}

			fixed (byte* _bytesVisibilityPinned = bytesVisibility)
			{
				byte* sessionInfoArr;
				Status retval = (Status)GrdGetSessionInfoInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_bytesVisibilityPinned), codesArr, new System.IntPtr((void*)&sessionInfoArr) }));
				if (retval != Status.OK)
				{
					return retval;
				}

				sessionInfoJsonArray = GetStringFromByteArray(sessionInfoArr);
				GrdFree(new System.IntPtr((void*)sessionInfoArr));
				return Status.OK;
			}
		}

		/// <summary>
		/// Takes only the visibility JSON; the result text is decoded into hostInfoJsonArray and
		/// the native copy is freed. On failure the output stays null.
		/// </summary>
		public static unsafe Status GrdGetHostInfo(string visibilityJson, out string hostInfoJsonArray)
		{
			if (GrdGetHostInfoInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[2];
				paramTypes[0] = typeof(System.IntPtr);
				paramTypes[1] = typeof(byte**);
				GrdGetHostInfoInvoker = new PlatformInvoker("GrdGetHostInfo", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			hostInfoJsonArray = null;
			byte[] bytesVisibility = new byte[0];
			if (visibilityJson != null)
			{
				bytesVisibility = System.Text.Encoding.UTF8.GetBytes(visibilityJson + "\0");
			}

			fixed (byte* _bytesVisibilityPinned = bytesVisibility)
			{
				byte* hostInfoArr;
				Status retval = (Status)GrdGetHostInfoInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_bytesVisibilityPinned), new System.IntPtr((void*)&hostInfoArr) }));
				if (retval != Status.OK)
				{
					return retval;
				}

				hostInfoJsonArray = GetStringFromByteArray(hostInfoArr);
				GrdFree(new System.IntPtr((void*)hostInfoArr));
				return Status.OK;
			}
		}

		/// <summary>
		/// Takes no inputs; the export only fills the result pointer, which is decoded and freed on
		/// success.
		/// </summary>
		public static unsafe Status GrdGetOfflineLicenseUpdateConfirmationInfo(out string confirmationInfoJson)
		{
			if (GrdGetOfflineLicenseUpdateConfirmationInfoInvoker == null)
			{
				System.Type[] paramTypes = new System.Type[1];
				paramTypes[0] = typeof(byte**);
				GrdGetOfflineLicenseUpdateConfirmationInfoInvoker = new PlatformInvoker("GrdGetOfflineLicenseUpdateConfirmationInfo", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
			}

			confirmationInfoJson = null;
			byte* confirmationInfo;
			Status retval = (Status)GrdGetOfflineLicenseUpdateConfirmationInfoInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)&confirmationInfo) }));
			if (retval != Status.OK)
			{
				return retval;
			}

			confirmationInfoJson = GetStringFromByteArray(confirmationInfo);
			GrdFree(new System.IntPtr((void*)confirmationInfo));
			return Status.OK;
		}

		/// <summary>
		/// Holds one feature number and, after a successful Login, the session handle that each of
		/// its other methods sends as its first argument. The value uint.MaxValue marks no handle:
		/// it is the initial value and the one Logout restores.
		/// </summary>
		public class Feature
		{
			uint m_number;

			/// <summary>
			/// Methods called while this is uint.MaxValue still pass it to the export unchanged;
			/// only Logout and the finalizer look at it here.
			/// </summary>
			uint m_handle = uint.MaxValue;
			public Feature(uint number)
			{
				// Ensures a library name is set before any invoker for this instance is built.
				GrdlicApi.SetApiPlatform();
				m_number = number;
			}

			/// <summary>
			/// When the object is collected, logs out a handle the caller never released; no call
			/// is made if Login never succeeded or Logout already ran.
			/// </summary>
			~Feature()
			{
				if (m_handle != uint.MaxValue)
				{
					Logout();
				}
			}

			/// <summary>
			/// Vendor codes are required here, unlike in the info calls. The export writes the
			/// handle into a local, and m_handle is set only on OK, so a failed Login keeps the
			/// previous handle. A second successful Login replaces m_handle without logging out the
			/// earlier one.
			/// </summary>
			public unsafe Status Login(VendorCodes codes, string visibility)
			{
				if (GrdFeatureLoginInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[4];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					paramTypes[2] = typeof(System.IntPtr);
					paramTypes[3] = typeof(System.IntPtr);
					GrdFeatureLoginInvoker = new PlatformInvoker("GrdFeatureLogin", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (codes == null)
				{
					return Status.INVALID_PARAMETER;
				}

				GrdVendorCodes _rawCodes = getRawVendorCodes(codes);
				byte[] bytesVisibility = new byte[0];
				if (visibility != null)
				{
					bytesVisibility = System.Text.Encoding.UTF8.GetBytes(visibility + "\0");
				}

				uint handle = uint.MaxValue;
				fixed (byte* _bytesVisibilityPinned = bytesVisibility)
				{
					Status retval = (Status)GrdFeatureLoginInvoker.Invoke((new System.Object[] { m_number, new System.IntPtr((void*)&_rawCodes), new System.IntPtr((void*)_bytesVisibilityPinned), new System.IntPtr((void*)&handle) }));
					if (retval != Status.OK)
					{
						return retval;
					}

					m_handle = handle;
					return Status.OK;
				}
			}

			/// <summary>
			/// m_handle is reset to uint.MaxValue whatever the export returns, so after a Logout,
			/// even a failed one, the finalizer makes no further call.
			/// </summary>
			public Status Logout()
			{
				if (GrdFeatureLogoutInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[1];
					paramTypes[0] = typeof(uint);
					GrdFeatureLogoutInvoker = new PlatformInvoker("GrdFeatureLogout", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				Status retval = (Status)GrdFeatureLogoutInvoker.Invoke((new System.Object[] { m_handle }));
				m_handle = uint.MaxValue;
				return retval;
			}

			/// <summary>
			/// The key goes as a length followed by a pointer; null becomes length 0 with a null
			/// pointer.
			/// </summary>
			public unsafe Status Check(byte[] publicKey)
			{
				if (GrdFeatureCheckInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[3];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(int);
					paramTypes[2] = typeof(System.IntPtr);
					GrdFeatureCheckInvoker = new PlatformInvoker("GrdFeatureCheck", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (publicKey == null)
				{
					publicKey = new byte[0];
				}

				fixed (byte* _publicKeyPinned = publicKey)
				{
					Status retval = (Status)GrdFeatureCheckInvoker.Invoke((new System.Object[] { m_handle, publicKey.Length, new System.IntPtr((void*)_publicKeyPinned) }));
					return retval;
				}
			}

			/// <summary>
			/// Gets the feature's license text through a native-allocated buffer that is decoded
			/// and freed; licenseInfo stays null on failure.
			/// </summary>
			public unsafe Status GetInfo(out string licenseInfo)
			{
				if (GrdFeatureGetInfoInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[2];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(byte**);
					GrdFeatureGetInfoInvoker = new PlatformInvoker("GrdFeatureGetInfo", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				licenseInfo = null;
				byte* licenseInfoPtr;
				Status retval = (Status)GrdFeatureGetInfoInvoker.Invoke((new System.Object[] { m_handle, new System.IntPtr((void*)&licenseInfoPtr) }));
				if (retval != Status.OK)
				{
					return retval;
				}

				licenseInfo = GetStringFromByteArray(licenseInfoPtr);
				GrdFree(new System.IntPtr((void*)licenseInfoPtr));
				return Status.OK;
			}

			/// <summary>
			/// The caller's array, pinned and sent with its length, is the only data buffer, and
			/// there is no separate output, so the result comes back in data itself. An optional
			/// GrdAesContext is copied into a GrdAesContextInternal struct: its iv and inf go into
			/// the struct's fixed buffers, the struct's address is passed, and after success both
			/// are copied back so the caller's context holds whatever the native call left there
			/// for the next call.
			/// </summary>
			public unsafe Status Encrypt(byte[] data, FeatureEncryptMode mode, GrdAesContext context)
			{
				if (GrdFeatureEncryptInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[6];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(int);
					paramTypes[2] = typeof(System.IntPtr);
					paramTypes[3] = typeof(int);
					paramTypes[4] = typeof(System.IntPtr);
					paramTypes[5] = typeof(int);
					GrdFeatureEncryptInvoker = new PlatformInvoker("GrdFeatureEncrypt", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (data == null)
				{
					data = new byte[0];
				}

				// With no context the pointer stays zero, but a struct size is still sent, since
				// Marshal.SizeOf is taken of the default struct in either case.
				System.IntPtr contextStructPtr = System.IntPtr.Zero;
				GrdAesContextInternal contextStruct = new GrdAesContextInternal();
				if (context != null)
				{
					contextStruct = new GrdAesContextInternal();
					// Marshal.Copy writes context.iv.Length and context.inf.Length bytes, so both
					// arrays must be no longer than the matching fixed buffers in
					// GrdAesContextInternal.
					System.Runtime.InteropServices.Marshal.Copy(context.iv, 0, new System.IntPtr((void*)contextStruct.iv), context.iv.Length);
					System.Runtime.InteropServices.Marshal.Copy(context.inf, 0, new System.IntPtr((void*)contextStruct.inf), context.inf.Length);
					contextStructPtr = new System.IntPtr((void*)&contextStruct);
				}

				fixed (byte* _dataPinned = data)
				{
					// The mode enum is boxed and sent in the slot declared as int.
					Status retval = (Status)GrdFeatureEncryptInvoker.Invoke((new System.Object[] { m_handle, data.Length, new System.IntPtr((void*)_dataPinned), mode, contextStructPtr, System.Runtime.InteropServices.Marshal.SizeOf(contextStruct) }));
					if (retval != Status.OK)
					{
						return retval;
					}

					// Copy-back runs only on success; after a failure the caller's iv and inf keep
					// their earlier contents.
					if (context != null)
					{
						System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)contextStruct.iv), context.iv, 0, context.iv.Length);
						System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)contextStruct.inf), context.inf, 0, context.inf.Length);
					}

					return Status.OK;
				}
			}

			/// <summary>
			/// Uses the same marshalling as Encrypt, bound to GrdFeatureDecrypt: data is sent in
			/// place, and the context is copied in before the call and back out after a successful
			/// one.
			/// </summary>
			public unsafe Status Decrypt(byte[] data, FeatureEncryptMode mode, GrdAesContext context)
			{
				if (GrdFeatureDecryptInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[6];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(int);
					paramTypes[2] = typeof(System.IntPtr);
					paramTypes[3] = typeof(int);
					paramTypes[4] = typeof(System.IntPtr);
					paramTypes[5] = typeof(int);
					GrdFeatureDecryptInvoker = new PlatformInvoker("GrdFeatureDecrypt", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (data == null)
				{
					data = new byte[0];
				}

				System.IntPtr contextStructPtr = System.IntPtr.Zero;
				GrdAesContextInternal contextStruct = new GrdAesContextInternal();
				if (context != null)
				{
					contextStruct = new GrdAesContextInternal();
					System.Runtime.InteropServices.Marshal.Copy(context.iv, 0, new System.IntPtr((void*)contextStruct.iv), context.iv.Length);
					System.Runtime.InteropServices.Marshal.Copy(context.inf, 0, new System.IntPtr((void*)contextStruct.inf), context.inf.Length);
					contextStructPtr = new System.IntPtr((void*)&contextStruct);
				}

				fixed (byte* _dataPinned = data)
				{
					Status retval = (Status)GrdFeatureDecryptInvoker.Invoke((new System.Object[] { m_handle, data.Length, new System.IntPtr((void*)_dataPinned), mode, contextStructPtr, System.Runtime.InteropServices.Marshal.SizeOf(contextStruct) }));
					if (retval != Status.OK)
					{
						return retval;
					}

					if (context != null)
					{
						System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)contextStruct.iv), context.iv, 0, context.iv.Length);
						System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)contextStruct.inf), context.inf, 0, context.inf.Length);
					}

					return Status.OK;
				}
			}

			/// <summary>
			/// Combines the Encrypt and Decrypt marshalling with three extra unsigned arguments,
			/// the direction flag, n and flags, sent in that order after the context size.
			/// </summary>
			public unsafe Status CryptAndCount(byte[] data, FeatureEncryptMode mode, GrdAesContext context, bool doDecryption, uint n, uint flags)
			{
				if (GrdFeatureCryptAndCountInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[9];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(int);
					paramTypes[2] = typeof(System.IntPtr);
					paramTypes[3] = typeof(int);
					paramTypes[4] = typeof(System.IntPtr);
					paramTypes[5] = typeof(int);
					paramTypes[6] = typeof(uint);
					paramTypes[7] = typeof(uint);
					paramTypes[8] = typeof(uint);
					GrdFeatureCryptAndCountInvoker = new PlatformInvoker("GrdFeatureCryptAndCount", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (data == null)
				{
					data = new byte[0];
				}

				System.IntPtr contextStructPtr = System.IntPtr.Zero;
				GrdAesContextInternal contextStruct = new GrdAesContextInternal();
				if (context != null)
				{
					contextStruct = new GrdAesContextInternal();
					System.Runtime.InteropServices.Marshal.Copy(context.iv, 0, new System.IntPtr((void*)contextStruct.iv), context.iv.Length);
					System.Runtime.InteropServices.Marshal.Copy(context.inf, 0, new System.IntPtr((void*)contextStruct.inf), context.inf.Length);
					contextStructPtr = new System.IntPtr((void*)&contextStruct);
				}

				// doDecryption goes across as 1 for true and 0 for false.
				uint intArg = 0;
				if (doDecryption)
				{
					intArg = 1;
				}

				fixed (byte* _dataPinned = data)
				{
					Status retval = (Status)GrdFeatureCryptAndCountInvoker.Invoke((new System.Object[] { m_handle, data.Length, new System.IntPtr((void*)_dataPinned), mode, contextStructPtr, System.Runtime.InteropServices.Marshal.SizeOf(contextStruct), intArg, n, flags }));
					if (retval != Status.OK)
					{
						return retval;
					}

					if (context != null)
					{
						System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)contextStruct.iv), context.iv, 0, context.iv.Length);
						System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)contextStruct.inf), context.inf, 0, context.inf.Length);
					}

					return Status.OK;
				}
			}

			/// <summary>
			/// The signature buffer is always 40 bytes and is allocated before the call, so
			/// signResult is a 40-byte array even when the export fails; only the returned status
			/// tells whether it holds a signature. Null data becomes length 0 with a null pointer.
			/// </summary>
			public unsafe Status Sign(byte[] data, out byte[] signResult)
			{
				if (GrdFeatureSignInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[5];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(int);
					paramTypes[2] = typeof(System.IntPtr);
					paramTypes[3] = typeof(int);
					paramTypes[4] = typeof(System.IntPtr);
					GrdFeatureSignInvoker = new PlatformInvoker("GrdFeatureSign", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (data == null)
				{
					data = new byte[0];
				}

				signResult = new byte[40];
				fixed (byte* _dataPinned = data)
				{
					fixed (byte* _signResultPinned = signResult)
					{
						Status retval = (Status)GrdFeatureSignInvoker.Invoke((new System.Object[] { m_handle, data.Length, new System.IntPtr((void*)_dataPinned), signResult.Length, new System.IntPtr((void*)_signResultPinned) }));
						return retval;
					}
				}
			}

			/// <summary>
			/// remainingTime is zeroed, pinned and written by the export through its address; it
			/// stays 0 unless the export writes to it.
			/// </summary>
			public unsafe Status GetTimeLimit(out long remainingTime)
			{
				if (GrdFeatureGetTimeLimitInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[2];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					GrdFeatureGetTimeLimitInvoker = new PlatformInvoker("GrdFeatureGetTimeLimit", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				remainingTime = 0;
				fixed (long* _remainingTimePinned = &remainingTime)
				{
					Status retval = (Status)GrdFeatureGetTimeLimitInvoker.Invoke((new System.Object[] { m_handle, new System.IntPtr((void*)_remainingTimePinned) }));
					return retval;
				}
			}

			/// <summary>
			/// Bound to the export named GrdGetRealTime, without the Feature prefix that the
			/// invoker field carries. It otherwise follows the same pinned out-value pattern as
			/// GetTimeLimit.
			/// </summary>
			public unsafe Status GetRealTime(out long realTime)
			{
				if (GrdFeatureGetRealTimeInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[2];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					GrdFeatureGetRealTimeInvoker = new PlatformInvoker("GrdGetRealTime", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				realTime = 0;
				fixed (long* _realTimePinned = &realTime)
				{
					Status retval = (Status)GrdFeatureGetRealTimeInvoker.Invoke((new System.Object[] { m_handle, new System.IntPtr((void*)_realTimePinned) }));
					return retval;
				}
			}

			/// <summary>
			/// Same pinned out-value pattern, with a 32-bit result that starts at 0.
			/// </summary>
			public unsafe Status GetMaxConcurrentResource(out uint value)
			{
				if (GrdFeatureGetMaxConcurrentResourceInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[2];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					GrdFeatureGetMaxConcurrentResourceInvoker = new PlatformInvoker("GrdFeatureGetMaxConcurrentResource", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				value = 0;
				fixed (uint* _valuePinned = &value)
				{
					Status retval = (Status)GrdFeatureGetMaxConcurrentResourceInvoker.Invoke((new System.Object[] { m_handle, new System.IntPtr((void*)_valuePinned) }));
					return retval;
				}
			}

			/// <summary>
			/// Same pinned out-value pattern as GetMaxConcurrentResource, bound to
			/// GrdFeatureGetRunCounter.
			/// </summary>
			public unsafe Status GetRunCounter(out uint value)
			{
				if (GrdFeatureGetRunCounterInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[2];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					GrdFeatureGetRunCounterInvoker = new PlatformInvoker("GrdFeatureGetRunCounter", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				value = 0;
				fixed (uint* _valuePinned = &value)
				{
					Status retval = (Status)GrdFeatureGetRunCounterInvoker.Invoke((new System.Object[] { m_handle, new System.IntPtr((void*)_valuePinned) }));
					return retval;
				}
			}

			/// <summary>
			/// The memory id selects the region; its size comes back as a 64-bit value through a
			/// pinned pointer and is 0 unless the export writes it.
			/// </summary>
			public unsafe Status MemoryGetSize(uint memoryId, out long size)
			{
				if (GrdMemoryGetSizeInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[3];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(uint);
					paramTypes[2] = typeof(System.IntPtr);
					GrdMemoryGetSizeInvoker = new PlatformInvoker("GrdMemoryGetSize", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				size = 0;
				fixed (long* _sizePinned = &size)
				{
					Status retval = (Status)GrdMemoryGetSizeInvoker.Invoke((new System.Object[] { m_handle, memoryId, new System.IntPtr((void*)_sizePinned) }));
					return retval;
				}
			}

			/// <summary>
			/// Reads data.Length bytes starting at offset into the caller's array, so the array's
			/// length sets the request size; a null array becomes an empty request. Argument order
			/// is handle, id, password, length, offset, buffer.
			/// </summary>
			public unsafe Status MemoryRead(uint memoryId, uint password, uint offset, byte[] data)
			{
				if (GrdMemoryReadInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[6];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(uint);
					paramTypes[2] = typeof(uint);
					paramTypes[3] = typeof(int);
					paramTypes[4] = typeof(uint);
					paramTypes[5] = typeof(System.IntPtr);
					GrdMemoryReadInvoker = new PlatformInvoker("GrdMemoryRead", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (data == null)
				{
					data = new byte[0];
				}

				fixed (byte* _dataPinned = data)
				{
					Status retval = (Status)GrdMemoryReadInvoker.Invoke((new System.Object[] { m_handle, memoryId, password, data.Length, offset, new System.IntPtr((void*)_dataPinned) }));
					return retval;
				}
			}

			/// <summary>
			/// Writes all of data at offset. The write mode comes before the length, so the order
			/// is handle, id, password, mode, length, offset, buffer.
			/// </summary>
			public unsafe Status MemoryWrite(uint memoryId, uint password, GrdMemoryWriteMode mode, uint offset, byte[] data)
			{
				if (GrdMemoryWriteInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[7];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(uint);
					paramTypes[2] = typeof(uint);
					paramTypes[3] = typeof(int);
					paramTypes[4] = typeof(int);
					paramTypes[5] = typeof(uint);
					paramTypes[6] = typeof(System.IntPtr);
					GrdMemoryWriteInvoker = new PlatformInvoker("GrdMemoryWrite", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (data == null)
				{
					data = new byte[0];
				}

				fixed (byte* _dataPinned = data)
				{
					Status retval = (Status)GrdMemoryWriteInvoker.Invoke((new System.Object[] { m_handle, memoryId, password, mode, data.Length, offset, new System.IntPtr((void*)_dataPinned) }));
					return retval;
				}
			}
		}

		/// <summary>
		/// Holds the host and port shared by several of its calls; the host is encoded once and
		/// pinned again in each call that sends it.
		/// </summary>
		public class LicenseActivator
		{
			string m_host;

			/// <summary>
			/// UTF-8 host name with a trailing NUL, built in the constructor; a null host gives a
			/// one-byte buffer holding only the NUL.
			/// </summary>
			byte[] m_hostBuf;

			uint m_port;
			public LicenseActivator(string host, int port)
			{
				m_host = host;
				m_hostBuf = System.Text.Encoding.UTF8.GetBytes(m_host + "\0");
				// A plain cast in the default unchecked context, so a negative port wraps: -1
				// becomes 4294967295.
				m_port = (uint)port;
			}

			/// <summary>
			/// Fills a zeroed CustomerInfoRaw from the customer's strings, copying at most 63 bytes
			/// each of first and last name, 127 each of email and company name, and 31 of phone.
			/// Bytes left unwritten stay zero, so each copy is followed by a zero byte as long as
			/// its fixed buffer is longer than its cap. A null customerInfo returns the all-zero
			/// struct, and a null field inside it makes GetBytes throw.
			/// </summary>
			unsafe CustomerInfoRaw GetRawCustomerInfo(CustomerInfo customerInfo)
			{
				CustomerInfoRaw result = new CustomerInfoRaw();
				if (customerInfo != null)
				{
					byte[] charArr = System.Text.Encoding.UTF8.GetBytes(customerInfo.m_firstName);
					// Example: a 70-byte first name is cut to its first 63 bytes, while a 10-byte
					// one is copied whole and followed by zeros.
					int charArrLen = System.Math.Min(63, charArr.Length);
					System.Runtime.InteropServices.Marshal.Copy(charArr, 0, new System.IntPtr((void*)result.firstName), charArrLen);
					charArr = System.Text.Encoding.UTF8.GetBytes(customerInfo.m_lastName);
					charArrLen = System.Math.Min(63, charArr.Length);
					System.Runtime.InteropServices.Marshal.Copy(charArr, 0, new System.IntPtr((void*)result.lastName), charArrLen);
					charArr = System.Text.Encoding.UTF8.GetBytes(customerInfo.m_email);
					charArrLen = System.Math.Min(127, charArr.Length);
					System.Runtime.InteropServices.Marshal.Copy(charArr, 0, new System.IntPtr((void*)result.email), charArrLen);
					charArr = System.Text.Encoding.UTF8.GetBytes(customerInfo.m_companyName);
					charArrLen = System.Math.Min(127, charArr.Length);
					System.Runtime.InteropServices.Marshal.Copy(charArr, 0, new System.IntPtr((void*)result.companyName), charArrLen);
					charArr = System.Text.Encoding.UTF8.GetBytes(customerInfo.m_phone);
					charArrLen = System.Math.Min(31, charArr.Length);
					System.Runtime.InteropServices.Marshal.Copy(charArr, 0, new System.IntPtr((void*)result.phone), charArrLen);
				}

				return result;
			}

			/// <summary>
			/// A null serial number is rejected locally; otherwise the NUL-terminated UTF-8 string
			/// is checked by the export. Neither host nor port is used.
			/// </summary>
			public unsafe Status CheckSerialNumberFormat(string serialNumber)
			{
				if (GrdLicenseCheckSerialNumberFormatInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[1];
					paramTypes[0] = typeof(System.IntPtr);
					GrdLicenseCheckSerialNumberFormatInvoker = new PlatformInvoker("GrdLicenseCheckSerialNumberFormat", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (serialNumber == null)
				{
					return Status.INVALID_PARAMETER;
				}

				byte[] bytesSerialNumber = System.Text.Encoding.UTF8.GetBytes(serialNumber + "\0");
				fixed (byte* _bytesSerialNumberPinned = bytesSerialNumber)
				{
					Status retval = (Status)GrdLicenseCheckSerialNumberFormatInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_bytesSerialNumberPinned) }));
					return retval;
				}
			}

			/// <summary>
			/// Sends the serial number, host, port and raw customer info; the export writes the new
			/// license id through the pinned outLicenseId, which is set to 0 first and stays 0 when
			/// the local null check fails.
			/// </summary>
			public unsafe Status Activate(string serialNumber, CustomerInfo customerInfo, out uint outLicenseId)
			{
				if (GrdLicenseActivateInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[5];
					paramTypes[0] = typeof(System.IntPtr);
					paramTypes[1] = typeof(System.IntPtr);
					paramTypes[2] = typeof(uint);
					paramTypes[3] = typeof(System.IntPtr);
					paramTypes[4] = typeof(System.IntPtr);
					GrdLicenseActivateInvoker = new PlatformInvoker("GrdLicenseActivate", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				outLicenseId = 0;
				if (serialNumber == null)
				{
					return Status.INVALID_PARAMETER;
				}

				// The customer info becomes a stack struct whose address is passed; as a local it
				// stays valid for the whole call.
				CustomerInfoRaw rawCustomerInfo = GetRawCustomerInfo(customerInfo);
				byte[] bytesSerialNumber = System.Text.Encoding.UTF8.GetBytes(serialNumber + "\0");
				fixed (byte* _bytesSerialNumberPinned = bytesSerialNumber)
				{
					fixed (byte* _m_hostBufPinned = m_hostBuf)
					{
						fixed (uint* _outLicenseIdPinned = &outLicenseId)
						{
							Status retval = (Status)GrdLicenseActivateInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_bytesSerialNumberPinned), new System.IntPtr((void*)_m_hostBufPinned), m_port, new System.IntPtr((void*)&rawCustomerInfo), new System.IntPtr((void*)_outLicenseIdPinned) }));
							return retval;
						}
					}
				}
			}

			/// <summary>
			/// Sends the license id with the stored host and port; the status is the only result.
			/// </summary>
			public unsafe Status Update(uint licenseId)
			{
				if (GrdLicenseUpdateInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[3];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					paramTypes[2] = typeof(uint);
					GrdLicenseUpdateInvoker = new PlatformInvoker("GrdLicenseUpdate", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				fixed (byte* _m_hostBufPinned = m_hostBuf)
				{
					Status retval = (Status)GrdLicenseUpdateInvoker.Invoke((new System.Object[] { licenseId, new System.IntPtr((void*)_m_hostBufPinned), m_port }));
					return retval;
				}
			}

			/// <summary>
			/// Same arguments as Update, bound to GrdLicenseCheckUpdateIsAvailable; only the status
			/// comes back.
			/// </summary>
			public unsafe Status CheckUpdateIsAvailable(uint licenseId)
			{
				if (GrdLicenseCheckUpdateIsAvailableInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[3];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					paramTypes[2] = typeof(uint);
					GrdLicenseCheckUpdateIsAvailableInvoker = new PlatformInvoker("GrdLicenseCheckUpdateIsAvailable", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				fixed (byte* _m_hostBufPinned = m_hostBuf)
				{
					Status retval = (Status)GrdLicenseCheckUpdateIsAvailableInvoker.Invoke((new System.Object[] { licenseId, new System.IntPtr((void*)_m_hostBufPinned), m_port }));
					return retval;
				}
			}

			/// <summary>
			/// Same arguments as Update, bound to GrdLicenseCheckIsNotBanned; only the status comes
			/// back.
			/// </summary>
			public unsafe Status CheckIsNotBanned(uint licenseId)
			{
				if (GrdLicenseCheckIsNotBannedInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[3];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					paramTypes[2] = typeof(uint);
					GrdLicenseCheckIsNotBannedInvoker = new PlatformInvoker("GrdLicenseCheckIsNotBanned", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				fixed (byte* _m_hostBufPinned = m_hostBuf)
				{
					Status retval = (Status)GrdLicenseCheckIsNotBannedInvoker.Invoke((new System.Object[] { licenseId, new System.IntPtr((void*)_m_hostBufPinned), m_port }));
					return retval;
				}
			}

			/// <summary>
			/// Only the license id is sent; the stored host and port are not used.
			/// </summary>
			public Status Remove(uint licenseId)
			{
				if (GrdLicenseRemoveInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[1];
					paramTypes[0] = typeof(uint);
					GrdLicenseRemoveInvoker = new PlatformInvoker("GrdLicenseRemove", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				return (Status)GrdLicenseRemoveInvoker.Invoke((new System.Object[] { licenseId }));
			}

			/// <summary>
			/// Creates a request blob without the stored host or port: the export returns a pointer
			/// and byte count, which are copied into outRequest and freed. On failure outRequest
			/// stays null.
			/// </summary>
			public unsafe Status CreateActivationRequest(out byte[] outRequest)
			{
				if (GrdLicenseCreateActivationRequestInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[2];
					paramTypes[0] = typeof(System.IntPtr);
					paramTypes[1] = typeof(System.IntPtr);
					GrdLicenseCreateActivationRequestInvoker = new PlatformInvoker("GrdLicenseCreateActivationRequest", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				outRequest = null;
				Status retval = Status.OK;
				uint size = 0;
				byte* outRequestPtr;
				retval = (Status)GrdLicenseCreateActivationRequestInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)&outRequestPtr), new System.IntPtr((void*)&size) }));
				if (retval != Status.OK)
				{
					return retval;
				}

				outRequest = new byte[size];
				System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)outRequestPtr), outRequest, 0, outRequest.Length);
				GrdFree(new System.IntPtr((void*)outRequestPtr));
				return Status.OK;
			}

			/// <summary>
			/// Same out-buffer pattern as CreateActivationRequest, with the license id sent first.
			/// </summary>
			public unsafe Status CreateUpdateRequest(uint licenseId, out byte[] outRequest)
			{
				if (GrdLicenseCreateUpdateRequestInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[3];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					paramTypes[2] = typeof(System.IntPtr);
					GrdLicenseCreateUpdateRequestInvoker = new PlatformInvoker("GrdLicenseCreateUpdateRequest", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				outRequest = null;
				uint size = 0;
				byte* outRequestPtr;
				Status retval = (Status)GrdLicenseCreateUpdateRequestInvoker.Invoke((new System.Object[] { licenseId, new System.IntPtr((void*)&outRequestPtr), new System.IntPtr((void*)&size) }));
				if (retval != Status.OK)
				{
					return retval;
				}

				outRequest = new byte[size];
				System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)outRequestPtr), outRequest, 0, outRequest.Length);
				GrdFree(new System.IntPtr((void*)outRequestPtr));
				return Status.OK;
			}

			/// <summary>
			/// A null activationRequest becomes an empty buffer, but a null serial number is
			/// rejected with INVALID_PARAMETER. The pins end once the export returns; the response
			/// pointer refers to native memory, so the copy and GrdFree after the fixed blocks are
			/// unaffected.
			/// </summary>
			public unsafe Status SendActivationRequest(string serialNumber, CustomerInfo customerInfo, byte[] activationRequest, out byte[] outResponse)
			{
				if (GrdLicenseSendActivationRequestInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[8];
					paramTypes[0] = typeof(System.IntPtr);
					paramTypes[1] = typeof(System.IntPtr);
					paramTypes[2] = typeof(System.IntPtr);
					paramTypes[3] = typeof(int);
					paramTypes[4] = typeof(System.IntPtr);
					paramTypes[5] = typeof(uint);
					paramTypes[6] = typeof(System.IntPtr);
					paramTypes[7] = typeof(System.IntPtr);
					GrdLicenseSendActivationRequestInvoker = new PlatformInvoker("GrdLicenseSendActivationRequest", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				outResponse = null;
				if (activationRequest == null)
				{
					activationRequest = new byte[0];
				}

				if (serialNumber == null)
				{
					return Status.INVALID_PARAMETER;
				}

				CustomerInfoRaw rawCustomerInfo = GetRawCustomerInfo(customerInfo);
				byte[] bytesSerialNumber = System.Text.Encoding.UTF8.GetBytes(serialNumber + "\0");
				Status retval = Status.OK;
				uint size = 0;
				byte* outResponsePtr;
				fixed (byte* _bytesSerialNumberPinned = bytesSerialNumber)
				{
					fixed (byte* _activationRequestPinned = activationRequest)
					{
						fixed (byte* _m_hostBufPinned = m_hostBuf)
						{
							retval = (Status)GrdLicenseSendActivationRequestInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_bytesSerialNumberPinned), new System.IntPtr((void*)&rawCustomerInfo), new System.IntPtr((void*)_activationRequestPinned), activationRequest.Length, new System.IntPtr((void*)_m_hostBufPinned), m_port, new System.IntPtr((void*)&outResponsePtr), new System.IntPtr((void*)&size) }));
						}
					}
				}

				if (retval != Status.OK)
				{
					return retval;
				}

				outResponse = new byte[size];
				System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)outResponsePtr), outResponse, 0, outResponse.Length);
				GrdFree(new System.IntPtr((void*)outResponsePtr));
				return Status.OK;
			}

			/// <summary>
			/// Argument order: request pointer, its length, host, port, then the addresses that
			/// receive the response pointer and its size. A null request is sent as length 0 with a
			/// null pointer.
			/// </summary>
			public unsafe Status SendUpdateRequest(byte[] updateRequest, out byte[] outResponse)
			{
				if (GrdLicenseSendUpdateRequestInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[6];
					paramTypes[0] = typeof(System.IntPtr);
					paramTypes[1] = typeof(int);
					paramTypes[2] = typeof(System.IntPtr);
					paramTypes[3] = typeof(uint);
					paramTypes[4] = typeof(System.IntPtr);
					paramTypes[5] = typeof(System.IntPtr);
					GrdLicenseSendUpdateRequestInvoker = new PlatformInvoker("GrdLicenseSendUpdateRequest", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				outResponse = null;
				if (updateRequest == null)
				{
					updateRequest = new byte[0];
				}

				Status retval = Status.OK;
				uint size = 0;
				byte* outResponsePtr;
				fixed (byte* _updateRequestPinned = updateRequest)
				{
					fixed (byte* _m_hostBufPinned = m_hostBuf)
					{
						retval = (Status)GrdLicenseSendUpdateRequestInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_updateRequestPinned), updateRequest.Length, new System.IntPtr((void*)_m_hostBufPinned), m_port, new System.IntPtr((void*)&outResponsePtr), new System.IntPtr((void*)&size) }));
					}
				}

				if (retval != Status.OK)
				{
					return retval;
				}

				outResponse = new byte[size];
				System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)outResponsePtr), outResponse, 0, outResponse.Length);
				GrdFree(new System.IntPtr((void*)outResponsePtr));
				return Status.OK;
			}

			/// <summary>
			/// Same out-buffer pattern keyed by license id: the donor license bytes are copied into
			/// outDonorLicense and the native copy freed, leaving the output null on failure.
			/// </summary>
			public unsafe Status LicenseExtractForRehost(uint licenseId, out byte[] outDonorLicense)
			{
				if (GrdLicenseExtractForRehostInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[3];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					paramTypes[2] = typeof(System.IntPtr);
					GrdLicenseExtractForRehostInvoker = new PlatformInvoker("GrdLicenseExtractForRehost", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				outDonorLicense = null;
				Status retval = Status.OK;
				uint size = 0;
				byte* outDonorLicensePtr;
				retval = (Status)GrdLicenseExtractForRehostInvoker.Invoke((new System.Object[] { licenseId, new System.IntPtr((void*)&outDonorLicensePtr), new System.IntPtr((void*)&size) }));
				if (retval != Status.OK)
				{
					return retval;
				}

				outDonorLicense = new byte[size];
				System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)outDonorLicensePtr), outDonorLicense, 0, outDonorLicense.Length);
				GrdFree(new System.IntPtr((void*)outDonorLicensePtr));
				return Status.OK;
			}

			/// <summary>
			/// Host and port come first, then the donor license pointer and its length; a null
			/// donor license becomes length 0, and the status is the only result.
			/// </summary>
			public unsafe Status LicenseRehost(byte[] donorLicense)
			{
				if (GrdLicenseRehostInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[4];
					paramTypes[0] = typeof(System.IntPtr);
					paramTypes[1] = typeof(uint);
					paramTypes[2] = typeof(System.IntPtr);
					paramTypes[3] = typeof(int);
					GrdLicenseRehostInvoker = new PlatformInvoker("GrdLicenseRehost", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (donorLicense == null)
				{
					donorLicense = new byte[0];
				}

				Status retval = Status.OK;
				fixed (byte* _donorLicensePinned = donorLicense)
				{
					fixed (byte* _m_hostBufPinned = m_hostBuf)
					{
						retval = (Status)GrdLicenseRehostInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_m_hostBufPinned), m_port, new System.IntPtr((void*)_donorLicensePinned), donorLicense.Length }));
					}
				}

				return retval;
			}

			/// <summary>
			/// recipientHardwareFingerpint must not be null: its Length is read while the arguments
			/// are assembled, which throws on null. The donor license, the fingerprint and the host
			/// stay pinned together, and the returned license bytes are copied into
			/// recipientLicense and freed.
			/// </summary>
			public unsafe Status SendRehostRequest(byte[] donorLicense, string recipientHardwareFingerpint, out byte[] recipientLicense)
			{
				if (GrdLicenseSendRehostRequestInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[8];
					paramTypes[0] = typeof(System.IntPtr);
					paramTypes[1] = typeof(uint);
					paramTypes[2] = typeof(System.IntPtr);
					paramTypes[3] = typeof(int);
					paramTypes[4] = typeof(System.IntPtr);
					paramTypes[5] = typeof(int);
					paramTypes[6] = typeof(System.IntPtr);
					paramTypes[7] = typeof(System.IntPtr);
					GrdLicenseSendRehostRequestInvoker = new PlatformInvoker("GrdLicenseSendRehostRequest", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				recipientLicense = null;
				if (donorLicense == null)
				{
					donorLicense = new byte[0];
				}

				byte[] bytesRecipientHardwareFingerpint = System.Text.Encoding.UTF8.GetBytes(recipientHardwareFingerpint + "\0");
				Status retval = Status.OK;
				uint size = 0;
				byte* recipientLicensePtr;
				fixed (byte* _donorLicensePinned = donorLicense)
				{
					fixed (byte* _bytesRecipientHardwareFingerpintPinned = bytesRecipientHardwareFingerpint)
					{
						fixed (byte* _m_hostBufPinned = m_hostBuf)
						{
							retval = (Status)GrdLicenseSendRehostRequestInvoker.Invoke((new System.Object[] { new System.IntPtr((void*)_m_hostBufPinned), m_port, new System.IntPtr((void*)_donorLicensePinned), donorLicense.Length, new System.IntPtr((void*)_bytesRecipientHardwareFingerpintPinned), recipientHardwareFingerpint.Length, new System.IntPtr((void*)&recipientLicensePtr), new System.IntPtr((void*)&size) }));
						}
					}
				}

				if (retval != Status.OK)
				{
					return retval;
				}

				recipientLicense = new byte[size];
				System.Runtime.InteropServices.Marshal.Copy(new System.IntPtr((void*)recipientLicensePtr), recipientLicense, 0, recipientLicense.Length);
				GrdFree(new System.IntPtr((void*)recipientLicensePtr));
				return Status.OK;
			}

			/// <summary>
			/// A null serial number returns INVALID_PARAMETER; otherwise the dongle id, serial
			/// number, driver type, host and port are sent in that order, and the export's status
			/// is returned.
			/// </summary>
			public unsafe Status DongleSetLicense(uint hardwareDongleId, string serialNumber, uint driverType)
			{
				if (GrdDongleSetLicenseInvoker == null)
				{
					System.Type[] paramTypes = new System.Type[5];
					paramTypes[0] = typeof(uint);
					paramTypes[1] = typeof(System.IntPtr);
					paramTypes[2] = typeof(uint);
					paramTypes[3] = typeof(System.IntPtr);
					paramTypes[4] = typeof(uint);
					GrdDongleSetLicenseInvoker = new PlatformInvoker("GrdDongleSetLicense", GrdDllName, typeof(Status), paramTypes, System.Runtime.InteropServices.CallingConvention.Winapi, System.Runtime.InteropServices.CharSet.Auto);
				}

				if (serialNumber == null)
				{
					return Status.INVALID_PARAMETER;
				}

				byte[] bytesSerialNumber = System.Text.Encoding.UTF8.GetBytes(serialNumber + "\0");
				fixed (byte* _bytesSerialNumberPinned = bytesSerialNumber)
				{
					fixed (byte* _m_hostBufPinned = m_hostBuf)
					{
						Status retval = (Status)GrdDongleSetLicenseInvoker.Invoke((new System.Object[] { hardwareDongleId, new System.IntPtr((void*)_bytesSerialNumberPinned), driverType, new System.IntPtr((void*)_m_hostBufPinned), m_port }));
						return retval;
					}
				}
			}
		}
	}
}
