/*
 * Looks up one key in one section of an ini file by scanning its lines in order, matching section
 * and key names case-insensitively after trimming, and returns the trimmed value or the caller's
 * default when the file, section or key is absent.
 */
using System;
using System.IO;

namespace SelroLia.Activation.Utils
{
	// Чтение .ini по правилам профилей Windows, без вызова Win32
	public class IniFile
	{
		private readonly string _path;

		public IniFile( string path )
		{
			_path = path;
		}

		public string Read( string key, string section, string defaultValue )
		{
			if (!File.Exists( _path ))
			{
				return defaultValue;
			}

			bool inSection = false;
			foreach (string rawLine in File.ReadAllLines( _path ))
			{
				string line = rawLine.Trim();
				if (line.StartsWith( "[" ) && line.EndsWith( "]" ))
				{
					inSection = String.Equals( line.Substring( 1, line.Length - 2 ).Trim(), section, StringComparison.OrdinalIgnoreCase );
					continue;
				}

				int index = line.IndexOf( '=' );
				// A line without '=' or starting with '=' never matches, and the first match wins,
				// so a key repeated later in the section is ignored.
				if (inSection && index > 0 && String.Equals( line.Substring( 0, index ).Trim(), key, StringComparison.OrdinalIgnoreCase ))
				{
					return line.Substring( index + 1 ).Trim();
				}
			}
			return defaultValue;
		}
	}
}
