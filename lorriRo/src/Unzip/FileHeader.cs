using System;

using ICSharpCode.SharpZipLib.Zip;

namespace lorriRo.Unzip
{
	/// <summary>
	/// One entry of the central directory of a zip file (InflateZipFile.ZipDir).
	/// </summary>
	public class FileHeader
	{
		internal readonly ZipEntry Entry;

		/// <summary>The entry's name inside the zip, with its folders.</summary>
		public string FileName { get { return Entry.Name; } }
		public long Size { get { return Entry.Size; } }
		public long CompressedSize { get { return Entry.CompressedSize; } }
		public long Crc { get { return Entry.Crc; } }
		public DateTime ModTime { get { return Entry.DateTime; } }
		public bool IsDirectory { get { return Entry.IsDirectory; } }

		internal FileHeader(ZipEntry entry)
		{
			Entry = entry;
		}

		public override string ToString()
		{
			return "FileHeader[" + FileName + ", " + Size + "]";
		}
	}
}
