/*
 * Parses text lines tagged "!ANG" into roll and pitch. Roll is the field that starts five
 * characters after the tag and pitch is the next comma-separated field. Roll is negated and both
 * values are truncated to whole degrees. Byte input is not supported and always returns false.
 */
using System;

namespace lorriRo.SerialDevices
{
    /// <summary>
    /// Parse serial data reported by lorriRo's modified version of the Magic4 AHRS application
    /// </summary>
    public class GyroParserAP : IGyroParser
    {
        public string Name { get { return "AP"; } }

        /// <summary>
        /// "!ANG:12.7,-3.4,0" gives roll -12 and pitch -3; a line without a comma after the pitch
        /// field fails.
        /// </summary>
        public bool Parse(string line, out int pitch, out int roll)
        {
            var bang = line.IndexOf("!ANG");
            if (bang >= 0)
            {
                var firstComma = line.IndexOf(",", Math.Min(bang + 5, line.Length));
                if (firstComma > bang)
                {
                    var tail = line.IndexOf(",", firstComma + 1);
                    if (tail > firstComma)
                    {
                        var rollString = line.Substring(bang + 5, firstComma - (bang + 5));
                        var pitchString = line.Substring(firstComma + 1, tail - (firstComma + 1));

                        roll = (int)-Utilities.ParseDouble(rollString);
                        pitch = (int)Utilities.ParseDouble(pitchString);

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
            pitch = 0;
            roll = 0;
            return false;
        }
    }
}
