using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace SelroLia.Activation.Utils
{
	public static class ZipUtils
	{
		// Содержимое файла из архива или null, если такого файла нет
		public static byte[] GetBytes( ZipFile zip, string entryName )
		{
			ZipEntry entry = zip.GetEntry( entryName );
			if (entry == null)
			{
				return null;
			}

			using (Stream input = zip.GetInputStream( entry ))
			{
				using (var output = new MemoryStream())
				{
					input.CopyTo( output );
					return output.ToArray();
				}
			}
		}
	}
}
