/*
 * Holds the pen and highlighter width and colour tables, and rescales stroke widths when the map
 * scale changes. The static constructor picks width sets for a compact or normal layout and builds
 * three colour sets per tool, indexed by the PenModeIndex that GetBaseCanvas sets. Set 0 is as
 * defined, set 1 has every channel darkened, and set 2 is the same array as set 1. ColorEntry
 * creates pens lazily, one per width.
 */
using System.Collections.Generic;
using lorriRo.Forms;
using static lorriRo.ImageUtility;
using static lorriRo.Map;
using SKColor = SkiaSharp.SKColor;

namespace lorriRo.Sketching
{
    public partial class SketchLayer : VectorLayer
    {
        /// <summary>
        /// Three entries each, Thin, Medium and Thick; the values differ between compact and normal
        /// layouts.
        /// </summary>
        public static WidthEntry[] PenWidths, HighlighterWidths;

        /// <summary>
        /// Map scale the stroke widths were last worked out for.
        /// </summary>
        int _lineWidthsMapScale;

        /// <summary>
        /// Scales each stroke's drawn width from the scale its cluster was drawn at to mapScale: a
        /// stroke drawn at 10000 shows at half width at 20000 and at double width at 5000 (within
        /// the cluster's caps). Worked out again only when the scale changes or the widths were
        /// marked dirty (a new sketch or a new stroke).
        /// </summary>
        void _FindLineWidths(int mapScale)
        {
            if (!IsLineWidthDirty && mapScale == _lineWidthsMapScale)
                return;

            var sketch = CurrentSketch;
            // Nothing is marked clean when there is no sketch or the scale is not positive, so the
            // next call tries again.
            if (sketch == null || mapScale <= 0)
                return;

            lock (sketch.CommandClusters)
            {
                foreach (var cluster in sketch.CommandClusters)
                {
                    // Clusters with no recorded scale keep their current widths.
                    if (cluster.MapScale > 0)
                        cluster.SetScaledPenWidths((double)cluster.MapScale / mapScale);
                }
            }

            _lineWidthsMapScale = mapScale;
            IsLineWidthDirty = false;
        }
        /// <summary>
        /// Index 0 is the normal set; 1 and 2 are the darkened sets chosen by PenModeIndex.
        /// </summary>
        public static ColorEntry[][] s_PenColors = new ColorEntry[3][],
                                     _highlighterColors = new ColorEntry[3][];
        static SketchLayer()
        {
            if(Constants.IsCompactLayout)
            {
                // Compact
                PenWidths = new WidthEntry[]{ 
                    new WidthEntry("Thin", 2), 
                    new WidthEntry("Medium", 3), 
                    new WidthEntry("Thick", 5),
                };

                HighlighterWidths = new WidthEntry[]{ 
                    new WidthEntry("Thin", 14), 
                    new WidthEntry("Medium", 25), 
                    new WidthEntry("Thick", 40),
                };

            } 
            else
            {
                // Non-Compact
                PenWidths = new WidthEntry[]{ 
                    new WidthEntry("Thin", 2), 
                    new WidthEntry("Medium", 4), 
                    new WidthEntry("Thick", 7),
                };

                HighlighterWidths = new WidthEntry[]{ 
                    new WidthEntry("Thin", 20), 
                    new WidthEntry("Medium", 36), 
                    new WidthEntry("Thick", 60),
                };
            }

            s_PenColors[0] = new ColorEntry[] {
                new ColorEntry("Red", Color565.RedLight), 
				new ColorEntry("Blue", Color565.BlueLight), 
				new ColorEntry("Yellow", Color565.Yellow),
				new ColorEntry("Green", Color565.GreenBrighter2), 
				new ColorEntry("Purple", Color565.PurpleLight), 
				new ColorEntry("Teal", Color565.TealLight),
				new ColorEntry("Black", Color565.Black), 
				new ColorEntry("White", Color565.White), 
				new ColorEntry("Gray", Color565.Gray),
			};
			s_PenColors[1] = _DarkenColors(s_PenColors[0], 1);
            // Set 2 is the very same array as set 1, not a copy.
            s_PenColors[2] = s_PenColors[1];
			
            _highlighterColors[0] = new ColorEntry[] {
                new ColorEntry("Yellow", Color565.Yellow),
                new ColorEntry("Pink",   Color565.MagentaLighter),
                new ColorEntry("Green",  Color565.GreenLighter2),
            };
            _highlighterColors[1] = _DarkenColors(_highlighterColors[0], 1);
            _highlighterColors[2] = _highlighterColors[1];
            // Since set 2 and set 1 share one array, these writes change the entries of set 1 as
            // well; the loop covers the three highlighter colours.
            for(int i = 0; i < 3; i++)
                _highlighterColors[2][i].InverseColor = System.Drawing.Color.White;
		}

        static ColorEntry[] _DarkenColors(ColorEntry[] colors, int bitShifts)
        {
            var darkenedColors = new ColorEntry[colors.Length];
            int i = 0;
            foreach(var color in colors)
            {
                ColorEntry ce = _DarkenColor(color, bitShifts);
                darkenedColors[i++] = ce;
            } // foreach
            return darkenedColors;
        } // _DarkenColors()


        /// <summary>
        /// Packs an 8-bit colour into 5-6-5 form at reduced brightness, and each extra shift halves
        /// it again. Example with bitShifts 1: red 255 &gt;&gt; 4 gives 15 of 31, and green 255
        /// &gt;&gt; 3 gives 31 of 63, about half brightness.
        /// </summary>
        static ColorEntry _DarkenColor(ColorEntry ce, int bitShifts)
        {
            var sKColor = ce.Color;
            var r = sKColor.Red >> (bitShifts + 3);
            var g = sKColor.Green >> (bitShifts + 2);
            var b = sKColor.Blue >> (bitShifts + 3);
            return new ColorEntry(ce.Name, Color565.FromRGB565Values(r, g, b));
        } // _DarkenColor()

        public ColorEntry[] PenColors => s_PenColors[PenModeIndex];
        public ColorEntry[] HighlighterColors => _highlighterColors[PenModeIndex]; 
        public class WidthEntry
        {
            public string Name;
            public byte   Width;
            public WidthEntry(string name, byte width)
            {
                Name  = name;
                Width = width;
            }
        } // class WidthEntry


        public class ColorEntry
        {
            public string      Name;
            public SKColor     Color;
            public System.Drawing.Color
                               SDColor;
            public System.Drawing.Color
                               InverseColor;
            public List<iPen>  Pens;

            public ColorEntry(string name, Color565 color)
            {
                Name = name;
                Color   = color.ToSKColor();
                SDColor = color.ToColor();
                Pens    = new List<iPen>();
                int rb = (31 - color.R) << 3;
                int g  = (63 - color.G) << 2;
                int b  = (31 - color.B) << 3;
                InverseColor = System.Drawing.Color.FromArgb(rb, g, b);
                InverseColor = System.Drawing.Color.Black;
            }

            public ColorEntry(string name, Color565 color, System.Drawing.Color invColor )
            {
                Name = name;
                Color   = color.ToSKColor();
                SDColor = color.ToColor();
                InverseColor = invColor;
                Pens    = new List<iPen>(){ null }; // offset iPen by 1
            }

            /// <summary>
            /// Grows the list until the index equals the width, making each pen with its own index
            /// as width, so GetPen(3) on an empty list makes pens 0 to 3. For entries built with a
            /// null seed, index 0 stays null.
            /// </summary>
            public iPen GetPen(int width)
            {
                while(width >= Pens.Count)
                {
                    var pen = new iPen(SDColor, Pens.Count);
                    Pens.Add(pen);
                }
                return Pens[width];
            } // GetPen(int width)
        } // class ColorEntry
    } // SketchLayer
} // namespace lorriRo.Sketching
