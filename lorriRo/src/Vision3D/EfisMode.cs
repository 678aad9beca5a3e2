/*
 * Runs the 3D synthetic-vision (EFIS) view that sits beside or over the 2D aviation map, and turns
 * touch or mouse drags in that view into camera turns or map pans. On activation it sizes the
 * viewport (full screen, or half the screen in split mode), hands itself to Context3D as the
 * active view and registers as the map's center modifier. Each mouse-down casts a ray from the
 * camera through the pointer to find the ground point, and later moves are measured against that
 * stored MouseQuery. The map center, map rotation and camera facing/pitch are shared state that
 * the turn and pan paths keep consistent. The nested Overlay draws the pitch ladder and the
 * split-screen border.
 */
using System;
using System.Drawing;
using System.Threading;
using lorriRo.Controls;
using lorriRo.Forms;
using lorriRo.MapControls;
using OpenTK;
using OpenTK.Graphics;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// Singleton reached through Instance; the private constructor and the static helpers all refer
    /// to the one s_Instance.
    /// </summary>
    public class EfisMode: IView3D, AviationMap.ICenterModifier
    {
        /// <summary>
        /// Created lazily by Instance and never replaced; the static IsActive reads it directly so
        /// that it does not construct the object.
        /// </summary>
        private static EfisMode s_Instance;

        private Point[] _linePoints = new Point[2];
        private Context3D _context;
        private Rectangle _viewportBounds;
        /// <summary>
        /// Static split-screen rectangle, set by the constructor to the top half of the screen in
        /// portrait or the left half in landscape; GetScreenFocalOffset reads its size even while
        /// full screen is active.
        /// </summary>
        private static Rectangle _splitScreenBounds;

        private Overlay _overlay;
        private bool _isActive;
        
        /// <summary>
        /// DisableContentLoading stays true until ApplicationTime reaches this value; mouse-down
        /// and turning push it forward, mouse-up and panning reset it to Time.Zero.
        /// </summary>
        public static Time EarliestTimeToLoadContent;
        

        /// <summary>
        /// Map center snapshot taken just before _AdjustMapCenter is queued; if the center changes
        /// before that tick runs, the adjustment is skipped.
        /// </summary>
        private Coordinate _prevMapCtr;
        /// <summary>
        /// With the default true, the left button turns the camera and the other button pans;
        /// setting it false swaps the two.
        /// </summary>
        public bool TurnCameraOnLeftMouseDown = true;
        /// <summary>
        /// The smaller screen dimension, e.g. 600 for an 800x600 screen.
        /// </summary>
        private int _minScreenDim = (Constants.Height < Constants.Width) ? Constants.Height : Constants.Width;

        /// <summary>
        /// State captured at mouse-down, or again when a drag first counts as moved, that later
        /// moves are measured against: screen point, starting camera facing and pitch, map center,
        /// and the ground point hit by the ray.
        /// </summary>
        private class MouseQuery
        {
            public bool IsValid;
            public bool IsAboveHorizon;
            public Point ScreenLocation;
            public float MouseYaw;
            public float MousePitch;
            public float StartPitch;
            public float StartFacing;
            /// <summary>
            /// Map center at capture time; panning offsets it by how far the ground point under the
            /// pointer has moved.
            /// </summary>
            public Coordinate StartLocation;
            public Vector3 CameraPosition;
            public Coordinate CameraStartLocation;
            /// <summary>
            /// Camera height in terrain-scaled units (camera Position.Y); it can be raised during
            /// capture so the camera stays above ground near the hit point.
            /// </summary>
            public float CameraScaledMSL;
            /// <summary>
            /// Distance marched along the ray before capture stopped; right-click uses it to widen
            /// the airport search radius.
            /// </summary>
            public float Distance;
            public Coordinate MouseDownLocation;
            /// <summary>
            /// Scaled terrain elevation at the hit point; pans intersect rays with a horizontal
            /// plane at this height.
            /// </summary>
            public float MouseDownScaledMSL;
        }

        private MouseQuery _mouseQuery = new MouseQuery();

        /// <summary>
        /// First access constructs the instance and immediately registers it with EFIS, so even
        /// read-only callers such as IsModeFullScreen create the singleton.
        /// </summary>
        public static EfisMode Instance
        {
            get
            {
                if (s_Instance == null)
                {
                    s_Instance = new EfisMode();
                    EFIS.Instance.SetEfisMode(s_Instance);
                }

                return s_Instance;
            }
        }

        public Rectangle ViewportBounds
        {
            get => _viewportBounds;
            // Work happens only when the rectangle really changes: the cached reciprocal size used
            // to map pixels to the -1..1 range is recomputed, and listeners get the new bounds. A
            // zero width or height yields an infinite float reciprocal rather than an exception.
            set
            {
                if (_viewportBounds != value)
                {
                    _viewportBounds = value;

                    InvViewportSize = new Vector2(1.0f / _viewportBounds.Width, 1.0f / _viewportBounds.Height);

                    ViewportBoundsChanged?.Invoke(value);
                }
            }
        }

        private Rectangle _GetViewportBounds()
        {
            return _viewportBounds;
        }

        public event Action<Rectangle> ViewportBoundsChanged;

        public Vector2 InvViewportSize { get; private set; }

        public bool IsFastUpdated { get { return true; } }

        public bool IsFullScreen
        {
            get => EFIS.Instance.IsFullScreen;
            private set => EFIS.Instance.IsFullScreen = value;
        }

        /// <summary>
        /// Flipped only by the context-menu item; while true, IsPanningAllowedNow stays true even
        /// when the aircraft moves.
        /// </summary>
        public static bool IsPanningAllowedWhileMoving { get; private set; }

        public static bool IsTrackingOwnship => _IsTrackingOwnship();

        /// <summary>
        /// Checked in order: a map that was tracking the airplane wins, then the user's
        /// allow-panning option stops tracking, and otherwise tracking follows whether the aircraft
        /// is moving.
        /// </summary>
        private static bool _IsTrackingOwnship()
        {
            if (AviationMap.Instance.WasTrackingAirplane)
                return true;

            if (IsPanningAllowedWhileMoving)
                return false;

            return IsOwnshipMoving;
        }

        /// <summary>
        /// Moving means a ground speed of at least 7 knots; 6.9 kt still counts as stopped.
        /// </summary>
        public static bool IsOwnshipMoving => CurrentState.Aircraft.Speed.Knots >= 7;

        /// <summary>
        /// Panning is allowed when the option is on or the aircraft is stopped; otherwise
        /// non-turning drags do nothing.
        /// </summary>
        public static bool IsPanningAllowedNow => (IsPanningAllowedWhileMoving || !IsOwnshipMoving);

        /// <summary>
        /// Reading Instance constructs the singleton when needed, so this normally returns the
        /// instance's full-screen flag.
        /// </summary>
        public static bool IsModeFullScreen => (Instance == null) ? Settings3D.Instance.DefaultToFullscreen : Instance.IsFullScreen;

        /// <summary>
        /// The map part of the screen beside the split 3D view: below it in portrait, to its right
        /// in landscape. With a 1024x600 landscape screen and a 512-wide viewport this is (512, 0,
        /// 512, 600).
        /// </summary>
        public Rectangle GetMapArea()
        {
            if (Constants.IsPortraitMode)
                return new Rectangle(0, ViewportBounds.Height, Constants.Width, Constants.Height - ViewportBounds.Height);

            return new Rectangle(ViewportBounds.Width, 0, Constants.Width - ViewportBounds.Width, Constants.Height);
        }

        private MapProjection _projection = new MapProjection("EfisMode");
        /// <summary>
        /// Upper limit on the horizontal pan distance; _UpdateMouseQuery sets it to either the
        /// marched distance or MaxDist on each capture.
        /// </summary>
        private float _maxPanDist = 100000f;

        /// <summary>
        /// Sets the split bounds first, since the non-full-screen branch copies them into
        /// ViewportBounds.
        /// </summary>
        private EfisMode()
        {
            if (Constants.IsPortraitMode)
                _splitScreenBounds = new Rectangle(0, 0, Constants.Width, Constants.Height / 2);
            else
                _splitScreenBounds = new Rectangle(0, 0, Constants.Width / 2, Constants.Height);

            IsFullScreen = Settings3D.Instance.DefaultToFullscreen;

            if (IsFullScreen)
            {
                // Clearing the low bit rounds the width down to an even number, e.g. 1025 becomes
                // 1024; the split width on the other branch is rounded the same way.
                var w = (Constants.Width >> 1) << 1;
                ViewportBounds = new Rectangle(0, 0, w, Constants.Height);
            }
            else
            {
                _splitScreenBounds.Width = (_splitScreenBounds.Width >> 1) << 1;
                ViewportBounds = _splitScreenBounds;
            }

            _overlay = new Overlay(this);
        }

        bool IView3D.IsActive => _isActive;

        bool AviationMap.ICenterModifier.IsActive => _isActive;

        public static bool IsActive => _GetIsActive();

        /// <summary>
        /// All three checks are needed: the instance exists, it is flagged active, and Context3D
        /// currently renders this view.
        /// </summary>
        private static bool _GetIsActive()
        {
            return (s_Instance != null) && s_Instance._isActive && ReferenceEquals(Context3D.Instance.View, s_Instance);
        }


        public void EnsureNotActive()
        {
            if (IsActive)
            {
                // The render count is recorded before Deactivate so EFIS knows the last frame that
                // had the view active.
                EFIS.Instance._LastActiveRenderCount = AviationMap.Instance.RenderScreenCount + 1;
                Deactivate();
            }
        }

        /// <summary>
        /// Lets the render side hold back content loads while a turn is in progress, until the time
        /// set by the mouse handlers.
        /// </summary>
        public static bool DisableContentLoading => Time.ApplicationTime < EarliestTimeToLoadContent;

        public View3DPanel InstrumentView => View3DPanel.ActiveInstance;

        public static bool IsActivating { get; private set; }

        public void Activate()
        {
            Activate(true);
        }

        /// <summary>
        /// The checks run in order, and each failure shows a message and returns before any state
        /// changes; a second call while already active also returns early. When adjustCenter is
        /// false the map center is left alone.
        /// </summary>
        public void Activate(bool adjustCenter)
        {
            if (!EFIS.Instance.IsEnabled)
            {
                iMessageBox.ShowModal(null, "EFIS is not enabled for this device.", "EFIS Not Enabled", iMessageBox.Buttons.OK);
                return;
            }
            if (!Constants.DoesElevationsDataExist || !Constants.IsDataUpdateComplete())
            {
                iMessageBox.ShowModal(null, "EFIS requires high resolution Elevations and Water features, which has not yet been downloaded.", "Hi-Rez Not Available Yet", iMessageBox.Buttons.OK);
                return;
            }

            Log.EnableAlwaysFlush(5);

            // Returning here keeps a repeated activation from re-registering the view or queuing
            // another center adjustment.
            if (IsActive)
                return;

            if (_context == null)
                _context = Context3D.Instance;
            
            // The database prompt is queued one second later rather than shown immediately;
            // choosing the Cancel result starts the check-for-updates flow.
            if (_context.IsDisabled || !Constants.DoesHiRezHydroDataExist)
            {
                Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () =>
                                                                            {
                                                                                iMessageBox.HighlightCancelButton();
                                                                                var res = iMessageBox.ShowModal(null, "Synthetic Vision / EFIS View requires updated Geographic Databases. Touch Menu -> Check For Updates to update the databases on this device.", "Updated Geographic Databases Required", iMessageBox.Buttons.OKCancel, "Later", "Get Data");
                                                                                if (res == iDialogResult.Cancel)
                                                                                {
                                                                                    lorriRo.Application.MainMenuController.Select_CheckForUpdates(Coordinate.Null, Platform.Instance.MousePosition, null);
                                                                                }
                                                                            });

                
                return;
            }
            // IsActivating is true only for the duration of the setup calls, and the finally
            // resets it even if one of them throws.
            try
            {
                if (!AviationMap.Instance.IsGeorefMode)
                    CurrentState.App.GoBackToMapMode(lorriRo.Charts.Controller.ActiveLayer, false);

                IsActivating = true;

                // Viewport bounds must be set before OnActivateView so the renderer starts with
                // the right size.
                _SetViewportBounds();
                _isActive = true;
                
                _context.OnActivateView(this);
                _LoadInstruments();

                CurrentState.PersistentState.IsEfisActive = true;

                // The center snapshot is taken now and compared on the next tick, so a center
                // change made meanwhile suppresses the adjustment.
                if (adjustCenter)
                {
                    _prevMapCtr = AviationMap.Instance.CenterLocation;
                    Platform.Instance.ExecuteOnNextTick(_AdjustMapCenter);
                }
                // From here on the map consults this object for its center.
                AviationMap.Instance.CenterModifier = this;

                EnsureInstrumentGroup();
            }
            finally
            {
                IsActivating = false;
            }
            // Handlers queue up on each activation; the next frame forces a camera update so the
            // first image reflects the current aircraft state.
            Context3D.OnBeforeNextRender += () =>
                                            {
                                                CameraUpdater.Instance.ForceNextUpdate = true;
                                            };
        }

        /// <summary>
        /// Reloads instrument settings and rebuilds controls; activation, deactivation and the
        /// full-screen toggle all call this, since each changes the screen layout.
        /// </summary>
        private void _LoadInstruments()
        {
            CurrentState.InstrumentSettings = InstrumentSettings.Load();

            CurrentState.App.SetupControls(null, false, "EfisToggled1");
        }

        public void EnsureInstrumentGroup()
        {
            // switch back to saved instrument group if needed
            if (CurrentState.PersistentState.ActiveInstrumentGroup != CurrentState.App.LastSetupInstrumentGroup)
                CurrentState.App.SetupInstruments(null, false, "EfisToggled2");
        }

        /// <summary>
        /// Full screen takes the whole screen at its exact width, unlike the constructor's
        /// even-rounded width; split mode reuses _splitScreenBounds.
        /// </summary>
        private void _SetViewportBounds()
        {
            if (IsFullScreen)
            {
                ViewportBounds = new Rectangle(0, 0, Constants.Width, Constants.Height);
                return;
            }
            ViewportBounds = _splitScreenBounds;
        }

        /// <summary>
        /// Runs on the tick after activation or deactivation. When the map tracks the airplane it
        /// only marks the map changed. Otherwise it forces a fresh 3D render no earlier than 70 ms
        /// from now and moves the map center so the 3D focal point lines up with the visible map
        /// area.
        /// </summary>
        private void _AdjustMapCenter()
        {
            if (AviationMap.Instance.TrackingAirplane)
            {
                AviationMap.Instance.SetMapChanged("EfisModeToggle");
                return;
            }

            if (_context == null)
                _context = Context3D.Instance;

            // Clearing HasRendered also hides the split border until the first new frame is ready,
            // because OnBlitted checks it.
            _context.HasRendered = false;
            _context.ForceNextRender = true;
            _context.EarliestRender = Time.ApplicationTime + Time.FromMilliseconds(70);

            Coordinate coord = AviationMap.Instance.CenterLocation;
            // A center changed since the snapshot means the user or another component moved the
            // map, so that position is kept.
            if (coord != _prevMapCtr)
                return;
            
            Coordinate focalCoord;
            var pt = GetScreenFocalPoint(out focalCoord);
            // When active, only the latitude is shifted by the difference between the latitude
            // under the modified screen center and the focal latitude. After deactivation the map
            // simply centers on the focal coordinate.
            if (IsActive)
            {
                pt = GetModifiedScreenCenter();
                var diff = Coordinate1.FromBaseUnits(AviationMap.Instance.Projection.ScreenXYToCoord(pt.X, pt.Y).Latitude.BaseUnits - focalCoord.Latitude.BaseUnits);
                coord.Latitude.BaseUnits += diff.BaseUnits;
            }
            else
                coord = focalCoord;
            
            // When a camera updater exists, the next camera update is allowed to snap for the
            // following 400 ms.
            AviationMap.Instance.SetModifiedCenterLocation(coord);
            if (CameraUpdater.Instance != null)
                EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(400);
        }

        /// <summary>
        /// Clears the EFIS map rotation and, on the ground only, resets map rotation to zero. The
        /// active flag and mouse state are cleared before the early return, so calling this on a
        /// never-activated view is harmless.
        /// </summary>
        public void Deactivate()
        {
            if (AviationMap.Instance.IsGeorefMode)
                CurrentState.PersistentState.IsEfisActive = false;

            AviationMap.Instance.EfisTrackUpAngle = Angle.Null;
            if (!FlightPhaseManager.Instance.IsInFlight)
                AviationMap.Instance.Rotation = Angle.Zero;

            EFIS.Instance.IsMouseDown = false;
            _isActive = false;

            if (ReferenceEquals(AviationMap.Instance.CenterModifier, this))
                AviationMap.Instance.CenterModifier = null;

            // A null context means Activate never got past its checks, so there is no view to hand
            // back or layout to restore.
            if (_context == null)
                return;

            _context.OnDeactivateView(this);
            _LoadInstruments();

            // Snapshot for _AdjustMapCenter, which now takes its inactive branch and recenters the
            // map on the focal coordinate.
            _prevMapCtr = AviationMap.Instance.CenterLocation;

            // trigger a refresh of the chart w/ restored center
            Platform.Instance.ExecuteOnNextTick(_AdjustMapCenter);
            EnsureInstrumentGroup();
            CurrentState.App.LocationOfInterest.SetCoordinate(Coordinate.Null, "EFIS-Deactivate");
        }

        /// <summary>
        /// The border is drawn only in split-screen mode, and only after the 3D view has produced a
        /// frame.
        /// </summary>
        public void OnBlitted(SkiaSharp.SKCanvas canvas)
        {
            if (!IsActive || !_context.HasRendered)
                return;

            if (IsFullScreen)
                return;
            
            _overlay.DrawBorder(canvas);

        }

        public bool IsTurningMouse { get; private set; }

        /// <summary>
        /// Resets per-gesture state: the click guard, the moved flag and the turn distance. It also
        /// sets the ray length for this gesture and captures the starting MouseQuery. Without a
        /// renderer nothing is captured and later moves return early.
        /// </summary>
        public void OnMouseDown(Point mouseLoc, bool isLeftMouseButton)
        {
            _lastMapCenter = Coordinate.Null;
            if (_context.Renderer == null)
                return;

            // The render thread is raised for the drag and restored on the tick after mouse-up.
            Context3D.RenderThread.Priority = ThreadPriority.AboveNormal;
            
            EFIS.Instance.IsMouseDown = true;
            EFIS.Instance.IsLeftMouse = isLeftMouseButton;
            // True when the pressed button matches TurnCameraOnLeftMouseDown; OnMouseMove uses it
            // to pick between turning and panning.
            IsTurningMouse = (TurnCameraOnLeftMouseDown == isLeftMouseButton);
            _wasMouseMoved = false;
            _disableClick = false;
            
            AviationMap.MeasureTool.Instance.IsActive = false;
            _turnDist2 = 0;

            // Turning delays content loading for one second; panning leaves it enabled.
            if (IsTurningMouse)
                EarliestTimeToLoadContent = Time.ApplicationTime + Time.FromMilliseconds(1000);
            else
                EarliestTimeToLoadContent = Time.Zero;

            // Ray reach grows with altitude: at 1000 ft AGL the factor is 0.4 + 0.4 = 0.8 of the
            // terrain fade-out distance.
            var a = 0.4f + Camera.Instance.AGL * 0.0004f;
            
            MaxDist = Renderer3D.TerrainFadeOut.Y * a;

            _mouseDownScreenLoc = mouseLoc;
            _timeOfMouseDown = Time.ApplicationTime;
            _UpdateMouseQuery(mouseLoc, _mouseQuery);
            // A press that closes a popup, or lands while a popup menu is visible, must not also
            // count as a click on the 3D view.
            if (AviationMap.Instance.ClosedPopupOnMouseDown || (PopupMenu.ActiveInstance != null) && PopupMenu.ActiveInstance._form.Visible)
                _disableClick = true;
        }

        private Point _mouseDownScreenLoc;
        private Time _timeOfMouseDown;
        private float MaxDist;
        private bool _wasMouseMoved;


        /// <summary>
        /// A drag counts as moved once it exceeds 15 px (225 squared) on compact layouts or 20 px
        /// (400) otherwise, or once 250 ms have passed. The result stays latched until the next
        /// mouse-down. At the moment it first becomes true the query is recaptured, so turn deltas
        /// start from that point rather than from the original press.
        /// </summary>
        private bool _WasMouseMoved(Point mouseLoc)
        {
            if (!_wasMouseMoved)
            {
                var dist2 = MathUtil.DistanceSquaredBetweenPoints(_mouseDownScreenLoc, mouseLoc);
                var minDist2 = Constants.IsCompactLayout ? 225 : 400;

                _wasMouseMoved = (dist2 > minDist2);
                if (!_wasMouseMoved)
                {
                    var elap = (int) (Time.ApplicationTime.Milliseconds - _timeOfMouseDown.Milliseconds);
                    _wasMouseMoved = (elap >= 250);
                }
                if (_wasMouseMoved)
                    _UpdateMouseQuery(mouseLoc, _mouseQuery);
            }

            return _wasMouseMoved;
        }
        
        public void OnMouseUp(Point mouseLoc, bool isLeftMouseButton)
        {
            if (_context.Renderer == null)
                return;

            // restore it to normal thread priority, but let the pan operation complete before allowing new renders
            Platform.Instance.ExecuteOnNextTick(() =>
                                                {
                                                    AviationMap.Instance.SetMapChanged("EfisMouseUp");
                                                    Context3D.RenderThread.Priority = Context3D.DefaultThreadPriority;
                                                });

            // Clearing the last yaw delta makes the next turn gesture start its rotation
            // accounting from zero.
            _lastYawDelta = 0;
            EarliestTimeToLoadContent = Time.Zero;
            EFIS.EarliestTimeForNextLayerCombine = Time.ApplicationTime + Time.FromMilliseconds(400);
            AviationMap.Instance.SetMapChanged("EfisMouseUp");

            // When the user has taken manual control of pitch/yaw while following the aircraft,
            // the camera returns to automatic framing four seconds after release.
            if (!Camera.AutoUpdatePitchYaw && IsTrackingOwnship)
            {
                CameraUpdater.Instance.TimeToRecenterCamera = Time.ApplicationTime + Time.FromSeconds(4);
            }

            EFIS.Instance.IsMouseDown = false;
            var dist2 = MathUtil.DistanceSquaredBetweenPoints(_mouseDownScreenLoc, mouseLoc);
            var minDist2 = Constants.IsCompactLayout ? 225 : 400;

            // A click needs a short press (under 250 ms) that either did not move or, for a turn,
            // whose drag from the query point stayed within the move threshold.
            if (!_WasMouseMoved(mouseLoc) || (IsTurningMouse && (_turnDist2 <= minDist2)))
            {
                var elap = (int) (Time.ApplicationTime.Milliseconds - _timeOfMouseDown.Milliseconds);
                if (elap < 250)
                    OnClick(mouseLoc, EFIS.Instance.IsLeftMouse);
            }

        }
        
        /// <summary>
        /// Each move uses the stored MouseQuery rather than the previous move, so results depend
        /// only on the press point and the current pointer and do not drift. A pan moves the map
        /// center. A turn sets camera facing and pitch and keeps the map rotation in step.
        /// </summary>
        public void OnMouseMove(Point mouseLoc)
        {
            if (_context.Renderer == null)
                return;
            
            // An invalid query, such as a ray that left the data area, ignores the whole drag
            // until the next press.
            if (!_mouseQuery.IsValid || !EFIS.Instance.IsMouseDown)
                return;

            
            var mq = _mouseQuery;
            var map = AviationMap.Instance;
            float yaw, pitch;
            Quaternion yawRot;
            
            _FindMouseYawPitch(mouseLoc, out yaw, out pitch, out yawRot);

            var cam = Camera.Instance;

            if (!IsTurningMouse)
            {
                if (IsPanningAllowedNow)
                {
                    // Height of the camera above the ground point hit at press time; the current
                    // ray is intersected with that same plane.
                    float scaledMSL = mq.CameraScaledMSL - mq.MouseDownScaledMSL;
                    var isectLoc = _FindCoordinateFromYawPitchAGL(mq.CameraPosition, yawRot, pitch, ref scaledMSL);
                    if (!isectLoc.IsValid)
                        return;
                    
                    // When the map is still tracking the airplane, tracking is dropped and the
                    // press-time ground point is shifted by the offset between the screen focal
                    // location and the aircraft. The pan then starts from the view the user
                    // actually sees.
                    if (map.TrackingAirplane)
                    {
                        map.TrackingAirplane = false;
                        
                        if (!AviationMap.Instance.IsMouseDownOnEFIS)
                            Camera.AutoUpdatePitchYaw = true;

                        var aco = map.GetScreenFocalLocation();

                        var aircraftLoc = CurrentState.Aircraft.Location;
                        var diffLat = aco.Latitude.BaseUnits - aircraftLoc.Latitude.BaseUnits;
                        int diffLon = aco.Longitude.BaseUnits - aircraftLoc.Longitude.BaseUnits;

                        mq.MouseDownLocation.Latitude.BaseUnits -= diffLat;
                        mq.MouseDownLocation.Longitude.BaseUnits -= diffLon;
                    }
                    // The map center moves opposite to the ground-point movement. If the ray now
                    // hits 100 units further north than at press time, the center moves 100 units
                    // south, so the same ground stays under the pointer.
                    var diffCoord = Coordinate.FromBaseUnits(isectLoc.Latitude.BaseUnits - mq.MouseDownLocation.Latitude.BaseUnits,
                                                          isectLoc.Longitude.BaseUnits - mq.MouseDownLocation.Longitude.BaseUnits);

                    var newLoc = mq.StartLocation;

                    newLoc.Latitude.BaseUnits -= diffCoord.Latitude.BaseUnits;
                    newLoc.Longitude.BaseUnits -= diffCoord.Longitude.BaseUnits;
                    
                    // Both tracking flags are cleared so the map does not snap back to the
                    // aircraft after the pan.
                    map._restoreTrackingAirplane = false;
                    map.TrackingAirplane = false;

                    map.CenterLocation = newLoc;
                    map.SetMapChanged("3DViewPan");

                    // Keeps the camera at its current altitude while the map center moves under
                    // it.
                    CameraUpdater.Instance.MaintainAltitude();
                }
                Context3D.IsImageReady = false;
                return;
            }

            // Until the drag passes the distance or time threshold, the frame is only invalidated,
            // which keeps small jitter from turning the camera.
            if (!_WasMouseMoved(mouseLoc))
            {
                Context3D.IsImageReady = false;
                return;
            }

            EarliestTimeToLoadContent = Time.ApplicationTime + Time.FromMilliseconds(250);

            var rend = _context.Renderer;
            Camera.AutoUpdatePitchYaw = false;

            var vp = ViewportBounds;
            var fov = Renderer3D.BaseFOV;
            // Pixel offsets from the query point, which is the press point or the point where the
            // drag first counted as moved.
            float yawVal = (mouseLoc.X - mq.ScreenLocation.X) ;
            float pitchVal = (mouseLoc.Y - mq.ScreenLocation.Y);

            _turnDist2 = yawVal * yawVal + pitchVal * pitchVal;

            // Horizontal drag as a fraction of viewport width, with the sign inverted.
            var s = -yawVal / vp.Width;

            // Yaw grows faster than linearly with drag and more when the view is steeply pitched,
            // where cos(pitch) is small. With aspect 1, pitch 0 and a 200 px drag in an 800 px
            // viewport, |s| is 0.25, f is about 0.25^1.4 ≈ 0.144, and the yaw change is about 0.39
            // × BaseFOV.
            var f = (float) (Math.Pow(rend.AspectRatio, 0.7) / (0.07 + 0.93 * Math.Cos(pitch)));
            f *= (float) Math.Pow(Math.Abs(s), 1.4);
            
            double valueH = (2.7f * fov) * f;
            if (yawVal > 0)
                valueH = -valueH;

            // Vertical drag maps linearly: half the viewport height changes pitch by 0.65 ×
            // BaseFOV.
            double valueV = (1.3f * fov) * (pitchVal / vp.Height);

            // Facing is set to the target as well, so the turn shows at once instead of easing
            // toward it.
            cam.TargetFacing = mq.StartFacing + (float) valueH;
            cam.Facing = cam.TargetFacing;
            // Only the change since the previous move is added to the rotation accumulator, so
            // repeated moves do not count the same yaw twice.
            var valDiff = valueH - _lastYawDelta;
            _lastYawDelta = valueH;

            var coord = map.TrackingAirplane ? map.ModifiedCenterLocation : map.GetScreenFocalLocation();

            // EfisTrackUpAngle is -(Facing + π/2); a facing of 0 gives -π/2 radians. North-up maps
            // keep their rotation and clear the accumulator.
            EFIS.RotationSinceLastMapRender -= (float) valDiff;
            map.EfisTrackUpAngle = Angle.FromRadians(-1 * (cam.Facing + MathUtil.HalfPi));

            if (map.Orientation != Map.OrientationMode.NorthUp)
                map.Rotation = map.EfisTrackUpAngle;
            else
                EFIS.RotationSinceLastMapRender = 0;
            
            // When the map rotates with the camera, the center is re-applied after the rotation
            // change so the focal ground point stays put on screen.
            if (map.Orientation != Map.OrientationMode.NorthUp)
            {
                if (map.TrackingAirplane)
                    map.SetModifiedCenterLocation(coord);
                else
                    map.SetFocalLocation(coord);
            }

            map.SetMapChanged("EfisTurned");
            _lastMapCenter = coord;

            // The pitch ceiling is recomputed only when the terrain vertical scale changes; with
            // YScale 1 it is atan(0.57735) ≈ 0.524 rad, or 30°.
            if (Terrain3D.YScale != _maxPitchYScale)
            {
                _maxPitchYScale = Terrain3D.YScale;
                _maxPitch = (float) Math.Atan(0.57735f * Terrain3D.YScale);
            }

            // Following the aircraft allows looking straight down (-1.57 rad); a free camera stops
            // at -1.2 rad.
            var maxDown = IsTrackingOwnship ? -1.57f : -1.2f;

            // Pitch is absolute from the press-time pitch, clamped to the range above, and a short
            // snap window lets the camera updater apply it without easing.
            cam.TargetPitch = (float) MathUtil.Clamp(mq.StartPitch + valueV, maxDown, _maxPitch);
            EFIS.SnapNextUpdateTimeout = Time.ApplicationTime + Time.FromMilliseconds(200);

            CameraUpdater.Instance.ForceNextUpdate = true;
            Context3D.IsImageReady = false;
        }

        /// <summary>
        /// Turns the quaternion into an axis and angle, then builds the 4x4 rotation matrix from
        /// those.
        /// </summary>
        private void _ConvertQuatToMat4(ref Quaternion q, out Matrix4 rotMtx)
        {
            Vector3 rotAxis;
            float rotAngle;
            q.ToAxisAngle(out rotAxis, out rotAngle);
            rotMtx = Matrix4.CreateFromAxisAngle(rotAxis, rotAngle);
        }

        #region _UpdateMouseQuery

        /// <summary>
        /// Casts the ray through the pointer and fills mq. Turns, or a time when panning is not
        /// allowed, only need the start values and are marked valid right away. For pans, the ray
        /// is marched forward from the camera until it nears the terrain or reaches MaxDist. The
        /// stop point sets the pan plane, may lift the camera, and yields the ground coordinate
        /// under the pointer. Leaving the data area marks the query invalid.
        /// </summary>
        private void _UpdateMouseQuery(Point mouseLoc, MouseQuery mq)
        {
            mq.IsValid = false;

            float yaw;
            float pitch;
            Quaternion yawRot;

            _FindMouseYawPitch(mouseLoc, out yaw, out pitch, out yawRot);

            var rend = _context.Renderer;
            var cam = rend.Camera;

            // Yaw about Y followed by pitch about X, applied to -Z (the camera's forward axis),
            // gives a unit ray direction in world space.
            var rotV = Quaternion.FromAxisAngle(Vector3.UnitX, pitch);
            var totalRotation = yawRot * rotV;

            Matrix4 mtx;
            _ConvertQuatToMat4(ref totalRotation, out mtx);
            
            
            #region attempting to get unit dir vector

            var p = -Vector3.UnitZ;
            Vector4 dir;
            dir = Vector4.Transform(new Vector4(p, 1f), mtx);
            var v = new Vector3(dir);
            v.Normalize();

#endregion

            var camFwd = cam.Forward;

            var orgPos = cam.Position;

            var orgLoc = cam.Location;
            float alt = 0;

            // Starting height above ground at the camera, in scaled units, matching camera
            // Position.Y.
            float elev = Terrain3D.YScale * Terrain3D.GetElevation(orgLoc).Feet;
            float agl = orgPos.Y - elev;

            mq.ScreenLocation = mouseLoc;
            mq.StartFacing = cam.Facing;
            mq.StartPitch = cam.Pitch;

            mq.MouseYaw = yaw;
            mq.MousePitch = pitch;
            // Rays less than 0.07 rad below level count as above the horizon;
            // _FindCoordinateFromYawPitchAGL then uses a fixed reach instead of a ground
            // intersection.
            mq.IsAboveHorizon = pitch > -0.07f;
            mq.CameraPosition = cam.Position;
            mq.StartLocation = AviationMap.Instance.CenterLocation;
            mq.CameraStartLocation = cam.Location;
            mq.CameraScaledMSL = cam.Position.Y;
            
            // Stop tolerance grows as the ray points further down: at pitch -0.5 it is about 10 ×
            // (0.01 + 0.464) ≈ 4.7 units.
            var MinAGLRes = (float) Math.Abs(10 * (0.01 + Math.Atan(-pitch)));

            bool adjustedForMaxDist = false;
            float s = 0;
            float agl_res = 1000f;
            if (IsTurningMouse || !IsPanningAllowedNow)
            {
                mq.IsValid = true;
                return;
            }

            // Each step is 10 + 0.25 × the current height above ground, so steps are long high up
            // and shrink near the terrain. The total is clipped so the march ends exactly at
            // MaxDist.
            while (true)
            {
                if (agl < 0)
                    s = -0.25f * agl_res;

                // Marching stops when the ray is within tolerance of the ground (a negative height
                // also qualifies), when the MaxDist clip has been applied, or when the last step
                // was under 10 units.
                if (agl <= MinAGLRes || adjustedForMaxDist || Math.Abs(agl_res) < 10)
                {
                    mq.Distance = alt;

                    elev = Terrain3D.GetInterpolatedElevation(orgLoc).Feet * Terrain3D.YScale;
                    mq.MouseDownScaledMSL = elev;
                    
                    var aglTotdal = (mq.CameraScaledMSL - mq.MouseDownScaledMSL);
                    // Minimum clearance above the hit point grows with distance: at 5000 units and
                    // YScale 1 it is 100 + 20 = 120. A free camera that is lower than this is
                    // lifted by the shortfall.
                    var maxAGL = 100f + alt * 0.004f * Terrain3D.YScale;
                    if ((aglTotdal < maxAGL) && !EfisMode.IsTrackingOwnship)
                    {
                        var diff = maxAGL - aglTotdal;
                        cam.Position.Y += diff;

                        mq.CameraScaledMSL += diff;
                        mq.CameraPosition = cam.Position;

                        var c = CameraUpdater.Instance;
                        c._lastAltitude.Feet = (int)(cam.Position.Y / Terrain3D.YScale);
                        c.MaintainAltitude();
                        aglTotdal = maxAGL;
                        // Lowering pitch by atan(lift / distance) keeps the ray aimed near the
                        // same ground point after the lift; a 40-unit lift at 5000 units lowers it
                        // by about 0.008 rad.
                        var mouseDiff = (float) Math.Atan2((double) diff, (double) alt);

                        pitch -= mouseDiff;
                        mq.StartPitch -= mouseDiff;

                        _maxPanDist = alt;
                    }
                    else
                        _maxPanDist = MaxDist;

                    // aglTotdal is passed by reference and may be raised to at least 10 by the
                    // callee.
                    mq.MouseDownLocation = _FindCoordinateFromYawPitchAGL(mq.CameraPosition, yawRot, pitch, ref aglTotdal);

                    mq.IsValid = mq.MouseDownLocation.IsValid;
                    return;
                }
                // Step from the current height above ground, e.g. 410 units when 1600 units up.
                agl_res = (10 + agl * 0.25f);
                if (s != 0)
                {
                    agl_res = s;
                    s = 0;
                }

                var nextAlt = alt + agl_res;

                // Example: alt 9800, step 400, MaxDist 10000 gives a step of 200 and ends the
                // march on the next check.
                if (nextAlt > MaxDist)
                {
                    adjustedForMaxDist = true;
                    agl_res -= (nextAlt - MaxDist);
                }
                alt += agl_res;

                orgPos += agl_res * v;

                // The ray point is converted to a geographic coordinate so the terrain elevation
                // below it can be sampled.
                orgLoc = rend.Terrain.GetCoordinate(orgPos);

                // A ray that leaves the full data area exits the loop and leaves the query
                // invalid.
                if (!GeoRectangle.FullBoundingArea.ContainsCoord(orgLoc))
                    break;

                elev = Terrain3D.GetElevation(orgLoc).Feet * Terrain3D.YScale;
                agl = orgPos.Y - elev;
            }
            mq.IsValid = false;
            return;
        }

        #endregion

        /// <summary>
        /// Multiplies each matrix row by the vector, giving M × r with r treated as a column
        /// vector.
        /// </summary>
        private Vector4 _Transform(ref Matrix4 m, ref Vector4 r)
        {
            var x = m.M11*r.X + m.M12*r.Y + m.M13 * r.Z + m.M14 * r.W;
            var y = m.M21*r.X + m.M22*r.Y + m.M23 * r.Z + m.M24 * r.W;
            var z = m.M31 * r.X + m.M32 * r.Y + m.M33 * r.Z + m.M34 * r.W;
            var w = m.M41 * r.X + m.M42 * r.Y + m.M43 * r.Z + m.M44 * r.W;
            return new Vector4(x, y, z, w);
        }

        /// <summary>
        /// Find the absolute yaw and pitch of the ray through the mouse location,
        /// and return a matching quaternion rotation for the yaw.
        /// </summary>
        private void _FindMouseYawPitch(Point mouseLoc, out float absYaw, out float absPitch, out Quaternion yawRot)
        {
            var cam = Camera.Instance;

            var rend = _context.Renderer;

            // Maps pixels to -1..1 with Y flipped: in an 800x600 viewport, point (600, 150) gives
            // ratioX 0.5 and ratioY 0.5.
            var ratioX = 2.0f * mouseLoc.X * InvViewportSize.X - 1;
            var ratioY = 1.0f - 2.0f * mouseLoc.Y * InvViewportSize.Y;

            // eye gazing direction after 3d transformation
            var v3 = rend.FrustumNearSize.Y * cam.Up;
            var v2 = rend.FrustumNearSize.X * cam.Right;

            // The ray runs from the eye through the pointer's spot on the near plane: forward
            // scaled by the near distance, plus right and up scaled by the frustum's near-plane
            // extents.
            var v1 = cam.Forward * rend.FrustumNearFar.X + ratioX * v2 + ratioY * v3;

            v1.Normalize();

            var xzMag = Math.Sqrt(v1.X * v1.X + v1.Z * v1.Z);

            absPitch = (float) Math.Atan2(v1.Y, xzMag);

            // Yaw is measured so that a ray along -Z gives 0: atan2(-1, 0) is -π/2, and -(π/2 -
            // π/2) is 0.
            absYaw = (float) -(Math.PI / 2 + Math.Atan2(v1.Z, v1.X));

            yawRot = Quaternion.FromAxisAngle(Vector3.UnitY, absYaw);
        }

        /// <summary>
        /// Estimates the ground point along a yawed horizontal direction at a distance derived from
        /// the height above the plane and the ray pitch, then converts start + offset to a
        /// coordinate. Panning depends on this always giving an answer, even for rays near or above
        /// the horizon.
        /// </summary>
        private Coordinate _FindCoordinateFromYawPitchAGL(Vector3 start, Quaternion yawRot, float pitch, ref float scaledAGL)
        {
            MouseQuery mq = _mouseQuery;
            float maxMsl;
            var yDiff = 0f;
            // Horizontal distance to the plane is height / tan(-pitch): 500 units of height at
            // pitch -0.5 (tan 0.546) is about 915 units.
            var tanRes = (float) Math.Tan(-pitch);

            // Above the horizon there is no intersection, so reach is a fraction of MaxDist that
            // shrinks as the combined pitch values rise. At zero or below it, the point collapses
            // onto the start position.
            if (mq.IsAboveHorizon)
            {
                yDiff = 0.9f - (mq.MousePitch + tanRes);
                maxMsl = yDiff * (MaxDist);
                if (maxMsl <= 0)
                {
                    yawRot = Quaternion.Identity;
                    maxMsl = 0;
                }
            }
            else
            {
                // Shallow rays use a tangent of at least 0.2, and the excess adds yDiff × MaxDist.
                // At pitch -0.1 (tan ≈ 0.1), yDiff ≈ 0.1 and distance is height / 0.2 plus 0.1 ×
                // MaxDist.
                if (tanRes < MinMousePitch)
                {
                    yDiff = MinMousePitch - tanRes;
                    tanRes = MinMousePitch;
                }

                // Height is clamped to at least 10 units, and the caller's variable sees the new
                // value.
                if (scaledAGL < 10)
                    scaledAGL = 10;
                
                maxMsl = scaledAGL / tanRes;

                // Distance is capped first by this gesture's pan limit, then by MaxDist, before
                // any shallow-angle extension is added.
                if (maxMsl > _maxPanDist)
                    maxMsl = _maxPanDist;
                if (maxMsl > MaxDist)
                    maxMsl = MaxDist;

                if (yDiff > 0)
                    maxMsl += yDiff * MaxDist;
            }

            var v1_1 = new Vector3(0, 0, -maxMsl);

            Matrix4 mtx;
            _ConvertQuatToMat4(ref yawRot, out mtx);

            Vector4 dirV;
            dirV = Vector4.Transform(new Vector4(v1_1, 1f), mtx);

            var dir = new Vector3(dirV);
            // Only the horizontal offset is added, so the end point keeps the start's height;
            // Terrain3D maps it to a coordinate.
            var end = start + dir;

            return Terrain3D.Instance.GetCoordinate(end);
        }

        /// <summary>
        /// Squared pixel length of the latest turn drag, checked against the click threshold at
        /// mouse-up.
        /// </summary>
        private float _turnDist2;
        private double _lastYawDelta;
        private float _maxPitch;
        private float _maxPitchYScale;
        /// <summary>
        /// Minimum tangent for ground-intersection rays; the overlay also uses it as 0.2 slider
        /// steps per degree.
        /// </summary>
        private const float MinMousePitch = 0.2f;

        private PopupMenu _contextMenu;
        private Point _contextMenuLocation;

        /// <summary>
        /// The toggle is deferred to Context3D's before-render hook so the viewport resize and
        /// content rebuild happen there.
        /// </summary>
        public void ToggleFullscreen()
        {
            Context3D.OnBeforeNextRender += _ToggleFullscreen;
        }

        private Coordinate _lastMapCenter;
        private bool _disableClick;
        public Point LastClickLocation;

        /// <summary>
        /// At most one click is handled per press: _disableClick is set at the end and reset only
        /// by OnMouseDown. A left click outside the viewport dismisses EFIS and one inside opens
        /// the menu. A right click toggles the context options for the ground point found at the
        /// press.
        /// </summary>
        public void OnClick(Point mouseLoc, bool isLeftMouseButton)
        {
            if(_disableClick)
                return;

            LastClickLocation = mouseLoc;
            if (isLeftMouseButton)
            {
                // In split mode a 30 px (compact) or 45 px strip along the map-side edge counts as
                // outside, so taps near the divider dismiss the view.
                int delta = Constants.IsCompactLayout ? 30 : 45;
                Rectangle bnds = ViewportBounds;
                if (!IsFullScreen)
                {
                    if (Constants.IsLandscapeMode)
                        bnds.Width -= delta;
                    else
                        bnds.Height -= delta;
                }
                
                if (!bnds.Contains(mouseLoc))
                {
                    Log.Info("EfisMode.Click() - dismiss: {0}, {1}", mouseLoc, bnds);
                    Deactivate();
                }
                else
                {
                    Log.Info("EfisMode.Click() - show Context Menu");
                    _ShowContextMenu(mouseLoc);
                }
            }
            else
            {
                Log.Info("EfisMode.Click() - Context Options: {0}, {1}", UI.Instance.AreContextOptionsShowing, _mouseQuery.IsValid);

                if (UI.Instance.AreContextOptionsShowing)
                    UI.Instance.HideContextOptions();
                else if (_mouseQuery.IsValid && _mouseQuery.MousePitch <= -0.12f)
                {
                    // Airport search radius is 1500 ft plus 7% of the marched distance: 10000
                    // units gives 2200 ft. It is offered only when the ray at the press pointed at
                    // least 0.12 rad down.
                    var dist = Distance.FromFeet(1500 + (int)(_mouseQuery.Distance * 0.07f));
                    var aptResults = NavDB.Find.AirportsByLocation(_mouseQuery.MouseDownLocation, dist, 1, false, false);
                    var apt = (aptResults.Count > 0) ? aptResults[0].Airport : Airport.Header.Null;
                    ContextOptionsForm.ShowForm(_mouseQuery.MouseDownLocation, apt, false, false);
                }
            }
            _disableClick = true;
        }

        public void ShowContextMenu(Point mouseLoc)
        {
            _ShowContextMenu(mouseLoc);
        }

        /// <summary>
        /// Builds a new menu on each call; the toggle handlers call it again at the saved location
        /// so the check marks reflect the new settings.
        /// </summary>
        private void _ShowContextMenu(Point mouseLoc)
        {
            _contextMenuLocation = mouseLoc;
            _contextMenu = new PopupMenu("Select 3D Option", Coordinate.Null, mouseLoc, null);

            // The face-camera item appears only while the user controls the camera manually and it
            // is not following the flight.
            if (!Camera.AutoUpdatePitchYaw && !CameraUpdater.Instance.IsTrackingFlight)
            {
                var direction = CameraUpdater.Instance.IsTrackingFlight ? "Forward" : "North";
                _contextMenu.AddItem("Face Camera " + direction, null, _FaceCameraNorth, null);
                _contextMenu.HighlightLastItem();
            }

            _contextMenu.AddItem("Hide EFIS", ImPath.UI("Back.png"), _HideEFIS, null);
            _contextMenu.AddItem("Full Screen Mode", _contextMenu.CheckImage(IsFullScreen), _ToggleFullscreen, null);
            _contextMenu.AddItem("Allow Panning while Moving", _contextMenu.CheckImage(IsPanningAllowedWhileMoving), _TogglePanning, null);
            Settings3D.UI.AddLayerOption(_contextMenu, "Show Traffic", Settings3D.Instance.ShowTraffic, _ToggleTraffic, Settings3D.UI.EditTraffic);
            Settings3D.UI.AddLayerOption(_contextMenu, "Show Flight Plan", Settings3D.Instance.ShowRoute, _ToggleFlightPlan, Settings3D.UI.EditFlightPlan);
            _contextMenu.AddItem("Settings", "Settings", Settings3D.UI.ConfigureSettings, null);
            _contextMenu.Show();
        }

        /// <summary>
        /// Flips and saves the route setting, rebuilds the 3D content and forces a camera update so
        /// the change appears on the next frame.
        /// </summary>
        private void _ToggleFlightPlan(Coordinate coord, Point mouseLoc, object tag)
        {
            Settings3D.Instance.ShowRoute = !Settings3D.Instance.ShowRoute;
            Settings3D.Instance.Save();
            Renderer3D.Instance.RebuildContent();
            CameraUpdater.Instance.ForceNextUpdate = true;
            _ShowContextMenu(_contextMenuLocation);
        }

        private void _ToggleTraffic(Coordinate coord, Point mouseLoc, object tag)
        {
            Settings3D.Instance.ShowTraffic = !Settings3D.Instance.ShowTraffic;
            Settings3D.Instance.Save();
            Renderer3D.Instance.RebuildContent();
            CameraUpdater.Instance.ForceNextUpdate = true;
            _ShowContextMenu(_contextMenuLocation);
        }

        /// <summary>
        /// Facing 0 is the north direction in the camera's convention; altitude holding stops and
        /// automatic pitch/yaw resumes.
        /// </summary>
        private void _FaceCameraNorth(Coordinate coord, Point mouseLoc, object tag)
        {
            Camera.Instance.Facing = 0f;
            CameraUpdater.Instance.ForceNextUpdate = true;
            CameraUpdater.Instance.StopMaintainingAltitude();
            Camera.AutoUpdatePitchYaw = true;
        }

        private void _TogglePanning(Coordinate coord, Point mouseLoc, object tag)
        {
            IsPanningAllowedWhileMoving = !IsPanningAllowedWhileMoving;
        }

        private void _HideEFIS(Coordinate coord, Point mouseLoc, object tag)
        {
            Deactivate();
        }

        private void _ToggleFullscreen(Coordinate coord, Point mouseLoc, object tag)
        {
            ToggleFullscreen();
        }

        /// <summary>
        /// Flips the mode, resizes the renderer to the new viewport, rebuilds content and reloads
        /// the instrument layout. Resetting LastPitch to an impossible value makes the overlay
        /// recompute its visible ladder range on the next frame.
        /// </summary>
        private void _ToggleFullscreen()
        {
            IsFullScreen = !IsFullScreen;
            _SetViewportBounds();
            _context.Renderer.OnContextResize(ViewportBounds.Size);
            _context.ReBuildContent();
            if (!IsFullScreen)
                AviationMap.Instance.SetMapChanged("EfisSplitScreenMode");

            _LoadInstruments();
            EnsureInstrumentGroup();
            Overlay.LastPitch = -999f;
        }

        public void SetBounds(int x, int y, int width, int height)
        {
            ViewportBounds = new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Where the 3D view's focus should sit on the map: the center of the right half in
        /// landscape (768, 300 on 1024x600), or 11/16 of the height in portrait (300, 704 on
        /// 600x1024).
        /// </summary>
        public Point GetModifiedScreenCenter()
        {
            if (Constants.IsPortraitMode)
                return new Point(Constants.Width >> 1, 11 * (Constants.Height >> 4));

            return new Point(3 * (Constants.Width >> 2), Constants.Height >> 1);
        }

        /// <summary>
        /// Works on a private copy of the map projection, recomputed at the full screen size, so
        /// the live map projection is not changed.
        /// </summary>
        public Point GetScreenFocalPoint(out Coordinate coord)
        {
            var map = AviationMap.Instance;
            map.Projection.CopyTo(_projection);
            _projection.PreCompute(map.ZoomLevel, map.CenterLocation, Constants.Width, Constants.Height, map._map.MapInfo.PixelsPerMeter, (double) map.Scale, map.Rotation);

            var offset = GetScreenFocalOffset();
            // The negative offset moves the point right or down from the screen center.
            var pt = new Point((Constants.Width >> 1) - offset.X, (Constants.Height >> 1) - offset.Y);
            coord = _projection.ScreenXYToCoord(pt.X, pt.Y);
            return pt;
        }

        /// <summary>
        /// Same calculation for a proposed zoom, center and scale, without changing the map.
        /// </summary>
        public Coordinate GetScreenFocalLocation(int newZoom, Coordinate newCenter, int newScale)
        {
            var map = AviationMap.Instance;
            map.Projection.CopyTo(_projection);
            _projection.PreCompute(newZoom, newCenter, (double) newScale, map.Rotation);

            var offset = GetScreenFocalOffset();
            var pt = new Point((Constants.Width >> 1) - offset.X, (Constants.Height >> 1) - offset.Y);
            return _projection.ScreenXYToCoord(pt.X, pt.Y);
        }

        /// <summary>
        /// Offset from the screen center to the focal point, based on split-screen size. Landscape
        /// 1024x600 with a 512 split gives (-256, 0) when keeping the aircraft centered, else
        /// (-256, -75). Portrait 600x1024 with a 512 split gives (0, -256), else (0, -320).
        /// </summary>
        public Point GetScreenFocalOffset()
        {
            Point offset;
            if (Constants.IsPortraitMode)
            {
                int viewHeight = _splitScreenBounds.Height;
                int mapHeight = Constants.Height - viewHeight;
                if (CurrentState.Settings.KeepAircraftCenteredInFlight)
                    offset = new Point(0, -(viewHeight / 2));
                else
                    offset = new Point(0, -(viewHeight / 2 + (mapHeight >> 3)));
            }
            else
            {
                int viewWidth = _splitScreenBounds.Width;
                if (CurrentState.Settings.KeepAircraftCenteredInFlight)
                    offset = new Point(-viewWidth / 2, 0);
                else
                    offset = new Point(-viewWidth / 2, -Constants.Height >> 3);
            }
            return offset;
        }

        /// <summary>
        /// The static members hold the pitch-ladder components, shared by every Overlay and built
        /// on first Render; an instance only keeps its EfisMode for drawing the split-screen
        /// border.
        /// </summary>
        public class Overlay
        {
            /// <summary>
            /// Last camera pitch used to pick the visible ladder range; -999 forces a recompute.
            /// </summary>
            public static float LastPitch = -999;


            private static SkiaSharp.SKPaint _borderPaint = new SkiaSharp.SKPaint() { StrokeWidth = 2, Style = SkiaSharp.SKPaintStyle.Stroke },
                                  _borderPaintOutline = new SkiaSharp.SKPaint() { StrokeWidth = 4, Style = SkiaSharp.SKPaintStyle.Stroke };
            

            private static float _lastYScale;
            private static int _lastBottomSliderIndex, _lastTopSliderIndex;
            private static NumbersBatch _numbers;
            /// <summary>
            /// Ladder slot of the 0° line; each slot step is 5°, so the 35 slots cover -85° to
            /// +85°.
            /// </summary>
            private const int SlidersCenterIndex = 17;

            private static EfisComponent3D _arc3D;
            private static EfisComponent3D _upArrow;
            private static EfisComponent3D _leftLevel;
            private static EfisComponent3D _rightLevel;
            private static EfisComponent3D _centerDot;
            private static EfisComponent3D[] _pitchSliders;
            private static EfisComponent3D[] _pitchSliders5;
            private static EfisComponent3D[] _pitchSliders5b;
            private static EfisComponent3D[] _pitchNumbersLeft;
            private static EfisComponent3D[] _pitchNumbersRight;

            /// <summary>
            /// Builds the components on first use and re-positions them when the terrain vertical
            /// scale changes. It draws the ladder only while following the aircraft, and otherwise
            /// just hides the arc. The visible slider range is recomputed only when the pitch
            /// changes.
            /// </summary>
            public static void Render(Matrix4 mvp)
            {
                if (_arc3D == null)
                {
                    _CreateEFIS();
                    _lastYScale = Terrain3D.YScale;
                }
                else if (_lastYScale != Terrain3D.YScale)
                {
                    _lastYScale = Terrain3D.YScale;
                    _UpdateSlidersPitch(_pitchSliders, _pitchSliders5, _pitchSliders5b, _pitchNumbersRight, _pitchNumbersLeft);
                }

                var efis = AviationMap.Instance.IsMouseDownOnEFIS;
                if (IsTrackingOwnship)
                {
                    EFIS.IsShowingArc = !efis && Camera.AutoUpdatePitchYaw;

                    var cam = Camera.Instance;
                    EfisComponent3D.UpdateParameters(cam.Pitch, cam.Roll);

                    // Example: 12° unscaled pitch gives slot 17 + round(2.4) = 19, the +10° line.
                    if (cam.Pitch != LastPitch)
                    {
                        LastPitch = cam.Pitch;

                        var deg = cam.UnscaledPitch * 57.295776f;

                        var centerSliderIndex = SlidersCenterIndex + (int) Math.Round(deg * MinMousePitch);
                        centerSliderIndex = MathUtil.Clamp(centerSliderIndex, 0, _pitchSliders.Length - 1);

                        // Half-height of the visible band in pitch terms, doubled when the arc is
                        // hidden so more ladder lines appear.
                        float scale = (230f - 40f / Renderer3D.Instance.AspectRatio) / EfisComponent3D.Distance;
                        if (!EFIS.IsShowingArc)
                            scale *= 2;

                        var topAngle = cam.Pitch + scale;
                        var bottomAngle = cam.Pitch - scale;

                        _lastTopSliderIndex = centerSliderIndex + 1;
                        // Scans outward from the center slot while lines stay inside the band,
                        // then steps back one so only in-band slots remain; slot 34 is the last
                        // index.
                        while ((_lastTopSliderIndex < 34) && (_pitchSliders[_lastTopSliderIndex].PitchPosition < topAngle))
                        {
                            _lastTopSliderIndex++;
                        }
                        _lastTopSliderIndex--;

                        _lastBottomSliderIndex = centerSliderIndex - 1;
                        while ((_lastBottomSliderIndex >= 0) && (_pitchSliders[_lastBottomSliderIndex].PitchPosition > bottomAngle))
                        {
                            _lastBottomSliderIndex--;
                        }
                        _lastBottomSliderIndex++;

                        // Slots 16 and 18 hold the ±5° lines; the larger ±5° marks are used once
                        // the +10° line sits at or beyond the band edge, and the short originals
                        // otherwise.
                        var list = (_pitchSliders[19].PitchPosition < scale) ? _pitchSliders5b : _pitchSliders5;
                        _pitchSliders[16] = list[0];
                        _pitchSliders[18] = list[1];
                    }
                    
                    // All ladder parts render between OnBeforeRender and OnAfterRender for the
                    // current pitch.
                    EfisComponent3D.OnBeforeRender(cam.Pitch);
                    for (int i = _lastBottomSliderIndex; i <= _lastTopSliderIndex; i++)
                        _pitchSliders[i].Render();

                    if (EFIS.IsShowingArc)
                    {
                        _arc3D.Render();
                        _upArrow.Render();
                        _leftLevel.Render();
                        _rightLevel.Render();
                    }

                    // Only 10° slots have numbers; 5° slots and the center leave the entries null,
                    // so they are skipped.
                    for (int i = _lastBottomSliderIndex; i <= _lastTopSliderIndex; i++)
                    {
                        var pitchNumber = _pitchNumbersLeft[i];
                        if(pitchNumber !=null)
                        {
                            pitchNumber.Render();
                            _pitchNumbersRight[i].Render();
                        }
                    }
                
                    _centerDot.Render();

                    EfisComponent3D.OnAfterRender();
                }
                else
                    EFIS.IsShowingArc = false;
            }

            /// <summary>
            /// SizeScalar is static state changed between groups, so each group of components is
            /// created after its own value is set. Slot 17 is filled only after the loop, because i
            /// = 0 skips the 10° branch.
            /// </summary>
            private static void _CreateEFIS()
            {
                var sc = Constants.IsCompactLayout ? 1.5f : 1.5f;

                _arc3D = new EfisComponent3D.Arc();

                EfisComponent3D.SizeScalar = sc * 0.6f;
                _upArrow = new EfisComponent3D.Stationary("EfisUp.png", -1, (EfisComponent3D.ArcTopY - 28) / EfisComponent3D.SizeScalar, 32, 32);
                
                EfisComponent3D.SizeScalar = sc * 0.7f;
                _leftLevel = new EfisComponent3D.Stationary("EfisCenter.png", -160, 5, 120, 10, 256, 2, 236, 252, 254);
                _rightLevel = new EfisComponent3D.Stationary("EfisCenter.png", 160, 5, 120, 10, 256, 252, 236, 2, 254);

                _centerDot = new EfisComponent3D.Stationary("EfisCenter.png", 0, 10, 20, 20, 256, 1, 97, 18, 114);

                _pitchSliders = new EfisComponent3D[35];
                _pitchSliders5 = new EfisComponent3D[2];
                _pitchSliders5b = new EfisComponent3D[2];
                _pitchNumbersLeft = new EfisComponent3D[35];
                _pitchNumbersRight = new EfisComponent3D[35];

                const int numW = 45, numH = 31;

                EfisComponent3D.SizeScalar = sc * 0.6f;
                // i = 0..8 covers 0° to 80° each way: 10° lines at 17 ± 2i and 5° lines one slot
                // further out, so i = 8 fills slots 33/34 and 1/0.
                for (int i = 0; i <= 8; i++)
                {
                    var deg = i * 10;
                    // Number tiles sit four per row, 45x31 px apart: i = 1 at (1, 1), i = 5 at (1,
                    // 32), i = 8 at (136, 32).
                    var x = 1 + numW * ((i - 1) % 4);
                    var y = 1 + numH * ((i - 1) / 4);
                    var iUp = SlidersCenterIndex + i * 2;
                    var iDown = SlidersCenterIndex - i * 2;
                    if (i != 0)
                    {
                        _pitchSliders[iUp] = new EfisComponent3D.Stationary("EfisCenter.png", true, deg, 0, 4, 152, 8, 256, 26, 74, 178, 82);
                        _pitchSliders[iDown] = new EfisComponent3D.Stationary("EfisCenter.png", true, -deg, 0, 4, 152, 8, 256, 26, 74, 178, 82);
                        _pitchNumbersLeft[iUp] = new EfisComponent3D.Stationary("EfisCenter.png", true, deg, -110, 14, 36, 27, 256, x, y, x + 37, y + 28);
                        _pitchNumbersRight[iUp] = new EfisComponent3D.Stationary("EfisCenter.png", true, deg, 110, 14, 36, 27, 256, x, y, x + 37, y + 28);
                        _pitchNumbersLeft[iDown] = new EfisComponent3D.Stationary("EfisCenter.png", true, -deg, -110, 14, 36, 27, 256, x, y, x + 37, y + 28);
                        _pitchNumbersRight[iDown] = new EfisComponent3D.Stationary("EfisCenter.png", true, -deg, 110, 14, 36, 27, 256, x, y, x + 37, y + 28);
                    }
                    _pitchSliders[iUp + 1] = new EfisComponent3D.Stationary("EfisCenter.png", true, deg + 5, 0, 3, 89, 6, 256, 26, 89, 115, 95);
                    _pitchSliders[iDown - 1] = new EfisComponent3D.Stationary("EfisCenter.png", true, -(deg + 5), 0, 3, 89, 6, 256, 26, 89, 115, 95);
                }

                _pitchSliders5[0] = new EfisComponent3D.Stationary("EfisCenter.png", true, -5, 0, 15, 155, 30, 256, 28, 106, 183, 136);
                _pitchSliders5[1] = new EfisComponent3D.Stationary("EfisCenter.png", true, 5, 0, 15, 155, 30, 256, 28, 106, 183, 136);

                // The short ±5° lines are kept here before Render can replace slots 16 and 18 with
                // the larger marks.
                _pitchSliders5b[0] = _pitchSliders[16];
                _pitchSliders5b[1] = _pitchSliders[18];
                _pitchSliders[SlidersCenterIndex] = new EfisComponent3D.Stationary("EfisCenter.png", true, 0.0000001f, 0, 2, 4000, 4, 256, 6, 220, 249, 235);

                _numbers = new NumbersBatch();
                _numbers.AddDigit(0, 0, 0, 2);
            }

            /// <summary>
            /// Re-positions every non-null component in the given sets; number arrays contain nulls
            /// for 5° slots.
            /// </summary>
            private static void _UpdateSlidersPitch(params EfisComponent3D[][] slidersSet)
            {
                foreach (var set in slidersSet)
                {
                    foreach (var s in set)
                    {
                        s?.UpdatePitchPosition();
                    }
                }
            }

            private EfisMode _efis;
            private SkiaSharp.SKPoint[] _linePoints = new SkiaSharp.SKPoint[2];

            public Overlay(EfisMode em)
            {
                _efis = em;
            }

            /// <summary>
            /// Draws the divider between the split 3D view and the map: a horizontal line along the
            /// viewport's bottom row in portrait, a vertical line along its right column in
            /// landscape. A 4 px outline goes under a 2 px line, with the colors swapped in night
            /// mode.
            /// </summary>
            public void DrawBorder(SkiaSharp.SKCanvas canvas)
            {
                if (canvas == null)
                {
                    Log.WarnLimited("EfisMode.DrawBorder() - has null bitmapdata");
                    return;
                }

                SkiaSharp.SKPoint p1, p2;

                if (Constants.IsPortraitMode)
                {
                    p1 = new SkiaSharp.SKPoint(0, _efis.ViewportBounds.Height - 1);
                    p2 = new SkiaSharp.SKPoint(Constants.Width, _efis.ViewportBounds.Height - 1);
                }
                else
                {
                    p1 = new SkiaSharp.SKPoint(_efis.ViewportBounds.Width - 1, 0);
                    p2 = new SkiaSharp.SKPoint(_efis.ViewportBounds.Width - 1, Constants.Height);
                }

                ImageUtility.Color565 c1, c2;

                if (CurrentState.IsNightMode)
                {
                    c1 = ImageUtility.Color565.LightestGray;
                    c2 = ImageUtility.Color565.Black;
                }
                else
                {
                    c1 = ImageUtility.Color565.Black;
                    c2 = ImageUtility.Color565.White;
                }

                _borderPaintOutline.Color = c1.ToSKColor();
                _borderPaint.Color = c2.ToSKColor();

                canvas.DrawLine(p1, p2, _borderPaintOutline);
                canvas.DrawLine(p1, p2, _borderPaint);
            }
        }
    }
}
