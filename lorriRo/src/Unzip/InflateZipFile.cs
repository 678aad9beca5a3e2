using System;
using System.Collections.Generic;
using System.IO;

using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace lorriRo.Unzip
{
	/// <summary>
	/// Reads a zip file (from a path or a stream) and inflates its entries into a folder.
	/// OpenZipFile, AttachToStream and DecompressZipFile return true on FAILURE, as their callers
	/// expect. An entry is written to a temporary file first and moved into place only after its
	/// CRC matched, so a corrupt zip never leaves a damaged file behind.
	/// </summary>
	public class InflateZipFile
	{
		private ZipFile _zipFile;
		private List<FileHeader> _zipDir;

		/// <summary>The entries of the open zip; null while none is open.</summary>
		public IEnumerable<FileHeader> ZipDir { get { return _zipDir; } }

		public bool OpenZipFile(string zipFilePath)
		{
			CloseZipFile();
			try
			{
				return _Open(new ZipFile(zipFilePath));
			}
			catch (Exception e)
			{
				Log.Warn("InflateZipFile.OpenZipFile() - failed: {0}, {1}", zipFilePath, e.Message);
				CloseZipFile();
				return true;
			}
		}

		/// <summary>
		/// Reads the zip from a stream, which must be seekable; a stream that is not is copied
		/// into memory first. The stream is closed with CloseZipFile.
		/// </summary>
		public bool AttachToStream(Stream stream)
		{
			CloseZipFile();
			try
			{
				if (!stream.CanSeek)
				{
					var memory = new MemoryStream();
					stream.CopyTo(memory);
					stream.Dispose();
					memory.Position = 0;
					stream = memory;
				}
				return _Open(new ZipFile(stream, false));
			}
			catch (Exception e)
			{
				Log.Warn("InflateZipFile.AttachToStream() - failed: {0}", e.Message);
				CloseZipFile();
				return true;
			}
		}

		private bool _Open(ZipFile zipFile)
		{
			_zipFile = zipFile;
			_zipDir = new List<FileHeader>((int)Math.Min(zipFile.Count, 4096));
			foreach (ZipEntry entry in zipFile)
				_zipDir.Add(new FileHeader(entry));
			return false;
		}

		/// <summary>
		/// Inflates one entry into targetFolder. outputFileName, when given, replaces the entry's
		/// name. A file keeps the folders its entry names under targetFolder (the callers read them
		/// there: the streamed chart descriptions' type folders, an update's sub-folders); with
		/// ignorePaths folder entries do nothing, the folders being made for the files. An existing
		/// file is kept unless overwrite. Entries that would land outside targetFolder are refused.
		/// </summary>
		public bool DecompressZipFile(FileHeader header, string targetFolder, string outputFileName, bool overwrite, bool ignorePaths)
		{
			if (_zipFile == null || header == null)
				return true;

			string tempPath = null;
			try
			{
				string entryName = header.FileName.Replace('\\', '/');
				if (header.IsDirectory || entryName.EndsWith("/"))
				{
					if (!ignorePaths)
						Directory.CreateDirectory(Path.Combine(targetFolder, entryName));
					return false;
				}

				string name = outputFileName ?? entryName;
				string folderFull = Path.GetFullPath(targetFolder);
				string targetPath = Path.GetFullPath(Path.Combine(folderFull, name));
				if (!targetPath.StartsWith(folderFull.TrimEnd('/', '\\') + Path.DirectorySeparatorChar, StringComparison.Ordinal))
				{
					Log.Error("DecompressZipFile() - entry outside the target folder refused: {0}", header.FileName);
					return true;
				}
				if (File.Exists(targetPath) && !overwrite)
					return false;

				Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
				tempPath = targetPath + ".unzip";
				var crc = new Crc32();
				long written = 0;
				using (Stream input = _zipFile.GetInputStream(header.Entry))
				using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
				{
					byte[] buffer = new byte[64 * 1024];
					int count;
					while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						crc.Update(new ArraySegment<byte>(buffer, 0, count));
						output.Write(buffer, 0, count);
						written += count;
					}
				}
				if ((header.Entry.HasCrc && crc.Value != header.Crc) || (header.Size >= 0 && written != header.Size))
				{
					Log.Error("DecompressZipFile() - corrupt entry: {0}, {1} bytes", header.FileName, written);
					return true;
				}

				if (File.Exists(targetPath))
					File.Delete(targetPath);
				File.Move(tempPath, targetPath);
				tempPath = null;
				return false;
			}
			catch (Exception e)
			{
				Log.Error("DecompressZipFile() - failed: {0}, {1}", header.FileName, e.Message);
				return true;
			}
			finally
			{
				if (tempPath != null)
				{
					try { File.Delete(tempPath); }
					catch { }
				}
			}
		}

		public void CloseZipFile()
		{
			if (_zipFile != null)
			{
				try
				{
					_zipFile.IsStreamOwner = true;
					_zipFile.Close();
				}
				catch { }
			}
			_zipFile = null;
			_zipDir = null;
		}
	}
}
