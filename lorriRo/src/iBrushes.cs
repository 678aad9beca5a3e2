using static lorriRo.UI;
#if NETFX_CORE
using BrushType = Microsoft.UI.Xaml.Media.SolidColorBrush;
using ColorType = Windows.UI.Color;
using BorderThickness = Microsoft.UI.Xaml.Thickness;
#elif DROID
using Microsoft.Maui.Platform;
using System.Drawing;
using SkiaSharp;
#elif MACCATALYST
using System.Drawing;
using SkiaSharp;
using Microsoft.Maui.Platform;
using CoreGraphics;
#elif MONOMAC
using System.Drawing;
using SkiaSharp;
using CoreGraphics;
#elif __IOS__
using Microsoft.Maui.Platform;
using System.Drawing;
using SkiaSharp;
using CoreGraphics;
#elif NETCOREAPP
using Microsoft.Maui.Graphics;
#else
#endif

namespace lorriRo
{
    internal class iBrushes
    {
        public iBrushes() { }

        public static iBrush DefaultTransparent = iBrush.Create(iColors.DefaultTransparent);

        public static iBrush PanelBackground = iBrush.Create(iColors.UI.PanelBackground);  // = Ablk2
        public static iBrush Black = iBrush.Create(iColors.Black);  // Black
        public static iBrush Blue = iBrush.Create(iColors.Blue);  // Blue

        public static iBrush Blue_Dark = iBrush.Create(iColors.Blue_Dark);  // Blue_Dark
        public static iBrush Blue_Darker = iBrush.Create(iColors.Blue_Darker);  // Blue_Darker
        public static iBrush BlueGreen_Lightest = iBrush.Create(iColors.BlueGreen_Lightest);  // MintCream
        public static iBrush Water = iBrush.Create(iColors.Map.Water);
        public static iBrush Ice_Light = iBrush.Create(iColors.Map.Ice_Light);  // Ice
        public static iBrush Gray = iBrush.Create(iColors.Gray);  // Gray
        public static iBrush Gray_Dim = iBrush.Create(iColors.Gray_Dim);  // Gray_Dim
        public static iBrush Gray_Dark = iBrush.Create(iColors.Gray_Dark);  // Gray_Dark
        public static iBrush Gray_Darker = iBrush.Create(iColors.Gray_Darker);  // Gray_Darker
        public static iBrush Gray_Darker2 = iBrush.Create(iColors.Gray_Darker2);  // Gray_Darker2
        public static iBrush Gray_Light = iBrush.Create(iColors.Gray_Light);  // LightGray
        public static iBrush Gray_Lighter = iBrush.Create(iColors.Gray_Lighter);  // Gray_Lighter
        public static iBrush Gray_Lighter2 = iBrush.Create(iColors.Gray_Lighter2);  // Gray_Lighter2
        public static iBrush Gray_Lightest = iBrush.Create(iColors.Gray_Lightest);  // Gray_Lightest
        public static iBrush Green = iBrush.Create(iColors.Green);  // LimeGreen        
        public static iBrush Green_Dark = iBrush.Create(iColors.Green_Dark);  // Green_Dark
        public static iBrush Green_Darker = iBrush.Create(iColors.Green_Darker);  // Green_Darker
        public static iBrush Green_DarkDim = iBrush.Create(iColors.Green_DarkDim);  // Green_DarkDim
        public static iBrush Green_Light = iBrush.Create(iColors.Green_Lighter);  // Green_Light
        public static iBrush Green_Lighter2 = iBrush.Create(iColors.Green_Lighter2);  // Green_Lighter2
        public static iBrush Green_LighterPale = iBrush.Create(iColors.Green_LighterPale);  // Green_LighterPale
        public static iBrush Green_LightestPale = iBrush.Create(iColors.Green_LightestPale);  // Green_LightestPale
        public static iBrush Magenta = iBrush.Create(iColors.Magenta);  // Fuchsia
        public static iBrush Orange = iBrush.Create(iColors.Orange);  // Orange
        public static iBrush Orange_Dark = iBrush.Create(iColors.Orange_Dark);  // Orange_Dark
        public static iBrush Orange_Darkest = iBrush.Create(iColors.Orange_Darkest);  // Orange_Darkest
        public static iBrush Orange_Lightest = iBrush.Create(iColors.Orange_Lightest);  // Orange_Lightest
        public static iBrush Purple = iBrush.Create(iColors.Purple);  // Purple
        public static iBrush Purple_Dark = iBrush.Create(iColors.Purple_Dark);  // Purple
        public static iBrush Purple_Dark2 = iBrush.Create(iColors.Purple_Dark2);  // Purple
        public static iBrush Red = iBrush.Create(iColors.Red);  // Red
        public static iBrush Red_Dim = iBrush.Create(iColors.Red_Dim);  // Red
        public static iBrush Red_Dark = iBrush.Create(iColors.Red_Dark);  // Red_Dark
        public static iBrush Red_Darker = iBrush.Create(iColors.Red_Darker);  // Red_Darker
        public static iBrush Red_Pale = iBrush.Create(iColors.Red_Pale);  // Red_Pale
        public static iBrush Red_Paler = iBrush.Create(iColors.Red_Paler);  // Red_Paler
        public static iBrush Tan = iBrush.Create(iColors.Tan);  // Tan
        public static iBrush White = iBrush.Create(iColors.White);  // White
        public static iBrush YellowBrown = iBrush.Create(iColors.YellowBrown);  // Tan
        public static iBrush Yellow = iBrush.Create(iColors.Yellow);  // Yellow
        public static iBrush Yellow_Dark = iBrush.Create(iColors.Yellow_Dark);  // Dark+Yellowish
        public static iBrush Yellow_Pale = iBrush.Create(iColors.Yellow_Pale);  // Pale+Yellow
        public static iBrush YellowGreen_Light = iBrush.Create(iColors.YellowGreen_Light);  // YellowGreen
        public static iBrush Green_PlaneIcon = iBrush.Create(iColors.Green_PlaneIcon);  // Plane green (indicator for Plane Profile Planning)

        public static class UI
        {
            public static iBrush FormTitleBarBackground = iBrush.Create(iColors.UI.FormTitleBarBackground);  // Dark Gray
            public static iBrush InsetPanelBackground = iBrush.Create(iColors.UI.InsetPanelBackground);  // Inset 1
            public static iBrush TextBoxBackground = iBrush.Create(iColors.UI.TextBoxBackground);  // White
            public static iBrush TextBoxBackground_Disabled = iBrush.Create(iColors.UI.TextBoxBackground_Disabled);  // Gray
            public static iBrush TextBoxBackground_Focused = iBrush.Create(iColors.UI.TextBoxBackground_Focused);  // Tan
        }
    }
}
