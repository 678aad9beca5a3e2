/*
 * Builds info forms as a scrolling panel of label/data rows, with a close button and a close key
 * on the panel. OnConstruct hooks the panel's close key and captures the base and scaled fonts,
 * then calls _OnConstruct. Each time the form is shown, it drops any context image and forces a
 * layout refresh, which runs the overridable BuildPresentationData. It then restores _formSize,
 * centres itself on the owner and draws the panel. Subclasses stack rows with AddDataRow, each
 * placed one pixel below the last constructed control, and add buttons with AddTallButton, whose
 * next position comes from _GetNextButtonLocation.
 */
namespace lorriRo.Forms;

using System;
using System.Drawing;
using System.Linq;
using lorriRo;
using lorriRo.Controls;

/// <summary>
/// Base class for form with a main scrolling panel, and a close button at the bottom.
/// </summary>
internal class BaseInfoForm : iForm
{
    /// <summary>
    /// <b>DO NOT USE INFO FONT FOR MAKING A LABEL! Use <see cref="BaseInfoForm.LabelFont"/> instead.</b>
    ///</summary>
    protected iFont InfoFont = iFonts.Tahoma14Bold;
    /// <summary>
    /// OnConstruct copies these into the _base fields and derives the _scaled fields from them, so
    /// a subclass must replace them before OnConstruct runs for the change to take effect.
    /// </summary>
    protected iFont LabelFont = iFonts.Tahoma13;
    protected iFont HeaderFont = iFonts.Tahoma16Bold;

    protected iLabel LblName;

    protected iPictureBox ContextPictureBox;

    protected iButton BtnClose;
    protected int _btnWidth = 150;
    protected int _btnHeight = 60;

    /// <summary>
    /// CreateLiteLabelPair uses the scaled label and info fonts only to measure text, while the
    /// labels it creates draw with the base fonts.
    /// </summary>
    protected iFont _scaledLabelFont;
    protected iFont _scaledInfoFont;
    protected iFont _scaledHeaderFont;

    protected iFont _baseLabelFont;
    protected iFont _baseInfoFont;
    protected iFont _baseHeaderFont;

    /// <summary>
    /// Zero (the default) means LabelWidth computes its width from the layout mode; any positive
    /// value set through the property wins.
    /// </summary>
    private int _labelWidth;
    private bool _hasLayoutBeenRefreshed;
    private bool _allowAutoDispose;

    /// <summary>
    /// AddDataRow returns the left label, so the data label of the most recent row is kept here for
    /// callers that need it.
    /// </summary>
    protected iLabel _lastRightLabelCreated;

    protected iControl AddScrollCtrl(iControl label) => MainScrollPanel.AddDrawnControl(label);
    /// <summary>
    /// For example, a ButtonFontSizeFactor of 1.25 and a panel row height of 40 give 50.
    /// </summary>
    protected int StandardRowHeight => (int)Math.Round(iFonts.ButtonFontSizeFactor * MainScrollPanel.StandardRowHeight);

    protected int LabelWidth
    {
        get
        {
            if (_labelWidth > 0) return _labelWidth;
            // Compact layout gives 96 (115 enlarged) for WeatherInfoDisplay and 110 (132) for
            // other forms; any other layout gives 162 (202).
            if (Constants.IsCompactLayout)
            {
                if (this is WeatherInfoDisplay) return iFonts.IsLayoutEnlarged ? 115 : 96;
                return iFonts.IsLayoutEnlarged ? 132 : 110;
            }
            return iFonts.IsLayoutEnlarged ? 202 : 162;
        }
        set => _labelWidth = value;
    }

    /// <summary>
    /// For example, a panel 480 wide with the default 162 label width leaves 318 for data.
    /// </summary>
    protected int TextWidth => MainScrollPanel.Width - LabelWidth;

    public static readonly iBrush LabelBackgroundBrush = iBrush.Create(iColors.UI.InfoForms.LabelBackground);
    public static readonly iBrush DataBackgroundBrush = iBrush.Create(iColors.UI.InfoForms.DataBackground);
    public static readonly iColor LabelTextColor = iColors.UI.InfoForms.LabelText;
    public static readonly iColor DataTextColor = iColors.UI.InfoForms.DataText;
    public static readonly iBrush HeaderBackgroundBrush = iBrush.Create(iColors.UI.InfoForms.HeaderBackground);
    public static readonly iColor HeaderTextColor = iColors.UI.InfoForms.HeaderText;

    protected BaseInfoForm(IForm owner, bool allowAutoDispose) : base(false)
    {
        _allowAutoDispose = allowAutoDispose;
        // A null owner falls back to the application form, so Owner is never null when _OnShowing
        // centres the form on it.
        if (owner != null) Owner = owner;
        else Owner = CurrentState.AppForm;
    }

    protected BaseInfoForm() : this(null, true) { }

    /// <summary>
    /// The fonts are captured before _OnConstruct so that rows created during subclass construction
    /// find the scaled fonts set; the close key is hooked only if MainScrollPanel already exists at
    /// this point.
    /// </summary>
    protected virtual void OnConstruct()
    {
        HookEvents();

        _baseInfoFont = InfoFont;
        _baseLabelFont = LabelFont;
        _baseHeaderFont = HeaderFont;

        _scaledInfoFont = iFonts.GetSizedFont(InfoFont);
        _scaledLabelFont = iFonts.GetSizedFont(LabelFont);
        _scaledHeaderFont = iFonts.GetSizedFont(HeaderFont);

        _OnConstruct();
    }


    protected override void Dispose(bool disposing)
    {
        if (ContextPictureBox != null && ContextPictureBox.Image != null)
            ContextPictureBox.Image.Dispose();
        base.Dispose(disposing);
    }


    protected void DrawForm_OnPaint()
    {
        if (MainScrollPanel is { }) MainScrollPanel.Draw("BaseDialogForm.DrawForm");
    }

    protected virtual void BtnClose_Click(iControl button, Point clickPoint)
    {
        Close();
    }

    protected override void _OnClosed()
    {
        base._OnClosed();
        _hasLayoutBeenRefreshed = false;
    }

    protected override bool _OnShowing()
    {
        try
        {
            // Any image left from a previous showing is disposed and cleared; a failure here is
            // logged and showing continues.
            if (ContextPictureBox != null && ContextPictureBox.Image != null && ContextPictureBox.Image != null)
            {
                ContextPictureBox.Image.Dispose();
                ContextPictureBox.Image = null;
            }

            Invalidate();
            Focus();
        }
        catch (Exception ex)
        {
            Log.WarnLimited("_BaseForm.OnOpenOrShown() - failed with exception: {0}, {1}", this, ex);
        }

        // The surface is initialised first because the forced refresh below draws DrawnPanel
        // straight away.
        DrawnPanel.EnsureSurfaceInitialized();
        RefreshLayout(true);
        // The stored size is restored only when its height is at least 50 and it differs from the
        // current client size.
        if (_formSize.Height >= 50 && ClientSize != _formSize) ClientSize = _formSize;

        // position at center of owner form
        Owner.CenterChildForm(this);

        if (MainScrollPanel is not null)
        {
            MainScrollPanel.Draw("BaseDialogForm.OnOpenedOrShown");
        }
        return base._OnShowing();
    }

    /// <summary>
    /// A null entry is skipped, and an exception closing one form is logged without stopping the
    /// others.
    /// </summary>
    protected void CloseCompetingForms(params iForm[] forms)
    {
        foreach (iForm form in forms)
        {
            if (form is not null)
            {
                try
                {
                    form.Close();
                }
                catch (Exception ex)
                {
                    Log.Error("Error occurred when forcing competing form to close: {0}, {1}, {2}", Name, form.Name, ex);
                }
            }
        }
    }

    protected iButton AddTallButton(string text, ref int x, ref int y, ref int btnIndex, Action<iControl, Point> clickHandler)
    {
        // The index is incremented before the button is created, so the first button passes 1 to
        // _GetNextButtonLocation.
        btnIndex++;
        // In landscape mode, line breaks become spaces, so "Save\nAll" shows as "Save All".
        if (Constants.IsLandscapeMode && text.Contains("\n"))
            text = text.Replace("\n", " ");

        iButton button = new(text, new Rectangle(x, y, _btnWidth, _btnHeight));
        button.Click += clickHandler;
        this.AddControl(button);

        // The base implementation leaves x and y unchanged, so without an override every button
        // lands on the same spot.
        _GetNextButtonLocation(ref x, ref y, ref btnIndex);
        return button;
    }

    /// <summary>
    /// Overload this to manage how the current button is layed out on the form.
    /// </summary>
    protected virtual void _GetNextButtonLocation(ref int x, ref int y, ref int btnIndex) { }

    public void RefreshLayout()
    {
        RefreshLayout(false);
    }

    public void RefreshLayout(bool forced)
    {
        // A hidden form is skipped unless forced; a forced refresh also redraws DrawnPanel at
        // once.
        if (!Visible && !forced) return;
        _hasLayoutBeenRefreshed = true;

        MainScrollPanel.RefreshLayout(forced);
        // The shared bottommost marker is cleared before BuildPresentationData lets the subclass
        // rebuild its rows.
        iControl.BottommostControl = null;

        BuildPresentationData();

        MainScrollPanel.Invalidate();
        if (forced) DrawnPanel.Draw("Parent.RefreshLayout");
    }

    protected virtual void BuildPresentationData() { }


    private void HookEvents()
    {
        if (MainScrollPanel is { }) MainScrollPanel.CloseKeyPressed += MainPanel_CloseKeyPressed;
    }

    protected override void OnDisposed()
    {
        base.OnDisposed();
        if (MainScrollPanel is { }) MainScrollPanel.CloseKeyPressed -= MainPanel_CloseKeyPressed;
    }


    protected void BtnBigger_Click(iControl button, Point clickPoint)
    {
        // The layout is rebuilt only when the font size actually changed by one step.
        if (Fonts.AdjustUserSelectedSize(1)) RefreshLayout(true);
    }

    protected void BtnSmaller_Click(iControl button, Point clickPoint)
    {
        if (Fonts.AdjustUserSelectedSize(-1)) RefreshLayout(true);
    }

    private void MainPanel_CloseKeyPressed()
    {
        // The close key takes the same path as the close button, so OnCloseButtonPressed runs
        // before the form closes.
        CloseButton_MouseDown(BtnClose);
    }

    protected void CloseButton_MouseDown(iControl control)
    {
        OnCloseButtonPressed();
        this.Close();
    }

    protected virtual void OnCloseButtonPressed() { }

    /// <summary>
    /// These overloads default to x 0, y one pixel below the last constructed control, the standard
    /// label and text widths, no shrinkage and no extra height.
    /// </summary>
    protected iLabel AddDataRow(string label, string data, int boostHeight)
    {
        return AddDataRow(label, data, false, 0,
            iControl.BottomOfLastControlConstructed + 1, LabelWidth, TextWidth, boostHeight);
    }

    protected iLabel AddDataRow(string label, string data)
    {
        return AddDataRow(label, data, false, 0,
            iControl.BottomOfLastControlConstructed + 1, LabelWidth, TextWidth);
    }

    protected iLabel AddDataRow(string label, string data, bool allowTextShrinkage)
    {
        return AddDataRow(label, data, allowTextShrinkage, 0,
            iControl.BottomOfLastControlConstructed + 1, LabelWidth, TextWidth);
    }

    protected iLabel AddDataRow(string label, string data, bool allowTextShrinkage, int startX, int startY, int labelAreaWidth, int dataAreaWidth)
    {
        return AddDataRow(label, data, allowTextShrinkage, startX, startY, labelAreaWidth, dataAreaWidth, 0);
    }

    protected iLabel AddDataRow(string label, string data, bool allowTextShrinkage, int startX, int startY, int labelAreaWidth, int dataAreaWidth, int boostHeight)
    {
        iLabel[] labels = CreateLiteLabelPair(label, data, allowTextShrinkage, startX, startY, labelAreaWidth, dataAreaWidth, boostHeight);

        // Both labels go into the scroll panel.
        foreach (var toAdd in labels) AddScrollCtrl(toAdd);

        _lastRightLabelCreated = labels[1];
        return labels[0];
    }

    public iLabel[] CreateLiteLabelPair(string labelText, string infoText, bool allowTextShrinkage, int startX, int startY,
        int labelAreaWidth, int dataAreaWidth, int boostHeight)
    {
        // Empty text becomes a single space so that measuring still yields a line height.
        if (string.IsNullOrEmpty(labelText)) labelText = " ";
        if (string.IsNullOrEmpty(infoText)) infoText = " ";

        // Each text is measured against its area width less 10.
        Size infoSize = _scaledInfoFont.MeasureText(infoText, dataAreaWidth - 10);
        Size labelSize = _scaledLabelFont.MeasureText(labelText, labelAreaWidth - 10);

        // Both labels share the taller height plus 4, so the row lines up; for example, data 36
        // high, a label 18 high and a boost of 0 give 40.
        int height = Math.Max(infoSize.Height, labelSize.Height) + 4;
        height += boostHeight;

        iLabel label = new(labelText, new Rectangle(startX, startY, labelAreaWidth, height), 5, _baseLabelFont, LabelBackgroundBrush, LabelTextColor);
        // The data label starts where the label area ends, and both labels pass 5 as their fourth
        // argument.
        iLabel text = new(infoText, new Rectangle(startX + labelAreaWidth, startY, dataAreaWidth, height), 5, _baseInfoFont, DataBackgroundBrush, DataTextColor);

        return new[] { label, text };
    }
}
