/*
 * Acts as the drawing and input surface of a form. It keeps an ordered list of controls, paints
 * them into an off-screen bitmap and copies that bitmap to an image view on the UI thread. Mouse
 * down, move and up events are hit-tested against the controls with a small margin, and the press
 * goes to the topmost match. Full redraws are throttled to one per 40 ms, and early calls are
 * folded into one deferred draw. QuickDraw repaints only the controls passed to it, and only when
 * this panel did the most recent full draw; it also paints and later restores a key-press popup
 * over the keyboard. Control events are raised on the panel and then passed up to the parent
 * context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using lorriRo.Forms;
using static lorriRo.Forms._iForm;
using System.Drawing.Imaging;
using static lorriRo.Controls.Keyboard;
using lorriRo.Platforms;

namespace lorriRo.Controls
{
    /// <summary>
    /// Most members dereference _imgView and _ownerForm without null checks, so the owner must be
    /// an iForm whose dialog existed when InitializeComponent ran.
    /// </summary>
    internal class FormPanel : _Panel, IMouseEventListener, IControlContext, IControlParent, IDisposable
    {
        /// <summary>
        /// Created once by InitializeComponent, and only when the owner form has a dialog; it holds
        /// the frame that all size and position properties read and write.
        /// </summary>
        internal _iForm.UIImageView _imgView;
        /// <summary>
        /// Set after the first successful blit. Before that, BlitToScreen copies even if the form
        /// is hidden; afterwards it skips hidden or closed forms.
        /// </summary>
        internal bool _hasBlitted;

        public const int BorderThickness = 2;
        /// <summary>
        /// Static and shared by every panel that does not assign its own BorderPen.
        /// </summary>
        public static iPen DefaultBorderPen = new iPen(new iColor(iColors.Black, iColors.Gray_Lighter3), BorderThickness);

        private bool _enabled = true;
        public Color BackColor = Color.White;

        internal IControlContext ParentContext;
        /// <summary>
        /// Result of casting the owner to iForm, so it is null for any other IForm implementation.
        /// </summary>
        private iForm _ownerForm;
        private iBrush _bgBrush;
        /// <summary>
        /// The control that received the current press. It is cleared on mouse up and may be
        /// swapped during a move when sliding between controls is allowed.
        /// </summary>
        internal iControl _mouseDownControl;
        /// <summary>
        /// Back buffer for drawing. For full-size forms this is the static s_WinCeBitmap shared by
        /// all such panels, which is why disposal skips the static bitmaps.
        /// </summary>
        private Bitmap _bitmap;
        public readonly object SurfaceLock = new object();
        private bool _isInputDisabled;
        /// <summary>
        /// Mouse downs before this time are dropped. It starts at the minimum time so presses count
        /// at once, and OnShown moves it 250 ms ahead.
        /// </summary>
        private Time _timeToProcessUIEvents;
        /// <summary>
        /// One-shot static flag. The next QuickDraw on any panel does a full Draw instead and
        /// clears the flag.
        /// </summary>
        public static bool DisableNextQuickDraw;
        /// <summary>
        /// While true, mouse moves are ignored; mouse up resets it.
        /// </summary>
        private bool _isMultiTouch;
        private Point _lastMousePos;
        /// <summary>
        /// List order is draw order; hit testing walks it backwards, so controls added later win
        /// where controls overlap.
        /// </summary>
        private List<iControl> _drawnControls = new List<iControl>();
        public iPen BorderPen = DefaultBorderPen;
        /// <summary>
        /// When true, presses and single-key releases repaint only the affected controls through
        /// QuickDraw instead of doing a full Draw.
        /// </summary>
        public bool IsQuickDrawEnabled;
        /// <summary>
        /// Lets a drag that leaves the pressed control hand the press to another control. The
        /// pressed control must also allow this.
        /// </summary>
        public bool AllowMouseMoveToTriggerMouseDown;
        /// <summary>
        /// Removes the touch margin from the hit rectangle, so hits must land exactly on a
        /// control's click area.
        /// </summary>
        public bool DisableClickMargin;
        /// <summary>
        /// When set, each draw resizes the panel to the owner form's size before the buffer is
        /// allocated.
        /// </summary>
        public bool AutoAdaptSize;

        public FormPanel(IForm owner)
            : base(owner)
        {
            SetOwner(owner);
        }

        /// <summary>
        /// Does nothing when the same owner is passed again. InitializeComponent keeps an existing
        /// _imgView, so a new owner does not get a new view.
        /// </summary>
        public void SetOwner(IForm owner)
        {
            if ((object)_ownerForm != (object)owner)
            {
                ParentContext = owner as IControlContext;
                _ownerForm = owner as iForm;
                InitializeComponent();
                OnConstructed();

                HookEvents();
            }
        }

        public override string ToString()
        {
            return "FormPanel[" + _ownerForm?.ToString() + "]";
        }

        private void OnConstructed()
        {
            // Sets the minimum time so input is accepted immediately until OnShown sets a grace
            // period.
            _timeToProcessUIEvents = Time.MinimumValue;
            bool designMode = DesignMode;
        }

        /// <summary>
        /// True if input was disabled locally or the panel is disabled. Otherwise true when another
        /// form is the active modal form and the owner does not override modal handling.
        /// </summary>
        public bool IsInputDisabled
        {
            get
            {
                if (_isInputDisabled || !Enabled)
                    return true;

                if (!_ownerForm.OverridesModal)
                {
                    var activeModalForm = UI.Instance.ActiveModalForm;
                    if (activeModalForm != null && (object)this._ownerForm != (object)activeModalForm)
                        return true;
                }

                return _IsInputDisabled;
            }
        }

        /// <summary>
        /// Starts a 250 ms grace period from the current application time. Only mouse downs check
        /// it; moves and ups still pass.
        /// </summary>
        public void OnShown()
        {
            _timeToProcessUIEvents = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + 250L);
        }

        private bool _IsInputDisabled
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The setter keeps the current Left and Top and changes only width and height. Unlike
        /// Width and Height, it does not check the buffer size.
        /// </summary>
        public Size Size
        {
            get
            {
                return _imgView.Frame.Size;
            }
            set
            {
                _imgView.Frame = new Rectangle(Left, Top, value.Width, value.Height);
            }
        }

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        IPinchEventListener IMouseEventListener.PinchListener { get { return null; } }

        /// <summary>
        /// Before handling the release, it asks AviationMap to wait 200 before its next render;
        /// moves pass 70 and presses 200.
        /// </summary>
        public void OnMouseUp(iMouseEventArgs e)
        {
            // ignore input during autoclose or if user input is disable for this form
            if (IsInputDisabled)
                return;

            
            AviationMap.SetEarliestTimeForNextRender("Form.MouseUp", 200);

            _OnMouseUp(e.X, e.Y);
        }

        public void OnMouseMoved(iMouseEventArgs e)
        {
            // ignore input during autoclose or if user input is disable for this form
            if (IsInputDisabled)
                return;

            AviationMap.SetEarliestTimeForNextRender("Form.MouseMove", 70);

            _OnMouseMoved(e.X, e.Y);
        }

        public void OnMouseDown(iMouseEventArgs e)
        {
            // ignore input during autoclose or if user input is disable for this form
            if (IsInputDisabled)
                return;

            AviationMap.SetEarliestTimeForNextRender("Form.MouseDown", 200);

            _OnMouseDown(e.X, e.Y);
        }

        public event Action CloseKeyPressed;
        public event Action<FormPanel, Point> MouseDown;
        public event Action<FormPanel, Point> MouseUp;
        public event Action<FormPanel, Point> MouseMove;

        #region implementing IInputEventListener, etc

        public string Name
        {
            get { return _ownerForm.Name; }
        }

        /// <summary>
        /// Hands the image view to the input system as the view that receives touches for this
        /// listener.
        /// </summary>
        UIView IMouseEventListener.View
        {
            get
            {
                return _imgView;
            }
        }

        /// <summary>
        /// Reports the owner form's frame, not the panel's own frame, as the screen area for mouse
        /// routing.
        /// </summary>
        Rectangle IMouseEventListener.ScreenArea
        {
            get
            {
                return _ownerForm.Frame;
            }
        }

        private bool DesignMode
        {
            get
            {
                return false ;
            }
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// The disposed flag is set first so any pending blit retry stops. The shared static
        /// bitmaps are left alone by _DisposeBitmap.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
            _DisposeBitmaps();
        }

        /// <summary>
        /// A panel with no owner form counts as hidden, which makes mouse-up handling stop after
        /// resetting control state.
        /// </summary>
        public bool Visible
        {
            get
            {
                if (_ownerForm == null)
                    return false;

                return _ownerForm.Visible;
            }
        }

        /// <summary>
        /// Creates the view as a child of the dialog's image view. Later calls keep the existing
        /// view, so calling this twice is harmless.
        /// </summary>
        public void InitializeComponent()
        {
            if (_imgView == null && _ownerForm != null && _ownerForm._dialog != null)
            {
                _imgView = new _iForm.UIImageView("FrmPnl" , _ownerForm._dialogSK._imgView);
            }
        }

        private void HookEvents()
        {
        }

        /// <summary>
        /// Changing the frame may drop the buffer through OnSizeChanged; the next draw then
        /// allocates one at the new size.
        /// </summary>
        public void SetFrame(int x, int y, int width, int height)
        {
            _imgView.Frame = new Rectangle(x, y, width, height);

            OnSizeChanged();
        }

        /// <summary>
        /// Drops the buffer only when its pixel size differs from the view frame, so moving the
        /// panel without resizing keeps it.
        /// </summary>
        private void OnSizeChanged()
        {
            if (_bitmap != null)
            {
                if (_bitmap.Width != this._imgView.Frame.Width ||
                    _bitmap.Height != this._imgView.Frame.Height)
                    _DisposeBitmaps();
            }
        }

        private void _DisposeBitmaps()
        {
            _DisposeBitmap(ref _bitmap);
        }

        /// <summary>
        /// Takes the field by ref so the caller's field is set to null. A shared static bitmap is
        /// neither disposed nor cleared, so the field keeps pointing at it.
        /// </summary>
        private static void _DisposeBitmap(ref Bitmap b)
        {
            if (b != null && b != s_WinCeBitmap && b != s_WinCeBitmap2)
            {
                b.Dispose();
                b = null;
            }
        }

        public void EnsureSurfaceInitialized()
        {
        }


        /// <summary>
        /// Runs on the UI thread. If BlitImage reports failure, it posts itself again for the next
        /// tick and keeps retrying until a blit succeeds or one of the guards stops it.
        /// </summary>
        private void BlitToScreen()
        {
            if (IsDisposed)
                return;

            // These checks apply only after a first successful blit, so the first frame is shown
            // even during setup.
            if (_hasBlitted && (!_ownerForm.Visible || !Visible || _ownerForm._wasClosed || !_ownerForm._wasOnShowingCalled))
                return;

            if (_bitmap == null)
                return;
            
            if (!_imgView.BlitImage(_bitmap))
            {
                Platform.Instance.ExecuteOnNextTick(() =>
                {
                    UI.InvokeFromUI("BlitToScreen-Retry", this.BlitToScreen);
                });
                return;
            }

            _hasBlitted = true;
        }

        /// <summary>
        /// The setter moves the right edge and keeps the left edge, then drops the buffer if the
        /// size changed.
        /// </summary>
        public int Width
        {
            get
            {
                return _imgView.Width;
            }
            set
            {
                _imgView.Right = _imgView.Left + value;
                OnSizeChanged();
            }
        }

        public int Height
        {
            get
            {
                return _imgView.Height;
            }
            set
            {
                _imgView.Bottom = _imgView.Top + value;
                OnSizeChanged();
            }
        }

        public int Top
        {
            get
            {
                return _imgView.Top;
            }
            set
            {
                _imgView.Top = value;
            }
        }

        public int Left
        {
            get
            {
                return _imgView.Left;
            }
            set
            {
                _imgView.Left = value;

            }
        }

        /// <summary>
        /// The getter returns the globally visible part of the Android view, so it can be smaller
        /// than the frame when the view is clipped or off screen.
        /// </summary>
        public Rectangle Bounds
        {
            get
            {
                Android.Graphics.Rect rect = new Android.Graphics.Rect();
                this._imgView._View.GetGlobalVisibleRect(rect);
                return new Rectangle(rect.Left, rect.Top, rect.Width(), rect.Height());
            }
            set
            {
                _imgView.Left = value.X;
                _imgView.Top = value.Y;
                _imgView.Right = value.Right;
                _imgView.Bottom = value.Bottom;

                OnSizeChanged();
            }
        }
        #endregion

        /// <summary>
        /// Holds the pixels that lay under the last key popup, so the next QuickDraw can paint them
        /// back. It is static and therefore shared by all panels.
        /// </summary>
        static Bitmap s_RefreshBitmap;
        /// <summary>
        /// Panel position where s_RefreshBitmap is painted back when the popup is cleared.
        /// </summary>
        static Point _refreshBitmapLocation;
        /// <summary>
        /// True while a popup is painted that has not yet been restored.
        /// </summary>
        private bool _refreshClearRequired;
        
        /// <summary>
        /// Cache of save-area bitmaps keyed by size as "WxH"; each size is created once and reused.
        /// </summary>
        static Dictionary<string, Bitmap> s_RefreshBitmaps = new Dictionary<string, Bitmap>();
     
        internal static iForm LastFormToDrawToSharedImage;
        private static Bitmap s_WinCeBitmap;
        private static Bitmap s_WinCeBitmap2;

        /// <summary>
        /// Allocates two screen-sized bitmaps once per process. Full-size panels draw into
        /// s_WinCeBitmap, and both are excluded from disposal.
        /// </summary>
        static FormPanel()
        {
            s_WinCeBitmap = new Bitmap(Constants.Width, Constants.Height, Bitmaps.PixelFormat);
            s_WinCeBitmap2 = new Bitmap(Constants.Width, Constants.Height, Bitmaps.PixelFormat);
        }

        public Bitmap MainImage
        {
            get
            {
                return _bitmap;
            }
        }

        public bool IsMouseDown
        {
            get;
            private set;
        }

        public int DrawnControlCount
        {
            get
            {
                return _drawnControls.Count;
            }
        }

        public List<iControl> DrawnControls
        {
            get
            {
                return _drawnControls;
            }
        }

        /// <summary>
        /// Returns the most recently added control, which is drawn last and hit-tested first.
        /// </summary>
        public iControl LastControl
        {
            get
            {
                if (_drawnControls.Count == 0)
                    return null;

                return _drawnControls[_drawnControls.Count - 1];
            }
        }

        /// <summary>
        /// Adding a control already in the list does nothing. Otherwise it sets the control's
        /// context to this panel and returns the same instance for chaining.
        /// </summary>
        public T AddControl<T>(T c) where T : iControl
        {
            if (!_drawnControls.Contains(c))
            {
                c.Context = this;
                _drawnControls.Add(c);
            }
            
            return c;
        }

        /// <summary>
        /// Clears the context only if it still points here, so a control that has moved to another
        /// context keeps that link.
        /// </summary>
        public void RemoveControl(iControl c)
        {
            if (_drawnControls.Contains(c))
            {
                if (c.Context == this)
                    c.Context = null;

                _drawnControls.Remove(c);
            }
        }

        // dont call this crazy thing from normal form control removal
        public void RemoveAllControls()
        {
            // Walks from the end so RemoveAt does not shift the indices still to be visited.
            for (int i = _drawnControls.Count - 1; i >= 0; i--)
            {
                var c = _drawnControls[i];
                _drawnControls.RemoveAt(i);
                if (c.Context == this)
                    c.Context = null;
            }
        }
        

        /// <summary>
        /// True during the grace period after OnShown. Only _OnMouseDown checks it.
        /// </summary>
        bool IsTooEarlyProcessUIEvents
        {
            get
            {
                return Time.ApplicationTime < _timeToProcessUIEvents;
            }
        }

        /// <summary>
        /// Runs in this order: grace check, record position, raise the MouseDown event, hit-test
        /// and press a control, then forward to the form. Exceptions are logged instead of being
        /// thrown to the input system.
        /// </summary>
        private void _OnMouseDown(int x, int y)
        {
            try
            {
                if (IsTooEarlyProcessUIEvents)
                    return;

                _lastMousePos = new Point(x, y);
                if (MouseDown != null)
                    MouseDown(this, new Point(x, y));

                _DetectMouseDownControl(x, y, true);

                iMouseEventArgs e = new iMouseEventArgs(_ownerForm, x, y);
                _ownerForm.OnMouseDown(e);
            }
            catch (Exception e)
            {
                Log.WarnLimited("FormPanel.OnMouseDown() - exception: {0}, {1}", this, e);
            }
        }

        /// <summary>
        /// With isMouseDown false (from a move), it switches only to a control that treats moves as
        /// presses. When nothing qualifies, the previous control stays pressed.
        /// </summary>
        private void _DetectMouseDownControl(int x, int y, bool isMouseDown)
        {
            iControl prev = _mouseDownControl;
            _mouseDownControl = FindClickableControlAtPoint(x, y);

            iControl cur = _mouseDownControl;

            // A miss keeps the previous pressed control. If there was none, IsMouseDown is set so
            // later moves are still processed, for example after a press on empty space.
            if (cur == null || !isMouseDown && !cur.TreatMouseMoveAsMouseDown)
            {
                _mouseDownControl = prev;
                if (prev == null)
                    IsMouseDown = true;
                return;
            }


            if (cur != null)
            {
                // When the press moves to a different control, the old one loses its pending click
                // and gets a mouse up so it leaves the pressed state.
                if (prev != null && cur != prev)
                {
                    prev.DisqualifyClick();
                    prev.HandleMouseUp(x, y); // to reset state properly
                }

                cur.HandleMouseDown(x, y);

                if (IsQuickDrawEnabled)
                    QuickDraw(cur);
                else
                    Draw("Panel.MouseDown event");
            }
            else
                IsMouseDown = true;
        }

        /// <summary>
        /// Multi-touch is cleared first, outside the try, so moves resume even if the handler
        /// throws.
        /// </summary>
        private void _OnMouseUp(int x, int y)
        {
            _isMultiTouch = false;

            try
            {
                _lastMousePos = new Point(x, y);
                if (MouseUp != null)
                    MouseUp(this, new Point(x, y));

                iControl prevMouseDownControl = _mouseDownControl;

                // The pressed control gets its mouse up and is cleared before the disposed and
                // visibility check, so its state resets even when nothing is redrawn.
                if (_mouseDownControl != null)
                {
                    _mouseDownControl.HandleMouseUp(x, y);

                    _mouseDownControl = null;
                }

                IsMouseDown = false;

                if (IsDisposed || !Visible)
                    return;

                iMouseEventArgs e = new iMouseEventArgs(_ownerForm, x, y);
                _ownerForm.OnMouseUp(e);

                if (IsQuickDrawEnabled &&
                    prevMouseDownControl != null)
                {

                    // For a single-character keyboard key, the key and the focused text box are
                    // quick-drawn together, unless the focused boxes sit in a scroll panel.
                    if (prevMouseDownControl is Key &&
                        prevMouseDownControl.Text.Length == 1)
                    {
                        iControl relatedControl = _ownerForm._keyboardControl != null ? _ownerForm._keyboardControl.FocusedTextBox : null;
                        if (relatedControl != null && !_ownerForm._keyboardControl.AreFocusedBoxesInScrollPanel)
                        {
                            QuickDraw(prevMouseDownControl, relatedControl);
                            // When the text box sits in a ScrollablePanel, that panel is redrawn
                            // as well.
                            ScrollablePanel panel = relatedControl.Context as ScrollablePanel;
                            if (panel != null)
                                panel.Draw("QuickDraw");
                        }
                        else
                            QuickDraw(prevMouseDownControl);
                    }
                    else
                    {
                        // For other controls, the whole panel is redrawn, and so is the form's
                        // main scroll panel if it has one.
                        Draw("Panel.Control.MouseUp");

                        if (_ownerForm.MainScrollPanel != null)
                            _ownerForm.MainScrollPanel.Draw("Panel.Control.MouseUp");
                    }
                }
                else
                {
                    Draw("Panel.MouseUp");

                    if (_ownerForm.MainScrollPanel != null)
                        _ownerForm.MainScrollPanel.Draw("Panel.Control.MouseUp");
                }
            }
            catch (Exception e)
            {
                Log.ErrorLimited("FormPanel.OnMouseUp() - exception: {0}, {1}", this, e);
            }
        }

        /// <summary>
        /// Moves are ignored during multi-touch, and also when no press is in progress, meaning
        /// neither IsMouseDown nor a pressed control.
        /// </summary>
        private void _OnMouseMoved(int x, int y)
        {
            if (_isMultiTouch)
                return;

            try
            {
                if (!IsMouseDown &&
                    _mouseDownControl == null)
                    return;

                _lastMousePos = new Point(x, y);

                if (MouseMove != null)
                    MouseMove(this, new Point(x, y));

                // While the pointer is still over the pressed control's click area, that control
                // gets the move. Once it leaves, hit testing runs again in move mode, which may
                // pass the press to a control that treats moves as presses.
                if (AllowMouseMoveToTriggerMouseDown && 
                    _mouseDownControl != null && 
                    _mouseDownControl.AllowMouseMoveToTriggerMouseDown)
                {
                    // this would detect new mouse down control
                    // but there is weirdness because new control would not necessarily detect its own mouse
                    // move
                    var testRect = _GetClickRectangle(x, y);

                    if (_mouseDownControl.ClickArea.IntersectsWith(testRect))
                        _mouseDownControl.HandleMouseMove(x, y);
                    else
                        _DetectMouseDownControl(x, y, false);
                }
                else if (_mouseDownControl != null)
                    _mouseDownControl.HandleMouseMove(x, y);

                iMouseEventArgs e = new iMouseEventArgs(_ownerForm, x, y);
                _ownerForm.OnMouseMoved(e);
            }
            catch (Exception e)
            {
                Log.WarnLimited("FormPanel.OnMouseMoved() - exception: {0}, {1}", this, e);
            }
        }

        /// <summary>
        /// Searches the top-level controls from the topmost down, skipping disabled or hidden ones.
        /// Each control's AbsLocation is reset to its Location because the panel origin is (0,0),
        /// then the search recurses into it.
        /// </summary>
        private iControl FindClickableControlAtPoint(int x, int y)
        {
            Rectangle rect = _GetClickRectangle(x, y);

            for (int i = _drawnControls.Count - 1; i >= 0; i--)
            {
                iControl c = _drawnControls[i];
                if (!c.Enabled || !c.Visible)
                    continue;

                c.AbsLocation = c.Location;
                var clickable = _FindClickableControlAtPoint(c, rect, true);
                if (clickable != null)
                    return clickable;
            }

            return null;
        }

        /// <summary>
        /// Builds a square centred on the touch. With a margin of 5, the point (100,50) gives
        /// (95,45,11,11); with no margin, it gives a 1x1 rectangle at (100,50).
        /// </summary>
        private Rectangle _GetClickRectangle(int x, int y)
        {
            int margin = DisableClickMargin ? 0 : Constants.ClickMargin; // add a margin so close touches still select something
            return new Rectangle(x - margin, y - margin, 2 * margin + 1, 2 * margin + 1);
        }

        /// <summary>
        /// Returns the deepest clickable match. Children are tried before their parent, so a child
        /// wins over a clickable container. When positionsAreStatic is true, each child's
        /// AbsLocation is rebuilt as its Location plus the parent's AbsLocation.
        /// </summary>
        internal static iControl _FindClickableControlAtPoint(iControl c, Rectangle rect, bool positionsAreStatic)
        {
            // For a control that disables the margin, the rectangle shrinks to its centre pixel:
            // (95,45,11,11) becomes (100,50,1,1). Descendants also receive this reduced rectangle.
            if (c.DisableClickMargin)
            {

                int px = rect.X + rect.Width / 2;
                int py = rect.Y + rect.Height / 2;
                rect = new Rectangle(px, py, 1, 1);
            }

            if (c.HasChildren)
            {
                if (c.ClickArea.IntersectsWith(rect))
                {
                    Rectangle clientArea = c.Frame;
                    // Moves the test rectangle into the container's client coordinates by
                    // subtracting the frame's top-left corner, so children are tested in their own
                    // space.
                    Rectangle childFindRect = rect;
                    childFindRect.X -= clientArea.Left;
                    childFindRect.Y -= clientArea.Top;

                    iContainerControl container = c as iContainerControl;
                    if (container != null)
                    {
                        var childControls = container.DrawnControls;
                        for (int j = childControls.Count - 1; j >= 0; j--)
                        {
                            var kid = childControls[j];
                            if (positionsAreStatic)
                            {
                                kid.AbsLocation = kid.Location;
                                kid.AbsLocation.X += c.AbsLocation.X;
                                kid.AbsLocation.Y += c.AbsLocation.Y;
                            }

                            var result = _FindClickableControlAtPoint(kid, childFindRect, positionsAreStatic);
                            if (result != null)
                                return result;
                        }
                    }
                }
            }

            // A control is returned if it is clickable, visible, overlaps the rectangle, and is
            // either enabled or allows clicks while disabled.
            if(c.IsClickable)
            {
                if (c.Enabled || c.AllowClickWhenDisabled)
                    if (c.Visible)
                        if (c.ClickArea.IntersectsWith(rect))
                            return c;
            }

            return null;
        }

        #region drawing and updating

        /// <summary>
        /// Ensures at most one deferred draw is queued at a time.
        /// </summary>
        bool _isDrawQueued;
        /// <summary>
        /// Panel that finished the most recent full Draw. Full-size panels share one buffer, so
        /// only this panel can safely patch it with QuickDraw.
        /// </summary>
        public static FormPanel LastFullDrawPanel;

        /// <summary>
        /// Clears the queued flag before drawing. If it is still too early, _Draw queues another
        /// attempt.
        /// </summary>
        void _DeferredDraw(string reason)
        {
            _isDrawQueued = false;
            Draw(reason);
        }

        public int DrawCount
        {
            get;
            private set;
        }

        public void QuickDraw(params iControl[] dirtyControls)
        {
            QuickDraw((IEnumerable<iControl>)dirtyControls);
        }

        /// <summary>
        /// Does a full Draw instead when quick drawing is off, the one-shot flag is set, or another
        /// panel drew last; it also clears any pending popup restore, since a full draw repaints
        /// everything. Otherwise it repaints only the given controls (nulls are skipped) and is not
        /// held back by the 40 ms throttle.
        /// </summary>
        public void QuickDraw(IEnumerable<iControl> dirtyControls)
        {

            if (!IsQuickDrawEnabled || FormPanel.DisableNextQuickDraw || this != LastFullDrawPanel)
            {
                _refreshClearRequired = false;
                FormPanel.DisableNextQuickDraw = false;

                Draw("QuickDrawCalled_ButNotEnabled");
                return;
            }

            try
            {
                _PrepareForDraw();

                using (Graphics g = Graphics.FromImage(_bitmap))
                {
                    // The popup is handled before the dirty controls, so the previous popup's area
                    // is restored before controls are redrawn.
                    _HandleKeyPopup(g);

                    foreach(var c in dirtyControls)
                        c?.QuickDraw(g, _bitmap, 0, 0);
                }

                // Blitting is marshalled to the UI thread, while the drawing above runs on the
                // calling thread.
                UI.InvokeFromUI("FormPanel.BlitQuick", BlitToScreen);
                DrawCount++;

            }
            catch (Exception e)
            {
                Log.Error("FormPanel.QuickDraw() - failed with exception: {0}, {1}", this, e);
            }
        }

        /// <summary>
        /// Draws the popup only while the current key's display time has not expired. The "Shft"
        /// key returns early and leaves any earlier popup area unrestored for this pass.
        /// </summary>
        private void _HandleKeyPopup(Graphics g)
        {
            Key key = Time.ApplicationTime < Keyboard.CurrentKeyDownExpiration ? Keyboard.CurrentKeyDown : null;
            if (key != null && key.Text == "Shft")
                return;

            // Paints the saved pixels back over the last popup before anything new is drawn.
            if (_refreshClearRequired)
            {
                _refreshClearRequired = false;
                Rectangle clearRect = new Rectangle(_refreshBitmapLocation.X, _refreshBitmapLocation.Y, s_RefreshBitmap.Size.Width, s_RefreshBitmap.Size.Height);
                g.DrawImage(s_RefreshBitmap, clearRect, true);
            }

            // Keys 150 wide or more get no popup.
            if (key != null && key.Width < 150)
            {
                var popupKeyRect = key.Frame;

                // shift the location to where the keyboard actually is
                Keyboard kb = key.Context as Keyboard;
                // Converts to panel coordinates, widens by 12 on each side and places the popup
                // just above the key. Example: a key frame (10,20,40,50) in a keyboard at (0,300)
                // gives (-2,267,64,52).
                popupKeyRect.X += kb.Location.X - 12;
                popupKeyRect.Y += kb.Location.Y - 3 - popupKeyRect.Height;
                popupKeyRect.Width += 24;
                popupKeyRect.Height += 2;

                // Reuses a cached save bitmap of the same size, or creates one and caches it.
                if (s_RefreshBitmap == null || s_RefreshBitmap.Size != popupKeyRect.Size)
                {
                    string sizeKey = popupKeyRect.Size.Width.ToString() + "x" + popupKeyRect.Size.Height.ToString();
                    if (!s_RefreshBitmaps.TryGetValue(sizeKey, out s_RefreshBitmap))
                    {
                        s_RefreshBitmap = Bitmaps.Create("PanelRefreshArea", popupKeyRect.Width, popupKeyRect.Height);
                        s_RefreshBitmaps.Add(sizeKey, s_RefreshBitmap);
                    }
                }

                // Copies the pixels now under the popup rectangle and records where they came
                // from, so the next pass can restore them.
                using (Graphics g2 = Graphics.FromImage(s_RefreshBitmap))
                {
                    _refreshClearRequired = true;
                    _refreshBitmapLocation = popupKeyRect.Location;
                    g2.DrawImage(_bitmap, new Rectangle(0, 0, popupKeyRect.Width, popupKeyRect.Height), popupKeyRect, GraphicsUnit.Pixel);
                }

                // Insets the shape inside the saved area, so its thick outline stays within the
                // pixels that will be restored.
                popupKeyRect.X += 2;
                popupKeyRect.Y += 2;
                popupKeyRect.Height -= 6;
                popupKeyRect.Width -= 4;

                // Draws a pentagon: the top half is a rectangle and the bottom edges meet in a
                // point under the centre of the key.
                Point[] points = new Point[]
                {
                        new Point(popupKeyRect.X, popupKeyRect.Y),
                        new Point(popupKeyRect.X + popupKeyRect.Width, popupKeyRect.Y),
                        new Point(popupKeyRect.X + popupKeyRect.Width, popupKeyRect.Y + popupKeyRect.Height / 2),
                        new Point(popupKeyRect.X + popupKeyRect.Width / 2, popupKeyRect.Y + popupKeyRect.Height),
                        new Point(popupKeyRect.X, popupKeyRect.Y + popupKeyRect.Height / 2),
                        new Point(popupKeyRect.X, popupKeyRect.Y),
                };


                // Text, fill and outline colours switch with night mode.
                iColor c = CurrentState.IsNightMode ? iColors.Blue_Pale : iColors.Red_Darkest;
                var b = CurrentState.IsNightMode ? iBrushes.Black : iBrushes.Yellow_Pale;
                var p = CurrentState.IsNightMode ? iPens.LightGrayBlue_Width4 : iPens.Black_Width4;

                g.FillPolygon(b, points);
                g.DrawPolygon(p, points);

                string s = key.Text;
                var f = key.ScaledFont;

                // Single characters are drawn one font size larger.
                if (s.Length == 1)
                    f = iFonts.GetNextSizeUp(f);

                Size sz = f.MeasureText(s);

                var maxTextWidth = popupKeyRect.Width - 15;
                // If the text is wider than the popup minus 15, the width is clamped; "Back" is
                // shortened to "<", and other labels fall back to the key's base font.
                if (sz.Width > maxTextWidth)
                {
                    sz.Width = maxTextWidth;
                    if (s == "Back")
                        s = "<";
                    else
                        f = key.BaseFont;
                }

                var dx = popupKeyRect.X + (popupKeyRect.Width - sz.Width) / 2;
                var dy = popupKeyRect.Y;

                iFont.Drawing.DrawText(s, f, _bitmap, c,
                    dx, dy, maxTextWidth, sz.Height);
            }
        }

        /// <summary>
        /// Allocates the buffer when there is none, or when AutoAdaptSize is set and the panel size
        /// differs from the form's. Resizing through Width and Height disposes the old non-shared
        /// buffer via OnSizeChanged before the new one is assigned.
        /// </summary>
        private void _PrepareForDraw()
        {
            EnsureSurfaceInitialized();


            bool adaptSize = this.AutoAdaptSize && (this.Width != _ownerForm.Width || this.Height != _ownerForm.Height);
            // IF we need to kill the existing buffer to replace it with a new one, then do it here.
            if (this._bitmap == null || adaptSize)
            {
                if (this.AutoAdaptSize)
                {
                    this.Width = _ownerForm.Width;
                    this.Height = _ownerForm.Height;
                }

                // Full-size forms draw into the shared static bitmap; other forms get a new bitmap
                // of the panel's size.
                if (_ownerForm.IsFullSize)
                    this._bitmap = s_WinCeBitmap;
                else
                    this._bitmap = new Bitmap(this.Width, this.Height, Bitmaps.PixelFormat);
            }
        }

        /// <summary>
        /// Redraws the panel. The reason is logged; callers that only draw for a debug display
        /// pass it as debugConditionalDraw.
        /// </summary>
        public bool Draw(string reason = null, string debugConditionalDraw = null)
        {
            // debugConditionalDraw is used as the logged reason only when no reason was given.
            reason ??= debugConditionalDraw;
            try
            {
                return _Draw(reason);
            }
            catch (Exception e)
            {
                Log.ErrorLimited("FormPanel.Draw() - failed: {0}, {1}, {2}", this, reason, e);
                return false;
            }
        }

        private string _lastDrawReason;
        private int _renderCount;

        /// <summary>
        /// A draw requested before this time is deferred. It is set to 40 ms after each completed
        /// full draw.
        /// </summary>
        private Time _ealiestTimeForNextDraw;

        /// <summary>
        /// If a render is requested while a draw is running, another full draw follows right after
        /// the blit. The flag is cleared at the start of each draw.
        /// </summary>
        public bool ReRenderRequested { get; set; }

        /// <summary>
        /// Returns false when the form was closed or drawing failed, and true when the draw was
        /// done, deferred or had nothing to draw.
        /// </summary>
        private bool _Draw(string reason)
        {
            if (ReRenderRequested)
                ReRenderRequested = false;

            if (_ownerForm._wasClosed)
                return false;

            // Too soon after the last draw, a single draw is queued for the next tick and true is
            // returned. While it is queued, the reasons of later calls are dropped.
            if (Time.ApplicationTime < _ealiestTimeForNextDraw)
            {
                if (!_isDrawQueued)
                {
                    _isDrawQueued = true;
                    Platform.Instance.ExecuteOnNextTick("FormPanel.Draw()-TooSoon", () => _DeferredDraw(reason));
                }
                return true;
            }
            else if (_isDrawQueued)
                _isDrawQueued = false;

            _lastDrawReason = reason;
            _renderCount++;

            try
            {
                // A panel with no controls returns before painting or blitting, but the render is
                // still counted.
                if (_drawnControls.Count == 0)
                    return true;

                // The brush is rebuilt only when BackColor has changed.
                if (_bgBrush == null || _bgBrush.CurrentColor != BackColor)
                    _bgBrush = iBrush.Create(BackColor);

                _PrepareForDraw();

                DebugTimer.StartEvent("_FormPanelDraw");

                using (Graphics g = Graphics.FromImage(_bitmap))
                {
                    DebugTimer.StartEvent("_FormPanelDraw2");
                    
                    
                    g.FillRectangle(_bgBrush, new Rectangle(0,0,this.Width, this.Height));

                    if (BorderPen != null)
                    {
                        // Insets the border by half the pen width so the whole stroke stays inside
                        // the panel. With the default width 2, the rectangle is
                        // (1,1,Width-2,Height-2).
                        int penWidth = (int)Math.Round(BorderPen.Width);
                        int halfPenWidth = penWidth / 2;
                        g.DrawRectangle(BorderPen, new Rectangle(halfPenWidth, halfPenWidth, Width - penWidth, Height - penWidth));
                    }

                    int terrainSpaceMaximum = Height;

                    iControl.DrawCount = 0;
                    for (int i = 0; i < _drawnControls.Count; i++)
                    {
                        var c = _drawnControls[i];

                        var frame = c.Frame;
                        // Controls are drawn in list order, skipping those lying entirely above or
                        // below the panel; horizontal extent is not checked.
                        if (frame.Y < terrainSpaceMaximum && frame.Y + frame.Height > 0)
                            c.Draw(g, _bitmap, 0, 0);
                    }

                    DebugTimer.EndEvent("_FormPanelDraw2");
                }

                UI.InvokeFromUI("FormPanel.Blit", BlitToScreen);
                DrawCount++;

                LastFullDrawPanel = this;

                // The follow-up draw runs at once, because the earliest-next-draw time has not yet
                // been advanced.
                if (ReRenderRequested)
                {
                    Draw("ReRenderRequested");
                    return true;
                }


                // The 40 ms throttle is measured from the refreshed application time after the
                // blit has been queued.
                Time.UpdateApplicationTime();
                _ealiestTimeForNextDraw = Time.ApplicationTime + Time.FromMilliseconds(40);


                DebugTimer.EndEvent("_FormPanelDraw");
            }
            catch (Exception e)
            {
                Log.WarnLimited("Exception on FormPanel.Draw(): {0}, {1}", this, e);
                return false;
            }

            return true;
        }
        #endregion

        #region IControlParent Members

        /// <summary>
        /// Control-context refresh requests are handled as quick draws, which fall back to full
        /// draws when not allowed.
        /// </summary>
        void IControlContext.QuickRefresh(params iControl[] dirtyControls)
        {
            QuickDraw(dirtyControls);
        }

        void IControlContext.QuickRefresh(IEnumerable<iControl> dirtyControls)
        {
            QuickDraw(dirtyControls);
        }

        void IControlContext.RefreshPresentation()
        {
            Draw("RefreshPresentation() called");
        }

        public bool IsTextFittingDisabled
        {
            get
            {
                return _ownerForm.IsTextFittingDisabled;
            }
        }

        public bool IsFontScalingDisabled
        {
            get
            {
                return _ownerForm.IsFontScalingDisabled;
            }
        }

        /// <summary>
        /// Control events are raised on this panel first through the virtual hook, then passed to
        /// the parent context. That parent is the owner form when the form implements
        /// IControlContext.
        /// </summary>
        void IControlContext.OnControlMouseDown(iControl control, int mouseX, int mouseY)
        {
            OnControlMouseDown(control, mouseX, mouseY);
            if (ParentContext != null)
                ParentContext.OnControlMouseDown(control, mouseX, mouseY);
        }

        /// <summary>
        /// Subclasses can override this hook to intercept presses; the event is raised only when it
        /// has subscribers.
        /// </summary>
        protected virtual void OnControlMouseDown(iControl control, int mouseX, int mouseY)
        {
            if (ControlMouseDown != null)
                ControlMouseDown(control, mouseX, mouseY);
        }

        public event Action<iControl, int, int> ControlMouseDown;

        /// <summary>
        /// Runs in the same order as mouse down: local hook and event first, then the parent
        /// context.
        /// </summary>
        void IControlContext.OnControlMouseUp(iControl control, int mouseX, int mouseY)
        {

            OnControlMouseUp(control, mouseX, mouseY);
            if (ParentContext != null)
                ParentContext.OnControlMouseUp(control, mouseX, mouseY);
        }

        protected virtual void OnControlMouseUp(iControl control, int mouseX, int mouseY)
        {
            if (ControlMouseUp != null)
                ControlMouseUp(control, mouseX, mouseY);
        }

        public event Action<iControl, int, int> ControlMouseUp;

        /// <summary>
        /// Follows the same route for moves: local hook first, then the parent context if one is
        /// set.
        /// </summary>
        void IControlContext.OnControlMouseMoved(iControl control, int mouseX, int mouseY)
        {
            OnControlMouseMoved(control, mouseX, mouseY);
            if (ParentContext != null)
            {
                ParentContext.OnControlMouseMoved(control, mouseX, mouseY);
            }
        }

        protected virtual void OnControlMouseMoved(iControl control, int mouseX, int mouseY)
        {
            if (ControlMouseMoved != null)
                ControlMouseMoved(control, mouseX, mouseY);
        }

        public event Action<iControl, int, int> ControlMouseMoved;

        /// <summary>
        /// Clicks go through the local hook, which raises ControlMouseClick, and then on to the
        /// parent context.
        /// </summary>
        void IControlContext.OnControlClick(iControl control, int mouseX, int mouseY)
        {
            OnControlClick(control, mouseX, mouseY);
            if (ParentContext != null)
                ParentContext.OnControlClick(control, mouseX, mouseY);
        }

        protected virtual void OnControlClick(iControl control, int mouseX, int mouseY)
        {
            if (ControlMouseClick != null)
                ControlMouseClick(control, mouseX, mouseY);
        }

        public event Action<iControl, int, int> ControlMouseClick;


        #endregion
    }
}
