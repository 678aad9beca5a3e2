/*
 * Packs a 24-bit traffic address and its address type into one 32-bit value, the type in the top
 * byte, e.g. address 0x4D2204 with type 1 gives 0x014D2204.
 */
using System;

namespace lorriRo.Adsb
{
    public struct TrafficReportIdentifier
    {
        internal readonly UInt32 _RawValue;

        public UInt32 Address
        {
            get { return  _RawValue & 0x00FFFFFF; }
        }

        public AddressType AddressType
        {
            get { return (AddressType)(_RawValue >> 24); }
        }

        public TrafficReportIdentifier(uint address, AddressType addressType)
        {
            // An address above 0xFFFFFF carries into the type byte, because the parts are added
            // rather than masked.
            _RawValue = address + ((uint)addressType << 24);
        }

        public override string ToString()
        {
            return "ID[" + this.Address + ", " + this.AddressType + "]";
        }
    }
}
