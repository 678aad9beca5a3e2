/*
 * An image button whose draw callback passes its graphics, bitmap, position and current Metar to a
 * wind barb renderer sized by the given circle radius and line length.
 */
using lorriRo.Forms;

namespace lorriRo.Controls
{
	class WindBarbDisplay : iDynamicImageButton
	{
		public static Distance SearchDistance = Distance.FromNauticalMiles(1);
		public Weather.WindBarbRenderer _renderer;
		public Weather.Metar Metar;
		public WindBarbDisplay(System.Drawing.Rectangle rect, iBrush backgroundBrush, int circleRadius, int lineLength)
			: base(rect, backgroundBrush, null)
		{
			this.DrawMethod = _DrawMethod;
			_renderer = new Weather.WindBarbRenderer(circleRadius, lineLength);
		}

		private void _DrawMethod(iControl ctrl, Graphics g, Bitmap bitmap, System.Drawing.Point pos)
		{
			_renderer.Draw(g, bitmap, pos, this.Metar);
		}
	}
}
