/*
 * Finds and reads the compressed mask file stored for a chart tile in a per-chart folder under
 * TileMaskFolder. LoadCompressedBitMask builds the path from the chart's file name, creating the
 * folder if needed. _LoadCompressedBitMask then reads the length-prefixed data into a buffer that
 * is shared through BinFileIndex._CompressedMaskData, so each call overwrites what the previous
 * call returned.
 */
using System;
using System.IO;
using Utilities = lorriRo.Utilities;

namespace lorriRo.MapLayers
{
    public partial class TileLayer2
    {
        public static class ImageProcessing
        {
            public static string TileMaskFolder = Constants.SDCard + "tilemasks/";

            public static byte[] LoadCompressedBitMask(CondoFile.BinFileIndex cf, string filename, TileData td, out int dataLength)
            {
                return _LoadCompressedBitMask(_GetMaskFilepath(cf, filename), td, out dataLength);
            }

            private static string _GetMaskFilepath(CondoFile.BinFileIndex cf, string filename)
            {
                var dirGather = TileMaskFolder + cf.CondoFilename.Filename + "/";
                Utilities.Paths.EnsureDirectoryExists(dirGather);
                return dirGather + filename + "_M.bin";
            }

            /// <summary>
            /// Reads the compressed 1-bit bitmask of a tile into the shared mask buffer.
            /// </summary>
            public static byte[] _LoadCompressedBitMask(string filepath, TileData td, out int dataLength)
            {
                if (!System.IO.File.Exists(filepath))
                {
                    // A missing mask file is not an error: the caller gets null and a length of 0.
                    dataLength = 0;
                    return null;
                }

                var stream = new System.IO.FileStream(filepath, System.IO.FileMode.Open);
                var br = new System.IO.BinaryReader(stream);
                dataLength = br.ReadInt32();

                // The shared buffer is replaced only when it is too small, and then with at least
                // 20000 bytes, so callers must use dataLength and not the array length, and must
                // finish with the data before the next load.
                if (CondoFile.BinFileIndex._CompressedMaskData == null || CondoFile.BinFileIndex._CompressedMaskData.Length < dataLength)
                    CondoFile.BinFileIndex._CompressedMaskData = new byte[Math.Max(20000, dataLength)];

                br.Read(CondoFile.BinFileIndex._CompressedMaskData, 0, dataLength);
                stream.Close();

                return CondoFile.BinFileIndex._CompressedMaskData;
            }
        }
    }
}
