/*
 * Implements Android form windows, pinch gestures and drawable views in a logical coordinate space
 * that the factors in DialogS scale to screen pixels. Dialog and DialogGL host a Skia canvas or a
 * GL surface and size and place their window on the UI thread. They turn raw touches into logical
 * points for the owner form's panels, coalescing consecutive moves into one queued event and
 * sending later events to the listeners hit on touch-down. GestureRecognizer turns two-finger
 * movement into pinch begin, update and end calls, and also feeds the measure tool, EFIS and
 * sketch input. UIView mirrors logical edges into its Android view in pixels.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using CoreGraphics;

using GravityFlags = Android.Views.GravityFlags;
using FormatException = System.FormatException;
using IndexOutOfRangeException = System.IndexOutOfRangeException;
using SkiaSharp;

namespace lorriRo.Forms
{
    /// <summary>
    /// Groups the nested window, gesture and view types; the class itself has no fields or methods
    /// of its own.
    /// </summary>
    public class _iForm
    {
        /// <summary>
        /// Scale factors between logical layout units and screen pixels. The static constructors of
        /// Dialog and DialogGL write them from the same inputs, and UIView reads them when it
        /// converts edges in either direction.
        /// </summary>
        public static class DialogS
        {
            /// <summary>
            /// Pixels per logical unit across the screen; for example, a 1080-pixel-wide screen and
            /// a logical width of 540 give 2.0.
            /// </summary>
            public static double ScreenScaleX;
            public static double ScreenScaleY;
            /// <summary>
            /// Reciprocal of the X scale (0.5 in the 2.0 example). UIView's constructor uses it to
            /// turn an existing view's pixel edges back into logical units.
            /// </summary>
            public static double ScreenScaleX_Inv;
            public static double ScreenScaleY_Inv;
            /// <summary>
            /// Top-left offset of the usable area. The static constructors build it from left and
            /// top margins that they set to zero.
            /// </summary>
            public static Android.Graphics.Point PositionOffset;
        }

        public enum TouchType 
        { 
            Other,
            Touch, 
            Release, 
            Moved, 
            Ignore,
            Cancelled
        }

        /// <summary>
        /// Progress dialog bound to MainActivity.Instance as its context, so the activity instance
        /// must exist before one is constructed.
        /// </summary>
        public class ProgressDialog : global::Android.App.ProgressDialog
        {
            public ProgressDialog() : base(MainActivity.Instance)
            {
            }
        }

        /// <summary>
        /// Canvas-backed form window. It holds logical bounds, applies them to the Android window
        /// scaled to pixels, and converts its own touch events into mouse-style calls on the owner
        /// form's panels.
        /// </summary>
        public class Dialog : global::Android.App.Dialog, IDialog
        {
            /// <summary>
            /// Owning form; touch dispatch reads its DrawnPanel, MainScrollPanel and that panel's
            /// Scrollbar each time an event is processed.
            /// </summary>
            iForm _owner;
            /// <summary>
            /// Skia canvas view found in the form layout during Initialize; it can be null when the
            /// layout lacks that ID, which is why Refresh uses a null-conditional call.
            /// </summary>
            public global::SkiaSharp.Views.Android.SKCanvasView _imgView;

            /// <summary>
            /// Window height and width are kept in logical units; the pixel size is derived from
            /// them in _ApplyNewSize.
            /// </summary>
            private int _height;
            private int _width;

            /// <summary>
            /// Window position in logical units; _ApplyNewLocation multiplies these by the shared
            /// scales to get pixel offsets.
            /// </summary>
            public int _x;
            public int _y;

            /// <summary>
            /// Computes the shared scales once per process from the usable screen size. For
            /// example, a 1080x2160 screen with a 540x1080 logical size gives ScreenScaleX =
            /// ScreenScaleY = 2.0 and inverses of 0.5.
            /// </summary>
            static Dialog()
            {
                int left = 0;
                int top = 0;

                // With both margins at zero the usable area is the whole actual screen.
                int width = Constants.ActualScreenWidth - 2 * left;
                int height = Constants.ActualScreenHeight - 2 * top;

                DialogS.ScreenScaleX = (double)width / Constants.Width;
                DialogS.ScreenScaleX_Inv = 1.0 / ScreenScaleX;

                DialogS.ScreenScaleY = (double)height / Constants.Height;
                DialogS.ScreenScaleY_Inv = 1.0 / ScreenScaleY;

                DialogS.PositionOffset = new Android.Graphics.Point(left, top);

                Log.Info("AndroidDialog.Static() {0}, {1}, {2}, {3}", ScreenScaleX, ScreenScaleY, ScreenScaleX_Inv, ScreenScaleY_Inv);
            }

            /// <summary>
            /// Shorthand accessors that read the shared DialogS values, so they see whatever the
            /// last static constructor wrote; both constructors compute identical numbers.
            /// </summary>
            static double ScreenScaleX => DialogS.ScreenScaleX;
            static double ScreenScaleY => DialogS.ScreenScaleY;
            static double ScreenScaleX_Inv => DialogS.ScreenScaleX_Inv;
            static double ScreenScaleY_Inv => DialogS.ScreenScaleY_Inv;
            static Android.Graphics.Point PositionOffset => DialogS.PositionOffset;

            /// <summary>
            /// Guards _lastEvent and _isLastMoveQueued, which OnTouchEvent writes and the
            /// tick-queued _OnTouchEvent reads and clears.
            /// </summary>
            private object _eventLock = new object();
            /// <summary>
            /// Listeners hit by the last touch-down. They keep receiving moves and the release even
            /// after the finger leaves their area, and the list is cleared on the next down and
            /// after each up.
            /// </summary>
            private List<IMouseEventListener> _mouseDownListeners = new List<IMouseEventListener>();

            /// <summary>
            /// Runs Initialize immediately, so the window, content view and canvas lookup are set
            /// up before the constructor returns.
            /// </summary>
            internal Dialog(global::Android.Content.Context context, iForm owner) : base(context)
            {
                _owner = owner;

                Initialize();
            }

            [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "BI0002:Event handlers which execute add/remove actions must be marked as execute")]
            private void Initialize()
            {
                // Zero dim amount keeps whatever is behind the dialog fully visible.
                var layout = this.Window.Attributes;
                layout.DimAmount = 0.0f;
                this.Window.Attributes = layout;

                RequestWindowFeature(1);

                // Sets the logical position through the property, which queues a pixel update on
                // the UI thread with the offsets (0, 0).
                Location = new Point(0, 0);
                var sss = this.Window.Attributes;
                // With Left|Top gravity the window's X and Y attributes are offsets from the
                // screen's top-left corner, which is what _ApplyNewLocation writes.
                sss.Gravity = GravityFlags.Left | GravityFlags.Top;
                sss.VerticalMargin = 0.0f;
                sss.HorizontalMargin = 0.0f;
                this.Window.Attributes = sss;

                try
                {
                    // SetDecorFitsSystemWindows exists only from Android 11; the call is also
                    // wrapped so a failure is logged and setup continues.
                    if (Constants.IsAndroid11Plus)
                    {
                        this.Window.SetDecorFitsSystemWindows(false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Dialog.Init() - failed to SetDecorFitsSystemWindows: {0}", ex.Message);
                }

                SetContentView(MainActivity.Instance.ResourceLayout_Form);

                // Touches outside the dialog do not cancel it.
                SetCanceledOnTouchOutside(false);

                // NotTouchModal lets touches outside the dialog window go to windows behind it
                // instead of being consumed here.
                var flags = WindowManagerFlags.NotTouchModal;
                Window.SetFlags(flags, flags);
                Window.ClearFlags(WindowManagerFlags.DimBehind);

                _imgView = FindViewById<SkiaSharp.Views.Android.SKCanvasView>(MainActivity.Instance.ResourceFullImageViewID);
            }

            /// <summary>
            /// True only for the dialog held by AppForm.Instance; that dialog is sized with the
            /// Constants scales instead of the DialogS ones.
            /// </summary>
            private bool IsMainForm => this == AppForm.Instance._dialog;

            /// <summary>
            /// Hide and Show are routed through UI.InvokeFromUI so callers on other threads can use
            /// them.
            /// </summary>
            public override void Hide()
            {
                UI.InvokeFromUI("iForm.Dialog.Hide", base.Hide);
            }

            public override void Show()
            {
                UI.InvokeFromUI("iForm.Dialog.Show", base.Show);
            }

            /// <summary>
            /// Left empty so the base dialog's back handling does not run; the Back key is handled
            /// in OnKeyDown instead.
            /// </summary>
            public override void OnBackPressed()
            {
            }

            /// <summary>
            /// Once Platform.Instance exists, Back and Menu go to MainActivity and its result
            /// decides whether the key was handled; other keys, or any key before the platform
            /// exists, fall back to the base dialog.
            /// </summary>
            public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
            {
                if (Platform.Instance != null)
                {
                    if (keyCode == Keycode.Back)
                    {
                        return MainActivity.OnBackButtonPressed();
                    }
                    else if (keyCode == Keycode.Menu)
                    {
                        return MainActivity.OnMenuButtonPressed();
                    }
                }

                return base.OnKeyDown(keyCode, e);
            }

            /// <summary>
            /// Reads back the stored logical values. Setting it stores all four values at once and
            /// then applies both size and location inside one UI invocation.
            /// </summary>
            public Rectangle Frame
            {
                get
                {
                    return new Rectangle(Location, Size);
                }
                set
                {
                    // The fields are updated right away, so the getters return the new frame even
                    // before the window itself changes.
                    _x = value.X;
                    _y = value.Y;
                    _width = value.Width;
                    _height = value.Height;

                    UI.InvokeFromUI("Dialog.Frame.Set", () =>
                    {
                        _ApplyNewSize();
                        _ApplyNewLocation();
                    });

                }
            }

            /// <summary>
            /// Setting the same height is a no-op; any change re-applies the window size.
            /// </summary>
            public int Height
            {
                get
                {
                    return _height;
                }
                set
                {
                    if (value == _height) return;

                    _height = value;
                    _ApplyNewSize();
                }
            }

            public int Width
            {
                get
                {
                    return _width;
                }
                set
                {
                    if (value == _width) return;

                    _width = value;
                    _ApplyNewSize();
                }
            }

            /// <summary>
            /// Unlike Width and Height, this setter re-applies the size even when the value is
            /// unchanged.
            /// </summary>
            public Size Size
            {
                get
                {
                    return new Size(_width, _height);
                }
                set
                {
                    _width = value.Width;
                    _height = value.Height;
                    _ApplyNewSize();
                }

            }

            /// <summary>
            /// Converts the logical size to pixels and truncates it. For example, a width of 401 at
            /// scale 2.5 gives 1002.5, which becomes 1002 pixels. The scales are read inside the UI
            /// action, so the main-form check uses the state at the time the action runs.
            /// </summary>
            private void _ApplyNewSize()
            {
                UI.InvokeFromUI("Dialog.ApplyNewSize", () =>
                {
                    bool isMainForm = IsMainForm; 
                    double xScale = isMainForm ? Constants.ScreenScaleX : ScreenScaleX;
                    double yScale = isMainForm ? Constants.ScreenScaleY : ScreenScaleY;

                    int w = (int)(_width * xScale);
                    int h = (int)(_height * yScale);
                    Window.SetLayout(w, h);
                });
            }

            /// <summary>
            /// Always re-applies the position, even when unchanged; X and Y skip equal values.
            /// </summary>
            public Point Location
            {
                get
                {
                    return new Point(_x, _y);
                }
                set
                {
                    _x = value.X;
                    _y = value.Y;
                    _ApplyNewLocation();
                }
            }

            public int X
            {
                get
                {
                    return _x;
                }
                set
                {
                    if (value == _x) return;
                    _x = value;
                    _ApplyNewLocation();
                }
            }

            public int Y
            {
                get
                {
                    return _y;
                }
                set
                {
                    if (value == _y) return;
                    _y = value;
                    _ApplyNewLocation();
                }
            }

            /// <summary>
            /// Position always uses the shared DialogS scales, including for the main form. For
            /// example, _x = 100 at scale 2.0 puts the window 200 pixels from the left edge.
            /// </summary>
            private void _ApplyNewLocation()
            {
                UI.InvokeFromUI("Dialog.ApplyNewLocation", () =>
                {
                    int ax = (int)(_x * ScreenScaleX), ay = (int)(_y * ScreenScaleY);

                    WindowManagerLayoutParams layout = Window.Attributes;
                    layout.X = ax;
                    layout.Y = ay;
                    Window.Attributes = layout;
                });
            }

            protected override void OnStop()
            {
                base.OnStop();
            }

            protected override void OnStart()
            {
                base.OnStart();
            }

            /// <summary>
            /// Dismisses directly. If that throws, the error is logged and dismissal is retried
            /// through UI.InvokeFromUI. A second failure is only logged as a warning, so Close
            /// never lets an exception escape.
            /// </summary>
            public new void Close()
            {
                try
                {
                    base.Dismiss();
                }
                catch (System.Exception ex)
                {
                    Log.Error("Form.Close() - failed to dismiss: {0}, {1}", this, ex);

                    try
                    {
                        UI.InvokeFromUI("DismissForm", base.Dismiss);
                        Log.Info("Dismiss On UI Thread - succeeded: {0}", this);
                    }
                    catch (System.Exception ex2)
                    {
                        Log.Warn("Dismiss, 2nd Attempt failed: {0}, {1}", this, ex2);
                    }
                }
            }

            /// <summary>
            /// Invalidating the canvas view schedules a repaint; nothing happens when the view was
            /// not found.
            /// </summary>
            public void Refresh()
            {
                _imgView?.Invalidate();
            }

            /// <summary>
            /// Captures the platform event, then decides under the lock whether to queue a new
            /// dispatch or fold this move into one already queued. It returns true, so the dialog
            /// consumes every touch it receives.
            /// </summary>
            public override bool OnTouchEvent(MotionEvent evt)
            {
                string reason;
                var te = new TouchEvent(evt);
                if (te.Action == TouchEvent.ActionType.Move)
                    reason = "Touch-Moved";
                else reason = "Touch-" + te.Action.ToString();

                Lock.Execute(_eventLock, "iForm.Dialog.OnTouchEvent", () =>
                {
                    // When a move is already waiting and another move arrives, the newest event
                    // replaces it but keeps the queued event's ID. The pending dispatch then
                    // recognises it and delivers only the latest position, so a burst of moves
                    // between ticks becomes one.
                    if (_isLastMoveQueued && _lastEvent.Action == TouchEvent.ActionType.Move && evt.Action == MotionEventActions.Move)
                    {
                        te.ID = _lastEvent.ID;
                        _lastEvent = te;
                    }
                    else
                    {
                        // Any other event, or the first move of a run, becomes the new latest
                        // event and gets its own dispatch on the next tick; the flag records
                        // whether that dispatch may still be replaced.
                        _lastEvent = te;
                        _isLastMoveQueued = te.Action == TouchEvent.ActionType.Move;

                        Platform.Instance.ExecuteOnNextTick(reason, () => _OnTouchEvent(te));
                    }

                    Thread.Sleep(0);
                }, 300);

                // Returning true marks the touch as handled for Android.
                return true;
            }

            bool _isLastMoveQueued;
            TouchEvent _lastEvent;

            /// <summary>
            /// Runs on the next tick. If this is the pending move (same ID as the latest event), it
            /// swaps in the latest coalesced move and clears the flag under the lock, then hands
            /// the event to the panels.
            /// </summary>
            public void _OnTouchEvent(TouchEvent te)
            {
                if (_isLastMoveQueued && te.ID == _lastEvent.ID)
                {
                    Lock.Execute(_eventLock, "iForm.Dialog._OnTouchEvent", () =>
                    {
                        te = _lastEvent;
                        _isLastMoveQueued = false;
                    }, 300);
                }

                // Listener order is the drawn panel first, then the scroll panel, then its
                // scrollbar; DrawnPanel is passed even when null and is skipped during dispatch.
                if (_owner.MainScrollPanel != null)
                {
                    _ProcessTouchEvent(te, _owner.DrawnPanel, _owner.MainScrollPanel, _owner.MainScrollPanel.Scrollbar);
                }
                else
                {
                    _ProcessTouchEvent(te, _owner.DrawnPanel);
                }
            }

            /// <summary>
            /// Converts the raw pixel position to logical units, handles popups on touch-down, and
            /// then gives the event to each listener it hits. Hits are not exclusive, so
            /// overlapping listeners can all receive the same event.
            /// </summary>
            private void _ProcessTouchEvent(TouchEvent e, params IMouseEventListener[] listeners)
            {
                // Removes the configured skew and then divides by the scale. For example, raw X
                // 500 with skew 20 at scale 2.0 gives 240.
                float x = (float)((e.RawPos.X - Constants.TouchXSkew) / ScreenScaleX);
                float y = (float)((e.RawPos.Y - Constants.TouchYSkew) / ScreenScaleY);
                iMouseEventArgs.LastMousePositionF = new PointF(x, y);

                // Hit tests use the rounded point, while listeners later receive the unrounded
                // float position.
                int sx = (int)Math.Round(x), sy = (int)Math.Round(y);
                bool isDown = e.Action == TouchEvent.ActionType.Down;
                if (isDown)
                {
                    // A new touch-down discards any capture from the previous gesture.
                    _mouseDownListeners.Clear();

                    // A touch-down outside an open popup menu is reported to it; only when no
                    // popup menu exists does a touch outside the map-mode form close that form.
                    if (PopupMenuForm.Instance is PopupMenuForm pmf)
                    {
                        if (!pmf.Frame.Contains(sx, sy))
                        {
                            PopupMenuForm.HandleMouseDownOutsideBounds();
                        }
                    }
                    else if (ConfigureMapModeForm.Instance is ConfigureMapModeForm cmmf)
                    {
                        if (!cmmf.Frame.Contains(sx, sy))
                        {
                            cmmf.Close();
                        }
                    }
                }

                foreach (var listener in listeners)
                {
                    if (listener == null) continue;

                    var area = listener.ScreenArea;
                    bool isHit;
                    if (isDown)
                    {

                        // On touch-down a listener is hit only when the point lies inside its
                        // area, and hit listeners are recorded as captured.
                        isHit = area.Contains(sx, sy);
                        if (isHit)
                        {
                            _mouseDownListeners.Add(listener);
                        }
                    }
                    else
                    {
                        // After touch-down a captured listener is hit wherever the finger is, and
                        // uncaptured listeners are hit only inside their area.
                        isHit = _mouseDownListeners.Contains(listener) || area.Contains(sx, sy);
                    }

                    if (isHit)
                    {
                        _ProcessMouseListener(listener, e, x, y, area);
                    }
                }

                // Capture ends after the release has been dispatched, so captured listeners still
                // get their up call.
                if (e.Action == TouchEvent.ActionType.Up)
                {
                    _mouseDownListeners.Clear();
                }
            }

            /// <summary>
            /// Translates the point into the listener's local coordinates. For example, a touch at
            /// (240, 130) in an area whose top-left is (200, 100) arrives as (40, 30). Actions
            /// other than down, up and move reach no listener call.
            /// </summary>
            private void _ProcessMouseListener(IMouseEventListener listener, TouchEvent e, float x, float y, Rectangle rect)
            {
                float lx = x - rect.Left;
                float ly = y - rect.Top;
                // The final argument is true when no more than one pointer is down.
                var ea = new iMouseEventArgs(lx, ly, rect.Left, rect.Top, e.PointerCount <= 1);
                if (e.Action == TouchEvent.ActionType.Down)
                {
                    listener.OnMouseDown(ea);
                }
                else if (e.Action == TouchEvent.ActionType.Up)
                {
                    listener.OnMouseUp(ea);
                }
                else if (e.Action == TouchEvent.ActionType.Move)
                {
                    listener.OnMouseMoved(ea);
                }
            }

            public override void SetCanceledOnTouchOutside(bool cancel)
            {
                base.SetCanceledOnTouchOutside(cancel);
            }
        }

        /// <summary>
        /// GL-surface form window that mirrors Dialog in window setup, sizing, key handling and
        /// touch coalescing. Its differences are the GL layout and view, RequestRender for refresh,
        /// and touch positions that are rounded to whole logical units before dispatch.
        /// </summary>
        public class DialogGL : global::Android.App.Dialog, IDialog
        {
            iForm _owner;
            public global::SkiaSharp.Views.Android.SKGLSurfaceView _imgView;

            private int _height;
            private int _width;

            public int _x;
            public int _y;

            /// <summary>
            /// Writes the same shared DialogS scales as Dialog's static constructor, from the same
            /// screen and logical sizes.
            /// </summary>
            static DialogGL()
            {
                int left = 0;
                int top = 0;

                int width = Constants.ActualScreenWidth - 2 * left;
                int height = Constants.ActualScreenHeight - 2 * top;

                DialogS.ScreenScaleX = (double)width / Constants.Width;
                DialogS.ScreenScaleX_Inv = 1.0 / ScreenScaleX;

                DialogS.ScreenScaleY = (double)height / Constants.Height;
                DialogS.ScreenScaleY_Inv = 1.0 / ScreenScaleY;

                DialogS.PositionOffset = new Android.Graphics.Point(left, top);

                Log.Info("AndroidDialog.Static() {0}, {1}, {2}, {3}", ScreenScaleX, ScreenScaleY, ScreenScaleX_Inv, ScreenScaleY_Inv);
            }

            static double ScreenScaleX => DialogS.ScreenScaleX;
            static double ScreenScaleY => DialogS.ScreenScaleY;
            static double ScreenScaleX_Inv => DialogS.ScreenScaleX_Inv;
            static double ScreenScaleY_Inv => DialogS.ScreenScaleY_Inv;
            static Android.Graphics.Point PositionOffset => DialogS.PositionOffset;

            private object _eventLock = new object();
            private List<IMouseEventListener> _mouseDownListeners = new List<IMouseEventListener>();

            internal DialogGL(global::Android.Content.Context context, iForm owner) : base(context)
            {
                _owner = owner;

                Initialize();
            }

            private void Initialize()
            {
                var layout = this.Window.Attributes;
                layout.DimAmount = 0.0f;
                this.Window.Attributes = layout;

                RequestWindowFeature(1);

                Location = new Point(0, 0);
                var sss = this.Window.Attributes;
                sss.Gravity = GravityFlags.Left | GravityFlags.Top;
                sss.VerticalMargin = 0.0f;
                sss.HorizontalMargin = 0.0f;
                this.Window.Attributes = sss;

                try
                {
                    if (Constants.IsAndroid11Plus)
                    {
                        this.Window.SetDecorFitsSystemWindows(false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("DialogGL.Init() - failed to SetDecorFitsSystemWindows: {0}", ex.Message);
                }

                SetContentView(MainActivity.Instance.ResourceLayout_FormGL);

                SetCanceledOnTouchOutside(false);

                var flags = WindowManagerFlags.NotTouchModal;
                Window.SetFlags(flags, flags);
                Window.ClearFlags(WindowManagerFlags.DimBehind);

                _imgView = FindViewById<SkiaSharp.Views.Android.SKGLSurfaceView>(MainActivity.Instance.ResourceFullImageGLViewID);
            }

            private bool IsMainForm => this == AppForm.Instance._dialog;

            public override void Hide()
            {
                UI.InvokeFromUI("iForm.DialogGL.Hide", base.Hide);
            }

            public override void Show()
            {
                UI.InvokeFromUI("iForm.DialogGL.Show", base.Show);
            }

            public override void OnBackPressed()
            {
            }

            public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
            {
                if (Platform.Instance != null)
                {
                    if (keyCode == Keycode.Back)
                    {
                        return MainActivity.OnBackButtonPressed();
                    }
                    else if (keyCode == Keycode.Menu)
                    {
                        return MainActivity.OnMenuButtonPressed();
                    }
                }

                return base.OnKeyDown(keyCode, e);
            }

            public Rectangle Frame
            {
                get
                {
                    return new Rectangle(Location, Size);
                }
                set
                {
                    _x = value.X;
                    _y = value.Y;
                    _width = value.Width;
                    _height = value.Height;

                    UI.InvokeFromUI("DialogGL.Frame.Set", () =>
                    {
                        _ApplyNewSize();
                        _ApplyNewLocation();
                    });

                }
            }

            public int Height
            {
                get
                {
                    return _height;
                }
                set
                {
                    if (value == _height) return;

                    _height = value;
                    _ApplyNewSize();
                }
            }

            public int Width
            {
                get
                {
                    return _width;
                }
                set
                {
                    if (value == _width) return;

                    _width = value;
                    _ApplyNewSize();
                }
            }

            public Size Size
            {
                get
                {
                    return new Size(_width, _height);
                }
                set
                {
                    _width = value.Width;
                    _height = value.Height;
                    _ApplyNewSize();
                }

            }

            /// <summary>
            /// Same pixel conversion as Dialog: the main form uses the Constants scales and other
            /// dialogs use the shared ones, with the result truncated to whole pixels.
            /// </summary>
            private void _ApplyNewSize()
            {
                UI.InvokeFromUI("DialogGL.ApplyNewSize", () =>
                {
                    bool isMainForm = IsMainForm;
                    double xScale = isMainForm ? Constants.ScreenScaleX : ScreenScaleX;
                    double yScale = isMainForm ? Constants.ScreenScaleY : ScreenScaleY;

                    int w = (int)(_width * xScale);
                    int h = (int)(_height * yScale);
                    Window.SetLayout(w, h);
                });
            }

            public Point Location
            {
                get
                {
                    return new Point(_x, _y);
                }
                set
                {
                    _x = value.X;
                    _y = value.Y;
                    _ApplyNewLocation();
                }
            }

            public int X
            {
                get
                {
                    return _x;
                }
                set
                {
                    if (value == _x) return;
                    _x = value;
                    _ApplyNewLocation();
                }
            }

            public int Y
            {
                get
                {
                    return _y;
                }
                set
                {
                    if (value == _y) return;
                    _y = value;
                    _ApplyNewLocation();
                }
            }

            private void _ApplyNewLocation()
            {
                UI.InvokeFromUI("DialogGL.ApplyNewLocation", () =>
                {
                    int ax = (int)(_x * ScreenScaleX), ay = (int)(_y * ScreenScaleY);

                    WindowManagerLayoutParams layout = Window.Attributes;
                    layout.X = ax;
                    layout.Y = ay;
                    Window.Attributes = layout;
                });
            }

            protected override void OnStop()
            {
                base.OnStop();
            }

            protected override void OnStart()
            {
                base.OnStart();
            }

            public new void Close()
            {
                try
                {
                    base.Dismiss();
                }
                catch (System.Exception ex)
                {
                    Log.Error("Form.Close() - failed to dismiss: {0}, {1}", this, ex);

                    try
                    {
                        UI.InvokeFromUI("DismissForm", base.Dismiss);
                        Log.Info("Dismiss On UI Thread - succeeded: {0}", this);
                    }
                    catch (System.Exception ex2)
                    {
                        Log.Warn("Dismiss, 2nd Attempt failed: {0}, {1}", this, ex2);
                    }
                }
            }

            /// <summary>
            /// The GL view renders on demand, so a refresh requests a render instead of
            /// invalidating.
            /// </summary>
            public void Refresh()
            {
                _imgView?.RequestRender();
            }

            public override bool OnTouchEvent(MotionEvent evt)
            {
                string reason;
                var te = new TouchEvent(evt);
                if (te.Action == TouchEvent.ActionType.Move)
                    reason = "Touch-Moved";
                else reason = "Touch-" + te.Action.ToString();

                Lock.Execute(_eventLock, "iForm.DialogGL.OnTouchEvent", () =>
                {
                    if (_isLastMoveQueued && _lastEvent.Action == TouchEvent.ActionType.Move && evt.Action == MotionEventActions.Move)
                    {
                        te.ID = _lastEvent.ID;
                        _lastEvent = te;
                    }
                    else
                    {
                        _lastEvent = te;
                        _isLastMoveQueued = te.Action == TouchEvent.ActionType.Move;

                        Platform.Instance.ExecuteOnNextTick(reason, () => _OnTouchEvent(te));
                    }

                    Thread.Sleep(0);
                }, 300);

                return true;
            }

            bool _isLastMoveQueued;
            TouchEvent _lastEvent;

            public void _OnTouchEvent(TouchEvent te)
            {
                if (_isLastMoveQueued && te.ID == _lastEvent.ID)
                {
                    Lock.Execute(_eventLock, "iForm.DialogGL._OnTouchEvent", () =>
                    {
                        te = _lastEvent;
                        _isLastMoveQueued = false;
                    }, 300);
                }

                if (_owner.MainScrollPanel != null)
                {
                    _ProcessTouchEvent(te, _owner.DrawnPanel, _owner.MainScrollPanel, _owner.MainScrollPanel.Scrollbar);
                }
                else
                {
                    _ProcessTouchEvent(te, _owner.DrawnPanel);
                }
            }

            private void _ProcessTouchEvent(TouchEvent e, params IMouseEventListener[] listeners)
            {
                // Rounds to whole logical units at once; for example, raw (501, 301) with zero
                // skew at scale 2.0 gives (251, 151) after rounding 250.5 and 150.5.
                int x = (int)Math.Round((e.RawPos.X - Constants.TouchXSkew) / ScreenScaleX), y = (int)Math.Round((e.RawPos.Y - Constants.TouchYSkew) / ScreenScaleY);
                // Stores the integer position, where Dialog stores the float LastMousePositionF.
                iMouseEventArgs.LastMousePosition = new Point(x, y);

                bool isDown = e.Action == TouchEvent.ActionType.Down;
                if (isDown)
                {
                    _mouseDownListeners.Clear();

                    if (PopupMenuForm.Instance is PopupMenuForm pmf)
                    {
                        if (!pmf.Frame.Contains(x, y))
                        {
                            PopupMenuForm.HandleMouseDownOutsideBounds();
                        }
                    }
                    else if (ConfigureMapModeForm.Instance is ConfigureMapModeForm cmmf)
                    {
                        if (!cmmf.Frame.Contains(x, y))
                        {
                            cmmf.Close();
                        }
                    }
                }

                foreach (var listener in listeners)
                {
                    if (listener == null) continue;

                    var area = listener.ScreenArea;
                    bool isHit;
                    if (isDown)
                    {

                        isHit = area.Contains(x, y);
                        if (isHit)
                        {
                            _mouseDownListeners.Add(listener);
                        }
                    }
                    else
                    {
                        isHit = _mouseDownListeners.Contains(listener) || area.Contains(x, y);
                    }

                    if (isHit)
                    {
                        _ProcessMouseListener(listener, e, x, y, area);
                    }
                }

                if (e.Action == TouchEvent.ActionType.Up)
                {
                    _mouseDownListeners.Clear();
                }
            }

            /// <summary>
            /// Local coordinates here are integers, so listeners of a GL dialog never see
            /// fractional positions.
            /// </summary>
            private void _ProcessMouseListener(IMouseEventListener listener, TouchEvent e, int x, int y, Rectangle rect)
            {
                int lx = x - rect.Left;
                int ly = y - rect.Top;
                var ea = new iMouseEventArgs(lx, ly, rect.Left, rect.Top, e.PointerCount <= 1);
                if (e.Action == TouchEvent.ActionType.Down)
                {
                    listener.OnMouseDown(ea);
                }
                else if (e.Action == TouchEvent.ActionType.Up)
                {
                    listener.OnMouseUp(ea);
                }
                else if (e.Action == TouchEvent.ActionType.Move)
                {
                    listener.OnMouseMoved(ea);
                }
            }

            public override void SetCanceledOnTouchOutside(bool cancel)
            {
                base.SetCanceledOnTouchOutside(cancel);
            }
        }

        /// <summary>
        /// Turns touch sequences into pinch begin, update and end calls for pinch listeners, and
        /// routes two-finger input to the EFIS view, sketch mode and the measure tool. The platform
        /// scale detector's callbacks are empty overrides; pinch detection comes from
        /// NewPinchProcessor, which measures the two pointers itself.
        /// </summary>
        public class GestureRecognizer : global::Android.Views.ScaleGestureDetector.SimpleOnScaleGestureListener
        {
            public string Name { get; private set; }
            private Android.Views.ScaleGestureDetector _pinchDetector;
            private NewPinchProcessor _newPinchProc;
            protected bool strokeUp = false;

            /// <summary>
            /// Listener that received the touch-down. While it is set, only that listener takes
            /// pinch updates and ends, and when a pinch ends with no listener handling it, it gets
            /// a mouse-up with LastMouseEvent.
            /// </summary>
            internal IMouseEventListener TouchDownListener;
            public iMouseEventArgs LastMouseEvent;
            public Point TouchDownPosition;
            public Point LastTouchPosition;
            private int _lastTouchFailTime;
            public static Point LastGlobalTouchPosition;

            internal void AddListeners(params IMouseEventListener[] listeners)
            {
                foreach (var listener in listeners)
                {
                    AddListener(listener);
                }
            }

            /// <summary>
            /// Null and duplicate listeners are ignored, so each listener appears once in the list.
            /// </summary>
            internal void AddListener(IMouseEventListener listener)
            {
                if (listener != null && !_listeners.Contains(listener))
                {
                    _listeners.Add(listener);
                }
            }

            /// <summary>
            /// Order matters: OnEvent walks the list from the last added to the first and stops at
            /// the first listener that handles the event.
            /// </summary>
            private List<IMouseEventListener> _listeners = new List<IMouseEventListener>();
            protected PointF midpoint = PointF.Empty;

            /// <summary>
            /// Overall pinch scale since the pinch began, clamped to the range 0.05 to 20 in
            /// _OnScale.
            /// </summary>
            public double ScaleFactor = 1.0;
            /// <summary>
            /// Scale still owed to ScaleFactor after per-update limiting; _OnScale pays it out in
            /// steps of at most 1.2.
            /// </summary>
            private double _nextScaleFactor = 1.0;
            /// <summary>
            /// Raw scale gathered from updates, including those that arrive before the pinch is
            /// marked in progress.
            /// </summary>
            private double _accumulatedScaleFactor = 1.0;

            /// <summary>
            /// The first listener is added without the null check that AddListener applies, and the
            /// recognizer takes its name from it.
            /// </summary>
            internal GestureRecognizer(IMouseEventListener listener, Android.Content.Context context)
            {
                _pinchDetector = new Android.Views.ScaleGestureDetector(context, this);
                _newPinchProc = new NewPinchProcessor(this);
                _listeners.Add(listener);
                Name = listener.Name;
            }

            public override string ToString()
            {
                return "GestureRecognizer[ " + Name + ", Cnt= " + _listeners.Count + "]";
            }

            /// <summary>
            /// Static, so the 40 ms multi-touch throttle is shared by every recognizer.
            /// </summary>
            public static Time _timeTilNextMultitouchUpdate;
            /// <summary>
            /// Set after each event is handled, so during handling it tells whether the previous
            /// event was multi-touch.
            /// </summary>
            private bool _wasMultiTouch;

            /// <summary>
            /// Handles the event first and records its pointer count afterwards; _OnScaleBegin
            /// relies on this order to see the previous event's state.
            /// </summary>
            public void HandleTouchEvent(TouchEvent evt, MotionEvent me)
            {
                bool isMultiTouch = evt.PointerCount > 1;
                _HandleTouchEvent(evt, me, isMultiTouch);
                _wasMultiTouch = isMultiTouch;
            }

            /// <summary>
            /// Last EFIS position, used when a return to single touch releases the EFIS mouse.
            /// </summary>
            private Point _lastEfisMouseLoc;

            /// <summary>
            /// Does nothing before GestureEnableTime. Multi-touch updates the EFIS, sketch or
            /// measure tool state, and a drop back to one finger or a release turns measuring off.
            /// The pinch processor runs at the end on every event, throttled or not, unless the
            /// measure tool is active.
            /// </summary>
            private void _HandleTouchEvent(TouchEvent evt, MotionEvent me, bool isMultiTouch)
            {
                if (Time.ApplicationTime < GestureEnableTime)
                {
                    return;
                }

                var aviationMap = AviationMap.Instance;

                if (isMultiTouch)
                {
                    // Two-finger moves are handled at most every 40 ms; other multi-touch actions
                    // always pass and restart the 40 ms window.
                    if (evt.Action != TouchEvent.ActionType.Move || Time.ApplicationTime > _timeTilNextMultitouchUpdate)
                    {
                        _timeTilNextMultitouchUpdate = Time.ApplicationTime + Time.FromMilliseconds(40);

                        bool isPointer2Down = evt.IsPointer2Down;
                        if (isPointer2Down)
                        {
                            // A second finger landing while a measure point other than index 0 is
                            // dragged switches the measure tool off.
                            if (MeasureTool.DraggedPointIndex > 0)
                            {
                                MeasureTool.IsActive = false;
                            }
                        }

                        if (isPointer2Down || evt.Action == TouchEvent.ActionType.Move)
                        {
                            // EFIS and sketch mode take two-finger input ahead of the measure
                            // tool.
                            if (aviationMap.IsMouseDownOnEFIS || aviationMap.IsSketchMode)
                            {
                                try
                                {
                                    MotionEvent.PointerCoords coords = new MotionEvent.PointerCoords();
                                    var c1 = _GetScreenPoint(evt.Coord1);
                                    var c2 = _GetScreenPoint(evt.Coord2);

                                    // The EFIS mouse sits at the midpoint of the two fingers; for
                                    // example, (100, 200) and (300, 400) give (200, 300).
                                    Point mouseLoc = MathUtil.ConvertToPoint(new PointF(0.5f * (c1.X + c2.X), 0.5f * (c1.Y + c2.Y)));
                                    iMouseEventArgs.LastMousePositionF = mouseLoc;

                                    if (aviationMap.IsMouseDownOnEFIS)
                                    {
                                        var efisMode = Vision3D.EfisMode.Instance;
                                        _lastEfisMouseLoc = mouseLoc;
                                        // The second finger landing, or a left-button state
                                        // already held by the EFIS, counts as a press; otherwise
                                        // the midpoint is a move.
                                        if (isPointer2Down || EFIS.Instance.IsLeftMouse)
                                        {
                                            efisMode.OnMouseDown(mouseLoc, false);
                                        }
                                        else
                                        {
                                            efisMode.OnMouseMove(mouseLoc);
                                        }
                                    }
                                    else
                                    {
                                        // All pinching and twisting commands should be canceled when a second finger is 
                                        // put down during SketchMode or while drawing a line for sketches
                                        SketchModeManager.CancelCurrentCommand();

                                        // Only the first finger's position is forwarded to the map
                                        // as a move.
                                        var mbState = new iMouseEventArgs(c1.X, c1.Y);
                                        aviationMap.OnMouseMove(mbState);
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Log.ErrorLimited("HandleTouchEvent() - EFIS multi-touch processing failed with exception: {0}, {1}",
                                        evt, ex);
                                }
                            }
                            else if (isPointer2Down || MeasureTool.IsAcceptingUpdates)
                            {
                                // A second finger landing, or a measure tool that accepts updates,
                                // places the two measure points at the two finger positions.
                                try
                                {
                                    MotionEvent.PointerCoords coords = new MotionEvent.PointerCoords();
                                    var c1 = _GetScreenPoint(evt.Coord1);
                                    iMouseEventArgs.LastMousePositionF = c1;
                                    var c2 = _GetScreenPoint(evt.Coord2);

                                    Point mouseLocation = MathUtil.ConvertToPoint(c1), secondMouseLocation = MathUtil.ConvertToPoint(c2);
                                    // Index 0 marks neither point as dragged, so the two-point
                                    // update replaces both points.
                                    MeasureTool.DraggedPointIndex = 0;
                                    MeasureTool.UpdatePoints(isPointer2Down, mouseLocation, secondMouseLocation);

                                    // If a pinch was in progress when measuring took over, it is
                                    // ended here with a default detector, whose zero scale makes
                                    // it invalid, so the last pinch centre is kept.
                                    if (_isPinchInProgress && MeasureTool.IsActive)
                                    {
                                        _OnScaleEnd(default(iScaleGestureDetector));
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Log.ErrorLimited("HandleTouchEvent() - multi-touch processing failed with exception: {0}, {1}",
                                        evt, ex);
                                }
                            }
                        }
                        else if (evt.IsPointer2Up)
                        {
                            // Lifting the second finger ends measuring.
                            MeasureTool.IsActive = false;
                        }
                    }
                }
                else if (_wasMultiTouch || evt.Action == TouchEvent.ActionType.Up)
                {
                    // Returning to one finger, or any release, ends measuring; if the EFIS still
                    // holds a press it is released at the last remembered EFIS position.
                    MeasureTool.IsActive = false;

                    if (Vision3D.EfisMode.IsActive && EFIS.Instance.IsMouseDown)
                    {
                        Vision3D.EfisMode.Instance.OnMouseUp(_lastEfisMouseLoc, false);
                    }
                }
                else
                {
                    // An ordinary single-finger event only records its position for a later EFIS
                    // release.
                    MotionEvent.PointerCoords coords = new MotionEvent.PointerCoords();
                    _lastEfisMouseLoc = MathUtil.ConvertToPoint(_GetScreenPoint(evt.Coord1));
                }

                // While the measure tool is active, pinch tracking is paused, and any pinch
                // already begun is not ended here.
                if (!MeasureTool.IsActive)
                {
                    _newPinchProc.Update(evt, me, isMultiTouch);
                }
            }

            private void _UpdateMeasureTool(MotionEvent evt)
            {
            }

            /// <summary>
            /// Maps raw touch coordinates to screen coordinates through
            /// Constants.TranslateRawScreenXY.
            /// </summary>
            private static PointF _GetScreenPoint(PointF coords)
            {
                Constants.TranslateRawScreenXY(coords.X, coords.Y, out var screenCoordsX, out var screenCoordsY);
                return new PointF(screenCoordsX, screenCoordsY);
            }

            private AviationMap.MeasureTool MeasureTool => AviationMap.MeasureTool.Instance;

            /// <summary>
            /// The platform detector's callbacks only report success; the private _OnScale,
            /// _OnScaleBegin and _OnScaleEnd carry the real handling.
            /// </summary>
            public override bool OnScale(Android.Views.ScaleGestureDetector detector)
            {
                return true;
            }

            /// <summary>
            /// Folds the detector's scale into ScaleFactor, changing it by at most a factor of 1.2
            /// per call and carrying the rest forward. It then clamps the total and sends
            /// PinchUpdated to the listeners directly.
            /// </summary>
            private bool _OnScale(iScaleGestureDetector detector)
            {
                _accumulatedScaleFactor *= detector.ScaleFactor;

                // Before the queued PinchBegan has run, updates are only accumulated, and they are
                // applied on the first call after it.
                if (!_isPinchInProgress) return true;

                // Each update pushes the measure tool's earliest draw time 200 ms into the future.
                MeasureTool.EarliestDrawTime = Time.ApplicationTime + Time.FromMilliseconds(200);

                CurrentState.App.IsPinchInProgress = true;

                _nextScaleFactor *= _accumulatedScaleFactor;
                _accumulatedScaleFactor = 1.0;

                double delta = _nextScaleFactor;
                // For example, an accumulated 1.5 gives a step of 1.2 and leaves 1.25 owed. The
                // next call with no new movement steps 1.2 again and leaves about 1.042, and the
                // call after that applies 1.042 and resets the debt to 1.
                if (_nextScaleFactor > 1.2)
                {
                    _nextScaleFactor *= (1.0 / 1.2);
                    delta = 1.2;
                }
                else if (_nextScaleFactor < (1.0 / 1.2))
                {
                    _nextScaleFactor *= 1.2;
                    delta = (1.0 / 1.2);
                }
                else
                {
                    _nextScaleFactor = 1.0;
                }

                ScaleFactor *= delta;

                // A pinch beyond 5% either way (below 0.95 or above 1.05) ends measuring.
                if (ScaleFactor < 0.95 || ScaleFactor > 1.05)
                {
                    MeasureTool.IsActive = false;
                }

                if (ScaleFactor > 20.0) ScaleFactor = 20.0;
                if (ScaleFactor < 0.05) ScaleFactor = 0.05;

                // Unlike begin and end, updates are sent straight to OnEvent rather than queued
                // through ProcessEvent.
                OnEvent(TouchType.PinchUpdated, detector, ScaleFactor);

                return true;
            }

            public override bool OnScaleBegin(Android.Views.ScaleGestureDetector detector)
            {
                return true;
            }

            /// <summary>
            /// Refuses to begin unless the previous event was already multi-touch. Otherwise it
            /// resets the scales, marks the app as pinching and queues PinchBegan;
            /// _isPinchInProgress becomes true only when that queued action runs.
            /// </summary>
            private bool _OnScaleBegin(iScaleGestureDetector detector)
            {
                if (!_wasMultiTouch)
                {
                    return false;
                }

                _isPinchInProgress = false;
                CurrentState.App.IsPinchInProgress = true;

                ScaleFactor = 1.0;
                _nextScaleFactor = 1.0;

                ProcessEvent(TouchType.PinchBegan, detector, ScaleFactor);

                return true;
            }

            public override void OnScaleEnd(Android.Views.ScaleGestureDetector detector)
            {
            }

            /// <summary>
            /// Clears both pinch flags at once, queues PinchEnded, and returns the map to the
            /// mouse-up state with quick drawing off.
            /// </summary>
            private void _OnScaleEnd(iScaleGestureDetector detector)
            {
                _isPinchInProgress = false;
                CurrentState.App.IsPinchInProgress = false;
                ProcessEvent(TouchType.PinchEnded, detector, ScaleFactor);
                var map = CurrentState.AviationMap;
                map.SetMouseStateUp();
                map.QuickDrawMode = false;
            }

            private bool _isPinchInProgress;

            /// <summary>
            /// Defers the event through MainActivity.ImmediateActions and drops it when
            /// Platform.Instance is null. _isPinchInProgress is updated after the listeners have
            /// seen the event.
            /// </summary>
            private void ProcessEvent(TouchType touchType, iScaleGestureDetector detector, double scaleFactor)
            {
                if (Platform.Instance != null)
                {
                    MainActivity.ImmediateActions.Enqueue(() =>
                    {
                        OnEvent(touchType, detector, scaleFactor);

                        if (touchType == TouchType.PinchBegan)
                        {
                            _isPinchInProgress = true;
                        }
                        else if (touchType == TouchType.PinchEnded)
                        {
                            _isPinchInProgress = false;
                        }
                    });
                }
            }

            private const bool UseNewPinch = true;

            /// <summary>
            /// Application time before which both touch handling and pinch events are ignored.
            /// </summary>
            static public Time GestureEnableTime = Time.Zero;

            /// <summary>
            /// Gives a listener's pinch listener the event, then reports handled unless another
            /// listener holds the touch-down and this is not a PinchBegan. An exception is logged
            /// and counts as not handled.
            /// </summary>
            private bool _OnEvent(IMouseEventListener listener, TouchType touchType, iScaleGestureDetector detector, double scaleFactor)
            {
                bool result;

                try
                {
                    if (listener.PinchListener != null)
                    {
                        _ProcessPinchGesture(listener.PinchListener, detector, touchType, scaleFactor);
                    }

                    if (TouchDownListener != null && listener != TouchDownListener && touchType != TouchType.PinchBegan)
                    {
                        return false;
                    }

                    var area = listener.ScreenArea;
                    var name = listener.Name;
                    RectangleF af = area;
                    var rect = new Rectangle((int)af.Left, (int)af.Top, (int)af.Width, (int)af.Height);
                    result = true;
                }
                catch (System.Exception ex)
                {
                    Log.ErrorLimited("GestureRecognizer._OnEvent() - failed with exception: {0}, {1}", listener, ex);
                    result = false;
                }

                return result;
            }


            /// <summary>
            /// Returns true as soon as one listener handles the event, walking the list from last
            /// to first. When a PinchEnded is handled by none and a touch-down listener exists,
            /// that listener gets a mouse-up and its hold ends.
            /// </summary>
            private bool OnEvent(TouchType touchType, iScaleGestureDetector detector, double scaleFactor)
            {
                if (Time.ApplicationTime < GestureEnableTime)
                {
                    return false;
                }

                try
                {
                    for (int i = _listeners.Count - 1; i >= 0; i--)
                    {
                        var listener = _listeners[i];
                        var isHandled = _OnEvent(listener, touchType, detector, scaleFactor);
                        if (isHandled)
                        {
                            return true;
                        }
                    }

                    if (touchType == TouchType.PinchEnded && TouchDownListener != null)
                    {
                        TouchDownListener.OnMouseUp(LastMouseEvent);
                        TouchDownListener = null;
                    }
                }
                catch (System.Exception ex)
                {
                    Log.Error("GestureRecognizer.OnEvent() - failed with exception: {0}, {1}, {2}", touchType, scaleFactor, ex);
                }

                return false;
            }

            /// <summary>
            /// Only the listener that owns the current pinch, or any listener on PinchBegan, is
            /// processed; others reset ScaleFactor to 1 and report false.
            /// </summary>
            private bool _ProcessPinchGesture(
                IPinchEventListener pinchListener, iScaleGestureDetector detector, TouchType touchType, double scaleFactor)
            {
                if (pinchListener == this.PinchListener || touchType == TouchType.PinchBegan)
                {
                    // In instruments mode, or while the EFIS is pressed, the pinch is accepted
                    // without any listener call.
                    if (CurrentState.AviationMap.IsInstrumentsMode || AviationMap.Instance.IsMouseDownOnEFIS)
                    {
                        return true;
                    }

                    try
                    {
                        // An invalid detector (zero scale) keeps the previous pinch centre.
                        if (detector.IsValid)
                        {
                            Constants.TranslateRawScreenXY(detector.FocusX, detector.FocusY, out float x, out float y);
                            _lastPinchCenter = new PointF(x, y);
                        }
                        // Raises the scale to a power so zoom reacts more strongly than finger
                        // spread; for example, 1.1 becomes 1.21 with the power 2, or about 1.233
                        // with 2.2 on small screens.
                        double extra = Constants.IsSmallScreen ? 2.2 : 2;
                        scaleFactor = Math.Pow(scaleFactor, extra);
                        var pinchEventArgs = new PinchEventArgs(_lastPinchCenter, scaleFactor);

                        // A pinch cancels any pending map press.
                        CurrentState.AviationMap.CancelMouseDown("PinchUpdate");

                        switch (touchType)
                        {
                            // A listener becomes the pinch owner only when OnPinchStarted returns
                            // true; later updates and the end go to that owner alone.
                            case TouchType.PinchBegan:
                                if (pinchListener.OnPinchStarted(pinchEventArgs))
                                {
                                    PinchListener = pinchListener;
                                }
                                break;

                            case TouchType.PinchUpdated:
                                if (this.PinchListener == pinchListener)
                                {
                                    pinchListener.OnPinchUpdated(pinchEventArgs);
                                }
                                else
                                {
                                    PinchListener = null;
                                }
                                break;

                            // The owner gets the end call and ScaleFactor resets; ownership is
                            // cleared whether or not this listener owned the pinch.
                            default:  // PinchEnded
                                if (this.PinchListener == pinchListener)
                                {
                                    pinchListener.OnPinchEnded(pinchEventArgs);
                                    ScaleFactor = 1.0;
                                }

                                PinchListener = null;
                                break;
                        }

                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        // A listener exception drops ownership but still reports the event as
                        // handled.
                        PinchListener = null;
                        Log.ErrorLimited("GestureRecognizer._OnEvent() - pinch processing exception: {0}", ex);

                        return true;
                    }
                }
                else
                {
                    ScaleFactor = 1.0;
                    return false;
                }
            }

            /// <summary>
            /// Listener that owns the current pinch, or null when none does.
            /// </summary>
            public IPinchEventListener PinchListener;
            private PointF _lastPinchCenter;

            /// <summary>
            /// Derives pinch begin, update and end from the two pointer positions of each event and
            /// calls the recognizer's private scale handlers.
            /// </summary>
            public class NewPinchProcessor
            {
                readonly GestureRecognizer _recognizer;

                public NewPinchProcessor(GestureRecognizer recognizer)
                {
                    _recognizer = recognizer;
                }

                bool _hasPinchBegun;

                /// <summary>
                /// Clears the flag before ending so a pinch is ended once, however many end
                /// conditions arrive.
                /// </summary>
                private void _EndPinch(iScaleGestureDetector detector)
                {
                    if (_hasPinchBegun)
                    {
                        _hasPinchBegun = false;
                        _recognizer._OnScaleEnd(detector);
                    }
                }

                float _lastFocusX, _lastFocusY;
                /// <summary>
                /// Pointer distance from the previous event; it starts at 1, so the first ratio is
                /// the raw distance.
                /// </summary>
                double _lastDist = 1;

                /// <summary>
                /// Computes the focus point and pointer distance, then begins, updates or ends the
                /// pinch by the number and state of the pointers. It records this event's values
                /// for the next ratio in every case.
                /// </summary>
                public void Update(TouchEvent evt, MotionEvent me, bool isMultiTouch)
                {
                    PointF coord0 = evt.Coord1, coord1 = evt.Coord2;

                    float focusX = 0.5f * (coord0.X + coord1.X), focusY = 0.5f * (coord0.Y + coord1.Y);
                    var xdiff = coord1.X - coord0.X;
                    var ydiff = coord1.Y - coord0.Y;
                    double dist = Math.Sqrt(xdiff * xdiff + ydiff * ydiff);
                    // The scale is this distance over the previous one; for example, 220 after 200
                    // gives 1.1.
                    double scaleFactor = dist / _lastDist;

                    iScaleGestureDetector detector = new iScaleGestureDetector(scaleFactor, focusX, focusY);
                    // A drop to one pointer or the second pointer lifting ends a begun pinch. A
                    // plain two-finger move begins it on the first move and scales it afterwards,
                    // while a second pointer landing only records distances.
                    if (!isMultiTouch)
                    {
                        if (_hasPinchBegun)
                        {
                            _EndPinch(detector);
                        }
                    }
                    else if (evt.IsPointer2Up)
                    {
                        _EndPinch(detector);
                    }
                    else if (!evt.IsPointer2Down && evt.Action == TouchEvent.ActionType.Move)
                    {
                        if (_hasPinchBegun)
                        {
                            _recognizer._OnScale(detector);
                        }
                        else
                        {
                            _hasPinchBegun = true;
                            _recognizer._OnScaleBegin(detector);
                        }
                    }

                    _lastFocusX = focusX;
                    _lastFocusY = focusY;
                    _lastDist = dist;
                }
            }

            /// <summary>
            /// Value copy of a scale reading; a zero scale marks it as absent, which is the state
            /// of default(iScaleGestureDetector).
            /// </summary>
            public struct iScaleGestureDetector
            {
                public readonly double ScaleFactor;
                public readonly float FocusX, FocusY;
                public bool IsNull => ScaleFactor == 0;
                public bool IsValid => !(ScaleFactor == 0);

                public iScaleGestureDetector(double scaleFactor, float focusX, float focusY)
                {
                    ScaleFactor = scaleFactor;
                    FocusX = focusX;
                    FocusY = focusY;
                }

                public iScaleGestureDetector(Android.Views.ScaleGestureDetector d) : this(d.ScaleFactor, d.FocusX, d.FocusY)
                {
                }

                /// <summary>
                /// Lets a platform ScaleGestureDetector be passed wherever this struct is expected.
                /// </summary>
                public static implicit operator iScaleGestureDetector(Android.Views.ScaleGestureDetector d)
                {
                    return new iScaleGestureDetector(d);
                }
            }

            /// <summary>
            /// Pinch phases; inside GestureRecognizer this enum hides the outer TouchType.
            /// </summary>
            public enum TouchType
            {
                PinchBegan,
                PinchUpdated,
                PinchEnded
            }
        }

        /// <summary>
        /// Canvas-backed view that draws the most recently blitted bitmap stretched to fill the
        /// view.
        /// </summary>
        public class UIImageView : UIView
        {
            private SkiaSharp.Views.Android.SKCanvasView _view;

            internal SkiaSharp.Views.Android.SKCanvasView View => _view;

            public UIImageView(string name) : this(name, new global::SkiaSharp.Views.Android.SKCanvasView(MainActivity.Instance))
            {
            }

            public UIImageView(string name, SkiaSharp.Views.Android.SKCanvasView imgView) : base(name, imgView)
            {
                _view = imgView;
                // Places the view at elevation 0.
                View?.SetZ(0f);

                View.PaintSurface += _ImgView_PaintSurface;
            }

            /// <summary>
            /// _blitFails counts empty-canvas attempts until a blit succeeds; _renderCount counts
            /// accepted bitmaps and gates painting.
            /// </summary>
            int _blitFails;
            int _renderCount, _lastRenderCount;

            /// <summary>
            /// Draws only after at least one successful BlitImage and when a bitmap and surface
            /// exist. The whole source bitmap is scaled into the view's full size, and drawing
            /// errors are logged with a rate limit instead of thrown.
            /// </summary>
            void _ImgView_PaintSurface(object sender, global::SkiaSharp.Views.Android.SKPaintSurfaceEventArgs e)
            {
                if (_renderCount <= _lastRenderCount) return;

                SKBitmap bmp = _blitBitmap?._sbitmap;
                if (bmp == null) return;

                SKSurface surface = e.Surface;
                if (surface == null) return;

                try
                {
                    SKRect dest = new SKRect(0, 0, _view.Width, _view.Height);
                    surface.Canvas.DrawBitmap(
                        bmp, 
                        new SKRect(0, 0, bmp.Width, bmp.Height), 
                        dest, 
                        _blitPaint);
                }
                catch (System.Exception ex)
                {
                    Log.ErrorLimited("_sImgView_PaintSurface() - exception: {0}", ex.Message);
                }
            }

            /// <summary>
            /// One paint shared by all instances, with antialiasing and low filter quality used
            /// when the bitmap is stretched.
            /// </summary>
            private static SKPaint _blitPaint = new SKPaint()
            {
                IsAntialias = true,
                FilterQuality = SKFilterQuality.Low
            };

            Bitmap _blitBitmap;
            Time _timeToStopRetryingBlitImage;

            /// <summary>
            /// Accepts a bitmap and requests a repaint, returning false while the view has no
            /// canvas size yet.
            /// </summary>
            public bool BlitImage(Bitmap b)
            {
                if (b == null) return false;

                // An empty canvas means the view has not been laid out.
                if (_view.CanvasSize.IsEmpty)
                {
                    _blitFails++;

                    // When a layout is already pending, calls are refused for up to 2000 ms from
                    // the first failure; after that the empty canvas is ignored and the bitmap is
                    // accepted anyway.
                    if (_view.IsLayoutRequested)
                    {
                        // A zero Milliseconds value is treated as no retry window having started
                        // yet.
                        if (_timeToStopRetryingBlitImage.Milliseconds == 0)
                        {
                            _timeToStopRetryingBlitImage = Time.ApplicationTime + Time.FromMilliseconds(2000);
                        }

                        if (Time.ApplicationTime < _timeToStopRetryingBlitImage)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // With no layout pending, a layout is requested and this call fails so the
                        // caller can retry.
                        _view.RequestLayout();
                        return false;
                    }
                }

                // Success clears the retry window, so the next empty-canvas failure starts a fresh
                // 2000 ms window.
                _timeToStopRetryingBlitImage = Time.Zero;

                if (_blitBitmap != b)
                {
                    _blitBitmap = b;
                }

                _blitFails = 0;
                // Raising the count lets the next paint draw the stored bitmap.
                _renderCount++;

                View.Invalidate();

                return true;
            }

            public override void Dispose()
            {
                base.Dispose();
                View?.Dispose();
            }

            /// <summary>
            /// Alpha is forced to 255, so any transparency in the given colour is dropped.
            /// </summary>
            public void SetBackgroundColor(Color c)
            {
                var androidC = Android.Graphics.Color.Argb(255, c.R, c.G, c.B);
                View.SetBackgroundColor(androidC);
            }
        }

        /// <summary>
        /// Wraps an Android view with edges kept in logical units. Each edge setter stores the
        /// logical value and writes the scaled pixel value to the Android view on the UI thread.
        /// </summary>
        public class UIView
        {
            public string Name { get; private set; }

            internal Android.Views.View _View;

            public CoreGraphics.UIImage Image;

            public nint Handle;

            public Color BackColor;

            public System.Drawing.RectangleF Bounds;

            /// <summary>
            /// For a view that already has a height, the pixel edges are converted back to logical
            /// units. For example, a left edge of 301 pixels at inverse scale 0.5 gives 150.5,
            /// which rounds to 150, and the Left setter then writes 300 pixels back.
            /// </summary>
            public UIView(string name, Android.Views.View imageView)
            {
                this.Name = name;
                this._View = imageView;

                if (imageView.Height > 0)
                {
                    UI.InvokeFromUI("UIView.Construct", () =>
                    {
                        Left = (int)Math.Round(_View.Left * DialogS.ScreenScaleX_Inv);
                        Right = (int)Math.Round(_View.Right * DialogS.ScreenScaleX_Inv);
                        Top = (int)Math.Round(_View.Top * DialogS.ScreenScaleY_Inv);
                        Bottom = (int)Math.Round(_View.Bottom * DialogS.ScreenScaleY_Inv);
                    });
                }
            }

            public virtual void Dispose()
            {
            }

            public void Invalidate()
            {
            }

            public bool MultipleTouchEnabled;
            public UIView Superview;


            /// <summary>
            /// Setting the frame assigns all four edges inside one UI invocation; unlike the
            /// single-edge setters, the cached edges are set inside that action rather than before
            /// it.
            /// </summary>
            public System.Drawing.Rectangle Frame
            {
                get
                {
                    return new Rectangle(
                        Left, Top,
                        Width, Height);
                }
                set
                {
                    UI.InvokeFromUI("UIView.Frame.Set", () =>
                    {
                        Left = value.Left;
                        Top = value.Top;
                        Right = value.Right;
                        Bottom = value.Bottom;
                    });
                }
            }

            /// <summary>
            /// Logical edges; Width and Height are derived from them rather than stored.
            /// </summary>
            int _top, _bottom, _left, _right;

            public int Top
            {
                get
                {
                    return _top;
                }
                set
                {
                    _top = value;

                    UI.InvokeFromUI("UIView.Top.Set", () =>
                    {
                        // Each edge is scaled and rounded separately, so a pixel width can differ
                        // by one from the scaled logical width.
                        int ay = (int)Math.Round(value * DialogS.ScreenScaleY);
                        _View.Top = ay;
                    });
                }
            }

            public int Bottom
            {
                get
                {
                    return _bottom;
                }
                set
                {
                    _bottom = value;

                    UI.InvokeFromUI("UIView.Bottom.Set", () =>
                    {
                        int ay = (int)Math.Round(value * DialogS.ScreenScaleY);
                        _View.Bottom = ay;
                    });
                }
            }

            public int Left
            {
                get
                {
                    return _left;
                }
                set
                {
                    _left = value;

                    UI.InvokeFromUI("UIView.Left.Set", () =>
                    {
                        _View.Left = (int)Math.Round(value * DialogS.ScreenScaleX);
                    });
                }
            }

            public int Right
            {
                get
                {
                    return _right;
                }
                set
                {
                    _right = value;

                    UI.InvokeFromUI("UIView.Right.Set", () =>
                    {
                        _View.Right = (int)Math.Round(value * DialogS.ScreenScaleX);
                    });
                }
            }


            /// <summary>
            /// Setting Width or Height keeps Left or Top and moves Right or Bottom; for example,
            /// Left 10 and Width 100 give Right 110.
            /// </summary>
            public int Width { get { return _right - _left; } set { Right = Left + value; } }
            public int Height { get { return _bottom - _top; } set { Bottom = Top + value; } }

            /// <summary>
            /// A GL surface needs RequestRender to redraw, while other views are invalidated.
            /// </summary>
            public void SetNeedsDisplay()
            {
                if (_View is Android.Opengl.GLSurfaceView glView) glView.RequestRender(); else _View?.Invalidate();
            }

            public void AddSubview(UIView subview)
            {
            }

            public void RemoveFromSuperview()
            {
            }
        }

        /// <summary>
        /// GL-surface view whose paint callback renders the next frame and then advances
        /// application time and processes queued input. It also shares or releases the GL context
        /// used by Bitmap.
        /// </summary>
        public class UIImageViewGL : UIView
        {
            internal global::Android.Widget.ImageView _ImgView;
            internal global::SkiaSharp.Views.Android.SKGLSurfaceView _sImgView;
            private int _blitFails;
            int _lastPaintTicks;
            Time _lastPaintTime;

            /// <summary>
            /// Exposes the Skia GL surface view.
            /// </summary>
            internal Android.Views.View View => _sImgView;

            public UIImageViewGL(string name) : this(name, new SkiaSharp.Views.Android.SKGLSurfaceView(MainActivity.Instance))
            {
            }

            public UIImageViewGL(string name, SkiaSharp.Views.Android.SKGLSurfaceView imgView) : base(name, imgView)
            {
                _Init(imgView);
            }

            List<string> _hiccups = new List<string>();

            /// <summary>
            /// Registers this view as the painter and sets up the GL context used by bitmaps,
            /// rendering on demand only.
            /// </summary>
            private void _Init(SkiaSharp.Views.Android.SKGLSurfaceView imgView)
            {
                _View = imgView;
                _sImgView = imgView;
                // Places the GL surface on top of the window it belongs to.
                _sImgView?.SetZOrderOnTop(true);

                // A view that already has a GR context shares it with Bitmap. Without one, any
                // previously shared context is disposed and cleared, so bitmaps stop using it.
                if (imgView.GRContext != null)
                {
                    if (imgView.GRContext != null)
                    {
                        Bitmap.GRContext = imgView.GRContext;
                        Log.Warn("UIViewGL.Init() - create GRContext: {0}", Bitmap.GRContext);
                    }
                }
                else if (Bitmap.GRContext != null)
                {
                    Log.Warn("UIViewGL.Init() - DISPOSING of GRContext: {0}", Bitmap.GRContext);
                    Bitmap.GRContext?.Dispose();
                    Bitmap.GRContext = null;
                }

                // Removing before adding keeps a single subscription if _Init runs again for the
                // same view.
                _sImgView.PaintSurface -= _sImgView_PaintSurface;
                _sImgView.PaintSurface += _sImgView_PaintSurface;

                // WhenDirty renders only after a RequestRender, such as the one SetNeedsDisplay
                // makes.
                _sImgView.RenderMode = Android.Opengl.Rendermode.WhenDirty;
            }

            private static SkiaSharp.SKPaint _blitPaint = new SkiaSharp.SKPaint()
            {
                IsAntialias = true,
                FilterQuality = SKFilterQuality.Low
            };

            /// <summary>
            /// Skips frames until the map and message control exist. After a frame is rendered, it
            /// marks rendering as started (the 3D view renders only from then on), advances
            /// application time and drains queued input, so input is processed once per drawn frame.
            /// </summary>
            void _sImgView_PaintSurface(object sender, global::SkiaSharp.Views.Android.SKPaintGLSurfaceEventArgs e)
            {
                // Frames are skipped until both the map and the message control exist.
                if (AviationMap.Instance._map == null || CurrentState.App.MessageControl == null)
                {
                    return;
                }

                SKGLRenderer.RenderNextFrameNow(e.Surface, null);
                CurrentState.HasRenderingStarted = true;

                Time.UpdateApplicationTime();
                Controls.AviationMapControl.ProcessInputEvents();
            }

            /// <summary>
            /// Detaches the paint handler before the view is disposed, so no further frames reach
            /// this instance.
            /// </summary>
            public override void Dispose()
            {
                base.Dispose();

                if (_sImgView != null)
                {
                    _sImgView.PaintSurface -= _sImgView_PaintSurface;
                    _sImgView.RenderMode = Android.Opengl.Rendermode.WhenDirty;
                }

                View?.Dispose();
            }

            /// <summary>
            /// Alpha is forced to 255, so transparency in the given colour is dropped.
            /// </summary>
            public void SetBackgroundColor(Color c)
            {
                var androidC = Android.Graphics.Color.Argb(255, c.R, c.G, c.B);
                View.SetBackgroundColor(androidC);
            }
        }
    }
}
