/*
 * Holds a day and a night anti-aliased fill SKPaint, each built once from an iColor, and returns
 * the one matching CurrentState.IsNightMode on each read. Both paints are fully opaque, because
 * they are built from the RGB-only SK colours.
 */
using SkiaSharp;

namespace lorriRo
{
    public class iFillPaint
    {
        public SKPaint DayPaint;
        public SKPaint NightPaint;

        public SKPaint CurrentPaint
        {
            get
            {
                var returnValue = CurrentState.IsNightMode ?
                    NightPaint :
                    DayPaint;
                return returnValue;
            }
        }

        public iFillPaint(iColor color)
        {
            DayPaint = _CreatePaint(color.SKDayColor);
            NightPaint = _CreatePaint(color.SKNightColor);
        }

        private SKPaint _CreatePaint(SKColor color)
        {
            return new SKPaint() { Color = color, IsStroke = false, IsAntialias = true };
        }
    }
}
