/*
 * Builds a flight route through a graph of nodes and picks fuel-stop airports along it. _FindPath
 * runs __FindPath over and over. __FindPath pops the last entry of AllNodes.LeafNodes and expands
 * it until no leaves remain or a final node is popped. _FindPath then takes the end node with the
 * lowest HrsAhead as the path and reseeds leaves around its collision nodes to smooth it.
 * Expansion flows through ProcessPath, AvoidCollisionsToNextNode and _FindFirstTangentVertex,
 * which relink nodes when a faster arrival is found or route around obstructions. _FindFuelStops
 * samples the path backward from the fuel limit, scores nearby priced airports, and keeps those
 * with usable runways.
 */
#define RELEASE
using System;
using System.Diagnostics;
using System.Collections.Generic;

using System.Runtime;
using System.Dynamic;
using lorriRo.Data;

namespace lorriRo
{
    public partial class RealPlan
    {
        public partial class PathFinding
        {
            /// <summary>
            /// Finds candidate fuel-stop airports for a path. Each pass of the outer loop samples
            /// the path backward from the fuel-limit time and collects scored candidates. It then
            /// hands them, sorted, to __FindFuelStops. Between passes it widens the time window,
            /// lowers the score threshold and adds one sample step. Returns null when no stop is
            /// found, when the final node has no predecessor, or when the first search point can't
            /// be placed. The early return inside the loop hands back the current list, which may
            /// be empty rather than null.
            /// </summary>
            List<FuelStopOption> _FindFuelStops(Pathway path)
            {
                var seg = path.FirstNode;
                Coordinate startCoord = seg.Location;
                Coordinate searchCoord;
                long maxCoordUnits = AllNodes.RowSpacing.Feet;

                // Endurance in hours from the fuel at the first node, minus 0.1 hour. For example,
                // 40 units at a burn rate of 10 per hour gives 4.0 - 0.1 = 3.9.
                double hrsPerTank = (seg.FuelRemaining / Aircraft.FuelBurnRate) - 0.1d;
                // Path time at which that endurance runs out. A first node at HrsAhead 0.5 with
                // 3.9 hours of endurance gives 4.4.
                double hrsTarget = seg.HrsAhead + hrsPerTank;
                // Size of each widening step, 30% of the maximum tank time; a 5-hour tank gives
                // 1.5-hour steps.
                double hrsPerStep = 0.3 * RP._maxHrsPerTank;
                // Price tree at the highest detail level; every rectangle search below runs
                // against it.
                var fboTree = FBO.MapData.Instance.GetData(FBO.MapData.DetailLevel.Highest);

                List<FuelStopOption> stops = new List<FuelStopOption>();

                // Width of the time window behind the target. It starts at one step and grows by
                // hrsPerStep after each pass without enough stops.
                double skipHrs = hrsPerStep;

                // Number of backward samples on the first pass; each later pass adds one.
                int maxLoop = 5;
                {
                    // The walk starts at the end of the path and moves toward the start by time.
                    INode curSource = path.FinalSourceNode;
                    Coordinate sourceCoord = curSource.Location;
                    Coordinate lastCoord1 = Coordinate.Null;
                    INode prevNode = curSource.PreviousNode;
                    // A final node with no predecessor means there are no legs to search along.
                    if (prevNode == null)
                    {
                        return null;
                    }
                    // Keeps the target 0.1 hour before the final node's time so the search point
                    // lies on the path. A final HrsAhead of 2.5 with a target of 4.4 becomes 2.4.
                    if (hrsTarget > curSource.HrsAhead)
                    {
                        hrsTarget = curSource.HrsAhead - 0.1d;
                    }

                    // latScale is 2·cos²(latitude) at the final node and scales the longitude part
                    // of the probe offset. At 60° latitude, cos is 0.5, so latScale is 0.5.
                    var cosLat = curSource.Location.Latitude.CosOf();
                    var latScale = 2 * cosLat * cosLat;

                    // Every distance used for scoring is measured from the start of the path.
                    Coordinate farthestCoord = path.FirstNode.Location;
                    bool isCloseToStart = false; // Set to true when the HrsAhead target hits the start of the path.

                    ////////////////////////////
                    // Find the starting search coordinate.
                    double nextTargetHrs = hrsTarget;
                    if (nextTargetHrs > curSource.HrsAhead)
                    {
                        nextTargetHrs = curSource.HrsAhead;
                        searchCoord = curSource.Location;
                    }
                    else
                    if (!GetNodesFromHrsAhead(nextTargetHrs, path, true, ref isCloseToStart,
                            ref curSource, ref prevNode))
                    {
                        // GetNodesFromHrsAhead was called with forceSuccess true, so a false
                        // result here means walking back reached a null source node.
                        return null;
                    }
                    else
                    {
                        // searchCoord is the point on the path at the target time, interpolated
                        // between the two nodes that bracket it. The detour scoring measures each
                        // airport against this point.
                        searchCoord = GetNextSearchPoint(prevNode, curSource, nextTargetHrs);
                    }
                    ////////////////////////////

                    Distance restrictedDist = Utilities.Geo.FindDistance(farthestCoord, searchCoord, false);
                    // Score threshold as a fraction of the direct distance from the start to
                    // searchCoord. Candidates must score at least this much.
                    float minPrice = 0.25f;

                    if (EfficiencyPower > 1)
                    {
                        // With EfficiencyPower above 1, the threshold shrinks by 0.8^(power-1). A
                        // power of 3 gives 0.64, taking 0.25 to 0.16.
                        float mult = (float)Math.Pow(0.8, EfficiencyPower - 1);
                        minPrice *= mult;
                    }

                    // Size of the search rectangle. It is set on the second sample of a pass and
                    // reused by later samples and later passes.
                    Coordinate gridReductionCoord = Coordinate.Null;

                    // Each pass rescans the path with the current window and threshold. It stops
                    // once enough stops are found, or once the window reaches 0.75 hour with any
                    // stop found, or once the window passes _maxHrsPerTank.
                    do
                    {
                        // Minimum score in feet. A direct distance of 300,000 ft at 0.25 gives
                        // 75,000.
                        float restrictedFeet = restrictedDist.Feet * minPrice;
                        // Latest time to sample this pass, stepped back below before use.
                        double maxHrs = hrsTarget + skipHrs;

                        // GetNodesFromHrsAhead moves curSource and prevNode by ref, so each pass
                        // must restart them at the path end.
                        curSource = path.FinalSourceNode;
                        sourceCoord = curSource.Location;
                        prevNode = curSource.PreviousNode;
                        lastCoord1 = Coordinate.Null;
                        List<FBO.DisplayedPrice> searchResults = new List<FBO.DisplayedPrice>();
                        // prices holds only this pass's candidates, while stops builds up across
                        // passes.
                        List<FuelPriceResult> prices = new List<FuelPriceResult>();
                        prices.Clear();

                        // maxHrs drops by half the window once here and once more before each
                        // sample, so the first sample lands exactly on hrsTarget. For target 3.0
                        // and window 1.5, maxHrs goes 4.5, 3.75, then samples at 3.0, 2.25, 1.5,
                        // and so on.
                        double loopHrsBack = 0.5 * skipHrs;
                        maxHrs -= loopHrsBack;

                        for (int loop = 0; loop < maxLoop; loop++)
                        {
                            maxHrs -= loopHrsBack;

                            // Only the first two samples are allowed to clamp at the path start.
                            // Later samples end the pass if the walk runs out of path.
                            if (!GetNodesFromHrsAhead(maxHrs, path, loop <= 1, ref isCloseToStart, ref curSource, ref prevNode))
                            {
                                break;
                            }
                            // Reaching a node with no predecessor ends the whole search with
                            // whatever stops were gathered so far.
                            if (curSource.PreviousNode == null)
                            {
                                return stops;
                            }

                            // Point on the path at this sample's time, found by interpolating
                            // between the bracketing nodes.
                            Coordinate nextCoord = GetNextSearchPoint(prevNode, curSource, maxHrs);

                            // Sample 0 only fixes the first segment end. Airports are searched
                            // from sample 1 on, along the segment between this sample and the
                            // previous one.
                            if (loop > 0)
                            {
                                Coordinate coordCenter = Coordinate.FindMidPoint(nextCoord, sourceCoord);

                                // The rectangle size comes from the first searched segment. The
                                // latitude size in minutes is twice the segment length in nautical
                                // miles, and the longitude size is divided by cos(latitude). A 30
                                // nm segment gives 60 minutes of latitude, and at cos 0.5 that
                                // gives 120 minutes of longitude.
                                if (loop == 1)
                                {
                                    Distance dist2 = nextCoord.FindDistance(sourceCoord);
                                    Coordinate1 latHalf = Coordinate1.FromMinutes(2 * dist2.InNauticalMiles);
                                    Coordinate1 longHalf = Coordinate1.FromBaseUnits((int)(latHalf.BaseUnits / coordCenter.Latitude.CosOf()));
                                    gridReductionCoord = new Coordinate(latHalf, longHalf);

                                    var coord32 = curSource.Location;
                                }

                                // Helper that intersects lines with the current segment running
                                // from nextCoord to sourceCoord.
                                var lineCalc = new MathUtil.DistanceFromLineCalculator(nextCoord, sourceCoord, Coordinate1.FromMinutes(2), true);

                                var coordDiff = sourceCoord - nextCoord;
                                // Offset built from the segment's difference with its components
                                // swapped and one negated, so a probe line through an airport runs
                                // across the segment. The latitude factor 2 and latScale adjust
                                // its shape.
                                Coordinate probeOffset = Coordinate.FromBaseUnits((int)(-coordDiff.Longitude.BaseUnits * latScale), 2 * coordDiff.Latitude.BaseUnits);

                                searchResults.Clear();

                                GeoRectangle searchRect = GeoRectangle.FromCenterAndSize(coordCenter, gridReductionCoord);

                                // Fills searchResults with priced airports inside the rectangle
                                // centred on the segment midpoint.
                                fboTree.Search(searchRect, ref searchResults);

                                // The average price of all results in the rectangle is the
                                // baseline each airport's price is compared with. With no results
                                // this gives NaN, but the loop below then does nothing.
                                int sum = 0;
                                foreach (FBO.DisplayedPrice p in searchResults)
                                {
                                    sum += p.Price;
                                }

                                double avgPrice = (double)sum / (double)searchResults.Count;

                                for (int i = searchResults.Count - 1; i >= 0; i--)
                                {
                                    FBO.DisplayedPrice searchPrice = searchResults[i];

                                    // Airports outside the planning scope are never candidates.
                                    if (!RP.Scope.ContainsCoord(searchPrice.Location))
                                    {
                                        continue;
                                    }

                                    Coordinate probeStart = searchPrice.Location - probeOffset;
                                    Coordinate probeEnd = searchPrice.Location + probeOffset;

                                    IntegerFloats.Scalar10 probeLerp;
                                    // Projects the airport onto the segment by intersecting a
                                    // probe line through it with the segment. The result is then
                                    // turned back into a coordinate along the segment.
                                    var normFromStart = lineCalc.FindIntersectionWithLineSegment(probeStart, probeEnd, out probeLerp);
                                    Coordinate projectedCoord = Coordinate.Lerp(nextCoord, sourceCoord, normFromStart.Value);

                                    Distance projectedDist = Utilities.Geo.FindDistance(farthestCoord, projectedCoord, false);

                                    Distance distA1 = Utilities.Geo.FindDistance(farthestCoord, searchPrice.Location, false);
                                    // An airport at zero distance from the path start is skipped
                                    // when the first node is already a fuel stop.
                                    if (distA1.Feet <= 0 && seg.IsFuelStop)
                                    {
                                        continue;
                                    }

                                    {
                                        // Set by either duplicate check below.
                                        bool isAlreadyInPriceList = false;
                                        float priceCost;
                                        float restrictedPenalty;
                                        float efficiencyPenalty;
                                        float efficiencyWeight;
                                        float efficiencyMult;
                                        float scaledPenalty;
                                        // Distance from the airport to the fuel-limit point; with
                                        // distA1 it forms the route through the airport.
                                        Distance distB1 = Utilities.Geo.FindDistance(searchCoord, searchPrice.Location, false);

                                        // Extra distance for going via the airport, less a fixed
                                        // 6000 ft and floored at zero. With a direct distance of
                                        // 300,000, A 200,000 and B 120,000, this gives 320,000 -
                                        // 300,000 - 6,000 = 14,000.
                                        Distance actualFuelMiles = Distance.FromFeet((distA1.Feet + distB1.Feet) - restrictedDist.Feet - 6000);

                                        if (actualFuelMiles.Feet < 0)
                                        {
                                            actualFuelMiles = Distance.Zero;
                                        }

                                        // The less the detour, the higher this value: 300,000 -
                                        // 14,000 = 286,000 in the example.
                                        restrictedPenalty = restrictedDist.Feet - actualFuelMiles.Feet;
                                        // Ratio of direct distance to the distance via the
                                        // airport: 300,000 / 320,000 = 0.9375.
                                        efficiencyPenalty = (float)restrictedDist.Feet / (float)(distA1.Feet + distB1.Feet);
                                        efficiencyWeight = 1;

                                        if (EfficiencyPower > 1)
                                        {
                                            // eff^(1-power) raises the weight of indirect airports
                                            // as EfficiencyPower grows. Power 2 gives 1/0.9375 ≈
                                            // 1.067.
                                            efficiencyWeight = (float)Math.Pow(efficiencyPenalty, 1 - EfficiencyPower);
                                        }

                                        efficiencyMult =(float) (restrictedPenalty *efficiencyWeight);

                                        // Multiplies by (efficiency × average price / this
                                        // price)^PricePower, so airports cheaper than average
                                        // score higher. With an average of 600, a price of 500 and
                                        // power 1: 0.9375 × 1.2 = 1.125, so 286,000 × 1.125 =
                                        // 321,750.
                                        scaledPenalty = efficiencyMult * (float)Math.Pow(efficiencyPenalty * (avgPrice / searchPrice.Price), PricePower);

                                        // Scales the score by how close the airport is to the
                                        // fuel-limit point: (direct - B) / direct, clamped to
                                        // [0.1, 1]. B = 120,000 gives 0.6, making the score
                                        // 193,050.
                                        float proportion = (float)(restrictedDist.Feet - distB1.Feet) / (float)restrictedDist.Feet;

                                        proportion = (float)MathUtil.Clamp(proportion, 0.1f, 1.0f);

                                        scaledPenalty *= proportion;

                                        // A higher score is better, so scores below the threshold
                                        // are dropped; 193,050 passes a threshold of 75,000.
                                        if (scaledPenalty < restrictedFeet)
                                        {
                                            continue;
                                        }

                                        // Airport code used to match duplicates in both lists.
                                        String5 airportCode = new String5(searchPrice.AirportID);

                                        // Rejects airports already gathered in this pass.
                                        foreach (FuelPriceResult listed in prices)
                                        {
                                            if (listed.AirportCode == airportCode)
                                            {
                                                isAlreadyInPriceList = true;
                                                break;
                                            }
                                        }

                                        if (!isAlreadyInPriceList)
                                        {
                                            // Rejects airports chosen as stops in earlier passes.
                                            foreach (FuelStopOption fs in stops)
                                            {
                                                if (fs.AirportCode == airportCode)
                                                {
                                                    isAlreadyInPriceList = true;
                                                    break;
                                                }
                                            }
                                        }

                                        if (isAlreadyInPriceList)
                                        {
                                            continue;
                                        }

                                        // The airspace test runs only for candidates that passed
                                        // every other check.
                                        if (_IsFuelStopObstructedByAirspace(searchPrice.Location))
                                        {
                                            continue;
                                        }

                                        // The score travels with the price so the candidates can
                                        // be sorted before selection.
                                        FuelPriceResult newResult = new FuelPriceResult((String5)searchPrice.AirportID, searchPrice, scaledPenalty);
                                        prices.Add(newResult);
                                    }

                                }

                                // Ends sampling for this pass once 20 candidates are gathered; the
                                // count is checked after each segment.
                                if (prices.Count >= 20)
                                {
                                    break;
                                }
                            }

                            // The next segment starts where this one ended.
                            sourceCoord = nextCoord;
                        }

                        if (prices.Count > 0)
                        {
                            prices.Sort(); // the most preferred options are lowest in price
                            // Candidates are taken in sorted order, so the sort decides which are
                            // kept when the cap is reached.
                            __FindFuelStops(stops, prices, path.FirstNode.SourceNode, hrsTarget);

                            // Enough stops, alternates included, ends the search.
                            if (stops.Count >= RP._maxFuelStopGuessesWithAlternates)
                            {
                                break;
                            }
                        }


                        // Once the window reaches 0.75 hour, any stop found ends the search. With
                        // a 2.5-hour tank the step is 0.75, so the first pass already qualifies.
                        if(skipHrs >= 0.75 && stops.Count > 0)
                        {
                            break;
                        }

                        // Widen the window, lower the threshold by 20% and sample one more step
                        // before the next pass.
                        skipHrs += hrsPerStep;
                        minPrice *= 0.8f;
                        maxLoop++;

                    } while (skipHrs <= RP._maxHrsPerTank);
                }

                // An empty result is reported as null here.
                if (stops.Count <= 0)
                {
                    return null;
                }

                return stops;
            }

            /// <summary>
            /// Reports whether the airport lies inside an airspace shape whose floor at that spot
            /// is no more than 200 ft above field elevation. Shapes are queried in a 3000 ft
            /// rectangle around the airport, from the minimum altitude up to that 200 ft mark.
            /// </summary>
            bool _IsFuelStopObstructedByAirspace(Coordinate aptLoc)
            {
                Altitude aptAlt = RealPlan.s_elev0.GetElevation(aptLoc);
                Altitude targAlt = aptAlt + Altitude.FromFeet(200);
                GeoRectangle searchRect = new GeoRectangle(aptLoc, Distance.FromFeet(3000));

                var shapes = RP.QueryShapesAtAltitude(Altitude.MinimumAltitude, targAlt, 0, searchRect);
                foreach (Shape s in shapes)
                {
                    // Shapes whose floor at this field elevation is above the 200 ft mark leave
                    // the airport usable.
                    if(s.GetMinMSL(aptAlt) > targAlt)
                    {
                        continue;
                    }

                    if (Shape.IsPointInsideShape(aptLoc, s))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Walks backward along the path until nearNode is at or before hrsAhead, leaving
            /// farNode as the node just after it. For node times 0, 1, 2, 3 starting at 3 with a
            /// target of 1.5, it ends with far at 2 and near at 1. If nearNode is already earlier
            /// than the target, it returns at once. At the path start, forceSuccess sets
            /// isCloseToStart and stops with nearNode still after the target; without it the method
            /// returns false.
            /// </summary>
            public static bool GetNodesFromHrsAhead(double hrsAhead, Pathway path, bool forceSuccess, ref bool isCloseToStart, ref INode farNode, ref INode nearNode)
            {
                if (nearNode.HrsAhead < hrsAhead)
                {
                    if (farNode == null)
                    {
                        // farNode falls back to nearNode so callers always get two nodes to
                        // interpolate between.
                        farNode = nearNode;
                    }
                    return true;
                }

                int index = path.IndexOf(nearNode);

                while (nearNode != null && nearNode.HrsAhead > hrsAhead)
                {
                    if (index <= 0 && forceSuccess)
                    {
                        isCloseToStart = true;
                        break;
                    }
                    if (index <= 0)
                    {
                        return false;
                    }

                    farNode = nearNode;
                    index--;
                    // Steps to the source node of the previous path entry.
                    nearNode = path.Nodes[index].SourceNode;
                }

                if (farNode == null)
                {
                    farNode = nearNode;
                }

                return (nearNode != null);
            }
            /// <summary>
            /// Linear interpolation of position by time between two nodes. For near at 1.0, far at
            /// 2.0 and a target of 1.5, fadeT is 0.5, the midpoint.
            /// </summary>
            public static Coordinate GetNextSearchPoint(INode nearNode, INode farNode, double hrsTarget)
            {
                // Equal times would divide by zero, so the far node's location is used.
                if (nearNode.HrsAhead == farNode.HrsAhead)
                {
                    return farNode.Location;
                }

                double fadeT = (hrsTarget - nearNode.HrsAhead) / (farNode.HrsAhead - nearNode.HrsAhead);

                return Coordinate.Lerp(nearNode.Location, farNode.Location, fadeT);
            }
            /// <summary>
            /// Takes the ranked candidates in order. It skips airports already in the stop list,
            /// adds those with a usable runway, and stops at the stop cap.
            /// </summary>
            void __FindFuelStops(List<FuelStopOption> fuelStops, List<FuelPriceResult> rankedPrices, INode prevNode, double maxHrsAhead)
            {
                Coordinate startCoord = prevNode.Location;

                foreach (FuelPriceResult result in rankedPrices)
                {
                    String5 airportCode;
                    bool isAlreadyInStopList = false;

                    var dp = result.Price;
                    airportCode = (String5)dp.AirportID;

                    foreach (FuelStopOption fs in fuelStops)
                    {
                        // Codes are matched by EncodedValue.
                        if (fs.AirportCode.EncodedValue == airportCode.EncodedValue)
                        {
                            isAlreadyInStopList = true;
                            break;
                        }
                    }

                    if (!isAlreadyInStopList)
                    {
                        dp = result.Price;
                        if (_HasQualifiedRunway(dp.AirportID))
                        {
                            _PopulateFuelStop(fuelStops, result.Price);
                            if (fuelStops.Count >= RP._maxFuelStopGuessesWithAlternates)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Adds a stop for a valid price unless its airport code is already listed, and reports
            /// whether one was added.
            /// </summary>
            bool _PopulateFuelStop(List<FuelStopOption> fuelStops, FBO.DisplayedPrice p)
            {
                if (!p.IsValid)
                {
                    return false;
                }

                String5 airportCode = (String5)p.AirportID;
                foreach (FuelStopOption fs in fuelStops)
                {
                    if (fs.AirportCode.EncodedValue == airportCode.EncodedValue)
                    {
                        return false;
                    }
                }


                FuelStopOption stop = new FuelStopOption((String5)p.AirportID, p.Location, p.Price);
                fuelStops.Add(stop);

                return true;
            }
            /// <summary>
            /// Decides whether the aircraft can land at the airport. Header data rejects short or
            /// soft-only fields before the full record is loaded. Then it returns true at the first
            /// runway that is long enough and has an allowed surface class. With a minimum of 2500
            /// ft, a 3000 ft soft runway counts only if soft runways are allowed.
            /// </summary>
            bool _HasQualifiedRunway(string airportID)
            {
                Airport.Header header = Airport.DataFile.GetHeader(airportID);
                Airport.Details a;

                // The header's longest runway is a quick bound: if even that is short, no runway
                // can qualify.
                var maxRunwayLength = header.MaxMaxRunwayLength;

                if (maxRunwayLength.Value.Feet < Aircraft.MinRunwayLength)
                {
                    return false;
                }

                if (_aircraftRequiresHardRunway && !header.HasHardSurface)
                {
                    return false;
                }

                a = Airport.DataFile.GetItem(airportID);

                // An airport with no detail record is treated as unusable.
                if (a == null)
                {
                    return false;
                }

                // Runway data must be completed before the runway list below is read.
                a.CompleteRunwaysIfNecessary();

                foreach (AirportRunway r in a.Runways)
                {
                    if (r.Length.Feet >= Aircraft.MinRunwayLength)
                    {
                        Airport.Surface_Class rwy_class = AirportRunway.GetRunwaySurfaceClass(r.SurfaceType1);

                        // Runways of unknown surface class never qualify an airport.
                        if (rwy_class == Airport.Surface_Class._Uknown)
                        {
                            continue;
                        }

                        if (rwy_class == Airport.Surface_Class.Hard)
                        {
                            if (Aircraft.AllowRunways_Hard)
                            {
                                return true;
                            }
                            continue;
                        }
                        if (rwy_class == Airport.Surface_Class.Soft)
                        {
                            if (Aircraft.AllowRunways_Soft)
                            {
                                return true;
                            }
                            continue;
                        }
                        if (rwy_class == Airport.Surface_Class.Water)
                        {
                            if (Aircraft.AllowRunways_Water)
                            {
                                return true;
                            }
                            continue;
                        }
                        if (rwy_class == Airport.Surface_Class.Frozen)
                        {
                            if (Aircraft.AllowRunways_Frozen)
                            {
                                return true;
                            }
                            continue;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Every Debug and SetDebug hook has an empty body. With Conditional("DEBUG"), calls
            /// compiled without DEBUG defined at the call site are dropped along with their
            /// argument evaluation.
            /// </summary>
            [Conditional("DEBUG")]
            public static void ResetDebug()
            {
            }
            [Conditional("DEBUG")]
            public static void SetDebug(INode node, string msg)
            {
            }
            [Conditional("DEBUG")]
            public static void Debug(INode node, string msg)
            {
            }
            [Conditional("DEBUG")]
            public static void Debug(INode node, INode node2, string msg)
            {
            }
            [Conditional("DEBUG")]
            public static void SetDebug(INode node)
            {
            }
            [Conditional("DEBUG")]
            public static void Debug(INode node, INode node2, string fmtMsg, object arg1)
            {
            }

            /// <summary>
            /// Finds the route and then smooths it. Each pass runs __FindPath (only the first pass
            /// shows "Finding" progress), takes the fastest end node as the path, and clears the
            /// leaves. It then locates the next collision node after the last smoothed window and
            /// reinserts leaves from the node before it to the next UtilNode2 or landing node.
            /// Smoothing ends when no such window remains (subLoop set to -1) or the path has fewer
            /// than four nodes. Returns null if the app shuts down mid-way.
            /// </summary>
            Pathway _FindPath()
            {
                // Marks this instance as the active one before the search begins.
                ActiveInstance = this;
                int subLoop = 1;
                Coordinate prevEndNodeLoc = Coordinate.Null;
                Coordinate prevBeginNodeLoc = Coordinate.Null;
                bool updateProgress = true;
                bool firstItr = true;

                while (subLoop >= 0)
                {
                    __FindPath(firstItr);
                    firstItr = false;
                    AllNodes.CurrentNode = null;

                    // The fastest route ends at the end node with the lowest HrsAhead.
                    AllNodes.FastestFinal = null;

                    foreach (Node endNode in AllNodes.EndStack.Nodes)
                    {
                        if (AllNodes.FastestFinal == null || endNode.HrsAhead < AllNodes.FastestFinal.HrsAhead)
                        {
                            AllNodes.FastestFinal = endNode;
                        }
                    }

                    var path = new Pathway(AllNodes.FastestFinal);
                    AllNodes.FinalPath = path;

                    // Clearing the leaves means the next __FindPath expands only the pairs
                    // inserted at the end of this pass.
                    AllNodes.LeafNodes.Clear();

                    if (!updateProgress)
                    {
                        break;
                    }

                    // Last index a window may start at; 10 nodes give 7.
                    int maxNode = path.Nodes.Count - 3;
                    if (maxNode < 1)
                    {
                        break;
                    }

                    if (CurrentState.App.IsShuttingDown)
                        return null;

                    // The spot doesn't matter as much as it does on starts.
                    if (prevBeginNodeLoc.IsValid)
                    {
                        // From the second pass on, subLoop is moved past the previous window. The
                        // path is rebuilt each pass, so the window is found again by location, not
                        // index. If the node right after matches the previous end location, one
                        // more node is skipped. Otherwise it scans forward for the previous begin
                        // location, and smoothing ends if that location isn't found by maxNode.
                        bool flag = true;
                        subLoop++;

                        if (subLoop <= maxNode && path.Nodes[subLoop].SourceNode.Location == prevEndNodeLoc)
                        {
                            subLoop++;
                            flag = false;
                        }

                        while (flag)
                        {
                            if (subLoop > maxNode)
                            {
                                subLoop = -1;
                                break;
                            }
                            if (path.Nodes[subLoop].SourceNode.Location == prevBeginNodeLoc)
                            {
                                break;
                            }
                            subLoop++;
                        }
                    }

                    // Moves to the next CollisionNode; none before maxNode ends smoothing.
                    if (subLoop >= 0)
                    {
                        while (!(path.Nodes[subLoop].SourceNode is CollisionNode))
                        {
                            subLoop++;
                            if (subLoop > maxNode)
                            {
                                subLoop = -1;
                                break;
                            }
                        }
                    }

                    // The collision node's location is kept, then the window begins one node
                    // earlier.
                    if (subLoop > 0)
                    {
                        prevEndNodeLoc = path.Nodes[subLoop].Location;
                        subLoop--;
                        var sourceBeginNode = path.Nodes[subLoop].SourceNode;
                        var idx = subLoop;
                        INode node;

                        // Scans forward to the first node that is not a CollisionNode and is
                        // either a UtilNode2 or a landing Node. Running off the end ends
                        // smoothing.
                        do
                        {
                            idx++;
                            if (idx >= path.Nodes.Count)
                            {
                                subLoop = -1;
                                break;
                            }
                            node = path.Nodes[idx].SourceNode;
                        }
                        while (node is CollisionNode || !(node is UtilNode2 || (node is Node && (node as Node).IsLanding)));

                        if (subLoop >= 0)
                        {
                            var sourceEndNode = path.Nodes[idx].SourceNode;
                            // The end location marks where the next pass resumes.
                            prevBeginNodeLoc = sourceEndNode.Location;

                            // When the begin node is itself a collision node, the stored end
                            // location is cleared so the skip check on the next pass can't match
                            // it.
                            if (sourceBeginNode is CollisionNode)
                            {
                                prevEndNodeLoc = Coordinate.Null;
                            }

                            // Reseeds the window as two leaf pairs, one with both direction flags
                            // true and one with both false.
                            AllNodes.InsertLeafNode(sourceBeginNode, sourceEndNode, true, true, null);
                            AllNodes.InsertLeafNode(sourceBeginNode, sourceEndNode, false, false, null);
                        }
                    }
                }

                return AllNodes.FinalPath;
            }

            /// <summary>
            /// Expands leaf nodes until none remain, a final node is popped, or shutdown or abort
            /// is requested. updateProgress chooses "Finding" or "Smoothing" status text and
            /// enables path-completion updates.
            /// </summary>
            void __FindPath(bool updateProgress)
            {
                int showMsgInterval = 2000;
                int showMsgCounter, nodesProcessed, loopCount;
                if (Progress.IsParentLeg)
                {
                    if (updateProgress)
                    {
                        StatusForm.UpdateStatusText("Finding Route: " + StartCode + " -> " + EndCode);
                    }
                    else
                    {
                        StatusForm.UpdateStatusText("Smoothing Route: " + StartCode + " -> " + EndCode);
                    }
                }
                else
                {
                    // Sub-legs show a 1-based counter taken from the parent leg's completed
                    // sub-legs.
                    string text = "[" + (Progress.ParentLeg.SubLegsCompleted + 1).ToString() + "] ";

                    if (updateProgress)
                    {
                        StatusForm.UpdateStatusText(text + "Finding Fuel Stop Leg: " + StartCode + " -> " + EndCode);
                    }
                    else
                    {
                        StatusForm.UpdateStatusText(text + "Smoothing Leg: " + StartCode + " -> " + EndCode);
                    }
                }

                showMsgCounter = showMsgInterval;
                nodesProcessed = 0;
                loopCount = 0;


                while (true)
                {
                    loopCount++;
                    if (CurrentState.App.IsShuttingDown)
                    {
                        return;
                    }

                    if (RealPlan.s_AbortNow)
                    {
                        return;
                    }

                    // While the visualizer is drawing, it is enabled and waited on for up to 300 ×
                    // 10 ms, about 3 seconds, then disabled again.
                    if (RealPlan.Visualizer.IsRenderingNow)
                    {
                        RealPlan.Visualizer.SetDisabled(false);

                        int loopWait = 300;

                        while (RealPlan.Visualizer.IsRenderingNow && (loopWait > 0))
                        {
                            loopWait--;
                            Utilities.ThreadSleep(10);
                        }

                        RealPlan.Visualizer.SetDisabled(true);
                    }

                    int leafCount = AllNodes.LeafNodes.Count;

                    if (leafCount == 0)
                    {
                        break;
                    }

                    // The last leaf is expanded next. The one before it gives deepestHrsAhead, or
                    // double.MaxValue when it is the only leaf.
                    int lastIndex = leafCount - 1;
                    int prevIndex = leafCount - 2;

                    double deepestHrsAhead = prevIndex >= 0 ? AllNodes.LeafNodes[prevIndex].HrsAhead : double.MaxValue;
                    var curNode = AllNodes.LeafNodes[lastIndex];

                    // The node stops being a leaf before removal, so later relinking won't re-sort
                    // for it.
                    curNode.IsLeaf = false;
                    AllNodes.LeafNodes.RemoveAt(lastIndex);

                    // Out-of-bounds nodes are dropped without expansion.
                    if (AllNodes.IsInBounds(curNode.Location))
                    {
                        AllNodes.CurrentNode = curNode;

                        if (curNode.IsFinalNode)
                        {
                            break;
                        }

                        // The shared query altitude must match the node's altitude before its
                        // paths are processed.
                        RealPlan.QueryAltitude = _altitudes[(int)curNode.AltitudeIndex];
                        // Path completion is updated every 10th iteration.
                        if (updateProgress && ((loopCount % 10) == 0))
                        {
                            Progress.UpdatePathCompletion(curNode.Location);
                        }

                        curNode.ProcessPaths(this, deepestHrsAhead);

                        // Post-decrement from 2000 means the message fires on the 2001st in-bounds
                        // node, and the counter then resets. The message reports multiples of
                        // 2000.
                        if ((showMsgCounter--) <= 0)
                        {
                            nodesProcessed += showMsgInterval;
                            StatusForm.UpdateStatusText(nodesProcessed.ToString() + " nodes processed...");
                            showMsgCounter = showMsgInterval;
                            RealPlan.Present();
                        }
                    }
                }
            }

            /// <summary>
            /// Same check with srcClockwise false.
            /// </summary>
            public bool AvoidCollisionsToNextNode(INode prevNode,
                                                   bool isPrevClockwise,
                                                   INode targetNode,
                                                   INodeTarget nextTarget,
                                                   double nextHrsAhead)
            {
                return AvoidCollisionsToNextNode(prevNode, isPrevClockwise,
                                                 targetNode, nextTarget, nextHrsAhead, false);
            }
            /// <summary>
            /// Tries to link prevNode to targetNode. If the way is clear, it relinks the target
            /// when the arrival is earlier and queues leaves toward the next target. If an
            /// obstruction blocks it, it queues tangent paths around the obstruction in both
            /// directions. Returns false when nothing was queued, when the collision starts inside
            /// an obstruction or has no vertex, or when the turn direction around the same
            /// obstruction doesn't match srcClockwise.
            /// </summary>
            public bool AvoidCollisionsToNextNode(INode prevNode,
                                                   bool isPrevClockwise,
                                                   INode targetNode,
                                                   INodeTarget nextTarget,
                                                   double nextHrsAhead, bool srcClockwise)
            {
                if (RealPlan.s_AbortNow)
                {
                    return false;
                }

                byte finalidx = targetNode.AltitudeIndex;
                // When prevNode is still ramping in altitude, obstructions are checked at the
                // higher of the two altitude indexes.
                bool hasCrossedAlt = !(prevNode.NextIgnoreMode == IgnoreNextCollisionMode.IgnoreRamping);

                if (!hasCrossedAlt && prevNode.AltitudeIndex > finalidx)
                {
                    finalidx = prevNode.AltitudeIndex;
                }

                Coordinate targetCoord = targetNode.Location;
                Coordinate prevCoord = prevNode.Location;
                double prevHrsAhead = prevNode.HrsAhead;
                double priority = prevNode.Priority;

                // Obstruction data for the chosen altitude index; its altitude also becomes the
                // shared query altitude.
                ObstructionData obstructionData = ObstructionDataSet[finalidx];

                RealPlan.QueryAltitude = obstructionData.Altitude;
                CollisionResult collision = null;

                bool ignoreNextCollisions = prevNode.IgnoreNextCollisions(targetNode);

                if (!ignoreNextCollisions && collision == null)
                {
                    collision = _FindCollision(prevNode, targetCoord, targetNode, targetNode.AltitudeIndex, hasCrossedAlt, obstructionData.Obstructions);
                }

                if (collision == null && !ignoreNextCollisions && targetNode is UtilNode2 && prevNode is UtilNode2)
                {
                    // check to see if target landing altitude collides with any obstacles.
                    collision = __FindCollisionAtMSL(Altitude.Zero, targetNode.Altitude, prevNode.Location, targetNode.Location, obstructionData.Obstructions, null);
                }

                if (collision != null)
                {
                    if (collision.IsFromInside || collision.Vertex == null)
                    {
                        return false;
                    }
                }

                // Minimum time for the altitude change between the two nodes.
                double hrsNeeded = GetMinHrs(prevNode.Altitude, targetNode.Altitude);


                // Changing altitude index charges its time cost to the arrival time and priority,
                // and removes it from the remaining climb time.
                if (finalidx != prevNode.AltitudeIndex)
                {
                    var record = obstructionData.ChangeCosts[prevNode.AltitudeIndex];
                    prevHrsAhead += record.TimeCost;
                    priority += record.TimeCost;
                    hrsNeeded -= record.TimeCost;
                }

                if (collision == null)
                {
                    // No fuel is exchanged when going to a UtilNode2 from another UtilNode2, or to
                    // a departure UtilNode2.
                    bool exchangeFuel = true;

                    if (targetNode is UtilNode2)
                    {
                        if (prevNode is UtilNode2 || ((UtilNode2)targetNode).IsDeparture)
                        {
                            exchangeFuel = false;
                        }
                    }

                    // _CalcETE advances prevHrsAhead and priority by ref to the arrival time at
                    // the target.
                    double eteHrs = _CalcETE(prevCoord, targetCoord, obstructionData.Altitude, prevNode.IsFuelStop, hrsNeeded, ref prevHrsAhead, ref priority, exchangeFuel, true);

                    // The target is relinked only if this arrival is earlier than its current time
                    // and the ramp check finds no collision.
                    if (prevHrsAhead < targetNode.HrsAhead)
                    {
                        if (prevNode.IgnoreNextCollisions(targetNode) ||
                             _FindRampCollisions(prevNode.PreviousNode, prevNode.Location, prevNode, targetNode, targetNode.AltitudeIndex) == null)
                        {
                            targetNode.SetPreviousNode(this, prevNode);
                            targetNode.SetHrsAhead(prevHrsAhead, priority);
                            float fuelCost = (float)(eteHrs * Aircraft.FuelBurnRate);
                            // Remaining fuel is the predecessor's fuel minus leg time × burn rate.
                            targetNode.FuelRemaining = prevNode.FuelRemaining - fuelCost;
                            
                            if (targetNode.IsLeaf)
                            {
                                // A leaf's time just changed, so the leaf list is re-sorted to
                                // keep the expansion order.
                                AllNodes.LeafNodes.Sort(NodeSorter);
                            }
                        }
                    }

                    // Only a target that has been reached (it has a predecessor and a finite time)
                    // seeds further leaves.
                    if (targetNode.PreviousNode != null &&
                        targetNode.HrsAhead != double.MaxValue)
                    {
                        if (nextTarget != null)
                        {
                            // The opposite direction is queued only if the first insert succeeds.
                            bool result = AllNodes.InsertLeafNode(targetNode,
                                                  nextTarget.TargetNode,
                                                  nextTarget.IsClockwise,
                                                  nextTarget.IsPrevClockwise, nextTarget);

                            if (result)
                            {
                                AllNodes.InsertLeafNode(targetNode,
                                                nextTarget.TargetNode,
                                                !nextTarget.IsClockwise,
                                                nextTarget.IsPrevClockwise,
                                                nextTarget);

                                return result;
                            }
                        }
                        else
                        {
                            // A UtilNode2 with no ray course gets no onward leaf.
                            if (targetNode is UtilNode2 &&
                                ((UtilNode2)targetNode).RayCourse.IsNull)
                            {
                                return false;
                            }

                            bool result = AllNodes.InsertLeafNode(targetNode, null,
                                                  isPrevClockwise, isPrevClockwise, null);

                            return result;
                        }
                    }

                    return false;

                }

                bool sameObstruction = false;

                if(prevNode.ObstacleVertex != null)
                {
                    sameObstruction = prevNode.ObstacleVertex.Owner == collision.Vertex.Owner;
                }

                // Queues paths around the obstruction by both tangents; the result is true if
                // either succeeds.
                bool result2 = _FindFirstTangentVertex(isPrevClockwise, isPrevClockwise, prevNode, collision.Vertex, targetNode,
                                            nextTarget, finalidx, prevHrsAhead, priority, nextHrsAhead, 0);

                result2 |= _FindFirstTangentVertex(!isPrevClockwise, isPrevClockwise, prevNode, collision.Vertex, targetNode,
                                            nextTarget, finalidx, prevHrsAhead, priority, nextHrsAhead, 0);

                Vertex v = collision.Vertex;
                if (prevNode.ObstacleVertex != null && v != null && prevNode.ObstacleVertex.Owner == v.Owner)
                {
                    // Vertex index hops along the obstruction between the previous vertex and the
                    // new one; the shorter way round decides direction. With 10 points, going from
                    // index 2 to 9 is 7 forward or 3 back, so backward wins.
                    int hops = v.Index - prevNode.ObstacleVertex.Index;
                    if (hops != 0)
                    {
                        bool isForwards = hops >= 0;
                        int indexDistanceIfReversed = v.Owner.PointCount - Math.Abs(hops);

                        if (Math.Abs(hops) > indexDistanceIfReversed)
                        {
                            isForwards = !isForwards;
                        }

                        // A turn direction opposite to srcClockwise reports false even if a
                        // tangent path was queued.
                        if (isForwards != srcClockwise)
                        {
                            return false;
                        }
                    }
                }

                return result2;
            }
            /// <summary>
            /// Expands prevNode toward a target. If prevNode is already no earlier than the target,
            /// the target is forwarded to its parent target instead. Without a clear shot, while
            /// prevNode sits on an obstacle at the target's altitude index, it climbs to parent
            /// targets. A direct hop that adds a collision is retried once with forceNextNode.
            /// </summary>
            public void ProcessPath(INodeTarget target, bool isClockwise, bool isPrevClockwise, INode prevNode, double nextHrsAhead, bool forceNextNode = false)
            {
                if (RealPlan.s_AbortNow)
                {
                    return;
                }

                var node = target.TargetNode;
                var rayNode = prevNode.LoopNode;

                if (prevNode.HrsAhead >= node.HrsAhead)
                {
                    var tgt = target.ParentTarget;
                    if (tgt != null)
                    {
                        AllNodes.InsertLeafNode(node, tgt.TargetNode, tgt.IsClockwise,
                                                 tgt.IsPrevClockwise, tgt.ParentTarget);
                    }
                    return;
                }


                // Also replaces prevNode through the out parameter.
                INode nextTgtNode = prevNode.FindNextClearShotToTarget(this, node, isClockwise, isClockwise, isPrevClockwise, prevNode.HrsAhead, nextHrsAhead, forceNextNode, target.ParentTarget, out prevNode);

                while (nextTgtNode == null &&
                    target.ParentTarget != null &&
                    prevNode != null &&
                    prevNode.ObstacleVertex != null &&
                     prevNode.ObstacleVertex.Owner.AltitudeIndex == node.AltitudeIndex)
                {
                    node = target.ParentTarget.TargetNode;
                    target = target.ParentTarget;

                    isPrevClockwise = isClockwise;
                    isClockwise = target.IsClockwise;

                    // A new clear shot is sought only when the parent's node is a Node.
                    if (node is Node)
                    {
                        nextTgtNode = prevNode.FindNextClearShotToTarget(this, node, isClockwise, isClockwise, isPrevClockwise, prevNode.HrsAhead, nextHrsAhead, forceNextNode, target.ParentTarget, out prevNode);
                    }
                }


                if (nextTgtNode != null)
                {
                    // A clear-shot node no earlier than the target can't improve it, so the target
                    // is forwarded to its parent.
                    if (nextTgtNode.HrsAhead >= node.HrsAhead)
                    {
                        var tgt = target.ParentTarget;

                        if (tgt != null)
                        {
                            AllNodes.InsertLeafNode(node, tgt.TargetNode,
                                                tgt.IsClockwise,
                                                tgt.IsPrevClockwise,
                                                tgt.ParentTarget);
                        }

                        return;
                    }

                    bool isDirectPath = nextTgtNode == prevNode;

                    // When isDirectPath holds, nextTgtNode equals prevNode, so the last clause
                    // reduces to !forceNextNode and the forced retry recurses at most one level.
                    if (!AvoidCollisionsToNextNode(nextTgtNode, isClockwise, node, target.ParentTarget, nextHrsAhead, isClockwise) && // false means that a collision was introduced between those nodes 
                        prevNode is CollisionNode && isDirectPath &&
                            (!forceNextNode || nextTgtNode != prevNode))
                    {
                        ProcessPath(target, isClockwise, isPrevClockwise, nextTgtNode, nextHrsAhead, true);
                    }
                }
                else
                {
                    var sourceNode = prevNode;
                }
            }

            /// <summary>
            /// Routes around an obstruction starting from initialVertex, giving up after depth 20,
            /// on abort, or outside bounds. If the tangent vertex's collision node is already
            /// reached, it may be relinked through a faster route and is then queued toward the
            /// target. Otherwise prevNode is first advanced to a clear shot toward that collision
            /// node, and _FindPathToTarget continues the search.
            /// </summary>
            bool _FindFirstTangentVertex(bool isClockwise, bool isPrevClockwise, INode prevNode, Vertex initialVertex, INode targetNode, INodeTarget parentTarget, byte altIndex, double hrsAhead, double priority, double nextHrsAhead, int depth)
            {
                if (RealPlan.s_AbortNow)
                {
                    return false;
                }

                if (!AllNodes.IsInBounds(initialVertex.Location))
                {
                    return false;
                }

                if (depth > 20)
                {
                    return false;
                }

                Coordinate coord = prevNode.Location;

                CollisionResult collision;
                Vertex foundTangentVert = __FindFirstTangentVertex(isClockwise, isPrevClockwise, coord, prevNode, initialVertex, hrsAhead, priority, altIndex, targetNode, parentTarget, out collision);

                if (foundTangentVert != null)
                {
                    CollisionNode collNode = foundTangentVert.GetCollisionNode(targetNode.AltitudeIndex);

                    // A collision node with a predecessor and a finite time has already been
                    // reached.
                    if (collNode != null && collNode.PreviousNode != null && collNode.HrsAhead < double.MaxValue)
                    {
                        double timeCost;
                        double prevHrs;
                        double prevPriority;
                        INode firstSource = collNode.PreviousNode;

                        // FindFasterRoute returns a better predecessor with its time cost, arrival
                        // hours and priority, or null.
                        var firstSource2 = FindFasterRoute(firstSource, collNode, out timeCost,
                                                                out prevHrs, out prevPriority);

                        if (firstSource2 != null)
                        {
                            collNode.SetHrsAhead(prevHrs, prevPriority);
                            collNode.SetPreviousNode(this, firstSource2);
                            // A relinked node's turn amount is reset to zero.
                            collNode.TurnAmout = Coordinate1.Zero;

                            float fuelCost = (float)(timeCost * Aircraft.FuelBurnRate);

                            // An altitude-index change also adds its fuel cost to the leg.
                            if (firstSource2.AltitudeIndex != collNode.AltitudeIndex)
                            {
                                float fuelChangeCost = ObstructionDataSet[firstSource2.AltitudeIndex].ChangeCosts[collNode.AltitudeIndex].FuelCost;
                                fuelCost += fuelChangeCost;
                            }

                            collNode.FuelRemaining = firstSource2.FuelRemaining - fuelCost;

                            // The node's time changed, so a leaf's position in the list must be
                            // re-sorted.
                            if (collNode.IsLeaf)
                            {
                                AllNodes.LeafNodes.Sort(NodeSorter);
                            }
                        }
                        if (AllNodes.InsertLeafNode(collNode, targetNode,
                                                     isClockwise,
                                                        isPrevClockwise, parentTarget))
                        {
                            return true;
                        }
                        return false;
                    }
                    else if (prevNode != null)
                    {
                        INode prevPrevNode_NotUsed;
                        INodeTarget oldTarget = parentTarget;
                        INodeTarget target;

                        // The target chain is extended from the parent target when there is one; a
                        // failed creation abandons this tangent.
                        if (oldTarget != null)
                        {
                            target = ParentedTarget.Create(targetNode,
                                                            isClockwise,
                                                            isPrevClockwise,
                                                            oldTarget);

                            if (target == null)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            target = new NodeTarget(targetNode, isClockwise, isPrevClockwise);
                        }

                        var firstSourceLeaf = prevNode.FindNextClearShotToTarget(this, collNode, isPrevClockwise,
                                                                                  !isPrevClockwise, isPrevClockwise,
                                                                                  hrsAhead, nextHrsAhead, false, target, out prevPrevNode_NotUsed);

                        if (firstSourceLeaf == null)
                        {
                            return false;
                        }

                        // The search continues from the clear-shot node, with that node's time and
                        // location.
                        if (firstSourceLeaf != prevNode)
                        {
                            prevNode = firstSourceLeaf;
                            hrsAhead = prevNode.HrsAhead;
                            coord = prevNode.Location;
                        }
                    }

                    // Continues routing around the obstruction using the obstructions at altIndex,
                    // passing depth on.
                    return _FindPathToTarget(collision,
                                              isClockwise,
                                              isPrevClockwise,
                                              prevNode,
                                              foundTangentVert,
                                              targetNode,
                                              parentTarget,
                                              altIndex,
                                              hrsAhead,
                                              priority,
                                              nextHrsAhead,
                                              depth,
                                              ObstructionDataSet[altIndex].Obstructions);
                }

                return false;
            }
        }
    }
}
