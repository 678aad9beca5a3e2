/*
 * Defines the shared drawing pens for map and UI rendering as static instances built from iColors.
 * Map features use PenConfiguration records, which give a real-world line width in meters, minimum
 * and maximum pixel widths and an optional width override; each record creates its own pen lazily
 * on first use. Fixed pens are named by color and width, and the static constructor switches four
 * of them to dashed lines once all field initializers have run. Each pen is one shared object, so
 * changing a property on it, as the static constructor does, changes it for every user.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;


namespace lorriRo
{
    class iPens
    {
        /// <summary>
        /// Road pens: higher road classes get larger meter widths and higher pixel caps.
        /// </summary>
        public static PenConfiguration Map_InterstateRoads     = new PenConfiguration { Name = "Interstates",      Color = iColors.Map.Roads_Interstate, WidthMeters = 200,   MinWidthPixels = 1, MaxWidthPixels = 4};
        public static PenConfiguration SecondaryRoads          = new PenConfiguration { Name = "SecondaryRoads",    Color = iColors.Map.Roads_Secondary, WidthMeters = 150,   MinWidthPixels = 1, MaxWidthPixels = 2}; 
        /// <summary>
        /// Reuses the secondary-road color. Its min and max are both 1, which fixes its pixel range
        /// to a single value.
        /// </summary>
        public static PenConfiguration LocalRoads              = new PenConfiguration { Name = "LocalRoads",        Color = iColors.Map.Roads_Secondary, WidthMeters = 50,    MinWidthPixels = 1, MaxWidthPixels = 1}; 
        /// <summary>
        /// Indexes 0 and 1 both give the interstate pen, 2 the secondary pen and 3 the local pen.
        /// The array must stay below those three fields: static initializers run in text order, so
        /// an earlier position would store nulls.
        /// </summary>
        public static PenConfiguration[] Roads                 = { Map_InterstateRoads, Map_InterstateRoads, SecondaryRoads, LocalRoads };

        /// <summary>
        /// The only pen here with a CustomWidthFunction. A static method group has no
        /// declaration-order requirement like the arrays do.
        /// </summary>
        public static PenConfiguration AirspaceB               = new PenConfiguration { Name = "AirspaceB",    Color = iColors.Map.AirspaceB_Outline,   WidthMeters = 400,  MinWidthPixels = 1, MaxWidthPixels = 6, CustomWidthFunction = _AirspaceB_CustomWidth };
        /// <summary>
        /// Receives a target pixel size and returns the width to use. Sizes above 2 pass through,
        /// sizes below 0.31 give 1, and anything in between gives 2. Example: 3.5 stays 3.5, 1.2
        /// becomes 2 and 0.2 becomes 1.
        /// </summary>
        private static float _AirspaceB_CustomWidth(float targetPixelSize)
        {
            if (targetPixelSize > 2)
            {
                return targetPixelSize; // use standard calculation
            }

            if (targetPixelSize < 0.31f)
            {
                return 1; // barely visible - make it thin
            }

            return 2; // very zoomed out - make it max visible but not too thick
        }
        /// <summary>
        /// Class C and D outlines are narrower in meters than class B and are capped at 5 and 3
        /// pixels.
        /// </summary>
        public static PenConfiguration AirspaceC               = new PenConfiguration { Name = "AirspaceC",    Color = iColors.Map.AirspaceC_Outline,   WidthMeters = 300,  MinWidthPixels = 1, MaxWidthPixels = 5};
        public static PenConfiguration AirspaceD               = new PenConfiguration { Name = "AirspaceD",    Color = iColors.Map.AirspaceD_Outline,   WidthMeters = 300,  MinWidthPixels = 1, MaxWidthPixels = 3};

        /// <summary>
        /// The special-use airspace pens share a 200 m width and a 1 to 4 pixel range, except MOA,
        /// which is 800 m.
        /// </summary>
        public static PenConfiguration AirspaceWarning         = new PenConfiguration { Name = "AirspaceWarning", Color = iColors.Map.AirspaceWarning,     WidthMeters = 200,   MinWidthPixels = 1, MaxWidthPixels = 4};
        public static PenConfiguration AirspaceMOA             = new PenConfiguration { Name = "AirspaceMOA",     Color = iColors.Map.AirspaceMOA,         WidthMeters = 800,   MinWidthPixels = 1, MaxWidthPixels = 4};
        public static PenConfiguration AirspaceAlert           = new PenConfiguration { Name = "AirspaceAlert",   Color = iColors.Map.AirspaceAlert,       WidthMeters = 200,   MinWidthPixels = 1, MaxWidthPixels = 4};
        public static PenConfiguration AirspaceRestricted      = new PenConfiguration { Name = "AirspaceRestricted",    Color = iColors.Map.AirspaceRestricted,  WidthMeters = 200,   MinWidthPixels = 1, MaxWidthPixels = 4};
        public static PenConfiguration AirspaceProhibited      = new PenConfiguration { Name = "AirspaceProhibited",    Color = iColors.Map.AirspaceProhibited,  WidthMeters = 200,   MinWidthPixels = 1, MaxWidthPixels = 4};
        /// <summary>
        /// The two TFR pens keep a floor of at least 3 and 2 pixels, unlike the other airspace
        /// pens, whose minimum is 1.
        /// </summary>
        public static PenConfiguration AirspaceTFR             = new PenConfiguration { Name = "AirspaceTFR",     Color = iColors.Map.AirspaceTFR,         WidthMeters = 800,   MinWidthPixels = 3, MaxWidthPixels = 6};
        public static PenConfiguration AirspaceTFRStadium      = new PenConfiguration { Name = "AirspaceTFRStadium", Color = iColors.Map.AirspaceTFRStadium, WidthMeters = 400,   MinWidthPixels = 2, MaxWidthPixels = 5};
        /// <summary>
        /// Uses the TFR color, and its Name string is "AirspaceAirmet", not the field name. Code
        /// that matches pens by Name must use that string.
        /// </summary>
        public static PenConfiguration AirspaceMET             = new PenConfiguration { Name = "AirspaceAirmet",  Color = iColors.Map.AirspaceTFR,         WidthMeters = 4200,  MinWidthPixels = 2, MaxWidthPixels = 5};
        /// <summary>
        /// The min and max are both 2, which fixes the pixel range to one value; the 4000 m width
        /// is the second largest here.
        /// </summary>
        public static PenConfiguration StateBoundaries         = new PenConfiguration { Name = "StateBoundaries", Color = iColors.Map.StateBoundaries,     WidthMeters = 4000,  MinWidthPixels = 2, MaxWidthPixels = 2};

        /// <summary>
        /// Water and land outlines share a 50 m width and a 1-pixel range and differ only in color.
        /// </summary>
        public static PenConfiguration OceanAndLakes           = new PenConfiguration { Name = "OceanAndLakes",     Color = iColors.Map.Water,          WidthMeters = 50,   MinWidthPixels = 1, MaxWidthPixels = 1}; 
        public static PenConfiguration Land                    = new PenConfiguration { Name = "Land",              Color = iColors.Map.Land,            WidthMeters = 50,   MinWidthPixels = 1, MaxWidthPixels = 1};

        /// <summary>
        /// All three river pens use the water color; only their widths and pixel ranges differ.
        /// </summary>
        public static PenConfiguration RiversWide              = new PenConfiguration { Name = "RiversWide",        Color = iColors.Map.Water,           WidthMeters = 300,   MinWidthPixels = 2, MaxWidthPixels = 4};
        public static PenConfiguration RiversMedium            = new PenConfiguration { Name = "RiversMedium",      Color = iColors.Map.Water,           WidthMeters = 200,   MinWidthPixels = 1, MaxWidthPixels = 2};
        /// <summary>
        /// Its Name string is "RiversNarow", and lookups by Name must match it exactly.
        /// </summary>
        public static PenConfiguration RiversNarrow            = new PenConfiguration { Name = "RiversNarow",       Color = iColors.Map.Water,           WidthMeters = 50,    MinWidthPixels = 1, MaxWidthPixels = 1};

        /// <summary>
        /// Same index layout as Roads (0 and 1 wide, 2 medium, 3 narrow), and it is placed after
        /// its members for the same initialization-order reason.
        /// </summary>
        public static PenConfiguration[] Rivers                = { RiversWide, RiversWide, RiversMedium, RiversNarrow };

        /// <summary>
        /// Selection highlight from a two-color iColor, 2 pixels wide in compact layout and 3
        /// otherwise. The outline pen below is 5 or 6, always wider, so when drawn beneath the
        /// highlight a darker rim stays visible.
        /// </summary>
        public static iPen HighlightedObject                   = new iPen(new iColor(Color.FromArgb(120, 200, 255), Color.FromArgb(70, 169, 230)), Constants.IsCompactLayout ? 2f: 3);
        public static iPen HighlightedObjectOutline            = new iPen(new iColor(iColors.Blue_Darker, iColors.Blue_Darker), Constants.IsCompactLayout ? 5f: 6);

        /// <summary>
        /// Pens built without a width argument get whatever default width the iPen constructor
        /// applies.
        /// </summary>
        public static iPen Black                               = new iPen(iColors.Black);
        public static iPen Black_Width2                        = new iPen(iColors.Black, 2.0f);
        public static iPen Black_Width3                        = new iPen(iColors.Black, 3.0f);
        public static iPen Black_Width4                        = new iPen(iColors.Black, 4.0f);
        public static iPen Black_Width5                        = new iPen(iColors.Black, 5.0f);
        public static iPen Black_Width6                        = new iPen(iColors.Black, 6.0f);
        public static iPen Black_Width8                        = new iPen(iColors.Black, 8.0f);
        public static iPen Black_Width9                        = new iPen(iColors.Black, 9.0f);
        
        /// <summary>
        /// Each width is a separate iPen instance, so changing one width's pen does not touch the
        /// others.
        /// </summary>
        public static iPen White                               = new iPen(iColors.White);
        public static iPen White_Width2                        = new iPen(iColors.White, 2.0f);
        public static iPen White_Width4                        = new iPen(iColors.White, 4.0f);
        public static iPen White_Width6                        = new iPen(iColors.White, 6.0f);
        public static iPen White_Width8                        = new iPen(iColors.White, 8.0f);
        public static iPen White_Width10                       = new iPen(iColors.White, 10.0f);

        /// <summary>
        /// The red pens cover widths 1 to 10 in the base red; the Dim, Dark and Darker groups below
        /// differ only in shade.
        /// </summary>
        public static iPen Red                                 = new iPen(iColors.Red);
        public static iPen Red_Width2                          = new iPen(iColors.Red, 2.0f);
        public static iPen Red_Width3                          = new iPen(iColors.Red, 3.0f);
        public static iPen Red_Width4                          = new iPen(iColors.Red, 4.0f);
        public static iPen Red_Width5                          = new iPen(iColors.Red, 5.0f);
        public static iPen Red_Width6                          = new iPen(iColors.Red, 6.0f);
        /// <summary>
        /// Created solid. The static constructor sets DashStyle.Dash, which is the only difference
        /// from Red_Width5.
        /// </summary>
        public static iPen Red_Width5_Dashed                   = new iPen(iColors.Red, 5.0f);
        public static iPen Red_Width7                          = new iPen(iColors.Red, 7.0f);
        public static iPen Red_Width8                          = new iPen(iColors.Red, 8.0f);
        public static iPen Red_Width10                         = new iPen(iColors.Red, 10.0f);

        public static iPen Red_Dim_Width2                      = new iPen(iColors.Red_Dim, 2.0f);
        public static iPen Red_Dim_Width3                      = new iPen(iColors.Red_Dim, 3.0f);
        public static iPen Red_Dim_Width4                      = new iPen(iColors.Red_Dim, 4.0f);
        public static iPen Red_Dim_Width5                      = new iPen(iColors.Red_Dim, 5.0f);
        public static iPen Red_Dim_Width6                      = new iPen(iColors.Red_Dim, 6.0f);

        public static iPen Red_Dark_Width2                     = new iPen(iColors.Red_Dark, 2.0f);
        public static iPen Red_Dark_Width3                     = new iPen(iColors.Red_Dark, 3.0f);
        public static iPen Red_Dark_Width4                     = new iPen(iColors.Red_Dark, 4.0f);
        public static iPen Red_Dark_Width5                     = new iPen(iColors.Red_Dark, 5.0f);
        public static iPen Red_Dark_Width6                     = new iPen(iColors.Red_Dark, 6.0f);
        
        public static iPen Red_Darker_Width3                   = new iPen(iColors.Red_Darker,  3.0f);
        public static iPen Red_Darker_Width4                   = new iPen(iColors.Red_Darker,  4.0f);

        /// <summary>
        /// Green_Width4 is turned dashed by the static constructor even though its name does not
        /// say so.
        /// </summary>
        public static iPen Green                               = new iPen(iColors.Green);
        public static iPen Green_Width2                        = new iPen(iColors.Green, 2.0f );
        public static iPen Green_Width3                        = new iPen(iColors.Green, 3.0f );
        public static iPen Green_Width4                        = new iPen(iColors.Green, 4.0f);
        /// <summary>
        /// The Green_Brighter pens use the Green_PlaneIcon color; Green_Brightest_Width4 uses a
        /// separate, brighter color.
        /// </summary>
        public static iPen Green_Brighter_Width1               = new iPen(iColors.Green_PlaneIcon, 1.0f);
        public static iPen Green_Brighter_Width2               = new iPen(iColors.Green_PlaneIcon, 2.0f);
        public static iPen Green_Brighter_Width3               = new iPen(iColors.Green_PlaneIcon, 3.0f);
        public static iPen Green_Brightest_Width4              = new iPen(iColors.Green_Brightest, 4.0f);

        /// <summary>
        /// The plain Blue pen has no width argument, while Blue_Width1 passes 1 explicitly.
        /// </summary>
        public static iPen Blue                                = new iPen(iColors.Blue);
        public static iPen Blue_Width1                         = new iPen(iColors.Blue, 1.0f);
        public static iPen Blue_Width2                         = new iPen(iColors.Blue, 2.0f);
        public static iPen Blue_Width3                         = new iPen(iColors.Blue, 3.0f);
        public static iPen Blue_Width4                         = new iPen(iColors.Blue, 4.0f);

        public static iPen BlueDark                            = new iPen(iColors.Blue_Dark);
        public static iPen BlueDark_Width2                     = new iPen(iColors.Blue_Dark, 2.0f);
        public static iPen BlueDark_Width3                     = new iPen(iColors.Blue_Dark, 3.0f);
        public static iPen BlueDark_Width4                     = new iPen(iColors.Blue_Dark, 4.0f);
        /// <summary>
        /// Dashed by the static constructor, and it uses Blue_Darker, the same color as
        /// BlueDarker_Width2 and BlueDarker_Width3.
        /// </summary>
        public static iPen DarkBlue_Width4_Dashed              = new iPen(iColors.Blue_Darker, 4.0f);
        public static iPen BlueDarker_Width2                   = new iPen(iColors.Blue_Darker, 2.0f);
        public static iPen BlueDarker_Width3                   = new iPen(iColors.Blue_Darker, 3.0f);

        /// <summary>
        /// The magenta fields are not in width order, which is harmless because none refers to
        /// another.
        /// </summary>
        public static iPen Magenta_Width1                      = new iPen(iColors.Magenta, 1.0f);
        public static iPen Magenta_Width8                      = new iPen(iColors.Magenta, 8.0f);
        public static iPen Magenta_Width12                     = new iPen(iColors.Magenta, 12.0f);
        public static iPen Magenta_Width2                      = new iPen(iColors.Magenta, 2.0f);
        public static iPen Magenta_Width20                     = new iPen(iColors.Magenta, 20.0f);
        public static iPen Magenta_Width3                      = new iPen(iColors.Magenta, 3.0f);
        public static iPen Magenta_Width4                      = new iPen(iColors.Magenta, 4.0f);
        public static iPen Magenta_Width6                      = new iPen(iColors.Magenta, 6.0f);

        public static iPen DarkMagenta_Width12                 = new iPen(iColors.Magenta_Dark, 12.0f );
        public static iPen DarkMagenta_Width10                 = new iPen(iColors.Magenta_Dark, 10.0f );
        public static iPen DarkMagenta_Width2                  = new iPen(iColors.Magenta_Dark, 2.0f);
        public static iPen DarkMagenta_Width3                  = new iPen(iColors.Magenta_Dark, 3.0f);
        public static iPen DarkMagenta_Width4                  = new iPen(iColors.Magenta_Dark, 4.0f);
        public static iPen DarkMagenta_Width6                  = new iPen(iColors.Magenta_Dark, 6.0f);

        /// <summary>
        /// Gray_Light and Gray pass width 1 explicitly, unlike the plain Black, White and Red pens.
        /// </summary>
        public static iPen Gray_Light                          = new iPen(iColors.Gray_Light, 1.0f);
        public static iPen Gray                                = new iPen(iColors.Gray, 1.0f);
        public static iPen Gray_Width2                         = new iPen(iColors.Gray, 2.0f);
        public static iPen Gray_Width4                         = new iPen(iColors.Gray, 4.0f);
        public static iPen Gray_Width6                         = new iPen(iColors.Gray, 6.0f);
        public static iPen Gray_Width9                         = new iPen(iColors.Gray, 9.0f);

        /// <summary>
        /// DarkGray uses Gray_Darker, DarkGray_Width2 uses Gray_Dark and DarkerGray_Width2 uses
        /// Gray_Darker2, so these are three different shades.
        /// </summary>
        public static iPen DarkGray                            = new iPen(iColors.Gray_Darker, 1.0f);
        public static iPen DarkGray_Width2                     = new iPen(iColors.Gray_Dark, 2.0f);
        public static iPen DarkerGray_Width2                   = new iPen(iColors.Gray_Darker2, 2.0f);

        public static iPen Lighter3Gray                        = new iPen(iColors.Gray_Lighter3);

        /// <summary>
        /// The Lighter2 pens run from the default width up to 6 in the Gray_Lighter2 color.
        /// </summary>
        public static iPen Lighter2Gray                        = new iPen(iColors.Gray_Lighter2);
        public static iPen Lighter2Gray_Width2                 = new iPen(iColors.Gray_Lighter2, 2.0f);
        public static iPen Lighter2Gray_Width3                 = new iPen(iColors.Gray_Lighter2, 3.0f);
        public static iPen Lighter2Gray_Width4                 = new iPen(iColors.Gray_Lighter2, 4.0f);
        public static iPen Lighter2Gray_Width5                 = new iPen(iColors.Gray_Lighter2, 5.0f);
        public static iPen Lighter2Gray_Width6                 = new iPen(iColors.Gray_Lighter2, 6.0f);
        
        /// <summary>
        /// Same Gray_Light color as the Gray_Light pen above, at larger widths.
        /// </summary>
        public static iPen LightGray_Width2                    = new iPen(iColors.Gray_Light, 2.0f);
        public static iPen LightGray_Width3                    = new iPen(iColors.Gray_Light, 3.0f);
        public static iPen LightGray_Width4                    = new iPen(iColors.Gray_Light, 4.0f);

        /// <summary>
        /// Sky blue and the lighter gray-blue each have a single width.
        /// </summary>
        public static iPen SkyBlue_Width2                      = new iPen(iColors.Blue_Sky, 2.0f);
        public static iPen LightGrayBlue_Width4                = new iPen(iColors.LighterGrayBlue, 4f);

        public static iPen Orange                              = new iPen(iColors.Orange, 1.0f);
        /// <summary>
        /// Dashed by the static constructor, while Orange and Orange_Width3 stay solid.
        /// </summary>
        public static iPen Orange_Width2                       = new iPen(iColors.Orange, 2.0f);
        public static iPen Orange_Width3                       = new iPen(iColors.Orange, 3.0f);

        public static iPen OrangeDark                          = new iPen(iColors.Orange_Dark, 1.0f);
        public static iPen OrangeDark_Width2                   = new iPen(iColors.Orange_Dark, 2.0f);
        
        /// <summary>
        /// Yellow has widths 2 and 4; the dark yellow variant only has width 2.
        /// </summary>
        public static iPen Yellow_Width2                       = new iPen(iColors.Yellow, 2.0f);
        public static iPen Yellow_Width4                       = new iPen(iColors.Yellow, 4.0f);
        public static iPen YellowDark_Width2                   = new iPen(iColors.Yellow_Dark, 2.0f);

        /// <summary>
        /// The purple pens span widths 1 to 10 with some gaps.
        /// </summary>
        public static iPen Purple                              = new iPen(iColors.Purple, 1.0f);
        public static iPen Purple_Width2                       = new iPen(iColors.Purple, 2.0f);
        public static iPen Purple_Width3                       = new iPen(iColors.Purple, 3.0f);
        public static iPen Purple_Width4                       = new iPen(iColors.Purple, 4.0f);
        public static iPen Purple_Width5                       = new iPen(iColors.Purple, 5.0f);
        public static iPen Purple_Width6                       = new iPen(iColors.Purple, 6.0f);
        public static iPen Purple_Width9                       = new iPen(iColors.Purple, 9.0f);
        public static iPen Purple_Width10                      = new iPen(iColors.Purple, 10.0f);

        /// <summary>
        /// Pens for UI controls, grouped by what they draw.
        /// </summary>
        public static class UI
        {
            public static class Border
            {
                /// <summary>
                /// Three separate pens share TextBoxFontColor, so one state's pen can be restyled
                /// without changing the others.
                /// </summary>
                public static iPen TextBox                     = new iPen(iColors.UI.TextBoxFontColor);
                public static iPen TextBox_Focused             = new iPen(iColors.UI.TextBoxFontColor);
                public static iPen TextBox_Disabled            = new iPen(iColors.UI.TextBoxFontColor);
            }
        }
        
        /// <summary>
        /// Runs after every static field initializer, so all four pens already exist. Because the
        /// pens are shared, any later code that resets DashStyle on them changes them everywhere.
        /// </summary>
        static iPens()
        {
            Orange_Width2.DashStyle = DashStyle.Dash;
            Red_Width5_Dashed.DashStyle = DashStyle.Dash;
            Green_Width4.DashStyle = DashStyle.Dash;
            DarkBlue_Width4_Dashed.DashStyle = DashStyle.Dash;
        }

        /// <summary>
        /// Describes a scalable map line: Color for the pen, WidthMeters as a real-world width,
        /// MinWidthPixels and MaxWidthPixels as bounds, and CustomWidthFunction as an optional
        /// override. This class does not apply any of these width values itself.
        /// </summary>
        public class PenConfiguration
        {
            public string Name;
            public iColor Color;
            public int PixelWidth;

            private iPen _pen;
            /// <summary>
            /// Creates one pen from Color on first access and returns that same pen afterwards, so
            /// setting Color after the first access does not change it. The pen is built without a
            /// width, so only Color carries over.
            /// </summary>
            public iPen Pen { get { if (_pen == null) _pen = new iPen(Color); return _pen; } }

            public float WidthMeters;
            public float MinWidthPixels;
            public float MaxWidthPixels;

            /// <summary>
            /// Null unless set; among the configurations here only AirspaceB sets it.
            /// </summary>
            public Func<float, float> CustomWidthFunction;
        }
    }
}
