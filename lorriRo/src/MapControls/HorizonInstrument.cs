/*
 * Draws an artificial horizon driven by pitch and roll from the gyro serial device.
 * InitializeControl picks the size-specific background name before BaseGauge loads it, and
 * OnInitialize then sets the geometry for that size and loads the shared sky and ground image.
 * Each render, OnBeforeRender moves linear AnalogValue targets to the gyro readings, draws the sky
 * and ground image turned by roll and shifted by pitch inside a clip rectangle, and adds an orange
 * roll tick. BaseGauge.Render then lays the background over this, and OnRender adds a
 * not-connected overlay when no gyro is attached.
 */
using System;
using System.Drawing;
using lorriRo.SKExtensions;
using SkiaSharp;

namespace lorriRo.MapControls
{
    public class HorizonInstrument : BaseGauge
    {
        /// <summary>
        /// Size-dependent geometry: the clip rectangle and pivot destination for the horizon image,
        /// the roll tick radii and the pixels moved per pitch base unit.
        /// </summary>
        private struct Offsets
        {
            public int srcCenterX;
            public int srcCenterY;
            public int destXY;
            public double PixelsPerPitchUnit;

            public int destStartX, destStartY, destWidth, destHeight;
            public int destCtrX, destCtrY;
            public double tickRadius1, tickRadius2;            
        }

        static HorizonInstrument s_Instance;
        /// <summary>
        /// Static and keyed by s_horizonImgPath, so gauges at the same size share one loaded image
        /// and a gauge at another size replaces it.
        /// </summary>
        static AlphaBitmap s_horizonImg;
        static string s_horizonImgPath;

        public static HorizonInstrument Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new HorizonInstrument();
                }
                return s_Instance;
            }
        }

        public override int MaxSize { get { return 2; } }
        public override bool CanChangeColor { get { return false; } }

        /// <summary>
        /// Protected so that EmergencyHorizonGauge can derive from it while the singleton covers
        /// the map gauge.
        /// </summary>
        protected HorizonInstrument()
            : base("Horizon_Background", InstrumentType.ArtificialHorizon)
        {
            _bgImageHasTransparency = true;

            _pitchUnits = AnalogValue.CreateLinear("Horizon-Pitch", 1);
            _rollUnits = AnalogValue.CreateLinear("Horizon-Roll", 1);
        }

        int _autoIncr = 1;

        public override void OnClick(String reason, MapControl mapControl, int x, int y)
        {
            // Only outside instrument configuration mode does a click open the AHRS alerts
            // settings at the click point and hide the emergency horizon window.
            if (!CurrentState.InstConfigMode)
            {
                lorriRo.Application.MainMenuController.SettingsMenu_AHRSAlerts(new SKPoint(x, y).ToSD());
                EmergencyHorizonGauge.Instance.Visible = false;   // hide it, if it's there
            }
        }

        public override void InitializeControl()
        {
            // A size index above 2 falls back to 0, which keeps the suffix lookup in range.
            if (this.Info.Size > 2)
            {
                this.Info.Size = 0;
            }
            String suffix = s_ImageSuffixes[this.Info.Size];
            // Set before base.InitializeControl, which loads this image and sets Size from it
            // before calling OnInitialize.
            _backImageName = "Horizon_Background" + suffix;

            base.InitializeControl();
        }

        AnalogValue _pitchUnits;
        AnalogValue _rollUnits;
        Offsets _offsets;

        protected override void OnInitialize()
        {
            String suffix = s_ImageSuffixes[this.Info.Size];
            if (Info.Size == 0) // small
            {
                _offsets = new Offsets()
                {
                    destStartX = 12, destStartY = 11, destWidth = 137, destHeight = 138,
                    destCtrX = 68, destCtrY = 68,
                    tickRadius1 = 50, tickRadius2 = 76,  PixelsPerPitchUnit = 0.1475
                };
            }
            else if (Info.Size == 1) // medium
            {
                _offsets = new Offsets()
                {
                    destStartX = 17,
                    destStartY = 15,
                    destWidth = 191,
                    destHeight = 193,
                    destCtrX = 94,
                    destCtrY = 95,
                    tickRadius1 = 70,
                    tickRadius2 = 100,
                    PixelsPerPitchUnit = 0.203125
                };
            }
            else // large
            {
                _offsets = new Offsets()
                {
                    destStartX = 22, destStartY = 20, destWidth = 231, destHeight = 235,
                    destCtrX = 115, destCtrY = 117,
                    tickRadius1 = 90, tickRadius2 = 117, PixelsPerPitchUnit = 0.25
                };
            }

            string hImg = Constants.ImagesDir + "Instruments/Horizon_GroundSky" + suffix + ".png";
            // Reloaded only when nothing is loaded yet or the size has changed the path.
            if ((s_horizonImg == null) || (hImg != s_horizonImgPath))
            {
                s_horizonImgPath = hImg;
                s_horizonImg = new AlphaBitmap(hImg);
            }

            _offsets.srcCenterX = (s_horizonImg.Width - 1) / 2;
            _offsets.srcCenterY = (s_horizonImg.Height - 1) / 2;

            // Size already holds the background image's dimensions here, because BaseGauge sets it
            // before calling OnInitialize.
            _offsets.destXY = ((this.Size.Width - 1) / 2);
        }


        static String[] s_ImageSuffixes = { "_VSM", "_SM", "" };

        // to determine if we need a re-render
        int _lastPitch;
        int _lastRoll;

        public override bool IsDirty
        {
            get
            {
                // This only applies while a gyro is attached. A pitch or roll that changed since
                // the last check marks the gauge dirty, and so does an eased value still short of
                // its target, so redraws go on until the animation settles.
                if (lorriRo.SerialDevices.GyroController.Instance.IsAttached)
                {
                    if ((_lastPitch != lorriRo.SerialDevices.GyroController.Instance.Pitch) ||
                        (_lastRoll != lorriRo.SerialDevices.GyroController.Instance.Roll) ||
                        (_pitchUnits.TargetValue != _pitchUnits.CurrentValue) ||
                        (_rollUnits.TargetValue != _rollUnits.CurrentValue))
                    {
                        _lastPitch = lorriRo.SerialDevices.GyroController.Instance.Pitch;
                        _lastRoll = lorriRo.SerialDevices.GyroController.Instance.Roll;
                        IsDirty = true;
                    }
                }
                return base.IsDirty;
            }
            set
            {
                base.IsDirty = (value != false);
            }
        }

        protected override void OnBeforeRender()
        {
            try
            {
                if (lorriRo.SerialDevices.GyroController.Instance != null)
                {
                    // Gyro readings are scaled by 16 into Angle base units; for example, a pitch
                    // of 10 targets 160.
                    _pitchUnits.TargetValue = (double)lorriRo.SerialDevices.GyroController.Instance.Pitch * 16;
                    _rollUnits.TargetValue = (double)lorriRo.SerialDevices.GyroController.Instance.Roll * 16;
                }
                // Truncated to int because the Angle is built from whole base units.
                Angle pitch = Angle.FromBaseUnits((int)_pitchUnits.CurrentValue);
                Angle roll = Angle.FromBaseUnits((int)_rollUnits.CurrentValue);

                // Pitch moves the pivot up the source image by PixelsPerPitchUnit per base unit,
                // so the image is drawn lower by that amount. At the large size, 160 units * 0.25
                // = 40 pixels. RotateImage turns the pivot with the image, so the shift follows
                // the rolled axis rather than the screen's vertical.
                int srcLeftSkyX = _offsets.srcCenterX;            // we always keep the image centered horizontally so it can spin
                // we reverse the direction of pitch autoPitchAdjust, so we can allow for nose-up pitch = down on the image
                int srcLeftSkyY = _offsets.srcCenterY - 1 - (int)Math.Round(_offsets.PixelsPerPitchUnit * pitch.BaseUnits);

                int destXY = _offsets.destXY;
                // Clipped to the destStart rectangle so the turned and shifted image stays inside
                // the gauge face. With clipIt set, RotateImage saves and restores the canvas
                // instead of resetting its matrix.
                RotateImage(s_horizonImg, roll.InRadians(), ScreenPixels, srcLeftSkyX, srcLeftSkyY, 

                    _offsets.destCtrX, _offsets.destCtrY, 
                    Location.X + _offsets.destStartX, Location.Y + _offsets.destStartY, _offsets.destWidth, _offsets.destHeight, 
                    clipIt: true);

                // The roll tick runs from tickRadius1 to tickRadius2 out from the centre. Angle 0
                // points to 12 o'clock and positive roll turns clockwise; for example, 30 degrees
                // at the large size starts 45 pixels right of and 77 above the centre.
                double cosRoll = roll.CosOf();
                double sinRoll = roll.SinOf();

                var origin = new SKPoint(Location.X + destXY + 1, Location.Y + destXY);
                SKPoint startPt = new SKPoint();
                Double tr12 = _offsets.tickRadius1;
                startPt.X = origin.X + (int)(tr12 * sinRoll);
                startPt.Y = origin.Y - (int)(tr12 * cosRoll);

                SKPoint endPt = new SKPoint();
                Double tr22 = _offsets.tickRadius2;
                endPt.X = origin.X + (int)(tr22 * sinRoll);
                endPt.Y = origin.Y - (int)(tr22 * cosRoll);
                ScreenPixels.DrawLine(startPt, endPt, _tickPaint);
            }
            catch (Exception err)
            {
                // Failures are logged and swallowed, so Render still draws the background and
                // calls OnRender for this frame.
                Log.ErrorLimited("HorizonGauge.OnBeforeRender() - exception: {0}", err);
            }
        }

        /// <summary>
        /// Runs after Render has drawn the background, so the not-connected image is drawn on top,
        /// centred on the gauge.
        /// </summary>
        protected override void OnRender()
        {
            base.OnRender();
            if (!lorriRo.SerialDevices.GyroController.Instance.IsAttached)
            {
                // Loaded on first need and kept for later frames.
                if (_notConnectedImage == null)
                {
                    _notConnectedImage = new AlphaBitmap(Constants.ImagesDir + "Instruments/HorizonInstrument_NotConnected.png");
                }
                int offsetX = (this.Size.Width - _notConnectedImage.Width) / 2;
                int offsetY = (this.Size.Height - _notConnectedImage.Height) / 2;
                _notConnectedImage.TransparentColor = InstrDefaultTransparentColor;
                ScreenPixels.DrawBitmap(this._notConnectedImage.Bitmap,
                    Location.X + offsetX, Location.Y + offsetY, _imgPaint);
            }
        }

        AlphaBitmap _notConnectedImage;

        static SKPaint _tickPaint = new SKPaint()
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 5,
            Color = new SKColor(0xFF, 0x65, 0x00),
            IsAntialias = true
        };

        /// <summary>
        /// A separate copy of the low filter-quality paint, because the one in BaseGauge is private
        /// to that class.
        /// </summary>
        static SKPaint _imgPaint = new SKPaint() { FilterQuality = SKFilterQuality.Low };
    }
}
