using System;

namespace lorriRo.SerialDevices
{
    public class GyroParserXGPS190 : IGyroParser
    {
        public string Name
        {
            get { return "XGPS190"; }
        }

        public bool Parse(string line, out int pitch, out int roll)
        {
            pitch = 0;
            roll = 0;
            return false;
        }

        private byte[] _bytes = new byte[2];

        public bool ParseBytes(byte[] data, out int pitch, out int roll)
        {
            /*
            In the AHRS message, you are looking at bytes 3, 4, 5, 6.
             
            The AHRS message is a 6 byte message with Sequence = 0x23 and Sentence ID = 0x65.
            All pitch and roll values in the payload are in Two's complement, where a positive
            value indicates pitch up and right wing down. Here is an example of a pitch and roll
            aircraft state: 0x00 0xC7 0xFF 0x4D 0xFF 0x3F or Roll Angle = 19.9 deg (right wing down)
            and Roll Rate = 7.7 deg/sec (right wing down) and Pitch Angle = -17.7 deg (nose up)
            and Pitch Rate = -19.3 deg/sec (nose up)*/

            if (data.Length >= 10)
            {
                // Swaps big-endian bytes 3–4 (roll) and 5–6 (pitch), each in tenths of a degree.
                // Roll is negated and both values are rounded to whole degrees.
                _bytes[0] = data[4];
                _bytes[1] = data[3];
                roll = ((int)Math.Round(BitConverter.ToInt16(_bytes, 0) * -.1));

                _bytes[0] = data[6];
                _bytes[1] = data[5];
                pitch = ((int)Math.Round(BitConverter.ToInt16(_bytes, 0) * .1));
                
                return true;
            }

            pitch = 0;
            roll = 0;
            return false;

        }



    }
}
