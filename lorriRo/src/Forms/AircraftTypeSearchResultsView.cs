/*
 * Shows aircraft-type search results as selectable rows in a scrolling panel and reports the row
 * the user picks. Each time it is shown it clears the selection, disables Select and rebuilds the
 * rows from SearchResults, moving the entry that matches the current aircraft profile to the top
 * and selecting it. One static ResultRow.SelectedRow holds the selection for all rows, and rows
 * pass their clicks to the form through Context, where clicking the row that is already selected
 * counts as a double-click. The dialog result gives the outcome: OK with SelectedAircraft, Retry
 * to modify the search, or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

using iControl = lorriRo.Controls.iControl;
using iContainerControl = lorriRo.Controls.iContainerControl;
using Keyboard = lorriRo.Controls.Keyboard;
using iTextBox = lorriRo.Controls.iTextBox;
using iButton = lorriRo.Controls.iButton;
using iLabel = lorriRo.Controls.iLabel;

namespace lorriRo.Forms
{
  internal class AircraftTypeSearchResultsView : iForm
  {
    protected iButton BtnModifySearch;
    protected iButton BtnCancel;
    protected iButton BtnSelect;

    /// <summary>
    /// Builds a new view on every call; nothing is cached.
    /// </summary>
    public static AircraftTypeSearchResultsView GetOrCreate(IForm parent)
    {
      return new AircraftTypeSearchResultsView(parent);
    }

    protected AircraftTypeSearchResultsView(IForm owner)
      : base(owner, true)
    {
      OnConstruct();
    }

    public List<FlightPlan.AircraftType.Info> SearchResults
    {
      get;
      set;
    }

    /// <summary>
    /// Comes from the static SelectedRow, so it is null after Modify Search or Cancel, which both
    /// clear it before closing.
    /// </summary>
    public FlightPlan.AircraftType.Info SelectedAircraft
    { get
      { 
        var row = ResultRow.SelectedRow;
        if (row != null)
          return row.Item;
        else
          return null;
      }
    }


    static AircraftTypeSearchResultsView()
    { 
      TextColor = new iColor( iColors.Black, iColors.Gray_Light );
    }

    public static iColor TextColor;
    protected void OnConstruct()
    {
      SetFullSizeFrame();

      // The second column starts 120 pixels along; the value is static, so ResultRow constructors
      // use it too.
      _Col2X    = 120;
      int x     = 10;
      // Only in the non-compact layout is half of the extra width added to the left margin, which
      // centres the content.
      if (Constants.ExtraWidth > 0 && !Constants.IsCompactLayout)
        x += (Constants.ExtraWidth/2);
      

      int w     = Constants.IsCompactLayout ? 146 : 220;
      var rect  = new Rectangle( x, 10, w, iButton.StandardHeight);
      iFont labelFont = iFonts.Tahoma13Bold;
      rect.Y -= 3;
      var labelID = this.AddControl(new iLabel("ID", new Rectangle(x, rect.Y, _Col2X - x - 5, 25), iLabel.AutoSizeOption.None, iFonts.Tahoma13Bold, null, TextColor));

      var labelModels = this.AddControl(new iLabel("Manufacturer: Models", new Rectangle(x + _Col2X, rect.Y, _ModelColumnWidth, 25), iLabel.AutoSizeOption.None, iFonts.Tahoma13Bold, null, TextColor));
      iControl.SetFontDependencies( labelID, labelModels);

      rect.Y += 28;
      // Panel width is the screen width less twice the left margin, leaving the same margin on
      // both sides.
      x = Constants.Width - 2*rect.X;
      // Leaves 104 pixels (compact) or 124 pixels of form height outside the panel for the header
      // and button row.
      int lsy = this.Height - (Constants.IsCompactLayout ? 80+24 : 80+44);
      MainScrollPanel = new lorriRo.Controls.ScrollablePanel(this, rect.X, rect.Y, x, lsy, false, true);
      // Static, so each ResultRow created afterwards sizes its model label from this value and
      // uses it to decide when to make the row taller.
      _ModelColumnWidth = MainScrollPanel.Width - _Col2X - 7;

      // Add a scroll rectangle:
      var r0 = new Rectangle( rect.X-1, rect.Y-2, MainScrollPanel.Width+42-1, MainScrollPanel.Height + 4 );
      var rsr = this.AddControl( new lorriRo.Controls.iPanel( r0 ) );
      rsr.BorderPen = iPens.Black;

      rect.Y += MainScrollPanel.Height + 10;

      // Button widths from a 220 pixel base: Modify Search 240, then Cancel and Select 210 each.
      rect.Width += 20;

      BtnModifySearch = this.AddControl( new iButton( "Modify Search", rect ) );
      BtnModifySearch.Click += BtnModifySearch_Click;
      // Each button starts 10 pixels after the previous one's right edge.
      rect.X += rect.Width + 10;

      rect.Width -= 30;
      BtnCancel   = this.AddControl(new iButton("Cancel", rect));
      BtnCancel.Click += BtnCancel_Click;
      rect.X += rect.Width + 10;
      
      BtnSelect   = this.AddControl( new iButton( "Select", rect ) { Highlighted=true } );
      BtnSelect.Click += BtnSelect_Click;
      rect.X += rect.Width + 10;

      iControl.SetFontDependencies( BtnModifySearch, BtnCancel, BtnSelect );

      _OnConstruct();

    }

    void BtnModifySearch_Click(iControl ctrl, Point mouseLoc)
    {
      // Retry tells the caller to reopen the search; the static selection is cleared because it
      // would otherwise outlive this form.
      this.iDialogResult = iDialogResult.Retry;
      ResultRow.SelectedRow = null;
      this.Close();
    }

    void BtnCancel_Click(iControl ctrl, Point mouseLoc)
    {
      this.iDialogResult = iDialogResult.Cancel;
      ResultRow.SelectedRow = null;
      this.Close();
    }

   void BtnSelect_Click(iControl ctrl, Point mouseLoc)
    {
      _OnSelectRow();
    }

    void _OnSelectRow()
    {
      // Nothing happens without a selection.
      if (SelectedAircraft == null)
        return;

      this.iDialogResult = iDialogResult.OK;
      this.Close();
    }


    protected override bool _OnShowing()
    { 
      CurrentState.AppForm.CenterAndMaximizeChildForm(this);
      _needsToBindFormData = true;
      _bindFormDataNow = false;
      // The static selection is cleared so a row from an earlier showing stays unselected;
      // BindFormData may then select the matching row.
      ResultRow.SelectedRow = null;
      // Select stays disabled until a row is clicked, even when BindFormData has already selected
      // the current type.
      BtnSelect.Enabled = false;
      bool ret = base._OnShowing();

      CloseCompetingForms(SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance);

      BindFormData();
      this.MainScrollPanel.Draw( "AircraftTypeSearchResultsView.Initialize()" );
      // Reports true whatever the base returned.
      return true;
    }

    protected override void OnControlMouseUp(iControl control, int mouseX, int mouseY)
    {
      this.MainScrollPanel.RequestRefresh();
      base.OnControlMouseUp (control, mouseX, mouseY);
    }

    protected override void OnControlClick(iControl control, int mouseX, int mouseY)
    {
      base.OnControlClick (control, mouseX, mouseY);

      var irow = control as ResultRow;
      if (irow != null)
      {
        // The row calls this before setting its own IsSelected, so SelectedRow still holds the
        // earlier selection; equality means the same row was clicked twice.
        if ( irow == ResultRow.SelectedRow)
        { 
          // Double-Click.
          _OnSelectRow();
          return;
        }
        this.BtnSelect.Enabled = true;
        DrawnPanel.Draw( "Details Updated");  
      }
    }


    
    void BindFormData()
    { 
      try
      {
        this.SuspendLayout();
        this.MainScrollPanel.ClearControls();

        int i = 0;
        ResultRow row = null;
        int y = 2;
        var curType = AircraftProfile.Current.AircraftDescription;
        FlightPlan.AircraftType.Info equalTyped = null;
        // Only the first match with the current aircraft description is moved.
        foreach ( var at in this.SearchResults)
        {
          if ( at.IsEqualTo( curType) )
          {
            equalTyped = at;
            break;
          }
        }
        if ( equalTyped != null)
        {
          // Reorders the list in place, e.g. [A, B, C] with C matching becomes [C, A, B].
          this.SearchResults.Remove( equalTyped );
          this.SearchResults.Insert( 0, equalTyped );
          
        }

        // Fill the ScrollPanel..
        foreach ( var w in this.SearchResults )
        {
          row = ResultRow.Create( w, i);
          row.Context = this;
          row.Top = y;
          // Setting IsSelected also plays the click sound and recolours the text; if several
          // entries match, the last one ends up selected.
          if ( w.IsEqualTo(curType) )
            row.IsSelected = true;
          i++;
          // Rows are stacked from y = 2, each placed directly below the previous one's height.
          y += row.Height;
          this.MainScrollPanel.AddDrawnControl( row );
        }
      }
      finally
      {
        // In finally so layout resumes even if building a row throws.
        this.ResumeLayout();
      }
      CurrentState.AviationMap.SetMapChanged( "OSRV.BindData");
      this.MainScrollPanel.Invalidate();
    }


    /// <summary>
    /// One clickable result row with an ID label and a manufacturer-and-model label, sized from the
    /// static column values set by the view.
    /// </summary>
    public class ResultRow : iContainerControl
    { 
      iLabel    LblIDType;
      iLabel    LblModels;
      static iFont _fontRegular;
      static iFont _fontBold;

      public static ResultRow Create( FlightPlan.AircraftType.Info item, int index )
      { 
        return new ResultRow(item, index);
      }

      public FlightPlan.AircraftType.Info Item { get; private set; }
      protected ResultRow(FlightPlan.AircraftType.Info item, int index )
      {
        this.Item = item;
        this.IsClickable = true;
        this.IsClickSoundEnabled = false;

        int h = (int)(iFonts.FontSizeFactor * (Constants.IsCompactLayout ? 50 : 64));
        this.Init( null, null, new Rectangle( 1,1, 238, h ), null, null  );
        int y = 4;
        int lh = (int)(iFonts.FontSizeFactor * (iFonts.IsLayoutEnlarged ? 50 : 40));
        this.TextColor = new iColor( iColors.Black, iColors.Gray);
        // bc is the last brush index; index % (2*bc) folded back above bc walks the brushes up and
        // down, so with two brushes rows alternate 0,1,0,1 and with three they go 0,1,2,1,0.
        var bc = s_BackgroundBrushes.Length - 1;
        var bci = index % ( 2*bc);
        if ( bci > bc)
          bci =2*bc - bci;
        this.BackgroundBrush = s_BackgroundBrushes[bci];
        
        var mfw = iFonts.GetSizedFont(_fontBold).MeasureText( item.Model ).Width;
        // A model wider than its column makes the row taller by (width ratio)^0.7, e.g. 400
        // against 200 gives 2^0.7 ≈ 1.62, so a 40 pixel line becomes 65.
        if ( mfw > _ModelColumnWidth)
        { 
          var r = System.Math.Pow( (double)mfw/_ModelColumnWidth, 0.7);
          lh = (int)System.Math.Round( lh * r);
        }

        // Item #.
        LblIDType = this.AddLabel( new iLabel(item.ICAOCode, new Rectangle(0, y, _Col2X-10, lh), iLabel.AutoSizeOption.ShrinkFontToFit, _fontBold, null, TextColor));

        // Text
        string model = item.Manufacturer == "n/a" || string.IsNullOrEmpty(item.Manufacturer) ? item.Model : item.Manufacturer + " " + item.Model;
        if (item.IsHELO)
          model += " (HELO)";
        LblModels = this.AddLabel( new iLabel(model, new Rectangle(_Col2X, y, _ModelColumnWidth, lh), iLabel.AutoSizeOption.None, _fontBold, null, TextColor));
        this.Width = _Col2X + _ModelColumnWidth;
        // Final height is the line height plus 4 pixels above and below.
        this.Height = lh + 2*y;
      }

      static ResultRow()
      { 
        OutlinePen = new iPen( new iColor( iColors.Black, iColors.Gray) );
        s_BackgroundBrushes = new iBrush[] { iBrush.Create(iColor.FromGreyscale( 232, 27) ),
                                             iBrush.Create( iColor.FromGreyscale(212, 12) ) };
        TextColor_Selected = new iColor( iColors.White, iColors.Gray_Light);
        BackgroundBrush_Selected = iBrush.Create(new iColor( iColors.Blue_Darker, iColors.Blue_Darker) );
        BackgroundBrush_MouseDown = iBrushes.Gray_Dark;
        TextColor_MouseDown = new iColor( iColors.White, iColors.Gray_Lighter2 );
        SelectedRow = null;
        _fontRegular = iFonts.Tahoma12;
        _fontBold    = iFonts.Tahoma12Bold;
      }

      protected override void OnClick( int x, int y )
      {
        // The form sees the click before IsSelected is set, which lets it spot a second click on
        // the selected row.
        base.OnClick( x, y );
        if ( this.Context != null)
        { 
          this.Context.OnControlClick( this, x, y);
        }
        this.IsSelected = true;
      }

      protected override void OnMouseDown( int x, int y )
      {
        _SetFontColor( TextColor_MouseDown );
        base.OnMouseDown (x, y);
      }

      protected override void OnMouseUp( int x, int y )
      { 
        base.OnMouseUp( x, y );
        // A selected row keeps its selected text colour after release instead of reverting.
        if ( this.IsSelected)
          return;
        _SetFontColor( TextColor );
      }

      protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
      {
        Rectangle    r = new Rectangle( x + _frame.Left, y + _frame.Top, _frame.Width, _frame.Height);
        // Selected wins over mouse-down, which wins over the alternating background; the outline
        // and then child labels are drawn over the fill.
        if ( this.IsSelected )
          g.FillRectangle( BackgroundBrush_Selected, r );
        else if ( this.IsMouseDown )
          g.FillRectangle( BackgroundBrush_MouseDown, r );
        else 
          g.FillRectangle( this.BackgroundBrush, r);
        g.DrawRectangle( OutlinePen, r );
        base.OnDraw( g, bitmap, x, y );
      }

      
      // Selected State:
      public bool IsSelected
      { 
        get 
        { 
          return SelectedRow == this;
        }
        // Selecting resets the previous row's text colour, takes over the shared selection and
        // plays a click; clearing only empties the selection if this row held it.
        set 
        { 
          if ( value)
          { 
            if ( SelectedRow != null && SelectedRow != this)
              SelectedRow._SetFontColor( TextColor );
            SelectedRow = this;
            Platform.Instance.PlayClick();
          }
          else if ( SelectedRow == this)
            SelectedRow = null;
          
          var tc = value ? TextColor_Selected : TextColor;
          this._SetFontColor( tc );
        }
      }
      /// <summary>
      /// Static, so one selection is shared by every row in every view and stays set until cleared.
      /// </summary>
      internal static ResultRow SelectedRow = null;

      private void _SetFontColor( iColor textColor )
      { 
        _SetFontColor( textColor, this.LblIDType, this.LblModels );
      }
      private void _SetFontColor( iColor textColor, params iLabel[] labels)
      { 
        foreach ( var l in labels)
        { 
          if (l != null)
            l.TextColor = textColor;
        }
      }

      public static iPen OutlinePen;
      private static iBrush[] s_BackgroundBrushes;
      public static iColor TextColor_Selected;
      public static iBrush BackgroundBrush_Selected;
      public static iBrush BackgroundBrush_MouseDown;
      public static iColor TextColor_MouseDown;
    }

    /// <summary>
    /// Static layout values set by the view's OnConstruct and read by every ResultRow.
    /// </summary>
    protected static int _ModelColumnWidth;
    protected static int _Col2X;
  }
}
