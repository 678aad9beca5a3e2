/*
 * Converts an ownship geometric-altitude message to and from a 6-byte layout. Altitude is a signed
 * big-endian 16-bit count of 5 ft steps in bytes 2–3. The top bit of byte 4 is the
 * vertical-warning flag, and the remaining 15 bits of bytes 4–5 hold the vertical figure of merit,
 * where 0x7FFF means it is not available.
 */
namespace lorriRo.Adsb.Messages
{
    public class OwnshipGeometricAltitude : IMessage
    {
        public int AltitudeFeet { get; set; }
        public bool IsVerticalWarning { get; set; }
        public ushort VerticalFigureOfMeritMeters { get; set; }
        public bool IsVfomAvailable { get; set; }

        public MessageType MessageType
        {
            get
            {
                return MessageType.OwnshipGeometricAltitude;
            }
        }

        public byte[] Serialize()
        {
            // Bytes 0 and 1 are left zero.
            byte[] data = new byte[6];
            // Division truncates toward zero, and the unchecked cast keeps the two's-complement
            // bits. For example, -100 ft becomes -20 and is stored as 0xFFEC, which Deserialize
            // reads back through its short cast as -100; 1234 ft is stored as 246 and reads back
            // as 1230.
            ushort altitude = unchecked((ushort)(AltitudeFeet / 5));
            data[2] = (byte) (altitude >> 8);
            data[3] = (byte) altitude;
            if (IsVerticalWarning)
            {
                data[4] = 0x80;
            }
            ushort fom = VerticalFigureOfMeritMeters;
            if (!IsVfomAvailable)
            {
                fom = 0x7FFF;
            }
            data[4] |= (byte) (fom >> 8);
            data[5] = (byte) (fom);
            // Reloads both figure-of-merit properties from the encoded bytes, so after Serialize
            // they reflect only the 15 bits that were written.
            VerticalFigureOfMeritMeters = (ushort)(((data[4] & 0x7F) << 8) | data[5]);
            IsVfomAvailable = (VerticalFigureOfMeritMeters != 0x7FFF);
            return data;
        }

        public static OwnshipGeometricAltitude Deserialize(byte[] bytes)
        {
            OwnshipGeometricAltitude m = new OwnshipGeometricAltitude();

            m.AltitudeFeet = (short) (bytes[2] << 8 | bytes[3]) * 5;
            m.IsVerticalWarning = ((bytes[4] & 0x80) != 0);
            m.VerticalFigureOfMeritMeters = (ushort) ((bytes[4] & 0x7F) << 8 | bytes[5]);
            m.IsVfomAvailable = m.VerticalFigureOfMeritMeters != 0x7FFF;

            return m;
        }
    }
}
