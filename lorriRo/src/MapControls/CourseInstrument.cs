/*
 * Shows the current ground track through Geo.NiceDirection, with a "mag" or "true" subtitle chosen
 * by the MagneticBearings setting. Unlike the bearing instrument, it always fills both texts and
 * is always relevant.
 */
using lorriRo.MapControls;
using static lorriRo.Utilities;

namespace lorriRo.MapControls
{
    public class CourseInstrument : InstrumentControl
    {

        public override void GetInstrumentText(ref string text, ref string subText)
        {
            // Uses the persisted course, so a value shows even without a flight plan.
            text = Geo.NiceDirection(CurrentState.PersistentState.CurrentCourse, CurrentState.PersistentState.CurrentLocation, CurrentState.Settings.MagneticBearings);
            if (CurrentState.Settings.MagneticBearings)
            {
                subText = "mag";
            }
            else
            {
                subText = "true";
            }
        }

        public override string InstrumentName
        {
            get
            {
                return "Track";
            }
        }

        public override string LabelText
        {
            get
            {
                return "Track";
            }
        }

        public override bool IsRelevant
        {
            get
            {
                return true;
            }
        }


    }



}
