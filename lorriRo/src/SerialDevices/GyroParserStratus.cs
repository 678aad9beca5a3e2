/*
 * Decodes packets of exactly 12 bytes. Big-endian signed 16-bit values at bytes 2–3 and 4–5 are
 * tenths of a degree, giving roll (negated) and pitch rounded to whole degrees. Any other length
 * fails.
 */
using System;

namespace lorriRo.SerialDevices
{
    public class GyroParserStratus : IGyroParser
    {
        public string Name
        {
            get { return "Stratus"; }
        }

        public bool Parse(string line, out int pitch, out int roll)
        {
            pitch = 0;
            roll = 0;
            return false;
        }

        /// <summary>
        /// Scratch buffer for each instance, reused across calls.
        /// </summary>
        private byte[] _bytes = new byte[2];

        public bool ParseBytes(byte[] data, out int pitch, out int roll)
        {
            if (data.Length == 12)
            {
                // The bytes are swapped so BitConverter reads them as big-endian on a
                // little-endian machine: 0x01 0x2C is 300, which gives a roll of -30.
                _bytes[0] = data[3];
                _bytes[1] = data[2];
                roll = ((int)Math.Round(BitConverter.ToInt16(_bytes, 0) * -.1));
                _bytes[0] = data[5];
                _bytes[1] = data[4];
                pitch = ((int)Math.Round(BitConverter.ToInt16(_bytes, 0) * .1));
                
                return true;
            }

            pitch = 0;
            roll = 0;
            return false;

        }

        private void ParseStratusAHRS(byte[] data)
        {
        }
    }
}
