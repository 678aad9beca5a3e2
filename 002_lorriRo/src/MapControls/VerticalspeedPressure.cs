namespace lorriRo.MapControls
{
  /// <summary>
  /// Only the name and label are defined here. The text comes from InstrumentControl.
  /// </summary>
  public class VerticalspeedPressure : InstrumentControl
  {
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
