using System.Collections.Generic;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// The digits of the EFIS pitch scale: each digit is kept with its place on the scale.
    /// </summary>
    public class NumbersBatch
    {
        private struct Digit
        {
            public float X, Y, Z;
            public byte Value;
        }

        private readonly List<Digit> _digits = new List<Digit>();

        public void AddDigit(float x, float y, float z, int digit)
        {
            _digits.Add(new Digit { X = x, Y = y, Z = z, Value = (byte)digit });
        }
    }
}
