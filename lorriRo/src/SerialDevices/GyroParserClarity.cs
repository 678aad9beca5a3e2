/*
 * Reads attitude from binary packets of at least 32 bytes: big-endian 32-bit floats at offsets 4
 * and 8 become roll (negated) and pitch, truncated to integers. Shorter packets fail, and text
 * input is not supported.
 */
using System;

namespace lorriRo.SerialDevices
{
    public class GyroParserClarity : IGyroParser
    {
        public string Name
        {
            get { return "Clarity"; }
        }

        public bool Parse(string line, out int pitch, out int roll)
        {
            pitch = 0;
            roll = 0;
            return false;
        }

        /// <summary>
        /// One static scratch buffer, reused by every call and every instance.
        /// </summary>
        private static byte[] byteHolder = new byte[4];

        public bool ParseBytes(byte[] data, out int pitch, out int roll)
        {

            if (data.Length >= 32) {

                var adjustedRollSpeed = GetFloatOutOfByte(data, 4);
                var adjustedPitchSpeed = GetFloatOutOfByte(data, 8);

                roll = -(int)adjustedRollSpeed;
                pitch = (int)adjustedPitchSpeed;

                return true;
            }

            pitch = 0;
            roll = 0;
            return false;

        }

        /// <summary>
        /// Reverses the four bytes so that BitConverter, which reads in machine order, sees the
        /// big-endian value correctly on a little-endian machine.
        /// </summary>
        private static float GetFloatOutOfByte(byte[] buffer, int Start)
        {
            byteHolder[0] = buffer[Start + 3];
            byteHolder[1] = buffer[Start + 2];
            byteHolder[2] = buffer[Start + 1];
            byteHolder[3] = buffer[Start];
            return BitConverter.ToSingle(byteHolder, 0);
        }

    }
}
