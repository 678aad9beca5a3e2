/*
 * Holds a byte total as an int and turns it into rounded kilobyte or megabyte values for display,
 * while the arithmetic and comparison operators work directly on the raw byte count.
 */
namespace lorriRo.Elevations
{
    public struct ByteCount
    {
        public int Bytes;

        public ByteCount(int bytes)
        {
            Bytes = bytes;
        }

        public IntegerFloats.Scalar3 KB
        {
            // Shifting by 7 counts 128-byte units (eighths of a KB), and adding 64 first rounds to
            // the nearest unit: 1000 bytes gives (1000 + 64) >> 7 = 8. The setter multiplies back
            // by 128, so any sub-unit remainder is lost.
            get { return new IntegerFloats.Scalar3 { _Units = (Bytes + (64) /*Rounding*/) >> 7 }; }
            set { Bytes = value._Units << 7; }
        }

        public IntegerFloats.Scalar3 MB
        {
            // Uses the same scheme with 131072-byte units (eighths of an MB), adding 65536 to
            // round: 3,000,000 bytes gives 23.
            get { return new IntegerFloats.Scalar3 { _Units = (Bytes + (1 << 16) /*Rounding*/) >> 17 }; }
        }

        public override string ToString()
        {
            return DisplayString();
        }

        public string DisplayString()
        {
            // Counts below 2048 bytes are shown in bytes, counts below 2 MB in KB, and larger
            // counts in MB.
            if (Bytes < (2048))
                return "Bytes(" + Bytes.ToString() + ")";
            else if (Bytes < (2048 * 1024))
                return "KB(" + KB.ToString() + ")";
            else
                return "MB(" + MB.ToString() + ")";
        }

        public static ByteCount FromKB(int kb)
        {
            // The shift multiplies by 1024 without any overflow check.
            return new ByteCount(kb << 10);
        }

        public static ByteCount FromMB(int mb)
        {
            return new ByteCount(mb << 20);
        }

        public readonly static ByteCount MaxValue = new ByteCount(int.MaxValue);
        public readonly static ByteCount Zero = new ByteCount(0);

        public static ByteCount operator +(ByteCount left, ByteCount right)
        {
            return new ByteCount(left.Bytes + right.Bytes);
        }

        public static ByteCount operator -(ByteCount left, ByteCount right)
        {
            return new ByteCount(left.Bytes - right.Bytes);
        }

        public static bool operator >(ByteCount left, ByteCount right)
        {
            return left.Bytes > right.Bytes;
        }

        public static bool operator <(ByteCount left, ByteCount right)
        {
            return left.Bytes < right.Bytes;
        }

        public static bool operator >=(ByteCount left, ByteCount right)
        {
            return left.Bytes >= right.Bytes;
        }

        public static bool operator <=(ByteCount left, ByteCount right)
        {
            return left.Bytes <= right.Bytes;
        }

    }
}
