/*
 * Draws the ground-speed dial as a needle over a background image. Each render converts the
 * aircraft's speed from knots to miles or kilometres per hour, following the distance display
 * setting, and clamps it. The needle's target angle is set only when that value changes. The
 * needle then eases toward the target through an accelerated AnalogValue.
 */
using System;

namespace lorriRo.MapControls
{
    public class GroundSpeedInstrument : BaseGauge
    {
        public static GroundSpeedInstrument s_Instance;
        public static GroundSpeedInstrument Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new GroundSpeedInstrument();
                }
                return GroundSpeedInstrument.s_Instance;
            }
        }

        private GroundSpeedInstrument() : base("GroundSpeedInstrument_Background", InstrumentType.Speedometer)
        {
            // Seeds the needle from raw knots; the first OnRender converts to the display unit and
            // retargets if the result differs.
            _speedNow = CurrentState.Aircraft.Speed.Knots;
            _needleAngle = AnalogValue.CreateAccelerated("GSI", 0.42, 0.01);
            _MapKnotsToAngle();
        }


        AlphaBitmap _needleImage;
        AnalogValue _needleAngle;

        protected override void OnInitialize()
        {            
            _needleImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/Needle.png");
        }


        int _speedNow;
        /// <summary>
        ///  Determine the correct intermediate angle our needle just be
        /// </summary>
        void _MapKnotsToAngle()
        {            
            // Worked values: 200 gives 0 degrees, 100 gives -90, 0 gives -180 and the clamped top
            // of 350 gives 135.
            _needleAngle.TargetValue = MathUtil.DegreesToRadians((_speedNow - 200) * 0.9);    // our gauge is 360 degrees, where 0 = 200 and 360 = 600
        }


        protected override void OnRender()
        {
            int speed = CurrentState.Aircraft.Speed.Knots;
            if (CurrentState.Settings.DistanceDisplayMode != Distance.DisplayModeEnum.NauticalMiles)
            {
                if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)
                {
                    speed = (int)Math.Round(speed * 1.15077945);
                }
                else
                {
                    speed = (int)Math.Round(speed * Utilities.Geo.KilometerPerNautical);
                }
            }

            // The clamp also sets the lowest angle the needle can reach.
            speed = MathUtil.Clamp(speed, 0, 350);  // please...

            if (speed != _speedNow)
            {
                _speedNow = speed;
                _MapKnotsToAngle();
            }

            // Uses the eased CurrentValue, not the target, so the needle sweeps over several
            // frames. The eight-argument RotateImage adds 10 to the destination and works in the
            // 180-pixel area that starts 20 pixels inside Location.
            RotateImage(_needleImage, _needleAngle.CurrentValue, this.ScreenPixels, 10, 86.3F, 79.3F, 80.7F, false);
        }
    }
}
