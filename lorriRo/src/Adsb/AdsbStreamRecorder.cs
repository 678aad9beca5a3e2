/*
 * Records raw receiver bytes to a timestamped binary file in the layout AdsbStreamPlayback reads
 * back. StartRecording writes a header of UTC start ticks and device type. Each RecordBytes call
 * appends one record of millisecond offset, length and data, with any queued comments written
 * first, and Close appends the int.MaxValue end marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using static lorriRo.Utilities;

namespace lorriRo.Adsb
{
    public class AdsbStreamRecorder
    {
        public FileStream Stream;
        public BinaryWriter Writer;
        public int StartTicks;
        public static string OldFilePath = Log.LogFolderPath + "AdsbRaw.bin";
        public bool IsFull;
        public int DataBytes;

        static bool s_IsFirstLogCheck = true;

        /// <summary>
        /// Matches any file in the log folder whose name starts with Adsb, and logs the count only
        /// on the first call.
        /// </summary>
        public static bool DoLogFilesExist()
        {
            var files = Directory.GetFiles(Log.LogFolderPath, "Adsb*");
            
            if( s_IsFirstLogCheck)
            {
                s_IsFirstLogCheck = false;
                Log.Info("Adsb.LogFileCheck: {0}, {1}", files.Length, Log.LogFolderPath);
            }

            return files != null && files.Length > 0;
        }

        public static IEnumerable<string> GetLogFiles()
        {
            var files = Directory.GetFiles(Log.LogFolderPath, "Adsb*");
            foreach (var file in files)
                yield return file;
        }

        public void StartRecording()
        {
            if (Paths.FileExists(OldFilePath))
                Paths.TryDeleteFile(OldFilePath);

            Log.EliminateExcessLogFiles(Log.LogFolderPath, "Adsb*", 7, 5);

            var now = Time.Now;
            // Builds the name Adsb_YYYY_MM_DD-HH.mm.bin from local time, so two recordings started
            // in the same minute share a name and the second one deletes the first.
            var filename = "Adsb_" + now.Year + "_" + now.Month.ToString("00") + "_" + now.Day.ToString("00") + "-" + now.Hour.ToString("00") + "." + now.Minute.ToString("00") + ".bin";
            var filePath = Log.LogFolderPath + filename;
            if (Paths.FileExists(filePath))
            {
                Log.Warn( "Strangely, Adsb bin filename already exists, deleting it: {0}", filePath);
                Paths.TryDeleteFile(filePath);
            }

            Stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            Writer = new BinaryWriter(Stream);

            Writer.Write(Time.UtcNow.Ticks);

            if (AdsbDevice.ActiveInstance != null)
            {
                Writer.Write((int)AdsbDevice.ActiveInstance.ConnectedAdsbType);
            }
            else
            {
                // Written as the device type when no device is active; playback maps any unnamed
                // value to its default device.
                Writer.Write(99);
            }
        }

        public void RecordBytes(byte[] data)
        {
            // Past 30,000,000 data bytes, recording stops for good and the warning is logged once.
            // The check comes before adding, so the last accepted record can push the total over
            // the limit.
            if (DataBytes > 30000000)
            {
                if (!IsFull)
                    Log.Warn("AdsbStreamRecorder() - Max Bytes Recorded!: {0}", DataBytes);
                IsFull = true;
                return;
            }

            // Each pending comment is written as -1 followed by the length-prefixed string, which
            // playback skips or prints.
            if (_comments.Count > 0)
            {
                var comments = _comments.ToArray();
                _comments.Clear();
                foreach (var c in comments)
                {
                    Writer.Write(-1);
                    Writer.Write(c);
                    Writer.Flush();
                }
            }

            var ticks = Environment.TickCount;
            // The first record fixes the zero point, so its offset is 0 and later offsets are
            // milliseconds since it.
            if (StartTicks == 0)
                StartTicks = ticks;

            DataBytes += data.Length;

            var diffTicks = ticks - StartTicks;
            Writer.Write(diffTicks);
            Writer.Write(data.Length);
            Writer.Write(data);
            Writer.Flush();
        }

        List<string> _comments = new List<string>();
        /// <summary>
        /// Keeps at most 20 pending comments, drops any beyond that, and discards all of them once
        /// the recorder is full.
        /// </summary>
        public void AddComment(string comment)
        {
            if (IsFull)
            {
                _comments.Clear();
                return;
            }

            if (_comments.Count < 20)
                _comments.Add(comment);
        }

        public void Close()
        {
            // Int32.MaxValue is the end marker that playback stops on.
            Writer.Write(Int32.MaxValue);
            Writer.Close();
        }
    }
}
