/*
 * Holds a fixed colour for each US state or state group, built from three digits from 0 to 5, each
 * scaled by 50 into a red, green or blue channel. Several entries share a colour. The static
 * constructor reassigns some entries after the initializers run: Puerto Rico and the Virgin
 * Islands always take Florida's colour, and a compact layout gives four more entries the colour of
 * another entry. DecodeColor turns the same three-digit notation, given as text, into a colour.
 */
namespace lorriRo.Forms
{
    using Color = System.Drawing.Color;

    class StateColor
    {
        /// <summary>
        /// NONE, Puerto_rico and Virgin_islands start as (5,5,5), which is 250, 250, 250.
        /// </summary>
        public static Color NONE = _Color(5,5,5);
        public static Color Alaska = _Color(3,1,2);
        public static Color Alabama = _Color(2,4,5);
        /// <summary>
        /// AmericaSamoa, Hawaii and Pacific_territories share (3,1,3).
        /// </summary>
        public static Color AmericaSamoa = _Color(3,1,3);
        public static Color Arkansas = _Color(2,3,2);
        public static Color Arizona = _Color(2,1,2);
        public static Color California = _Color(2,0,2);
        public static Color Colorado = _Color(2,1,3);
        public static Color CTMARI = _Color(3,0,3);
        public static Color DCDEMD = _Color(3,1,1);
        public static Color Florida = _Color(3,0,0);
        public static Color Georgia = _Color(2,5,5);
        public static Color Hawaii = _Color(3,1,3);
        public static Color Idaho = _Color(2,0,3);
        public static Color Illinois = _Color(2,4,0);
        public static Color Indiana = _Color(2,4,1);
        public static Color Iowa = _Color(2,3,0);
        public static Color Kansas = _Color(2,2,2);
        public static Color Kentucky = _Color(2,4,2);
        public static Color Louisiana = _Color(2,3,3);
        public static Color Maine = _Color(3,0,1);
        public static Color Michigan = _Color(2,3,5);
        public static Color Minnesota = _Color(2,2,5);
        public static Color Mississippi = _Color(2,4,4);
        public static Color Missouri = _Color(2,3,1);
        public static Color Montana = _Color(2,0,5);
        public static Color Nebraska = _Color(2,2,1);
        public static Color Nevada = _Color(2,0,4);
        public static Color NHVT = _Color(3,0,2);
        public static Color New_mexico = _Color(2,1,4);
        public static Color New_york = _Color(3,0,4);
        public static Color New_jersey = _Color(3,1,0);
        public static Color North_carolina = _Color(2,5,3);
        public static Color North_dakota = _Color(2,1,5);
        public static Color Ohio = _Color(2,5,0);
        public static Color Oklahoma = _Color(2,2,3);
        public static Color Oregon = _Color(2,0,1);
        public static Color Pennsylvania = _Color(3,0,5);
        public static Color Puerto_rico = _Color(5,5,5);
        public static Color South_carolina = _Color(2,5,4);
        public static Color South_dakota = _Color(2,2,0);
        public static Color Tennessee = _Color(2,4,3);
        public static Color Texas = _Color(2,2,4);
        public static Color Utah = _Color(2,1,1);
        public static Color Virginia = _Color(2,5,2);
        public static Color Virgin_islands = _Color(5,5,5);
        public static Color Washington = _Color(2,0,0);
        public static Color West_virginia = _Color(2,5,1);
        public static Color Wisconsin = _Color(2,3,4);
        public static Color Wyoming = _Color(2,1,0);
        public static Color Pacific_territories = _Color(3,1,3);

        /// <summary>
        /// Runs after all the field initializers above, so these assignments overwrite their
        /// values.
        /// </summary>
        static StateColor()
        {
            if (Constants.IsCompactLayout)
            {
                // In compact layout these entries take another entry's colour and can no longer be
                // told apart from it by colour.
                CTMARI = NHVT;
                Maine = NHVT;
                New_jersey = DCDEMD;
                West_virginia = Virginia;
            }

            // Applied in every layout, replacing the (5,5,5) these two started with.
            Puerto_rico = Florida;
            Virgin_islands = Florida;
        }

        /// <summary>
        /// Turns a three-character code such as "245" into (100, 200, 250); subtracting 48, the
        /// character code of '0', gives each digit's value. Only digits 0 to 5 stay within 255 per
        /// channel, because 6 or more gives at least 300, which Color.FromArgb rejects with an
        /// ArgumentException.
        /// </summary>
        public static Color DecodeColor(string code)
        {
            if (code.Length != 3)
            {
                Log.Error("StateColor() - invalid code: {0}", code);
                // A code of the wrong length is logged and returns the default Color, whose alpha
                // and channels are all 0.
                return new Color();
            }
            int r = code[0] -48;
            int g = code[1] - 48;
            int b = code[2] - 48;
            return _Color(r, g, b);
        }
        private static Color _Color(int r, int g, int b)
        {
            // Alpha is fully opaque; each level adds 50, so 0..5 maps to 0..250.
            return Color.FromArgb(50*r, 50*g, 50*b);
        }
    }
}
