/*
 * Shared form behavior: a title bar with an optional close button, helpers that place the frame
 * (centered, movable, bottom-aligned, full size), remote-key navigation across buttons, and
 * dragging the form through chosen controls. Lifecycle hooks run in order: `_OnShowing` (once
 * only), `_OnShown`, `_OnClosing`, `_OnClosed`. These keep the static ActiveForms and
 * ActiveModalForms lists, stop the form's timers, and schedule Dispose 120 ms after close. Data
 * binding is deferred: showing arms a flag, the paint pass turns it into a bind, and
 * `_BindFormData` runs `OnBindFormData` on the UI thread with a guard against re-entry. Child
 * controls become Android views placed at their frames multiplied by the screen scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

using lorriRo.Forms;
using lorriRo.Controls;
using lorriRo.Platforms;

namespace lorriRo.Forms
{
    internal partial class iForm : iContainerControl, IForm
    {
        public bool IsModal { get; private set; }
        public bool OverridesModal { get; protected set; }

        public lorriRo.Controls.ScrollablePanel MainScrollPanel { get; protected set; }


        string IForm.BaseTypeName { get { return this._BaseTypeName; } }
        protected virtual string _BaseTypeName { get { return "iForm"; } }

        public virtual bool HandleMenuButton()
        {
            // By default the menu button acts like the back button, which closes the form.
            return HandleBackButton();
        }

        public virtual bool HandleBackButton()
        {
            // Closes the form and reports the key as handled.
            Close();
            return true;
        }

        /// <summary>
        /// Used only when the title label is first created. Changing it afterwards leaves an
        /// existing title bar unchanged.
        /// </summary>
        public iBrush TitleBarBackground = iBrushes.UI.FormTitleBarBackground;

        protected int TitlebarHeight
        {
            get    
            {
                // Computed on first read: 50 with enlarged layout, otherwise 45, but 40 whenever
                // the screen is under 850 tall. Example: enlarged layout on an 800-tall screen
                // gives 40. Setting zero or less makes the next read compute it again.
                if (_titleBarHeight <= 0)
                {
                    _titleBarHeight = iFonts.IsLayoutEnlarged ? 50 : 45;
                    if (Constants.Height < 850)
                        _titleBarHeight = 40;
                }
                return _titleBarHeight;
            }
            set
            {
                _titleBarHeight = value;
            }
        }

        public string TitlebarText
        {
            get
            {
                if (_titleBar == null)
                    return "";
                return _titleBar.Text;
            }
            set
            {
                // A null or empty title removes the title bar, its drag registration and the close
                // button from DrawnPanel.
                if (string.IsNullOrEmpty(value))
                {
                    if (_titleBar != null)
                    {
                        DrawnPanel.RemoveControl(_titleBar);
                        if ((_dragControls != null) && _dragControls.Contains(_titleBar))
                            _dragControls.Remove(_titleBar);
                        _titleBar = null;
                    }
                    if (_titleBarCloseButton != null)
                    {
                        DrawnPanel.RemoveControl(_titleBarCloseButton);
                        _titleBarCloseButton = null;
                    }
                }
                else
                {
                    // On first creation the label is inset 2 px, sized to Width - 4 by
                    // TitlebarHeight using the current Width. It is made draggable only on forms
                    // that are not full size and do not have NoDrag set.
                    if (_titleBar == null)
                    {
                        iFont titleFont = iFonts.Tahoma13Bold;

                        _titleLabel = new iLabel(value,
                                                 new Rectangle(2, 2, Width - 4, TitlebarHeight),
                                                 8, titleFont, TitleBarBackground, iColors.UI.FormTitleBarText);
                        _titleBar = this.AddControl<iLabel>(_titleLabel);
                        _titleBar.IsClickSoundEnabled = false;

                        if ((IsFullSize == false) && (NoDrag == false))
                            MakeControlAbleToDragForm(_titleBar);
                    }
                    else
                    {
                        _titleBar.Text = value;
                        // The width leaves room for a visible close button. Example: Width 400 and
                        // title height 45 gives 353; with no visible button it is 396.
                        int w = ((_titleBarCloseButton != null) && _titleBarCloseButton.Visible) ? Width - _titleBarHeight - 2 : Width - 4;
                        if (_titleBar.Width != w)
                            _titleBar.Width = w;
                    }

                    // The close button is added automatically only to full-size forms that do not
                    // suppress it. ConfigureMoveableDialog adds it to other forms.
                    if (_titleBarCloseButton == null)
                    {
                        if ((IsFullSize) && (_noTitleBarCloseButton == false))
                            AddCloseButton();
                    }
                }
            }
        }

        protected void AddFullKeyBoardAtBottom()
        {
            // Places a five-row keyboard 20 px above the bottom edge, inset 3 px on each side.
            int yKeys = Height - Keyboard.CalculateHeight(5) - 20;
            int keysWidth = Width - 6;
            _keyboardControl = this.AddControl<Keyboard>(Keyboard.Create( new Rectangle(3, yKeys, keysWidth, 100), 5));
        }

        protected iButton AddCloseButton()
        {
            return AddCloseButton(iDialogResult.Cancel);
        }

        protected iButton AddCloseButton(iDialogResult result)
        {
            // A close button is created only when a title bar exists. Otherwise the existing
            // button, possibly null, is returned.
            if (_titleBar != null)
                return _AddCloseButton(this, result, _titleBarHeight);
            return _titleBarCloseButton;
        }
        protected iButton _AddCloseButton(IControlContext ctx, iDialogResult result, int dimension)
        {
            // A square button of side dimension, 3 px in from the right edge and 2 px down, one
            // pixel shorter than it is wide. The title bar narrows to make room, and its right
            // text pad grows by 2 on each call.
            _titleBarCloseButton = ((IControlParent)ctx).AddControl<iButton>(new iButton("X", Width - dimension - 3, 2, dimension));
            _titleBarCloseButton.Height = dimension - 1;
            _titleBarCloseButton.Font = iFonts.Tahoma14Bold;
            _titleBarCloseButton.DialogResult = result;

            if (_titleBar != null)
            {
                _titleBar.Width = Width - _titleBarHeight - 2;
                _titleBar.RightTextPad += 2;
            }
            return _titleBarCloseButton;
        }

        protected void ToggleCloseButtonVisibility(bool makeVisible)
        {
            if (_titleBarCloseButton != null)
            {
                _titleBarCloseButton.Visible = makeVisible;
                // The title width uses a fixed 52 px gap when the button shows and 4 px when it is
                // hidden. A title bar must exist whenever the button does.
                _titleBar.Width = Width - (makeVisible ? 52 : 4);
            }
        }


        private IForm _owner;

        protected void CenterDialog()
        {
            int left;
            int top;

            if (Owner != null)
            {
                // Centers over the owner and then pushes the dialog back onto the screen. Example:
                // owner at (0, 0) sized 800×600 with a 300×200 dialog gives (250, 200).
                left = Owner.Left + (Owner.Width / 2) - (Width / 2);
                top = Owner.Top + (Owner.Height / 2) - (Height / 2);
                if (left < 0) left = 0;
                if (top < 0) top = 0;
                if (left + this.Width >= Constants.Width)
                    left = Constants.Width - Width - 1;
                if (top + Height >= Constants.Height)
                    top = Constants.Height - Height - 1;
            }
            else
            {
                left = (Constants.Width - Width) / 2;
                top = (Constants.Height - Height) / 2;
            }
            // SetFrame returns before storing anything when Width or Height is zero. Clearing the
            // stored frame here keeps `_OnShown` from applying an older frame in that case.
            _initialFrame = new Rectangle();
            SetFrame(left, top, Width, Height);
        }

        protected void ConfigureMoveableDialog(int x, int y, int width, int height, string titlebarText = null)
        {
            ConfigureMoveableDialog(x, y, width, height, titlebarText, (_noTitleBarCloseButton == false));
        }
        protected void ConfigureMoveableDialog(int x, int y, int width, int height, string titlebarText, bool showXbutton)
        {
            bool adjusted = false;
            string adjusters = "";
            // Negative coordinates become 0, and a size larger than the screen is cut to the
            // screen. Example: y = -10 and height 2000 on a 1200-tall screen give y 0, height
            // 1200, and the log tag ":Y:Height".
            if (y < 0)
            {
                adjusted = true;
                adjusters += ":Y";
                y = 0;
            }
            if (x < 0)
            {
                adjusted = true;
                adjusters += ":X";
                x = 0;
            }
            if (height > Constants.Height)
            {
                adjusted = true;
                adjusters += ":Height";
                height = Constants.Height;
            }
            if (width > Constants.Width)
            {
                adjusted = true;
                adjusters += ":Width";
                width = Constants.Width;
            }
            if (adjusted)
                Log.WarnLimited("iForm.ConfigureMovableDialog() - frame out of bounds: {0}, {1}, {2} x {3}, '{4}'", x, y, width, height, adjusters);
            _initialFrame = new Rectangle(x, y, width, height);
            SetFrame(x, y, width, height);

            // The title is set after the frame, so a newly created label uses the new width.
            TitlebarText = titlebarText;
            if (showXbutton && (_titleBarCloseButton == null))
            {
                AddCloseButton(iDialogResult.Cancel);
            }
        }

        public IForm Owner
        {
            get { return _owner; }
            set
            {
                // The owner also becomes the style parent when it implements IStyleContext;
                // otherwise the style parent is null.
                _owner = value;
                _StyleParent = value as IStyleContext;
            }
        }

        public List<IForm> TopMostChildForms
        {
            get { return _topMostChildForms; }
        }

        /// <summary>
        /// `_OnClosing` removes a closing child from its owner's list.
        /// </summary>
        private List<IForm> _topMostChildForms = new List<IForm>(4);

        public bool IsMouseDown { get; private set; }

        internal virtual void OnMouseDown(iMouseEventArgs e)
        {
            // IsMouseDown is set before subscribers run and cleared in OnMouseUp, so handlers see
            // the current state.
            IsMouseDown = true;
            if (MouseDown != null)
                MouseDown(e);
        }
        public event Action<iMouseEventArgs> MouseDown;

        internal virtual void OnMouseUp(iMouseEventArgs e)
        {
            IsMouseDown = false;
            if (MouseUp != null)
                MouseUp(e);
        }
        public event Action<iMouseEventArgs> MouseUp;
        
        internal virtual void OnMouseMoved(iMouseEventArgs e)
        {
            if (MouseMoved != null)
                MouseMoved(e);
        }
        public event Action<iMouseEventArgs> MouseMoved;

        /// <summary>
        /// A null value makes RequestCancel do nothing and return false.
        /// </summary>
        protected iDialogResult? _cancelResult = iDialogResult.Cancel;

        public virtual bool RequestCancel()
        {
            // Stores the cancel result as the dialog result, then closes the form.
            if (_cancelResult.HasValue)
            {
                this.iDialogResult = _cancelResult.Value;
                Close();
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// When false, Enter no longer clicks the highlighted button, but a popup menu still
        /// closes.
        /// </summary>
        public bool EnableDoneHotKey = true;
        
        protected bool _drawMainScrollPanelOnShow = true;

        public bool IsMoveable = true;
        /// <summary>
        /// Any value above 1 snaps the dragged position to a 10 px grid.
        /// </summary>
        protected int DragIncrement = 1;
 
        public virtual bool HandleRemoteKeyInput(iKeys key)
        {
            // The result starts true whenever DrawnPanel exists. For the ContextOptionsForm
            // instance the switch is skipped, so the key is reported as handled without any
            // action.
            bool result = (DrawnPanel != null);
            if (DrawnPanel != null && ((object)this != ContextOptionsForm.Instance))
            {
                switch (key)
                {
                    // cursor keys
                    case iKeys.NumPad8:
                        // Up and down page the main scroll panel when there is one. Left and right
                        // always move the button highlight.
                        if (MainScrollPanel != null)
                            MainScrollPanel.Scrollbar.PageUp();
                        else
                            _HighlightPrevButton();
                        break;
                    case iKeys.NumPad4:
                        _HighlightPrevButton();
                        break;
                    case iKeys.NumPad2:
                        if (MainScrollPanel != null)
                            MainScrollPanel.Scrollbar.PageDown();
                        else
                            _HighlightNextButton();
                        break;
                    case iKeys.NumPad6:
                        _HighlightNextButton();
                        break;
                    case iKeys.Enter:   // Fly "OK" button toggles highlight or selected focused button
                        {
                            // Clicks the highlighted button, or the only button when exactly one
                            // exists.
                            iButton btn = _FindHighlightedButton();
                            if (EnableDoneHotKey && (btn != null))
                                btn.RaiseClick();
                        }
                        // A popup menu also closes the current active form on the next tick.
                        if (this is PopupMenuForm)
                        {
                            Platform.Instance.ExecuteOnNextTick(CurrentActiveForm.Close);
                        }
                        break;
                    case iKeys.Escape: // "BACK" key
                        // Back closes whichever form is currently active on the next tick, which
                        // may be a different form from this one.
                        if (CurrentActiveForm != null)
                            Platform.Instance.ExecuteOnNextTick(CurrentActiveForm.Close);
                        break;
                    default:
                        // Unlisted keys are reported as not handled.
                        result = false;
                        break;
                }
            }
            return result;
        }

        private iButton _FindHighlightedButton()
        {
            int v = _FindHighlightedButtonIndex();
            if (v >= 0)
            {
                return DrawnPanel.DrawnControls[v] as iButton;
            }
            return null;
        }

        private int _FindHighlightedButtonIndex()
        {
            int count = 0;
            int result = -1;
            // Returns the first highlighted button. If none is highlighted but there is exactly
            // one button, that button's index is returned. Example: [label, button] with nothing
            // highlighted gives 1, and two unhighlighted buttons give -1.
            for (int i = 0; i < DrawnPanel.DrawnControlCount; i++)
            {
                iButton btn = DrawnPanel.DrawnControls[i] as iButton;
                if (btn != null)
                {
                    count++;
                    result = i;
                    if (btn.Highlighted)
                        return i;
                }
            }
            if (count == 1)
                return result;
            return -1;
        }

        private void _HighlightNextButton()
        {
            _ToggleHighlightedButton(+1);
        }
        private void _HighlightPrevButton()
        {
            _ToggleHighlightedButton(-1);
        }
        private void _ToggleHighlightedButton(int direction)
        {
            int index = _FindHighlightedButtonIndex();
            // The current highlight is cleared before searching, so at most one button stays
            // highlighted.
            if (index >= 0)
                ((iButton)DrawnPanel.DrawnControls[index]).Highlighted = false;

            // Steps from the old index with wrap-around, for at most as many steps as there are
            // controls, and highlights the first visible, enabled button. Example: with 5
            // controls, index 4 and +1 wraps to 0; starting from -1, the first step lands on 0
            // going forward or on 4 going back. If no button qualifies, nothing ends up
            // highlighted.
            for (int i = 0; i < DrawnPanel.DrawnControlCount; i++)
            {
                index += direction;
                if (index >= DrawnPanel.DrawnControlCount)
                    index = 0;
                else if (index < 0)
                    index = DrawnPanel.DrawnControlCount - 1;

                iButton bt = DrawnPanel.DrawnControls[index] as iButton;
                if ((bt != null) && bt.Visible && bt.Enabled)
                {
                    bt.Highlighted = true;
                    break;
                }
            }
            
            DrawnPanel.Draw("RemoteArrowKey");
        }

        private int _titleBarHeight;

        public void CenterChildForm(IForm child)
        {
            // Sets the child's Left and Top to half the size difference, without adding this
            // form's own position. Example: width 800 and child width 300 give Left 250.
            child.Left = System.Convert.ToInt32((this.Width - child.Width) / 2);
            child.Top = System.Convert.ToInt32((this.Height - child.Height) / 2);
        }
        public void CenterAndMaximizeChildForm(IForm child)
        {
            // ignored
        }

        protected iForm(IForm owner) : this()
        {
            // Chains to the parameterless constructor, which builds the dialog, then sets the
            // owner and name.
            Owner = owner;
            Name = GetType().Name;
        }
        protected iForm(IForm owner, string name) : this()
        {
            Owner = owner;
            Name = name;
        }
        protected iForm(IForm owner, bool allowAutoDispose) : this(owner)
        {
        }

        protected virtual void OnDisposed()
        {
        }
        
        protected virtual void Dispose(bool disposing)
        {
            // Controls are removed at once, while the panels themselves are disposed on the UI
            // thread. `_OnClosed` schedules this 120 ms after the form closes.
            if (DrawnPanel != null)
            {
                DrawnPanel.RemoveAllControls();
                UI.InvokeFromUI("DisposeDrawnPanel", DrawnPanel.Dispose);
            }
            if (MainScrollPanel != null)
            {
                MainScrollPanel.ClearControls();
                UI.InvokeFromUI("DisposeMainScrollPanel", MainScrollPanel.Dispose);
            }
        }

        /// <summary>
        /// True only when both dimensions exactly match the screen.
        /// </summary>
        public bool IsFullSize { get { return (Height == Constants.Height) && (Width == Constants.Width); } }



        protected void SetBottomAlignedFrame(int height, string titleBarText, int width = 0)
        {
            // A width of zero or less means full screen width. Example: on an 800×1280 screen,
            // height 400 and width 600 give the frame (100, 880, 600, 400); a height above 1280
            // gives a full-size frame instead.
            if (width <= 0)
                width = Constants.Width;
            if (height > Constants.Height)
            {
                SetFullSizeFrame(width);
            }
            else
            {
                int top = Constants.Height - height;
                SetFrame((Constants.Width - width) / 2, top, width, height);
            }
            TitlebarText = titleBarText;
            // Bottom-aligned forms cannot be dragged.
            IsMoveable = false;
        }

        protected void SetFullSizeFrame(int width = 0)
        {
            if (width <= 0)
                width = Constants.Width;
            SetFrame(0, 0, width, Constants.Height);
            // Full-size forms are drawn without a border.
            DrawnPanel.BorderPen = null;
        }

        private void DrawnPanel_MouseEnter(object sender, EventArgs e)
        {
            _EnsureTopForm();
        }

        private void _winForm_MouseEnter(object sender, EventArgs e)
        {
            _EnsureTopForm();
        }

        private void _EnsureTopForm()
        {
            // When the pointer enters a form that is not the current active one, the active form
            // is raised again. Gray screens never trigger this.
            if (((object)this != iForm.CurrentActiveForm) && (this is GrayScreen == false))
            {
                if (iForm.CurrentActiveForm != null)
                    iForm.CurrentActiveForm.TopMost = true;
            }
        }

        public bool IsDisposed { get; private set; }
        private void iForm_Disposed(object sender, EventArgs e)
        {
            OnDisposed();
        }

        protected virtual void _OnConstruct(params Object[] subviews)
        {
            // `_OnShown` checks this flag and logs a warning for forms whose `_OnConstruct` never
            // ran.
            this._wasOnConstructCalled = true;

            // Connects the panel's drawing to the image view of the plain dialog, so this expects
            // the non-GL dialog variant.
            if (DrawnPanel != null)
                DrawnPanel._imgView = new _iForm.UIImageView("Frm", this._dialogSK._imgView);

            // Subviews are added first, then the main scroll panel and its scrollbar, if any.
            AddChildControls(subviews);

            _InitMainScrollPanel();
        }

        protected void _InitMainScrollPanel()
        {
            if (MainScrollPanel != null)
                AddChildControls(MainScrollPanel, MainScrollPanel.Scrollbar);
        }

        protected void AddChildControls(params Object[] subviews)
        {
            foreach (var ctrl in subviews)
            {
                IMouseEventListener child = ctrl as IMouseEventListener;
                if (child != null)
                {
                    if (child.View != null)
                    {

                        // Each control's frame is turned from layout units into pixels with the
                        // screen scale. Example: frame (10, 20, 100, 50) at scale 2 becomes
                        // margins 20, 40 and size 200×100.
                        Android.Views.View ctrlView = child.View._View;
                        System.Drawing.RectangleF f = child.View.Frame;

                        double scaleX = Constants.ScreenScaleX;
                        double scaleY = Constants.ScreenScaleY;

                        int x = (int)(f.Left * scaleX);
                        int y = (int)(f.Top * scaleY);

                        Android.Widget.GridLayout.LayoutParams layoutParams = new Android.Widget.GridLayout.LayoutParams();
                        layoutParams.SetGravity(Android.Views.GravityFlags.Left | Android.Views.GravityFlags.Top);
                        layoutParams.Width = (int)(f.Width * scaleX);
                        layoutParams.Height = (int)(f.Height * scaleY);

                        layoutParams.LeftMargin = x;
                        layoutParams.TopMargin = y;

                        // A view that already has a parent is not added again, though on older
                        // Android it still gets the translation below.
                        if ( ctrlView.Parent == null)
                        {
                            ((Android.App.Dialog)_dialog).AddContentView(ctrlView, layoutParams);
                        }

                        // Below Android 7 the view is also translated by the same offset as its
                        // margins.
                        if (Constants.IsAndroid7Plus == false)
                        {
                            ctrlView.TranslationX = x;
                            ctrlView.TranslationY = y;
                        }
                    }
                    else
                        Log.WarnLimited("AddChildControl() - has no view: {0}", ctrl);
                }
                else
                    Log.WarnLimited("AddChildControl() - is not mouse listener: {0}", ctrl);
            }
        }

        protected virtual void DrawForm_OnPaint()
        {
        }

        public ITimer AddTimer(bool enabled, int msecInterval, EventHandler tickMethod)
        {
            // The timer is named after the form, enabled only on request, and tracked so
            // `_OnClosing` can disable and drop it.
            var system = new lorriRo.Application.Timer("FormTimer-" + Name, msecInterval, tickMethod);
            if (enabled)
                system.Enabled = enabled;
            if (_timers == null)
                _timers = new List<ITimer>(4);
            _timers.Add(system);
            return system;
        }
        private List<ITimer> _timers;
        protected bool _bindFormDataNow;
        protected bool _needsToBindFormData;
        protected bool _isBindingFormDataNow;
        internal bool _wasOnShowingCalled;
        internal bool _wasOnClosingCalled;
        protected virtual void _OnWindowsPainting()
        {

            // Binding happens at the start of a paint pass once `_OnWindowsPainted` has armed it:
            // `_OnShowing` sets `_needsToBindFormData`, the end of a paint turns that into
            // `_bindFormDataNow` and invalidates, and the next paint binds.
            if (_bindFormDataNow)
            {
                _bindFormDataNow = false;
                BindFormData();
            }
        }
        protected virtual void _OnWindowsPainted()
        {
            if (_needsToBindFormData)
            {
                _needsToBindFormData = false;
                _bindFormDataNow = true;     // data can only be bound in the windows paint pass, otherwise we crash for some idiotic reason.
                Invalidate();
            }
        }
        protected void BindFormData()
        {
            UI.InvokeFromUI("BindFormData", _BindFormData);
        }
        private void _BindFormData()
        {
            // A bind requested while one is already running is recorded rather than nested. It
            // runs once more right after the current pass, and a request made during that second
            // pass stays pending for the next paint.
            if (_isBindingFormDataNow)
            {
                _needsToBindFormData = true;
                return;
            }

            try
            {
                _isBindingFormDataNow = true;
                _needsToBindFormData = false;
                OnBindFormData();

                if (_needsToBindFormData)
                {
                    _needsToBindFormData = false;
                    OnBindFormData();
                }
            }
            finally
            {
                _isBindingFormDataNow = false;
            }
        }

        protected virtual void OnBindFormData()
        { 
            // By default binding only marks the map as changed so it redraws.
            if (CurrentState.AviationMap != null)
                CurrentState.AviationMap.SetMapChanged("iForm.BindFormData");
        }

        public bool IsTextFittingDisabled { get; set; }
        public bool IsFontScalingDisabled { get; set; }

        protected virtual bool _OnShowing()
        {

            // Runs only once per form. Later calls report success without checking anything again.
            if (_wasOnShowingCalled)
                return true;

            _wasOnShowingCalled = true;


            // Arms the deferred bind for the first paint after showing.
            _needsToBindFormData = true;
            _bindFormDataNow = false;


            if (_wasClosed)
            {
                //NOTE: If you see this occur, fix the calling code because you code assume the Top of the ActiveForm == parent every time,
                //      and with one where this happens, that is not the case.
                Log.Error("iForm._OnShowing() called for form that was Closed.  This is not permitted: {0}", this);
                return false;
            }

            // A panel that fails to draw cancels the show. The scroll panel is drawn here only
            // when `_drawMainScrollPanelOnShow` is set.
            if ((DrawnPanel != null) && (DrawnPanel.Draw("Form.OnShowing") == false))
                return false;
            if ((MainScrollPanel != null) && _drawMainScrollPanelOnShow && (MainScrollPanel.Draw("Parent Form OnShowing") == false))
                return false;

            return true;
        }

        private bool _IsAppForm
        {
            get { return ((object)this == CurrentState.AppForm); }
        }

        private void _WarnOnFailedConstruction()
        {
            // The application form is allowed to skip `_OnConstruct`, so no error is logged for
            // it.
            if (_IsAppForm)
                return;    // allowed
            Log.Error("_WarnOnFailedConstruction() - for form: {0}", this);
        }

        protected virtual void _OnShown()
        {

            // Callers that skip `_OnShowing` still get its setup, because the once-only guard
            // makes a second call harmless.
            if (!_wasOnShowingCalled)
                _OnShowing();

            Log.Info("FORM SHOWN!: {0}", this);

            // The application form is never listed in ActiveForms. A modal form is also listed in
            // ActiveModalForms, and neither list takes duplicates.
            if ((ActiveForms.Contains(this) == false) && ((this is AppForm) == false))
                ActiveForms.Add(this);

            if ((this.IsModal) && (ActiveModalForms.Contains(this) == false))
                ActiveModalForms.Add(this);

            if ((_wasOnConstructCalled == false) && (CurrentState.AviationMap != null) && (_IsAppForm == false))
                CurrentState.AviationMap.ExecuteOnNextTick(_WarnOnFailedConstruction);

            if (MainScrollPanel != null)
                MainScrollPanel.OnOpenedOrClosed(true);

            // Applies the stored frame again now that the dialog is showing. An empty frame, as
            // set by CenterDialog, is skipped.
            if (_initialFrame.Height > 0)
                SetFrame(_initialFrame.X, _initialFrame.Y, _initialFrame.Width, _initialFrame.Height);

            this.Visible = true;

            if (DrawnPanel != null)
            {
                DrawnPanel.OnShown();
                // The quick draw is deferred to the next tick, after the dialog has appeared.
                Platform.Instance.ExecuteOnNextTick(() => DrawnPanel.QuickDraw() );
            }
            if (CurrentState.AppForm != null)
            {
                CurrentState.AppForm.Invalidate();
                CurrentState.AppForm.Refresh();
            }
        }

        protected virtual void _OnClosing()
        {

            _wasOnClosingCalled = true;

            // Closing a modal form counts as a touch on the map.
            if (IsModal && (CurrentState.AviationMap != null))
                CurrentState.AviationMap.OnTouched();


            // Every timer made by AddTimer is disabled and forgotten, so none ticks after close.
            if (_timers != null)
            {
                foreach (var timer in _timers)
                {
                    timer.Enabled = false;
                }
                _timers.Clear();
            }
            if ((Owner != null) && Owner.TopMostChildForms.Contains(this))
                Owner.TopMostChildForms.Remove(this);
        }

        public virtual void OnAnyFormClosed(iForm form)
        {
        }

        protected virtual void _OnClosed()
        {

            // Set first, so Show, ShowDialog and `_OnShowing` all reject this form from now on,
            // and the ShowDialog loop ends.
            _wasClosed = true;

            if (ActiveForms.Contains(this))
                ActiveForms.Remove(this);

            if (this.IsModal && ActiveModalForms.Contains(this))
                ActiveModalForms.Remove(this);

            if (MainScrollPanel != null)
                MainScrollPanel.OnOpenedOrClosed(false);

            if (Closed != null)
                Closed(this, EventArgs.Empty);

            if (DrawnPanel != null)
            {
                DrawnPanel.RemoveAllControls();
            }

            // NextClosed is a static one-shot: it fires for the next form to close, whichever it
            // is, and is then cleared.
            if (NextClosed != null)
            {
                NextClosed(this);
                NextClosed = null;
            }

            // allow delayed dispose of the form
            Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), Dispose);

            // Each other entry in ActiveForms is cast to iForm and told that this form has closed.
            foreach (var form in ActiveForms)
            {
                if ((object)form != (object)this)
                {
                    ((iForm)form).OnAnyFormClosed(this);
                }
            }
        }

        public static event Action<iForm> NextClosed;

        protected static bool CloseCompetingForms(params iForm[] forms)
        {
            // Closes each given form and returns true if any of them was visible.
            return _CloseCompetingForms(forms);
        }

        protected static bool CloseCompetingForms(bool includeAllModal, params iForm[] forms)
        {
            bool wasVisible = _CloseCompetingForms(forms);
            if (includeAllModal)
            {
                // Optionally closes every open modal form as well, merging its visibility into the
                // result.
                wasVisible |= _CloseCompetingForms(ActiveModalForms);
            }
            return wasVisible;
        }

        private static bool _CloseCompetingForms(IEnumerable<IForm> formEnum)
        {
            bool wasVisible = false;
            // Works on a copy, because Close removes forms from ActiveModalForms while the loop is
            // running. An error in one form is logged and the rest are still closed.
            foreach (var form in new List<IForm>(formEnum))
            {
                if (form != null)
                {
                    try
                    {
                        if (form.Visible)
                            wasVisible = true;
                        form.Close();
                    }
                    catch (Exception wtf)
                    {
                        Log.Error("Error occurred when forcing competing form to close: {0}, {1}", form, wtf);
                    }
                }
            }
            return wasVisible;
        }

        public bool ReRenderRequested
        {
            get
            {
                // The getter reads only DrawnPanel, while the setter passes the value to both
                // panels.
                if (DrawnPanel == null)
                    return false;
                return DrawnPanel.ReRenderRequested;
            }
            set
            {
                if (DrawnPanel != null)
                    DrawnPanel.ReRenderRequested = value;
                if (MainScrollPanel != null)
                    MainScrollPanel.ReRenderRequested = value;
            }
        }

        void IControlContext.QuickRefresh(params iControl[] dirtyControls)
        {
            ((IControlContext)this).RefreshPresentation();
        }

        void IControlContext.QuickRefresh(IEnumerable<iControl> dirtyControls)
        {
            ((IControlContext)this).RefreshPresentation();
        }

        void IControlContext.RefreshPresentation()
        {
            // The scroll panel is refreshed and drawn before DrawnPanel, then the dialog is
            // invalidated.
            if (MainScrollPanel != null)
            {
                MainScrollPanel.RequestRefresh();
                MainScrollPanel.Draw("Form.RefreshPresentation() called");
            }
            DrawnPanel.Draw("Form.RefreshPresentation() called");
            Invalidate();
        }
        void IControlContext.OnControlMouseDown(iControl control, int mouseX, int mouseY)
        {
            OnControlMouseDown(control, mouseX, mouseY);
        }

        protected virtual void OnControlMouseDown(iControl control, int mouseX, int mouseY)
        {
        }
        void IControlContext.OnControlMouseUp(iControl control, int mouseX, int mouseY)
        {
            OnControlMouseUp(control, mouseX, mouseY);
        }

        protected virtual void OnControlMouseUp(iControl control, int mouseX, int mouseY)
        {
        }
        void IControlContext.OnControlMouseMoved(iControl control, int mouseX, int mouseY)
        {
            OnControlMouseMoved(control, mouseX, mouseY);
        }

        protected virtual void OnControlMouseMoved(iControl control, int mouseX, int mouseY)
        {
        }

        void IControlContext.OnControlClick(iControl control, int mouseX, int mouseY)
        {
            // After the subclass has handled the click, a click on a clickable text box that has a
            // keyboard mode (enabled, or allowed when disabled) moves keyboard focus to it and
            // shows the keyboard.
            OnControlClick(control, mouseX, mouseY);
            if (_keyboardControl != null)
            {
                if( control.IsClickable && (control.Enabled || control.AllowClickWhenDisabled))
                {
                    iTextBox tbx = control as iTextBox;
                    if (tbx != null && tbx.KeyboardMode.IsNone == false)
                    {
                        _keyboardControl.FocusedTextBox = tbx;
                        if (_keyboardControl.Visible == false)
                            _keyboardControl.Visible = true;
                        DrawnPanel.Draw("Click New Keyboard Focus Box");
                    }
                }
            }
        }
        protected virtual void OnControlClick(iControl control, int mouseX, int mouseY)
        {
            if (control is iButton)
            {
                iButton ibtn = control as iButton;
                // A button with a dialog result stores that result on the form and closes it.
                if (ibtn.DialogResult != iDialogResult.None)
                {
                    this.iDialogResult = ibtn.DialogResult;
                    Close();
                }
            }
        }

        protected int CalcBottomAlignedKeyboardMargin()
        {
            // 15 px normally, 10 px with enlarged layout, and 2 px in landscape or compact layout
            // whatever the font setting.
            int margin = iFonts.IsLayoutEnlarged ? 10 : 15;
            if (Constants.IsLandscapeMode || Constants.IsCompactLayout)
                margin = 2;
            return margin;
        }

        protected Keyboard AddKeyboardControl(iTextBox initialFocusBox)
        {
            int height = Keyboard.CalculateHeight(5);

            int margin = CalcBottomAlignedKeyboardMargin();

            // Bottom-aligned using the margin above. The keyboard stays visible only when an
            // initial focus box is given, and the done-key and typing handlers are hooked to the
            // virtual methods below.
            int y = Height - height - margin;
            int width = Width - 6;
            _keyboardControl = this.AddControl<Keyboard>(Keyboard.Create(new Rectangle(3, y, width, 100), 5, iBrushes.Gray));
            _keyboardControl.Visible = true;
            if (initialFocusBox != null)
            {
                _keyboardControl.FocusedTextBox = initialFocusBox;
            }
            else
            {
                _keyboardControl.Visible = false;
            }
            _keyboardControl.OnDoneKey += OnDoneKey_Click;
            _keyboardControl.TypedTextChanged += _keyboardControl_TypedTextChanged;
            return _keyboardControl;
        }

        public bool Visible { get; set; }

        protected virtual void OnDoneKey_Click(Keyboard kb)
        {
        }

        protected virtual void _keyboardControl_TypedTextChanged()
        {
        }

        public delegate iButton AddButtonDeleg(string name, int x, int y, int width, Action<iControl, System.Drawing.Point> clickHandler);

        protected iButton AddButton(string name, int x, int y, int width, Action<iControl, System.Drawing.Point> clickHandler = null)
        {
            iButton btn = new iButton(name, x, y, width);
            btn.Click += clickHandler;
            this.AddControl<iButton>(btn);
            return btn;
        }
        
        protected iImageButton AddImageButton(string name, string imageFilepath, int x, int y, Action<iControl, System.Drawing.Point> clickHandler)
        {
            iImageButton btn = new iImageButton(name, imageFilepath, x, y);
            btn.Click += clickHandler;
            this.AddControl<iImageButton>(btn);
            return btn;
        }

        protected void AddControls<T>(params T[] controls) where T : iControl
        {
            foreach (T ctrl in controls)
            {
                AddControl<T>(ctrl);
            }
        }
        public T AddControl<T>(T control) where T : iControl
        {
            // Returns null and adds nothing before DrawnPanel exists, that is, before the first
            // SetFrame.
            if (DrawnPanel != null)
            {
                DrawnPanel.AddControl<T>(control);
                return control;
            }
            return null;
        }

        public virtual bool RemoteOK()
        {
            return false;
        }
        public virtual bool RemoteCursor(int direction)
        {
            return false;
        }

        protected iControl LastControl
        {
            get
            {
                if (DrawnPanel != null)
                    return DrawnPanel.LastControl;
                else
                    return null;
            }
        }

        protected void MakeControlsAbleToDragForm(params iControl[] dragControls)
        {
            foreach (iControl btn in dragControls)
            {
                MakeControlAbleToDragForm(btn);
            }
        }

        protected void MakeControlAbleToDragForm(iControl dragControl)
        {
            dragControl.IsClickable = true; // drag controls are assumed to be clickable
            if (dragControl.IsClickable == false)
            {
                Log.Error("MakeControlAbleToDragForm() - called for non-clickable control: {0}", dragControl);
                return;

            }
            // Each control is registered once, so its mouse handlers are never attached twice.
            if (_dragControls == null)
                _dragControls = new List<iControl>();
            if (_dragControls.Contains(dragControl) == false)
            {
                _dragControls.Add(dragControl);
                dragControl.MouseDown += DragControl_MouseDown;
                dragControl.MouseUp += DragControl_MouseUp;
                dragControl.MouseMove += DragControl_MouseMove;
            }
        }

        /// <summary>
        /// Drag state captured on mouse down: the pointer's screen position, the form's location
        /// and the press time. The mouse-up and drag handlers read it.
        /// </summary>
        private bool _isDragControlHandlingMouseMove;
        private bool _isDragControlMouseDown;
        private bool _hasBeenDraggedSinceLastMouseDown;
        private Point _lastDragDelta;
        private System.Drawing.Point _dragControlMouseDownPos;
        private System.Drawing.Point _dragControlFormLocationOnMouseDown;
        private int _dragControlMouseDownTime;
        private int _dragControlLastDragTime;
        private List<iControl> _dragControls;

        internal void _RefreshMapOnDrag()
        {

        }

        /// <summary>
        /// Set while a map refresh from a non-main thread is queued, so only one is queued per
        /// press; mouse up clears it.
        /// </summary>
        private bool _isMapRefreshQueued;
        public int TopDragOffscreenAmount;

        protected virtual void DragControl_MouseMove(iControl control, Point mouseLoc)
        {
            if (IsMoveable == false)
                return;
            // Drags are handled only between mouse down and mouse up, and a move that arrives
            // while one is still being processed is dropped.
            if (_isDragControlMouseDown && (_isDragControlHandlingMouseMove == false))
            {
                try
                {
                    _isDragControlHandlingMouseMove = true;
                    if (_OnDragControl_Dragged(control, mouseLoc.X, mouseLoc.Y) && (_isMapRefreshQueued == false))
                        if (CurrentState.IsMainThread)
                            _RefreshMapOnDrag();
                        else
                        {
                            _isMapRefreshQueued = true;
                            Platform.Instance.ExecuteOnNextTick(_RefreshMapOnDrag);
                        }
                }
                finally
                {
                    _isDragControlHandlingMouseMove = false;
                }
            }
        }

        protected virtual void DragControl_MouseUp(iControl control, Point mouseLoc)
        {
            // Cleared before the IsMoveable check, so a queued refresh flag never survives a
            // release.
            _isMapRefreshQueued = false;
            if (IsMoveable == false)
                return;

            // Resumes the map rendering that mouse down stopped.
            if (CurrentState.AviationMap != null)
                CurrentState.AviationMap.StartRendering(control, "DragControl-MouseUp", false);

            _isDragControlMouseDown = false;
            _hasBeenDraggedSinceLastMouseDown = false;

            // A press shorter than 120 ms puts the form back where it was at mouse down, so a
            // quick tap never moves it.
            if (Environment.TickCount - _dragControlMouseDownTime < 120)
                Location = _dragControlFormLocationOnMouseDown;
        }

        private bool _OnDragControl_Dragged(iControl control, int x, int y)
        {
            if (IsMoveable == false)
                return false;

            int time = Environment.TickCount;
            int msecSinceLastDrag = time - _dragControlLastDragTime;

            if (!_isDragControlMouseDown || (msecSinceLastDrag >= 0))
            {
                _dragControlLastDragTime = time;

                // The pointer values are treated as offsets from the form's location.
                Point loc = Location;
                loc.X += x;
                loc.Y += y;

                // delta = cur mouse x - mouse down original pos
                // here we are converting local to screen coords
                int dragX = loc.X - _dragControlMouseDownPos.X;
                int dragY = loc.Y - _dragControlMouseDownPos.Y;
                // New location is the form's location at mouse down plus the pointer's travel
                // since then. X is kept within 0 to screen width minus form width, and Y within
                // -TopDragOffscreenAmount to screen height minus form height.
                Point newLoc = _dragControlFormLocationOnMouseDown;
                newLoc.X += dragX;
                newLoc.Y += dragY;

                int minY = -TopDragOffscreenAmount;
                int minX = 0;
                int maxY = Constants.Height - this.Height;
                int maxX = Constants.Width - this.Width;

                newLoc.X = MathUtil.Clamp(newLoc.X, minX, maxX);
                newLoc.Y = MathUtil.Clamp(newLoc.Y, minY, maxY);

                if (DragIncrement > 1)
                {
                    // Rounds to the nearest multiple of 10; example: 47 becomes 50 and 44 becomes
                    // 40. Integer division rounds toward zero, so -7 becomes 0.
                    newLoc.X = ((newLoc.X + 5) / 10) * 10;
                    newLoc.Y = ((newLoc.Y + 5) / 10) * 10;
                }

                // now actual distance moved
                int moveX = newLoc.X - Location.X;
                int moveY = newLoc.Y - Location.Y;

                // The first move of a press must be at least 20 px on one axis, later moves only 4
                // px. Example: mouse down with the form at (80, 40), then the pointer travels 30
                // px right: the new location is (110, 40), 30 ≥ 20, so the form moves.
                int minDragDistance = (_hasBeenDraggedSinceLastMouseDown) ? 4 : 20;
                bool isWorthMoving = Math.Abs(moveX) >= minDragDistance || Math.Abs(moveY) >= minDragDistance;

                if (isWorthMoving)
                {
                    _lastDragDelta = new Point(moveX, moveY);
                    _hasBeenDraggedSinceLastMouseDown = true;

                    Location = newLoc;

                    var moveSquared = (dragX * dragX) + (dragY * dragY);
                    // Once the total travel passes the click threshold, the press is disqualified
                    // as a click, so releasing it does not click the control.
                    if ((moveSquared > iControl.MaxClickMoveDistanceSquared) && (control.IsClickDisqualified == false))
                    {
                        control.DisqualifyClick();
                        DrawnPanel.Draw("ClickDisqualified");
                    }

                    return true;
                }
            }
            return false;
        }

        protected virtual void DragControl_MouseDown(iControl control, Point mouseLoc)
        {
            // Ignored for fixed forms and while the main scroll panel is being pressed.
            if (IsMoveable == false)
                return;
            if (MainScrollPanel != null && MainScrollPanel.IsMouseDown)
                return;
            // Map rendering is paused during the drag and resumed in DragControl_MouseUp.
            if (CurrentState.AviationMap != null)
                CurrentState.AviationMap.StopRendering(control, "DragControl-MouseDown");
            _hasBeenDraggedSinceLastMouseDown = false;
            _isDragControlMouseDown = true;
            _dragControlMouseDownTime = System.Environment.TickCount;
            _dragControlLastDragTime = _dragControlMouseDownTime;
            // The pointer's screen position is the form's location plus the local press point.
            _dragControlMouseDownPos = this.Location;
            _dragControlMouseDownPos.X += mouseLoc.X;
            _dragControlMouseDownPos.Y += mouseLoc.Y;
            _dragControlFormLocationOnMouseDown = this.Location;
            _lastDragDelta = new Point();

            Log.Info("OnDragControl.MouseDown(): {0}, {1}, {2}", control, this, Location);
        }
    }
}
