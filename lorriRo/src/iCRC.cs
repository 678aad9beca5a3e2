/*
 * A 32-bit checksum value type with zero reserved to mean "no value", plus ways to compute one
 * over a string or a file's bytes, fold one value into another, and store it as a 4-byte binary
 * file or a hex text file. Computing runs through a static lookup table filled by the static
 * constructor and a shared static byte buffer. String and file hashing each fill that buffer under
 * a lock and fold it, last byte first, into a running value seeded from the length. A computed
 * result of zero is bumped to one, so computing over non-empty input never gives Null.
 */
using System;
using System.IO;

namespace lorriRo
{
    public struct iCRC
    {
        /// <summary>
        /// Default struct value, so Value is 0; IsNull, ToString and ToDisplayText all key off that
        /// zero.
        /// </summary>
        public static readonly iCRC Null = new iCRC();

        public bool IsNull { get { return Value==0; } }
        public bool IsValid { get { return Value!=0; } }

        /// <summary>
        /// Public and mutable: Deserialize and Merge change it in place, so calling them on a copy
        /// leaves the original untouched.
        /// </summary>
        public uint Value;
        private const int PrefixLength=4;
        /// <summary>
        /// Set each time GetFileCRC gets past its empty-name and existence checks, before the file
        /// is read.
        /// </summary>
        public static Time TimeOfLastFileCRC;

        public iCRC( uint crc)
        {
            Value = crc;
        }
        public override string ToString()
        {
            if(Value == 0)
                return "Crc<NULL>";

            // X8 pads to eight uppercase hex digits, e.g. 255 gives "Crc[000000FF]".
            return "Crc[" + Value.ToString("X8") + "]";
        }
        public static bool operator ==(iCRC cv1,iCRC cv2)
        {
            return cv1.Value == cv2.Value;
        }
        public static bool operator !=(iCRC cv1, iCRC cv2)
        {
            return cv1.Value != cv2.Value;
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // Unboxes obj as iCRC, so a non-null object of another type makes the cast throw
            // instead of returning false.
            return ((iCRC)obj).Value == Value;
        }
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(this.Value);
        }
        public void Deserialize(BinaryReader reader)
        {
            Value = reader.ReadUInt32();
        }
        public static iCRC FromDeserialization( BinaryReader reader )
        {
            iCRC ret = new iCRC();
            // Reads exactly four bytes, the layout Serialize writes.
            ret.Value = reader.ReadUInt32();
            return ret;
        }
        //-----------------------------------
        public static string BinName { get { return "_crc.bin"; } }
        public static string TxtName { get { return "_crc.txt"; } }

        public void SerializeToPath( string folder )
        {
            this.SerializeToPath(folder,iCRC.BinName);
        }
        public void SerializeToPath( string folder, string filename )
        {
            // The folder must exist before FileMode.Create can create or overwrite the file.
            Utilities.Paths.EnsureDirectoryExists(folder);
            string pathName = Utilities.Paths.PathCombine(folder,filename);
            FileStream file = null;
            try
            {	file = new FileStream(pathName, System.IO.FileMode.Create);
                BinaryWriter bw = new BinaryWriter(file);
                Serialize(bw);
            }
            catch( Exception e )
            {
                // Failures are logged and swallowed; the caller gets no signal that nothing was
                // written.
                Log.Error("CrcVersion.SerializeToPath() - failed: {0}, {1}",pathName,e);
            }
            finally
            {
                if(file!=null)
                    file.Close();
            }
        }
        public static iCRC DeserializeFromPath( string folder )
        {
            iCRC crc = iCRC.Null;
            // A missing folder, a missing file and a read error all return Null, indistinguishable
            // from a stored zero.
            if( Directory.Exists(folder) == false )
                return crc;

            string filename = Utilities.Paths.PathCombine(folder,iCRC.BinName);
            FileStream file = null;
            try
            {	if( File.Exists(filename) )
                {
                    file = new FileStream(filename, System.IO.FileMode.Open);
                    BinaryReader br = new BinaryReader(file);
                    crc = new iCRC();
                    crc.Deserialize(br);
                }
            }
            catch( Exception e )
            {
                // A file shorter than four bytes makes ReadUInt32 throw; the result is reset to
                // Null and the error logged.
                crc = iCRC.Null;
                Log.Error("CrcVersion.DeserializeFromPath() - failed: {0}, {1}",filename,e);
            }
            finally
            {
                if(file!=null)
                    file.Close();
            }
            return crc;
        }
        public string ToDisplayText()
        {
            if (this.IsNull)
                return "<NULL>";

            // Decimal, unlike the hex used by ToString and the text file.
            return this.Value.ToString();
        }
        public iCRC SerializeToText( string folder )
        {
            Utilities.Paths.EnsureDirectoryExists(folder);
            string pathName = Utilities.Paths.PathCombine(folder,TxtName);
            StreamWriter sFile = null;
            try
            {	sFile = new StreamWriter(pathName);
                // The text file holds the same eight hex digits as ToString, without the wrapper.
                string line = Value.ToString("X8");
                sFile.WriteLine(line);
            }
            catch( Exception e )
            {
                Log.Error("CrcVersion.SerializeToText() - failed: {0}, {1}",pathName,e);
            }
            finally
            {
                if(sFile!=null)
                    sFile.Close();
            }
            // Returns this unchanged so the call can be chained.
            return this;
        }

        //----------------------------------------------------------------
        public void Merge(iCRC crc)
        {
            // Null dominates: merging Null in clears this value, and merging anything into Null
            // leaves it Null.
            if (crc.IsNull)
            {
                Value = 0;
                return;
            }

            if (this.IsNull)
                return;

            uint add = crc.Value >> 19;
            // Rotates left by 13 bits, the top 13 bits wrapping to the bottom; e.g. 0x00080000
            // becomes 0x00000001. A merge whose XOR cancels to zero is not bumped and leaves Null.
            uint shift = (crc.Value << 13) | add;

            Value ^= shift;
        }

        //----------------------------------------------------------------
        private const int BufferSize = 8192;
        /// <summary>
        /// Shared by string and file hashing; _GetBytesCRC reads it directly, so it must only run
        /// inside lock(s_bytes).
        /// </summary>
        private static byte[] s_bytes = new byte[BufferSize];
        private static uint[] s_Table = new uint[256];

        static iCRC()
        {
            _CreateTable();
        }
        //----------------------------------------------------------------
        // Public interface for string CRC
        public static iCRC GetStringCRC( string strValue )
        {
            // Strings of BufferSize characters or more, strings whose UTF-8 bytes overflow the
            // buffer, and empty strings, hash to Null.
            if (string.IsNullOrEmpty(strValue) || strValue.Length >= BufferSize)
                return Null;
            if (System.Text.Encoding.UTF8.GetByteCount(strValue) > BufferSize)
                return Null;

            // Only the first character-count bytes are hashed: stored name hashes (manifests) are
            // made this way.
            int bytesToRead = strValue.Length;

            // start from a value reduced by the character count
            //  this makes the crc for strings take into account character count
            uint value = uint.MaxValue - (uint)bytesToRead;

            lock (s_bytes)
            {
                System.Text.Encoding.UTF8.GetBytes(strValue, 0, bytesToRead, s_bytes, 0);
                // All characters are encoded but only Length bytes are hashed: "héllo" is 5
                // characters and 6 bytes, so the final 'o' is left out.
                _GetBytesCRC(bytesToRead, ref value);
            }

            // A zero result is bumped to one. Seed example: "abc" starts from uint.MaxValue - 3 =
            // 0xFFFFFFFC.
            if (value == 0)     // 0 is a null key so we'll just add one when it happens
                value = 1;
            return new iCRC(value);
        }
        // Public interface for file CRC
        public static iCRC GetFileCRC(  string filename )
        {
            if (string.IsNullOrEmpty(filename))
                return Null;

            // this check is a because usually someone is calling this and not doing a
            //  test before they want a file crc and were getting a crash...
            if (Utilities.Paths.FileExists(filename) == false)
                return Null;

            TimeOfLastFileCRC = Time.ApplicationTime;

            int bytesToRead = BufferSize;
            FileInfo finfo = new FileInfo(filename);
            // The seed subtracts the length cast to uint, e.g. a 10-byte file starts from
            // 0xFFFFFFF5. Lengths over 4 GiB are cut to their low 32 bits by the cast.
            long fileLengthLeft = finfo.Length;

            // start from a value reduced by the file length
            //  this makes the crc for files take into account their length
            uint value = uint.MaxValue - (uint)fileLengthLeft;

            // FileShare.Read lets other readers keep the file open while it is hashed.
            using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, iCRC.BufferSize))
            {
                lock( s_bytes )
                {
                    // Reads in chunks of at most BufferSize: a 20000-byte file goes 8192, 8192,
                    // 3616. Chunks are folded in file order, each one last byte first.
                    while( fileLengthLeft > 0 )
                    {
                        int bytesActuallyRead = bytesToRead;
                        if (fileLengthLeft < bytesActuallyRead)
                            bytesActuallyRead = (int)fileLengthLeft;

                        // Read in from the buffer
                        file.Read(s_bytes, 0, bytesActuallyRead);
                        _GetBytesCRC( bytesActuallyRead, ref value );

                        fileLengthLeft -= bytesActuallyRead;
                    }
                }
            }

            if (value == 0)     // 0 is a null key so we'll just add one when it happens
                value = 1;

            return new iCRC(value);
        }
        //----------------------------------------------------------------
        // Creates a table of values based off an inital shift and it's number space
        private static void _CreateTable()
        {
            for (uint i = 0; i < 256; i++)
            {
                // Each entry adds the constant to i repeated in all four bytes, e.g. i = 1 adds
                // 0x01010101.
                uint entry = 0x_24_92_49_24 + ((i << 24) | (i << 16) | (i << 8) | i);
                s_Table[i] = entry;
            }
        }
        private static void _GetBytesCRC( int bytesToRead, ref uint crc )
        {
            // Each step sets crc to crc ^ (crc >> 1) ^ table[byte], walking from the last byte
            // down to index 0.
            for (int i = bytesToRead - 1; i >= 0; i--)
                crc = crc ^ (s_Table[s_bytes[i]] ^ (crc >> 1));
        }
    }
}
