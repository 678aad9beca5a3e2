/*
 * Hands out bytes from a fixed array one at a time, moving a cursor forward; BytesToRead is the
 * count still unread.
 */
namespace lorriRo.Adsb
{
    public class AdsbByteStream
    {
        private int _pos;
        private readonly byte[] _bytes;

        public int BytesToRead { get { return _bytes.Length - _pos; } }

        public AdsbByteStream(byte[] bytes) {
            _bytes = bytes;
            _pos = 0;
        }

        public byte ReadByte()
        {
            byte value = _bytes[_pos];
            _pos++;
            return value;
        }
    }
}
