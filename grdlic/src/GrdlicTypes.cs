/*
 * Declares the values shared by the grdlic wrapper: status codes, mode, language, driver and model
 * enums, and pairs of types in which a managed class holds vendor codes, customer details, a
 * product-feature pair or an AES context, while a struct of the same shape is laid out in
 * declaration order, most with Pack = 1. The customer struct holds text in fixed-size byte
 * buffers, so the length of each field is capped by its buffer.
 */
namespace grdlic
{
	public enum Status
	{
		/// <summary>
		/// Zero is success; PlatformInvoker returns the negative members itself when a reflective
		/// call fails, and callers also cast other numeric codes straight to Status, so values
		/// outside these members occur.
		/// </summary>
		OK = 0,
		INVALID_PARAMETER = 23,
		ASSERT_FAILED = -4,
		MANAGE_ERROR = -3,
		FUNCTION_NOT_FOUND = -2,
		DLL_NOT_FOUND = -1
	}

	public enum FeatureEncryptMode
	{
		ECB = 0,
		CBC = 1,
		CFB = 2,
		OFB = 4
	}

	public enum GrdMemoryWriteMode
	{
		MOV = 0,
		XOR = 1
	}

	public enum GrdLanguageId
	{
		EN = 0,
		RU = 1
	}

	public enum GrdDriverType
	{
		NONE = 0,
		HID = 1,
		WINUSB = 2,
		VENDOR = 3
	}

	public enum DongleModel
	{
		/// <summary>
		/// Tests put these same numbers into the dongleModel field of licence text and into
		/// dongleModel filters.
		/// </summary>
		GRD_HASP4_HL = 0x80,
		GRD_DL = 0x400
	}

	public class VendorCodes
	{
		/// <summary>
		/// Internal fields: code outside this assembly can set them only through the constructor
		/// and cannot read them back.
		/// </summary>
		internal uint m_publicCode;

		internal uint m_privateReadCode;

		internal uint m_privateWriteCode;
		public VendorCodes(uint publicCode, uint privateReadCode, uint privateWriteCode)
		{
			m_publicCode = publicCode;
			m_privateReadCode = privateReadCode;
			m_privateWriteCode = privateWriteCode;
		}
	}

	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
	public struct GrdVendorCodes
	{
		public uint publicCode;

		public uint privateReadCode;

		public uint privateWriteCode;
		public GrdVendorCodes(uint publicCode, uint privateReadCode, uint privateWriteCode)
		{
			this.publicCode = publicCode;
			this.privateReadCode = privateReadCode;
			this.privateWriteCode = privateWriteCode;
		}
	}

	public class CustomerInfo
	{
		internal string m_firstName;

		internal string m_lastName;

		internal string m_email;

		internal string m_companyName;

		internal string m_phone;
		public CustomerInfo(string firstName, string lastName, string email, string companyName, string phone)
		{
			m_firstName = firstName;
			m_lastName = lastName;
			m_email = email;
			m_companyName = companyName;
			m_phone = phone;
		}
	}

	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
	public unsafe struct CustomerInfoRaw
	{
		/// <summary>
		/// Buffers of 64, 64, 128, 128 and 32 bytes give a packed struct of 416 bytes with no
		/// padding.
		/// </summary>
		public fixed byte firstName[64];

		public fixed byte lastName[64];

		public fixed byte email[128];

		public fixed byte companyName[128];

		public fixed byte phone[32];
	}

	/// <summary>
	/// Class form of the pair; GrdProductFeaturePairInternal below has the same two fields as a
	/// packed 8-byte struct.
	/// </summary>
	public class GrdProductFeaturePair
	{
		public uint productNumber;

		public uint featureNumber;
		public GrdProductFeaturePair(uint productNumber, uint featureNumber)
		{
			this.productNumber = productNumber;
			this.featureNumber = featureNumber;
		}
	}

	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
	public struct GrdProductFeaturePairInternal
	{
		public uint productNumber;

		public uint featureNumber;
		public GrdProductFeaturePairInternal(uint productNumber, uint featureNumber)
		{
			this.productNumber = productNumber;
			this.featureNumber = featureNumber;
		}
	}

	public class GrdAesContext
	{
		/// <summary>
		/// Array lengths match the fixed buffers of GrdAesContextInternal, 16 and 8 bytes, 24 in
		/// all.
		/// </summary>
		public byte[] iv = new byte[16];

		public byte[] inf = new byte[8];
	}

	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
	public unsafe struct GrdAesContextInternal
	{
		public fixed byte iv[16];

		public fixed byte inf[8];
	}
}
