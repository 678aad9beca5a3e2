namespace lorriRo.Controls
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using Microsoft.Maui.Graphics;
  using static lorriRo.AviationMap;
  using static lorriRo.Utilities;

  
    ///===========================================================================
    /// <summary>The base class for all controls (labels, buttons, etc.).
    /// </summary>
    ///===========================================================================
  internal abstract class iControl : IStopRenderingSource, IHasStyle
  {
    #region PUBLIC MEMBERS and CONSTRUCTORS

    /// <summary>
    /// A compile-time constant; while it stays false, any branch that tests it drops out of the
    /// build.
    /// </summary>
    protected const bool ShowDebugOutlines = false;

    public System.Drawing.Point AbsLocation = new System.Drawing.Point();

        public static iColor DefaultTextColor = iColors.UI.LabelText;

    /// <summary>DefaultFont is the Font used by a UIControl if no other Font is specified.</summary>
    public static iFont DefaultFont = iFonts.Tahoma16Bold;

    /// <summary>DrawCount is the total number of controls drawn since the application started.</summary>
        public static int DrawCount = 0;
    public bool DisableClickMargin = false;
    public bool TreatMouseMoveAsMouseDown = false;

    public string Name;

    protected iControl() { }

    /// <summary>
    /// Initialiser for rich-brush callers: a null brush gives a transparent background, and a null
    /// colour or font falls back to the defaults. Unlike the other overload, this one does not
    /// register the control with BottommostControl.
    /// </summary>
    protected void Init(System.Drawing.Rectangle bounds, iRichBrush backgroundBrush = null, string text = null,
      iColor textColor = null, iFont font = null)
    {
      this.Frame = bounds;
            this.BackgroundRichBrush = backgroundBrush;
      this.BackgroundBrush = backgroundBrush != null ? backgroundBrush.Brush : iBrush.DefaultTransparent;
      this.Text = text;
      this.TextColor = textColor ?? iControl.DefaultTextColor;
      this.Font = font ?? iFonts.UI.Control;
    }

    /// <summary>
    /// Initialiser for plain-brush callers. It wraps the brush in a rich brush and offers this
    /// control as the new BottommostControl, which only takes it if it reaches lower than the
    /// current one.
    /// </summary>
    protected void Init(String text, iFont font, System.Drawing.Rectangle rect,
      iBrush backgroundBrush = null, iColor textColor = null)
    {
      this.Text = text;
      this.Frame = rect;
      this.Font = font ?? iFonts.UI.Control;
      this.BackgroundBrush = backgroundBrush;
            this.BackgroundRichBrush = iRichBrush.Create(backgroundBrush);
      TextColor = textColor ?? iControl.DefaultTextColor;
      BottommostControl = this;
    }

    public void ForceSingleLineText()
    {
        // Line spacing this large means a second line can never fit, so the text measures as one
        // line.
        this.TextLineSpacing = 9999f; //gargantuan Line Spacing
    }




    #endregion
    #region IStopRenderingSource members

    /// <summary>
    /// Hold-and-render sources stay active only while this control and its context are both
    /// visible. A control with no context is never active.
    /// </summary>
    bool IStopRenderingSource.StillActive()
    {
      // if we're not at the Top level, or not visible, return false
      // otherwise return true
      return
        Context != null &&
        this.Visible &&
        Context.Visible;
    }

    #endregion
    #region iControl properties
    public iColor ForeColor = iColors.Black;
    public iColor ForeColor_Disabled = iColors.UI.ButtonTextDisabled;
    public bool Enabled = true;
    public float TextLineSpacing = 1f;

    private string _text = "";
    private iColor _textColor = iColors.Black;
    public bool _visible = true;

    public bool IsClickSoundEnabled = true;

    public bool IsTextVerticallyCentered = true;
    public int RightTextPad = 2;

    // These delay members will eventually replace the simpler
    // ...Press..Repeat... functionality
    public ushort DelayForFirstResponse = 250;
    /// <summary>
    /// Hold-repeat timing in milliseconds: the first response comes after DelayForFirstResponse,
    /// the next two after the second and third delays, and later ones after
    /// DelayForSuccessiveResponses.
    /// </summary>
    public ushort DelayForSecondResponse = 400;
    public ushort DelayForThirdResponse = 400;
    public ushort DelayForSuccessiveResponses = 250;

    public virtual Boolean HasChildren
    {
      get
      {
        return false;
      }
    }

    private IControlContext _context = null;
    public IControlContext Context
    {
      get { return _context; }
      // The fitting and scaling flags are OR-ed in from the context. A context can switch them on
      // for the control, but assigning a context never switches them off.
      set {
        _context = value;
        if(_context != null)
        {
          this.IsTextFittingDisabled |= _context.IsTextFittingDisabled;
          this.IsFontScalingDisabled |= _context.IsFontScalingDisabled;
        }
      }
    }
        public virtual IStyleContext StyleParent => Context as IStyleContext;

    public override string ToString()
    {
      string name = this.Name ?? this.Text;
      if(string.IsNullOrEmpty(name))
      {
        name = this.GetType().Name;
      }
      return "Ctrl[" + name + "]";
    }

    #endregion

    #region Text stuff

    public String Text
    {
      // Text is never null for callers; null is stored as "".
      get { return _text ?? ""; }
      set
      {
        // Assigning the same text again skips the text-box reset and does not raise TextChanged.
        if(value == _text)
        {
          return;
        }
        _text = value ?? "";
        // Changing the text requires us to recompute the text size
        this.ResetTextBox();
        // A failing TextChanged handler is logged and swallowed, so the new text still stays
        // assigned.
        try
        {
          if(this.TextChanged != null)
          {
            this.TextChanged(this);
          }
        }
        catch(Exception)
        {
          Log.Warn("iControl.Text.Changed() - exception: {0}, {1}", _text, this);
        }
      }
    }
    public event Action<iControl> TextChanged;

    #endregion

    #region Fonts - BaseFont and ScaledFont

    public void ResetTextBox()
    {
      _textRectangle = new System.Drawing.Rectangle();
    }

    /// <summary>Gets or sets the Font for this control.
    ///  The font will get scaled to an appropriate size for a given device.
    /// </summary>
    public iFont Font
    {
      get { return _scaledFont; }
      // An already-scaled font is used as is. Its base font is derived back from it so that
      // BaseFont and the next SetScaledFont stay consistent.
      set
      {
        if(value != null && value.IsScaled == true)
        {
          // if the given font is already scaled, this is a lot easier:
          if(this.ScaledFont != value)
          {
            this.ScaledFont = value;
            // back-creating the base font is required so this.Font remains retrievable
            this._baseFont = iFonts.GetBaseFont(this.ScaledFont);
          }
          return;
        }

        // only need to do something if the given font is different:
        if(_baseFont == value)
        {
          return;
        }

        // An unscaled font becomes the base font, and the BaseFont setter computes the scaled font
        // from it.
        this.BaseFont = value;
        return;
      }
    }

    private bool _isFontScalingDisabled = false;
    public bool IsFontScalingDisabled
    {
      get { return _isFontScalingDisabled; }
      // Turning scaling on again does not rescale; that waits for the next SetScaledFont or draw.
      set
      {
        _isFontScalingDisabled = value;
        if(value)
        {
          _scaledFont = _baseFont;
        }
      }
    }

    private bool _limitFontScale;
    public bool LimitFontScale
    {
      get { return _limitFontScale; }
      set
      {
        if(_limitFontScale == value)
        {
          return;
        }
        _limitFontScale = value;
        this.SetScaledFont();
      }
    }



    // called by all classes when necessary (ex, when text changes)
    protected iFont _baseFont;
    private iFont _scaledFont;

    public virtual iFont BaseFont
    {
      get { return _baseFont; }
      set
      {
        if(_baseFont == value)
        {
          return;
        }
        _baseFont = value;
        this.SetScaledFont();
      }
    }

    /// <summary>
    /// Chooses the scaled font. Disabled scaling takes priority, then button-sized limiting, then
    /// normal device scaling.
    /// </summary>
    public void SetScaledFont()
    {
      if(this.IsFontScalingDisabled)
      {
        this.ScaledFont = _baseFont;
        return;
      }
      if(this.LimitFontScale)
      {
        this.ScaledFont = iFonts.GetButtonSizedFont(_baseFont);
        return;
      }

      this.ScaledFont = iFonts.GetSizedFont(this._baseFont);
    }

    public iFont ScaledFont
    {
      get { return _scaledFont; }
      set
      {
        if(value == _scaledFont)
        {
          return;
        }

        // The base font's style is reapplied when the underline setting differs, so scaling never
        // loses or adds an underline.
        if(_baseFont != null && value != null
          && _baseFont.IsUnderlined != value.IsUnderlined)
        {
          value = iFont.GetOrCreate(value.FamilyName, value.Size, _baseFont.Style);
        }

        _scaledFont = value;

        // With scaling disabled, base and scaled fonts are kept as the same font.
        if(this.IsFontScalingDisabled)
        {
          _baseFont = _scaledFont;
        }
        _textRectangle = new System.Drawing.Rectangle();  // recompute TextRectangle on next draw
      }
    }
    public static iFont ScaledDefaultFont
    {
      get { return iFonts.GetSizedFont(iControl.DefaultFont); }
    }

    #endregion

    #region Properties
    private iRichBrush _BackgroundRichBrush;
    public iRichBrush BackgroundRichBrush
    {
      get { return _BackgroundRichBrush; }
      set { _BackgroundRichBrush = value; }
    }
    private iBrush _backgroundBrush;
    public iBrush BackgroundBrush
    {
      get { return _backgroundBrush; }
      set { _backgroundBrush = value; }
    }
    public iRichBrush BackgroundRichBrush_Disabled;

    public iBrush BackgroundBrush_Disabled;

    public iColor TextColor
    {
      get { return _textColor; }
      set
      {
        if(value != null)
        {
          _textColor = value;
        }
      }
    }
    public iColor TextOutlineColor;
    public bool UseFullOutline;

    public bool Visible
    {
      get { return _visible; }
      set { _visible = value; }
    }
    public object Tag;


    protected System.Drawing.Rectangle _frame = new System.Drawing.Rectangle();

    public System.Drawing.Point Location
    {
      get
      {
        return new System.Drawing.Point(_frame.Left, _frame.Top);
      }
      set
      {
        _frame.X = value.X;
        _frame.Y = value.Y;
        _textRectangle.Height = 0;  // recompute TextRectangle on next draw
      }
    }
    public System.Drawing.Rectangle Frame
    {
      get { return _frame; }
      set
      {
        _frame = value;
        _textRectangle.Height = 0;  // recompute TextRectangle on next draw
      }
    }
    public System.Drawing.Size Size
    {
      get
      {
        return new System.Drawing.Size(this.Width, this.Height);
      }
      set
      {
        // Unlike the other geometry setters, this one does not invalidate the text rectangle.
        _frame = new System.Drawing.Rectangle(_frame.Location, new System.Drawing.Size(value.Width, value.Height));
      }
    }

    public virtual int Height
    {
      get { return _frame.Height; }
      set
      {
        _frame.Height = value;
        _textRectangle.Height = 0;  // recompute TextRectangle on next draw
      }
    }
    public int Width
    {
      get { return _frame.Width; }
      set
      {
        _frame.Width = value;
        _textRectangle.Height = 0;  // recompute TextRectangle on next draw
      }
    }
    public int Top
    {
      get { return _frame.Y; }
      set
      {
        _frame.Y = value;
        _textRectangle.Height = 0;  // recompute TextRectangle on next draw
      }
    }
    public int Left
    {
      get { return _frame.X; }
      set
      {
        _frame.X = value;
        _textRectangle.Height = 0;  // recompute TextRectangle on next draw
      }
    }
    public int Right
    {
      get { return _frame.Right; }
    }
    public int Bottom
    {
      get { return _frame.Bottom; }
    }

    /// <summary>
    /// Height of a standard button or one-line control, in pixels. Forms use it in constant
    /// declarations, so it is a constant; it matches the form title bar's normal height.
    /// </summary>
    public const int StandardHeight = 45;

    protected static iControl s_BottommostControl = null;
    public static int BottomOfLastControlConstructed
    {
      get { return s_BottommostControl == null ? 0 : s_BottommostControl.Bottom; }
    }
    /// <summary>
    /// Tracks the lowest-reaching control so later layout can start below it. A null value resets
    /// the tracking; any other value is kept only if its Bottom is greater than the current one.
    /// </summary>
    public static iControl BottommostControl
    {
      get { return s_BottommostControl; }
      set
      {
        if(value == null || s_BottommostControl == null
          || value.Bottom > s_BottommostControl.Bottom)
        {
          s_BottommostControl = value;
        }
      }
    }
    #endregion

    #region Drawing

    /// <summary>
    /// The given offset is added to the position of the previous Draw call, so the default redraws
    /// relative to where the control was last drawn.
    /// </summary>
    public virtual void QuickDraw(Graphics g, Bitmap bitmap, Int32 x, Int32 y)
    {
      // just do a very basic draw if QuickDraw not overridden
      this.Draw(g, bitmap, x + _lastDrawnLocation.X, y + _lastDrawnLocation.Y);
    }

    private System.Drawing.Point _lastDrawnLocation = new System.Drawing.Point(0, 0);
    private String _lastDrawnText = null;

    public Action<iControl, Graphics, Bitmap, System.Drawing.Point> OnDrawn;

    /// <summary>
    /// Only draws when the control is visible. When the text has changed, it rescales the font and
    /// makes the whole font-dependency group settle on a shared size again before drawing.
    /// </summary>
    public void Draw(Graphics g, Bitmap bitmap, Int32 x, Int32 y)
    {
      if(Visible == false)
      {
        return;
      }
      _lastDrawnLocation = new System.Drawing.Point(x, y);
      ++iControl.DrawCount;

      if(this.Text != _lastDrawnText)
      {
        _lastDrawnText = this.Text;
        this.SetScaledFont();
        // if this is a multiple font size control, and the text has changed, we
        // need to re-validate the size dependent controls, and cause them to
        // re-render themselves.  We can skip controls past us in the control
        // list, since they're not drawn yet.
        if(FontDependents != null)
        {
          _EnforceFontSizeDependencies(FontDependents);
          if(Context != null) //just to be sure
          {
            // The group's shared font may have shrunk, so controls drawn earlier with the old size
            // have to be redrawn.
            Context.ReRenderRequested = true;
          }
        }
      }

      this.OnDraw(g, bitmap, x, y);

      if(OnDrawn != null)
      {
        OnDrawn(this, g, bitmap, new System.Drawing.Point(x, y));
      }
    }

    protected virtual void OnDraw(Graphics g, Bitmap bitmap, Int32 x, Int32 y)
    {
    }

    #endregion

    #region iControl Clicks and Mouse Action Methods

    #region Click-area methods
    // With this support, we can add padding for shapes which are too small to
    // click properly in their native area.
    public virtual Boolean IsClickable { get; set; }

    protected System.Drawing.Rectangle? _clickArea = null;
    public System.Drawing.Rectangle ClickArea
    {
      get { return _clickArea == null ? Frame : _clickArea.Value; }
      set { _clickArea = value; }
    }

    public void ExpandClickArea(Int32 left = 0, Int32 up = 0, Int32 right = 0, Int32 down = 0)
    {
      System.Drawing.Rectangle r = this.ClickArea;
      // Negative amounts shrink the area. The result starts from the current ClickArea, so
      // repeated calls add up.
      this.ClickArea = System.Drawing.Rectangle.FromLTRB(r.Left - left, r.Top - up, r.Right + right, r.Bottom + down);
    }
    #endregion Click-Area methods#region

    #region Mouse and Click Handling

    public Boolean AllowClickWhenDisabled = false;
    public Boolean IsMouseDown { get; private set; }

    #region Events (as opposed to the protected OnMouseDown or OnClick methods)
    public event Action<iControl, System.Drawing.Point> MouseDown;
    public event Action<iControl, System.Drawing.Point> MouseUp;
    public event Action<iControl, System.Drawing.Point> MouseMove;
    #endregion

    public void HandleMouseDown(Int32 x, Int32 y)
    {
      _mouseDownLocation = new System.Drawing.Point(x, y);
      IsMouseDown = true;
      this.OnMouseDown(x, y);
    }

    protected System.Drawing.Point _mouseDownLocation;
    public Boolean AllowMouseMoveToTriggerMouseDown = false;

    protected virtual void OnMouseDown(Int32 x, Int32 y)
    {
      // Each press starts as a qualifying click; dragging too far or a hold repeat can disqualify
      // it afterwards.
      _isClickDisqualified = false;

      this._MakeClickSound();
      if(MouseDown != null)
      {
        MouseDown(this, new System.Drawing.Point(x, y));
      }
      if(Context != null)
      {
        Context.OnControlMouseDown(this, x, y);
      }

      // Process auto-repeat functionality.
      if(this.HeldDownEnabled)
      {
        _OnHoldableControlMouseDown(this);
      }
    }

    /// <summary>
    /// Drag is checked again at release because no move event may have arrived. OnMouseUp runs
    /// before OnClick, and IsMouseDown is already false by then, so OnClick does not play a second
    /// click sound.
    /// </summary>
    public void HandleMouseUp(Int32 x, Int32 y)
    {
      if(_isClickDisqualified == false)
      {
        // check if the mouse-up distance from the mouse-down is enough to
        // disqualify this click, if it's not disqualified already.
        int dx = x - _mouseDownLocation.X;
        int dy = y - _mouseDownLocation.Y;
        int d2 = (dx * dx) + (dy * dy);
        if(d2 > iControl.MaxClickMoveDistanceSquared)
        {
          this.DisqualifyClick();
        }
      }
      this.IsMouseDown = false;
      this.OnMouseUp(x, y);
      if(_isClickDisqualified == false)
      {
        this.OnClick(x, y);
      }
    }

    protected virtual void OnMouseUp(Int32 x, Int32 y)
    {
      if(MouseUp != null)
      {
        MouseUp(this, new System.Drawing.Point(x, y));
      }
      if(Context != null)
      {
        Context.OnControlMouseUp(this, x, y);
      }
    }

    protected Boolean IsMouseDownAndQualified()
    {
      return this.IsMouseDown && _isClickDisqualified == false;
    }

    private void _MakeClickSound()
    {
      if(IsClickSoundEnabled)
      {
        Platform.Instance.PlayClick();
      }
    }

    /// <summary>
    /// Raises a click at the centre of the frame without a press. IsMouseDown is false, so no sound
    /// plays.
    /// </summary>
    public void RaiseClick()
    {
      // take it from the center of where we are
      int x = (this.Left + this.Right) / 2;
      int y = (this.Top + this.Bottom) / 2;

      this.OnClick(x, y);
    }

    #region OnClick Overridable method
    protected virtual void OnClick(Int32 x, Int32 y)
    {
      // With a delegate set, the click is forwarded to it and this control's own handlers and
      // context are never called.
      if(ClickDelegate != null)
      {
        ClickDelegate.OnClick(x, y);
        return;
      }
      else if(Time.ApplicationTime.Milliseconds < 3600000 &&
        Text != null && Text.Length != 1)
      {
        Log.Info("iControl.OnClick(): {0}, {1}, {2}, {3}, ({4}, {5})", this,
          this.Name, this._DisplayText, Context, x, y);
      }

      if(IsMouseDown)
      {
        this._MakeClickSound();
      }
      if(Click != null)
      {
        Click(this, new System.Drawing.Point(x, y));
      }
      if(Context != null)
      {
        Context.OnControlClick(this, x, y);
      }
    }
    #endregion OnClick Overridable method

    #region Click event handler
    public event Action<iControl, System.Drawing.Point> Click;
    public event Action<iControl, System.Drawing.Point> LongClick;
    public virtual void SetClick(Action<iControl, System.Drawing.Point> clickAction)
    {
      this.Click += clickAction;
    }
    public void ClearClickHandlers()
    {
      // Event fields can be nulled only from inside the declaring class; removes every Click
      // subscriber at once.
      this.Click = null;
      // don't clear LongClick -- never assigned anywhere but allow it for the future
    }
    #endregion Click event handling

    #region MouseMove Stuff
    public void HandleMouseMove(Int32 x, Int32 y)
    {
      this.OnMouseMove(x, y);
      if(Context != null)
      {
        Context.OnControlMouseMoved(this, x, y);
      }
    }
    protected virtual void OnMouseMove(Int32 x, Int32 y)
    {
      if(this.IsMouseDown)
      {
        if(_isClickDisqualified == false)
        {
          // check if the mouse-up distance from the mouse-down is enough to
          // disqualify this click, if it's not disqualified already.
          int dx = x - _mouseDownLocation.X;
          int dy = y - _mouseDownLocation.Y;
          int d2 = (dx * dx) + (dy * dy);
          if(d2 > iControl.MaxClickMoveDistanceSquared)
          {
            this.DisqualifyClick();
          }
        }
      }
      if(MouseMove != null)
      {
        MouseMove(this, new System.Drawing.Point(x, y));
      }
    }
    /// <summary>
    /// Compared against the squared distance, so no square root is needed: 1100 allows about 33 px
    /// of drift (33² = 1089, 34² = 1156).
    /// </summary>
    public static int MaxClickMoveDistanceSquared = 1100;
    #endregion MouseMove Stuff

    #region DisqualifyClick
    /// <summary>
    /// Only a press still in progress can be disqualified, and the handler runs at most once per
    /// press.
    /// </summary>
    public void DisqualifyClick()
    {
      if(_isClickDisqualified == false && this.IsMouseDown)
      {
        _isClickDisqualified = true;
        this.OnClickDisqualified();
      }
    }

    protected virtual void OnClickDisqualified()
    {
      if(ClickDisqualified != null)
      {
        ClickDisqualified(this);
      }
    }
    /// <summary>
    /// A static event, so one subscription hears disqualified clicks from every control.
    /// </summary>
    public static event Action<iControl> ClickDisqualified;
    public Boolean IsClickDisqualified { get { return _isClickDisqualified; } }
    #endregion DisqualifyClick
    #endregion Mouse and Click Handling
    #endregion iControl Clicks and Mouse Action Methods

    #region Miscellaneous just-about-everything-needs members
    public iControl ClickDelegate = null;
    protected Boolean _isClickDisqualified = false;

    public System.Drawing.Point LocationOffset { get; protected set; }

    protected virtual String _DisplayText
    {
      get { return this.Text; }
    }

    // Text Centering relies on TextRectangle, which must be
    // recomputed every time the Font, Text, TextIndent, Width, TextLineSpacing
    // changes and every time IsTextCentered changes from true to false or false
    // to true.
    protected System.Drawing.Rectangle _textRectangle;

    public Int32 TextIndent = 0;
    // This member is used in extremely few cases, except when it is.
    // Example: the iColorPicker control needs to move its text lower by a few
    // pixels in order for it to appear properly in the middle of a color box.
    // We'll try to avoid using it wherever possible, as it has its performance
    // cost.
    public Int32 TextYOffset = 0;
    // If we set this true, we must use left-alignment for the text because we split the
    // text into lines
    public Boolean IsTextCentered = false;
    public Boolean IsTextFittingDisabled = false;

    // adds the ability to resize a group of controls to fit the largest one in
    // the group (for example, all the buttons in a form).
    internal List<iControl> FontDependents = null;

    public static void SetFontDependencies(List<iControl> depsArgs)
    {
      SetFontDependencies(depsArgs.Count, depsArgs);
    }

    public static void SetFontDependencies(params iControl[] depsArgs)
    {
      SetFontDependencies(depsArgs.Length, depsArgs);
    }

    /// <summary>
    /// Null entries are dropped. Count only presizes the list.
    /// </summary>
    public static void SetFontDependencies(Int32 count, IEnumerable<iControl> depsArgs)
    {
      List<iControl> deps = new List<iControl>(count);
      foreach(iControl ctrl in depsArgs)
      {
        if(ctrl != null)
        {
          deps.Add(ctrl);
        }
      }
      _EnforceFontSizeDependencies(deps);
    }

    /// <summary>
    /// Gives every control in the group the same font: the smallest one at which each control's
    /// text fits, capped at Tahoma32. Groups with fewer than two controls are left alone.
    /// </summary>
    private static void _EnforceFontSizeDependencies(List<iControl> deps)
    {
      if(deps.Count < 2)
      {
        return;
      }
      // find the smallest font that lets every control's text fit
      iFont smallestFont = iFonts.Tahoma32;
      foreach(iControl ctrl in deps)
      {
        // FontDependents is cleared while measuring so the per-control work cannot re-enter the
        // group enforcement.
        ctrl.FontDependents = null;
        ctrl.SetScaledFont();
        if(ctrl.ScaledFont.Size > smallestFont.Size)
        {
          ctrl.ScaledFont = smallestFont;
        }
        ctrl._FindTextRectangle();
        if(ctrl.ScaledFont.Size < smallestFont.Size)
        {
          smallestFont = ctrl.ScaledFont;
        }
      }
      // then apply it to all of them
      foreach(iControl ctrl in deps)
      {
        ctrl.ScaledFont = smallestFont;
        ctrl.FontDependents = deps;
        // Recording the current text keeps the next Draw from seeing a change and enforcing the
        // group a second time.
        ctrl._lastDrawnText = ctrl.Text;
      }
      if(deps[0].Context != null)
      {
        // The redraw request is cleared again here because SetScaledFont and _FindTextRectangle
        // above may have set it.
        deps[0].Context.ReRenderRequested = false;
      }
    }

    /// <summary>
    /// Steps the font down until the text fits the width between TextIndent and RightTextPad and
    /// the frame height, stopping at 8pt or when no smaller size exists. It then caches where the
    /// text goes inside the frame.
    /// </summary>
    internal virtual void _FindTextRectangle()
    {
      if(Font == null)
      {
        return;
      }
      String newText = this._DisplayText;
      System.Drawing.Size tsz = System.Drawing.Size.Empty;
      System.Drawing.Size rsz = System.Drawing.Size.Empty;

      int xPad = TextIndent;

      Boolean done = false;
      Boolean hitFontSmallerSize = false;
      iFont currentFont = this.Font;
      int availableW = Width - TextIndent - RightTextPad;
      while(done == false)
      {
        if(IsTextCentered)
        {
          tsz = currentFont.MeasureText(newText, availableW, TextLineSpacing);
          rsz = tsz;
        }
        else
        {
          // when the text is not centered (like button text) we need to look at
          // the actual width of the rectangle we're drawing it into -- we have
          // to make sure the text fits, including RightTextPad and TextIndent.
          tsz = currentFont.MeasureText(newText, availableW, TextLineSpacing);
          rsz = tsz;
        }

        if(IsTextFittingDisabled)
        {
          done = true;
        }
        else
        {
          done = currentFont.Size <= 8f || (tsz.Width <= availableW && (tsz.Height > Height) == false);
        }

        if(done == false)
        {
          iFont prev = currentFont;
          currentFont = iFonts.GetNextSizeDown(prev);
          hitFontSmallerSize |= (currentFont != prev);
          // If the first step down returns the same font, no smaller size exists, so the loop
          // stops instead of spinning.
          done = (hitFontSmallerSize == false);
        }
      }
      if(hitFontSmallerSize)
      {
        ScaledFont = currentFont;
      }

      // compute where within our rectangle the text fits
      if(rsz.Height > Frame.Height)
      {
        rsz.Height = Frame.Height;
      }
      int yPad = 0;
      if(IsTextVerticallyCentered)
      {
        yPad = (_frame.Height - rsz.Height) / 2;
      }
      yPad += TextYOffset;

      _textRectangle = new System.Drawing.Rectangle(_frame.X + xPad, _frame.Y + yPad,
        availableW, _frame.Height - yPad);
    }

    #endregion

    #region iControl - Press and Hold... functionality

    private static iControl s_ActiveHoldableControl = null;
    private static ITimer s_HoldTimer = null;
    public static Time NextRepeatTime = Time.Zero;
    /// <summary>
    /// HoldCount is -1 between the press and the first repeat; the first repeat makes it 0.
    /// </summary>
    public static Int32 HoldCount = -1;  // 0 the first time, increments every iteration

    static iControl()
    {
      // create the timer, but don't enable it.
      // Whenever it's enabled, it checks for s_ActiveHoldableControl and does
        // nothing if it's null.
      s_HoldTimer = UI.Instance.CreateTimer("ButtonHoldEvents", 40, holdTimer_Tick);
      s_HoldTimer.Enabled = false;
    }

    /// <summary>
    /// Simulates a release at the held control's centre, so its normal mouse-up handling and any
    /// pending click run.
    /// </summary>
    public static void CancelPressAndHold()
    {
      if(s_ActiveHoldableControl != null)
      {
        Log.Warn("CancelPressAndHold() - releases button down: {0}",
          s_ActiveHoldableControl);
        // yes it's complicated, but it does simulate a mouse upness on the
        // s_ActiveHoldableControl control:
        Int32 x = s_ActiveHoldableControl.Left + (s_ActiveHoldableControl.Width >> 1);
        Int32 y = s_ActiveHoldableControl.Top + (s_ActiveHoldableControl.Height >> 1);
        s_ActiveHoldableControl.HandleMouseUp(x, y);
      }
    }

    /// <summary>
    /// Ends the hold when the form is hidden, the finger is up, the control is hidden or holding
    /// has been turned off. It also ends after about 70 repeats (HoldCount 69) as a safety cap.
    /// </summary>
    private static void holdTimer_Tick(Object sender, EventArgs e)
    {
      if(iControl.s_ActiveHoldableControl == null)
      {
        // nothing going on -- so spin off this thread
        return;
      }
      Boolean cancel = false;
      if(iControl.s_ActiveHoldableControl.Context != null)
      {
        IForm form = iControl.s_ActiveHoldableControl.Context as IForm;
        if(form != null && form.Visible == false)
        {
          cancel = true;
        }
      }
      if(cancel == false)
      {
        cancel = iControl.s_ActiveHoldableControl.IsMouseDown == false
          || iControl.s_ActiveHoldableControl.Visible == false
          || iControl.s_ActiveHoldableControl.HeldDownEnabled == false;
      }
      if(cancel == false)
      {
        // safety valve - so that a held-down button auto-releases if the
        // application goes off the rails with the mouse buttons down.
        cancel = (HoldCount >= 69);
      }
      if(cancel)
      {
        iControl.s_ActiveHoldableControl = null;
        return;
      }

      if(Time.ApplicationTime >= iControl.NextRepeatTime)
      {
        iControl.s_ActiveHoldableControl._ProcessHeldDown();
      }
    }

    private void _ProcessHeldDown()
    {
      // Dragging away before the first repeat pushes the next repeat out to MaxTime, so no repeat
      // fires while the finger stays down.
      if(iControl.HoldCount < 0 && _isClickDisqualified)
      {
        // then the user has dragged the finger away from the button without lifting
        // we previously would just release, but the surprise of an iFunctionButton
        // immediately performing the Cancel action is jarring.  We'd rather the 
        // button do nothing and just cancel instead.
        NextRepeatTime = Time.MaxTime;
        return;
      }
      iControl.HoldCount++;
      // Once a repeat has fired, releasing the finger no longer produces a normal click.
      _isClickDisqualified = true;  // the click events doesn't get raised
      if(this.HeldDown != null)
      {
        this.HeldDown(iControl.s_ActiveHoldableControl, iControl.HoldCount);
      }
      if(this.RaiseClickWhenHeldDown)
      {
        this.OnClick(this.Left, this.Top);
      }

      ushort nextInterval = 0;
      if(HoldCount == 0)
      {
        nextInterval = DelayForSecondResponse;
      }
      else if(HoldCount == 1)
      {
        nextInterval = DelayForThirdResponse;
      }
      else
      {
        nextInterval = DelayForSuccessiveResponses;
      }
      // Intervals are added to the scheduled time rather than to now, so repeats do not drift. If
      // ticks fall behind, the next repeat is set 10 ms from now instead of firing a burst.
      NextRepeatTime.Milliseconds += nextInterval;
      if(NextRepeatTime <= Time.ApplicationTime)
      {
        NextRepeatTime.Milliseconds = Time.ApplicationTime.Milliseconds + 10;
      }
    }

    public void ConfigureSlowFirstRepeat()
    {
      DelayForFirstResponse = 600;
    }

    private static void _OnHoldableControlMouseDown(iControl ctrl)
    {
      iControl.HoldCount = -1;
      iControl.s_ActiveHoldableControl = ctrl;
      // First repeat comes DelayForFirstResponse after the press, e.g. 250 ms, or 600 ms after
      // ConfigureSlowFirstRepeat.
      iControl.NextRepeatTime.Milliseconds =
        Time.ApplicationTime.Milliseconds + iControl.s_ActiveHoldableControl.DelayForFirstResponse;
      s_HoldTimer.Enabled = true;
    }

    public Boolean HeldDownEnabled
    {
      get { return this.RaiseClickWhenHeldDown || this.HeldDown != null; }
    }
    public event Action<iControl, Int32> HeldDown;
    public Boolean RaiseClickWhenHeldDown = false;
    #endregion

    #region Layoutable members
    public Int32 Column { get; set; }
    public Int32 Row { get; set; }

    public virtual void Layout(LayoutManager lay)
    {
      this.Left = lay.CurrentX;
      this.Top = lay.CurrentY;
      this.Column = lay.CurrentColumn;
      this.Row = lay.CurrentRow;
      ((IControlParent)lay.Context).AddControl(this);
    }
    #endregion

    #region IHasStyle members

    public String RequestedStyleTag { get; set; }
    public UIStyle_Set Style_Set { get; set; } = null;
    public UIStyle_Set Resolved_Style_Set { get; set; } = null;
    public Boolean EnsureResolved()
    {
      if(StyleParent != null)
      {
        // The style set is re-resolved when the parent re-resolved now or since this control last
        // looked, or when nothing has been resolved yet.
        if(StyleParent.EnsureResolved() || StyleParent.ResolvedVersion > _parentResolvedVersion)
        {
          _resolvedStylesAreDirty = true;
        }
        _parentResolvedVersion = StyleParent.ResolvedVersion;
      }
      if(Resolved_Style_Set == null)
      {
        _resolvedStylesAreDirty = true;
      }
      if(_resolvedStylesAreDirty)
      {
        _resolvedStylesAreDirty = false;
        _DoResolveStyleSet();
        // The version is increased so child controls can tell that this control's styles changed.
        ResolvedVersion += 1;
        return true;
      }
      return false;
    }

    private Boolean _resolvedStylesAreDirty = true;
    private Int32 _parentResolvedVersion = 0;
    public Int32 ResolvedVersion { get; private set; }
    public void InvalidateResolved()
    {
      _resolvedStylesAreDirty = true;
    }
    private void _DoResolveStyleSet()
    {
      if(String.IsNullOrEmpty(RequestedStyleTag))
      {
      }
    }
    #endregion
  }
}
