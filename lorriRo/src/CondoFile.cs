/*
 * Reads named files packed into larger container files on disk, using five container formats
 * nested here, four of which derive from the abstract CondoFile: a binary key/offset table
 * (BinFileIndex), a SQL CE database (DBIndex), a comma-separated legend list (TextFileIndex), a
 * sorted fixed-record name index (SearchableIndex), and per-airport data files listed by a sorted
 * airport index (SearchableIndex2). Each reader registers as a user of a FileResource for its .dat
 * file, opens streams in Enable and releases them in Disable or Dispose. Each lookup seeks to a
 * stored offset and copies a stored length of bytes into a caller or shared buffer, then wraps it
 * in a MemoryStream. The static Build and CreateFrom methods write the same layouts the readers
 * parse, so a layout change must be made on both sides. SearchableIndex2 can fetch missing files
 * through StreamingManager and blocks on a loading bar until the download callback fires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlServerCe;
using System.Text;
using System.Threading;

using lorriRo.Data;
using lorriRo.MapLayers;
using lorriRo.Forms;
using static lorriRo.Charts;
using static lorriRo.Utilities;
using File = System.IO.File;

// NEW Charts Format, version 3
//
//  - One big 'dat' file (per airport:  P_AK-PAFA)
//      - version number
//      - list of all the data items in the file (filename, legend data, etc)
//      - all the data
//
//  - One little file (new) with:
//      - version number
//      - list of all the airport codes in this file (sorted by code number)
//      - CRC of each airport file
//
//  - Result: Only need to download the file(s) that are needed now.
//

namespace lorriRo
{
	/// <summary>
	/// Common contract for the packed-file readers: lookup by exact name or name prefix,
	/// enable/disable of the open streams, and activation and expiration dates that subclasses fill
	/// from their headers.
	/// </summary>
	public abstract class CondoFile : IFileResourceUser, IDisposable
	{
		/// <summary>
		/// Memo of ConvertToOldFolder results, keyed by the normalized lowercase folder with its
		/// trailing slash, so each distinct folder is classified and logged only once.
		/// </summary>
		static Dictionary<string, string> OldFolders = new Dictionary<string, string>();
		/// <summary>
		/// The configured directories end with a separator; dropping that last character lets
		/// StartsWith in GetTypeNameForFilepath match both the bare directory and any path under
		/// it.
		/// </summary>
		static string RealViewPath = Constants.AptImagesDir.Substring(0, Constants.AptImagesDir.Length - 1);
		static string DiagramsPath = Constants.AptDiagramsDir.Substring(0, Constants.AptDiagramsDir.Length - 1);
		static string PlatesPath = Constants.PlatesDir.Substring(0, Constants.PlatesDir.Length - 1);

		/// <summary>
		/// Indexed by (int)TypeName to give the loading-bar label, so its order must stay the same
		/// as the TypeName members.
		/// </summary>
		public static string[] TypesNames = { "Diagram", "Plates", "Realview" };
		public enum TypeName
		{
			Diagram,
			Plates,
			Realview
		}

		public abstract FileResource CondoFilename { get; }

		/// <summary>
		/// The returned stream wraps the whole buffer, which can be longer than the file, so
		/// callers must know the real length some other way.
		/// </summary>
		public abstract MemoryStream GetFile( string filename, ref byte[] buffer );
		public abstract List<string> GetFileList( string pattern );

		public abstract bool IsEnabled { get; }
		public abstract void Enable();
		public abstract void Disable();

		/// <summary>
		/// Finds the first stored file whose name starts with filenameStart and reads its bytes;
		/// dataLength reports how many of those bytes belong to the file.
		/// </summary>
		public abstract bool GetFirstFile( string filenameStart, out string filename, ref byte[] bytes, out int dataLength );
		public abstract string GetFirstFilename( string filenameStart );
		internal abstract Charts.GeoRefData GetGeoRefData( string filename );
		public abstract bool IsLoaded { get; }

		/// <summary>
		/// Left as CoarseDate.Null unless a subclass sets them; SearchableIndex2 copies them from
		/// its header and IndexFile.GetCondoFile may overwrite them.
		/// </summary>
		internal CoarseDate ActivationDate { get; set; }
		internal CoarseDate ExpirationDate { get; set; }

		/// <summary>
		/// IsDisposed is set before _Dispose runs, so the SearchableIndex2 finalizer skips a second
		/// cleanup even if _Dispose throws.
		/// </summary>
		public void Dispose()
		{
			IsDisposed = true;
			_Dispose();
		}

		public bool IsDisposed { get; private set; }

		protected abstract void _Dispose();

		/// <summary>
		/// Maps a folder to the older folder layout: names ending in aptdiagrams/, charts/ or
		/// aptimages/ are kept, plates/, /diagrams/ and realviews/ map to the Old_ constants, and
		/// anything else is logged and kept as given. For example "Data\Plates" becomes
		/// "data/plates/" after normalizing and then maps to Constants.Old_PlatesDir.
		/// </summary>
		public static string ConvertToOldFolder( string folder )
		{
			// Lowercasing and adding a trailing slash before the lookup makes "X/Plates" and
			// "x/plates/" share one cache entry and the same EndsWith tests.
			folder = folder.ToLower().FixPath();
			if( !folder.EndsWith( "/" ) ) {
				folder += "/";
			}
			string oldFolder;
			if( !OldFolders.TryGetValue( folder, out oldFolder ) ) {
				// These suffixes are tested first, so a folder ending in aptdiagrams/ keeps its
				// name and is never taken by the /diagrams/ test below.
				bool isAnyNew = folder.EndsWith( "aptdiagrams/" ) || folder.EndsWith( "charts/" ) || folder.EndsWith( "aptimages/" );
				if( isAnyNew ) {
					oldFolder = folder;
				}
				else if( folder.EndsWith( "plates/" ) ) {
					oldFolder = Constants.Old_PlatesDir;
				}
				else if( folder.EndsWith( "/diagrams/" ) ) {
					oldFolder = Constants.Old_AptDiagramsDir;
				}
				else if( folder.EndsWith( "realviews/" ) ) {
					oldFolder = Constants.Old_AptImagesDir;
				}
				else {
					// The unknown folder is still cached below, so the error is logged only on its
					// first conversion.
					Log.ErrorLimited( "ConvertToOlderFolder() - failed: {0}", folder );
					oldFolder = folder;
				}
				OldFolders[folder] = oldFolder;
			}
			return oldFolder;
		}

		public void OnResourceUpdated() { }

		/// <summary>
		/// Anything under neither the realview nor the diagrams directory is reported as Plates,
		/// including paths outside the data folders.
		/// </summary>
		public static CondoFile.TypeName GetTypeNameForFilepath( string filepath )
		{
			if( filepath.StartsWith( RealViewPath ) )
				return CondoFile.TypeName.Realview;
			if( filepath.StartsWith( DiagramsPath ) )
				return CondoFile.TypeName.Diagram;
			return CondoFile.TypeName.Plates;
		}

		/// <summary>
		/// Reads a .dat container through a companion .fil2 table of (key, offset) pairs sorted by
		/// key; a key is a hash or hex value of the filename, and an entry's length is the gap to
		/// the next entry's offset.
		/// </summary>
		public class BinFileIndex : IFileResourceUser, IDisposable
		{
			/// <summary>
			/// Compared with the first int of a .fil2 file: when they are equal the file carries
			/// masks and the real entry count follows in the next int.
			/// </summary>
			public static int FileFormatVersion;

			private FileStream _DatFileStream = null;
			private BinaryReader _DatReader = null;
			private FileResource _CondoFilename = null;
			private bool _hasMasks = false;

			public FileResource CondoFilename { get { return _CondoFilename; } }
			public string RelativePath { get; private set; }
			public override string ToString()
			{
				return _CondoFilename != null ? "FileIndex(" + _CondoFilename.Filepath + ")" : "FileIndex(null)";
			}
			/// <summary>
			/// Sorted ascending by Key, as _BinarySearch requires; empty until Enable reads a .fil2
			/// file.
			/// </summary>
			public PackedFileInfoIndex[] FileInfos = new PackedFileInfoIndex[0];
			/// <summary>
			/// Set false by Enable when the .fil2 companion is absent; the reader then stays
			/// disabled rather than failing.
			/// </summary>
			public bool IsDownloaded = true;

			/// <summary>
			/// Builds the .dat path as BaseDataDir + CondoFolder + ComboFilename + ".dat" and
			/// registers as a user of that resource. Enable catches its own errors, so this returns
			/// true even when the .fil2 is missing or corrupt; only a failure to create the
			/// resource returns false.
			/// </summary>
			public bool Initialize( ChartInfoM chartInfo )
			{
				string path = chartInfo.CondoFolder;
				string bindatFilepath = null;
				if( bindatFilepath == null ) {
					bindatFilepath = Constants.BaseDataDir + path + chartInfo.ComboFilename + ".dat";
				}
				try {
					_CondoFilename = FileResource.GetOrCreateFileResource( bindatFilepath, this );
					// RelativePath ends with a slash so callers can append an inner filename
					// directly.
					RelativePath = path + chartInfo.ComboFilename + "/";
					Enable();
					return true;
				}
				catch( System.Exception ex )
				{
					// On failure the resource registration is undone through Dispose so the
					// FileResource does not keep this half-built reader as a user.
					Log.Error( "FileIndex.Initialize() - failed: {0}, {1}, {2}", path, chartInfo.ComboFilename, ex );
					Disable();
					Dispose();
					return false;
				}
			}

			/// <summary>
			/// Only detaches from the FileResource; the open stream is closed by Disable, which
			/// this does not call.
			/// </summary>
			public void Dispose()
			{
				if( _CondoFilename != null )
				{
					_CondoFilename.RemoveUser( this );
					_CondoFilename = null;
					RelativePath = null;
				}
			}

			public void OnResourceUpdated() { }

			public bool IsEnabled { get { return _DatFileStream != null; } }
			public bool HasMasks { get { return _hasMasks; } }

			/// <summary>
			/// Reopens from scratch: an open stream is closed first, then the .fil2 table is reread
			/// and the .dat is opened shared-read, so calling Enable twice does not leak a handle.
			/// </summary>
			public void Enable()
			{
				string fil2Filepath = null;
				try
				{
					if( _DatFileStream != null ) {
						Disable();
					}
					// The .fil2 path is the .dat path with its extension swapped, so both files
					// must sit side by side with the same base name.
					fil2Filepath = _CondoFilename.Filepath.Replace( ".dat", ".fil2" );
					IsDownloaded = fil2Filepath.FileExists();
					if( !IsDownloaded ) {
						return;
					}
					// Reads the whole table before opening the .dat, so a corrupt table leaves
					// _DatFileStream null and IsEnabled false.
					FileInfos = ReadPackedInfos( fil2Filepath, out _hasMasks );
					_DatFileStream = new FileStream( _CondoFilename.Filepath, FileMode.Open, FileAccess.Read, FileShare.Read );
					_DatReader = new BinaryReader( _DatFileStream );
				}
				catch( System.Exception ex )
				{
					// Both the .dat and the .fil2 are registered as corrupted, since the exception
					// can come from parsing either one.
					Log.Error( "CondoFile.BinFileIndex.Enable() - failed: {0}, {1}", this, ex );
					FileResource.RegisterCorruptedResourceFile( _CondoFilename );
					if( fil2Filepath != null ) {
						FileResource.RegisterOtherCorruptedFile( fil2Filepath );
					}
				}
			}

			/// <summary>
			/// Leaves FileInfos and the reader field untouched; only the .dat stream is released
			/// and IsEnabled turns false.
			/// </summary>
			public void Disable()
			{
				if( _DatFileStream != null )
				{
					_DatFileStream.Close();
					try {
						_DatFileStream.Dispose();
					}
					catch { }
				}
				_DatFileStream = null;
			}

			/// <summary>
			/// An unknown filename gives index -1, which returns a zeroed PackedFileInfo.
			/// </summary>
			public PackedFileInfo GetInfo( string filename )
			{
				int index = IndexOf( filename );
				return GetInfo( index );
			}

			/// <summary>
			/// Length is the next entry's Offset minus this one's, so each looked-up entry needs a
			/// following entry in FileInfos. For example offsets 100 and 350 give Offset 100,
			/// Length 250.
			/// </summary>
			public PackedFileInfo GetInfo( int index )
			{
				PackedFileInfo info = new PackedFileInfo();
				if( index >= 0 )
				{
					PackedFileInfoIndex curIndex = FileInfos[index];
					PackedFileInfoIndex nextIndex = FileInfos[index + 1];
					info.Offset = curIndex.Offset;
					info.Length = (nextIndex.Offset - curIndex.Offset);
				}
				return info;
			}

			/// <summary>
			/// Hashes the name with GetKeyValue and searches the whole table; returns -1 when the
			/// key is absent, including for an empty table.
			/// </summary>
			public int IndexOf( string filename )
			{
				uint key = GetKeyValue( filename );
				return _BinarySearch( key, 0, FileInfos.Length - 1 );
			}

			/// <summary>
			/// Recursive binary search over FileInfos[startIndex..endIndex] by Key; once the span
			/// has at most eight entries it scans them linearly instead of halving further.
			/// </summary>
			private int _BinarySearch( uint key, int startIndex, int endIndex )
			{
				int length = endIndex - startIndex;
				// length is endIndex - startIndex, so this also covers an empty range (for example
				// 0..-1 gives -1), where the loop does not run and -1 is returned.
				if( length < 8 )
				{
					for( int i = startIndex; i <= endIndex; ++i )
					{
						if( FileInfos[i].Key == key )
							return i;
					}
					return -1;
				}
				// Example: range 0..20 gives midIndex 10; a smaller key recurses on 0..9, a larger
				// one on 11..20.
				int midIndex = (startIndex + endIndex) >> 1;
				PackedFileInfoIndex indexEntry = FileInfos[midIndex];
				if( key < indexEntry.Key )
					return _BinarySearch( key, startIndex, midIndex - 1 );
				if( key > indexEntry.Key )
					return _BinarySearch( key, midIndex + 1, endIndex );
				return midIndex;
			}

			/// <summary>
			/// Seeks to the entry and copies its image bytes into buffer; when the table has masks,
			/// the entry starts with an int32 image length and the mask bytes follow the image.
			/// bufferLength and maskLength give the valid byte counts; compressedMask points at a
			/// shared static array.
			/// </summary>
			public MemoryStream GetFile( string filename, ref byte[] buffer, out int bufferLength, out byte[] compressedMask, out int maskLength )
			{
				compressedMask = null;
				maskLength = 0;
				bufferLength = 0;
				int index = IndexOf( filename );
				// A missing name or a disabled reader gives null with all out values zeroed.
				if( index < 0 || _DatFileStream == null ) {
					return null;
				}
				PackedFileInfo info = GetInfo( index );
				_DatFileStream.Seek( info.Offset, System.IO.SeekOrigin.Begin );
				// Masked entries store their own image length first, so the buffer is sized from
				// that value and not from the table length.
				if( HasMasks ) {
					bufferLength = _DatReader.ReadInt32();
					if( (buffer == null) || buffer.Length < bufferLength ) {
						buffer = GetSharedBuffer( CondoFilename, filename, bufferLength );
					}
					// The mask size is the table length of the entry minus the image length just
					// read.
					maskLength = info.Length - bufferLength;
				}
				else {
					// Unmasked entries are raw data, so the whole table length is the image
					// length.
					bufferLength = info.Length;
					if( (buffer == null) || buffer.Length < info.Length ) {
						buffer = GetSharedBuffer( CondoFilename, filename, info.Length );
					}
				}
				// Reads from the current position, which is just past the int32 prefix when masks
				// are present.
				_DatFileStream.Read( buffer, 0, bufferLength );
				// Wraps the entire buffer; a reused shared buffer is usually longer than
				// bufferLength, so readers must stop at bufferLength.
				MemoryStream memFile = new MemoryStream( buffer );
				if( HasMasks ) {
					if( (_CompressedMaskData == null) || _CompressedMaskData.Length < maskLength ) {
						// The mask buffer is reallocated at no less than 20000 bytes, and larger
						// when the mask needs it.
						_CompressedMaskData = new byte[Math.Max( 20000, maskLength )];
					}
					// compressedMask is the shared static array, so its contents are overwritten
					// by the next masked GetFile on any BinFileIndex.
					compressedMask = _CompressedMaskData;
					_DatFileStream.Read( _CompressedMaskData, 0, maskLength );
				}
				// Recorded so GetSharedBuffer can tell whether the shared buffer is still wrapped
				// by a readable stream.
				s_LastStream = memFile;
				s_LastFilename = filename;
				return memFile;
			}

			/// <summary>
			/// Shared across all instances: one reusable data buffer, one mask buffer and the last
			/// stream handed out.
			/// </summary>
			internal static byte[] s_Buffer = null;
			internal static byte[] _CompressedMaskData = null;
			internal static MemoryStream s_LastStream = null;
			internal static string s_LastFilename = null;


			/// <summary>
			/// Returns s_Buffer when it is free and large enough, growing it to byteLength + 100 if
			/// needed. If the last stream returned by BinFileIndex.GetFile can still be read, it
			/// allocates a separate exact-size array so that stream's bytes are not overwritten. A
			/// closed or disposed MemoryStream reports CanRead false, which frees the shared
			/// buffer.
			/// </summary>
			public static byte[] GetSharedBuffer( FileResource file, string filename, int byteLength )
			{
				// Let's create the shared buffer lazily, and re-use the previous one
				if( s_Buffer == null ) {
					s_Buffer = new byte[210000];
				}
				// Growing replaces the shared array; an older stream still wrapping the previous
				// array keeps its own data.
				if( byteLength > s_Buffer.Length ) {
					s_Buffer = new byte[byteLength + 100];
					Log.Error( "BinFileIndex.GetSharedBuffer() - initial buffer wasn't large enough: {0}, {1}, {2}", file, filename, byteLength );
				}
				byte[] buffer;
				// Callers signal they are done with the previous result by disposing that stream;
				// until then every call allocates.
				if( (s_LastStream != null) && s_LastStream.CanRead ) {
					Log.Error( "BinFileIndex.GetSharedBuffer() - shared buffer is still in use: {0}, {1}", file, s_LastFilename );
					buffer = new byte[byteLength];
				}
				else {
					buffer = s_Buffer;
				}
				return buffer;
			}

			public List<string> GetFileList( string pattern )
			{
				return null;
			}

			/// <summary>
			/// Names of up to eight characters that parse as hex use their numeric value, so "ab"
			/// gives 0xAB = 171. Other names use a shift/XOR/sum hash; "zz" gives number 142 and
			/// charSum 244, so (142 &lt;&lt; 16) + (2 &lt;&lt; 8) + 244 = 9306868. The table
			/// builder must use the same rule or lookups miss.
			/// </summary>
			public static uint GetKeyValue( string keyStr )
			{
				uint number;
				// Short names that are not hex throw in Convert; the error is logged and the name
				// falls through to the hash below.
				if( keyStr.Length <= 8 )
				{
					try {
						return Convert.ToUInt32( keyStr, 16 );
					}
					catch( System.Exception ex )
					{
						Log.Error( "CFFI.GetKeyValue() - failed: {0}, {1}", keyStr, ex );
					}
				}

				// We need a value, but perfectly generating a key value isn't critical
				number = 0;

				// Each char is cast to byte, so only its low eight bits take part in the hash.
				int charSum = 0;
				foreach( char c in keyStr )
				{
					number <<= 1;
					byte b = (byte)c;
					number ^= b; // XOR
					charSum += b;
				}
				// unchecked keeps the shifts and the addition from throwing on overflow; bits
				// above 32 are dropped.
				return unchecked( (uint)((number << 16) + (keyStr.Length % 256 << 8) + charSum) );
			}

			/// <summary>
			/// Loads the whole .fil2 into memory and parses it: an optional version int, an entry
			/// count, then count pairs of uint key and int offset.
			/// </summary>
			private static PackedFileInfoIndex[] ReadPackedInfos( string fileName, out bool hasMasks )
			{
				FileStream fileStrm = new FileStream( fileName, FileMode.Open, FileAccess.Read );
				byte[] data = new byte[fileStrm.Length];
				fileStrm.Read( data, 0, data.Length );
				fileStrm.Close();
				fileStrm.Dispose();

				MemoryStream memStream = new MemoryStream( data );
				BinaryReader reader = new BinaryReader( memStream );

				int entryCount = reader.ReadInt32();	// This version switcheroo works because we never had 0 or 1 files
				hasMasks = entryCount == FileFormatVersion;
				if( hasMasks ) {
					entryCount = reader.ReadInt32();
				}

				// A negative or truncated count makes the array allocation or a read throw, and
				// Enable catches that and marks both files corrupted.
				PackedFileInfoIndex[] indices = new PackedFileInfoIndex[entryCount];
				for( int i = 0; i < entryCount; i++ )
				{
					PackedFileInfoIndex info = new PackedFileInfoIndex();
					info.Key = reader.ReadUInt32();
					info.Offset = reader.ReadInt32();
					indices[i] = info;
				}

				reader.Close();
				memStream.Dispose();
				data = null;
				return indices;
			}
			public BinFileIndex()
			{
			}
		}

		/// <summary>
		/// One .fil2 table row: the filename key and the byte offset of the entry in the .dat.
		/// </summary>
		public struct PackedFileInfoIndex
		{
			public uint Key;
			public int Offset;

			public override string ToString()
			{
				return "FI[" + Key.ToString( "X" ) + ", " + Offset.ToString() + "]";
			}
		}

		/// <summary>
		/// Locates files through a SQL CE database (.sdf next to the .dat) whose FileInfos table
		/// maps each filename to its length and offset in the .dat; only GetFile and GetFileList
		/// are supported.
		/// </summary>
		public class DBIndex : CondoFile
		{
			FileStream _DatFileStream = null;
			SqlCeConnection _fileInfoDb = null;
			FileResource _CondoFilename = null;

			public override FileResource CondoFilename { get { return _CondoFilename; } }
			public override bool IsLoaded { get { return true; } }

			/// <summary>
			/// Opens the database and .dat right away; unlike the other readers, a failure here is
			/// not caught and surfaces to the caller.
			/// </summary>
			public DBIndex( string directory, string condoRootFilename )
			{
				_CondoFilename = FileResource.GetOrCreateFileResource( directory.PathCombine( condoRootFilename + ".dat"), this );
				Enable();
			}

			protected override void _Dispose()
			{
				if( _CondoFilename != null )
				{
					_CondoFilename.RemoveUser( this );
					_CondoFilename = null;
				}
			}

			public override bool GetFirstFile( string filenameStart, out string filename, ref byte[] buffer, out int dataLength )
			{
				throw new System.Exception( "CondoFile.FileIndex.GetFirstFile() - not supported" );
			}

			public override string GetFirstFilename( string filenameStart )
			{
				throw new System.Exception( "CondoFile.FileIndex.GetFirstFilename() - not supported" );
			}

			internal override Charts.GeoRefData GetGeoRefData( string filename )
			{
				throw new System.Exception( "CondoFile.FileIndex.GetGeoRefData() - not supported" );
			}

			public override bool IsEnabled { get { return _DatFileStream != null; } }

			public override void Enable()
			{
				// The .sdf path is the .dat path with its extension swapped, matching what Build
				// writes.
				string sdfFilepath = _CondoFilename.Filepath.Replace( ".dat", ".sdf" );
				_fileInfoDb = new SqlCeConnection( "Data Source = " + sdfFilepath );
				_fileInfoDb.Open();

				_DatFileStream = new FileStream( _CondoFilename.Filepath, FileMode.Open, FileAccess.Read );
			}

			/// <summary>
			/// Closes the database connection as well as the .dat stream, so Enable must be called
			/// before querying again.
			/// </summary>
			public override void Disable()
			{
				if( _DatFileStream != null ) {
					_DatFileStream.Close();
				}
				_DatFileStream = null;
				_fileInfoDb.Close();
			}

			/// <summary>
			/// Finalizer fallback that closes whatever is still open when the object is collected
			/// without Disable.
			/// </summary>
			~DBIndex()
			{
				if( _fileInfoDb != null ) {
					_fileInfoDb.Close();
				}
				if( _DatFileStream != null ) {
					_DatFileStream.Close();
				}
			}

			/// <summary>
			/// Turns a file wildcard into a SQL LIKE pattern with '~' as the escape character and
			/// returns every matching filename.
			/// </summary>
			public override List<string> GetFileList( string pattern )
			{
				// The escape character is doubled first so the escapes added next are not doubled;
				// then literal _ and % are escaped, and * and ? become % and _. Example:
				// "a_b*.png" becomes "a~_b%.png".
				pattern = pattern.Replace( "~", "~~" ).Replace( "_", "~_" ).Replace( "%", "~%" ).Replace( "*", "%" ).Replace( "?", "_" );

				System.Text.StringBuilder sql = new System.Text.StringBuilder();
				// The pattern is bound as a parameter, so quotes or other SQL in it stay data.
				sql.Append( "select filename from FileInfos where filename like @pattern" );
				sql.Append( " ESCAPE '~'" );

				SqlCeCommand cmd = _fileInfoDb.CreateCommand();
				cmd.CommandText = sql.ToString();
				cmd.Parameters.AddWithValue( "@pattern", pattern );
				SqlCeDataReader row = cmd.ExecuteReader();
				List<string> listFiles = new List<string>();
				while( row.Read() ) {
					string file = row["filename"].ToString();
					listFiles.Add( file );
				}
				row.Close();
				row.Dispose();
				cmd.Dispose();
				return listFiles;
			}

			/// <summary>
			/// Returns null when disabled or when the name has no row; otherwise reads Length bytes
			/// from Offset.
			/// </summary>
			public override MemoryStream GetFile( string filename, ref byte[] fileBytes )
			{
				// Because fileBytes is cleared at entry, every found file gets a fresh array of
				// Length + 1 bytes and the caller's array is not reused.
				fileBytes = null;

				if( _DatFileStream == null ) {
					return null;
				}
				// Names are lowercased before the exact-match query.
				filename = filename.ToLower();
				StringBuilder sql = new StringBuilder();
				sql.Append( "select length, offset from FileInfos where filename=@filename" );

				using( SqlCeCommand cmd = _fileInfoDb.CreateCommand() ) {
					cmd.CommandText = sql.ToString();
					cmd.Parameters.AddWithValue( "@filename", filename );
					using( SqlCeDataReader row = cmd.ExecuteReader() ) {
						if( row.Read() )
						{
							PackedFileInfo info = new PackedFileInfo();
							info.Length = Convert.ToInt32( row["length"] );
							info.Offset = Convert.ToInt32( row["offset"] );

							if( (fileBytes == null) || fileBytes.Length <= info.Length ) {
								fileBytes = Utilities.AllocateBytes( "CondoFile.DBIndex.GetFile()", info.Length + 1 );
							}
							_DatFileStream.Seek( info.Offset, System.IO.SeekOrigin.Begin );
							_DatFileStream.Read( fileBytes, 0, info.Length );
							return new MemoryStream( fileBytes );
						}
						else {
							return null;
						}
					}
				}
			}

			/// <summary>
			/// Concatenates every file in sourceDir matching pattern into one .dat and records each
			/// file's name, length and running offset in a freshly recreated .sdf. Example: files
			/// of 10 and 25 bytes get offsets 0 and 10.
			/// </summary>
			public static void Build( string sourceDir, string pattern, string condoFilePath, string condoRootFilename )
			{
				DirectoryInfo di = new DirectoryInfo( sourceDir );
				FileStream strmSource = null;
				FileStream strmCondo = new FileStream( condoFilePath.PathCombine( condoRootFilename + ".dat" ), FileMode.Create );

				string sdfPath = condoFilePath.PathCombine( condoRootFilename + ".sdf" );
				string connString = "Data Source = " + sdfPath;
				// An existing database is deleted because CreateDatabase needs a path that does
				// not exist.
				if( sdfPath.FileExists() ) {
					File.Delete( sdfPath );
				}

				SqlCeEngine engine = new SqlCeEngine();
				engine.LocalConnectionString = connString;
				engine.CreateDatabase();

				SqlCeConnection conn = new SqlCeConnection( connString );
				conn.Open();
				string createSql = "CREATE TABLE fileinfos([Filename] [nvarchar](100) NOT NULL PRIMARY KEY,[Length] [int] NOT NULL,[Offset] [int] NOT NULL)";

				SqlCeCommand cmd = conn.CreateCommand();
				cmd.CommandText = createSql;
				cmd.ExecuteNonQuery();

				byte[] strmBuffer = null;
				int offset = 0;
				// Files are appended in GetFiles order; lookups go through the table, so that
				// order does not matter.
				foreach( FileInfo fi in di.GetFiles( pattern ) )
				{
					strmSource = new FileStream( fi.FullName, FileMode.Open, FileAccess.Read );
					strmBuffer = new byte[Convert.ToInt32( strmSource.Length ) + 1];
					strmSource.Read( strmBuffer, 0, Convert.ToInt32( strmSource.Length ) );
					strmCondo.Write( strmBuffer, 0, Convert.ToInt32( strmSource.Length ) );
					cmd.CommandText = "insert into fileinfos values (@filename,@length,@offset)";
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue( "@filename", fi.Name );
					cmd.Parameters.AddWithValue( "@length", Convert.ToInt32( strmSource.Length ) );
					cmd.Parameters.AddWithValue( "@offset", offset );
					cmd.ExecuteNonQuery();
					// The offset advances by the data length only, since the .dat holds no names
					// or separators.
					offset += Convert.ToInt32( strmSource.Length );

					strmSource.Close();
				}
				strmCondo.Close();
				conn.Close();
			}
		}

		/// <summary>
		/// Reads legend images from a .dat through a text .fil listing of "name,offset,length"
		/// lines; each name splits into a map key and a legend name, and entries are grouped per
		/// map key.
		/// </summary>
		public class TextFileIndex : CondoFile
		{
			/// <summary>
			/// LegendNames and Infos are parallel lists: the name at index i owns the offset and
			/// length at index i.
			/// </summary>
			public class MapLegend
			{
				public string MapKey;
				public List<string> LegendNames = new List<string>();
				public List<PackedFileInfo> Infos = new List<PackedFileInfo>();
				public override string ToString()
				{
					return "Legends[" + LegendNames.Count.ToString() + "]";
				}
				public MapLegend()
				{
				}
			}

			/// <summary>
			/// These selection fields are not read or written by the code shown here.
			/// </summary>
			public MapLegend SharedLegend;
			public MapLegend LegendCurrentlySelected;
			public int ImageIndexCurrentlySelected;

			FileStream _DatFileStream = null;
			FileResource _CondoFilename = null;

			public override bool IsLoaded { get { return true; } }

			public override FileResource CondoFilename { get { return _CondoFilename; } }
			public override bool GetFirstFile( string filenameStart, out string filename, ref byte[] buffer, out int dataLength )
			{
				throw new System.Exception( "CondoFile.TextFileIndex.GetFirstFile() - not supported" );
			}
			public override string GetFirstFilename( string filenameStart )
			{
				throw new System.Exception( "CondoFile.FileIndex.GetFirstFilename() - not supported" );
			}
			internal override Charts.GeoRefData GetGeoRefData( string filename )
			{
				throw new System.Exception( "CondoFile.FileIndex.GetGeoRefData() - not supported" );
			}

			/// <summary>
			/// Replaced wholesale each time Enable reads the .fil file.
			/// </summary>
			public Dictionary<string, MapLegend> LegendIndex = new Dictionary<string, MapLegend>();
			public List<MapLegend> LegendsCurrentlyInScope = new List<MapLegend>();

			static byte[] _buffer = null;

			public TextFileIndex()
			{
			}

			public override string ToString()
			{
				return _CondoFilename != null ? "FileIndex(" + _CondoFilename.Filepath + ")" : "FileIndex(null)";
			}

			/// <summary>
			/// Returns false only when creating the resource throws; errors inside Enable are
			/// caught there and leave the reader disabled but report success.
			/// </summary>
			public bool Initialize( string directory, string condoRootFilename )
			{
				try {
					_CondoFilename = FileResource.GetOrCreateFileResource( directory.PathCombine( condoRootFilename + ".dat" ), this );
					Enable();
					return true;
				}
				catch( System.Exception ex )
				{
					Log.Error( "FileIndex.Initialize() - failed: {0}, {1}, {2}", directory, condoRootFilename, ex );
					Disable();
					Dispose();
					return false;
				}
			}

			protected override void _Dispose()
			{
				if( _CondoFilename != null )
				{
					_CondoFilename.RemoveUser( this );
					_CondoFilename = null;
				}
			}

			public override bool IsEnabled { get { return _DatFileStream != null; } }

			/// <summary>
			/// Closes any open stream, rereads the legend list and opens the .dat shared-read; on
			/// failure both files are registered as corrupted.
			/// </summary>
			public override void Enable()
			{
				string filFilepath = null;
				try {
					if( _DatFileStream != null ) {
						Disable();
					}
					// The .fil listing sits beside the .dat with the same base name.
					filFilepath = _CondoFilename.Filepath.Replace( ".dat", ".fil" );
					// The index is read before the .dat is opened, so a parse failure leaves
					// IsEnabled false.
					LegendIndex = ReadLegendIndex( filFilepath );
					_DatFileStream = new FileStream( _CondoFilename.Filepath, FileMode.Open, FileAccess.Read, FileShare.Read );
				}
				catch( System.Exception ex )
				{
					Log.Error( "CondoFile.FileIndex.Enable() - failed: {0}, {1}", this, ex );
					FileResource.RegisterCorruptedResourceFile( CondoFilename );
					if( filFilepath != null ) {
						FileResource.RegisterOtherCorruptedFile( filFilepath );
					}
				}
			}

			public override void Disable()
			{
				if( _DatFileStream != null )
				{
					_DatFileStream.Close();
					try {
						_DatFileStream.Dispose();
					}
					catch { }
				}
				_DatFileStream = null;
			}

			/// <summary>
			/// Splits the name the same way the listing lines are split, then finds the map group
			/// and the legend's position within it; a miss clears buffer and returns null.
			/// </summary>
			public override MemoryStream GetFile( string filename, ref byte[] buffer )
			{
				string mapKey, legendName;
				ParseFilename( filename, out mapKey, out legendName );
				MapLegend legend;
				if( (_DatFileStream != null) && LegendIndex.TryGetValue( mapKey, out legend ) )
				{
					// IndexOf uses the first match, so a legend name listed twice in one group
					// always resolves to its first entry.
					int index = legend.LegendNames.IndexOf( legendName );
					if( index >= 0 )
					{
						PackedFileInfo info = legend.Infos[index];
						// Sized Length + 1 so that a buffer exactly the file's size is still
						// treated as too small and replaced.
						if( (buffer == null) || buffer.Length <= info.Length ) {
							buffer = BinFileIndex.GetSharedBuffer( CondoFilename, filename, info.Length + 1 );
						}
						_DatFileStream.Seek( info.Offset, SeekOrigin.Begin );
						_DatFileStream.Read( buffer, 0, info.Length );
						return new MemoryStream( buffer );
					}
				}
				// Clearing buffer on a miss signals no data, matching the other GetFile
				// implementations.
				buffer = null;
				return null;
			}

			public override List<string> GetFileList( string pattern )
			{
				return null;
			}

			private static int GetKeyValue( string keyStr )
			{
				return keyStr.GetHashCode();
			}

			/// <summary>
			/// Splits at the first "- " (or at the dash of " -" when that is absent): mapKey is the
			/// text before the space preceding the dash, legendName the text after the dash and its
			/// following character, with ".png" removed. Example: "map - legend.png" gives "map"
			/// and "legend".
			/// </summary>
			private static void ParseFilename( string filename, out string mapKey, out string legendName )
			{
				// wcsmprh-ddsp_arr-c - KCVG 30-2_BEL_COMM.png
				int midIndex = filename.IndexOf( "- " );
				// With neither separator present midIndex becomes 0, and the Substring below
				// throws for length -1; ReadLegendIndex catches that and skips the line.
				if( midIndex < 0 ) {
					midIndex = 1 + filename.IndexOf( " -" );
				}
				// midIndex - 1 drops the space that precedes the dash.
				mapKey = filename.Substring( 0, midIndex - 1 );

				// Skips the dash and the character after it; when at most one character remains,
				// the legend name is empty.
				int lenStart = midIndex + 2;
				if( lenStart >= filename.Length - 1 ) {
					legendName = "";
				}
				else {
					legendName = filename.Substring( lenStart );
				}
				// Every ".png" in the name is removed, not only a trailing one.
				if( legendName.Contains( ".png" ) ) {
					legendName = legendName.Replace( ".png", "" );
				}
			}

			/// <summary>
			/// Builds the map-key to MapLegend table from a .fil text file, one entry per line, in
			/// file order.
			/// </summary>
			public static Dictionary<string, MapLegend> ReadLegendIndex( string fileName )
			{
				FileStream fileStrm = new FileStream( fileName, FileMode.Open, FileAccess.Read );
				StreamReader reader = new StreamReader( fileStrm );

				string line = null;
				int lineNumber = 0;
				string[] parts = null;
				Dictionary<string, MapLegend> mapEntries = new Dictionary<string, MapLegend>();
				while( !reader.EndOfStream )
				{
					try {
						lineNumber++;
						line = reader.ReadLine();
						parts = line.Split( ',' );

						string mapKey;
						string legendName;
						// Only the first comma field is the name, so names containing commas would
						// shift the offset and length fields.
						ParseFilename( parts[0], out mapKey, out legendName );

						MapLegend legend;
						// The first line seen for a map key creates its group; later lines with
						// the same key append to it.
						if( !mapEntries.TryGetValue( mapKey, out legend ) ) {
							legend = new MapLegend();
							legend.MapKey = mapKey;
							mapEntries.Add( mapKey, legend );
						}
						PackedFileInfo info = new PackedFileInfo();
						// Field order is name, offset, length; a non-numeric field throws and the
						// whole line is skipped.
						info.Offset = Int32.Parse( parts[1] );
						info.Length = Int32.Parse( parts[2] );
						legend.LegendNames.Add( legendName );
						legend.Infos.Add( info );
					}
					catch( System.Exception ex ) {
						// A bad line is logged with its number and text and skipped, so one broken
						// line does not stop the rest from loading.
						Log.Error( "CondoFileIndex.ReadLegendIndex() - failed: {0}, {1}, {2}", lineNumber, line, ex.Message );
					}
				}
				reader.Close();
				fileStrm.Close();
				return mapEntries;
			}
		}

		/// <summary>
		/// Location of one packed file: byte length and byte offset in its container.
		/// </summary>
		public struct PackedFileInfo
		{
			public int Length;
			public int Offset;
		}

		/// <summary>
		/// Reads a .dat holding each file's lowercase name immediately followed by its data,
		/// located through a .fix index of fixed 18-byte records sorted by name: 6 name characters
		/// plus name start, name length and data length as int32 (6 + 4 + 4 + 4). Exact and prefix
		/// lookups binary-search the 6-character part and then scan forward.
		/// </summary>
		public class SearchableIndex : CondoFile
		{
			private static Dictionary<string, bool> s_UserWarnings = new Dictionary<string, bool>();

			private FileStream _DatFileStream = null;
			private FileResource _CondoFilename = null;

			public override FileResource CondoFilename { get { return _CondoFilename; } }
			public override bool IsLoaded { get { return true; } }

			/// <summary>
			/// Returns null when the .dat is absent (warning once per path) or when the .fix is
			/// absent, since Enable then leaves the reader disabled.
			/// </summary>
			public static SearchableIndex Create( string directory, string condoRootFilename )
			{
				// The folder is first mapped to its older layout, so callers may pass the newer
				// folder names.
				directory = ConvertToOldFolder( directory );
				string path = directory.PathCombine( condoRootFilename + ".dat");
				if( !File.Exists( path ) )
				{
					if( !s_UserWarnings.ContainsKey( path ) ) {
						s_UserWarnings.Add( path, true );
						Log.WarnLimited( "CondoFile not found: {0}", path );
					}
					return null;
				}
				// Enable returns early without opening anything when the .fix is missing, which
				// IsEnabled then reports as false.
				var condo = new SearchableIndex( path );
				if( !condo.IsEnabled ) {
					return null;
				}
				return condo;
			}

			/// <summary>
			/// Per-instance memos of exact-name lookups and prefix lists; Disable clears both
			/// because they describe the files that were open.
			/// </summary>
			Dictionary<string, FileIndexItem> _GetFileCache = new Dictionary<string, FileIndexItem>();
			Dictionary<string, List<string>> _GetFileListCache = new Dictionary<string, List<string>>();

			private SearchableIndex( string datFilepath )
			{
				_CondoFilename = FileResource.GetOrCreateFileResource( datFilepath, this );
				Enable();
			}

			/// <summary>
			/// Finalizer fallback that runs the same cleanup as Dispose.
			/// </summary>
			~SearchableIndex()
			{
				Dispose();
			}

			/// <summary>
			/// Closes the index reader, index stream and .dat together and detaches from the
			/// resource; any exception is swallowed so finalization cannot throw.
			/// </summary>
			protected override void _Dispose()
			{
				try {
					if( _DatFileStream != null ) {
						_IndexReader.Close();
						_IndexStream.Close();
						_DatFileStream.Close();
					}
					if( _CondoFilename != null ) {
						_CondoFilename.RemoveUser( this );
						_CondoFilename = null;
					}
				}
				catch( System.Exception ) { }
			}

			public override bool IsEnabled { get { return _DatFileStream != null; } }

			public override void Enable()
			{
				if( _DatFileStream != null ) {
					Disable();
				}
				// The .fix path is the .dat path with its extension swapped, matching Build.
				string indexFilepath = _CondoFilename.Filepath.Replace( ".dat", ".fix" );
				if( !File.Exists( indexFilepath ) ) {
					return;
				}
				_DatFileStream = new FileStream( _CondoFilename.Filepath, FileMode.Open, FileAccess.Read );
				_IndexStream = new FileStream( indexFilepath, FileMode.Open, FileAccess.Read );
				_IndexReader = new BinaryReader( _IndexStream );
			}

			public override void Disable()
			{
				if( _DatFileStream != null )
				{
					try {
						_IndexReader.Close();
						_IndexStream.Close();
						_GetFileCache.Clear();
						_GetFileListCache.Clear();
						_DatFileStream.Close();
						_DatFileStream.Dispose();
					}
					catch { }
					_DatFileStream = null;
				}
			}

			/// <summary>
			/// Reads the stored file and deserializes it as GeoRefData; a missing file is logged
			/// and gives null.
			/// </summary>
			internal override Charts.GeoRefData GetGeoRefData( string filename )
			{
				byte[] bytes = null;
				using( MemoryStream stream = GetFile( filename, ref bytes ) ) {
					if( stream == null ) {
						Log.Warn( "AirportCharts.LoadChartFiles() - failed: {0}", filename );
						return null;
					}
					using( BinaryReader reader = new BinaryReader( stream ) ) {
						var grData = new Charts.GeoRefData();
						grData.BinDeserialize( reader );
						return grData;
					}
				}
			}

			/// <summary>
			/// The caller's array is ignored: _GetFile always assigns a new one.
			/// </summary>
			public override MemoryStream GetFile( string filename, ref byte[] buffer )
			{
				return _GetFile( filename, out buffer );
			}

			/// <summary>
			/// Memoizes the index record per lowercase name, then reads DataLength bytes from just
			/// after the stored name. A name that is not found is not memoized, so repeat misses
			/// search the index again.
			/// </summary>
			private MemoryStream _GetFile( string filename, out byte[] fileBytes )
			{
				fileBytes = null;

				if( _DatFileStream == null ) {
					return null;
				}
				filename = filename.ToLower();

				FileIndexItem indexItem = null;

				if( _GetFileCache.ContainsKey( filename ) ) {
					indexItem = _GetFileCache[filename];
				}
				else {
					indexItem = FindExactMatch( filename.ToLower() );
					if( indexItem != null ) {
						_GetFileCache.Add( filename, indexItem );
					}
				}

				if( indexItem != null )
				{
					// Data sits right after the name, so NameStart + NameLength is where the
					// file's bytes begin.
					_DatFileStream.Seek( indexItem.NameStart + indexItem.NameLength, SeekOrigin.Begin );
					// fileBytes was cleared above, so each read allocates DataLength + 1 bytes.
					if( (fileBytes == null) || fileBytes.Length <= indexItem.DataLength ) {
						fileBytes = Utilities.AllocateBytes( "SearchIndex", indexItem.DataLength + 1 );
					}
					_DatFileStream.Read( fileBytes, 0, indexItem.DataLength );
					return new MemoryStream( fileBytes );
				}
				else {
					return null;
				}
			}

			public override List<string> GetFileList( string filenameStart )
			{
				return _GetFileList( filenameStart );
			}

			/// <summary>
			/// Prefix results are memoized per lowercase prefix and the same list instance is
			/// returned each time, so callers must not modify it.
			/// </summary>
			private List<string> _GetFileList( string filenameStart )
			{
				filenameStart = filenameStart.ToLower();

				if( _GetFileListCache.ContainsKey( filenameStart ) ) {
					return _GetFileListCache[filenameStart];
				}

				List<string> matches = FindPartialMatches( filenameStart );
				_GetFileListCache.Add( filenameStart, matches );
				return matches;
			}

			public override bool GetFirstFile( string filenameStart, out string filename, ref byte[] fileBytes, out int dataLength )
			{
				return FindAndReadFirstMatch( filenameStart, out filename, ref fileBytes, out dataLength );
			}

			public override string GetFirstFilename( string filenameStart )
			{
				throw new System.Exception( "CondoFile.SearchableIndex.GetFirstFilename() - not supported" );
			}

			/// <summary>
			/// Locates the first record whose full name starts with text and reads its bytes into
			/// fileBytes. fileBytes must be non-null on entry because its Length is compared before
			/// any allocation.
			/// </summary>
			private bool FindAndReadFirstMatch( string text, out string filename, ref byte[] fileBytes, out int dataLength )
			{
				if( _DatFileStream == null ) {
					filename = null;
					dataLength = 0;
					return false;
				}
				// The binary search only sees the 6 stored characters, so longer text is narrowed
				// by its first 6 and checked in full during the scan.
				string textStart = text.Substring( 0, Math.Min( 6, text.Length ) );
				// The record count comes from the index length divided by the fixed 18-byte record
				// size.
				int numRecords = Convert.ToInt32( _IndexStream.Length / 18 );
				// Returns the byte offset of the lowest record whose stored characters equal
				// textStart, or -1 when none do.
				int offset = FindFirstPossibleMatch( 0, numRecords - 1, textStart, textStart.Length, -1 );

				if( offset >= 0 )
				{
					_IndexStream.Seek( offset, SeekOrigin.Begin );
					byte[] bytes = new byte[256];
					FileIndexItem fii = new FileIndexItem();

					int length = text.Length;
					// Names are read from the .dat for each record because the index holds only 6
					// characters of each.
					do {
						fii.Read( _IndexReader );

						// Names shorter than text cannot start with it and are skipped without
						// reading.
						if( fii.NameLength >= length )
						{
							_DatFileStream.Seek( fii.NameStart, SeekOrigin.Begin );
							_DatFileStream.Read( bytes, 0, fii.NameLength );
							filename = Encoding.ASCII.GetString( bytes, 0, fii.NameLength );

							// Only the first text.Length characters are compared, so "abc" matches
							// a stored "abcdef.png".
							string name2 = filename.Substring( 0, length );
							if( name2 == text )
							{
								_DatFileStream.Seek( fii.NameStart + fii.NameLength, SeekOrigin.Begin );
								// One byte more than the file is read into fileBytes, which is
								// grown to DataLength + 2 when too small; dataLength still reports
								// the file's own size.
								int dataLen = fii.DataLength + 1;
								if( dataLen > fileBytes.Length ) {
									fileBytes = new byte[dataLen + 1];
								}
								_DatFileStream.Read( fileBytes, 0, dataLen );
								// The index stream is rewound before returning so the next search
								// starts from a known position.
								_IndexStream.Seek( 0, SeekOrigin.Begin );
								dataLength = fii.DataLength;
								return true;
							}
							else if( StringComparer.Ordinal.Compare( name2, text ) == 1 ) {
								// A compare result of 1 means this name's prefix sorts after text;
								// the index is sorted, so the scan stops here.
								break;
							}
						}
					} while( _IndexStream.Position < _IndexStream.Length );
					_IndexStream.Seek( 0, SeekOrigin.Begin );
				}
				filename = "";
				dataLength = 0;
				return false;
			}

			/// <summary>
			/// Same search as FindAndReadFirstMatch, but collects every name starting with text
			/// instead of stopping at the first; returns an empty list when disabled or nothing
			/// matches.
			/// </summary>
			private List<string> FindPartialMatches( string text )
			{
				if( _DatFileStream == null ) {
					return new List<string>();
				}
				List<string> results = new List<string>();
				string textStart = text.Substring( 0, Math.Min( 6, text.Length ) );
				int numRecords = Convert.ToInt32( _IndexStream.Length / 18 );
				int offset = FindFirstPossibleMatch( 0, numRecords - 1, textStart, textStart.Length, -1 );

				if( offset >= 0 )
				{
					_IndexStream.Seek( offset, SeekOrigin.Begin );
					byte[] bytes = new byte[256];
					FileIndexItem fii = new FileIndexItem();

					int length = text.Length;
					do {
						fii.Read( _IndexReader );

						if( fii.NameLength >= length )
						{
							_DatFileStream.Seek( fii.NameStart, SeekOrigin.Begin );
							_DatFileStream.Read( bytes, 0, fii.NameLength );
							string filename = Encoding.ASCII.GetString( bytes, 0, fii.NameLength );
							string name2 = filename.Substring( 0, length );
							if( name2 == text ) {
								results.Add( filename );
							}
							else if( StringComparer.Ordinal.Compare( name2, text ) == 1 ) {
								break;
							}
						}
					} while( _IndexStream.Position < _IndexStream.Length );
					_IndexStream.Seek( 0, SeekOrigin.Begin );
				}
				return results;
			}

			/// <summary>
			/// Finds the record whose full stored name equals text, using the 6-character binary
			/// search to pick the starting record; returns null when disabled or not found.
			/// </summary>
			private FileIndexItem FindExactMatch( string text )
			{
				if( _DatFileStream == null ) {
					return null;
				}
				// Text shorter than 6 characters is searched with its full length, matching the
				// first stored characters only.
				string textStart = text.Substring( 0, Math.Min( 6, text.Length ) );
				int numRecords = Convert.ToInt32( _IndexStream.Length / 18 );
				int offset = FindFirstPossibleMatch( 0, numRecords - 1, textStart, textStart.Length, -1 );

				if( offset >= 0 )
				{
					_IndexStream.Seek( offset, SeekOrigin.Begin );
					byte[] bytes = new byte[256];
					FileIndexItem fii = new FileIndexItem();
					// Scans forward from the first prefix match until the full name matches or
					// sorts past the text, or until the end of the index stream is reached.
					do {
						fii.Read( _IndexReader );

						{
							_DatFileStream.Seek( fii.NameStart, SeekOrigin.Begin );
							_DatFileStream.Read( bytes, 0, fii.NameLength );
							string name2 = Encoding.ASCII.GetString( bytes, 0, fii.NameLength );
							if( name2 == text ) {
								return fii;
							}
							else if( StringComparer.Ordinal.Compare( name2, text ) == 1 ) {
								return null;
							}
						}
					} while( _IndexStream.Position < _IndexStream.Length );
				}
				return null;
			}

			private FileStream _IndexStream = null;
			private BinaryReader _IndexReader = null;

			/// <summary>
			/// One 18-byte .fix record; Filename is set only while building, where it drives
			/// sorting through CompareTo.
			/// </summary>
			private class FileIndexItem : IComparable
			{
				/// <summary>
				/// Byte size of one record on disk; FindFirstPossibleMatch multiplies record
				/// numbers by this to get stream offsets.
				/// </summary>
				public const int RECORDLENGTH = 18;

				/// <summary>
				/// Build replaces this array with exactly 6 characters and Read with the 6 it
				/// reads, so Write emits 6 characters and each record stays 18 bytes.
				/// </summary>
				public char[] NamePart = new char[7];	// DO NOT CHANGE THIS LINE
				public string Filename;					// this is just a cache
				public int NameStart;
				public int NameLength;
				public int DataLength;

				/// <summary>
				/// Field order here must match Write; the 6 characters come out as 6 bytes only
				/// while names are ASCII.
				/// </summary>
				public void Read( BinaryReader reader )
				{
					NamePart = reader.ReadChars( 6 );
					NameStart = reader.ReadInt32();
					NameLength = reader.ReadInt32();
					DataLength = reader.ReadInt32();
				}
				public void Write( BinaryWriter writer )
				{
					writer.Write( NamePart );
					writer.Write( NameStart );
					writer.Write( NameLength );
					writer.Write( DataLength );
				}
				/// <summary>
				/// Compares the ASCII bytes of the two filenames, stopping at the first difference;
				/// only the first min - 1 positions are compared, and names equal over those give
				/// 0.
				/// </summary>
				public int CompareTo( object obj )
				{
					byte[] objBytes = Encoding.ASCII.GetBytes( this.Filename.ToLower() );
					byte[] thisBytes = Encoding.ASCII.GetBytes( ((FileIndexItem)obj).Filename );

					int min = Math.Min( objBytes.Length, thisBytes.Length );
					int result = 0;
					// min - 1 bounds the loop, so names of length 1 or a shared final byte are not
					// compared.
					for( int i = 0; i < min - 1; i++ ) {
						result = objBytes[i].CompareTo( thisBytes[i] );
						if( result != 0 ) break;
					}
					return result;
				}
			}

			/// <summary>
			/// Recursive binary search over records startRecord..endRecord, comparing searchString
			/// with the first searchLength stored characters of the middle record. On a match it
			/// keeps searching left, so the result is the byte offset of the lowest matching
			/// record, or -1.
			/// </summary>
			private int FindFirstPossibleMatch( int startRecord, int endRecord, string searchString, int searchLength, int foundOffset )
			{
				int numRecords = endRecord - startRecord + 1;
				// Example: records 0..4 give numRecords 5 and middleRecord 2, read at byte offset
				// 36.
				int middleRecord = numRecords / 2 + startRecord;
				int offset = middleRecord * FileIndexItem.RECORDLENGTH;

				if( offset >= _IndexStream.Length ) {
					return -1;
				}
				_IndexStream.Seek( offset, SeekOrigin.Begin );
				// Ordinal comparison matches the ordering Build uses, which compares ASCII bytes.
				int compareResult = StringComparer.Ordinal.Compare( searchString, new string( _IndexReader.ReadChars( searchLength ) ) );

				// A match is remembered but the search continues toward lower records, to find the
				// first of several names sharing the prefix.
				if( compareResult == 0 ) {
					foundOffset = offset;
				}

				// A span of one record (or none) ends the recursion with the best offset found so
				// far.
				if( numRecords <= 1 ) {
					return foundOffset;
				}
				// Equal results also move left, which is how the leftmost match is reached.
				if( compareResult <= 0 )
				{
					int newEndRecord = middleRecord - 1;
					return FindFirstPossibleMatch( startRecord, newEndRecord, searchString, searchLength, foundOffset );
				}
				int newStartRecord = middleRecord + 1;
				return FindFirstPossibleMatch( newStartRecord, endRecord, searchString, searchLength, foundOffset );
			}

			/// <summary>
			/// Writes the .dat as lowercase name then data for each file matching pattern, then
			/// sorts the records by name and writes them as the .fix index. Every file name must
			/// have at least 6 characters because the first 6 are stored in the record.
			/// </summary>
			public static void Build( string sourceDir, string pattern, string condoFilePath, string condoRootFilename )
			{
				DirectoryInfo di = new DirectoryInfo( sourceDir );
				FileStream strmSource = null;
				FileStream strmCondo = new FileStream( condoFilePath.PathCombine( condoRootFilename + ".dat" ), FileMode.Create );

				List<FileIndexItem> indexItems = new List<FileIndexItem>();

				byte[] strmBuffer = null;
				int offset = 0;
				foreach( FileInfo fi in di.GetFiles( pattern ) )
				{
					strmSource = new FileStream( fi.FullName, FileMode.Open, FileAccess.Read );
					strmBuffer = new byte[Convert.ToInt32( strmSource.Length ) + 1];
					strmSource.Read( strmBuffer, 0, Convert.ToInt32( strmSource.Length ) );
					// The name is written lowercase so the scans, which compare lowercase text,
					// match against it.
					strmCondo.Write( Encoding.ASCII.GetBytes(fi.Name.ToLower()), 0, fi.Name.Length );
					strmCondo.Write( strmBuffer, 0, Convert.ToInt32( strmSource.Length ) );
					FileIndexItem currentItem = new FileIndexItem();
					currentItem.Filename = fi.Name.ToLower();
					// Substring(0, 6) throws for names shorter than 6 characters, aborting the
					// build.
					currentItem.NamePart = fi.Name.ToLower().Substring( 0, 6 ).ToCharArray();
					currentItem.NameStart = offset;
					currentItem.NameLength = fi.Name.Length;
					currentItem.DataLength = Convert.ToInt32( strmSource.Length );
					indexItems.Add( currentItem );
					// Example: "abcdef.png" with 100 bytes of data gets NameStart 0, NameLength
					// 10, DataLength 100, and the next file starts at 110.
					offset += Convert.ToInt32( strmSource.Length ) + fi.Name.Length;

					strmSource.Close();
				}
				strmCondo.Close();

				// The sort must happen before writing because FindFirstPossibleMatch and the
				// forward scans depend on ascending name order.
				indexItems.Sort();
				// write index

				FileStream strmIndex = new FileStream( condoFilePath.PathCombine( condoRootFilename + ".fix" ), FileMode.Create );
				BinaryWriter writeIndex = new BinaryWriter( strmIndex );
				foreach( FileIndexItem currentItem in indexItems ) {
					currentItem.Write( writeIndex );
				}

				writeIndex.Close();
				strmIndex.Close();
			}
		}

		/// <summary>
		/// Reads one airport's .dat: a DatHeader, an AirportDataIndex of named items with start
		/// position, length and optional GeoRefData, then the item data. The nested IndexFile reads
		/// the state-wide .six list of airport codes and CRCs and hands out instances through
		/// GetCondoFile; files can be downloaded on demand.
		/// </summary>
		public class SearchableIndex2 : CondoFile
		{
			private static Dictionary<string, bool> s_UserWarnings = new Dictionary<string, bool>();
			/// <summary>
			/// Both .dat and .six headers must carry this exact value, or Enable and
			/// IndexFile.Initialize reject the file.
			/// </summary>
			public static int FormatVersion = 1001;

			/// <summary>
			/// The item table at the start of an airport .dat, written by Serialize and read by
			/// Deserialize in the same order.
			/// </summary>
			public class AirportDataIndex
			{
				public String5 AirportCode;
				public String5 DataVersion;
				public iCRC CRC;
				public Item[] Items;

				public ushort NumItems { get { return (ushort)Items.Length; } }

				/// <summary>
				/// Byte size of the serialized table: a 2-byte count plus each item's own size.
				/// </summary>
				public int GetByteSizeLength()
				{
					int length = sizeof( ushort );
					foreach( var item in Items ) {
						length += item.SerializedByteSize;
					}
					return length;
				}

				public AirportDataIndex( String5 aptCode, String5 version )
				{
					AirportCode = aptCode;
					DataVersion = version;
				}

				public override string ToString()
				{
					return "AptData[" + AirportCode.Value + ", " + Items.Length.ToString() + "]";
				}

				/// <summary>
				/// Linear, case-sensitive search by exact name; returns null when absent.
				/// </summary>
				public Item GetItem( string name )
				{
					foreach( Item item in Items ) {
						if( item.Name == name )
							return item;
					}
					return null;
				}

				/// <summary>
				/// Reads a ushort count, then that many items, replacing any previous Items.
				/// </summary>
				public void Deserialize( BinaryReader reader )
				{
					int count = reader.ReadUInt16();
					Items = new Item[count];
					for( int i = 0; i < count; i++ ) {
						Items[i] = Item.Deserialize( reader );
					}
				}
				public void Serialize( BinaryWriter writer )
				{
					ushort numItems = NumItems;
					writer.Write( numItems );
					foreach( Item item in Items ) {
						item.Serialize( writer );
					}
				}

				/// <summary>
				/// One stored item; StartPosition is an absolute byte offset in the .dat, not
				/// relative to the data section.
				/// </summary>
				public class Item
				{
					public int StartPosition;
					public int DataLength;
					public string Name;
					public Charts.GeoRefData GeoRefData;

					public byte NameLength { get { return (byte)Name.Length; } }
					public int SerializedByteSize { get { return GetSerializedByteSize( Name, GeoRefData ); } }
					/// <summary>
					/// Fixed part is 10 bytes: StartPosition (4), DataLength (4), the name-length
					/// byte (1) and the GeoRefData flag (1). Example: a 5-character name without
					/// GeoRefData takes 15 bytes.
					/// </summary>
					public static int GetSerializedByteSize( string name, Charts.GeoRefData grData )
					{
						// Uses name.Length, which equals the ASCII byte count Serialize writes
						// only when the name is ASCII.
						int length = 10 + name.Length;
						if( grData != null ) {
							length += grData.SerializedByteSize;
						}
						return length;
					}
					public override string ToString()
					{
						return "IdxItem[" + Name + ", " + StartPosition.ToString() + " + " + DataLength.ToString() + "]";
					}

					/// <summary>
					/// Moves the reader's base stream to StartPosition, so the reader's position
					/// afterwards is just past this item's data.
					/// </summary>
					public DataItemEntry GetData( BinaryReader reader )
					{
						reader.BaseStream.Position = StartPosition;
						byte[] data = new byte[DataLength];
						reader.Read( data, 0, DataLength );

						var entry = new DataItemEntry();
						entry.Name = Name;
						entry.Data = data;
						return entry;
					}

					/// <summary>
					/// Shared across all deserializing calls; 255 bytes covers the largest length
					/// one byte can hold.
					/// </summary>
					private static byte[] s_NameBytes = new byte[255];
					/// <summary>
					/// Fields are read in the order Serialize writes them; GeoRefData follows only
					/// when the flag byte is true.
					/// </summary>
					public static Item Deserialize( BinaryReader reader )
					{
						var item = new Item();
						item.StartPosition = reader.ReadInt32();
						item.DataLength = reader.ReadInt32();
						// The name length is a single byte, so names are limited to 255 bytes.
						int nameLen = reader.ReadByte();
						reader.Read( s_NameBytes, 0, nameLen );
						item.Name = Encoding.ASCII.GetString( s_NameBytes, 0, nameLen );
						bool hasGeoRefData = reader.ReadBoolean();
						if( hasGeoRefData ) {
							var grData = new Charts.GeoRefData();
							grData.BinDeserialize( reader );
							item.GeoRefData = grData;
						}
						return item;
					}

					public void Serialize( BinaryWriter writer )
					{
						writer.Write( StartPosition );
						writer.Write( DataLength );
						var nameBytes = Encoding.ASCII.GetBytes( Name );
						// Names longer than one length byte can express would corrupt every later
						// field, so they abort the write.
						if( nameBytes.Length > 255 ) {
							Log.Critical( "SearchableIndex2.Name longer than 255 characters, not allowed!: {0} vs {1}, '{2}", nameBytes.Length, Name.Length, Name );
							throw new System.Exception( "Name size overflow - SearchableIndex2" );
						}
						byte size = (byte)nameBytes.Length;
						writer.Write( size );
						writer.Write( nameBytes );
						var hasGeoRefData = GeoRefData != null;
						writer.Write( hasGeoRefData );
						if( hasGeoRefData ) {
							GeoRefData.BinSerialize( writer );
						}
					}
				}
			}

			/// <summary>
			/// Packs a 4×4 block of tile files into one output file that starts with an offset
			/// table.
			/// </summary>
			public class Decompiler
			{
				/// <summary>
				/// Shared staging buffer for the tile bytes; the combined size of the 16 tiles must
				/// fit in it.
				/// </summary>
				static byte[] s_Buffer = new byte[10000000];
				/// <summary>
				/// 68 bytes = one int32 (the table size itself) plus 16 int32 end offsets, one per
				/// tile.
				/// </summary>
				const int IndexLen = 68;
				static byte[] s_Indices = new byte[IndexLen];
				/// <summary>
				/// Reads up to 16 tiles named zoom in hex plus x and y in two-digit hex, appends
				/// each one found to s_Buffer, and after each tile writes the running end offset
				/// plus 68 into the table. Returns false without writing when no tile exists.
				/// </summary>
				private static bool _DecompileFiles( string srcFolder, string targetFolder, int zoom, int x0, int y0 )
				{
					var writer = new BinaryWriter( new MemoryStream( s_Indices ) );
					writer.Write( IndexLen );

					int dataLength = 0;
					int iIndex = -1;
					// Outer loop over x and inner over y, so table slot k belongs to tile (x0 + k
					// / 4, y0 + k % 4).
					for( int j = 0; j<4; j++ ) {
						int xTile = x0 + j;
						// Example: zoom 10 and xTile 3 give "A03"; yTile 4 then makes "A0304".
						string folderx = srcFolder + zoom.ToString( "X" ) + xTile.ToString( "X2" );
						for( int i = 0; i<4; i++ ) {
							iIndex++;
							int yTile = y0 + i;

							string folder = folderx + yTile.ToString( "X2" );
							// A missing tile still gets a table slot, holding the same offset as
							// the previous slot, so its length is zero.
							if( File.Exists( folder ) ) {
								FileStream fs = new FileStream( folder, FileMode.Open );
								int length = (int)fs.Length;
								fs.Read( s_Buffer, dataLength, length );
								fs.Dispose();
								dataLength += length;
							}
							// Offsets are absolute in the output file, hence the table size is
							// added.
							writer.Write( dataLength + IndexLen );
						}
					}
					if( dataLength == 0 )
						return false;

					writer.Dispose();

					// The output name uses the block's first tile, for example zoom 10 at (3, 4)
					// gives "A0304".
					string file = zoom.ToString( "X" ) + x0.ToString( "X2" ) + y0.ToString( "X2" );
					FileStream output = new FileStream( targetFolder + file, FileMode.Create );
					output.Write( s_Indices, 0, IndexLen );
					output.Write( s_Buffer, 0, dataLength );
					output.Close();
					output.Dispose();
					return true;
				}
			}

			/// <summary>
			/// Fixed-size header at the start of every .dat and .six of this format; it is read
			/// first so the format version can be checked before anything else.
			/// </summary>
			public struct DatHeader
			{
				// File	= P_AK-PAFA.dat	(binary)
				//		[version]	- always first (so can read w/out a seek)
				//		[index data]
				//		[n * airport data section]

				public const int ByteSize = 16;
				/// <summary>
				/// Default value whose FormatVersion 0 marks no header, returned when a file is
				/// missing or unreadable.
				/// </summary>
				public static readonly DatHeader Null = new DatHeader();

				public int FormatVersion;
				public String5 DataVersion;
				public CoarseDate StartDate;
				public CoarseDate ExpirationDate;

				/// <summary>
				/// The format number is shown only when it differs from the supported version.
				/// </summary>
				public override string ToString()
				{
					return FormatVersion != SearchableIndex2.FormatVersion
						? "Hdr#" + FormatVersion.ToString() + "[" + (string)DataVersion + ", " + StartDate + " -> " + ExpirationDate + "]"
						: "Hdr[" + (string)DataVersion + ", " + StartDate + " -> " + ExpirationDate + "]";
				}

				/// <summary>
				/// A header is null exactly when FormatVersion is 0; IsValid is its opposite.
				/// </summary>
				public bool IsNull { get { return FormatVersion == 0; } }
				public bool IsValid { get { return FormatVersion != 0; } }

				/// <summary>
				/// Field order must match Deserialize: format int, data version, start date value,
				/// expiration date value.
				/// </summary>
				public void Serialize( BinaryWriter writer )
				{
					writer.Write( FormatVersion );
					DataVersion.Serialize( writer );
					writer.Write( StartDate.CodedValue );
					writer.Write( ExpirationDate.CodedValue );
				}

				public static DatHeader Deserialize( BinaryReader reader )
				{
					DatHeader version = new DatHeader();
					version.FormatVersion = reader.ReadInt32();
					version.DataVersion.Deserialize( reader );
					version.StartDate.CodedValue = reader.ReadUInt32();
					version.ExpirationDate.CodedValue = reader.ReadUInt32();
					return version;
				}

				/// <summary>
				/// Decodes a number laid out as year * 10000 + month * 100 + day, throwing for a
				/// year outside the accepted range (9999 is allowed) or a month or day out of
				/// range.
				/// </summary>
				public static DateTime ConvertDateNumber( int dateNum )
				{
					int year = dateNum / 10000;
					int mon = (dateNum / 100) % 100;
					int day = dateNum % 100;
					// The day check allows up to 31 for every month; the DateTime constructor
					// below throws for a day past the end of a shorter month.
					if( year < 2018 || (year > 2200 && year != 9999) || mon > 12 || mon < 1 || day > 31 || day < 1 )
					{
						Log.Error( "SearchableIndex2() - Bad Date Encoding: {0}", dateNum );
						throw new System.Exception( "DatHeader.ConvertDateNumber() - failed: " + dateNum.ToString() );
					}
					return new DateTime( year, mon, day );
				}
				/// <summary>
				/// Same decoding as ConvertDateNumber but gives CoarseDate, and 0 maps to
				/// CoarseDate.Null instead of throwing.
				/// </summary>
				public static CoarseDate NumberToCoarseDate( int dateNum )
				{
					if( dateNum == 0 ) {
						return CoarseDate.Null;
					}
					int year = dateNum / 10000;
					int mon = (dateNum / 100) % 100;
					int day = dateNum % 100;
					if( year < 2018 || (year > 2200 && year != 9999) || mon > 12 || mon < 1 || day > 31 || day < 1 ) {
						Log.Error( "SearchableIndex2() - Bad Date Encoding: {0}", dateNum );
						throw new System.Exception( "DatHeader.ConvertDateNumber() - failed: " + dateNum.ToString() );
					}
					return new CoarseDate( year, mon, day );
				}
				/// <summary>
				/// Inverse of ConvertDateNumber: year * 10000 + month * 100 + day.
				/// </summary>
				public static int ConvertDateToNumber( DateTime date )
				{
					return date.Year * 10000 + date.Month * 100 + date.Day;
				}
			}

			/// <summary>
			/// State-wide .six index listing each airport's code and the CRC of its .dat, sorted by
			/// encoded code. One instance exists per path, and it resolves airport codes to
			/// SearchableIndex2 data files.
			/// </summary>
			public class IndexFile : IFileResourceUser
			{
				public readonly TypeName TypeName;
				/// <summary>
				/// Sorted by encoded airport code so _GetHeader can binary-search; null while
				/// disabled.
				/// </summary>
				public AirportHeaderItem[] AirportHeaders;
				public DatHeader Header;
				public string BaseCondoPath;
				public FileResource File;
				public FileStream _stream;
				public BinaryReader _reader;

				public String5 DataVersion { get { return Header.DataVersion; } }
				public string Filepath { get { return File.Filepath; } }
				public int FileLength { get; private set; }
				public bool Exists { get; private set; }

				/// <summary>
				/// Guards AirportHeaders between Disable and GetHeader.
				/// </summary>
				public object DataLock = new object();
				// Dynamically built...

				public Manifest.VersionsIndex LocalVersions;

				/// <summary>
				/// Cache that makes GetOrCreate return the same instance for the same path string.
				/// </summary>
				private static Dictionary<string, IndexFile> s_IndexFiles = new Dictionary<string, IndexFile>();

				public static IndexFile GetOrCreate( string path )
				{
					IndexFile indexFile;
					if( !s_IndexFiles.TryGetValue( path, out indexFile ) )
					{
						indexFile = new IndexFile( path );
						s_IndexFiles.Add( path, indexFile );
					}
					return indexFile;
				}

				private IndexFile() { }
				private IndexFile( string path )
				{
					this.TypeName = GetTypeNameForFilepath( path );
					File = FileResource.GetOrCreateFileResource( path, this );
				}

				/// <summary>
				/// The reader exists only while Initialize parses the file.
				/// </summary>
				private void _CreateReader()
				{
					_stream = new FileStream( Filepath, FileMode.Open );
					_reader = new BinaryReader( _stream );

				}
				/// <summary>
				/// Safe to call repeatedly: once the fields are cleared, later calls do nothing.
				/// </summary>
				private void _DisposeReader()
				{
					if( _stream != null ) {
						_stream.Dispose();
						_reader.Close();

						_stream = null;
						_reader = null;
					}
				}

				/// <summary>
				/// Initialize always disposes its reader in its finally block, so this reports true
				/// outside Initialize.
				/// </summary>
				public bool IsDisposed { get { return _reader == null; } }

				/// <summary>
				/// Downloads the .six if allowed and missing, then parses header and airport list;
				/// returns false when the file is absent, empty, of another format or unreadable.
				/// </summary>
				public bool Initialize( bool allowStreaming )
				{
					_EnsureDownloaded( allowStreaming );
					if( Exists ) {
						// Strips the 4-character extension and adds "-": "P_XX.six" gives "P_XX-",
						// and GetCondoFile then appends the airport code and ".dat".
						BaseCondoPath = Filepath.Substring( 0, Filepath.Length - 4 ) + "-";
					}
					else if( FileLength == 0 ) {
						// An empty file is deleted so that a later call with streaming allowed can
						// download it again.
						Log.Warn( "SearchableIndex2 - Index file was Zero Length.  Removing it.: {0}", Filepath );
						Paths.TryDeleteFile( Filepath );
					}
					if( !Exists ) {
						return false;
					}

					try {
						_CreateReader();

						// Parsing starts at position 0 of a freshly opened stream, where the
						// header is always written.
						var version = DatHeader.Deserialize( _reader );
						// A format mismatch leaves Header and AirportHeaders unchanged.
						if( version.FormatVersion != SearchableIndex2.FormatVersion ) {
							Log.Error( "SearchableIndex2() - Index Format not supported: {0} != {1}", version.FormatVersion, SearchableIndex2.FormatVersion );
							return false;
						}
						Header = version;

						// The count is followed by that many code and CRC pairs, in the sorted
						// order CreateFromData wrote.
						int headerCount = _reader.ReadInt32();
						AirportHeaders = new AirportHeaderItem[headerCount];
						for( int i = 0; i < headerCount; i++ ) {
							var header = new AirportHeaderItem();
							header.Deserialize( _reader );
							AirportHeaders[i] = header;
						}
						return true;
					}
					catch( System.Exception ex ) {
						// A stream that turned out empty is closed before its file is deleted, so
						// the delete is not blocked by the open handle.
						if( _stream != null ) {
							Log.Error( "SearchableIndex2.Initialize() failed: {0}, {1}, {2}", this, _stream.Length, ex );
							if( _stream.Length == 0 ) {
								_DisposeReader();
								Paths.TryDeleteFile( Filepath );
							}
						}
						return false;
					}
					finally {
						_DisposeReader();
					}
				}

				/// <summary>
				/// Serializes the claim on the single shared background build slot.
				/// </summary>
				private static object BuildLock = new object();
				/// <summary>
				/// Shared between the waiting main thread and the build thread; Progress is passed
				/// by reference into the build, and a negative value means done.
				/// </summary>
				private class BuildLocalVersionsParameters
				{
					public string Folder;
					public string BaseName;
					public int Progress;

					public bool IsDone { get { return Progress < 0; } }
				}
				static BuildLocalVersionsParameters s_CurrentLocalVersionParams;
				static Manifest.VersionsIndex s_CurrentBuiltLocalVersions;
				static bool s_IsBuildDone;
				/// <summary>
				/// Builds the local versions index. On the main thread the build runs on a
				/// background thread while a building bar waits, so only one build runs at a time.
				/// Off the main thread it builds directly, since no bar is needed there.
				/// </summary>
				private Manifest.VersionsIndex _BuildLocalVersions( string folder, string baseName )
				{
					if( CurrentState.IsMainThread )
					{
						var p = new BuildLocalVersionsParameters() { BaseName = baseName, Folder = folder };

						Thread thread = null;
						// Polls every 40 ms until the shared slot is free, giving up with null
						// when the app is shutting down.
						while( true ) {
							if( CurrentState.App.IsShuttingDown ) {
								return null;
							}
							lock( BuildLock ) {
								// The slot is claimed and the thread started under the lock, so
								// two callers cannot both start a build.
								if( s_CurrentLocalVersionParams == null ) {
									// In order to avoid locking, we have to set this *first*...
									s_CurrentLocalVersionParams = p;
									thread = new Thread( __BuildLocalVersions );
									thread.Name = "BuildVerionsTemp";
									thread.Start( p );
								}
							}
							if( thread != null ) {
								break;
							}
							Utilities.ThreadSleep( 40 );
						}
						try {
							// The bar polls _IsCurrentLocalVersionsBuilt; a result is returned
							// only when it reports completion.
							bool wasBuilt = BuildingBar.WaitForBuildCompleted( "Index", folder, _IsCurrentLocalVersionsBuilt, 30, Time.Zero );
							if( wasBuilt ) {
								return s_CurrentBuiltLocalVersions;
							}
							return null;
						}
						catch( System.Exception ex ) {
							Log.ErrorLimited( "BuildLocalVersions.Thread() - exception: {0}, {1}, {2}", folder, baseName, ex );
							return null;
						}
						finally {
							// Clearing the shared state in finally frees the slot for the next
							// build even after an exception.
							s_CurrentBuiltLocalVersions = null;
							s_IsBuildDone = false;
							s_CurrentLocalVersionParams = null;
						}
					}
					else
					{
						int ignored = 0;
						return Manifest.VersionsIndex.Build( folder, baseName, ".dat", true, null, ref ignored );
					}
				}
				/// <summary>
				/// Returns -1 once the build thread has finished, otherwise the build's current
				/// progress value.
				/// </summary>
				private static int _IsCurrentLocalVersionsBuilt()
				{
					if( s_IsBuildDone )
						return -1;
					return s_CurrentLocalVersionParams.Progress;
				}
				/// <summary>
				/// Thread entry: builds the versions index into the shared static and then flags
				/// completion.
				/// </summary>
				private static void __BuildLocalVersions( object parameters )
				{
					var p = parameters as BuildLocalVersionsParameters;
					if( p == null ) {
						Log.ErrorLimited( "__BuildLocalVersions() - invalid parameters: {0}", parameters );
						return;
					}
					// Progress is updated through the reference while the build runs, which is
					// what the waiting bar reads.
					s_CurrentBuiltLocalVersions = Manifest.VersionsIndex.Build( p.Folder, p.BaseName, ".dat", true, null, ref s_CurrentLocalVersionParams.Progress );
					s_IsBuildDone = true;
				}


				/// <summary>
				/// On first use loads the local versions index from disk or builds it if no saved
				/// one exists; later calls refresh it with Update. Returns whether an index is
				/// available.
				/// </summary>
				private bool _GetLocalVersions()
				{
					if( LocalVersions == null ) {
						string folder = Filepath.GetDirectoryForFilePath();
						string fileName = Filepath.GetFileNameFromPath();
						// Same base name as BaseCondoPath: the .six name without its extension
						// plus "-", which prefixes each airport .dat.
						string baseName = fileName.Substring( 0, fileName.Length - 4 ) + "-";

						Manifest.VersionsIndex localVersions = Manifest.VersionsIndex.LoadFromFile( folder, baseName, ".dat", true, null );
						if( localVersions == null ) {
							localVersions = _BuildLocalVersions( folder, baseName );
						}

						LocalVersions = localVersions;
					}
					else {
						LocalVersions.Update();
					}
					return LocalVersions != null;
				}

				/// <summary>
				/// Returns true only when every airport in the index has a local entry with the
				/// same CRC. isFound turns false when any airport has no local entry; a CRC
				/// difference keeps it true.
				/// </summary>
				public bool CheckVersionsUpToDate( out bool isFound )
				{
					isFound = false;

					if( !_GetLocalVersions() ) {
						return false;
					}

					// #1 - Verify each file's CRC
					bool updated = false;
					// An index with no airports reports up to date and found.
					if( LocalVersions != null )
					{
						updated = true;
						isFound = true;
						foreach( var hdr in AirportHeaders )
						{
							var localEntry = LocalVersions.GetEntry( hdr.AirportCode );
							if( localEntry.IsNull ) {
								// This is a really weird state.
								// The files are there and can load, but are different
								// on the next boot?!?
								updated = false;
								isFound = false;
								break;
							}
							// The first differing CRC ends the check, since one mismatch is enough
							// to report out of date.
							if( hdr.CRC != localEntry.CRC ) {
								updated = false;
								break;
							}
						}
					}
					return updated;
				}

				/// <summary>
				/// Clears the airport list under DataLock so a concurrent GetHeader sees either the
				/// full list or null.
				/// </summary>
				public void Disable()
				{
					Lock.Execute( DataLock, "SI2.Idx.Disable", () =>
					{
						// We can't 'Clear out the Airport Index' because the list of airports covered
						// by this index is fixed...so its always a list of n airports.
						AirportHeaders = null;
					}, 300 );
				}

				public void OnResourceUpdated() { }

				/// <summary>
				/// Enabled means the airport list is loaded; Disable clears it.
				/// </summary>
				public bool IsEnabled { get { return AirportHeaders != null; } }

				/// <summary>
				/// Re-initializes without streaming, so a missing .six stays disabled rather than
				/// being downloaded.
				/// </summary>
				public void Enable()
				{
					if( !IsEnabled ) {
						Initialize( false );
					}
				}


				private static string _lastIndexDownloaded;


				/// <summary>
				/// When allowed, requests a missing .six from StreamingManager and waits on the
				/// loading bar for the download callback; then records the file length and whether
				/// the file is non-empty.
				/// </summary>
				private bool _EnsureDownloaded( bool allowStreaming )
				{
					// Streaming is skipped when the file already exists or the manager is
					// disabled; the length check below then decides.
					if( allowStreaming && !Paths.FileExists( Filepath ) && !StreamingManager.IsDisabled )
					{
						_lastIndexDownloaded = null;
						var indxReq = new IndexFileRequest { Path = Filepath, IsLoading = true };
						// The request path is relative to BaseDataDir, so Filepath must begin with
						// that directory.
						string relFilepath = Filepath.Substring( Constants.BaseDataDir.Length );

						int barID = LoadingBar.LoadingID;
						StreamingManager.Instance.SubmitRequest( relFilepath, null, Constants.BaseDataDir, _OnIndexFileDownloaded, indxReq );
						// A wait that fails marks the file as absent and returns without measuring
						// it.
						if( !LoadingBar.WaitForLoadCompleted( TypesNames[(int)this.TypeName], Filepath, _IsLastIndexDownloaded, 7, barID ) ) {
							Exists = false;
							return false;
						}
					}
					// FileLength is -1 for a missing file and 0 for an empty one, and Initialize
					// tells these cases apart.
					var fi = new FileInfo( Filepath );
					FileLength = fi.Exists ? (int)fi.Length : -1;
					Exists = (FileLength > 0);
					return Exists;
				}
				private static bool _IsLastIndexDownloaded() { return _lastIndexDownloaded != null; }
				/// <summary>
				/// Download callback: records the cached path, which the loading bar's polling
				/// check treats as done.
				/// </summary>
				private static void _OnIndexFileDownloaded( StreamingManager.DownloadRequest req )
				{
					_lastIndexDownloaded = req.CachePath;
				}

				/// <summary>
				/// Streaming request for a .six; the loading flag and path identify it to
				/// StreamingManager.
				/// </summary>
				public class IndexFileRequest : StreamingManager.IIsLoading
				{
					/// <summary>
					/// Ten above DataFileRequest's value.
					/// </summary>
					private const int PRIORITY = 2147483637;

					public string Contents { get { return Path; } }
					public bool IsLoading { get; set; }
					public string Path { get; set; }
					public int Priority { get { return PRIORITY; } }
				}

				/// <summary>
				/// Reduces full airport indexes to their code and CRC pairs and writes them as a
				/// .six.
				/// </summary>
				public static void CreateFromData( string path, String5 dataVersion, CoarseDate startDate, CoarseDate endDate, List<AirportDataIndex> airports )
				{
					var hdrItems = new List<AirportHeaderItem>( airports.Count );
					foreach( var apt in airports ) {
						var hdrItem = new AirportHeaderItem { AirportCode = apt.AirportCode, CRC = apt.CRC };
						hdrItems.Add( hdrItem );
					}
					CreateFromData( path, dataVersion, startDate, endDate, hdrItems );
				}

				/// <summary>
				/// Builds basePath/stateID/P_{stateID}.six from the CRC of each .dat in that
				/// folder. The airport code is the text between "P_{stateID}-" and ".dat"; for
				/// state "XX", "P_XX-ABCD.dat" gives "ABCD".
				/// </summary>
				public static void CreateFromFiles( string basePath, string stateID, String5 dataVersion, CoarseDate startDate, CoarseDate endDate )
				{
					string dirStateChart = basePath.PathCombine( stateID );
					string fileName = "P_" + stateID + ".six";
					string path = dirStateChart.PathCombine( fileName );
					string prefixSnippit = "P_" + stateID + "-";
					// codeStart is the length of the prefix, for example 5 for "P_XX-".
					int codeStart = prefixSnippit.Length;
					var di = new DirectoryInfo( dirStateChart );
					if( !di.Exists ) {
						throw new System.Exception( "Folder not found: " + dirStateChart );
					}

					var hdrItems = new List<AirportHeaderItem>();
					foreach( var fi in Utilities.EnumerateFiles( di, "*.dat" ) )
					{
						try {
							var hdrItem = new AirportHeaderItem();
							string rootFile = fi.Name;
							// Names too short for the prefix and extension throw here; such files
							// are logged and skipped.
							string code = rootFile.Substring( codeStart, rootFile.Length - codeStart - 4 );
							hdrItem.AirportCode = new String5( code );
							hdrItem.CRC = iCRC.GetFileCRC( fi.FullName );
							hdrItems.Add( hdrItem );
						}
						catch( System.Exception ex ) {
							Log.Error( "SearchableIndex2.CreateFromFiles() - failed: {0}, {1}", fi, ex );
						}
					}
					// The old index is removed first so a folder that yields no airports leaves no
					// stale .six behind.
					if( path.FileExists() ) {
						Paths.TryDeleteFile( path );
					}
					CreateFromData( path, dataVersion, startDate, endDate, hdrItems );
				}


				/// <summary>
				/// Writes header, airport count and the pairs sorted by encoded airport code.
				/// </summary>
				public static void CreateFromData( string path, String5 dataVersion, CoarseDate startDate, CoarseDate endDate, List<AirportHeaderItem> hdrs )
				{
					int numEntries = hdrs.Count;
					// An empty list writes no file at all.
					if( numEntries == 0 )
						return;

					// The directory is created when missing, and FileMode.Create truncates any
					// existing file.
					Paths.EnsureDirectoryExists( Paths.GetDirectoryForFilePath( path ) );
					var stream = new FileStream( path, FileMode.Create );
					var writer = new BinaryWriter( stream );
					var dataHdr = new DatHeader();
					dataHdr.FormatVersion = SearchableIndex2.FormatVersion;
					dataHdr.DataVersion = dataVersion;
					dataHdr.StartDate = startDate;
					dataHdr.ExpirationDate = endDate;
					dataHdr.Serialize( writer );
					writer.Write( numEntries );
					// Sorts the caller's list in place; _GetHeader's binary search depends on this
					// order.
					hdrs.Sort();
					foreach( var hdr in hdrs ) {
						hdr.Serialize( writer );
					}
					writer.Close();
					stream.Close();
					stream.Dispose();
				}

				/// <summary>
				/// One .six entry: airport code and the CRC of its .dat file; sorting uses the
				/// code's encoded value.
				/// </summary>
				public struct AirportHeaderItem : IComparable<AirportHeaderItem>
				{
					public static readonly AirportHeaderItem Null = new AirportHeaderItem();

					public const int ByteSize = 8;

					public String5 AirportCode;
					public iCRC CRC;

					/// <summary>
					/// An all-zero encoded code marks the null entry, which is also the default
					/// value.
					/// </summary>
					public bool IsNull { get { return AirportCode.EncodedValue == 0; } }

					public override string ToString()
					{
						return "Hdr[" + (string)AirportCode + ", " + CRC + "]";
					}

					public void Serialize( BinaryWriter writer )
					{
						AirportCode.Serialize( writer );
						CRC.Serialize( writer );
					}
					public void Deserialize( BinaryReader reader )
					{
						AirportCode.Deserialize( reader );
						CRC.Deserialize( reader );
					}

					/// <summary>
					/// Comparison is by encoded value, matching the uint comparisons in _GetHeader.
					/// </summary>
					int IComparable<AirportHeaderItem>.CompareTo( AirportHeaderItem other )
					{
						return AirportCode.EncodedValue.CompareTo( other.AirportCode.EncodedValue );
					}
				}

				/// <summary>
				/// Both overloads go through the locked GetHeader and report whether a non-null
				/// entry came back.
				/// </summary>
				public bool HasHeader( string airportCode ) { return !GetHeader( new String5( airportCode ) ).IsNull; }
				public bool HasHeader( String5 airportCode ) { return !GetHeader( airportCode ).IsNull; }
				/// <summary>
				/// Runs the search under DataLock so Disable cannot clear the list in the middle of
				/// it.
				/// </summary>
				public AirportHeaderItem GetHeader( String5 airportCode )
				{
					AirportHeaderItem hdr = AirportHeaderItem.Null;
					Lock.Execute( DataLock, "SI2.Idx.Disable", () =>
					{
						hdr = _GetHeader( airportCode );
					}, 300 );
					return hdr;
				}
				/// <summary>
				/// Binary search on encoded airport code; returns AirportHeaderItem.Null when
				/// disabled or not found. The list must be sorted ascending.
				/// </summary>
				private AirportHeaderItem _GetHeader( String5 airportCode )
				{
					if( !IsEnabled ) {
						return AirportHeaderItem.Null;
					}
					int len = AirportHeaders.Length;
					int middle = len >> 1;
					int low = 0;
					int high = len - 1;
					uint match = airportCode.EncodedValue;
					// Example with five headers: start at middle 2 with low 0 and high 4; a larger
					// code moves low to 3 and middle to (2 + 4) >> 1 = 3.
					do {
						// Check midPOINT and Exit
						var header = AirportHeaders[middle];
						uint testValue = header.AirportCode.EncodedValue;
						if( match == testValue ) {
							return header;
						}

						// Once the range has narrowed to a single position without a match, the
						// code is absent.
						if( low >= high ) {
							return AirportHeaderItem.Null;
						}

						int prev;	// avoids infinite loop
						// If halving leaves middle unchanged (for example middle 3 and high 4 give
						// 3 again), it steps by one instead so the loop moves forward.
						if( match > testValue ) {
							prev = middle;
							middle = (middle + high) >> 1;
							low = prev + 1;
							if( middle == prev ) {
								// ++ or --, don't divide by 2 as that will not pick the value changed below.
								middle++;
								if( middle > high ) {
									return AirportHeaderItem.Null;
								}
							}
						}
						else {
							prev = middle;
							// Mirror of the upper branch: when (middle + low) >> 1 equals middle,
							// middle steps down by one.
							middle = (middle + low) >> 1;
							high = prev - 1;
							if( middle == prev ) {
								// ++ or --, don't divide by 2 as that will not pick the value changed below.
								middle--;
								if( middle < low ) {
									return AirportHeaderItem.Null;
								}
							}
						}
					} while( low <= high );
					return AirportHeaderItem.Null;
				}

				/// <summary>
				/// Opens the .dat for a listed airport, downloading it if needed. An unlisted code
				/// returns null without touching isMissing; a listed airport whose file cannot be
				/// enabled sets isMissing and returns null.
				/// </summary>
				public SearchableIndex2 GetCondoFile( String5 airportCode, ref bool isMissing )
				{
					var hdr = GetHeader( airportCode );
					// Unlisted airports return before any file or download is attempted.
					if( hdr.IsNull ) {
						return null;
					}
					// Example: BaseCondoPath "P_XX-" with code "ABCD" gives "P_XX-ABCD.dat".
					string condoFilepath = BaseCondoPath + (string)airportCode + ".dat";
					var condo = new SearchableIndex2( TypeName, airportCode, condoFilepath );
					// May block on a download and then reads the airport's own header and item
					// table.
					condo.PrepareForUse();

					// isMissing is set for every listed airport, true only when the data file
					// could not be enabled.
					isMissing = !condo.IsEnabled;
					if( isMissing ) {
						return null;
					}

					// An invalid CRC in the index skips the check, leaving the dates the data file
					// set from its own header.
					if( hdr.CRC.IsValid )
					{
						// Without local versions the file is still returned, keeping the dates
						// from its own header.
						if( (LocalVersions == null) && !_GetLocalVersions() ) {
							return condo;
						}
						var versionEntry = LocalVersions.GetEntry( airportCode );
						// Only when the local CRC equals the index CRC do the index header's dates
						// replace those read from the data file.
						if( !versionEntry.IsNull && versionEntry.CRC == hdr.CRC ) {
							condo.ActivationDate = Header.StartDate;
							condo.ExpirationDate = Header.ExpirationDate;
						}
					}
					return condo;
				}
			}

			/// <summary>
			/// Set by the constructor; no file is touched until PrepareForUse.
			/// </summary>
			public readonly TypeName TypeName;
			public readonly String5 AirportCode;
			public readonly string DataFilepath;
 			public DatHeader Header;
			public AirportDataIndex Index;
			/// <summary>
			/// Created only once the data file exists on disk; null means not yet prepared or
			/// already disposed.
			/// </summary>
			public FileResource DataFile;
			private FileStream _dataStream;

			public String5 DataVersion { get { return Header.DataVersion; } }
			public override FileResource CondoFilename { get { return DataFile; } }
			/// <summary>
			/// IsLoaded and IsEnabled both track the open data stream, which Enable sets only after
			/// the item table is read.
			/// </summary>
			public override bool IsLoaded { get { return _dataStream != null; } }
			public bool Exists { get { return DataFile != null; } }

			/// <summary>
			/// Returns the data version recorded on the file's resource (Enable stores it there),
			/// or reads it from the file header; a missing or unreadable file gives String5.Empty.
			/// </summary>
			public static String5 GetDataVersion( string filepath )
			{
				var fileResrc = FileResource.GetOrCreateFileResource( filepath, null );
				// The cached value avoids opening a file that an enabled reader already parsed.
				if( fileResrc.DataVersion != null ) {
					return (String5)fileResrc.DataVersion;
				}
				// A missing file returns before any FileStream is created.
				if( !File.Exists( filepath ) ) {
					return String5.Empty;
				}
				var stream = new FileStream( filepath, FileMode.Open );
				try {
					return DatHeader.Deserialize( new BinaryReader( stream ) ).DataVersion;
				}
				catch( System.Exception ex )
				{
					Log.Error( "SearchableIndex2.GetDataHeader() - failed: {0}, {1}", filepath, ex );
					return String5.Empty;
				}
				finally {
					stream.Dispose();
				}
			}

			/// <summary>
			/// Stores identity only; PrepareForUse downloads, registers and enables the file.
			/// </summary>
			public SearchableIndex2( TypeName typeName, String5 airportCode, string datFilepath )
			{
				this.TypeName = typeName;
				this.AirportCode = airportCode;
				this.DataFilepath = datFilepath;
				// this will enable when needed...
			}

			/// <summary>
			/// Ensures the file is downloaded, registers it as a FileResource on first use, then
			/// enables it; each early return leaves the reader disabled.
			/// </summary>
			public void PrepareForUse()
			{
				if( !_EnsureDownloaded() ) {
					return;
				}
				// The resource is created only after the file is confirmed on disk, so DataFile is
				// never set for a missing file.
				if( !IsEnabled && DataFile == null )
				{
					if( !Paths.FileExists( DataFilepath ) ) {
						return;
					}
					DataFile = FileResource.GetOrCreateFileResource( DataFilepath, this );
				}
				Enable();
			}

			/// <summary>
			/// Returns false only when a download was started and the wait failed; an existing
			/// file, or disabled streaming, returns true without checking further.
			/// </summary>
			private bool _EnsureDownloaded()
			{
				// The request path is the data path relative to BaseDataDir, so DataFilepath must
				// begin with that directory.
				if( !Paths.FileExists( DataFilepath ) && !StreamingManager.IsDisabled )
				{
					_lastDataFileDownloaded = null;
					var dataReq = new DataFileRequest { Path = DataFilepath, IsLoading = true };
					string relFilepath = DataFilepath.Substring( Constants.BaseDataDir.Length );

					int barID = LoadingBar.LoadingID;
					StreamingManager.Instance.SubmitRequest( relFilepath, null, Constants.BaseDataDir, _OnDataFileDownloaded, dataReq );
					if( !LoadingBar.WaitForLoadCompleted( CondoFile.TypesNames[(int)TypeName], DataFilepath, _IsDataFileDownloaded, 7, barID ) ) {
						return false;
					}
				}
				return true;
			}
			/// <summary>
			/// Shared by every instance, so a callback for one file also satisfies the wait of
			/// another waiting at the same time.
			/// </summary>
			private static string _lastDataFileDownloaded;
			private static bool _IsDataFileDownloaded() { return _lastDataFileDownloaded != null; }
			private static void _OnDataFileDownloaded( StreamingManager.DownloadRequest req ) { _lastDataFileDownloaded = req.CachePath; }
			/// <summary>
			/// Streaming request for an airport .dat file.
			/// </summary>
			public class DataFileRequest : StreamingManager.IIsLoading
			{
				private const int PRIORITY = 2147483627;

				public string Contents { get { return Path; } }
				public bool IsLoading { get; set; }
				public string Path { get; set; }
				public int Priority { get { return PRIORITY; } }
			}

			/// <summary>
			/// Index.NumItems is read only when enabled, since Index is set before the stream is
			/// kept.
			/// </summary>
			public override string ToString()
			{
				return IsEnabled
					? "SI2[" + (string)AirportCode + ", " + DataFilepath + " = " + Index.NumItems.ToString() + "]"
					: "SI2<disabled>[" + (string)AirportCode + ", " + DataFilepath + "]";
			}

			/// <summary>
			/// Disposes only if Dispose has not already run.
			/// </summary>
			~SearchableIndex2()
			{
				if( !IsDisposed ) {
					Dispose();
				}
			}

			/// <summary>
			/// Takes the first item in stored order whose name starts with the lowercased prefix
			/// and reads it into bytes; dataLength is the item's stored length. Index must have
			/// been loaded by an earlier Enable.
			/// </summary>
			public override bool GetFirstFile( string filenameStart, out string filename, ref byte[] bytes, out int dataLength )
			{
				filenameStart = filenameStart.ToLower();
				foreach( var item in Index.Items )
				{
					if( item.Name.StartsWith( filenameStart ) ) {
						filename = item.Name;
						dataLength = item.DataLength;
						// GetFile discards the incoming array and allocates DataLength + 1 bytes,
						// so bytes always ends up a new array.
						GetFile( filename, ref bytes );
						return true;
					}
				}
				filename = null;
				dataLength = 0;
				return false;
			}

			/// <summary>
			/// Same search as GetFirstFile, returning only the name, or null when nothing matches.
			/// </summary>
			public override string GetFirstFilename( string filenameStart )
			{
				filenameStart = filenameStart.ToLower();
				foreach( var item in Index.Items ) {
					if( item.Name.StartsWith( filenameStart ) ) {
						return item.Name;
					}
				}
				return null;
			}

			/// <summary>
			/// Closes the stream and detaches from the resource; exceptions are swallowed so
			/// finalization cannot throw.
			/// </summary>
			protected override void _Dispose()
			{
				try {
					if( _dataStream != null ) {
						_dataStream.Close();
					}
					if( DataFile != null ) {
						DataFile.RemoveUser( this );
						DataFile = null;
					}
				}
				catch( System.Exception ) { }
			}

			public override bool IsEnabled { get { return _dataStream != null; } }

			/// <summary>
			/// Reopens the data file, reads its header and item table, and keeps the stream only
			/// when both succeed. A format mismatch or read error leaves the reader disabled.
			/// </summary>
			public override void Enable()
			{
				if( _dataStream != null ) {
					Disable();
				}

				if( Paths.FileExists( DataFilepath ) )
				{
					// Opens DataFile.Filepath, so DataFile must already be set, which
					// PrepareForUse does before calling Enable.
					var stream = new FileStream( DataFile.Filepath, FileMode.Open, FileAccess.Read );

					// Dates are cleared first so a file rejected below does not keep dates from an
					// earlier enable.
					ActivationDate = CoarseDate.Null;
					ExpirationDate = CoarseDate.Null;

					var reader = new BinaryReader( stream );
					try {
						stream.Position = 0;

						Header = DatHeader.Deserialize( reader );
						// The version is stored on the resource before the format check, so
						// GetDataVersion can answer from it afterwards.
						DataFile.DataVersion = Header.DataVersion.Value;
						if( Header.FormatVersion != SearchableIndex2.FormatVersion ) {
							_dataStream = null;		// Not enabled
							Log.Error( "SearchableIndex2() - Bad Format Version: {0}, {1}", Header.FormatVersion, this );
							return;
						}
						ActivationDate = Header.StartDate;
						ExpirationDate = Header.ExpirationDate;
						Index = new AirportDataIndex( AirportCode, DataVersion );
						Index.Deserialize( reader );

						// The stream is kept only after the item table is read, so IsEnabled
						// implies Index is loaded.
						_dataStream = stream;
					}
					catch( System.Exception ex ) {
						// A zero-length file is deleted after closing, so a later PrepareForUse
						// can download it again.
						if( stream != null ) {
							bool bugFound = (stream.Length == 0);
							stream.Close();
							if( bugFound ) {
								Paths.TryDeleteFile( DataFile.Filepath );
							}
						}
						_dataStream = null;
						Log.Error( "SearchableIndex2.Enable() -failed: {0}, {1}", this, ex );
					}
				}
			}

			/// <summary>
			/// Releases the stream; Index and Header stay in memory.
			/// </summary>
			public override void Disable()
			{
				if( _dataStream != null )
				{
					try {
						_dataStream.Close();
						_dataStream.Dispose();
					}
					catch { }
					_dataStream = null;
				}
			}

			/// <summary>
			/// Exact, case-sensitive name match, unlike GetFile, which lowercases the name.
			/// </summary>
			internal override Charts.GeoRefData GetGeoRefData( string filename )
			{
				foreach( var idxItem in Index.Items ) {
					if( idxItem.Name == filename ) {
						return idxItem.GeoRefData;
					}
				}
				return null;
			}

			/// <summary>
			/// The caller's array is replaced: _GetFile clears it and allocates a new one for each
			/// found item.
			/// </summary>
			public override MemoryStream GetFile( string filename, ref byte[] buffer )
			{
				return _GetFile( filename, ref buffer );
			}

			/// <summary>
			/// Looks up the lowercased name in the item table and reads its bytes from the item's
			/// absolute start position; returns null when disabled or not found.
			/// </summary>
			private MemoryStream _GetFile( string filename, ref byte[] fileBytes )
			{
				fileBytes = null;

				if( _dataStream == null ) {
					return null;
				}
				filename = filename.ToLower();

				// Item names are compared exactly, so they must be stored lowercase for this
				// lookup to find them.
				var indexItem = FindExactMatch( filename );

				if( indexItem != null )
				{
					// StartPosition is absolute in the file, so the seek starts from the beginning
					// of the stream.
					_dataStream.Seek( indexItem.StartPosition, SeekOrigin.Begin );
					// Because fileBytes is cleared at entry, each read allocates DataLength + 1
					// bytes.
					if( (fileBytes == null) || fileBytes.Length <= indexItem.DataLength ) {
						fileBytes = Utilities.AllocateBytes( "SearchIndex", indexItem.DataLength + 1 );
					}
					_dataStream.Read( fileBytes, 0, indexItem.DataLength );
					return new MemoryStream( fileBytes );
				}
				else {
					return null;
				}
			}

			public override List<string> GetFileList( string filenameStart )
			{
				return _GetFileList( filenameStart );
			}

			/// <summary>
			/// Returns every item name starting with the lowercased prefix, in stored order; no
			/// match gives an empty list.
			/// </summary>
			private List<string> _GetFileList( string filenameStart )
			{
				filenameStart = filenameStart.ToLower();
				var files = new List<string>();
				foreach( var item in Index.Items ) {
					if( item.Name.StartsWith( filenameStart ) ) {
						files.Add( item.Name );
					}
				}
				return files;
			}

			/// <summary>
			/// Linear exact match over Items; returns null when disabled.
			/// </summary>
			private AirportDataIndex.Item FindExactMatch( string name )
			{
				if( _dataStream == null ) {
					return null;
				}
				foreach( var item in Index.Items ) {
					if( item.Name == name ) {
						return item;
					}
				}
				return null;
			}


			/// <summary>
			/// Writes one .dat per airport under folder and then the state .six listing their codes
			/// and CRCs; returns the .six path. Item start positions are computed before writing,
			/// so they depend on the header and item table sizes matching what Serialize writes.
			/// </summary>
			public static string Build( String5 version, string folder, string stateID, string prefix, DatHeader hdrDat, List<AirportEntry> airportsData )
			{
				string pathSix = folder.PathCombine( prefix + stateID + ".six" );
				var apts = new List<AirportDataIndex>();
				foreach( var aptData in airportsData )
				{
					var apt = new AirportDataIndex( aptData.AirportCode, version );

					int numItems = aptData.DataItems.Length;
					apt.Items = new AirportDataIndex.Item[numItems];
					// 16 matches DatHeader.ByteSize, the header written first in every .dat.
					int startPosition = 16;	// always first entry + version

					// The 2 bytes of the ushort item count that precedes the item table.
					startPosition += 2;
					foreach( var item in aptData.DataItems ) {
						int indexByteSize = AirportDataIndex.Item.GetSerializedByteSize( item.Name, item.GeoRefData );
						startPosition += indexByteSize;
					}
					// Data follows the item table in DataItems order. Example: items "a.png" and
					// "bb.png" with no GeoRefData take 15 and 16 bytes, so the first data starts
					// at 16 + 2 + 15 + 16 = 49; if it is 100 bytes long, the second starts at 149.
					for( int i = 0; i < numItems; i++ ) {
						var item = aptData.DataItems[i];	// presumes this is already sorted...
						var idxItem = new AirportDataIndex.Item();
						idxItem.Name = item.Name;
						idxItem.GeoRefData = item.GeoRefData;
						idxItem.DataLength = item.Data.Length;
						idxItem.StartPosition = startPosition;

						apt.Items[i] = idxItem;
						// Each item starts where the previous one ends, with no padding.
						startPosition += idxItem.DataLength;
					}
					apts.Add( apt );

					Paths.EnsureDirectoryExists( folder );
					// The name is prefix + stateID + "-" + code + ".dat", which matches
					// BaseCondoPath built from the .six name plus the airport code.
					string pathDat = folder.PathCombine( prefix + stateID + "-" + aptData.AirportCode.Value + ".dat" );
					_BuildDataFile( pathDat, hdrDat, apt, aptData.DataItems );
					// The CRC is taken from the finished file, so it matches what CRC checks
					// compute on the downloaded file.
					apt.CRC = iCRC.GetFileCRC( pathDat );
				}
				// Written after all airport files exist so it carries their final CRCs.
				SearchableIndex2.IndexFile.CreateFromData( pathSix, version, hdrDat.StartDate, hdrDat.ExpirationDate, apts );
				return pathSix;
			}

			/// <summary>
			/// Input to Build: one airport's code and its data items in final storage order.
			/// </summary>
			public class AirportEntry
			{
				public String5 AirportCode;
				/// <summary>
				/// Sorted in ASCII
				/// </summary>
				public DataItemEntry[] DataItems;

				public override string ToString()
				{
					return "Apt[" + AirportCode.Value + ", " + DataItems.Length.ToString() + "]";
				}
			}

			/// <summary>
			/// Input item for Build: stored name, optional GeoRefData placed in the item table, and
			/// the raw bytes.
			/// </summary>
			public class DataItemEntry
			{
				public string Name;
				public Charts.GeoRefData GeoRefData;
				public byte[] Data;

				public override string ToString()
				{
					return "DataItem[" + Name + ", " + (GeoRefData != null).ToString() + ", " + Data.Length.ToString() + "]";
				}
			}


			/// <summary>
			/// Writes header, then the item table, then each item's bytes in the same order Build
			/// assigned start positions; any other order would break every offset.
			/// </summary>
			private static void _BuildDataFile( string filepath, DatHeader hdrDat, AirportDataIndex index, DataItemEntry[] dataItems )
			{
				var stream = new FileStream( filepath, FileMode.Create );
				var writer = new BinaryWriter( stream );
				hdrDat.Serialize( writer );
				index.Serialize( writer );
				// Written through the underlying stream after the BinaryWriter, which appends at
				// the current end of the file.
				foreach( var item in dataItems ) {
					stream.Write( item.Data, 0, item.Data.Length );
				}
				stream.Close();
			}

			/// <summary>
			/// Reads only the header of a .dat or .six; a missing or unreadable file gives
			/// DatHeader.Null.
			/// </summary>
			public static DatHeader GetHeader( string filepath )
			{
				if( !File.Exists( filepath ) ) {
					return SearchableIndex2.DatHeader.Null;
				}
				var stream = new FileStream( filepath, FileMode.Open );
				try {
					return DatHeader.Deserialize( new BinaryReader( stream ) );
				}
				catch( System.Exception ex ) {
					Log.Error( "SearchableIndex2.GetDataHeader() - failed: {0}, {1}", filepath, ex );
					return DatHeader.Null;
				}
				finally {
					stream.Dispose();
				}
			}
		}
	}
}
