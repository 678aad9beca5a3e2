/*
 * Shows the current time as hours and minutes, formatted with the application's date-time
 * formatter. It is always relevant and sets no subtext.
 */
#region Using directives


#endregion

namespace lorriRo.MapControls
{
  public class TimeInstrument : InstrumentControl
  {
    public override void GetInstrumentText( ref string text, ref string subText )
    {
      text = Time.Now.ToString( "HH:mm", CurrentState.DateTimeFormatter );
    }

    //------------
    // Control Interface

    public override string InstrumentName
    {
      get { return "Time"; }
    }

    public override string LabelText
    {
      get { return "Time"; }
    }

    public override bool IsRelevant
    {
      get { return true; }
    }
  }
}
