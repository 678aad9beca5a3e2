/*
 * Holds a named pair of top and bottom iColors for a gradient, either given directly or derived
 * from a single colour.
 */
namespace lorriRo
{
    public class iGradientColor
    {
        public string Name;
        public iColor TopColor;
        public iColor BottomColor;

        public iGradientColor(string name, iColor topColor, iColor bottomColor)
        {
            Name = name;
            TopColor = topColor;
            BottomColor = bottomColor;
        }

        /// <summary>
        /// The top colour is brightened by 1 + gradientFactor and the bottom by 1 − gradientFactor,
        /// so 0.2 gives 1.2 and 0.8, separately for day and night. The pale value is applied only
        /// to the day top colour.
        /// </summary>
        public iGradientColor(string name, iColor color, float gradientFactor, float pale = 0)
        {
            var dayTopColor = ImageUtility.BrightenColor(color.DayColor, 1 + gradientFactor, 0, pale);
            var dayBotColor = ImageUtility.BrightenColor(color.DayColor, 1 - gradientFactor, 0, 0);
            var nightTopColor = ImageUtility.BrightenColor(color.NightColor, 1 + gradientFactor, 0, 0);
            var nightBotColor = ImageUtility.BrightenColor(color.NightColor, 1 - gradientFactor, 0, 0);
            Name = name;
            TopColor = new iColor(dayTopColor, nightTopColor);
            BottomColor = new iColor(dayBotColor, nightBotColor);
        }

        public override string ToString()
        {
            return $"Gradient['{Name}', Top={TopColor}, Bottom={BottomColor}]";
        }
    }
}
