/*
 * Encodes a height-above-terrain reading as three bytes, a message-type byte then the height as a
 * big-endian 16-bit value, and decodes the same layout; 32768 (0x8000) marks a height that is not
 * valid.
 */
namespace lorriRo.Adsb.Messages
{
    public class HeightAboveTerrain : IMessage
    {
        public short FeetAboveTerrain { get; set; }
        public bool IsHeightValid { get; set; }

        public MessageType MessageType => MessageType.HeightAboveTerrain;

        public byte[] Serialize()
        {
            byte[] bytes = new byte[3];

            // A negative height travels in two's complement, e.g. -100 becomes 0xFF9C, and the
            // cast back to short in Deserialize restores it.
            var height = (IsHeightValid) ? (ushort)FeetAboveTerrain : (ushort)32768;

            bytes[0] = (byte) MessageType;
            bytes[1] = (byte) (height >> 8);
            bytes[2] = (byte) height;

            return bytes;
        }

        public static HeightAboveTerrain Deserialize(byte[] bytes)
        {
            return new HeightAboveTerrain
            {
                IsHeightValid = (bytes[1] != 0x80),         //formerly msb / byte[1]
                FeetAboveTerrain = (short)((bytes[1] << 8) | (bytes[2]))      //formerly lsb / byte[2];
            };
        }
    }
}
