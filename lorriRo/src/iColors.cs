/*
 * Central color palette for the program's drawing and UI code. The outer class holds opaque
 * System.Drawing colors grouped into families of shades. Nested classes combine those colors into
 * iColor values, built from two Colors or from one, and into iGradientColor values for map layers,
 * airspace, controls, popup menus, info forms and weather flight categories. Every value is
 * created once, during static initialization of its own class, in declaration order, so a field
 * can safely reuse only fields declared above it in the same class. Values move between iColor and
 * Color through casts in both directions. Most fields are static readonly, but several Map and UI
 * entries are plain static fields that other code can replace at runtime.
 */
using System.Drawing;

namespace lorriRo
{
    /// <summary>
    /// Contains only static members, so the palette is never instantiated. Every Color built here
    /// with the three-argument Color.FromArgb gets alpha 255, so these colors are opaque.
    /// </summary>
    public static class iColors
    {
        /// <summary>
        /// Reads Map.Land on every access instead of copying it. Map.Land is not readonly, so if
        /// other code reassigns it, this property returns the new value.
        /// </summary>
        public static iColor VFR_GreenGround { get { return Map.Land; } }

        /// <summary>
        /// These two transparent entries use the four-argument iColor.FromArgb, unlike the Color
        /// fields below, which use System.Drawing's three-argument form.
        /// </summary>
        public static readonly iColor BlackTransparent = iColor.FromArgb(0, 0, 0, 0);
        public static readonly iColor DefaultTransparent = iColor.FromArgb(128, 128, 0, 255);

        /// <summary>
        /// Black is (5,5,5), not pure (0,0,0). Inside this class the bare name Black resolves to
        /// this field, so code that needs true black, such as UI.InstrumentText, has to write
        /// Color.Black explicitly.
        /// </summary>
        public static readonly Color Black = Color.FromArgb(5, 5, 5);
        public static readonly Color White = Color.FromArgb(255, 255, 255);
        public static readonly Color Gray = Color.FromArgb(128, 128, 128);
        /// <summary>
        /// The gray fields are not declared in brightness order. From darkest to lightest their
        /// channel values run 20, 30, 42, 60, 80, 104, 128, 142, 160, 180, 205, 225 and 240, then
        /// White at 255. A new shade needs a value placed between these.
        /// </summary>
        public static readonly Color Gray_Dim = Color.FromArgb(104, 104, 104);
        public static readonly Color Gray_Dark = Color.FromArgb(80, 80, 80);
        public static readonly Color Gray_Darker = Color.FromArgb(60, 60, 60);
        public static readonly Color Gray_Darker2 = Color.FromArgb(42, 42, 42);
        public static readonly Color Gray_Darker3 = Color.FromArgb(30, 30, 30);
        public static readonly Color Gray_Darkest = Color.FromArgb(20, 20, 20);
        public static readonly Color Gray_MedLight = Color.FromArgb(142, 142, 142);
        public static readonly Color Gray_Light = Color.FromArgb(160, 160, 160);
        public static readonly Color Gray_Lighter = Color.FromArgb(180, 180, 180);
        public static readonly Color Gray_Lighter2 = Color.FromArgb(205, 205, 205);
        public static readonly Color Gray_Lighter3 = Color.FromArgb(225, 225, 225);
        public static readonly Color Gray_Lightest = Color.FromArgb(240, 240, 240);

        /// <summary>
        /// Plain greens vary only the green channel, with red and blue at zero. The Light, Lighter
        /// and Pale entries lift the color toward white by adding equal red and blue, for example
        /// Green_LightestPaler at (212,255,212).
        /// </summary>
        public static readonly Color Green = Color.FromArgb(0,128,0);
        public static readonly Color Green_Dim = Color.FromArgb(0,96,0);
        public static readonly Color Green_Dark = Color.FromArgb(0, 64, 0);
        public static readonly Color Green_DarkDim = Color.FromArgb(20, 70, 20);
        public static readonly Color Green_Darker = Color.FromArgb(0, 42, 0);
        public static readonly Color Green_Brighter0 = Color.FromArgb(0, 142, 0);
        public static readonly Color Green_Brighter1 = Color.FromArgb(0, 160, 0);
        public static readonly Color Green_Brighter2 = Color.FromArgb(0, 192,  0);
        public static readonly Color Green_Brighter3 = Color.FromArgb(0, 224, 0);
        public static readonly Color Green_Brightest = Color.FromArgb(0,255,0);
        public static readonly Color Green_Light = Color.FromArgb(32, 160, 32);
        public static readonly Color Green_Lighter = Color.FromArgb(42, 212, 42);
        public static readonly Color Green_Lighter2 = Color.FromArgb(70, 255, 70);
        public static readonly Color Green_LighterPale = Color.FromArgb(120, 255, 120);
        public static readonly Color Green_LightestPale = Color.FromArgb(169,255,169);
        public static readonly Color Green_LightestPaler = Color.FromArgb(212, 255, 212);
        public static readonly Color Green_PlaneIcon = Color.FromArgb(20, 254, 24);

        public static readonly Color LighterGrayBlue = Color.FromArgb(200, 200, 230);

        public static readonly Color Blue = Color.FromArgb(0,0,255);
        public static readonly Color Blue_Light = Color.FromArgb(0, 64, 255);
        public static readonly Color Blue_Lighter = Color.FromArgb(64, 96, 242);
        public static readonly Color Blue_Lighter_Dim = Color.FromArgb(120, 160, 212);
        public static readonly Color Blue_Dim = Color.FromArgb(0,0,212);
        public static readonly Color Blue_Dark = Color.FromArgb(0, 0, 160);
        public static readonly Color Blue_Darker = Color.FromArgb(0, 0, 100);
        public static readonly Color Blue_Darker2 = Color.FromArgb(0, 0, 64);
        public static readonly Color Blue_DarkerDull = Color.FromArgb(18, 18, 64);
        public static readonly Color Blue_DarkerDuller = Color.FromArgb(12, 12, 42);
        public static readonly Color Blue_Darkest = Color.FromArgb(0, 0, 42);
        public static readonly Color Blue_Pale = Color.FromArgb(112, 142, 242);
        public static readonly Color Blue_LightPale = Color.FromArgb(169, 212, 255);
        public static readonly Color Blue_LightPaler = Color.FromArgb(212, 232, 255);
        public static readonly Color Blue_DarkPale = Color.FromArgb(80, 112, 169);
        /// <summary>
        /// Blue_Lightest (173,216,230) and Blue_Midnight below (25,25,112) have the same RGB values
        /// as System.Drawing's LightBlue and MidnightBlue.
        /// </summary>
        public static readonly Color Blue_Lightest = Color.FromArgb(173, 216, 230);
        public static readonly Color Blue_Midnight = Color.FromArgb(25, 25, 112);
        public static readonly Color BlueGreen_Lightest = Color.FromArgb(70, 222, 255);
        public static readonly Color BlueGreen_Lighter = Color.FromArgb(0, 204, 255);
        public static readonly Color BlueGreen_Light = Color.FromArgb(0, 160, 200);
        public static readonly Color BlueGreen = Color.FromArgb(0, 120, 150);
        /// <summary>
        /// Blue_Sky has the same value as BlueGreen_Lighter, (0,204,255). They are separate fields,
        /// so editing one leaves the other unchanged.
        /// </summary>
        public static readonly Color Blue_Sky = Color.FromArgb(0, 204, 255);
        public static readonly Color Teal = Color.FromArgb(50,200,210);
        public static readonly Color Teal_Light = Color.FromArgb(70, 242, 255);

        public static readonly Color Red = Color.FromArgb(255, 0, 0);
        public static readonly Color Red_Light = Color.FromArgb(255,96,96);
        public static readonly Color Red_Dim = Color.FromArgb(192, 0, 0);
        public static readonly Color Red_Dark = Color.FromArgb(128, 0, 0);
        public static readonly Color Red_Darker = Color.FromArgb(96, 0, 0);
        public static readonly Color Red_Darkest = Color.FromArgb(64, 0, 0);
        public static readonly Color Red_Pale = Color.FromArgb(192, 96, 96);
        public static readonly Color Red_Paler = Color.FromArgb(212, 142, 142);
        public static readonly Color Red_Paler2 = Color.FromArgb(232,169,169);
        public static readonly Color Red_Palest = Color.FromArgb(255, 212, 212);

        public static readonly Color Yellow = Color.FromArgb(255, 255, 0);
        public static readonly Color Yellow_Dim = Color.FromArgb(212, 212, 0);
        public static readonly Color Yellow_Dark = Color.FromArgb(160, 160, 0);
        public static readonly Color Yellow_Darker = Color.FromArgb(120, 120, 0);
        public static readonly Color Yellow_Darkest = Color.FromArgb(90, 90, 0);
        public static readonly Color Yellow_Pale = Color.FromArgb(255,255,160);
        public static readonly Color Yellow_VeryPale = Color.FromArgb(255, 255, 230);
        public static readonly Color Yellow_Palest = Color.FromArgb(255, 255, 242);
        public static readonly Color Yellow_VeryPale_Dim = Color.FromArgb(220, 220, 180);
        public static readonly Color YellowBrown = Color.FromArgb(112, 96, 32);
        public static readonly Color YellowGreen_Light = Color.FromArgb(200, 255, 70);

        public static readonly Color Amber = Color.FromArgb(255,231,203);
        public static readonly Color AmberDark = Color.FromArgb(192, 172, 152);
        public static readonly Color AmberDarker = Color.FromArgb(177, 142, 112);

        public static readonly Color Orange_Lightest = Color.FromArgb(255, 200, 42);
        public static readonly Color Orange_Lighter = Color.FromArgb(255, 169, 0);
        public static readonly Color Orange_Light = Color.FromArgb(255, 142, 0);
        /// <summary>
        /// From Orange down to Orange_Darkest, green stays at roughly 0.4 of red: 255 gives 102,
        /// 212 gives 85, 167 gives 67 and 99 gives 39. The lighter oranges above instead keep red
        /// at 255 and raise green.
        /// </summary>
        public static readonly Color Orange = Color.FromArgb(255, 102, 0);
        public static readonly Color Orange_Dim = Color.FromArgb(212, 85, 0);
        public static readonly Color Orange_Dark = Color.FromArgb(167, 67, 0);
        public static readonly Color Orange_Darker = Color.FromArgb(99, 39, 0);
        public static readonly Color Orange_Darkest = Color.FromArgb(69, 27, 0);

        public static readonly Color ReddishBrown = Color.FromArgb(112, 42, 0);
        public static readonly Color Brown_Dark = Color.FromArgb(112,69,0);
        public static readonly Color Brown_Darker = Color.FromArgb(80, 50, 0);
        public static readonly Color Brown_Darkest = Color.FromArgb(42, 27, 0);

        /// <summary>
        /// Purples and the magentas below keep green at zero and red equal to blue. Only the
        /// lighter magentas add green to move toward white.
        /// </summary>
        public static readonly Color Purple = Color.FromArgb(128, 0, 128);
        public static readonly Color Purple_Dark = Color.FromArgb(96, 0, 96);
        public static readonly Color Purple_Dark2 = Color.FromArgb(80, 0, 80);
        public static readonly Color Purple_Light = Color.FromArgb(160, 0, 160);
        public static readonly Color Purple_Darker = Color.FromArgb(64, 0, 64);
        public static readonly Color Purple_Darkest = Color.FromArgb(30, 0, 30);

        public static readonly Color Magenta = Color.FromArgb(255, 0, 255);
        public static readonly Color Magenta_Dim = Color.FromArgb(216, 0, 216);
        public static readonly Color Magenta_Dark = Color.FromArgb(180, 0, 180);
        public static readonly Color Magenta_Light = Color.FromArgb(255, 100, 255);
        public static readonly Color Magenta_Lighter = Color.FromArgb(255, 160, 255);
        public static readonly Color Magenta_Lightest = Color.FromArgb(255, 200, 255);


        /// <summary>
        /// Tan has the same value as the light color of Map.TileBackground, (255,240,222), but Map
        /// writes that value out again instead of referencing this field.
        /// </summary>
        public static readonly Color Tan = Color.FromArgb(255, 240,222);
        public static readonly Color Aqua = Color.FromArgb(1,247,247);
        public static readonly Color Aqua_Dark = Color.FromArgb(0,169,169);
        /// <summary>
        /// Written in hex, this equals (153,50,204), the same RGB as System.Drawing's DarkOrchid.
        /// </summary>
        public static readonly Color Orchid_Dark = Color.FromArgb(0x99,0x32,0xCC);

        /// <summary>
        /// Each sky color pairs a light first Color with a much darker second Color, both given
        /// directly as RGB rather than taken from the palette above.
        /// </summary>
        public static class VerticalProfile
        {
            public static readonly iColor SkyTop = new iColor(Color.FromArgb(142, 169, 212), Color.FromArgb(0, 0, 42));
            public static readonly iColor SkyBottom = new iColor(Color.FromArgb(182, 200, 220), Color.FromArgb(0, 0, 112));
        }

        public static class Map
        {
            /// <summary>
            /// The four-argument iColor.FromArgb results are cast to Color so they can be passed to
            /// the two-Color iColor constructor. This relies on iColor converting to Color.
            /// </summary>
            public static readonly iColor Roads_Interstate = new iColor((Color)iColor.FromArgb(153, 148, 156, 255), (Color)iColor.FromArgb(105, 100, 108,255));
            public static readonly iColor Roads_Secondary = new iColor((Color)iColor.FromArgb(164, 164, 164, 255), (Color)iColor.FromArgb(84, 84, 84,255));
            public static readonly iColor StateBoundaries = new iColor((Color)iColor.FromArgb(0, 150, 0,255), (Color)iColor.FromArgb(0, 128, 0,255));

            public static readonly iColor AirspaceB_Fill = new iColor(Color.FromArgb(0, 0, 255), Color.FromArgb(0, 0, 180));
            public static readonly iColor AirspaceB_Outline = new iColor(Color.FromArgb(0, 0, 255), Color.FromArgb(0, 0, 180));
            /// <summary>
            /// In the B, C and TFR outline edges, the first Color is the darker one and the second
            /// the lighter one. That is the opposite order from fill pairs such as AirspaceB_Fill.
            /// </summary>
            public static readonly iColor AirspaceB_OutlineEdge = new iColor(iColors.Blue_Darkest, iColors.Blue_Lighter);
            public static readonly iColor AirspaceC_Fill = iColor.FromArgb(120, 0, 255, 255);
            /// <summary>
            /// Built by casting the single outer Purple Color to iColor rather than from a pair.
            /// AirspaceWarning, by contrast, pairs Purple with Purple_Dark.
            /// </summary>
            public static readonly iColor AirspaceC_Outline = (iColor)Purple;
            public static readonly iColor AirspaceC_OutlineEdge = new iColor(iColors.Purple_Darkest, iColors.Magenta_Dark);

            public static readonly iColor AirspaceD_Fill = iColor.FromArgb(120, 120, 255, 255);
            public static readonly iColor AirspaceD_Outline = new iColor(iColors.Blue_Darker, iColors.Blue_Dim);
            public static readonly iColor AirspaceWarning = new iColor(iColors.Purple, iColors.Purple_Dark);
            public static readonly iColor AirspaceMOA = new iColor(iColors.Gray, iColors.Gray_Dark);
            public static readonly iColor AirspaceAlert = new iColor(iColors.Yellow, iColors.Yellow_Dark);
            /// <summary>
            /// Both slots hold the same Yellow_Dark, so this pair never varies. RedLink,
            /// TextLink_Dark, ButtonTextDisabled and ButtonDownBackground in UI follow the same
            /// pattern.
            /// </summary>
            public static readonly iColor AirspaceAlertPen = new iColor(iColors.Yellow_Dark, iColors.Yellow_Dark);
            public static readonly iColor AirspaceRestricted = new iColor(iColors.Orange, iColors.Orange_Dark);
            public static readonly iColor AirspaceProhibited = new iColor(iColors.Red, iColors.Red_Dark);
            public static readonly iColor AirspaceTFR = new iColor(iColors.Red, iColors.Red_Dim);
            public static readonly iColor AirspaceTFR_OutlineEdge = new iColor(iColors.Red_Darkest, iColors.Red_Pale);

            public static readonly iColor AirspaceTFRStadium = new iColor(iColors.Yellow_Darker, iColors.YellowBrown);
            public static readonly iColor AirspaceTFRStadium_OutlineEdge = new iColor(iColors.Red_Dark, iColors.Red_Darkest);

            /// <summary>
            /// From here to the end of Map the fields are not readonly, so other code may reassign
            /// them at runtime. VFR_GreenGround depends on this for Land.
            /// </summary>
            public static iColor IFR = new iColor(iColors.White, Color.FromArgb(140, 140, 140));
            public static iColor Land = new iColor(Color.FromArgb(201, 213, 186), Color.FromArgb(110, 117, 100));
            public static iColor Land_Uncolored = new iColor(Color.FromArgb(242, 239, 233), Color.FromArgb(25,25,25));
            public static iColor Water = new iColor(Color.FromArgb(80, 144,192), Color.FromArgb(42,77,120));

            public static iColor AirportText = new iColor(iColors.Blue_Darker, iColors.Blue_Lighter_Dim);
            public static iColor AirportTextOutline = new iColor(iColors.White, iColors.Gray_Dark);
            public static iColor TileBackground = new iColor(Color.FromArgb(255, 240, 222), Color.FromArgb(155, 140, 122));
            public static iColor TileBackgroundText = new iColor(iColors.Blue_Darker, Color.FromArgb(255, 240, 222));


            public static iColor Ice = new iColor(Color.FromArgb(90, 69, 169), Color.FromArgb(42, 12, 112));
            public static iColor Ice_Light = new iColor(Color.FromArgb(222, 169, 255), Color.FromArgb(169, 112, 255));


            /// <summary>
            /// Casts the near-black Black (5,5,5) to iColor. DistanceRingFill, on the next line,
            /// uses the single-Color iColor constructor instead.
            /// </summary>
            public static iColor DistanceRingOutline = (iColor)iColors.Black;
            public static iColor DistanceRingFill = new iColor(Color.FromArgb(16, 255, 24));
            public static iColor DynamicDistanceRing = new iColor(iColors.Aqua, iColors.Aqua_Dark);

            public static iColor CompassRoseOutline = new iColor(Color.FromArgb(225, 225, 225), iColors.Gray_MedLight);
            public static iColor CompassRoseInner = new iColor(Color.FromArgb(30, 30, 30), iColors.Gray_Darker);
            public static iColor CompassBall = new iColor(Color.FromArgb(255, 115, 38), Color.FromArgb(192, 85, 29));
        }

        /// <summary>
        /// Control and text colors. Each iGradientColor takes a name string as its first argument,
        /// followed by two iColors. The names TitleBar, DefaultButton, HighlightedButton,
        /// DefaultButtonDisabled, DefaultButtonDown, MenuItem and MenuItemDown are all different.
        /// </summary>
        public static class UI
        {
            /// <summary>
            /// Because this is a const, its value is copied into reading code at compile time.
            /// Changing it only takes effect in code that is recompiled.
            /// </summary>
            public const bool UseEFBHighlight = false;
            public static iColor RedLink = new iColor(iColors.Red_Dark, iColors.Red_Dark);
            public static iColor TextLink = new iColor(iColors.Blue_Dark, iColors.Blue_Pale);
            public static iColor TextLink_Dark = new iColor(iColors.Blue_Dark, iColors.Blue_Dark);

            /// <summary>
            /// Created once, when UI is first initialized, through iBrush.Create. Every reader gets
            /// this same brush object, because the readonly field holds a single reference.
            /// </summary>
            internal static readonly iBrush KeyboardBackgroundBrush = iBrush.Create(new iColor(Gray_Light, Gray_Dark));
            /// <summary>
            /// Both background colors cast four-argument iColor.FromArgb results to Color so the
            /// two-Color constructor can be used.
            /// </summary>
            public static readonly iColor PanelBackground = new iColor((Color)iColor.FromArgb(142, 152, 169,255), (Color)iColor.FromArgb(43, 47, 54,255));
            public static readonly iColor InsetPanelBackground = new iColor((Color)iColor.FromArgb(170, 180, 200,255), (Color)iColor.FromArgb(33, 37, 44,255));
            public static readonly iColor TextBoxBackground = new iColor(Gray_Lighter3, Gray_Darker2);
            public static readonly iColor TextBoxBackground_Disabled = new iColor(Gray_Lighter2, Gray_Darker);
            public static readonly iColor TextBoxBackground_Focused = new iColor(White, Gray_Darkest);
            /// <summary>
            /// The normal, focused and disabled text colors below all use (Black, Gray_Lighter).
            /// They are separate fields, so any one of them can be changed on its own.
            /// </summary>
            public static readonly iColor TextBoxFontColor = new iColor(Black, Gray_Lighter);
            public static readonly iColor TextBoxFontColor_Focused = new iColor(Black, Gray_Lighter);
            public static readonly iColor TextBoxFontColor_Disabled = new iColor(Black, Gray_Lighter);

            public static readonly iColor LabelText = new iColor(Black, Gray_Lighter);
            public static readonly iColor MessageBoxText = new iColor(Black, Gray_Lighter);

            /// <summary>
            /// Both arguments are Colors cast to single-color iColors, not two-color pairs.
            /// </summary>
            public static readonly iGradientColor FormTitleBarGradient = new iGradientColor("TitleBar", (iColor)Gray_Darker, (iColor)Black);
            public static readonly iColor FormTitleBarBackground = (iColor)Black;
            public static readonly iColor FormTitleBarText = new iColor(iColors.White, iColors.Gray_Lighter);
            public static readonly iColor FormTitleBarSubText = new iColor(Orange_Light, Orange_Dim);
            public static readonly iColor ButtonText = new iColor(iColors.Black, iColors.Gray_Light);
            public static readonly iColor ButtonBackground = new iColor(Gray_Lighter3, Gray_Darker2);
            public static readonly iColor ButtonBackground_Discolored = new iColor(iColors.Blue_LightPale, iColors.Blue_DarkerDull);
            public static readonly iGradientColor ButtonBackgroundGradient = 
                new iGradientColor("DefaultButton", new iColor(White, (Color)iColor.FromArgb(48, 52, 58,255)), new iColor((Color)iColor.FromArgb(144, 152, 162,255), Gray_Darkest));
            /// <summary>
            /// The last argument wraps one more iColor, built from a single Color, inside the
            /// second iColor's constructor.
            /// </summary>
            public static readonly iGradientColor HighlightedButtonBackgroundGradient = 
                new iGradientColor("HighlightedButton", new iColor((Color)iColor.FromArgb(255, 249, 245,255), (Color)iColor.FromArgb(214, 86, 0, 255)), new iColor((Color)iColor.FromArgb(255, 139, 57, 255), new iColor((Color)iColor.FromArgb(14, 5, 0, 255))));
            public static readonly iColor HighlightedButtonText = new iColor(iColors.Black, iColors.Gray_Light);
            public static readonly iColor ButtonTextDisabled = new iColor(Gray_Dim, Gray_Dim);
            public static readonly iColor ButtonDisabledBackground = new iColor(Gray_Dark, Gray_Darker);
            public static readonly iGradientColor ButtonDisabledGradient = 
                new iGradientColor("DefaultButtonDisabled", new iColor(Gray_Lighter2, Gray_Darker2), new iColor(Gray_Lighter, Gray_Darker3));
            /// <summary>
            /// Has the same arguments as PopupMenu.PressedItemGradient but is a separate object
            /// with a different name.
            /// </summary>
            public static readonly iGradientColor ButtonDownGradient = 
                new iGradientColor("DefaultButtonDown", new iColor(Orange, Orange_Dark), new iColor(Orange_Dark, Orange_Darker)); 
            public static readonly iColor ButtonDownBackground = new iColor(Orange_Dark, Orange_Dark);

           public static readonly iColor InstrumentLabelText = new iColor(White, Gray);
            /// <summary>
            /// Uses System.Drawing's Color.Black (0,0,0), not this class's Black (5,5,5).
            /// </summary>
            public static readonly iColor InstrumentText = (iColor)Color.Black;

            public static class PopupMenu
            {
                /// <summary>
                /// Plain mutable flags, initially false and true. They are not readonly, so other
                /// code can switch them at runtime.
                /// </summary>
                public static bool BGUsesImage= false;
                public static bool BGUsesGradient = true;
                public static readonly iGradientColor ItemGradient = new iGradientColor("MenuItem", new iColor(White, Gray_Darker3), new iColor(Gray_Lighter3, Black));
                public static readonly iGradientColor PressedItemGradient = 
                    new iGradientColor("MenuItemDown", new iColor(Orange, Orange_Dark), new iColor(Orange_Dark, Orange_Darker));
                /// <summary>
                /// Refers to the same object as PressedItemGradient. It must stay declared below
                /// that field: static fields initialize in text order, and an earlier position
                /// would copy null.
                /// </summary>
                public static readonly iGradientColor HighlightItemGradient = PressedItemGradient;
                public static iColor Background = new iColor(iColors.White, iColors.Gray_Darker3);
                public static iColor Text = new iColor(iColors.Black, iColors.Gray_Light);

                public static iColor SelectedBackgroundColor = new iColor(Blue_Midnight, iColors.Blue_Darker);
                public static iColor SelectedTextColor = new iColor(iColors.White, iColors.Gray_Lighter);
            }

            public static class InfoForms
            {
                /// <summary>
                /// Color.Silver here is System.Drawing's (192,192,192), not a palette field.
                /// </summary>
                public static readonly iColor LabelBackground = new iColor(Color.Silver, iColors.Gray_Darker2);
                public static readonly iColor DataBackground = new iColor(White, iColors.Gray);
                public static readonly iColor LabelText = new iColor(Black, iColors.Gray);
                /// <summary>
                /// Both slots are Black, so data text keeps the same color in either state.
                /// </summary>
                public static readonly iColor DataText = new iColor(Black, iColors.Black);

                public static readonly iColor HeaderBackground = new iColor(iColors.Red_Dark, iColors.Red_Darkest);
                public static readonly iColor HeaderText = new iColor(iColors.White, iColors.Gray_Light);

                public static readonly iColor FormHeaderBackground_Code = (iColor)iColors.Black;
                public static readonly iColor FormHeaderText_Code = new iColor(iColors.White, iColors.Gray_Light);

                public static readonly iColor FormHeaderBackground_Name= new iColor(iColors.White, iColors.Gray_Light);
                public static readonly iColor FormHeaderText_Name = (iColor)iColors.Black;

            }

            public static class WeatherFR
            {
                /// <summary>
                /// Pairs the given color with a copy scaled to 60% per channel, with each product
                /// truncated by the int cast. The copy is opaque because the three-argument
                /// FromArgb sets alpha to 255, so any alpha in dayColor is dropped. For example,
                /// IFR's input (220,0,0) gives a second color of (132,0,0).
                /// </summary>
                private static iColor CreateColor(Color dayColor)
                {
                    // A channel of at most 255 scales to at most 153, so every result stays inside
                    // Color's 0 to 255 range.
                    Color bright = Color.FromArgb((int)(0.6f * dayColor.R), (int)(0.6f * dayColor.G), (int)(0.6f * dayColor.B));
                    return new iColor(dayColor, bright);
                }


                /// <summary>
                /// NotSet and Unknown are built from the same input, so they hold equal colors as
                /// two distinct iColor objects. Gray_Dark (80,80,80) gives a second color of
                /// (48,48,48).
                /// </summary>
                public static readonly iColor NotSet = CreateColor(iColors.Gray_Dark);
                public static readonly iColor Unknown = CreateColor(iColors.Gray_Dark);
                /// <summary>
                /// Each input is a four-argument iColor.FromArgb result cast to Color before
                /// scaling. VFR's (0,190,50) gives (0,114,30), MVFR's (30,115,255) gives
                /// (18,69,153) and LIFR's (220,0,220) gives (132,0,132).
                /// </summary>
                public static readonly iColor VFR = CreateColor((Color)iColor.FromArgb(0, 190, 50,255));
                public static readonly iColor MVFR = CreateColor((Color)iColor.FromArgb(30, 115, 255,255));
                public static readonly iColor IFR = CreateColor((Color)iColor.FromArgb(220, 0, 0, 255));
                public static readonly iColor LIFR = CreateColor((Color)iColor.FromArgb(220, 0, 220,255));

            }

        }


    }



}
