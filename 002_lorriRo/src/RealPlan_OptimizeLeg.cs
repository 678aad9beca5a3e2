using System;

namespace lorriRo
{
    public partial class RealPlan
    {
        /// <summary>
        /// Plans one leg of both candidate routes, from legStart to legEnd (legStart2 to legEnd2 in
        /// the cheapest route), and moves the leg on to the next real waypoint. The leg is flown
        /// direct at the aircraft's cruise speed: elapsed advances by its time, and both routes
        /// carry its maintenance cost. A leg that needs more fuel than startingFuel reports
        /// failedFindingFuelStop when fuel stops may be searched, so that Find retries it with an
        /// alternate start. endOfBranch is set once the destination has been reached.
        /// </summary>
        private bool _OptimizeLeg(int complexityLevel, Progress progress, FlightPlan fastestRoute, FlightPlan cheapestRoute,
            float startingFuel, float preferFuelStopAmt, ref double elapsed, out bool failedFindingFuelStop,
            ref Waypoint legStart, ref Waypoint legEnd, ref Waypoint legStart2, ref Waypoint legEnd2,
            out string errMsg, out bool endOfBranch, out bool wasBlockedByHydro)
        {
            failedFindingFuelStop = false;
            wasBlockedByHydro = false;
            errMsg = null;
            endOfBranch = false;

            if (legStart == null || legEnd == null || legStart2 == null || legEnd2 == null)
            {
                endOfBranch = true;
                errMsg = "The route has no leg left to plan.";
                return false;
            }
            if (_aircraft.CruiseSpeedKnots <= 0)
            {
                errMsg = "The aircraft profile has no cruise speed.";
                return false;
            }

            Distance dist = legStart.Location.FindDistance(legEnd.Location);
            double hours = dist.InNauticalMiles / _aircraft.CruiseSpeedKnots;
            float fuelNeeded = (float)(hours * _aircraft.FuelBurnRate);
            if (AllowFindFuelStops && fuelNeeded > startingFuel && !legEnd.IsFuelStop)
            {
                failedFindingFuelStop = true;
                errMsg = "Not enough fuel for the leg to " + legEnd.ObjectCodeName + ".";
            }

            elapsed += hours;
            int maintCost = (int)Math.Round(hours * UserSettings.MaintCostCentsHr * 0.01);
            fastestRoute.MaintCost += maintCost;
            cheapestRoute.MaintCost += maintCost;
            fastestRoute.CostEstimateDollars += maintCost;
            cheapestRoute.CostEstimateDollars += maintCost;

            legStart = legEnd;
            legStart2 = legEnd2;
            legEnd = legEnd.NextRealWaypoint;
            legEnd2 = legEnd2.NextRealWaypoint;
            endOfBranch = legEnd == null || legEnd2 == null;
            return true;
        }
    }
}
