/*
 * Draws a scrolling course tape: a slice of a wide grid image is copied into a control-sized
 * bitmap so the current course sits in the middle. A fixed top marker and a bearing ball are
 * placed on their own overlays. InitializeControl picks small or large image files and scale from
 * Info.Size, creates the three overlays once and calls SetupImage to load the bitmaps. Render
 * compares course, bearing and ball visibility with the last drawn values. When something changed
 * or the control is selected, it queues the drawing for the renderer's next frame instead of
 * drawing inline.
 */
using Android.Widget;
using Android.Views;
using lorriRo.MapControls;
using static lorriRo.Utilities;
using System.Drawing;
using System.Timers;
using System.Drawing.Text;

namespace lorriRo.MapControls
{
    public class CourseTapeControl : InstrumentControl
    {
        /// <summary>
        /// Horizontal pixels per degree of course in the grid image: 5 for the small tape and 7.5
        /// for the large one.
        /// </summary>
        private float _pixelsPerDegree = 5f;
        private AlphaBitmap _gridImage;
        private Bitmap _finalCourseTapeImage;
        /// <summary>
        /// Both start at -1 degrees, the same value Render uses for "no bearing", so an absent
        /// bearing does not by itself count as a change.
        /// </summary>
        private Angle _lastCourse = Angle.FromDegrees(-1);
        private Angle _lastBearing = Angle.FromDegrees(-1);

        private ImageLayerManager.ImageLayer _tapeOverlay;
        private ImageLayerManager.ImageLayer _topMarkerOverlay;
        private ImageLayerManager.ImageLayer _bearingBallOverlay;

        private string _courseTapeFilename;
        private string _courseTapeMaskFilename;

        private string _topMarkerFilename;
        private string _topMarkerMaskFilename;

        private string _ballFilename;
        private string _ballMaskFilename;

        private bool _isTransparent = false;
        private string _lastCourseTapeFilename;

        private bool _wasTransparent;
        private AlphaBitmap _topMarkerBitmap;
        private AlphaBitmap _ballbearingBitmap;
        private bool _wasBallVisible;

        // Size of CourseTapeControl in pixels for 500X36 and 500X24
        private static System.Drawing.Size[] s_Sizes = new System.Drawing.Size[]
        {
            // Small Course Tape
            new System.Drawing.Size(500,24),
            // Large Course Tape
            new System.Drawing.Size(500,36),
        };

        public override void InitializeControl()
        {
            // Info.Size indexes s_Sizes, so it must be 0 or 1; 0 is the 24-pixel tape, and any
            // other value takes the 2x image set and 7.5 pixels per degree.
            _size = s_Sizes[Info.Size];
            if (Info.Size == 0)
            {
                _courseTapeFilename = Constants.ImagesDir + "CourseTape.png";
                _courseTapeMaskFilename = Constants.ImagesDir + "CourseTape_mask.png";
                _topMarkerFilename = Constants.ImagesDir + "TopMarker.png";
                _topMarkerMaskFilename = Constants.ImagesDir + "TopMarker_mask.png";
                _ballFilename = Constants.ImagesDir + "BearingBall.png";
                _ballMaskFilename = Constants.ImagesDir + "BearingBall_mask.png";
                _pixelsPerDegree = 5;
            }
            else
            {
                _courseTapeFilename = Constants.ImagesDir + "CourseTape2x.png";
                _courseTapeMaskFilename = Constants.ImagesDir + "CourseTape2x_mask.png";
                _topMarkerFilename = Constants.ImagesDir + "TopMarker2x.png";
                _topMarkerMaskFilename = Constants.ImagesDir + "TopMarker2x_mask.png";
                _ballFilename = Constants.ImagesDir + "BearingBall2x.png";
                _ballMaskFilename = Constants.ImagesDir + "BearingBall2x_mask.png";
                _pixelsPerDegree = 7.5f;
            }
            // The background is transparent when the colour's enum value is even, or in night mode
            // outside instrument configuration mode; OnDirty recomputes the same rule.
            _isTransparent = ((((int)Info.Color) % 2 == 0) || (CurrentState.IsNightMode && !CurrentState.InstConfigMode));
            // The three overlays are created once with no bitmap and are only shown again on later
            // initializations; SetupImage attaches their bitmaps.
            if (_tapeOverlay == null)
            {
                _tapeOverlay = AddOverlay("CourseTape-Tape:" + Name, null as AlphaBitmap, AlphaFactor, Location.X, Location.Y);
                _topMarkerOverlay = AddOverlay("CourseTape-Marker:" + Name, null as AlphaBitmap, AlphaFactor, Location.X, Location.Y);
                _bearingBallOverlay = AddOverlay("CourseTape-Ball:" + Name, null as AlphaBitmap, AlphaFactor, Location.X, Location.Y);
            }
            else
            {
                ShowOverlays();
            }
            // Night mode dims only the tape layer, to alpha 192 out of 255; the marker and ball
            // keep their own alpha.
            _tapeOverlay.AlphaFactor = CurrentState.IsNightMode ? 192 : 255; // Unfortunate hack...
            _bearingBallOverlay.Visible = false;
            this.ForcedRefreshMills = 500;
            SetupImage();
        }

        protected override void OnDirty()
        {
            base.OnDirty();
            _isTransparent = ((((int)Info.Color) % 2 == 0) || (CurrentState.IsNightMode && !CurrentState.InstConfigMode));
        }
        private void SetupImage()
        {
            // The output bitmap is reallocated only when it is missing or no longer matches the
            // control size, and the old one is disposed first.
            if (_finalCourseTapeImage == null || _finalCourseTapeImage.Height != Size.Height || _finalCourseTapeImage.Width != Size.Width)
            {
                if (_finalCourseTapeImage != null)
                {
                    _finalCourseTapeImage.Dispose();
                }
                _finalCourseTapeImage = new Bitmap(Size.Width, Size.Height);
            }
            _tapeOverlay.Bitmap = _finalCourseTapeImage;
            // The source images are reloaded when none exist yet or when Info.Size changed the
            // filenames. All three are disposed together because they are always loaded together.
            if (_gridImage == null || _lastCourseTapeFilename != _courseTapeFilename)
            {
                if (_gridImage != null)
                {
                    _gridImage.Dispose();
                    _topMarkerBitmap.Dispose();
                    _ballbearingBitmap.Dispose();
                }
                _gridImage = new AlphaBitmap(_courseTapeFilename);
                _topMarkerBitmap = new AlphaBitmap(_topMarkerFilename);
                _ballbearingBitmap = new AlphaBitmap(_ballFilename);
            }
            _topMarkerOverlay.AlphaBitmap = _topMarkerBitmap;
            _bearingBallOverlay.AlphaBitmap = _ballbearingBitmap;
            _lastCourseTapeFilename = _courseTapeFilename;
            _wasTransparent = _isTransparent;
            _bearingBallOverlay.Visible = false; // force redraw
            CenterMarkerOverlay();
        }

        private void CenterMarkerOverlay()
        {
            // Centres the top marker over the control, and does nothing until the marker bitmap is
            // loaded. Example: Location.X 10, width 500 and a 20-pixel marker give 10 + 250 - 10 =
            // 250.
            if (_topMarkerOverlay != null && _topMarkerOverlay.AlphaBitmap != null && _topMarkerOverlay.AlphaBitmap.Width > 0)
            {
                _topMarkerOverlay.X = (Location.X + (Size.Width / 2)) - (_topMarkerOverlay.AlphaBitmap.Width / 2);
            }
        }

        public override System.Drawing.Size Size
        {
            get
            {
                return base.Size;
            }
            set
            {
                base.Size = value;
                CenterMarkerOverlay();
            }
        }

        public override System.Drawing.Point Location
        {
            get
            {
                return base.Location;
            }
            set
            {
                base.Location = value;
                CenterMarkerOverlay();
            }
        }

        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // Only a real change acts; becoming visible renders right away rather than waiting
                // for the next refresh.
                if (value != base.Visible)
                {
                    base.Visible = value;
                    if (value)
                    {
                        Render();
                    }
                }
            }
        }

        public override bool Render()
        {
            bool changed = false;
            Angle course = CurrentState.PersistentState.CurrentCourse;
            // Course and bearing are both converted to magnetic when the setting is on, so the
            // tape and the ball use one reference.
            if (CurrentState.Settings.MagneticBearings)
            {
                course = Geo.ConvertTrueToMagnetic(course, CurrentState.PersistentState.CurrentLocation);
            }
            CurrentState.FlightData.EnsureUpdated();
            // -1 degrees marks "no bearing" whenever flight data is invalid or has no current
            // bearing.
            Angle bearing = Angle.FromDegrees(-1);
            if (CurrentState.FlightData.DataValid && CurrentState.FlightData.CurrentBearing.HasValue)
            {
                bearing = CurrentState.FlightData.CurrentBearing.Value;
                if (CurrentState.Settings.MagneticBearings)
                {
                    bearing = Geo.ConvertTrueToMagnetic(bearing, CurrentState.PersistentState.CurrentLocation);
                }
            }
            Angle turn = CurrentState.FlightData.Turn;
            bool isBallVisible = CurrentState.FlightData.DataValid && CurrentState.FlightData.CurrentBearing.HasValue && turn.IsValid;
            // The ball is hidden right away here, not only inside the queued drawing step.
            if (!isBallVisible)
            {
                _bearingBallOverlay.Visible = false;
            }
            // Angles are compared after dropping the lowest bit of their base units, so a change
            // in that bit alone does not mark the tape dirty; any change in ball visibility does.
            // The |= keeps dirtiness set elsewhere.
            IsDirty |= course._BaseUnits >> 1 != _lastCourse._BaseUnits >> 1 || bearing._BaseUnits >> 1 != _lastBearing._BaseUnits >> 1 || isBallVisible != _wasBallVisible;
            // IsDirty is read once, so the queued lambda acts on the state at queue time together
            // with the course, bearing and turn captured from this call.
            bool captured = this.IsDirty;
            if (captured || IsSelected)
            {
                // When only selected and not dirty, the lambda skips the tape redraw and just
                // re-adds the selection rectangle onto the existing bitmap.
                SKGLRenderer.ExecuteBeforeNextRender("UpdateCourseTape", () =>
                {
                    using (Graphics e = Graphics.FromImage(_finalCourseTapeImage))
                    {
                        if (captured)
                        {
                            _lastBearing = bearing;
                            _lastCourse = course;
                            _wasBallVisible = isBallVisible;

                            int gridCenterX = this._gridImage.Width / 2;
                            // Course 180 maps to the grid centre, each degree shifts the slice by
                            // _pixelsPerDegree, and half the control width is subtracted to centre
                            // the slice. Example on the small tape: course 190 gives gridCenterX +
                            // 50 - 250.
                            int srcX = System.Convert.ToInt32(gridCenterX + (course.Degrees360D - 180) * this._pixelsPerDegree) - (this.Size.Width / 2);
                            System.Drawing.Rectangle srcRect = new System.Drawing.Rectangle(srcX, 0, this.Size.Width, this.Size.Height);
                            System.Drawing.Rectangle destRect = new System.Drawing.Rectangle(0, 0, this.Size.Width, this.Size.Height);
                            // The bitmap is cleared to transparent or white before the slice is
                            // drawn over it.
                            if (this._isTransparent)
                            {
                                e.Clear(Color.Transparent);
                            }
                            else
                            {
                                e.Clear(Color.White);
                            }
                            e.DrawImage(_gridImage.Bitmap, destRect, srcRect, GraphicsUnit.Pixel, true);
                            // The -1 keeps the right and bottom edges of the orange border inside
                            // the bitmap.
                            e.DrawRectangle(iPens.Orange, 0, 0, this.Size.Width - 1, this.Size.Height - 1);
                            if (isBallVisible)
                            {
                                // The ball sits at the centre, shifted left for positive turn
                                // values. Example on the large tape: a turn of 10 degrees gives
                                // -75 + 250 = 175.
                                int ballX = System.Convert.ToInt32(((double)(-turn.Degrees) * (double)this._pixelsPerDegree) + (this.Size.Width / 2));
                                // The ball is hidden when its centre would fall on or past either
                                // edge of the tape.
                                if (ballX <= 0 || ballX >= this.Size.Width)
                                {
                                    this._bearingBallOverlay.Visible = false;
                                }
                                else
                                {
                                    this._bearingBallOverlay.X = this.Location.X + ballX - this._bearingBallOverlay.AlphaBitmap.Width / 2;
                                    // The ball sits just below the top marker and overlaps it by
                                    // one pixel.
                                    this._bearingBallOverlay.Y = this.Location.Y + this._topMarkerOverlay.AlphaBitmap.Height - 1;
                                    this._bearingBallOverlay.Visible = true;
                                }
                            }
                            else
                            {
                                this._bearingBallOverlay.Visible = false;
                            }
                            changed = true;
                        }
                        // This runs on every queued pass, including selection-only ones, and then
                        // flags the bitmap dirty so the new pixels are picked up.
                        AddSelectionRectangle(e);
                        _finalCourseTapeImage.MarkImageDirty("CourseTapeRendered");
                        e.Flush();
                    }
                }, null);
            }

            return changed;
        }

        #region ================= IMPLEMENTATION OF InstrumentCore METHODS AND PROPERTIES ===============================

        /// <summary>
        /// Left empty: the tape shows no instrument text.
        /// </summary>
        public override void GetInstrumentText(ref string text, ref string subText)
        {
        }

        public override string InstrumentName
        {
            get
            {
                return "CourseTape";
            }
        }

        public override string LabelText
        {
            get
            {
                return "";
            }
        }

        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }

        #endregion
    }
}
