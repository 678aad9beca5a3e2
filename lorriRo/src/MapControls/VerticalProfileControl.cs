/*
 * Draws the vertical profile image into an overlay bitmap through a VerticalProfileRenderer, and
 * opens or closes the full vertical profile view when clicked. InitializeControl sizes the control
 * and builds the renderer and overlay. Render then redraws only when _IsTimeToRender approves it
 * (dirty view, changed course, size or selection, or enough elapsed time), or when the
 * mouse-pressed state flips.
 */
#region Using directives

using System.Drawing;
using System.Collections.Generic;


using lorriRo.Elevations;

#endregion

namespace lorriRo.MapControls
{
  public class VerticalProfileControl : InstrumentControl
  {
    public static VerticalProfileControl Instance { get; private set; }


    private VerticalProfileRenderer _renderer;
    private ImageLayerManager.ImageLayer _mainOverlay;
    private Angle _lastCourseQueried = Angle.FromRadians( 7.0 );
    private Angle _currentCourse;
    /// <summary>
    /// Starts at the minimum time so the first time delta is large enough to pass every interval
    /// check.
    /// </summary>
    private Time _timeOfLastQuery = Time.MinimumValue;
    private VerticalProfileRenderer.SizeRatingType _lastRenderSize;
    private bool _wasSelectedOnLastRender;
    private bool _wasMouseDown;

    public override int MaxSize
    {
      get
      {
        // Highest valid index into ControlSizes. Info.Size is clamped to 0..MaxSize before it
        // indexes that array.
        return VerticalProfileRenderer.ControlSizes.Length - 1;
      }
    }

    public override void InitializeControl()
    {
      SupportsOpacity = false;
      VerticalProfileControl.Instance = this;
      MeasureRenderTime = true;

      // Constrain
      Info.Size = MathUtil.Clamp( Info.Size, 0, MaxSize );

      // Configure...
      Size = VerticalProfileRenderer.ControlSizes[ Info.Size ];

      // Update every ~1.2 seconds - 0.5miles/sec
      ForcedRefreshMills = 1200;

      // The size index is cast straight to the size rating, so each rating's value is its
      // ControlSizes index.
      var sizeRating = (VerticalProfileRenderer.SizeRatingType)Info.Size;

      // The renderer and overlay are rebuilt only when the size rating changes. The old overlay is
      // removed from both the image manager and the overlay list before the new one is added;
      // otherwise the existing overlays are shown again.
      if ( _renderer == null || _renderer.SizeRating != sizeRating )
      {
        _renderer = new VerticalProfileRenderer(RouteData.RouteType.CurrentProjection, Size, sizeRating, 0 );
        _renderer.MinMaxElevation = Altitude.FromFeet( 5000 );

        AlphaBitmap alphaBitmap = _renderer.FinalAlphaImage;
        alphaBitmap.TransparentColor = Color.FromArgb( 255, 255, 255 );
        alphaBitmap.UsesTransparentColor = false;

        if ( _mainOverlay != null )
        {
          Container.ImageManager.RemoveOverlay( _mainOverlay );
          Overlays.Remove( _mainOverlay );
        }
        _mainOverlay = AddOverlay( "TerrainProfile:" + Name,
                                 alphaBitmap, 255, Location.X, Location.Y );
      }
      else
      {
        ShowOverlays();
      }
    }

    public override bool Visible
    {
      get { return base.Visible; }
      set
      {
        if ( value != base.Visible )
        {
          base.Visible = value;
        }
      }
    }
    public override void OnClick( string reason, MapControl mapControl, int x, int y )
    {
      // Clicks do nothing while instruments are being configured. Otherwise a click closes the
      // profile view if it is showing, or opens it.
      if ( CurrentState.InstConfigMode ) return;

      // if form is already showing, then toggle off
      if ( UI.Instance.VerticalProfileView_ActiveInstance != null
          && UI.Instance.VerticalProfileView_ActiveInstance.Visible )
      {
        UI.Instance.VerticalProfileView_ActiveInstance.Close();
        return;
      }

      UI.Instance.VerticalProfileView_Show( CurrentState.AppForm );
    }

    private bool _IsTimeToRender()
    {
      Time currentTime = Time.ApplicationTime;
      Time timeDelta = currentTime - _timeOfLastQuery;

      // If view has been marked as stale then always refresh on demand...
      if ( !IsDirty )
      {
        bool hasMovedMoreThanFourDegrees = false;
        // See if our track has changed meaningfully...
        if ( CurrentState.Gps.Course.HasValue )
        {
          _currentCourse = CurrentState.Gps.Course.Value;

          Angle moveAmount = Angle.FromBaseUnits( _lastCourseQueried.BaseUnits - _currentCourse.BaseUnits );
          if ( moveAmount.BaseUnits < 0 )
            moveAmount.BaseUnits = -moveAmount.BaseUnits;

          // 4 degrees - about 240 knots.
          const int fourDegreesInBaseUnits = 3932160;
          hasMovedMoreThanFourDegrees = moveAmount.BaseUnits >= fourDegreesInBaseUnits;
        }

        // Time decides only when course, size rating and selection are all unchanged; a change in
        // any of them approves a redraw at once.
        if ( !hasMovedMoreThanFourDegrees
           && _renderer.SizeRating == _lastRenderSize
           && IsSelected == _wasSelectedOnLastRender
           )
        {
          Time rangeToRedraw = _renderer.CurrentProjection.Data.TimeSpanCovered;

          // For profiles covering over a minute, the wait is two columns' worth of time, capped at
          // 3000 ms. For example, 600,000 ms over an XMax of 400 gives 3000 ms, while 120,000 ms
          // gives 600 ms and the 1000 ms floor below then applies.
          if ( rangeToRedraw.IsValid && rangeToRedraw.Milliseconds > 60000 )
          {
            // Render more frequently if there's more stuff to display..
            // We can do this because we're caching the background image.
            int refreshAtEasiestThisManyMs = 2 * (int)( rangeToRedraw.Milliseconds / _renderer.XMax );

            const int maxRenderDelayMs = 3000;
            if ( refreshAtEasiestThisManyMs > maxRenderDelayMs )
              refreshAtEasiestThisManyMs = maxRenderDelayMs;

            if ( timeDelta.Milliseconds < refreshAtEasiestThisManyMs )
              return false;
          }

          if ( timeDelta.Milliseconds < 1000 )
            return false;
        }
      }

      // The snapshot is recorded only on approval, so rejected calls keep comparing against the
      // last actual render.
      _wasSelectedOnLastRender = IsSelected;
      _lastRenderSize = _renderer.SizeRating;
      _lastCourseQueried = _currentCourse;
      _timeOfLastQuery = currentTime;
      return true;
    }

    public override void OnMouseDown( MapControl mapControl, int x, int y )
    {
      base.OnMouseDown( mapControl, x, y );
      IsDirty = true;
    }
    public override void OnMouseUp( MapControl mapControl, int x, int y )
    {
      base.OnMouseUp( mapControl, x, y );
      IsDirty = true;
    }

    public override bool Render()
    {
      // Nothing is drawn during the first EFIS update or while the renderer cannot render yet.
      // Past these guards, the selection rectangle is added on every call even when the image is
      // reused, and the call reports true.
      if ( CurrentState.App.IsEfisUpdatingFirstTime )
        return false;

      if ( !_renderer.CanRenderNow )
        return false;

      // A change in the mouse-pressed state also redraws, so the red five-pixel press border
      // appears and clears promptly.
      if ( _IsTimeToRender() || IsMouseDown != _wasMouseDown )
      {
        _wasMouseDown = IsMouseDown;

        _renderer.Render( false, false, true );
        if ( _renderer.CurrentProjection != null )
          _renderer.CurrentProjection.Render();

        iPen pen = IsMouseDown ? iPens.Red_Width5 : iPens.Black;
        _renderer.FinalG.DrawRectangle( pen, 0, 0, Size.Width - 1, Size.Height - 1 );
      }

      AddSelectionRectangle( _renderer.FinalG );

      return true;
    }

    public override void GetInstrumentText( ref string text, ref string subText )
    {
      return;
    }

    public override string InstrumentName
    {
      get { return "Vertical Profile"; }
    }

    public override string LabelText
    {
      // Label is not displayed.  Display indicator will show that the
      // instrument is not valid.
      get { return ""; }
    }

    public override bool IsRelevant
    {
      // Only relevant, if elevations exist.
      get { return Constants.DoesElevationsDataExist; }
    }
  }
}
