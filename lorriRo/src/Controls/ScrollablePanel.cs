/*
 * Renders a vertically scrollable list of drawn controls into an off-screen bitmap and copies it
 * to a SkiaSharp-backed image view, with a separate VerticalScrollbar whose Value holds the scroll
 * offset. Touch input arrives through OnMouseDown, OnMouseMoved and OnMouseUp. Drags move ScrollY
 * directly and estimate finger speed, and a 70 ms delay separates taps, which go to the hit
 * control, from drags. After release, a 10 ms timer created in OnOpenedOrClosed keeps calling
 * _ProcessVelocity to coast, spring back past either end, or animate toward a target offset. Each
 * Draw either repaints everything or, while scrolling, shifts the existing bitmap and repaints
 * only the newly exposed strip before blitting on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using lorriRo.Forms;
using Android.Content;
using AViewGroup = Android.Views.ViewGroup;
using AView = Android.Views.View;
using AWidget = Android.Widget;

namespace lorriRo.Controls
{
    // Note: The Panel (and derived types) are not scrollable, but ScrollablePanel is the class
    //  that renders scrollable Panels and derived types, when passed as the FormPanel to a Form
    // ===============================
    internal class ScrollablePanel : _Panel, IMouseEventListener, IControlContext, IControlParent
    {
        /// <summary>
        /// The on-screen view. Frame reads and writes go straight to it, and Dispose sets it to
        /// null, after which Frame reports an empty rectangle.
        /// </summary>
        public iFlyImageView ImageView = null;
        int _blitCount = 0;
        int _renderCount = 0;
        int _totalRenderTime = 0;
        Android.Graphics.Bitmap _viewBitmap;
        Android.Graphics.Canvas _canvas;
        Android.Graphics.Paint _paint;
        /// <summary>
        /// The constructor runs this before _Initialize because SetFrame stores the panel frame on
        /// ImageView, and the Frame setter drops the value while ImageView is null.
        /// </summary>
        private void _OnConstruct ()
        {
            var _canvasView = new SkiaSharp.Views.Android.SKCanvasView (MainActivity.Instance);
            ImageView = new iFlyImageView("ScrPnl2", _canvasView);
        }
        void _OnBeforeDraw()
        {
        }
        /// <summary>
        /// When BlitImage returns false, this same method is queued for the next platform tick on
        /// the UI thread. It keeps retrying until a blit succeeds, the panel is disposed, or there
        /// is no bitmap.
        /// </summary>
        protected void BlitToScreen()
        {
            if (IsDisposed || _bitmap == null)
            {
                return;
            }
            if (!ImageView.BlitImage(_bitmap))
            {
                Platform.Instance.ExecuteOnNextTick(
                    () => { UI.InvokeFromUI("BlitToScreen-Retry", BlitToScreen); });
                return;
            }
            ImageView.MarkDirty();
            ImageView.SetNeedsDisplay();
        }
        /// <summary>
        /// Writes a bitmap as PNG into a fixed folder on external storage, creating the folder
        /// first. PNG is lossless, so the quality argument of 95 does not change the output.
        /// </summary>
        private void _SaveBitmap(Android.Graphics.Bitmap b, string filename)
        {
            var path = "/sdcard/DCIM/NEW/";

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            var path2 = path+filename;
            var stream = new System.IO.FileStream(path2,
                System.IO.FileMode.Create);
            b.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 95, stream);
            stream.Close();
            var tmp = System.IO.File.Exists(path2);
        }

        /// <summary>
        /// Draws at once through Draw rather than scheduling a later repaint.
        /// </summary>
        public void Invalidate()
        {
            Draw("Invalidated");
        }

        private void _SetFrame (int x, int y, int width, int height)
        {
            Frame = new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Forgetting the lowest control makes _maxYValue drop back to -1, so the next Draw shrinks
        /// the scrollbar range to match.
        /// </summary>
        public virtual void ClearControls()
        {
            DrawnControls.Clear();
            _bottomControl = null;
        }

        public string Name {
            get {
                return "ScrollablePanel";
            }
        }

        public bool IsDisposed { get; private set; }

        public Graphics CreateGraphics ()
        {
            return GetSurface ();
        }

        public int Width {
            get {
                return Frame.Width;
            }
        }

        public int Height {
            get {
                return Frame.Height;
            }
            // Rebuilds the full width that SetFrame was given by undoing its adjustment. With a
            // 42-pixel scrollbar, a 359-wide panel gives back 359 + 42 - 1 = 400. Passing no
            // visibility leaves the scrollbar shown or hidden as it is.
            set {
                SetFrame (Frame.Left, Top, Width + ScrollbarWidth - (ScrollbarWidth > 0 ? 1 : 0), value);
            }
        }

        public int Top {
            get {
                return Frame.Top;
            }
        }

        public int Bottom {
            get {
                return Frame.Bottom;
            }
        }

        public int Right {
            get {
                return Frame.Right;
            }
        }

        public bool DesignMode {
            get {
                return false;
            }
        }

        /// <summary>
        /// Always reports true and ignores assignments, so the Visible checks in _Draw and
        /// RefreshLayout never stop them.
        /// </summary>
        public bool Visible {
            get {
                return true;
            }
            set {
            }
        }

        /// <summary>
        /// There is no backing field, so a frame set while ImageView is null is lost.
        /// </summary>
        public Rectangle Frame
        {
            get {
                if (ImageView == null) {
                    return new Rectangle (0, 0, 0, 0);
                }
                return ImageView.Frame;
            }
            set {
                if(ImageView!=null)
                    ImageView.Frame = value;
            }
        }

        /// <summary>
        /// Converts the panel frame to screen coordinates by adding the owner form's origin. With
        /// no owner form, the frame is returned unchanged.
        /// </summary>
        public Rectangle ScreenArea {
            get {
                var r = Frame;
                if (OwnerForm != null) {
                    var wr = OwnerForm.Frame;
                    r.X += wr.X;
                    r.Y += wr.Y;
                }
                return r;
            }
        }

        public bool IsInputDisabled {
            get {
                return false;
            }
        }

        /// <summary>
        /// IsInputDisabled is constantly false, so the three handlers always forward to the
        /// protected touch methods, which subclasses may override.
        /// </summary>
        public void OnMouseDown (iMouseEventArgs e)
        {
            if (IsInputDisabled) {
                return;
            }
            _OnMouseDown (e.X, e.Y);
        }

        public void OnMouseUp (iMouseEventArgs e)
        {
            if (IsInputDisabled) {
                return;
            }
            _OnMouseUp (e.TimeStamp, e.X, e.Y);
        }

        public void OnMouseMoved (iMouseEventArgs e)
        {
            if (IsInputDisabled) {
                return;
            }
            _OnMouseMoved (e.TimeStamp, e.X, e.Y);
        }
        /// <summary>
        /// Names the image view as the target of this listener. No pinch listener is offered.
        /// </summary>
        lorriRo.Forms._iForm.UIView IMouseEventListener.View {
            get {
                return ImageView;
            }
        }
        IPinchEventListener IMouseEventListener.PinchListener {
            get {
                return null;
            }
        }

        /// <summary>
        /// The panel most recently opened. It is set and cleared only by OnOpenedOrClosed and is
        /// read by the static night-mode handler.
        /// </summary>
        public static ScrollablePanel ActiveInstance {
            get;
            private set;
        }

        /// <summary>
        /// Subscribes once for the whole class. The handler touches only ActiveInstance, so panels
        /// that are not active get no scrollbar repaint on a night-mode switch.
        /// </summary>
        static ScrollablePanel()
        {
            CurrentState.IsNightModeChanged += CurrentState_IsNightModeChanged;
        }

        private static void CurrentState_IsNightModeChanged()
        {
            if (ActiveInstance != null) {
                ActiveInstance.Scrollbar.IsDirty = true;
                ActiveInstance.Scrollbar.Invalidate ();
            }
        }

        public Color ForeColor = Color.Blue;

        int _lastBlickTicks =Environment.TickCount;

        /// <summary>
        /// Scrollbar widths in pixels, chosen once in SetFrame. A scrollbar created hidden gets
        /// width 0 instead.
        /// </summary>
        public const int StandardScrollbarWidth = 42;
        public const int SlimScrollbarWidth = 9;
        public bool HasSlimScrollbar { get; private set; }
        /// <summary>
        /// Fixed when SetFrame first creates the scrollbar. Later visibility changes do not alter
        /// it, so the panel keeps its width.
        /// </summary>
        public int ScrollbarWidth { get; private set; }
        public readonly object SurfaceLock = new object ();
        /// <summary>
        /// When true and the scrollbar is hidden, the first Draw with more than 10 pixels of scroll
        /// range starts the intro scroll described in _Draw.
        /// </summary>
        public bool AllowInitialVelocityForMissingScrollbar = true;
        /// <summary>
        /// Defaults to 26 and is recomputed from InfoFont by RefreshLayout.
        /// </summary>
        public int StandardRowHeight = 26;

        public bool IsScrollBarVisible {
            get {
                return Scrollbar.Visible;
            }
        }

        public ScrollablePanel (
            IForm owner, int x, int y, int width, int height, bool useSlimVscroll = false, bool isScrollbarVis = true)
            : this (owner, x, y, width, height, DefaultBackgroundColor, useSlimVscroll, isScrollbarVis)
        {
        }

        /// <summary>
        /// Selects the faster intro, which starts two panel heights above the top with a 40 ms hold
        /// instead of at the bottom with a 700 ms hold. It also removes the per-tick acceleration
        /// in target scrolling.
        /// </summary>
        public bool IsQuickInitialVelocity;
        /// <summary>
        /// Speed, in pixels per second as _FindMouseVelocity computes it, below which a fling drops
        /// to zero. It is static, so a change applies to every panel.
        /// </summary>
        public static int ScrollVelocityThreshold = 120;

        /// <summary>
        /// Drawn in list order, so later controls paint over earlier ones. Hit testing walks the
        /// list backward to match.
        /// </summary>
        protected List<iControl> _drawnControls = new List<iControl>();
        public static readonly iColor DefaultBackgroundColor = new iColor (iColors.Gray_Lighter3, iColors.Black);

        /// <summary>
        /// -1 while finger-speed readings are nonzero. Otherwise it holds the tick when the current
        /// run of zero readings began.
        /// </summary>
        int _tickWhenCurrentVelocityBecameZero = -1;

        /// <summary>
        /// OwnerForm and ParentContext come from casting owner and are null when it does not
        /// implement those types. HasSlimScrollbar must be set before _Initialize, because SetFrame
        /// reads it when it first creates the scrollbar.
        /// </summary>
        public ScrollablePanel (
            IForm owner, int x, int y, int width, int height,
            iColor backColor, bool useSlimVscroll = false, bool isScrollbarVis = true)
            : base (owner)
        {
            OwnerForm = owner as lorriRo.Forms.iForm;
            ParentContext = owner as IControlContext;

            HasSlimScrollbar = useSlimVscroll;
            _OnConstruct ();
            _Initialize (x, y, width, height, backColor, isScrollbarVis);
        }
        /// <summary>
        /// Safe to call repeatedly. The flag and view reset run once, and the bitmap checks find
        /// null fields after the first call. The shared static bitmap is never disposed here.
        /// </summary>
        public void Dispose ()
        {
            if (!IsDisposed) {
                IsDisposed = true;

                if (ImageView != null) {
                    ImageView = null;
                }
            }
            if (_bitmap != null && _bitmap != s_WinCeBitmap) {
                _bitmap.Dispose ();
                _bitmap = null;
            }
            if (_bitmapBack != null) {
                _bitmapBack.Dispose ();
                _bitmapBack = null;
            }
        }

        protected Bitmap _bitmap;
        protected Bitmap _bitmapBack;
        static Bitmap s_WinCeBitmap;
        /// <summary>
        /// The first call creates the scrollbar and fixes ScrollbarWidth: 0 when visibility false
        /// is passed, otherwise 9 or 42. When the bar has width, the panel grows by one pixel and
        /// the bar is widened by 2 and moved 3 left, so the two overlap. For x 0, width 400 and a
        /// 42-pixel bar, the panel covers columns 0 to 358 and the scrollbar 355 to 398.
        /// </summary>
        public void SetFrame (
            int x, int y, int width, int height, bool? isScrollbarVis = null)
        {
            if (_vScrollbar == null) {
                if (isScrollbarVis.HasValue && !isScrollbarVis.Value) {
                    ScrollbarWidth = 0;
                }else{
                    ScrollbarWidth = HasSlimScrollbar ? SlimScrollbarWidth : StandardScrollbarWidth;
                }
                _vScrollbar = new VerticalScrollbar (
                    OwnerForm, this, HasSlimScrollbar
                );
            }
            if (isScrollbarVis.HasValue) {
                _vScrollbar.Visible = isScrollbarVis.Value;
            }
            var panelWidth = width - ScrollbarWidth;
            var vsWidth = ScrollbarWidth;
            var vsLeft = x + panelWidth;
            if (ScrollbarWidth > 0) {
                panelWidth += 1;
                vsLeft = vsLeft - 3;
                vsWidth += 2;
            }

            // Set the frame for the scroll panel
            _SetFrame (x, y, panelWidth, height);

            // Set the frame for the scrollbar
            _vScrollbar.SetFrame (vsLeft, y, vsWidth, height); // Right edge of form panel
        }

        private bool _isMouseDown;
        private bool _isMultiTouch;
        private int _mouseDownInitialScrollValue;
        private int _mouseDownY;
        protected iControl _bottomControl;

        /// <summary>
        /// Creates or resizes the bitmap first. The returned Graphics draws into the shared bitmap
        /// and the caller disposes it, as _DrawContent does with using.
        /// </summary>
        public Graphics GetSurface ()
        {
            _EnsureBitmap ();
            return Graphics.FromImage(_bitmap);
        }

        /// <summary>
        /// Only creates a missing bitmap. Unlike GetSurface, it does not replace one whose size no
        /// longer matches.
        /// </summary>
        protected Bitmap GetBitmap ()
        {
            if (_bitmap == null) {
                _EnsureBitmap ();
            }
            return _bitmap;
        }

        private iColor _backColor;

        /// <summary>
        /// Replaces the bitmap whenever its size differs from the frame. The old one is disposed
        /// 1200 ms later instead of at once, so it stays valid for that long to anything still
        /// holding it.
        /// </summary>
        void _EnsureBitmap ()
        {
            if (_bitmap == null
                || _bitmap.Height != Height
                || _bitmap.Width != Width
                ) {
                if (_bitmap != null) {
                    Log.Warn (
                    "Disposing of previous ScrollablePanel Bitmap: {0} x {1}", _bitmap.Width, _bitmap.Height);
                    Platform.Instance.ExecuteDelayedAction (
                        Time.FromMilliseconds (1200), _bitmap.Dispose
                    );
                }
                _bitmap = new Bitmap (
                    Width, Height, Bitmaps.PixelFormat, false
                );
                int hash = GetHashCode();
                Log.Info ("Created ScrollablePanel Bitmap: {0}, #{1}, {2}, {3}, {4}", OwnerForm, hash, Width, Height, _bitmap != null ? _bitmap.Width : -1);
            }
        }
        public bool IsMouseDown {
            get {
                return _isMouseDown;
            }
        }

        public List<iControl> DrawnControls {
            get {
                return _drawnControls;
            }
        }

        /// <summary>
        /// Content height used as Scrollbar.Maximum: the bottom of the lowest control plus a
        /// 5-pixel margin, or -1 with no controls.
        /// </summary>
        protected virtual int _maxYValue {
            get {
                if (_bottomControl != null) {
                    return _bottomControl.Bottom + 5;
                }
                return -1;
            }
        }

        public T AddControl<T> (T control)
            where T : iControl
        {
            return AddDrawnControl (control) as T;
        }

        /// <summary>
        /// Keeps _bottomControl on the control with the greatest Bottom, using the same 5-pixel
        /// margin that _maxYValue adds. With no controls yet, _maxYValue is -1, so the first
        /// control wins for any Bottom of -5 or more. The new range reaches the scrollbar on the
        /// next Draw, not here.
        /// </summary>
        public iControl AddDrawnControl (iControl control)
        {
            if (control.Bottom + 5 > _maxYValue) {
                _bottomControl = control;
            }
            _drawnControls.Add (control);
            control.Context = this;
            return control;
        }
        // Called by external objects to set various properties of a panel
        // ---------------------------------------------------------------------
        public iColor BackColor {
            get {
                return _backColor;
            }
            set {
                _backColor = value;
            }
        }

        // ---------------------------------------------------------------------
        private void _Initialize (
            int x, int y, int width, int height, iColor backColor, bool isScrollbarVis)
        {
            // SetFrame must run first because it creates _vScrollbar, which the subscriptions
            // below dereference.
            SetFrame (x, y, width, height, isScrollbarVis);

            // Initialize
            BackColor = backColor;

            // Listen for the scrollbar value changed event
            _vScrollbar.ValueChanged += new EventHandler (MainVerticalScrollBar_ValueChanged);
            _vScrollbar.MouseDown += MainVerticalScrollBar_MouseDown;
            _vScrollbar.MouseUp += MainVerticalScrollBar_MouseUp;
            // The scrollbar's stored BackColor and its drawn background both follow the panel's
            // color.
            _vScrollbar.BackColor = (Color)backColor;
            _vScrollbar.SetBackgroundColor (backColor.CurrentColor);
        }

        //
        // Event Handlers
        // ===============================

        /// <summary>
        /// The scroll value has been changed by the scrollbar, keep the panel in sync
        /// </summary>
        void MainVerticalScrollBar_ValueChanged (object sender, EventArgs e)
        {
            // Skips the redraw when the last Draw already painted this offset.
            if (ScrollY != _lastDrawnScrollY) {
                Draw ("Scrollbar.ValueChanged event");
            }
        }

        void MainVerticalScrollBar_MouseDown (VerticalScrollbar scrollbar)
        {
            // Touching the scrollbar cancels any fling in progress.
            if (_scrollVelocity != 0) {
                _scrollVelocity = 0;
            }
        }

        void MainVerticalScrollBar_MouseUp (VerticalScrollbar scrollbar)
        {
            // Repaints once when a scrollbar drag ends.
            Draw ("Scrollbar-MouseUp event");
        }

        // ===============================
        public int? TargetScrollY {
            get {
                return _TargetScrollY;
            }
        }

        /// <summary>
        /// Null when no target is set. IsScrollingToTarget with a null target is the intro scroll
        /// toward the top that _Draw starts.
        /// </summary>
        int? _TargetScrollY;
        Action _callbackOnNextScrollToTargetCompleted;
        Time _callbackOnNextScrollToTargetCompleted_Delay;

        // --------------------------
        public void SetTargetScrollY (
            int scrollYTarget, Action callBackWhenDone = null, int callBackMsecDelay = 70)
        {
            // The callback and its delay are replaced on every call, so an earlier pending
            // callback is dropped. If the target equals the current offset, completion runs at
            // once. Otherwise the speed is seeded with 1 and the 10 ms timer animates toward the
            // target.
            _callbackOnNextScrollToTargetCompleted = callBackWhenDone;
            _callbackOnNextScrollToTargetCompleted_Delay = Time.FromMilliseconds (callBackMsecDelay);

            _TargetScrollY = scrollYTarget;

            if (scrollYTarget == ScrollY) {
                _OnScrollToTargetComplete (); // Immediate - just in case
                return;
            }
            _scrollVelocity = 1;
            IsScrollingToTarget = true;
        }

        // --------------------------
        public void AbortTargetScrollY ()
        {
            // Passing no callback clears the pending one before completing at the current offset,
            // so the aborted scroll's callback never runs.
            SetTargetScrollY (ScrollY);
        }

        // --------------------------
        public void SnapToTargetScrollY ()
        {
            // Jumps to the target but leaves the target and IsScrollingToTarget set, so completion
            // and its callback are left to the next velocity tick.
            if (_TargetScrollY.HasValue) {
                ScrollY = _TargetScrollY.Value;
            }
        }

        /// <summary>
        /// Takes the callback out before scheduling it, so it fires at most once. It is scheduled
        /// only when a target was set, after the delay given to SetTargetScrollY (70 ms by
        /// default).
        /// </summary>
        void _OnScrollToTargetComplete ()
        {
            IsScrollingToTarget = false;
            _scrollVelocity = 0;
            _hasScrollVelocity = false;

            var callback = _callbackOnNextScrollToTargetCompleted;
            _callbackOnNextScrollToTargetCompleted = null;
            if (_TargetScrollY.HasValue) {
                _TargetScrollY = null;
                if (callback != null) {
                    Platform.Instance.ExecuteDelayedAction (
                        _callbackOnNextScrollToTargetCompleted_Delay, callback);
                }
            }
        }

        // ===============================
        public int ScrollY {
            // The scrollbar's Value is the single store of the scroll offset.
            get {
                return _vScrollbar.Value;
            }
            // Writes TargetValue, not Value, and skips values equal to Value. The fling step also
            // bases its next position on TargetValue.
            set {
                if (_vScrollbar.Value == value) {
                    return;
                }
                _vScrollbar.TargetValue = value;
            }
        }

        public int? AnimationStartY { get; set; }

        public VerticalScrollbar Scrollbar {
            get {
                return _vScrollbar;
            }
        }

        // ===============================
        internal lorriRo.Forms.iForm OwnerForm { get; set; }
        VerticalScrollbar _vScrollbar;

        /// <summary>
        /// Snapshot of a touch-down, kept for 70 ms so _ProcessPendingMouseDown can tell a tap from
        /// the start of a drag.
        /// </summary>
        struct MouseDownState
        {
            public int X;
            public int Y;
            public Point MousePosition;
            public float ScrollVelocity;
        }

        /// <summary>
        /// Non-null only between a slow touch-down and its processing.
        /// </summary>
        MouseDownState? _pendingMouseDown;

        // ---------------------------
        void _ProcessPendingMouseDown ()
        {
            // Runs from the delayed action or early from _OnMouseUp. It consumes the snapshot, so
            // only the first of the two acts.
            if (!_pendingMouseDown.HasValue) {
                return;
            }
            var mds = _pendingMouseDown.Value;
            _pendingMouseDown = null;

            int x = mds.X;
            int y = mds.Y;

            Point mp0 = mds.MousePosition;
            Point mp1 = Platform.Instance.MousePosition;
            int dx = mp1.X - mp0.X;
            int dy = mp1.Y - mp0.Y;
            // Compares squared movement, so the limit is 10 pixels, or 15 on small screens. A move
            // of 6 by 7 gives 36 + 49 = 85, which is under 100 and still counts as a tap.
            int dd = dx * dx + dy * dy;
            int maxTd = Constants.IsSmallScreen ? 225 : 100;
            // _OnMouseUp calls this before clearing _isMouseDown, so a tap released inside the 70
            // ms still reaches its control.
            if (_isMouseDown && dd < maxTd) {
                _mouseDownControl = FindClickableControlAtPoint (x, y);
                if (_mouseDownControl != null) {
                    _mouseDownControl.HandleMouseDown (x, y);
                    Draw ("Panel.MouseDown");
                }
            }
        }

        // ---------------------------
        internal float _scrollVelocity;
        /// <summary>
        /// Ignores touches while another form is modal.
        /// </summary>
        protected virtual void _OnMouseDown (int x, int y)
        {
            IForm currentForm = iForm.CurrentModalForm;
            if (currentForm != null && OwnerForm != currentForm) {
                return;
            }

            // On a slim scrollbar, the rightmost 24 pixels act as its grab area. Later moves and
            // the release are routed to the scrollbar until that release.
            if (Scrollbar.IsSlim && Scrollbar.Width > 0 && x > Width - 24) {
                _isEmulatingScrollbarMouseDown = true;
                Scrollbar._OnMouseDown (y);
            } else {
                // Any touch elsewhere stops target animation and zeroes the fling speed. The
                // stored target callback is not run here.
                IsScrollingToTarget = false;
                var mp0 = Platform.Instance.MousePosition;
                // A tap is considered only when the list was moving slower than 12 pixels per
                // second, so touching a fast fling just stops it.
                if (Math.Abs (_scrollVelocity) < 12) {
                    _pendingMouseDown = new MouseDownState () {
                        X = x, Y = y, MousePosition = mp0, ScrollVelocity = _scrollVelocity,
                    };
                    Platform.Instance.ExecuteDelayedAction (
                        Time.FromMilliseconds (70), _ProcessPendingMouseDown);
                }
                _isMouseDown = true;
                _lastProcessVelocityTicks = Environment.TickCount;
                _lastMouseMovePos = new Point (x, y);
                _scrollVelocity = 0;
                // Drags are measured from this offset and touch-down y rather than from the
                // previous move, so per-move rounding does not build up.
                _mouseDownInitialScrollValue = _vScrollbar.Value;

                _mouseDownY = y;
            }
        }

        // ---------------------------
        protected virtual void _OnMouseUp (Time timeStamp, int x, int y)
        {
            // Restarts the velocity clock so the first timer tick after release measures from
            // here.
            _isMultiTouch = false;

            _lastProcessVelocityTicks = Environment.TickCount;
            if (_isEmulatingScrollbarMouseDown) {
                _isEmulatingScrollbarMouseDown = false;
                Scrollbar._OnMouseUp (y);
                return;
            }
            if (_pendingMouseDown.HasValue) {
                _ProcessPendingMouseDown ();
            }
            // A finger that rested more than 250 ms after its last move releases with no fling. A
            // speed below ScrollVelocityThreshold is dropped as well.
            if ((timeStamp.Milliseconds - _lastMouseMoveTime.Milliseconds) > 250) {
                _scrollVelocity = 0;
            }
            if (Math.Abs (_scrollVelocity) < ScrollVelocityThreshold) {
                _scrollVelocity = 0;
            }
            if (_isMouseDown) {
                _isMouseDown = false;
                if (_mouseDownControl != null) {
                    iControl control = _mouseDownControl;
                    _mouseDownControl = null; // In case they handle the HandleMouseUp by showing a new view
                    control.HandleMouseUp (x, y);
                }
                // With a fling left, the timer does the drawing. Otherwise one Draw settles the
                // panel.
                if (_scrollVelocity == 0) {
                    Draw ("Panel.MouseUp");
                }
            }
        }

        /// <summary>
        /// Last move sample, used by _ProcessMouseMove to estimate finger speed.
        /// </summary>
        Point _lastMouseMovePos;
        Time _lastMouseMoveTime;
        int _lastMouseMoveElapsedTicks;
        int _lastMouseMoveOffsetY;

        // ------------------------
        private void _ProcessMouseMove (Time timeStamp, int x, int y)
        {
            // Any drag cancels target animation.
            IsScrollingToTarget = false;
            Time.UpdateApplicationTime ();
            int dy = y - _lastMouseMovePos.Y;
            int tm = Environment.TickCount;
            int te = (int)(timeStamp.Milliseconds - _lastMouseMoveTime.Milliseconds);

            // Samples with no time between them, or closer than 70 ms with under 10 pixels of
            // motion, are too noisy. The time falls back to the previous interval, at least 40 ms,
            // and the step is added to the previous one. _FindMouseVelocity still uses the raw
            // positions, so only the stored step carries the sum.
            if (te == 0 || (te < 70 && Math.Abs (dy) < 10)) {
                if (_lastMouseMoveElapsedTicks < 40)
                {
                    _lastMouseMoveElapsedTicks = 40;
                }
                te = _lastMouseMoveElapsedTicks;
                dy = _lastMouseMoveOffsetY + dy;
            }

            // While a fling speed is held, zero readings clear it only after 180 ms of zeros, so a
            // single stalled sample does not end the fling.
            var newVel = _FindMouseVelocity (y, _lastMouseMovePos.Y, te);
            if (newVel == 0 && _scrollVelocity != 0) {
                if (_tickWhenCurrentVelocityBecameZero == -1) {
                    _tickWhenCurrentVelocityBecameZero = tm;
                }else if(tm - _tickWhenCurrentVelocityBecameZero > 180)
                {
                    _scrollVelocity = 0;
                }
            }
            else
            {
                _tickWhenCurrentVelocityBecameZero = -1;
            }

            // A reversal drops the speed to zero. A slowdown is blended as one quarter new to
            // three quarters old, so old 800 and new 400 give 700. A speedup is taken at once.
            if (newVel * _scrollVelocity < 0) {
                _scrollVelocity = 0;

            } else if (Math.Abs (newVel) < Math.Abs (_scrollVelocity)) {
                _scrollVelocity = (2*newVel + 6*_scrollVelocity) / 8;
            } else {
                _scrollVelocity = newVel;
            }
            _lastMouseMovePos = new Point (x, y);
            _lastMouseMoveOffsetY = dy;
            _lastMouseMoveTime = timeStamp;
            _lastMouseMoveElapsedTicks = te;
        }
        List<string> _log = new List<string> ();
        [Conditional("DEBUG")]
        private void _logAdd (string txt)
        {
        }
        /// <summary>
        /// These let _ProcessVelocity detect a held, stationary finger. int.MinValue marks that the
        /// stillness was already handled.
        /// </summary>
        int _lastYScrollWithMouseDown = int.MaxValue;
        int _ticksOfLastMouseMove = -1;

        //---------------------------
        protected virtual void _OnMouseMoved (Time timeStamp, int x, int y)
        {
            // Moves during multi-touch are ignored.
            if (_isMultiTouch) {
                return;
            }
            // Scrollbar drags, whether emulated from the slim edge or direct, receive only the y
            // coordinate.
            if (_isEmulatingScrollbarMouseDown || Scrollbar.IsMouseDown) {
                Scrollbar._OnMouseMoved (y);
            } else {
                if (_isMouseDown) {
                    _PauseMapRendering ("ScrlPnl.MouseMoved");
                }

                if (_mouseDownControl != null) {
                    _mouseDownControl.HandleMouseMove (x, y);
                }
                // The offset follows the finger: dragging down 30 pixels from touch-down lowers
                // ScrollY by 30 from its starting value.
                if (_isMouseDown || _mouseDownControl != null) {
                    int dy = _mouseDownY - y;
                    ScrollY = _mouseDownInitialScrollValue + dy;

                    _ProcessMouseMove (timeStamp, x, y);
                }
            }
        }

        // -----------------------------------
        protected int _lastProcessVelocityTicks = -1;
        /// <summary>
        /// The starting value makes the first Draw see a scroll change. That draw is still full
        /// when no bitmap exists yet.
        /// </summary>
        protected int _lastDrawnScrollY = -9999;

        internal bool IsScrollingToTarget;

        /// <summary>
        /// True while animating with no target value, as in the intro scroll that _Draw starts.
        /// </summary>
        internal bool IsScrollingToTop {
            get {
                if (IsScrollingToTarget) {
                    return !TargetScrollY.HasValue;
                }
                return false;
            }
        }

        // ----------------------
        bool _isProcessingVelocity;
        protected Time _earliestTimeToProcessVelocity;

        /// <summary>
        /// Asks the aviation map and its image manager to delay their next render, keyed by reason,
        /// while the panel is dragged or coasting.
        /// </summary>
        void _PauseMapRendering(string reason)
        {
            AviationMap.SetEarliestTimeForNextRender(reason, 120);
            AviationMap.Instance.ImageManager.DelayNextRender(reason, 120);
        }

        // ------------------------
        private void _ProcessVelocity ()
        {
            // Re-entry guard, so a Draw triggered inside a tick cannot start a nested tick.
            if (_isProcessingVelocity) {
                return;
            }
            try {
                _isProcessingVelocity = true;
                // While a finger is down, the tick does not move the list. It only notices when
                // the offset has stayed the same for 120 ms, then zeroes the speed and draws once.
                if (_isMouseDown || _vScrollbar.IsMouseDown) {
                    _PauseMapRendering("ScrlPnl.ProcVel-MouseDown");
                    // A noisy next move sample then falls back to the 40 ms floor instead of a
                    // stale interval.
                    _lastMouseMoveElapsedTicks = -1;
                    int tm = Environment.TickCount;

                    if (_lastYScrollWithMouseDown == ScrollY) {
                        if ((tm - _ticksOfLastMouseMove) > 120 && _ticksOfLastMouseMove != int.MinValue) {
                            _scrollVelocity = 0;
                            Draw ("Mouse is Down and stationary.");
                            _ticksOfLastMouseMove = int.MinValue;
                        }
                    } else {
                        _ticksOfLastMouseMove = tm;
                        _lastYScrollWithMouseDown = ScrollY;
                    }
                } else if (_scrollVelocity != 0 || _vScrollbar.IsBeyondBounds || IsScrollingToTarget) {
                    bool isScrollingDone = false;
                    _PauseMapRendering("ScrlPnl.ProcVel.IsScrolling");

                    // Speed falls to 42% per 400 ms normally and to 1.2% past the ends. At a 10 ms
                    // tick, that is about 2% or about 10% lost per tick.
                    double decay = _vScrollbar.IsBeyondBounds ? .012 : .42;
                    _hasScrollVelocity = true;
                    int tm = Environment.TickCount;
                    int te = tm - _lastProcessVelocityTicks;
                    // Ticks with no elapsed time, or after a gap over 200 ms, only reset the
                    // clock, so a stalled timer does not produce one large jump.
                    if (te == 0 || te > 200) {
                        _lastProcessVelocityTicks = tm;
                        return;
                    }
                    // Holds motion until that time and then clears it. _Draw sets it for the
                    // intro.
                    if(_earliestTimeToProcessVelocity.Milliseconds > 0)
                    {
                        if (Time.ApplicationTime < _earliestTimeToProcessVelocity)
                        {
                            _lastProcessVelocityTicks = tm;
                            return;
                        }
                        _earliestTimeToProcessVelocity.Milliseconds = 0;
                    }

                    if (IsScrollingToTarget) {
                        // Acceleration per tick scales with screen height and elapsed time and is
                        // rounded to whole pixels. With IsQuickInitialVelocity it is zero, so the
                        // speed stays at its starting value.
                        double m = IsQuickInitialVelocity ? 0 : (-4E-05);
                        float dv = (int)Math.Round(Constants.Height * te * m);
                        int newScroll;
                        if (TargetScrollY.HasValue) {
                            var tsy = TargetScrollY.Value;
                            // topHalf means the target lies at a larger offset, so the speed grows
                            // positive; otherwise it grows negative. Reaching or passing the
                            // target ends the animation and snaps to it exactly.
                            bool topHalf = (tsy - ScrollY) >= 0;
                            if (topHalf) {
                                dv *= -4;
                            } else {
                                dv *= 4;
                            }

                            _scrollVelocity += dv;
                            newScroll = ScrollY + (int)_scrollVelocity;
                            isScrollingDone = false;
                            if (topHalf) {
                                isScrollingDone = newScroll >= tsy;
                            } else {
                                isScrollingDone = newScroll <= tsy;
                            }
                            if (isScrollingDone) {
                                newScroll = tsy;
                            }
                        } else {
                            // With no target, the speed accelerates toward offset 0. Once past 0,
                            // the speed is doubled and target mode ends. Here speed is pixels
                            // added per tick, while the fling branch treats it as pixels per
                            // second subtracted, so the handover reverses its effect.
                            _scrollVelocity += dv;
                            newScroll = ScrollY + (int)_scrollVelocity;
                            if (newScroll < 0) {
                                _scrollVelocity *= 2f;
                                IsScrollingToTarget = false;
                            }
                        }
                        ScrollY = newScroll;
                    } else {
                        // Fling step: the offset moves by speed times elapsed time, so 600 px/s
                        // over 10 ms moves 6 pixels toward smaller offsets. The speed then decays.
                        int deltY = (int)Math.Round((te * _scrollVelocity) / 1000f);
                        float timeComp = (float)Math.Pow(decay, te / 400.0);
                        _scrollVelocity = _scrollVelocity * timeComp;
                        int newScroll = _vScrollbar.TargetValue - deltY;
                        // Past either end, the overshoot shrinks by the same decay factor each
                        // tick. With MaxValue 1000, a step to 1051 and a factor of 0.9 give 1045;
                        // below zero, -51 gives -45.
                        if (!_isMouseDown) {
                            if (newScroll > _vScrollbar.MaxValue) {
                                int grades = (newScroll - _vScrollbar.MaxValue);
                                grades--;
                                grades = (int)(grades * timeComp);
                                newScroll = _vScrollbar.MaxValue + grades;
                            } else if (newScroll < 0) {
                                newScroll = -(int)((-newScroll - 1) * timeComp);
                            }
                        }
                        ScrollY = newScroll;
                    }
                    // Slow fling speeds snap to zero. Target animations are exempt because they
                    // start at speed 1.
                    if (Math.Abs (_scrollVelocity) < ScrollVelocityThreshold && _scrollVelocity != 0 && !IsScrollingToTarget) {
                        _scrollVelocity = 0;
                    }
                    if (isScrollingDone) {
                        _OnScrollToTargetComplete ();
                    }
                } else if (_hasScrollVelocity) {
                    _hasScrollVelocity = false;
                    Draw ("ScrollVelocity - went to zero");
                }
            } catch (Exception ex) {
                // Errors are logged with the current speed and not rethrown. The finally clears
                // the guard even then.
                Log.Error (
                    "ScrollablePanel.ProcessVelocity() - failed with exception: {0}, {1}",
                    _scrollVelocity, ex);
            }
			finally {
                _isProcessingVelocity = false;
			}
        }

        // ------------------------
        private int _FindMouseVelocity (int currentValue, int previousValue, int ticksElapsed)
        {
            // Gives integer pixels per second when ticks are milliseconds: 20 pixels in 40 ms
            // gives 500. The only caller never passes zero, because _ProcessMouseMove replaces a
            // zero interval with at least 40.
            int deltaVal = currentValue - previousValue;

            //Apparently these results needed a magnifier, so adding one...
            return 1000 * deltaVal / (ticksElapsed);
        }

        ITimer _scrollTimer;
        /// <summary>
        /// Opening makes this the active panel. Closing stops the timer, releases ActiveInstance
        /// only if it still points here, and drops all controls and the lowest-control record, so
        /// the scroll range is empty until controls are added again.
        /// </summary>
        public void OnOpenedOrClosed (bool isOpened)
        {
            if (isOpened) {
                if (_scrollTimer == null) {
                    // A 10 ms timer drives flick and target animation. It is created once, disabled
                    // on close and re-enabled on open.
                    _scrollTimer = OwnerForm.AddTimer (true, 10, this.timer_Tick);
                } else {
                    _scrollTimer.Enabled = true;
                }

                ActiveInstance = this;
            } else {
                if (_scrollTimer != null) {
                    _scrollTimer.Enabled = false;
                }

                if (ActiveInstance == this) {
                    ActiveInstance = null;
                }
                if (DrawnControls != null) {
                    DrawnControls.Clear ();
                }
                _bottomControl = null;
            }
        }

        private void timer_Tick (object sender, EventArgs e)
        {
            _ProcessVelocity ();
        }

        /// <summary>
        /// Control hit by the current touch. It receives move events and, on release, the mouse-up.
        /// </summary>
        iControl _mouseDownControl;

        /// <summary>
        /// Converts the view y to content y by adding ScrollY, then tests a square of side 2 ×
        /// ClickMargin + 1 centred on the touch. Searching last to first lets the control painted
        /// on top win.
        /// </summary>
        private iControl FindClickableControlAtPoint (int x, int y)
        {
            y += (ScrollY);

            // Set the hit tolerance for this operation
            int hitTolerance = Constants.ClickMargin;
            Rectangle testTap = new Rectangle (
                x - hitTolerance, y - hitTolerance, hitTolerance * 2 + 1, hitTolerance * 2 + 1);

            for (int controlCounter = _drawnControls.Count - 1; controlCounter >= 0; controlCounter--) {
                iControl control = _drawnControls [controlCounter];

                // Look for a clickable control
                iControl result = FormPanel._FindClickableControlAtPoint (control, testTap, false);
                if (result != null) {
                    return result;
                }
            }
            return null;
        }

        public event Action CloseKeyPressed;

        iBrush _bgBrush;
        int _lastDrawTime;

        public event Action<ScrollablePanel> BeforeFullDraw;
        protected virtual void OnDrawing (bool isQuickDraw)
        {
            // Fires only before full redraws, not before quick scroll draws.
            if (!isQuickDraw && BeforeFullDraw != null) {
                BeforeFullDraw (this);
            }
        }

        public void RequestRefresh ()
        {
            // Only flags a refresh when the list is still and untouched; a request made while
            // scrolling or touching is dropped, not deferred. The flag draws nothing itself but
            // makes the next Draw a full one.
            if (_scrollVelocity == 0 && !_isMouseDown) {
                PresentationNeedsRefreshed = true;
            }
        }

        public bool PresentationNeedsRefreshed {
            get {
                return _presentationNeedsRefreshed;
            }
            set {
                if (_presentationNeedsRefreshed != value) {
                    _presentationNeedsRefreshed = value;
                }
            }
        }

        /// <summary>
        /// Logs a drawing error, rate limited, and reports false instead of letting the exception
        /// propagate.
        /// </summary>
        public bool Draw (string reason)
        {
            try {
                return _Draw (reason);
            } catch (Exception ex) {
                Log.WarnLimited ("VertScrollBar.Draw() - failed: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Resets ReRenderRequested first, so anything that sets it during this pass triggers one
        /// more Draw at the end. Restarting the velocity clock makes the next tick measure from
        /// this draw.
        /// </summary>
        protected bool _Draw (string reason)
        {
            ReRenderRequested = false;
            _OnBeforeDraw ();
            int tm = Environment.TickCount;
            _lastProcessVelocityTicks = tm;
            if (IsDisposed)
                return false;

            if (!Visible) {
                return true;
            }
            // Keeps the scrollbar range in step with the lowest control added since the last draw.
            if (Scrollbar.Maximum != _maxYValue) {
                Scrollbar.Maximum = _maxYValue;
            }
            // Intro animation, at most once per panel and only with the scrollbar hidden. It
            // starts at the bottom, or two heights above the top when IsQuickInitialVelocity is
            // set, holds 700 or 40 ms, then lets the velocity timer bring the list to the top.
            if (Scrollbar.MaxValue > 10 && !_hasBeenDrawn) {
                _hasBeenDrawn = true;
                if (!IsScrollBarVisible && AllowInitialVelocityForMissingScrollbar) {
                    if (!IsQuickInitialVelocity) {
                        ScrollY = Scrollbar.MaxValue;
                    } else {
                        ScrollY = (-2*Height);
                    }
                    IsScrollingToTarget = true;
                    int ms = IsQuickInitialVelocity ? 40 : 700;
                    _earliestTimeToProcessVelocity = Time.ApplicationTime + Time.FromMilliseconds(ms);
                }
            }

            int y = ScrollY;

            int scrollDelta = y - _lastDrawnScrollY;
            _lastDrawnScrollY = y;

            // A quick draw shifts existing pixels and paints only the exposed strip. It needs an
            // existing bitmap, a scroll change or fling speed, and no pending refresh request.
            bool isQuickDraw = (scrollDelta != 0 || _scrollVelocity != 0)
                && !PresentationNeedsRefreshed && _bitmap != null;

            OnDrawing (isQuickDraw);

            // The brush is made once from BackColor, so setting BackColor after the first draw
            // does not change the fill.
            if (_bgBrush == null) {
                _bgBrush = iBrush.Create (BackColor);
            }

            // Begin drawing the content into the bitmap
            DebugTimer.StartEvent ("_ScrollPanelDraw");
            _DrawContent (y, isQuickDraw, scrollDelta);
            // When a control asked for a re-render during this pass, the result is that of a
            // second Draw.
            return !ReRenderRequested || Draw ("ReRenderRequested");
        }

        /// <summary>
        /// scrollDelta is the offset change since the last draw; positive means the content moves
        /// up. With Height 600 and delta 40, a quick draw shifts the bitmap up 40 and clears and
        /// redraws only rows 560 to 599; with delta -40, rows 0 to 39. A quick draw with delta 0
        /// repaints nothing and only blits again.
        /// </summary>
        protected virtual void _DrawContent (int scrollY, bool quickRedraw, int scrollDelta)
        {
            int blitTop = Height;
            int yOffset0 = 0;
            if (quickRedraw) {
                if (scrollDelta != 0) {
                    ImageUtility.Blit16Bit (_bitmap, _bitmap, 0, -scrollDelta);
                }
                if (scrollDelta > 0) {
                    yOffset0 = Height - scrollDelta;
                    blitTop = scrollDelta;
                } else {
                    blitTop = -scrollDelta;
                }
            }
            PresentationNeedsRefreshed = false;
            if (blitTop > 0) { // Else should not have happened
                using (var g = GetSurface ()) {
                    g.FillRectangle (_bgBrush, new Rectangle (0, yOffset0, Width, blitTop));
                    // The strip in content coordinates: with scrollY 300 and the strip at rows 560
                    // to 599, only controls overlapping 860 to 899 are drawn, each shifted up by
                    // scrollY.
                    int yBottom = yOffset0 + blitTop + scrollY;
                    int yOffset = yOffset0 + scrollY;
                    iControl.DrawCount = 0;
                    foreach (iControl control in _drawnControls) {
                        var area = control.Frame;
                        if (area.Y >= yBottom || area.Y + area.Height <= yOffset) {
                            continue;
                        }
                        control.Draw (g, _bitmap, 0, -scrollY);
                    }
                }
            }
            // The copy to the view is posted through the UI thread helper after every draw, even
            // when nothing was repainted.
            UI.InvokeFromUI ("ScrollPanel.Blit", BlitToScreen);

            DebugTimer.EndEvent ("_ScrollPanelDraw");
        }

        /// <summary>
        /// Resets to the top and recomputes StandardRowHeight as the height of "x" in InfoFont plus
        /// 4. It then clears the controls and redraws. ClearControls is virtual, so the panel is
        /// blank afterwards unless an override or a caller adds controls again.
        /// </summary>
        public void RefreshLayout (bool forced)
        {
            if (!Visible && !forced) {
                return;
            }
            _vScrollbar.TargetValue = 0;
            ScrollY = 0;
            StandardRowHeight = InfoFont.MeasureText ("x").Height + 4;
            ClearControls ();
            Invalidate ();
        }

        /// <summary>
        /// Static and shared: every panel's RefreshLayout measures row height with it.
        /// </summary>
        public static iFont InfoFont = iFonts.Tahoma14Bold;
        bool _presentationNeedsRefreshed;
        protected bool _hasBeenDrawn;
        bool _hasScrollVelocity;
        bool _isEmulatingScrollbarMouseDown;
        public bool ReRenderRequested { get; set; }

        /// <summary>
        /// The dirty-control lists are ignored. Both overloads run a normal Draw, which picks quick
        /// or full on its own.
        /// </summary>
        void IControlContext.QuickRefresh (params iControl [] dirtyControls)
        {
            Draw ("QuickRefresh");
        }
        void IControlContext.QuickRefresh (IEnumerable<iControl> dirtyControls)
        {
            Draw ("QuickRefresh");
        }
        /// <summary>Redraws the panel for the given changed controls.</summary>
        public void QuickRefresh (IEnumerable<iControl> dirtyControls)
        {
            ((IControlContext)this).QuickRefresh (dirtyControls);
        }
        void IControlContext.RefreshPresentation ()
        {
            Draw ("RefreshPresentation() called");
        }
        public bool IsTextFittingDisabled { get; set; }
        public bool IsFontScalingDisabled { get; set; }
        /// <summary>
        /// Each control event goes to this panel's handlers and event first, then to the parent
        /// context if there is one.
        /// </summary>
        void IControlContext.OnControlMouseDown (iControl control, int mouseX, int mouseY)
        {
            OnControlMouseDown (control, mouseX, mouseY);
            if ((Object)ParentContext != null) {
                ParentContext.OnControlMouseDown (control, mouseX, mouseY);
            }
        }
        protected virtual void OnControlMouseDown (iControl control, int mouseX, int mouseY)
        {
            if (ControlMouseDown != null) {
                ControlMouseDown (control, mouseX, mouseY);
            }
        }
        public event Action<iControl, int, int> ControlMouseDown;

        void IControlContext.OnControlMouseUp (iControl control, int mouseX, int mouseY)
        {
            OnControlMouseUp (control, mouseX, mouseY);
            if ((Object)ParentContext != null) {
                ParentContext.OnControlMouseUp (control, mouseX, mouseY);
            }
        }
        protected virtual void OnControlMouseUp (iControl control, int mouseX, int mouseY)
        {
            if (ControlMouseUp != null) {
                ControlMouseUp (control, mouseX, mouseY);
            }
        }
        public event Action<iControl, int, int> ControlMouseUp;

        void IControlContext.OnControlMouseMoved (iControl control, int mouseX, int mouseY)
        {
            OnControlMouseMoved (control, mouseX, mouseY);
            if ((Object)ParentContext != null) {
                ParentContext.OnControlMouseMoved (control, mouseX, mouseY);
            }
        }
        protected virtual void OnControlMouseMoved (iControl control, int mouseX, int mouseY)
        {
            if (ControlMouseMoved != null) {
                ControlMouseMoved (control, mouseX, mouseY);
            }
        }
        public event Action<iControl, int, int> ControlMouseMoved;

        void IControlContext.OnControlClick (iControl control, int mouseX, int mouseY)
        {
            OnControlClick (control, mouseX, mouseY);
            if ((Object)ParentContext != null) {
                ParentContext.OnControlClick (control, mouseX, mouseY);
            }
        }
        protected virtual void OnControlClick (iControl control, int mouseX, int mouseY)
        {
            if (ControlMouseClick != null) {
                ControlMouseClick (control, mouseX, mouseY);
            }
        }
        public event Action<iControl, int, int> ControlMouseClick;

        public IControlContext ParentContext;

        /// <summary>
        /// Wraps the Skia canvas view as the image view that BlitToScreen copies into and whose
        /// Frame is the panel frame.
        /// </summary>
        public class iFlyImageView : lorriRo.Forms._iForm.UIImageView
        {
            public iFlyImageView(string name, SkiaSharp.Views.Android.SKCanvasView imgView) : base(name, imgView)
            {
                
            }

            public void MarkDirty()
            {
                
            }
        }
    }
}
