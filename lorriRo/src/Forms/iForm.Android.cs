/*
 * Forms on Android: each form wraps an Android dialog held in `_dialog`, whose position and size
 * back the Location, Frame, edge and size properties. Work that touches views is posted to the UI
 * thread through `UI.InvokeFromUI`. Show runs `_OnShowing`, shows the dialog on the UI thread,
 * then runs `_OnShown`; Close runs `_OnClosing`, closes the dialog, then runs `_OnClosed`.
 * ShowDialog makes a background caller wait by polling until the form has closed. A
 * semi-transparent full-screen GrayScreen form dims whatever lies behind a dialog that is not full
 * size. Static lists record shown forms, modal forms and gray screens, so the current active or
 * modal form can be found from anywhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using SkiaSharp.Views.Android;

using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Graphics.Drawables;

using lorriRo;
using lorriRo.Controls;
using lorriRo.Forms;
using lorriRo.Platforms;


namespace lorriRo.Forms
{
    internal partial class iForm : IForm, IDisposable, IControlContext, IControlParent
    {
        /// <summary>
        /// The Android dialog behind this form, created in Construct. The two properties below view
        /// it as the plain or the GL variant, and each yields null for the other kind.
        /// </summary>
        internal IDialog _dialog;
        internal _iForm.Dialog _dialogSK { get { return _dialog as _iForm.Dialog; } }
        internal _iForm.DialogGL _dialogGL { get { return _dialog as _iForm.DialogGL; } }

        public Color BackColor;
        protected bool _isInvalidateDeferred;
        protected bool _wasInvalidateInvoked;
        /// <summary>
        /// The gray screen shown most recently by any form. `_HideGrayscreen` clears it only if it
        /// still refers to this form's own overlay.
        /// </summary>
        private static GrayScreen s_LastGrayScreen;
        private GrayScreen _grayScreen;
        public bool NoDrag;
        protected iLabel _titleBar;
        protected iLabel _titleLabel;
        /// <summary>
        /// The frame last stored by SetFrame. `_OnShown` applies it again when its height is above
        /// zero.
        /// </summary>
        protected Rectangle _initialFrame;
        internal Keyboard _keyboardControl;
        protected iButton _titleBarCloseButton;
        protected bool _noTitleBarCloseButton;
        protected Size _formSize;

        public event EventHandler Closed;
        public Point Location
        {
            get
            {
                return _dialog.Location;
            }
            set
            {
                _dialog.Location = value;
            }
        }

        /// <summary>
        /// The form can modify this Result value to change what is returned
        /// back in the calling .ShowDialog() method.
        /// </summary>
        public iDialogResult iDialogResult;

        public void Focus()
        {
        }

        public string Name { get; private set; }

        public void SuspendLayout()
        {
        }

        public void ResumeLayout()
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public Rectangle Frame
        {
            get
            {
                return _dialog.Frame;
            }
            set
            {
                _dialog.Frame = value;
            }
        }

        /// <summary>
        /// On the UI thread the form is shown without waiting and None is returned. Otherwise the
        /// value returned is whatever iDialogResult holds once the form has closed.
        /// </summary>
        public iDialogResult ShowDialog()
        {
            // The polling loop in `_ShowDialog` sleeps on the calling thread. On the UI thread the
            // form is therefore only shown, and None is returned at once.
            if (CurrentState.IsUIThread)
            {
                Log.Error("iForm.ShowDialog() - cannot be called from UI thread on the Droid.");
                Show();
                return iDialogResult.None;
            }
            else
            {
                _ShowDialog();
                return iDialogResult;
            }
        }
        private void _ShowDialog()
        {            
            // A form that has already closed cannot be shown again. The call is logged and
            // ignored, so ShowDialog returns whatever iDialogResult already held.
            if (_wasClosed)
            {
                //NOTE: If you see this occur, fix the calling code because you code assume the Top of the ActiveForm == parent every time,
                //      and with one where this happens, that is not the case.
                Log.Error("_ShowDialog() - called on a Disposed Form, rejected: {0}", this);
                return;
            }
            _wasClosed = false;

            // A form with no owner is given the application form as owner, and that owner is the
            // form disabled while the dialog runs.
            Owner ??= CurrentState.AppForm;
            IForm parent = Owner;
            iDialogResult = iDialogResult.None;
            bool wasShown = false;
            try
            {
                iMessageBox.ModalBoxesShown++;
                // A full-size form already covers the whole screen, so only smaller dialogs get
                // the dimming gray screen.
                if (IsFullSize == false)
                    _ShowGrayscreen();
                parent = Owner;
                IsModal = true;
                TopMost = true;

                _formSize = ClientSize;
                wasShown = Show();
                // The owner is disabled and map rendering paused only after a successful Show. If
                // Show fails, the loop is skipped, but the finally block still removes the gray
                // screen and re-enables the owner.
                if (wasShown)
                {
                    if (parent != null)
                        parent.Enabled = false;
                    if (CurrentState.AviationMap != null)
                        CurrentState.AviationMap.StopRendering(this, "ShowDialog");

                    // Polls about every 10 ms until `_OnClosed` sets `_wasClosed`. Whatever the
                    // form writes to iDialogResult before then is what ShowDialog returns.
                    while (_wasClosed == false)
                    {
                        Platform_Droid.iTimer.MasterTimerTick(7);    // result will shadow MasterTimerTick() and do nothing to Timers, just animations

                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the caller still receives
                // iDialogResult.
                Log.Warn("An unhandled Form error has occurred for iForm.ShowDialog(): " + Environment.NewLine +
                         "Exception: " + ex.Message);
            }
            finally
            {
                if (IsFullSize == false)
                    _HideGrayscreen();
                if (parent != null)
                    parent.Enabled = true;
            }

            // Map rendering is resumed only when it was stopped above.
            if (wasShown)
            {
                if (CurrentState.AviationMap != null)
                    CurrentState.AviationMap.StartRendering(this, "ShowDialog-Completed");
            }
        }

        public bool Show(IForm parent)
        {
            // Replaces any existing owner before showing.
            Owner = parent;
            return Show();
        }

        public bool Show()
        {
            if (_wasClosed)
            {
                //NOTE: If you see this occur, fix the calling code because you code assume the Top of the ActiveForm == parent every time,
                //      and with one where this happens, that is not the case.
                Log.Error("iForm.Show() - called on a Disposed Form, rejected: {0}", this);
                return false;
            }

            Owner ??= CurrentState.AppForm;
            try
            {
                // When `_OnShowing` returns false (the form was already closed, or a panel failed
                // to draw), the form is marked closed and can never be shown later.
                if (_OnShowing() == false)
                {
                    Log.ErrorLimited("iForm.Droid.Show() - failed to show: {0}", this);
                    _wasClosed = true;
                    return false;
                }

                // The dialog is shown on the UI thread. `_OnShown` then registers the form in
                // ActiveForms and draws it.
                UI.InvokeFromUI("Form.Show", _dialog.Show);
                _OnShown();
            }
            catch (Exception wtf)
            {
                // An exception anywhere during showing closes the form, ignoring any error from
                // Close itself, and Show reports failure.
                try
                {
                    Close();
                }
                catch { }
                _wasClosed = true;
                Log.Error("Exception on Form.Show() events: {0}, {1}", this, wtf);
                return false;
            }

            return true;
        }

        protected virtual void OnFailedToShow()
        {
        }

        public void SetFrame()
        {
            SetFrame(Left, Top, Width, Height);
        }

        public void SetFrame(int x, int y, int width, int height)
        {
            // DrawnPanel is created on the first SetFrame, so AddControl returns null until a
            // frame has been set.
            if (DrawnPanel == null)
            {
                DrawnPanel = new FormPanel(this);
                DrawnPanel.BackColor = iColors.UI.PanelBackground;
            }

            // A zero width or height only makes sure the panel exists. The stored frame and the
            // dialog keep their previous values.
            if (width == 0 || height == 0)
                return;

            _initialFrame = new Rectangle(x, y, width, height);

            int fakeHeight = height + 1;    // otherwise the bottom 1px is cropped on rotation

            // Example: a frame of height 400 gives the panel the rectangle (0, -1, width, 401),
            // one pixel above and one pixel taller than the dialog. The panel is resized only when
            // its size differs.
            if (DrawnPanel.Width != width || DrawnPanel.Height != fakeHeight)
                DrawnPanel.SetFrame(0, -1, width, fakeHeight);

            // The frame must be applied on the UI thread. From any other thread the change is
            // posted, and this call returns before it takes effect.
            if (CurrentState.IsUIThread)
                _SetFrame();
            else
                UI.InvokeFromUI("iForm.SetFrame", _SetFrame);
        }

        private void _SetFrame()
        {
            Frame = _initialFrame;
        }

        public event EventHandler Disposed;
        public bool IsMainAppForm { get; private set; }

        public virtual void HandleKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
        }

        /// <summary>
        /// Visibility is read from the image view of the plain (non-GL) dialog. Hiding sets the
        /// views to Invisible rather than Gone, and showing redraws both panels.
        /// </summary>
        public bool IsDialogVisible
        {
            get
            {
                return _dialogSK._imgView.Visibility == ViewStates.Visible;
            }
            set
            {
                _dialogSK._imgView.Visibility = value ? ViewStates.Visible : ViewStates.Invisible;
                if (MainScrollPanel != null)
                {
                    MainScrollPanel.ImageView.View.Visibility = value ? ViewStates.Visible : ViewStates.Invisible;
                    MainScrollPanel.Scrollbar.View.Visibility = value ? ViewStates.Visible : ViewStates.Invisible;
                }
                if (value)
                {
                    DrawnPanel?.Draw("SetToVisible");
                    MainScrollPanel?.Draw("SetToVisible");
                }
            }
        }

        public bool Enabled { get; set; }

        public int Left
        {
            get { return _dialog.X; }
            set { _dialog.X = value; }
        }

        public int Right
        {
            get { return _dialog.X + _dialog.Width; }
            // Moving the right edge changes only the width, never below zero. Example: X = 100 and
            // Right = 80 gives width 0.
            set { _dialog.Width = MathUtil.Max(0, value - _dialog.X); }
        }

        public int Top
        {
            get { return _dialog.Y; }
            set { _dialog.Y = value; }
        }

        public int Bottom
        {
            get { return _dialog.Y + _dialog.Height; }
            // Moving the bottom edge changes only the height, with the same floor of zero as
            // Right.
            set { _dialog.Height = MathUtil.Max(0, value - _dialog.Y); }
        }

        public int Width
        {
            get { return _dialog.Width; }
            set { _dialog.Width = value; }
        }

        public int Height
        {
            get { return _dialog.Height; }
            set { _dialog.Height = value; }
        }

        public Size Size
        {
            get { return _dialog.Size; }
            set { _dialog.Size = value; }
        }

        public void Hide()
        {
            _dialog.Hide();
        }

        public void Close()
        {
            // Before the usual close hooks run, Close clears a pending
            // ignore-next-popup-deactivate flag and queues the route edit's OnEnded call for the
            // next tick.
            if (AviationMap.Instance.IgnoreNextPopupDeactivate)
                AviationMap.Instance.IgnoreNextPopupDeactivate = false;

            Platform.Instance.ExecuteOnNextTick(() => CurrentState.FlightPlan.Route.Edited.OnEnded(false, false, null));

            _OnClosing();
            if (_dialog != null)
                _dialog.Close();
            Visible = false;
            _OnClosed();
        }

        public void Refresh()
        {
            _dialog.Refresh();
        }

        public bool TopMost { get; set; }

        public IntPtr Handle
        {
            get { return IntPtr.Zero; }
        }

        public void Invalidate()
        {
            // Unlike Refresh, this tolerates a form whose dialog was never created.
            _dialog?.Refresh();
        }

        public bool InvokeRequired
        {
            get { return false; }
        }

        public object Invoke(string reason, Delegate method)
        {
            // The delegate is never run synchronously. It is queued for the next platform tick,
            // and null is returned at once.
            Platform.Instance.ExecuteOnNextTick("Invoked", () => method.DynamicInvoke(null));
            return null;
        }

        public Size ClientSize
        {
            get { return _dialog.Size; }
            set { _dialog.Size = value; }
        }

        public Point PointToClient(Point screenPoint)
        {
            // Example: with the dialog at (100, 50), the screen point (130, 70) becomes (30, 20).
            return new Point(screenPoint.X - _dialog.X, screenPoint.Y - _dialog.Y);
        }

        public bool IsClosing
        {
            get { return _isClosing; }
        }

        public virtual bool IsActive
        {
            // A form counts as active until its close has begun.
            get { return !IsClosing; }
        }

        public override string ToString()
        {
            return "Form[" + Name + ", '" + TitlebarText + "', " + Size.Width.ToString() + "x" + Size.Height.ToString() + ", " + GetType().Name + "]";
        }

        /// <summary>
        /// Each form reuses its own gray screen, adds it to GrayScreensActive at most once, and
        /// records it as the most recent.
        /// </summary>
        protected iForm _ShowGrayscreen()
        {
            if (_grayScreen == null)
                _grayScreen = new GrayScreen(AppForm.Instance);
            s_LastGrayScreen = _grayScreen;
            _grayScreen.Show();
            if (GrayScreensActive.Contains(_grayScreen) == false)
                GrayScreensActive.Add(_grayScreen);
            return _grayScreen;
        }

        protected void _HideGrayscreen()
        {
            // Does nothing if the overlay is gone or already disposed. Otherwise it unregisters
            // the overlay, closes and disposes it, and drops it so the next `_ShowGrayscreen`
            // builds a new one.
            if ((_grayScreen != null) && (_grayScreen.IsDisposed == false))
            {
                if ((object)s_LastGrayScreen == (object)_grayScreen)
                    s_LastGrayScreen = null;
                if (GrayScreensActive.Contains(_grayScreen))
                    GrayScreensActive.Remove(_grayScreen);
                _grayScreen.Close();
                _grayScreen.Dispose();
                _grayScreen = null;
            }
        }

        public static IForm CurrentModalForm
        {
            get
            {
                // The last entry in the list is the modal form shown most recently that is still
                // open.
                if (ActiveModalForms.Count > 0)
                    return ActiveModalForms[ActiveModalForms.Count - 1];
                return null;
            }
        }

        public static IForm CurrentActiveForm
        {
            get
            {
                // A gray screen on top is skipped in favour of the form beneath it. Example: [A,
                // Gray] gives A, and [Gray] alone gives null.
                IForm form = (ActiveForms.Count > 0) ? ActiveForms[ActiveForms.Count - 1] : null;
                if (form is GrayScreen)
                    form = (ActiveForms.Count > 1) ? ActiveForms[ActiveForms.Count - 2] : null;
                return form;
            }
        }

        public static IForm ActiveModalForm
        {
            get
            {
                // Same lookup as CurrentModalForm: the last modal form added, or null.
                if (ActiveModalForms.Count != 0)
                    return ActiveModalForms[ActiveModalForms.Count - 1];
                return null;
            }
        }

        public static void CloseActiveForms()
        {
            try
            {
                // Close removes a form from ActiveForms through `_OnClosed`, so the index stays
                // put after a close and moves on only past SimControls forms. The number of
                // attempts is capped at the starting count, so a form that stays listed cannot
                // loop forever.
                int count = ActiveForms.Count;
                int attempts = 0;
                int index = 0;
                while ((attempts < count) && (ActiveForms.Count > index))
                {
                    attempts++;
                    IForm form = ActiveForms[index];
                    if (form is SimControls)
                        index++;
                    else
                        form.Close();
                }
            }
            catch (Exception wtf)
            {
                Log.Error("CloseActiveForms() - failed: {0}, {1}", ActiveForms.Count, wtf);
            }
        }

        /// <summary>
        /// GrayScreensActive is kept by `_ShowGrayscreen` and `_HideGrayscreen`. ActiveForms and
        /// ActiveModalForms are filled in `_OnShown` and emptied in `_OnClosed`.
        /// </summary>
        public static List<GrayScreen> GrayScreensActive = new List<GrayScreen>();
        public static List<IForm> ActiveForms = new List<IForm>();
        public static List<IForm> ActiveModalForms = new List<IForm>();

        /// <summary>
        /// A full-screen, borderless form with a translucent window that dims the screen behind a
        /// modal dialog. Instance refers to the gray screen currently showing.
        /// </summary>
        internal class GrayScreen : iForm
        {
            public static GrayScreen Instance;
            private IForm _parent;

            public GrayScreen(IForm parent) : base(false)
            {
                _parent = parent;
                // Alpha 142 of 255 makes a dark gray that is partly see-through, and the canvas
                // view is cleared to transparent so only the window color shows.
                Android.Graphics.Color grayColor = Android.Graphics.Color.Argb(142, 42, 42, 42);
                ((Android.App.Dialog)_dialog).Window.SetBackgroundDrawable(new ColorDrawable(grayColor));
                SetFrame(0, 0, Constants.Width, Constants.Height);
                ((Android.App.Dialog)_dialog).FindViewById<SKCanvasView>(MainActivity.Instance.ResourceFullImageViewID).SetBackgroundColor(Android.Graphics.Color.Transparent);
                DrawnPanel.BorderPen = null;
                _OnConstruct();
            }

            /// <summary>
            /// Clears the static Instance before the base close hooks run.
            /// </summary>
            protected override void _OnClosing()
            {
                Instance = null;
                base._OnClosing();
            }

            protected override bool _OnShowing()
            {
                // Marks itself as the showing gray screen and keeps itself on top before the
                // normal show checks.
                Instance = this;
                TopMost = true;
                return base._OnShowing();
            }

            protected override void _OnShown()
            {
                base._OnShown();
                if (Owner == null)
                    Owner = CurrentState.AppForm;
            }
        }
    }
}
