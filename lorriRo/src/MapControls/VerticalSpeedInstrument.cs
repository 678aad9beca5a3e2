/*
 * Shows GPS vertical speed in feet per minute, or "---" when GPS gives none, and is always
 * relevant.
 */
namespace lorriRo.MapControls
{
  public class VerticalSpeedInstrument : InstrumentControl
  {
    public override void GetInstrumentText( ref string text, ref string subText )
    {
      int? ifpm = CurrentState.Gps.VerticalSpeedFPM;
      if ( ifpm.HasValue )
      {
        // Only climbs get an explicit sign: 500 shows "+500", -300 shows "-300", and 0 shows "0".
        text = ( ( ifpm > 0 ) ? "+" : string.Empty ) + ifpm.ToString();
        subText = "fpm";
      }
      else
      {
        text = "---";
      }
    }

    //------------
    // Control Interface

    public override string InstrumentName
    {
      get { return "VerticalSpeed"; }
    }

    public override string LabelText
    {
      get { return "Vert. Speed"; }
    }

    public override bool IsRelevant
    {
      get { return true; }
    }
  }
}
