/*
 * Draws a three-needle altimeter from one lazily created instance. Each render reads the ownship
 * report's indicated altitude, or the aircraft state altitude when that is invalid, and recomputes
 * the needle angles in radians only when the whole-feet value changes. The two faster needles move
 * through linear AnalogValue ramps that the shared timer steps toward their targets in 20
 * increments, while the ten-thousand needle is set directly.
 */
namespace lorriRo.MapControls
{
    public class AltimeterGauge : BaseGauge
    {
        public static AltimeterGauge Instance { get
        {
            if (s_Instance == null)
                s_Instance = new AltimeterGauge();
            return s_Instance;
        } }
        public static AltimeterGauge s_Instance;
        /// <summary>
        /// One-shot request, cleared by the next render, that jumps both animated needles straight
        /// to their targets instead of ramping.
        /// </summary>
        public static bool SnapToCurrentState;

        private AlphaBitmap _longNeedleImage;
        private AlphaBitmap _centerDot;
        private AnalogValue _longNeedleAngle;

        private AlphaBitmap _shortNeedleImage;
        private AnalogValue _shortNeedleAngle;


        private AlphaBitmap _needle10kImage;
        private double _needle10KAngle; // this one doesn't need animation

        private int _feetNow;

        private AltimeterGauge() : base("Altimeter_Background", InstrumentType.Altimeter)
        {
            _feetNow = CurrentState.Aircraft.Altitude.Feet;
            // The first target set here is applied without animation, because a new linear
            // AnalogValue has no previous target.
            _longNeedleAngle = AnalogValue.CreateLinear("Altimeter-Long", 20);
            _shortNeedleAngle = AnalogValue.CreateLinear("Altimeter-Short", 20);
            _MapKnotsToAngle();
        }
        public override bool CanChangeColor => false;
        protected override void OnInitialize()
        {
            _longNeedleImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/Needle.png");
            _shortNeedleImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/ShortNeedle.png");
            _needle10kImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/AltimeterNeedle10k.png");
            _centerDot = new AlphaBitmap(Constants.ImagesDir + "Instruments/GreenDot.png");
        }
        private void _MapKnotsToAngle()
        {
            // Degrees per foot times pi/180: 1,000 ft is one turn of the long needle, 10,000 ft
            // one turn of the short one and 100,000 ft one turn of this one. At 2,500 ft they sit
            // at 900, 90 and 9 degrees.
            _needle10KAngle = (_feetNow * 0.0036 * 0.017453292519943295);
            _shortNeedleAngle.TargetValue = (_feetNow * 0.036 * 0.017453292519943295);
            _longNeedleAngle.TargetValue = (_feetNow * 0.36 * 0.017453292519943295);
        }
        protected override void OnRender()
        {
            Altitude alt = Adsb.Messages.OwnshipReport.Current.IndicatedAltitude;
            int newFeet = alt.IsValid ? alt.Feet : CurrentState.Aircraft.Altitude.Feet;
            if (newFeet != _feetNow)
            {
                _feetNow = newFeet;
                _MapKnotsToAngle();
            }

            if (SnapToCurrentState)
            {
                SnapToCurrentState = false;
                _shortNeedleAngle.SnapToTarget();
                _longNeedleAngle.SnapToTarget();
            }
            RotateImage(_needle10kImage, _needle10KAngle, ScreenPixels, 13, 103, 101, 102, Location.X + 10, Location.Y + 10, 210, 210, false);
            RotateImage(_shortNeedleImage, _shortNeedleAngle.CurrentValue, ScreenPixels, 13, 61, 81, 82, false);
            RotateImage(_longNeedleImage, _longNeedleAngle.CurrentValue, ScreenPixels, 10, 86.3f, 81, 82, false);
            // The center dot appears only while the reported indicated altitude is valid.
            if (alt.IsValid)
                RotateImage(_centerDot, 0.0f, ScreenPixels, 8, 8, 81, 82, false);
        }
    }

}
