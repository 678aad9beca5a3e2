namespace lorriRo.MapControls
{
  /// <summary>
  /// Vertical speed from the pressure (air data) source, in feet per minute.
  /// </summary>
  public class VerticalspeedPressure : InstrumentControl
  {
    public override void GetInstrumentText( ref string text, ref string subText )
    {
      var vs = CurrentState.Aircraft.VerticalAirspeedPressure;
      if ( vs.IsValid )
      {
        // Climbs get an explicit "+", as on the GPS vertical speed instrument.
        text = ( ( vs.FPM > 0 ) ? "+" : string.Empty ) + vs.FPM.ToString();
        subText = "fpm";
      }
      else
      {
        text = "---";
      }
    }

    public override string InstrumentName
    {
      get { return "Vertical Speed (Pressure)"; }
    }

    public override string LabelText
    {
      get { return "VertSpd-Prs"; }
    }

    public override bool IsRelevant
    {
      get { return true; }
    }
  }
}
