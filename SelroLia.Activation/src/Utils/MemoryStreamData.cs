using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace SelroLia.Activation.Utils
{
	// Источник данных для ZipFile.Add из потока в памяти
	public class MemoryStreamData : IStaticDataSource
	{
		private readonly MemoryStream _stream;

		public MemoryStreamData( MemoryStream stream )
		{
			_stream = stream;
		}

		/// <summary>
		/// The same caller-owned stream instance is returned on every call.
		/// </summary>
		public Stream GetSource()
		{
			return _stream;
		}
	}
}
