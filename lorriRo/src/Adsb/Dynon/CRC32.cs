namespace lorriRo.Adsb.Dynon;
using System;

/// <summary>
/// The CRC-32 of the IEEE 802.3 / zip kind (reflected polynomial 0xEDB88320, start and final
/// xor 0xFFFFFFFF) that guards each payload block sent to and from the display.
/// </summary>
public class CRC32
{
    private static readonly uint[] s_table = _CreateTable();

    private uint _crc = 0xFFFFFFFF;

    /// <summary>
    /// The checksum of all bytes given so far, as an int so that it can be put in network order
    /// with IPAddress.HostToNetworkOrder(int).
    /// </summary>
    public int Value
    {
        get { return unchecked((int)(_crc ^ 0xFFFFFFFF)); }
    }

    public void Update(byte[] buffer, int offset, int count)
    {
        var crc = _crc;
        for (int i = offset; i < offset + count; i++)
            crc = s_table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
        _crc = crc;
    }

    private static uint[] _CreateTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
