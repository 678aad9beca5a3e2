/*
 * Draws a vertical-speed gauge through one lazily created shared instance. The needle image is
 * rotated by an angle derived from the climb rate in feet per minute, and the target angle is
 * recomputed only when the clamped rate changes.
 */
using System;

namespace lorriRo.MapControls
{
	public class VerticalSpeedGauge : BaseGauge
	{
		public static VerticalSpeedGauge s_Instance;

		public static VerticalSpeedGauge Instance
		{
			get
			{
				if (s_Instance == null)
					s_Instance = new VerticalSpeedGauge();
				return s_Instance;
			}
		}

		public override bool CanChangeColor
		{
			get { return false; }
		}

		private AlphaBitmap _needleImage;
		private AnalogValue _needleAngle;
		private int _fpmNow;

		private VerticalSpeedGauge() : base("VerticalSpeedInstrument_Background", InstrumentType.VerticalSpeedometer)
		{
			_fpmNow = CurrentState.Aircraft.VerticalSpeed.FPM;
			_needleAngle = AnalogValue.CreateAccelerated("VertSpd", 0.42, 0.010);
			_MapKnotsToAngle();
		}

		protected override void OnInitialize()
		{
			_needleImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/Needle.png");
		}

		private void _MapKnotsToAngle()
		{
			const int FIRST_BAR = 1250;
			const double CONVERSION_FACTOR = 0.072;

			// Angle in degrees is (fpm − 1250) × 0.072, converted to radians: 1250 fpm sits at 0
			// degrees and 0 fpm at −90 degrees.
			_needleAngle.TargetValue = ((_fpmNow - FIRST_BAR) * CONVERSION_FACTOR * (Math.PI / 180));
		}

		protected override void OnRender()
		{
			int fpm = CurrentState.Aircraft.VerticalSpeed.FPM;
			// With the clamp at ±2400 fpm the needle turns from -262.8 to +82.8 degrees, so the ends
			// of the scale never overlap.
			fpm = MathUtil.Clamp(fpm, -2400, 2400);
			if (fpm != _fpmNow)
			{
				_fpmNow = fpm;
				_MapKnotsToAngle();
			}

			// Renders the AnalogValue's CurrentValue, not the target set above.
			RotateImage(_needleImage, _needleAngle.CurrentValue, ScreenPixels, 10, 86.3f, 81, 83);
		}
	}
}
