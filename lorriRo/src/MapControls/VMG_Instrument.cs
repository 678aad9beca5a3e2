/*
 * Shows velocity made good from the current flight data through the shared speed-text formatter,
 * and is offered only when a flight plan with at least one route waypoint exists.
 */
namespace lorriRo.MapControls
{
  public class VMG_Instrument : InstrumentControl
  {
    public override void GetInstrumentText( ref string text, ref string subText )
    {
      GetSpeedText( CurrentState.FlightData.Vmg, ref text, ref subText );
    }

    //------------
    // Control Interface

    public override string InstrumentName
    {
      get { return "VMG"; }
    }

    public override string LabelText
    {
      get { return "VMG"; }
    }

    public override bool IsRelevant
    {
      get { return CurrentState.FlightPlan != null && CurrentState.FlightPlan.Route.Count > 0; }
    }
  }
}
