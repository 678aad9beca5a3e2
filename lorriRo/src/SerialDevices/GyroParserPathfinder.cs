/*
 * Decodes binary packets of at least 10 bytes. Signed 16-bit values at offsets 4 and 6 are divided
 * by fixed scale factors to give pitch and negated roll in whole degrees. Shorter input fails, and
 * text is not supported.
 */
using System;

namespace lorriRo.SerialDevices
{
    public class GyroParserPathfinder : IGyroParser
    {
        public string Name { get { return "Pathfinder"; } }

        public bool Parse(string line, out int pitch, out int roll)
        {
            pitch = 0;
            roll = 0;
            return false;
        }

        private static byte[] byteHolder = new byte[2];

        public bool ParseBytes(byte[] data, out int pitch, out int roll)
        {

            if (data.Length >= 10)
            {
                pitch = (int)(GetIntOutOfByte(data, 4) / 364.0777777777778); //00 is pitch on Pathfinder
                roll = -(int)(GetIntOutOfByte(data, 6)/182.0388888888889); //02 is roll on Pathfinder
                return true;
            }

            pitch = 0;
            roll = 0;
            return false;

        }

        /// <summary>
        /// BitConverter reads the two bytes in the machine's byte order.
        /// </summary>
        private static short GetIntOutOfByte(byte[] buffer, int Start)
        {
            return BitConverter.ToInt16(buffer, Start);
        }
    }
}
