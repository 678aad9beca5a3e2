/*
 * Reassembles byte-stuffed frames from a raw receiver byte stream and keeps only those whose
 * trailing CRC checks out. Consume appends incoming bytes to an input buffer. Parse then drains
 * every buffered byte through a small state machine that collects unescaped frame bytes in a
 * second buffer, and it returns each completed, CRC-checked frame as a byte array whose first byte
 * is the message type. Parser state carries over between calls, so a frame split across two reads
 * is still assembled. Good and bad CRC counts go to AdsbDevice.S, and bad-CRC tallies per type are
 * kept in a static table that all instances share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lorriRo.Adsb.Messages;
using static lorriRo.Utilities;

namespace lorriRo.Adsb
{


    public class AdsbMessageParser
    {
        /// <summary>
        /// Unescaped bytes of the frame being assembled. Its Position, not its Length, marks where
        /// the frame ends, and rewinding it to 0 is what starts the next frame.
        /// </summary>
        private MemoryStream _dataBuffer;
        /// <summary>
        /// Bytes handed to Consume that Parse has not yet read; _inputSize counts them from the
        /// stream's current position.
        /// </summary>
        private MemoryStream _inputBuffer;
        private ParseState _parseState;
        private int _inputSize;
        /// <summary>
        /// Set when a 0x7D arrives while hunting for a frame start, so that the following byte is
        /// discarded without being examined.
        /// </summary>
        private bool _skipNextByte;

        /// <summary>
        /// GoodCRC value when the last bad-CRC frame was logged during playback, so the log can
        /// show how many good frames came in between.
        /// </summary>
        private int _msgCountOfLastGoodCRC;

        /// <summary>
        /// ParseStart hunts for the 0x7E flag, ParseStartFound has seen it, ParseData collects
        /// payload, and ParseEsc means the previous byte was the 0x7D escape.
        /// </summary>
        private enum ParseState : int
        {
            ParseEsc,
            ParseData,
            ParseStart,
            ParseStartFound
        }

        public AdsbMessageParser()
            : this(155000)
        {
        }

        /// <summary>
        /// Serves as the initial capacity of both streams and as the size above which Parse
        /// replaces the input buffer; the constructor overwrites this default.
        /// </summary>
        private int InitialBufferCapacity = 155000;

        public AdsbMessageParser(int bufferSize)
        {
            InitialBufferCapacity = bufferSize;
            _dataBuffer = new MemoryStream(InitialBufferCapacity);
            _inputBuffer = new MemoryStream(InitialBufferCapacity);
            _parseState = ParseState.ParseStart;
        }

        /// <summary>
        /// Appends the first length bytes after any unparsed input and rewinds, so Parse starts
        /// from the oldest byte. Null or empty arrays are ignored. If the write throws, the parser
        /// is reset and the bytes are lost.
        /// </summary>
        public void Consume(byte[] bytes, int length)
        {
            if (bytes != null && bytes.Length > 0)
            {
                if (_inputSize < 0)
                {
                    _inputSize = 0;
                }

                try
                {
                    _inputBuffer.Seek(_inputSize, SeekOrigin.Begin);
                    _inputBuffer.Write(bytes, 0, length);
                    _inputSize += length;
                    _inputBuffer.Seek(0, SeekOrigin.Begin);
                }
                catch (Exception ex)
                {
                    Log.WarnLimited("AdsbMessageParser.Consume() - failed: {0}, {1}, {2}", _inputSize, length, ex);
                    Reset("Consume Failed");
                }

            }
        }

        /// <summary>
        /// Returns the state machine to hunting for a start flag and swaps in fresh buffers,
        /// discarding any partly assembled frame.
        /// </summary>
        public void Reset(string reason)
        {
            Log.Warn("AdsbMessageParser() - Resetting: {0}", reason);

            _parseState = ParseState.ParseStart;
            _inputBuffer.Dispose();
            _dataBuffer.Dispose();
            _inputBuffer = new MemoryStream(InitialBufferCapacity);
            _dataBuffer = new MemoryStream(InitialBufferCapacity);
        }

        /// <summary>
        /// Static, so once any parser instance has seen a good CRC, every instance starts counting
        /// bad-CRC frames; before that, those frames are dropped silently.
        /// </summary>
        private static bool s_WasFirstMessageReceived = false;
        /// <summary>
        /// Bad-CRC frame counts keyed by message type, filled only while AdsbDevice.Playback is set
        /// and read by the playback dump report.
        /// </summary>
        public static Dictionary<MessageType, int> _badCrcCounts = new Dictionary<MessageType, int>();

        /// <summary>
        /// Drains all buffered input, so _inputSize is zero on return, and returns the frames that
        /// completed during this call, possibly none.
        /// </summary>
        public IList<byte[]> Parse()
        {
            List<byte[]> messages = new List<byte[]>();

            while (_inputSize > 0)
            {
                byte b = (byte)_inputBuffer.ReadByte();
                _inputSize--;

                if (_skipNextByte)
                {
                    _skipNextByte = false;
                }

                else if (_parseState == ParseState.ParseStart)
                {
                    if (b == 0x7E)
                    {
                        _parseState = ParseState.ParseStartFound;
                    }

                    // We want to check for a frame end byte, in the case that
                    // we get multiple frames back to back. It wouldn't be proper
                    // to check for EVERY frame end byte, since it could be a
                    // legitimate data value. But, the first one we find can safely
                    // be treated the same as a "Start" byte.
                    if (b == 0x7D && _inputSize > 0)
                    {
                        // Set only when another byte is already buffered, so the skip is used up
                        // within this same call.
                        _skipNextByte = true;
                    }
                }

                else if (_parseState == ParseState.ParseStartFound)
                {
                    // Back-to-back flags are ignored until a non-flag byte begins the payload.
                    if (b == 0x7E)
                    {
                        _parseState = ParseState.ParseStartFound;
                    }
                    else if (b == 0x7D)
                    {
                        _parseState = ParseState.ParseEsc;
                    }
                    else
                    {
                        _dataBuffer.WriteByte(b);
                        _parseState = ParseState.ParseData;
                    }
                }

                else if (_parseState == ParseState.ParseData)
                {
                    // A closing flag returns to ParseStart rather than ParseStartFound, so the
                    // next frame needs its own opening 0x7E.
                    if (b == 0x7E)
                    {
                        _parseState = ParseState.ParseStart;

                        // The last two collected bytes are the CRC, so a 6-byte frame yields 4
                        // payload bytes. Frames of 2 or fewer bytes give a length of zero or less
                        // and are dropped.
                        int length = (int)(_dataBuffer.Position - 2);
                        _dataBuffer.Seek(0, SeekOrigin.Begin);      // Seek to start so we can read everything in.

                        if(length <= 0)
                        {
                            Log.WarnLimited("AdsbMsgParse() - empty message received");
                        }
                        else
                        {
                            var dataBytes = new byte[length];
                            _dataBuffer.Read(dataBytes, 0, length);
                            var computedCrc = Crc16.Compute(dataBytes);

                            _dataBuffer.Seek(length, SeekOrigin.Begin);
                            byte crcLow = (byte)_dataBuffer.ReadByte();
                            // The CRC is stored low byte first: bytes 0x34 then 0x12 give 0x1234.
                            var crc = (ushort)((byte)_dataBuffer.ReadByte() << 8 | crcLow);
                            _dataBuffer.Seek(0, SeekOrigin.Begin);

                            if (crc == computedCrc)
                            {
                                AdsbDevice.S.GoodCRC++;
                                s_WasFirstMessageReceived = true;

                                messages.Add(dataBytes);
                            }
                            else 
                            {
                                if (s_WasFirstMessageReceived)
                                {
                                    // SkyGuardTWX frames are passed on even when their CRC does
                                    // not match.
                                    if (dataBytes.Length > 0 && dataBytes[0] == (byte)MessageType.SkyGuardTWX)
                                    {
                                        messages.Add(dataBytes);
                                    }
                                    else
                                    {
                                        AdsbDevice.S.BadCRC++;

                                        if (AdsbDevice.Playback != null && dataBytes.Length > 0)
                                        {
                                            // Number of good frames received since the previous
                                            // bad-CRC frame was logged.
                                            var changeInFailedMsgs = AdsbDevice.S.GoodCRC - _msgCountOfLastGoodCRC;
                                            _msgCountOfLastGoodCRC = AdsbDevice.S.GoodCRC;
                                            var mt = (MessageType)dataBytes[0];

                                            _badCrcCounts.TryGetValue(mt, out int badCountForType);
                                            badCountForType++;
                                            _badCrcCounts[mt] = badCountForType;

                                            AdsbDevice.s_MessageCounts.TryGetValue(mt, out int totalCount);
                                            Log.Warn("Adsb Bad CRC: Typ={0}, Cnt={1} of {2}, Len={3}, Bd:{4}(+{5}), Gd:{6}, {7} != {8}", mt, badCountForType, badCountForType + totalCount, dataBytes.Length, AdsbDevice.S.BadCRC, changeInFailedMsgs, AdsbDevice.S.GoodCRC, crc, computedCrc);
                                        }
                                        else
                                        {
                                            Log.WarnLimited("Adsb Bad CRC: {0}, Bd:{1}, Gd:{2}, {3} != {4}", dataBytes.Length, AdsbDevice.S.BadCRC, AdsbDevice.S.GoodCRC, crc, computedCrc);
                                        }
                                    }
                                }
                            }
                        }

                     }
                    else if (b == 0x7D)
                    {
                        _parseState = ParseState.ParseEsc;
                    }
                    else
                    {
                        _dataBuffer.WriteByte(b);
                    }
                }

                else if (_parseState == ParseState.ParseEsc)
                {
                    // The escaped byte is restored by flipping bit 5: 0x7D 0x5E yields 0x7E, and
                    // 0x7D 0x5D yields 0x7D.
                    _dataBuffer.WriteByte((byte)(b ^ 0x20));
                    _parseState = ParseState.ParseData;
                }
            }

            // All input has been consumed by this point, so an input stream that grew past the
            // configured capacity can be replaced without losing data.
            if(_inputBuffer.Length > InitialBufferCapacity)
            {
                Log.Error("Adsb.Parse() - Input Buffer grew too large, resetting it: {0} > {1}", _inputBuffer.Length, InitialBufferCapacity);
                _inputBuffer.Dispose();
                _inputBuffer = new MemoryStream(InitialBufferCapacity);
            }

            _inputBuffer.Seek(0, SeekOrigin.Begin);
            return messages;
        }


    }
}
