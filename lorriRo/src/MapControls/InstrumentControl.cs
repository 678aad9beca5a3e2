/*
 * Abstract base for the fixed-position data tiles drawn on the map screen, plus a static factory
 * that keeps one instance per instrument type. Each subclass supplies its value and unit through
 * GetInstrumentText. Render compares them with the last drawn pair, fits fonts by shrinking them
 * when needed, then paints the frame, the label, the value and the unit into an overlay bitmap.
 * InitializeControl must run before Render, because it loads the colored frame, sets Size from it
 * and binds _finalImage to a cached overlay layer. Static state is shared by all instruments: the
 * frame and overlay caches, the text palettes and the single selected instrument. In config mode a
 * drag moves draggable instruments on a 10-pixel grid, and the Visible getter calls
 * ApplyVisibility only when the computed visibility changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SkiaSharp;
using lorriRo.Vision3D;

namespace lorriRo.MapControls
{
    /// <summary>
    /// Base class for any time of Instrument that appears at a fixed place
    /// on the map-screen
    /// </summary>
    public abstract class InstrumentControl : MapControl
    {
        /// <summary>
        /// When this is set to true, all instruments despite visibility, are hidden <br />
        /// This is to prevent all instruments from rendering on capturing screen shots
        /// </summary>
        public static bool HideAllInstruments = false;
        /// <summary>
        /// Red 2-pixel stroke shared by every instrument and used by _DrawSelectedOutline to frame
        /// the selected one.
        /// </summary>
        static SKPaint _selectedOutlinePaint = new SKPaint
        {
            FilterQuality = SKFilterQuality.Low,
            Color = SKColors.Red,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f
        };

        /// <summary>
        /// Bitmap of the overlay layer that Render paints into. It is set only in
        /// InitializeControl, so Render depends on that call having happened first.
        /// </summary>
        protected AlphaBitmap _finalImage;

        /// <summary>
        /// If the instrument has an owner, this the instrument info from the controlling owner. See <see cref="InstrumentControl.Owner"/>
        /// </summary>
        public InstrumentInfo Info = null;
        Point _mouseDownOffset;

        /// <summary>
        /// Caption drawn centered along the top strip of the frame, above the value.
        /// </summary>
        public abstract string LabelText { get;  }
        public abstract string InstrumentName { get; }

        /// <summary>
        /// Subclasses write the value into text and an optional unit into subText. Render passes
        /// both in as empty strings and compares the results with the previous call to decide
        /// whether the layout must be recomputed.
        /// </summary>
        public abstract void GetInstrumentText(ref string text, ref string subText);

        /// <summary>
        /// _hasEnteredVisible guards the Visible getter against re-entry while ApplyVisibility
        /// runs. _wasVisible holds the last computed visibility and also backs IsActive.
        /// </summary>
        bool _hasEnteredVisible, _wasVisible;
        /// <summary>
        /// Frames loaded once per color and shared by all instruments, one dictionary for small
        /// tiles and one for large. Both are created by the first InitializeControl call and filled
        /// lazily by _GetFrame.
        /// </summary>
        private static Dictionary<InstrumentColor, AlphaBitmap> s_frames;
        private static Dictionary<InstrumentColor, AlphaBitmap> s_framesLG;

        /// <summary>
        /// Both arrays are indexed by (int)Info.Color and have six entries, so indexing them
        /// assumes color values 0 through 5.
        /// </summary>
        private static iColor[] s_TextColors;
        private static iColor[] s_LabelColors;

        /// <summary>
        /// At most one instrument is selected at a time across the whole screen. It changes only
        /// through the SelectedInstrument setter.
        /// </summary>
        private static InstrumentControl s_SelectedInstrument;

        /// <summary>
        /// Both are recorded at mouse-down: the press point with the instrument's Location added,
        /// and the instrument's Location itself. Drag offsets are measured against these values.
        /// </summary>
        Point _mouseDownLocation;
        Point _mouseDownInstrLocation;

        /// <summary>
        /// _isDraggingNow latches once the movement threshold is crossed. _easyDragTime is the
        /// moment after which the threshold drops to 5 pixels.
        /// </summary>
        bool _isDraggingNow;
        Time _easyDragTime;

        /// <summary>
        /// One instance per type, reused by CreateByType. A null entry is stored when creation
        /// fails and is retried on the next request.
        /// </summary>
        private static Dictionary<InstrumentType, InstrumentControl> s_Instruments = new Dictionary<InstrumentType, InstrumentControl>();


        /// <summary>
        /// Overlay layers keyed by instrument Name, with separate caches for size 0 and larger
        /// sizes. Switching an instrument's size therefore yields a layer whose bitmap matches the
        /// other frame's dimensions.
        /// </summary>
        private static Dictionary<string, ImageLayerManager.ImageLayer> _smallOverlayCache = new Dictionary<string, ImageLayerManager.ImageLayer>();
        private static Dictionary<string, ImageLayerManager.ImageLayer> _largeOverlayCache = new Dictionary<string, ImageLayerManager.ImageLayer>();


        /// <summary>
        /// The last drawn value, unit and size, used by Render to detect changes, and below them
        /// the computed text positions and fonts that are reused when only a repaint is needed.
        /// </summary>
        private string _lastText = null;
        private string _lastAltText = null;
        private int _lastTextSize = -1;
        private Point _mainTextStart;
        private Point _subTextStart;
        private iFont _mainFont;
        private iFont _subFont;

        /// <summary>
        /// Builds the palettes. The value color is the light info color for the first and last
        /// entries and black for the four in between, while every label uses the same gray.
        /// </summary>
        static InstrumentControl()
        {
            iColor labelColor = iColors.Black;
            iColor infoColor1 = new iColor(iColors.White, iColors.Gray_MedLight);
            iColor labelColor2 = new iColor(iColors.Gray_Lighter3, iColors.Gray);
            iColor infoColor2 = iColors.Gray_Darker;

            s_TextColors = new iColor[] { infoColor1, labelColor, labelColor, labelColor, labelColor, infoColor1 };
            s_LabelColors = new iColor[] { labelColor2, labelColor2, labelColor2, labelColor2, labelColor2, labelColor2 };
        }

        /// <summary>
        /// Subclasses can override this to draw onto something other than the aviation map's screen
        /// pixels.
        /// </summary>
        protected virtual iSKCanvas ScreenPixels
        {
            get
            {
                return CurrentState.AviationMap.ScreenPixels;
            }
        }

        /// <summary>
        /// Draws nothing unless this instrument is the selected one. Otherwise it strokes a
        /// rectangle of the current Size at LocationSK.
        /// </summary>
        protected void _DrawSelectedOutline(SKCanvas canvas)
        {
            if (!this.IsSelected)
            {
                return;
            }

            SKPoint location = this.LocationSK;
            canvas.DrawRect(iRect.Create(location.X, location.Y, (float)this.Size.Width, (float)this.Size.Height), _selectedOutlinePaint);
        }

        public static InstrumentControl SelectedInstrument
        {
            get
            {
                return s_SelectedInstrument;
            }
            // Assigning the current value again does nothing. The previous instrument is marked
            // dirty and notified so its highlight disappears, and the new one is re-initialized
            // and marked dirty so its highlight is drawn on the next Render.
            set
            {
                if (s_SelectedInstrument == value)
                {
                    return;
                }

                if (s_SelectedInstrument != null)
                {
                    s_SelectedInstrument.IsDirty = true;
                    s_SelectedInstrument.OnDeselectedInConfigMode();
                }

                Log.Info("InstrConfig.SelectedInstrument.Set(): {0} => {1}", s_SelectedInstrument, value);

                s_SelectedInstrument = value;

                if (s_SelectedInstrument != null)
                {
                    s_SelectedInstrument.InitializeControl();
                    s_SelectedInstrument.IsDirty = true;
                }
            }
        }
        public bool IsSelected
        {
            get
            {
                return s_SelectedInstrument == this;
            }
        }

        public Action<Point> ShowOptions { get; protected set; }

        /// <summary>
        /// Snapshots the positions used by OnMouseMove and resets drag state. The 300 ms window
        /// keeps a larger movement threshold for taps that wobble. A press on an instrument that
        /// was not already selected clears ClickInConfigExpiration.
        /// </summary>
        public override void OnMouseDown(MapControl mapControl, int x, int y)
        {
            bool isAlreadySelected = this.IsSelected;

            this._mouseDownInstrLocation = Location;
            this._mouseDownLocation = new Point(x + Location.X, y + Location.Y);
            this._isDraggingNow = false;
            this._easyDragTime = Time.ApplicationTime + Time.FromMilliseconds(300);
            base.OnMouseDown(mapControl, x, y);
            if (!isAlreadySelected)
            {
                this.ClickInConfigExpiration = Time.Null;
            }
        }
        /// <summary>
        /// Dragging starts only after the pointer has moved far enough in either axis. Within the
        /// first 300 ms that distance is 30 pixels on compact layouts or 40 otherwise, and after
        /// that it is 5. For example, a 12-pixel move at 200 ms does not start a drag, while the
        /// same move at 400 ms does.
        /// </summary>
        public override void OnMouseMove(MapControl mapControl, int x, int y)
        {
            base.OnMouseMove(mapControl, x, y);

            // IsDraggable is false by default, so the base class never moves an instrument unless
            // a subclass opts in.
            if (this.IsDraggable == false)
            {
                return;
            }


            int xDiff = x - _mouseDownLocation.X;
            int yDiff = y - _mouseDownLocation.Y;
            bool isDraggingNow = _isDraggingNow;
            if (isDraggingNow == false)
            {
                int maxDiffRequired = Constants.IsCompactLayout ? 30 : 40;
                if (Time.ApplicationTime >= _easyDragTime)
                {
                    maxDiffRequired = 5;
                }
                if (Math.Abs(xDiff) >= maxDiffRequired || Math.Abs(yDiff) >= maxDiffRequired)
                {
                    isDraggingNow = true;
                    _isDraggingNow = true;
                }
            }

            if (isDraggingNow == false)
            {
                return;
            }

            // The offset is applied to the position at press time rather than the current
            // position, so repeated move events do not accumulate error.
            Point newPos = _mouseDownInstrLocation;
            newPos.X += xDiff;
            newPos.Y += yDiff;

            // Snap to 10 pixel units
            newPos.X = 10 * (newPos.X / 10);
            // Integer division truncates toward zero, so 137 becomes 130 and -7 becomes 0 before
            // clamping.
            newPos.Y = 10 * (newPos.Y / 10);

            // Now clamp.
            newPos.X = MathUtil.Clamp(newPos.X, 0, Constants.Width - this.Size.Width);
            // Keeps the whole tile on screen: x stays between 0 and Width minus the tile width,
            // and y follows the same rule with the heights.
            newPos.Y = MathUtil.Clamp(newPos.Y, 0, Constants.Height - this.Size.Height);

            // The next click is disqualified only when the tile actually moved, so a press that
            // stays on the same grid cell still counts as a click.
            if (newPos != this.Location)
            {
                this.IsNextClickDisqualified = true;
                this.Location = newPos;
                this.IsDirty = true;
            }
        }



        /// <summary>
        /// Returns the cached instance when one exists. Otherwise it creates one and caches it,
        /// including a null result, which the cc == null test retries next time.
        /// </summary>
        public static InstrumentControl CreateByType(InstrumentType infoType)
        {
            // The control can be NULL because sometimes it's an efis-only control
            InstrumentControl cc = null;
            if (!s_Instruments.TryGetValue(infoType, out cc) || cc == null)
            {
                cc = _CreateByType(infoType);
                s_Instruments[infoType] = cc;
            }
            return cc;
        }

        /// <summary>
        /// Most types get a new object, but several return shared Instance objects, so CDI and HSI
        /// yield the very same control. An unlisted type throws.
        /// </summary>
        public static InstrumentControl _CreateByType(InstrumentType type)
        {
            // These three types require EFIS, so while EFIS is disabled the method logs an error
            // and returns null instead of creating them.
            if (!EFIS.Instance.IsEnabled && (type == InstrumentType.View3D || type == InstrumentType.EfisToggle || type == InstrumentType.AirTemp))
            {
                Log.Error("BaseInstr.CreateByType() - not supported: {0}", type);
                return null;
            }

            switch (type)
            {
                case InstrumentType.Altitude: return new AltitudeInstrument();
                case InstrumentType.AltitudeAGL: return new AltitudeAGLInstrument();
                case InstrumentType.FlightTime: return new FlightTimeInstrument();
                case InstrumentType.Course: return new CourseInstrument();
                case InstrumentType.Speed: return new SpeedInstrument();
                case InstrumentType.FixQuality: return new FixQualityInstrument();
                case InstrumentType.Bearing: return new BearingInstrument();
                case InstrumentType.BearingFinal: return new BearingFinalInstrument();
                case InstrumentType.Turn: return new TurnInstrument();
                case InstrumentType.TurnTimer: return new TurnTimerInstrument();
                case InstrumentType.XTE: return new XTE_Instrument();
                case InstrumentType.VMG: return new VMG_Instrument();
                case InstrumentType.CourseTape: return new CourseTapeControl();
                case InstrumentType.NewCourseTape: return new CourseTapeControl2();
                case InstrumentType.ETAFinal: return new ETAFinalInstrument();
                case InstrumentType.ETAWaypoint: return new ETAWaypointInstrument();
                case InstrumentType.ETEFinal: return new ETEFinalInstrument();
                case InstrumentType.ETEWaypoint: return new ETEWaypointInstrument();
                case InstrumentType.Waypoint: return new WaypointNameInstrument();
                case InstrumentType.Final: return new FinalNameInstrument();
                case InstrumentType.DistFinal: return new DistFinalInstrument();
                case InstrumentType.DistWaypoint: return new DistWaypointInstrument();
                case InstrumentType.Time: return new TimeInstrument();
                case InstrumentType.ZuluTime: return new ZuluTimeInstrument();
                case InstrumentType.VerticalSpeedToTarget: return new VerticalSpeedToTargetInstrument();

                // EFIS-Only stuff
                case InstrumentType.VerticalSpeed: return new VerticalSpeedInstrument();
                case InstrumentType.VerticalProfile: return new VerticalProfileControl();
                case InstrumentType.Speedometer: return GroundSpeedInstrument.Instance;
                case InstrumentType.Altimeter: return AltimeterGauge.Instance;
                case InstrumentType.TurnRateIndicator: return TurnIndicatorGauge.Instance;
                case InstrumentType.VerticalSpeedometer: return VerticalSpeedGauge.Instance;
                case InstrumentType.CDI: return HSI_Gauge.Instance;
                case InstrumentType.HSI: return HSI_Gauge.Instance;
                case InstrumentType.ArtificialHorizon: return HorizonInstrument.Instance;
                case InstrumentType.AdsbStatus: return new AdsbStatusInstrument();
                case InstrumentType.TrafficInstrument: return TrafficRadar.Instance;
                case InstrumentType.TrafficStatus: return new TrafficStatusInstrument();
                case InstrumentType.AltSetting: return new AltSettingInstrument();
                case InstrumentType.PressureAlt: return new PressureAltitudeInstrument();
                case InstrumentType.TargetAltitude: return new TargetAltitudeInstrument();
                case InstrumentType.CurrentLocation: return new CurrentLocationInstrument();
                case InstrumentType.Timer1: return new iTimer.Instrument(InstrumentType.Timer1);
                case InstrumentType.Timer2: return new iTimer.Instrument(InstrumentType.Timer2);
                case InstrumentType.Timer3: return new iTimer.Instrument(InstrumentType.Timer3);
                case InstrumentType.Timer4: return new iTimer.Instrument(InstrumentType.Timer4);
                case InstrumentType.Timer5: return new iTimer.Instrument(InstrumentType.Timer5);
                case InstrumentType.BatteryLevel: return new BatteryLevel();

                // EFIS-combined-only.
                case InstrumentType.GrndSpdTape: return new SpeedTape();
                case InstrumentType.AltitudeTape: return new AltitudeTape();
                case InstrumentType.VertSpdTape: return new VerticalSpeedTape();
                case InstrumentType.AngleOfAttack: return new AngleOfAttackGauge();
                case InstrumentType.AirTemp: return new AirTemp();
                case InstrumentType.View3D: return _CreateEfisControlByType(InstrumentType.View3D);
                case InstrumentType.EfisToggle:
                    return _CreateEfisControlByType(InstrumentType.EfisToggle);
                // Newer/Compounding Gauges
                case InstrumentType.GroundSpeed: return new GroundSpeedDigitalInstrument();
                case InstrumentType.VerticalSpeedPressure: return new VerticalspeedPressure();
                case InstrumentType.GLoad: return new GLoadInstrument();
                case InstrumentType.MangeticHeading: return new MagneticHeadingInstrument();
                case InstrumentType.Slip: return new SlipInstrument();
                case InstrumentType.IndicatedAirspeed: return new IndicatedAirspeedInstrument();

            }

            throw new Exception("Unknown Instrument Type: " + type.ToString());
        }

        // These are separate because they are part of the 3D vision controls
        private static InstrumentControl _CreateEfisControlByType(InstrumentType type)
        {
            // Repeats the EFIS check, so this method also returns null if it is reached with EFIS
            // disabled.
            if (!EFIS.Instance.IsEnabled)
            {
                return null;
            }
            switch (type)
            {
                case InstrumentType.View3D: return new View3DPanel();
                case InstrumentType.EfisToggle: return new EfisToggle();
            }
            throw new Exception("Unknown Instrument Type: " + type.ToString());
        }

        /// <summary>
        /// Hook with an empty default body for subclasses.
        /// </summary>
        public virtual void OnMoved()
        {
        }
        private iFont _labelFont = iFonts.Tahoma9Bold;
        /// <summary>
        /// Both start at -1 so the first Render always runs the font-fitting loop. Afterwards they
        /// record the size and text length the fonts were last fitted for.
        /// </summary>
        private int _lastTextLength = -1;
        private int _lastSize = -1;

        /// <summary>
        /// Pulls the tile away from screen areas reserved near the bottom. CLAMP_X1 is 4 * 76 - 15
        /// = 289 pixels in from each side. Outside instrument panel mode, both CLAMP_Y1 and
        /// CLAMP_Y2 are Height - 228; in panel mode both equal Height, so those pullbacks never
        /// trigger.
        /// </summary>
        public override void ClampToValidPosition()
        {
            int CLAMP_SIZE = 76;
            int VISIBLE_AMOUNT = 80;

            int PULLBACKS_TOP_AMOUNT = 0;
            int PULLBACKS_BOT_AMOUNT = 0;

            int x = this.Location.X;
            int y = this.Location.Y;

            int CLAMP_TOP = CLAMP_SIZE + 1;

            int CLAMP_X1 = 4 * CLAMP_SIZE - 15;
            int CLAMP_X2 = Constants.Width - CLAMP_X1;

            int CLAMP_BOT_RATIO = CurrentState.AviationMap.IsInstrumentPanelMode ? 0 : 3; // Keep room at the bottom unless in instrument panel mode
            int CLAMP_BOT = 0;
            if (!CurrentState.AviationMap.IsInstrumentPanelMode)
            {
                CLAMP_BOT = CLAMP_SIZE * 3;
            }
            int CLAMP_Y1 = Constants.Height - CLAMP_SIZE * CLAMP_BOT_RATIO;
            int CLAMP_Y2 = Constants.Height - CLAMP_BOT;


            int instrumentBottom = y + this.Size.Height;
            int instrumentRight = x + this.Size.Width;

            // Only tiles shorter than 100 pixels whose bottom passes that line are affected:
            // PULLBACKS_BOT_AMOUNT lowers the largest allowed x by 80, and PULLBACKS_TOP_AMOUNT
            // raises the smallest allowed x to 80.
            if (this.Size.Height < 100)
            {
                if (instrumentBottom > CLAMP_Y1)
                {
                    PULLBACKS_BOT_AMOUNT = VISIBLE_AMOUNT;
                }
                if (instrumentBottom > CLAMP_Y2)
                {
                    PULLBACKS_TOP_AMOUNT = VISIBLE_AMOUNT;
                }
            }

            // A tile reaching into either side band within 50 pixels of the bottom is re-centered
            // between the bands if it fits. For example, with a 1280-wide screen CLAMP_X2 is 991,
            // and a 150-wide tile gets extraRoom 552 and x = 289 + 276 = 565. A side tile that is
            // not re-centered keeps CLAMP_TOP at 77, which holds it 77 pixels above the bottom
            // edge.
            if (x < CLAMP_X1 || instrumentRight > CLAMP_X2)
            {
                if (instrumentBottom > Constants.Height - 50)
                {
                    int extraRoom = CLAMP_X2 - CLAMP_X1 - this.Size.Width;
                    if (extraRoom >= 0)
                    {
                        x = CLAMP_X1 + extraRoom / 2;
                        CLAMP_TOP = 0;
                    }
                }
            }
            else
            {
                CLAMP_TOP = 0;
            }


            int maxX = Constants.Width - this.Size.Width - PULLBACKS_BOT_AMOUNT;
            int maxY = Constants.Height - this.Size.Height - CLAMP_TOP;
            if (this.Size.Height > 100 && CLAMP_TOP > 20)
            {
                CLAMP_TOP = 0;
            }

            // Course tapes may hang half off either side: x runs from minus half the width to
            // Width minus half the width, and y may reach the very bottom.
            if (this is CourseTapeControl)
            {
                PULLBACKS_TOP_AMOUNT = -(this.Size.Width >> 1);
                maxX = Constants.Width - (this.Size.Width >> 1);
                maxY = Constants.Height - this.Size.Height;
            }

            MathUtil.Clamp(ref x, PULLBACKS_TOP_AMOUNT, maxX);
            MathUtil.Clamp(ref y, 0, maxY);

            // Location is assigned only when the clamped values differ from the current ones.
            if (x != this.Location.X || y != this.Location.Y)
            {
                this.Location = new Point(x, y);
            }
        }


        /// <summary>
        /// Converts from knots and rounds to a whole number with "#0". For example, 100 kt gives
        /// "115" and "mph" in miles mode. A null speed gives "---" with an empty unit.
        /// </summary>
        public void GetSpeedText(Speed? speed, ref string text, ref string type)
        {
            if (speed != null)
            {
                // Units selections (KPH/MPH) only applies to Ground-speed info.  Otherwise it's hard-coded to KNOTS
                if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Miles)
                {
                    text = (speed.Value.Knots * 1.15077945).ToString("#0");
                    type = "mph";
                }
                else if (CurrentState.Settings.DistanceDisplayMode == Distance.DisplayModeEnum.Kilometers)
                {
                    text = (speed.Value.Knots * Utilities.Geo.KilometerPerNautical).ToString("#0");
                    type = "kph";
                }
                else
                {
                    text = speed.Value.Knots.ToString("#0");
                    type = "kt";
                }
            }
            else
            {
                text = "---";
                type = "";
            }
        }


        /// <summary>
        /// Loads each frame once per color and size and then serves it from the cache. The name is
        /// "instrBox", then "Lg" for large, then an underscore and the color name, then "_C" for a
        /// large frame in compact layout, then ".png". It relies on InitializeControl having
        /// created the dictionaries first.
        /// </summary>
        private AlphaBitmap _GetFrame(InstrumentColor colorID, bool isLarge)
        {
            var dict = (isLarge ? s_framesLG : s_frames);

            AlphaBitmap frame;
            if (!dict.TryGetValue(colorID, out frame))
            {
                string COMPACT_Postfix = "";
                if (isLarge == true && Constants.IsCompactLayout)
                {
                    COMPACT_Postfix = "_C";
                }
                string fileName = "instrBox" + (isLarge ? "Lg" : "") + "_" + colorID.ToString() + COMPACT_Postfix + ".png";
                var bitmap = Bitmaps.LoadFromFile(Constants.ImagesDir + fileName);
                frame = new AlphaBitmap(fileName, bitmap, false);
                frame.UsesNightModeBitmap = true;

                dict.Add(colorID, frame);

            }
            return frame;
        }

        /// <summary>
        /// The frame drawn over the whole bitmap at the start of every repaint, which also erases
        /// the previous text.
        /// </summary>
        protected AlphaBitmap _backgroundImage;

        /// <summary>
        /// Latched true after the first drawing exception. From then on, repaints draw only the
        /// frame, and this instance never clears it.
        /// </summary>
        private bool _stopRendering = false;

        /// <summary>
        /// This return TRUE shen this instrument is rendered.
        /// This does not apply to Overlays, the ones rendered onto the Overlay bitmap.
        /// </summary>
        public override bool Render()
        {
            // The subclass text is read on every call. A change in value, unit or size recomputes
            // fonts and positions. A repaint happens whenever IsDirty is set, and then it draws
            // the frame, label, value and unit into _finalImage and returns true.
            bool rendered = false;

            string Text = "";
            string subText = "";
            GetInstrumentText(ref Text, ref subText);

            // Check to see if the last-shown info is different than the current info
            bool isDirty = Text != _lastText || subText != _lastAltText || _lastTextSize != this.Info.Size;

            // set this to 'true' for when we're navigating away from config
            if (_forceFullRender == true)
            {
                // A forced full render also recomputes the layout, not just the paint, because it
                // sets the local flag.
                isDirty = true;
            }
            // IsDirty set elsewhere, for example by selection or flicker, triggers a repaint that
            // reuses the cached layout. The local isDirty additionally recomputes the layout.
            this.IsDirty = this.IsDirty || isDirty; // Do not cancel an existing IsDirty flag


            using (Graphics g = Graphics.FromImage(_finalImage.Bitmap))
            {
                if ((this.IsDirty))
                {
                    iColor primaryTextColor;
                    iColor secondaryTextColor;
                    iColor textOutlineColor;

                    if (isDirty)
                    {
                        _lastText = Text;
                        _lastAltText = subText;
                        _lastTextSize = this.Info.Size;

                        float mainTextMaxSize;
                        float secondaryTextMaxSize;
                        // The drawable area for the value and unit. maxH is the bitmap height
                        // minus 10, since the top 14 pixels hold the label. For example, a
                        // 40-pixel-tall bitmap gives maxH 30, and maxW is the width plus 4.
                        int maxH = 4 + (_finalImage.Bitmap.Height - 14);
                        int maxW = _finalImage.Bitmap.Width + 4;
                        int xMainOffset = -3;
                        int yMainOffset = -2;
                        int xSecdOffset = 0;
                        int ySecdOffset = 0;

                        // Small instruments use smaller fonts
                        if (this.Info.Size == 0)
                        {
                            // Size 0 starts with a 16-point value and 9-point unit. Larger sizes
                            // start at 28 and 14, and the unit is shifted 3 right and 2 down.
                            secondaryTextMaxSize = 9;
                            mainTextMaxSize = 16;
                        }
                        else
                        {
                            secondaryTextMaxSize = 14;
                            mainTextMaxSize = 28;
                            ySecdOffset = 2;
                            xSecdOffset = 3;
                        }

                        bool foundFits = false;
                        Size fittedSize = new Size();
                        Size mainTextIdealSize = new Size();
                        Size secTextIdealSize = new Size();

                        int gapBetweenTexts = 3;

                        iFont smallerSubText = null;
                        iFont smallerMainText = null;

                        bool startedWithBadValue = false;

                        // Empty text is measured as "-" so the layout still has a width.
                        var textToMeasure = Text.Length == 0 ? "-" : Text;
                        // Fonts are refitted only when the size or the text length changes. A
                        // same-length value such as "120" to "125" reuses the fitted fonts and
                        // only measures again.
                        if (Info.Size != _lastSize || Text.Length != _lastTextLength)
                        {
                            // Each pass shrinks both sizes by 10 percent until the combined text
                            // fits or the value size reaches 8 or below. For example, a large tile
                            // tries 28 and 14, then 25.2 and 12.6, then 22.68 and 11.34.
                            while (true)
                            {
                                // Fonts are fetched again only when the requested size differs
                                // from the current one.
                                if (_mainFont == null || _mainFont.Size != mainTextMaxSize)
                                {
                                    _mainFont = iFont.Loading.GetOrCreate("Tahoma", mainTextMaxSize, FontStyle.Regular);
                                    _subFont = iFont.Loading.GetOrCreate("Tahoma", secondaryTextMaxSize, FontStyle.Regular);

                                    // If a smaller font cannot be loaded, the previous fitting
                                    // font is reused. startedWithBadValue then stops further
                                    // shrinking and accepts that size.
                                    if (_subFont == null)
                                    {
                                        _subFont = smallerSubText;
                                    }

                                    if (_mainFont == null)
                                    {
                                        startedWithBadValue = true;
                                        _mainFont = smallerMainText;
                                    }
                                }

                                mainTextIdealSize = _mainFont.MeasureText(textToMeasure, 9999, 0.77f);// Speed uses a different scaling so the digits fit better for the icon.
                                secTextIdealSize = _subFont.MeasureText(subText);

                                // Width is the value plus the unit plus a 3-pixel gap. Height
                                // counts only the value's text.
                                fittedSize = new Size(gapBetweenTexts + mainTextIdealSize.Width + secTextIdealSize.Width, mainTextIdealSize.Height);

                                foundFits = false;
                                if (startedWithBadValue == false)
                                {
                                    // At 8 points or below the loop accepts whatever size it has,
                                    // even if the text overflows.
                                    if (mainTextMaxSize > 8.0f)
                                    {
                                        // Validate Dimensions
                                        if (fittedSize.Width > maxW || fittedSize.Height > maxH)
                                        {

                                            // Keep the current fonts as a fallback in case the smaller ones fail to load
                                            smallerSubText = _subFont;
                                            smallerMainText = _mainFont;

                                            // Shrink the fonts and try again
                                            mainTextMaxSize = Convert.ToSingle(mainTextMaxSize * 0.9);
                                            secondaryTextMaxSize = Convert.ToSingle(secondaryTextMaxSize * 0.9);
                                            continue;
                                        }
                                    }
                                }
                                foundFits = true;
                                break;
                            }
                            // Records what the fonts were fitted for, so later frames with the
                            // same size and length take the cheaper branch below.
                            _lastTextLength = Text.Length;
                            _lastSize = Info.Size;
                        }
                        else
                        {
                            // Measures with the previously fitted fonts so the positions still
                            // follow the new text.
                            mainTextIdealSize = _mainFont.MeasureText(textToMeasure, 9999, 0.77f);
                            secTextIdealSize = _subFont.MeasureText(subText);
                            fittedSize = new Size(gapBetweenTexts + mainTextIdealSize.Width + secTextIdealSize.Width, mainTextIdealSize.Height);
                        }


                        // Centers the pair horizontally, never left of 0 before the -3 shift. For
                        // example, small tile, maxW 104 and fitted width 60 gives 44 / 2 = 22,
                        // minus 3 is 19.
                        _mainTextStart.X = xMainOffset + Math.Max(0, (xSecdOffset + maxW - fittedSize.Width) / 2);
                        // Centers vertically in the area below the 14-pixel label strip, never
                        // above it, then raises the value by 2.
                        _mainTextStart.Y = yMainOffset + Math.Max(14, 14 + (maxH - fittedSize.Height) / 2);

                        // The unit starts 1 pixel after the value's measured width. It is centered
                        // vertically on its own height, separately from the value.
                        _subTextStart.X = _mainTextStart.X + mainTextIdealSize.Width + 1;
                        _subTextStart.Y = ySecdOffset + Math.Max(14, 14 + (maxH - secTextIdealSize.Height) / 2);
                    }



                    // Normal colors come from the palettes. Flickering may then replace the value
                    // color and add an outline.
                    primaryTextColor = s_TextColors[(int)this.Info.Color];
                    secondaryTextColor = s_LabelColors[(int)this.Info.Color];
                    textOutlineColor = null;

                    _GetFlickerColors(ref primaryTextColor, ref textOutlineColor);

                    g.DrawImage(_backgroundImage.Bitmap, 0, 0, true);



                    if (_stopRendering == false)
                    {
                        // Any exception while drawing text latches _stopRendering, so the error is
                        // logged once and later repaints show only the frame.
                        try
                        {
                            // --------------
                            // LABEL TEXT

                            // Measure the label and center it horizontally
                            var LBL_TEXT = this.LabelText;
                            Size labelTextSize = _labelFont.MeasureText(LBL_TEXT);
                            // Centers the label across the bitmap width plus 3. On iOS it sits 1
                            // pixel higher.
                            int labelLeft = (3 + _finalImage.Width - labelTextSize.Width) / 2;
                            int yOffset = Constants.IsIOS ? -1 : 0;
                            Rectangle labelRect = new Rectangle(labelLeft, yOffset, labelTextSize.Width, labelTextSize.Height);

                            iFont.Drawing.DrawText(LBL_TEXT, _labelFont, _finalImage.Bitmap, secondaryTextColor, labelRect, 1.0f);
                            // The outline is used only when flicker supplied an outline color and
                            // the tile is large. Small tiles get the flicker color without an
                            // outline.
                            if (textOutlineColor != null && Info.Size > 0)
                            {
                                iFont.Drawing.DrawTextOutlined(Text, _mainFont, _finalImage.Bitmap, primaryTextColor, textOutlineColor, _mainTextStart.X, _mainTextStart.Y, 1, 0.77f);
                            }
                            else
                            {
                                iFont.Drawing.DrawText(Text, _mainFont, _finalImage.Bitmap, primaryTextColor, _mainTextStart.X, _mainTextStart.Y, 0.77f);
                            }

                            // The unit is drawn in the value's color, not the label color, so it
                            // flickers along with the value.
                            if (String.IsNullOrEmpty(subText) == false)
                            {
                                iFont.Drawing.DrawText(subText, _subFont, _finalImage.Bitmap, primaryTextColor, _subTextStart.X, _subTextStart.Y);
                            }
                        }
                        catch (Exception ex)
                        {
                            _stopRendering = true;
                            Log.ErrorLimited("BaseInstrument Label Image is disposed or something: {0}", InstrumentName);
                        }
                    }


                    // Counts as rendered even when _stopRendering skipped the text. Clearing
                    // IsDirty here is undone by _GetFlickerColors while flickering continues.
                    rendered = true;
                    this.IsDirty = false;
                }

                // Runs on every call, dirty or not, so the selection highlight stays on top of the
                // bitmap.
                AddSelectionRectangle(g);
            }
            return rendered;
        }



        /// <summary>
        /// While flickering, it sets IsDirty on every call so each frame repaints. In the on phase,
        /// text whose current green channel is below 0x20 becomes dark orange with a black outline,
        /// and other text becomes light orange with a light gray outline. In the off phase, the
        /// colors pass through unchanged.
        /// </summary>
        protected void _GetFlickerColors(ref iColor textColor, ref iColor textOutlineColor)
        {
            if (_IsFlickering() == false)
            {
                return;
            }
            this.IsDirty = true;
            if (s_IsFlickerOn)
            {
                if (textColor.CurrentColor.G < 0x20)
                {
                    textColor = iColors.Orange_Dark;
                    textOutlineColor = iColors.Black;
                }
                else
                {
                    textColor = iColors.Orange_Light;
                    textOutlineColor = iColors.Gray_Lighter3;
                }
            }
        }

        /// <summary>
        /// A 3-pixel red frame inset by 1 pixel, drawn into the instrument's own bitmap rather than
        /// onto the screen canvas.
        /// </summary>
        public void AddSelectionRectangle(Graphics g)
        {
            if (this.IsSelected)
            {
                g.DrawRectangle(iPens.Red_Width3, 1, 1, this.Size.Width - 3, this.Size.Height - 3);
            }
        }

        /// <summary>
        /// Empty hooks for subclasses, run on config-mode deselection, resize and add.
        /// </summary>
        public virtual void OnDeselectedInConfigMode()
        {
        }
        public virtual void OnResizedInConfigMode()
        {
        }
        public virtual void OnAddingInConfig()
        {

        }

        /// <summary>
        /// On by default.  Can turn off in sub-classes.
        /// </summary>
        public virtual bool CanChangeColor
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A "default" of one.
        /// </summary>
        public virtual int MaxSize
        {
            // The default of 1 matches InitializeControl, which resets any Info.Size above 1 to 0.
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Opens the options UI at the click point when a subclass has set ShowOptions. Otherwise
        /// the click does nothing.
        /// </summary>
        public override void OnClickInConfig(Point mouseLoc)
        {

            if (ShowOptions != null)
            {
                ShowOptions(mouseLoc);
            }
        }


        /// <summary>
        /// Called when InitControl was called
        /// </summary>
        public virtual void Reset()
        {
        }

        /// <summary>
        /// Order matters here. The frame determines Size, and Size determines the bitmap of a newly
        /// created overlay, so the frame must be loaded before the overlay lookup. Existing
        /// overlays are removed so only the current layer stays attached.
        /// </summary>
        public override void InitializeControl()
        {
            if (s_frames == null)
            {
                s_frames = new Dictionary<InstrumentColor, AlphaBitmap>();
                s_framesLG = new Dictionary<InstrumentColor, AlphaBitmap>();
            }

            if (Info.Size > 1) // The OLD size *(if it's there)* was WIDTH based, but this is HEIGHT-based, so ignore and default it to a zero
            {
                Info.Size = 0;
            }

            // A size above 0 selects the large frame set.
            _backgroundImage = _GetFrame(Info.Color, Info.Size > 0);

            this.Size = _backgroundImage.Bitmap.Size;

            ImageLayerManager.ImageLayer layer = this._GetOrCreateOverlay();

            if (_finalImage != layer.AlphaBitmap)
            {
                _finalImage = layer.AlphaBitmap;
            }

            this.RemoveOverlays();
            AddOverlay(layer);
            this.ShowOverlays();


            // Interval in milliseconds for forced refreshes.
            this.ForcedRefreshMills = 5000;
            this.Clickable = true;
        }


        /// <summary>
        /// Called when an instrument is created either by the user's selection or by default (in the case of a first instance of IFly or the reset-layout settings command).<br />
        /// This is only called after the call to "Reset()".
        /// </summary>
        public virtual bool OnSetupComplete(List<InstrumentInfo> instrumentInfos)
        {
            // Default result is false.
            return false;
        }





        /// <summary>
        /// Looks up the layer by Name in the cache for the current size. A new layer gets a bitmap
        /// of the current Size and is placed at the current Location. Later calls with the same
        /// Name and size class return the same layer, even from another instance.
        /// </summary>
        private ImageLayerManager.ImageLayer _GetOrCreateOverlay()
        {
            var dict = this.Info.Size == 0 ? _smallOverlayCache : _largeOverlayCache;
            ImageLayerManager.ImageLayer layer;
            if (!dict.TryGetValue(this.Name, out layer))
            {
                AlphaBitmap ovBitmap = new AlphaBitmap("BaseInstrument:" + this.Info.Type.ToString(), new Bitmap(this.Size.Width, this.Size.Height, Bitmaps.PixelFormat, SKAlphaType.Unpremul), false);

                layer = this.Container.ImageManager.CreateOverlay("StandardDataControl:" + this.Name, ovBitmap, this.AlphaFactor, this.Location.X, this.Location.Y);

                dict.Add(this.Name, layer);
            }

            return layer;
        }

        /// <summary>
        /// Marks hidden instruments and includes the last drawn value, which makes the
        /// SelectedInstrument log line readable.
        /// </summary>
        public override string ToString()
        {
            string ret = Visible ? "" : "<HIDDEN>";
            ret += Name + "('" + _lastText + "')[" + Location.ToString() + " : " + Size.ToString() + "]";
            return ret;
        }

        public abstract bool IsRelevant
        {
            get;
        }
        public virtual bool IsVisibleInConfigMode
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// By default an instrument owns itself.
        /// </summary>
        public virtual InstrumentControl Owner
        {
            get
            {
                return this;
            }
        }

        public bool IsShowing { get; protected set; }

        /// <summary>
        /// IsShowing is driven only by these add and remove hooks.
        /// </summary>
        public virtual void OnInstrumentAdded()
        {
            this.IsShowing = true;
        }
        public virtual void OnInstrumentRemoved()
        {
            this.IsShowing = false;
        }

        /// <summary>
        /// When false, the instrument should show, but should also not show any data.
        /// Basically, an instrument overlay, or a gauge overlay, etc, will 'Show()', with nothing on it, so that
        /// its alwasy display, but only shows data when data exists.
        /// </summary>
        public virtual bool IsActive
        {
            // Reflects the last value computed by the Visible getter, not the current base
            // visibility.
            get
            {
                return _wasVisible;
            }
        }

        public override bool Visible
        {
            // Shown when base-visible, relevant and not globally hidden, or at any time in config
            // mode if the instrument is visible in config, so config mode overrides
            // HideAllInstruments.
            get
            {
                bool baseVisible = base.Visible;
                bool isVisible = (baseVisible && this.IsRelevant && !HideAllInstruments) ||
                                 (CurrentState.InstConfigMode && this.IsVisibleInConfigMode);

                // A nested call made while ApplyVisibility runs returns the fresh value without
                // applying it again.
                if (_hasEnteredVisible == true)
                {
                    return isVisible;
                }

                try
                {
                    _hasEnteredVisible = true;
                    // ApplyVisibility runs only on a change, so repeated reads of Visible are
                    // cheap.
                    if (isVisible != _wasVisible)
                    {
                        _wasVisible = isVisible;
                        ApplyVisibility();
                    }
                }
                finally
                {
                    _hasEnteredVisible = false;
                }
                return isVisible;
            }
            set
            {
                base.Visible = value;
            }
        }

        public virtual bool IsDraggable
        {
            // False by default, which makes OnMouseMove return before any drag logic.
            get
            {
                return false;
            }
        }
    }
}
