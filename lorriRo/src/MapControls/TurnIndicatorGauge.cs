/*
 * Draws a turn-rate gauge through one lazily created shared instance. The needle image is rotated
 * by an angle derived from the aircraft's turn rate in degrees per minute, and the target angle is
 * recomputed only when the clamped rate changes.
 */
using System;

namespace lorriRo.MapControls
{
	public class TurnIndicatorGauge : BaseGauge
	{
		public static TurnIndicatorGauge s_Instance;

		public static TurnIndicatorGauge Instance
		{
			get
			{
				if (s_Instance == null)
					s_Instance = new TurnIndicatorGauge();
				return s_Instance;
			}
		}

		public override bool CanChangeColor
		{
			get { return false; }
		}

		private AlphaBitmap _needleImage;
		private AnalogValue _needleAngle;
		private int _dpmNow; // degress-per-minute

		private TurnIndicatorGauge() : base("TurnIndicatorInstrument_Background", InstrumentType.TurnRateIndicator)
		{
			_dpmNow = CurrentState.Aircraft.TurnRateDPM;
			_needleAngle = AnalogValue.CreateAccelerated("TurnIndicator", 0.42, 0.010);
			_MapKnotsToAngle();
		}

		protected override void OnInitialize()
		{
			_needleImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/TurnIndicatorAircraft.png");
		}

		/// <summary>
		/// Target angle is the rate times 0.1333 degrees, converted to radians; at the 360 dpm
		/// clamp that is 48 degrees, about 0.838 radians.
		/// </summary>
		private void _MapKnotsToAngle()
		{
			// 30dpm fit within 4 degrees
			_needleAngle.TargetValue = ((_dpmNow * .13333333333333333) * (Math.PI / 180));
		}

		protected override void OnRender()
		{
			int dpm = CurrentState.Aircraft.TurnRateDPM;
			dpm = MathUtil.Clamp(dpm, -360, 360);
			if (dpm != _dpmNow)
			{
				_dpmNow = dpm;
				_MapKnotsToAngle();
			}

			// Draws the AnalogValue's CurrentValue rather than its TargetValue, so the drawn angle
			// comes from that object, not directly from the rate.
			RotateImage(_needleImage, _needleAngle.CurrentValue, ScreenPixels, 74, 35, 83, 82, Location.X + 28, Location.Y + 30, 170, 170);

		}
	}
}
