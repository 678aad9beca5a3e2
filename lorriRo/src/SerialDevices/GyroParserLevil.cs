/*
 * Parses comma-separated text tagged "RPYL". The field starting five characters after the tag is
 * roll and the next field is pitch, both in tenths of a degree; roll is negated. ParseBytes
 * decodes the bytes as ASCII and reuses Parse.
 */
using System;
using System.Text;

namespace lorriRo.SerialDevices
{
    public class GyroParserLevil : IGyroParser
    {
        public string Name
        {
            get { return "Levil"; }
        }

        public bool Parse(string line, out int pitch, out int roll)
        {
            var bang = line.IndexOf("RPYL");
            if (bang >= 0)
            {

                bang = bang + 5; //to skip over the id and commas
                var firstComma = line.IndexOf(",", bang + 1);
                if (firstComma > bang)
                {
                    var tail = line.IndexOf(",", firstComma + 1);
                    if (tail > firstComma)
                    {
                        var rollString = line.Substring(bang, firstComma - (bang));
                        var pitchString = line.Substring(firstComma + 1, tail - (firstComma + 1));

                        // Fields "-125" and "43" give roll 12 and pitch 4, because the cast
                        // truncates toward zero.
                        roll = -(int)(Utilities.ParseDouble(rollString) / 10);
                        pitch = (int)(Utilities.ParseDouble(pitchString) / 10);

                        return true;

                    }
                }

            }

            pitch = 0;
            roll = 0;
            return false;

        }


        public bool ParseBytes(byte[] data, out int pitch, out int roll)
        {
            return Parse(ASCIIEncoding.ASCII.GetString(data, 0, data.Length), out pitch, out roll);

        }
    }
}
