/*
 * Shows the aircraft location as two lines, latitude then longitude, from the coordinate's
 * minute-string methods, or "---" with no fix. A click opens the custom location form for that
 * position.
 */
using lorriRo.MapControls;

namespace lorriRo.MapControls
{
    public class CurrentLocationInstrument : InstrumentControl
    {
        public CurrentLocationInstrument()
        {
            // Set in the constructor, before any initialization runs.
            Clickable = true;
        }

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            Coordinate coord = CurrentState.Aircraft.Location;
            if (coord.IsNull)
            {
                text = "---";
            }
            else
            {
                // Instruments narrower than 120 pixels pass 0 to both string methods, and wider
                // ones pass 2.
                if (Size.Width < 120)
                {
                    text = coord.ToLatMinutesStringNoSpaces(0) + "\n" + coord.ToLonMinutesStringNoSpaces(0);
                }
                else
                {
                    text = coord.ToLatMinutesStringNoSpaces(2) + "\n" + coord.ToLonMinutesStringNoSpaces(2);
                }
            }
        }

        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }

        public override string InstrumentName
        {
            get
            {
                return "Current Location";
            }
        }

        public override string LabelText
        {
            get
            {
                return "Current Loc";
            }
        }

        public override void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            base.OnClick(reason, mapControl, x, y);
            // Only the current aircraft location is passed; the other arguments are null or false.
            UI.Instance.CustomLocationForm_Show(null, CurrentState.Aircraft.Location, null, null, false);
        }

    }
}
