/*
 * Replays a recorded receiver byte stream from a file, pacing reads by the recorded offsets scaled
 * by PlaybackSpeed. The file holds a header of UTC start ticks and a device type, followed by
 * records that each begin with an Int32 millisecond offset. An offset of -1 introduces a text
 * comment, int.MaxValue ends the file, and any other value is followed by a byte count and that
 * many bytes. Start opens the file and reads the header; ReadBytes is then polled, and Stop closes
 * the reader and either schedules the end-of-stream callback or restarts the device connection.
 * DumpToText instead walks the whole file once, writing a hex and decoded-message listing.
 */
using System;
using System.IO;
using System.Linq;
using static lorriRo.Utilities;
using lorriRo.Adsb;
using static lorriRo.Application.Settings;

namespace lorriRo.Adsb
{
    public class AdsbStreamPlayback  
    {
        /// <summary>
        /// Set by Start, and cleared by Stop only if it still points at this instance.
        /// </summary>
        public static AdsbStreamPlayback Instance { get; private set; }
        public FileStream Stream;
        public BinaryReader Reader;
        public DateTime StartTime;
        public bool IsRunning;
        public int ReadCount;
        public static string FilePath = Log.LogFolderPath + "Adsb.play.bin";
        /// <summary>
        /// Once the recorded offset passes this many milliseconds, playback drops back to speed 1;
        /// the default of int.MaxValue keeps the chosen speed for the whole file.
        /// </summary>
        public int TicksToMaintainPlaybackSpeed = int.MaxValue;
        public int HeartBeatsToSlowDown = int.MaxValue;

        public float PlaybackSpeed = 1;             // Real-time recorded Flight, wait one second between reads
        public Wifi.Brand WifiDevice ;
        /// <summary>
        /// Environment.TickCount value before which the next record may not be read; starting at
        /// int.MinValue lets the first record be read immediately.
        /// </summary>
        private int _nextAllowedReadTicks = int.MinValue;
        byte[] s_EmptyData = new byte[0];


        /// <summary>
        /// Recorded offset of the next record, read ahead of its data; -1 means a comment record
        /// comes next.
        /// </summary>
        private int _filePosTicks;
        private int _lastFilePosTicks;
        /// <summary>
        /// ReadBytes returns only empty data until application time reaches this point, two seconds
        /// after Start.
        /// </summary>
        private Time _earliestTimeRead;

        public Action _executeOnEOS;


        /// <summary>
        /// Caps speed at 360. If a reader already exists, only the speed, slow-down value and
        /// callback are updated, and the file is not reopened. Stop closes Reader without clearing
        /// it, so Start will not reopen a stopped instance.
        /// </summary>
        public void Start(float speed, int hbSlowDown, Action execOnEOS)
        {
            Instance = this;
            _executeOnEOS = execOnEOS;

            if (speed > 360)
            {
                speed = 360;
            }
            PlaybackSpeed = speed;
            HeartBeatsToSlowDown = hbSlowDown;

            if (Reader != null)
            {
                return;
            }

            Stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            Reader = new BinaryReader(Stream);

            var ticks = Reader.ReadInt64();
            StartTime = new DateTime(ticks);

            WifiDevice = (Wifi.Brand)Reader.ReadInt32();
            var deviceAsStr = WifiDevice.ToString();
            // Enum.ToString gives the number when no member has that value, so a leading digit or
            // minus sign means an unknown device. For example, the 99 the recorder writes when no
            // device is active falls back to Stratux, unless Brand defines 99.
            if ( deviceAsStr[0] =='-' || char.IsDigit(deviceAsStr[0]))
            {
                Log.Error("ADSB Playback - invalid Device: {0}", WifiDevice);
                WifiDevice = Wifi.Brand.Stratux;
            }

            _filePosTicks = Reader.ReadInt32();

            _earliestTimeRead = Time.ApplicationTime + Time.FromSeconds(2);

            IsRunning = true;
        }

        /// <summary>
        /// Opens the playback file, writes the listing, then stops. With no end-of-stream callback,
        /// Stop restarts the live device connection afterwards.
        /// </summary>
        public static void DumpToText()
        {
            var x = new AdsbStreamPlayback();
            x.Start(1, int.MaxValue, null);
            x._DumpToTextFile(Log.LogFolderPath + "AdsbDump.txt");
            x.Stop("DumpComplete");
        }

        /// <summary>
        /// Reads records until the int.MaxValue marker or any exception, such as reaching the end
        /// of the file; the exception path also prints the bad-CRC summary. Each data record is
        /// written as hex and fed through a parser, so the frames it completes are listed as well.
        /// </summary>
        private void _DumpToTextFile(string path)
        {
            var writer = new StreamWriter(path, false);
            writer.WriteLine("UTC: " + StartTime.ToLongDateString());

            int prevTicks = 0;
            int cnt = 0;

            var parser = new AdsbMessageParser();

            while (true)
            {
                try
                {
                    if (_filePosTicks == -1)
                    {
                        var text = Reader.ReadString();
                        writer.WriteLine("---// " + text);
                        writer.WriteLine();
                    }
                    else
                    {
                        var numBytes = Reader.ReadInt32();
                        var data = Reader.ReadBytes(numBytes);

                        var diff = (_filePosTicks - prevTicks);
                        prevTicks = _filePosTicks;

                        // Marks the gap between records: no mark under 400 ms, '**:' up to 999 ms
                        // and '**!!!**:' from 1000 ms. A 1500 ms gap prints [150], and an offset
                        // of 12340 prints 12.34(sec).
                        var more = diff < 400 ? "" : diff >= 1000 ? "**!!!**:" : "**:";
                        writer.Write($"{more}{++cnt}[{(Math.Round(diff * 0.1))}] {Math.Round(_filePosTicks * 0.001, 2)}(sec)[#{numBytes}]:");

                        foreach (var b in data)
                            writer.Write(" " + b.ToString("X2"));

                        writer.WriteLine();

                        parser.Consume(data, data.Length);
                        var raws = parser.Parse();
                        foreach (var raw in raws)
                        {
                            var type = (MessageType)raw[0];
                            writer.WriteLine("MessageType: " + type.ToString());

                            if (type == MessageType.UplinkData)
                            {
                                var uplink = lorriRo.Adsb.Messages.UplinkReport.Deserialize(raw, out var timeReceived);
                                var frames = uplink.DataFrames;
                                foreach (var frame in frames)
                                {
                                    var ftype = InfoFrame.GetFrameType(frame);
                                    var frameType = InfoFrame.GetProductId(frame);
                                    writer.WriteLine(" PRODUCTID=" + frameType.ToString());

                                    if (frameType == ProductId.Dlac)
                                    {
                                        var text = Dlac.Decode(frame, 6, frame.Length - 6);
                                        writer.WriteLine(" TEXT=" + text);
                                    }

                                }
                            }

                            if (type == MessageType.SkyGuardTWX)
                            {
                                writer.Write("Skyguard Msg:");
                                foreach (byte b in raw)
                                    writer.Write(" " + b.ToString("X2"));
                                writer.WriteLine();

                                lorriRo.SerialDevices.SkyGuardTWXController.SkyGuardTwxDataReceived(raw);
                            }
                        }

                    }

                    _filePosTicks = Reader.ReadInt32();
                    if (_filePosTicks == int.MaxValue)
                        break;
                }
                catch (Exception ex)
                {
                    Log.Info("BadCRC Report: {0}", AdsbMessageParser._badCrcCounts.Count);
                    foreach(var bc in AdsbMessageParser._badCrcCounts)
                    {
                        AdsbDevice.s_MessageCounts.TryGetValue(bc.Key, out var goodCount);

                        var totalCount = bc.Value + goodCount;
                        // Entries exist only after an increment, so totalCount is at least 1.
                        // Integer division truncates: 3 bad and 97 good give 300 / 100 = 3%.
                        var percentage = (100 * bc.Value / totalCount);
                        Log.Info("   " + bc.Key + " = " + bc.Value +" of " + goodCount + " ("+ percentage+"%)");
                    }
                    break;
                }
            }

            writer.Close();
        }


        /// <summary>
        /// Returns true while playback should keep being polled, leaving data empty when it is too
        /// early for the next record, and false once playback has stopped. Comment records are
        /// skipped, one data record is read, and the next offset is read ahead to schedule the
        /// following read.
        /// </summary>
        public bool ReadBytes(out byte[] data)
        {
            data = s_EmptyData;

            if (_earliestTimeRead.Milliseconds == 0 || Time.ApplicationTime < _earliestTimeRead)
                return true;

            if (!IsRunning)
                return false;

            while (_filePosTicks == -1)
            {
                var text = Reader.ReadString();
                _filePosTicks = Reader.ReadInt32();
            }

            if (Environment.TickCount < _nextAllowedReadTicks)
                return true;

            try
            {
                ReadCount++;
                var numBytes = Reader.ReadInt32();
                // A count above 120000 or below 1 is treated as a damaged file, and playback stops
                // without the restart callback.
                if (numBytes > 120000 | numBytes < 1)
                {
                    Stop("CorruptedFile");
                    return false;
                }

                data = Reader.ReadBytes(numBytes);
                // Within 40 bytes of the end, the stream counts as finished; playback stops with
                // restart allowed and the call returns false.
                if (Reader.BaseStream.Position > Reader.BaseStream.Length - 40)
                {
                    Stop("Reached End", true);
                    return false;
                }

                _lastFilePosTicks = _filePosTicks;

                // Peek at the Next Time delay
                _filePosTicks = Reader.ReadInt32();
                // The int.MaxValue marker written by the recorder's Close stops playback, but this
                // call still returns true with the record just read.
                if (_filePosTicks == int.MaxValue)
                {
                    Log.Info("AdsbStreamPlayback() - Last line reached: {0}, {1}", FilePath, Reader.BaseStream.Position);
                    Stop("Last-Line", true);
                }

                // Waits the recorded gap divided by the speed: offsets of 1000 and 1500 at speed 2
                // allow the next read 250 ms from now.
                _nextAllowedReadTicks = Environment.TickCount + (int)((_filePosTicks - _lastFilePosTicks) / PlaybackSpeed);


                if (_filePosTicks > TicksToMaintainPlaybackSpeed)
                {
                    PlaybackSpeed = 1;
                }
                return true;
            }
            catch (EndOfStreamException)
            {
                Stop("End-Of-Stream", true);
            }
            catch (Exception ex)
            {
                Log.Error("AdsbStreamPlayback.Failure() - Closing: {0}, {1}", FilePath, ex);
                Stop("Exception");
            }
            return false;
        }

        /// <summary>
        /// Needs Reader to have been opened by Start, and closing the reader also closes the file.
        /// With allowRestart and a callback, the callback runs two seconds later; otherwise the
        /// live device connection is restarted.
        /// </summary>
        public void Stop(string reason, bool allowRestart = false)
        {
            if (Instance == this)
                Instance = null;

            if (Reader.BaseStream != null)
                Log.Info("AdsbStreamPlayback.Close(): {0}, {1}, {2}", reason, FilePath, Reader.BaseStream.Position);

            IsRunning = false;
            Reader.Close();

            if (allowRestart && _executeOnEOS != null)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), _executeOnEOS);
            }
            else
            {
                lorriRo.SerialDevices.AdsbController.Instance._adsbDevice.RestartConnection("Resetting after playback");
            }

        }

    }
}
