/*
 * Draws a course tape straight onto the screen canvas with several parts. A base image goes first,
 * then one tick per degree, with a long tick and a number every 10 degrees. A fixed top marker
 * sits at the centre, and a bottom marker shows the bearing to the target, or a left or right
 * arrow when that bearing is off the tape. The drawn course eases toward the real course through
 * _updateRenderTiming instead of jumping. InitializeControl clamps Info fields, picks image files
 * for one of four sizes and loads them through SetupImages; Render draws only when the control is
 * dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Widget;
using Android.Views;
using lorriRo.MapControls;
using System.Drawing;
using System.Timers;
using System.Drawing.Text;
using SkiaSharp;
using Color = System.Drawing.Color;
using lorriRo.SKExtensions;
using static lorriRo.Utilities;

namespace lorriRo.MapControls
{
    public class CourseTapeControl2 : InstrumentControl
    {
        internal iFont _numFont = iFonts.Tahoma12;
        internal iFont _valFont = iFonts.Tahoma18Bold;
        internal iFont _valFontSmall = iFonts.Tahoma14Bold;

        /// <summary>
        /// Makes the first _Render snap to the real course instead of easing toward it from the
        /// initial value.
        /// </summary>
        private bool _initialLoad = true;
        private Time _timeLastRender = Time.ApplicationTime;

        /// <summary>
        /// Overlays are kept across instances, keyed by control Name. Info.Size 0 uses
        /// _smallOverlayCache and every other size _largeOverlayCache, and entries are not removed
        /// here.
        /// </summary>
        private static Dictionary<string, ImageLayerManager.ImageLayer> _smallOverlayCache = new Dictionary<string, ImageLayerManager.ImageLayer>();
        private static Dictionary<string, ImageLayerManager.ImageLayer> _largeOverlayCache = new Dictionary<string, ImageLayerManager.ImageLayer>();

        /// <summary>
        /// Indexed by Info.Size 0 to 3: widths of 500 or 240 with heights of 40 or 24 pixels.
        /// MaxSize 3 matches the last index.
        /// </summary>
        private static System.Drawing.Size[] s_Sizes = new System.Drawing.Size[]
        {
            // Large Course Tape
            new System.Drawing.Size(500,40),
            // Small Course Tape
            new System.Drawing.Size(500,24),
            // Large Course Tape X
            new System.Drawing.Size(240,40),
            // Small Course Tape X
            new System.Drawing.Size(240,24),
        };
        /// <summary>
        /// Pixels per degree of course, which is also the spacing between ticks.
        /// </summary>
        private int pixelsPerTick = 8;

        private AlphaBitmap _shortTickImage;
        private AlphaBitmap _longTickImage;
        private AlphaBitmap _tapeBaseImage;
        private AlphaBitmap _topArrowImage;
        private AlphaBitmap _bottomArrowImage;
        private AlphaBitmap _leftArrowImage;
        private AlphaBitmap _rightArrowImage;

        private string _shortTickImageFilename;
        private string _longTickImageFilename;
        private string _tapeBaseImageFilename;
        private string _topArrowImageFilename;
        private string _bottomArrowImageFilename;
        private string _leftArrowImageFilename;
        private string _rightArrowImageFilename;
        private string _lastBaseImageFilename;
        private bool _isTransparent = false;
        private bool _wasTransparent;
        /// <summary>
        /// _currentRenderCourse is the eased course actually drawn. Elapsed time builds up in
        /// _millisSinceRenderUpdate, and each _renderUpdateSpeed milliseconds of it allows one
        /// easing step.
        /// </summary>
        private Angle _currentRenderCourse;
        private long _millisSinceRenderUpdate;
        private int _renderUpdateSpeed;
        private long _timeLastUpdated;

        private static SKPaint _bgPaint = new SKPaint { FilterQuality = SKFilterQuality.Low };
        private static SKPaint _tickPaint = new SKPaint { FilterQuality = SKFilterQuality.Low };
        protected int _roundInterval;

        public override int MaxSize => 3;

        public override void InitializeControl()
        {
            // The overlay comes from the static cache, so re-initializing a control with the same
            // name and cache reuses its bitmap.
            var overlay = _GetOrCreateOverlay();
            if (_finalImage != overlay.AlphaBitmap)
            {
                _finalImage = overlay.AlphaBitmap; // forces recreate of bitmap for certain size transitions
            }
            IsRenderedDirectToScreen = true;
            SupportsOpacity = false;
            // Colours above 3 are reset to DarkGreen and sizes above 3 to 0, so larger values
            // cannot index past s_Sizes or miss a case in _initImagePaths.
            if ((int)Info.Color > 3)
            {
                Info.Color = InstrumentColor.DarkGreen;
            }
            // Set to true on every initialization, so SetupImages loads the base image with its
            // mask.
            _isTransparent = true;
            if (Info.Size > 3)
            {
                Info.Size = 0; // Large (40 pixels)
            }
            Size = s_Sizes[Info.Size];
            _initImagePaths();
            _renderUpdateSpeed = 2;
            // The course starts at 360 degrees, but _initialLoad makes the first _Render replace
            // it with the real course.
            _currentRenderCourse = default;
            _currentRenderCourse.Degrees = 360;
            _timeLastUpdated = Time.ApplicationTime.Milliseconds;
            this.ForcedRefreshMills = 500;
            SetupImages();
        }

        private void _initImagePaths()
        {
            string folder = Constants.ImagesDir + "CourseTapeControl/";
            // Sizes 0 and 2 share the standard ticks and 1 and 3 the narrow ones. Each size has
            // its own base image, while the four markers are shared by all sizes.
            switch (Info.Size)
            {
                case 0:
                    _tapeBaseImageFilename = folder + "CourseTapeBaseLine.png";
                    _shortTickImageFilename = folder + "CourseTapeShortTick.png";
                    _longTickImageFilename = folder + "CourseTapeLongTick.png";
                    break;
                case 1:
                    _tapeBaseImageFilename = folder + "CourseTapeBaseLine_500_24.png";
                    _shortTickImageFilename = folder + "CourseTapeShortTick_Narrow.png";
                    _longTickImageFilename = folder + "CourseTapeLongTick_Narrow.png";
                    break;
                case 2:
                    _tapeBaseImageFilename = folder + "CourseTapeBaseLine_240_40.png";
                    _shortTickImageFilename = folder + "CourseTapeShortTick.png";
                    _longTickImageFilename = folder + "CourseTapeLongTick.png";
                    break;
                case 3:
                    _tapeBaseImageFilename = folder + "CourseTapeBaseLine_240_24.png";
                    _shortTickImageFilename = folder + "CourseTapeShortTick_Narrow.png";
                    _longTickImageFilename = folder + "CourseTapeLongTick_Narrow.png";
                    break;
            }

            _topArrowImageFilename = folder + "TopMarker.png";
            _bottomArrowImageFilename = folder + "BottomMarker.png";
            _leftArrowImageFilename = folder + "LeftMarker.png";
            _rightArrowImageFilename = folder + "RightMarker.png";
        }

        private void SetupImages()
        {
            // Images reload only when the base filename changed, as on a size change. All seven
            // are disposed together because they are always loaded together.
            if (_tapeBaseImage == null || _lastBaseImageFilename != _tapeBaseImageFilename)
            {
                if (_tapeBaseImage != null)
                {
                    _tapeBaseImage.Dispose();
                    _longTickImage.Dispose();
                    _shortTickImage.Dispose();
                    _topArrowImage.Dispose();
                    _bottomArrowImage.Dispose();
                    _leftArrowImage.Dispose();
                    _rightArrowImage.Dispose();
                }
                if(_isTransparent)
                {
                    _tapeBaseImage = AlphaBitmap.CreateWithMask(_tapeBaseImageFilename);
                }
                else
                {
                    _tapeBaseImage = new AlphaBitmap(_tapeBaseImageFilename);
                }
                _longTickImage = _CreateABM(_longTickImageFilename);
                _shortTickImage = _CreateABM(_shortTickImageFilename);
                _topArrowImage = _CreateABM(_topArrowImageFilename);
                _bottomArrowImage = _CreateABM(_bottomArrowImageFilename);
                _leftArrowImage = _CreateABM(_leftArrowImageFilename);
                _rightArrowImage = _CreateABM(_rightArrowImageFilename);
                // Every case, including default, sets the same two fonts.
                switch (Info.Size)
                {
                    case 0:
                    default:
                        _numFont = iFonts.Tahoma11Bold;
                        _valFont = iFonts.Tahoma18Bold;
                        break;
                    case 1:
                        _numFont = iFonts.Tahoma11Bold;
                        _valFont = iFonts.Tahoma18Bold;
                        break;
                    case 2:
                        _numFont = iFonts.Tahoma11Bold;
                        _valFont = iFonts.Tahoma18Bold;
                        break;
                    case 3:
                        _numFont = iFonts.Tahoma11Bold;
                        _valFont = iFonts.Tahoma18Bold;
                        break;
                }

                _lastBaseImageFilename = _tapeBaseImageFilename;
            }
            _wasTransparent = _isTransparent;
        }

        private AlphaBitmap _CreateABM(string name)
        {
            // Each tick and marker image is loaded with its mask, and magenta is set as its
            // transparent colour.
            var abs = AlphaBitmap.CreateWithMask(name);
            abs.TransparentColor = SKColors.Magenta.ToSD();
            return abs;
        }

        public override bool Render()
        {
            // Drawing happens only when dirty, and the method returns false in every case.
            if (IsDirty)
            {
                _Render(10, true);
                IsDirty = false;
            }
            return false;
        }

        private void _updateRenderTiming()
        {
            // Elapsed milliseconds since the previous call. The timestamp is refreshed on every
            // call, so time spent while the course is steady does not build up.
            int ms = (int)(Time.ApplicationTime.Milliseconds - _timeLastUpdated);
            _timeLastUpdated = Time.ApplicationTime.Milliseconds;
            // Rendering stuff...
            if (_currentRenderCourse.Degrees != CurrentState.PersistentState.CurrentCourse.Degrees)
            {
                _millisSinceRenderUpdate += ms;
                // At most one easing step per call, and any leftover time carries over to the next
                // call.
                if (_millisSinceRenderUpdate >= _renderUpdateSpeed)
                {
                    _millisSinceRenderUpdate -= _renderUpdateSpeed;
                    double diff = CurrentState.PersistentState.CurrentCourse.Degrees - _currentRenderCourse.Degrees;
                    int turnChange = 1;
                    // A gap of 180 degrees or more is taken 360 toward zero to choose the turn direction.
                    if (Math.Abs(diff) >= 180)
                    {
                        diff -= 360 * Math.Sign(diff);
                    }
                    // A negative difference after folding steps the drawn course downward.
                    if (diff < 0)
                    {
                        turnChange = -1;
                    }
                    // Each step is 0.2 degrees times a third of the gap, and never less than 0.2.
                    // Example: drawn at 10 with the real course at 30 gives diff 20 and a step of
                    // about 1.33. Drawn at 350 toward 10, diff -340 folds to 20, so the course
                    // steps upward through 360.
                    double speedChange = Math.Max(Math.Abs(diff / (double)3), 1);
                    _currentRenderCourse.DegreesD += 0.2 * turnChange * speedChange;
                }
            }
            // Within 0.55 degrees on the 0 to 360 scale, the eased course snaps to the real one,
            // which ends stepping at the check above.
            if (Math.Abs(_currentRenderCourse.Degrees360D - CurrentState.PersistentState.CurrentCourse.Degrees360D) <= 0.55)
            {
                _currentRenderCourse.Degrees = CurrentState.PersistentState.CurrentCourse.Degrees;
            }

        }
        protected bool _Render(int val, bool isValid)
        {
            // Rendering stuff...
            if (_initialLoad)
            {
                _currentRenderCourse = CurrentState.PersistentState.CurrentCourse;
                _initialLoad = false;
            }
            else
            {
                _updateRenderTiming();
            }
            bool captured = false;
            // Drawing goes straight onto the shared screen canvas at Location, matching
            // IsRenderedDirectToScreen.
            iSKCanvas gImage = ScreenPixels;

            // The 40-pixel sizes 0 and 2 use Tahoma11Bold numerals, and the 24-pixel sizes use
            // Tahoma8.
            iFont fTickNumsFont = (Info.Size == 0 || Info.Size == 2) ? iFonts.Tahoma11Bold : iFonts.Tahoma8;

            const byte alpha = 255;

            _bgPaint.Color = new SKColor(255, 255, 255, alpha);

            gImage.DrawBitmap(_tapeBaseImage.Bitmap, Location.X, Location.Y, _bgPaint);

            CurrentState.FlightData.EnsureUpdated();

            // With no bearing the target falls back to 0 degrees, and the bottom marker is placed
            // for that.
            Angle bearingToTarget = CurrentState.FlightData.CurrentBearing ?? Angle.Zero;
            if (CurrentState.Settings.MagneticBearings)
            {
                bearingToTarget = Utilities.Geo.ConvertTrueToMagnetic(bearingToTarget, CurrentState.PersistentState.CurrentLocation);
            }
            // The eased course gets the same magnetic conversion as the bearing, so their
            // difference is taken in one reference.
            Angle course = _currentRenderCourse;
            if (CurrentState.Settings.MagneticBearings)
            {
                course = Utilities.Geo.ConvertTrueToMagnetic(course, CurrentState.PersistentState.CurrentLocation);
            }
            int centerX = Location.X + Size.Width / 2;
            // offset is the fractional part of the course in pixels, wrapped to -4..3 so the ticks
            // shift by less than half a tick. Example: course 123.7 gives (int)5.6 = 5, which is
            // at least 4, so it becomes -3.
            int offset = (int)((course.Degrees360D - Math.Truncate(course.Degrees360D)) * pixelsPerTick);
            if (offset >= (pixelsPerTick / 2)) offset -= pixelsPerTick;

            // dx is ticks per half width: 500/2/8 = 31 on wide tapes and 240/2/8 = 15 on narrow
            // ones. The loop draws 2*dx+1 ticks around the centre.
            int dx = Size.Width / 2 / pixelsPerTick;
            float cy = Location.Y + 1;
            for (int i = 0 - dx; i < dx + 1; i++)
            {
                // Wraps the tick's course to 1..360, so north is labelled 360 and never 0.
                int iCourse = (course.Degrees360 + i);
                iCourse = iCourse > 360 ? iCourse - 360 : iCourse < 1 ? iCourse + 360 : iCourse;
                // Tick x is the centre plus i ticks, minus the fractional offset, minus half the
                // long tick's width; short ticks use the same placement.
                int iTicX = (centerX + (i * pixelsPerTick)) - offset - _longTickImage.Width / 2;
                if (iCourse % 10 == 0)
                {
                    gImage.DrawBitmap(_longTickImage.Bitmap, iTicX, cy, _tickPaint);
                    string numeralStr = iCourse.ToString();
                    Size textSize = fTickNumsFont.MeasureText(numeralStr);
                    float textX = (iTicX - textSize.Width / 2);
                    // A numeral is skipped unless its left edge is above 0 and its right end is
                    // left of the tape's right edge.
                    if (textX > 0)
                    {
                        if (textX + textSize.Width < Location.X + Size.Width)
                        {
                            iFont.Drawing.DrawText(numeralStr, fTickNumsFont, gImage, (Color)iColor.FromArgb(225, 225, 225, 255), new System.Drawing.Rectangle(iTicX - textSize.Width / 2, Location.Y + _longTickImage.Height + 1, textSize.Width, textSize.Height));
                        }
                    }
                }
                else
                {
                    gImage.DrawBitmap(_shortTickImage.Bitmap, iTicX, cy, _tickPaint);
                }
            }
            gImage.DrawBitmap(_topArrowImage.Bitmap, centerX - _topArrowImage.Width / 2, cy, _tickPaint);
            // Bearing minus course, folded by 360 the same way as in _updateRenderTiming.
            double diff = bearingToTarget.Degrees - course.Degrees;
            if (Math.Abs(diff) >= 180)
                diff -= 360 * Math.Sign(diff);
            // Within dx degrees, the bottom marker sits diff ticks from the centre. Beyond that,
            // an edge arrow shows the side. Example: diff -40 on a wide tape with dx 31 draws the
            // left arrow.
            if (Math.Abs(diff) <= dx)
            {
                int iOffset = (int)(Location.X + diff * pixelsPerTick + Size.Width / 2 - _bottomArrowImage.Width / 2);
                gImage.DrawBitmap(_bottomArrowImage.Bitmap, iOffset, Location.Y + Size.Height - _bottomArrowImage.Height - 1, _tickPaint);
            }
            else if (diff < 0)
            {
                gImage.DrawBitmap(_leftArrowImage.Bitmap, Location.X, Location.Y + Size.Height - _leftArrowImage.Height - 1, _tickPaint);
            }
            else
            {
                gImage.DrawBitmap(_rightArrowImage.Bitmap, Location.X + Size.Width - _rightArrowImage.Width, Location.Y + Size.Height - _rightArrowImage.Height - 1, _tickPaint);
            }
            _DrawSelectedOutline(ScreenPixels);
            return captured;
        }

        private ImageLayerManager.ImageLayer _GetOrCreateOverlay()
        {
            var cache = Info.Size == 0 ? _smallOverlayCache : _largeOverlayCache;
            ImageLayerManager.ImageLayer overlay;
            if (!cache.TryGetValue(Name, out overlay))
            {
                // The bitmap is created at the current Size only on the first request for a name;
                // later calls return the cached overlay unchanged.
                var bitmap = Bitmaps.Create(Name, Size.Width, Size.Height, Bitmaps.PixelFormat, SkiaSharp.SKAlphaType.Unpremul);
                var abm = new AlphaBitmap("CourseTapeControl2", bitmap, false);
                overlay = Container.ImageManager.CreateOverlay("StandardDataControl:" + Name, abm, AlphaFactor, Location.X, Location.Y);
                cache.Add(Name, overlay);
            }
            return overlay;
        }

        #region ================= IMPLEMENTATION OF InstrumentCore METHODS AND PROPERTIES ===============================

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            // Text and subtext come from GPS speed through GetSpeedText.
            GetSpeedText(CurrentState.Gps.Speed, ref text, ref subText);
        }

        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }

        public override string LabelText
        {
            get
            {
                return "Course Tape";
            }
        }

        public override string InstrumentName
        {
            get
            {
                return "CourseTapeControl2";
            }
        }
        #endregion
    }
}
