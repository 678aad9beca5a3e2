using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Data
{
    /// <summary>
    /// Writes data files in the layout <see cref="DataFile{H,D}.Enable"/> reads: format version (int),
    /// data version (long, only when one is given), header count (int), position of the header block
    /// (int); then the items, each at the position its header records; then the header block; then
    /// the custom data.
    /// </summary>
    public static class DataFileHelpers<H, D> where H : IHasBoundingRegion, IHasByteSize, IDataFileHeader<H, D> where D : IDataFileItem<H, D>
    {
        /// <summary>
        /// The path of file number index of a set: basePath + "_" + index + ".DB", followed by the
        /// temporary suffix a replacement is first written under.
        /// </summary>
        public static string GetDBFlatFilePath(string basePath, int index, string tmpSuffix)
        {
            return basePath + "_" + index + ".DB" + tmpSuffix;
        }

        /// <summary>
        /// Writes the items to filepath. A negative dataVersion writes no data-version field. The
        /// reset method runs once the new file is complete. Returns false when the file cannot be written.
        /// </summary>
        public static bool CreateDFFileFromData(long dataVersion, string filepath, ISerializer<H> serializer, int formatVersion,
            IDataSerializer customData, List<D> items, bool areHeaderSearchResultsAlwaysAccurate, Action resetMethod)
        {
            try
            {
                var directory = Path.GetDirectoryName(filepath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                using (var fs = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                using (var writer = new BinaryWriter(fs))
                {
                    writer.Write(formatVersion);
                    if (dataVersion >= 0)
                        writer.Write(dataVersion);
                    writer.Write(items.Count);
                    var headerBlockPosField = fs.Position;
                    writer.Write(0);

                    var headers = new List<H>(items.Count);
                    foreach (var item in items)
                    {
                        var hdr = item.CreateHeader();
                        hdr.FilePosition = (int)fs.Position;
                        item.Serialize(writer);
                        headers.Add(hdr);
                    }

                    var headerBlockPos = (int)fs.Position;
                    foreach (var hdr in headers)
                        serializer.Serialize(hdr, writer);

                    if (customData != null)
                        customData.Serialize(writer);

                    writer.Flush();
                    fs.Seek(headerBlockPosField, SeekOrigin.Begin);
                    writer.Write(headerBlockPos);
                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                Log.Error("DataFileHelpers.CreateDFFileFromData() - failed: {0}, {1}", filepath, ex);
                return false;
            }

            if (resetMethod != null)
                resetMethod();
            return true;
        }
    }
}
