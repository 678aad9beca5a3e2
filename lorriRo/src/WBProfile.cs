/*
 * Models an aircraft's loading and its center-of-gravity envelope, and judges whether a loaded
 * state fits inside it. A profile holds an empty-aircraft station, a list of loadable stations
 * (each with a small array of contents), and fore/aft envelope points. Helicopter profiles add
 * right and left side-arm envelopes. ProcessLimits sorts and cleans the envelope points and copies
 * them into processed lists. UpdateResults hands the profile to ResultsCalc, which sums station
 * moments into take-off, zero-fuel and empty results, measures each result's clearance to the
 * envelope, and then runs a bounded search per content to find how much weight could be added or
 * must come off. LimitsGrapher draws the envelope and results onto a shared bitmap, and profiles
 * round-trip through a one-value-per-line text format gated by a format version.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;




using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;

using lorriRo.Forms;
using lorriRo.Application;


namespace lorriRo
{
    // Weight & Balance (WB) Profiles of an Aircraft
    public class WBProfile
    {
        /// <summary>
        /// FormatVersion is written as the first line of every saved record file. LoadRecord reads
        /// it back and passes it to Deserialize, whose readers branch on it to skip fields that
        /// older formats did not write.
        /// </summary>
        public const int FormatVersion = 1024;
        /// <summary>
        /// Deserialize returns null for anything below FirstFormatVersion. The IsHelo line is only
        /// read from FirstFormatVersion_HELO onward, so older records always load as fixed-wing
        /// profiles.
        /// </summary>
        public const int FirstFormatVersion = 1011, FirstFormatVersion_HELO = 1021;
        

        /// <summary>
        /// Normal Limits of an aircraft starting at minimum weight.  
        /// In this list, the points should be sorted in order of weight (lowest first).
        /// Also note that fore-CG Limits has same weights as the aft so an extra point (weight/arm) when needed.
        /// This provides a visual limit closure when plotted.
        /// -
        /// Right side limits when helicopter mode
        /// </summary>
        public string AircraftName;
        /// <summary>
        /// Side-envelope lists for helicopter mode. Each ArmPairRef pairs a fore arm with a side
        /// arm stored in thousandths (SideK). Through IMoment, SideK stands in for Weight, so the
        /// same envelope walks written for weight-versus-arm limits also run on side-arm-versus-arm
        /// limits. Only the helicopter constructor path creates these lists; fixed-wing profiles
        /// leave them null.
        /// </summary>
        public List<ArmPairRef> NormalRightForeLimits, NormalRightAftLimits;
        public List<ArmPairRef> NormalLeftForeLimits, NormalLeftAftLimits;


        // Accessors
        public IEnumerable<IMoment> NormalLimits
        {
            // Yields the fore list, then the aft list. After ProcessLimits sorts them (fore by
            // rising weight, aft by falling weight), this sequence traces the envelope outline: up
            // the forward edge, across the top, down the aft edge. _FindLineLimitAtCG and the
            // grapher depend on that order. These are the editable source lists, not the
            // underscore-prefixed processed copies.
            get {
                foreach (var m in NormalForeLimits) yield return m;
                foreach (var m in NormalAftLimits) yield return m;
            }
        }
        public IEnumerable<IMoment> NormalRightLimits
        {
            // Same fore-then-aft walk as NormalLimits, over the right-side helicopter envelope;
            // each element's Weight is a side arm in thousandths.
            get {
                foreach (var m in NormalRightForeLimits) yield return m;
                foreach (var m in NormalRightAftLimits) yield return m;
            }
        }
        public IEnumerable<IMoment> NormalLeftLimits
        {
            // Same fore-then-aft walk over the left-side helicopter envelope. The grapher negates
            // these values so the left envelope plots below the zero line.
            get {
                foreach (var m in NormalLeftForeLimits) yield return m;
                foreach (var m in NormalLeftAftLimits) yield return m;
            }
        }
        public IEnumerable<IMoment> GetLimits(bool isSide = false, bool isLeft = false)
        {
            // Without isSide the weight envelope is returned and isLeft is ignored; with isSide,
            // isLeft picks between the two side envelopes.
            if (!isSide) return NormalLimits;
            return (isLeft) ? NormalLeftLimits : NormalRightLimits;
        }

        // Results of this configuration and then some -- (Take Off & Zero Fuel)
        public readonly ResultsCalc Results = new ResultsCalc();

        // Configuration Setup
        public readonly AircraftProfile Aircraft;
        /// <summary>
        /// Fixed at construction. It decides whether the side lists and the side analyzer exist,
        /// whether ProcessLimits and ResultsCalc.Update run side analysis, and whether the side
        /// limits are serialized.
        /// </summary>
        public readonly bool IsHelo;
        /// <summary>
        /// Side-envelope analyzer, created only for helicopter profiles; ResultsCalc.Update calls
        /// it only when IsHelo is set.
        /// </summary>
        SideAnalysis _sideAnal;
        /// <summary>
        /// Station for the basic empty aircraft. Its single HULL content carries the empty weight,
        /// and the station Arm is the empty-weight CG. It is kept out of Stations: GetAllStations
        /// lists it first, while GetAddedWeight and the per-content search in ResultsCalc.Update
        /// walk Stations only. Deserialize replaces this instance with the one read from the
        /// record.
        /// </summary>
        public Station BasicEmptyAircraft = new Station("B.E.W.", StationType.HULL, 0, 1, 0, 0, new Content(null, ContentType.HULL, 0));
        /// <summary>
        /// Loadable stations in display order; AreStationsCompatible compares two profiles'
        /// stations index by index, so the order matters.
        /// </summary>
        public List<Station> Stations = new List<Station>();
        /// <summary>
        /// Editable fore and aft envelope points as weight/arm Moments; these are what gets
        /// serialized. ProcessLimits sorts and cleans them in place, then copies them into
        /// _NormalForeLimits and _NormalAftLimits. The fore-CG and aft-CG interpolations read those
        /// copies, while the segment walks read these lists through NormalLimits.
        /// </summary>
        public List<Moment> NormalForeLimits = new List<Moment>(), NormalAftLimits = new List<Moment>();
        public IEnumerable<Station> GetAllStations()
        {
            // The empty aircraft comes first, so every total built from this sequence, such as
            // UpdateLoadedResult, includes the empty weight and its moment.
            yield return BasicEmptyAircraft;
            foreach (var s in Stations) yield return s;
        }

        // Pre-Calculated Result Limits
        public List<Moment> _NormalForeLimits = new List<Moment>(), _NormalAftLimits = new List<Moment>();
        /// <summary>
        /// Processed side-envelope copies, filled by ProcessLimits. As with _NormalForeLimits and
        /// _NormalAftLimits, the copies hold the same point objects as the source lists, because
        /// List.AddRange copies references to class instances. SideAnalysis interpolates fore arms
        /// from these copies.
        /// </summary>
        public List<ArmPairRef> _NormalRightForeLimits, _NormalRightAftLimits;
        public List<ArmPairRef> _NormalLeftForeLimits, _NormalLeftAftLimits;
        /// <summary>
        /// Returns a fresh empty list in place of null, so the helicopter constructor always ends
        /// with non-null side lists.
        /// </summary>
        List<ArmPairRef> _EnsureArmsPair(List<ArmPairRef> list) { return (list == null) ? new List<ArmPairRef>() : list; }


        public WBProfile(AircraftProfile aircraft, bool isHelo)
        {
            Aircraft = aircraft;
            IsHelo = isHelo;

            // For helicopters, the analyzer and all eight side lists are created here. The list
            // fields are still null at this point, so each one receives a new empty list.
            if (isHelo) {
                _sideAnal = new SideAnalysis(this);
                NormalRightForeLimits = _EnsureArmsPair(NormalRightForeLimits);
                NormalRightAftLimits = _EnsureArmsPair(NormalRightAftLimits);
                NormalLeftForeLimits = _EnsureArmsPair(NormalLeftForeLimits);
                NormalLeftAftLimits = _EnsureArmsPair(NormalLeftAftLimits);

                _NormalRightForeLimits = _EnsureArmsPair(_NormalRightForeLimits);
                _NormalRightAftLimits = _EnsureArmsPair(_NormalRightAftLimits);
                _NormalLeftForeLimits = _EnsureArmsPair(_NormalLeftForeLimits);
                _NormalLeftAftLimits = _EnsureArmsPair(_NormalLeftAftLimits);
            }
        }

        // End Result
        public void UpdateResults()
        {
            // Recomputes every result in place. ResultsCalc.Update returns early, keeping whatever
            // it held before, when either source envelope list is empty.
            Results.Update(this);
        }
        public double GetTakeOffFuelUnits()
        {
            // Sums each fuel tank's content above the tank's fixed (unusable) weight, then
            // converts that weight into the selected fuel unit. Example: 240 lbs of non-jet fuel
            // measured in gallons gives 240 / 6 = 40. With no aircraft, or on any exception (which
            // is logged), the result is 0. For a fuel unit other than gallons or liters the
            // divisor is 1, so the weight itself comes back.
            try {
                if (Aircraft == null) return 0;
                float wt = 0;
                foreach (var st in Stations) {
                    if (st.IsFuelTank) wt += st.GetContentsWeight();
                }
                float f1unit = GetWeightOfFuelUnit(Aircraft.FuelType == AircraftProfile.FuelTypeOption.JetA);
                return wt / f1unit;
            }
            catch (Exception ex) {
                Log.Error("WBProfile.GetTOFU() - failed: {0}", ex);
                return 0;
            }
        }
        public void UpdateLoadedResult(Moment2 result, bool calcWithZeroUsableFuel)
        {
            // Sums weight, fore moment and side moment over the empty aircraft and every content
            // of every station, then divides each moment by the total weight. With
            // calcWithZeroUsableFuel, each fuel-tank content counts only its MinWeight (the tank's
            // FixedWeight), which yields the zero-fuel result. Example: empty 1500 @ 40 plus a 200
            // pilot @ 37 gives (60000 + 7400) / 1700 = 39.65.
            int totalWeight = 0;
            float momentWt = 0;
            float momentWtSideK = 0;

            foreach (var st in GetAllStations()) {
                foreach (var ct in st.EnumerateContent()) {
                    int addWt;
                    if (calcWithZeroUsableFuel && st.IsFuelTank) addWt = ct.MinWeight;
                    else addWt = ct.Weight;
                    totalWeight += addWt;
                    var mf = st.Arm * addWt;
                    momentWt += mf;
                    var mside = st.ArmSide * addWt;
                    momentWtSideK += mside;
                }
            }
            // A zero total weight yields arm 0 instead of a division by zero.
            float arm = (totalWeight != 0) ? (momentWt / totalWeight) : 0;
            result.Weight = totalWeight;
            result.Arm = arm;

            float armSide = (totalWeight != 0) ? (momentWtSideK / totalWeight) : 0;
            // ArmSide is stored through ArmPair.Side, which rounds into integer thousandths
            // (SideK), so the side arm keeps three decimals: 1.23456 is stored as 1235 and reads
            // back as 1.235.
            result.ArmSide = armSide;
        }
        public int GetAddedWeight(bool excludeUsableFuel = false)
        {
            // Totals content weight over Stations only, so the empty aircraft is excluded. With
            // excludeUsableFuel, each fuel-tank content counts at its MinWeight, so only unusable
            // fuel remains in the sum.
            int weight = 0;
            foreach (var st in Stations) {
                foreach (var ct in st.EnumerateContent()) {
                    if (excludeUsableFuel && st.IsFuelTank) weight += ct.MinWeight;
                    else weight += ct.Weight;
                }
            }
            return weight;
        }

        // Profile Usage                
        public static string GetSummary(WBProfile wbp)
        {
            // A null profile gives placeholder text instead of throwing.
            if (wbp != null) return wbp.GetSummary();
            return "<Empty>";
        }
        public string GetSummary()
        {
            // Helicopter summaries show the fore and side arms together; fixed-wing summaries show
            // the fore arm only.
            if (IsHelo) return "TOW: " + Results.TowResult.GetSummary_Both(" CG");
            return "TOW: " + Results.TowResult.GetSummary(false, " CG");
        }
        /// <summary>
        /// Unit labels shared by every summary string in this class. They are labels only; no
        /// arithmetic here converts between units.
        /// </summary>
        public static string WeightUnits = "lbs";
        public static string DistUnits = "in";

        public bool Validate() {
            return true;
        }
        public bool ProcessLimits()
        {
            // Cleans and sorts the source lists in place, then rebuilds the processed copies.
            // Returns true if any source point was dropped, either as null or as an exact
            // duplicate. The compound |= and the final | evaluate every operand, so both side
            // envelopes are processed even when an earlier call already reported a change. Side
            // lists are handled only when an aircraft is set and IsHelo is true.
            bool normalDirty = _ProcessLimits(NormalForeLimits, NormalAftLimits,
                               _NormalForeLimits, _NormalAftLimits);
            bool heloModified = false;

            if (Aircraft != null && IsHelo) {
                heloModified = _ProcessLimits(NormalRightForeLimits, NormalRightAftLimits,
                                              _NormalRightForeLimits, _NormalRightAftLimits);
                heloModified |= _ProcessLimits(NormalLeftForeLimits, NormalLeftAftLimits,
                                               _NormalLeftForeLimits, _NormalLeftAftLimits);
            }
            return normalDirty | heloModified;
        }

        /// <summary>
        /// Takes the per-unit weight from the global fuel-unit setting. The per-liter pair applies
        /// when liters are selected. Any other setting returns 1, so fuel is then counted directly
        /// by weight.
        /// </summary>
        public static float GetWeightOfFuelUnit(bool isJetAFuel)
        {
            if (FuelUnits == Settings.FuelingUnits.Gallons) return (isJetAFuel) ? 6.75f : 6.0f;               // Weight Of 1 GALLON of fuel, Avgas = 6lb, Jet-A = 6.75lb
            if (FuelUnits == Settings.FuelingUnits.Liters) return (isJetAFuel) ? 1.7832f : 1.585f;
            return 1;
        }
        /// <summary>
        /// Read from the global settings on every call, so conversions follow a change of fueling
        /// unit without rebuilding the profile.
        /// </summary>
        public static Settings.FuelingUnits FuelUnits { get { return CurrentState.Settings.FuelingUnit; } }
        public static string FuelUnitsAbbrev { get { return CurrentState.Settings.FuelUnitAbbrev; } }
        
        
        #region ================ _FindMaxAddedWeightAtStation(..) = (FORWARD) MASTER RECURSIVE FUNCTION ================

        // =================== Public Entry Point for External Parties ===============
        public int FindMaxAddWeightAtStation(Moment2 origMoment, Station station, bool mustBeSafe, int contentWt, bool isTOW, ref bool resolvesIssue)
        {
            // Returns a signed change to the station's content weight: positive is weight that can
            // be added, negative is weight to remove, and int.MinValue means no workable change
            // was found. resolvesIssue comes in as whether the current result is already safe; the
            // worker may set it to whether the change makes the result safe.
            int maxWt = _FindMaxAddWeightAtStation(origMoment, station, mustBeSafe, contentWt, isTOW, ref resolvesIssue); //* Master Function - Recursive

            // NOTE: No pruning needed since we are dealing with actual distinct seats;
            // We never get near an issue of 'wt' barely larger than total stationWt.
            return maxWt;
        }

        // =================== Private Routines ============================
        int _FindMaxAddWeightAtStation(Moment2 origMoment, Station station, bool mustBeSafe, int contentWt, bool isTOW, ref bool resolvesIssue)
        {   // MAIN FUNCTION - HARDCORE WORK DONE FORWARD RECURSIVELY
            // The worker returns the total content weight this station may hold, measured against
            // the aircraft without this content. This method clamps that value, then turns it into
            // a change relative to contentWt.
            float aircraftArm = station.Arm;
            float origWtArm = (float)origMoment.Arm;
            bool isStationForeCG, isCGTooFarForward, isCGTooFarBack;

            int weight = _FindMaxWeightAtStation(origMoment.Weight, origWtArm, aircraftArm,
                    contentWt, out isCGTooFarForward, out isCGTooFarBack, out isStationForeCG);
            // int.MinValue from the worker means there is no envelope or no workable weight; it is
            // passed straight through.
            if (weight == int.MinValue) return int.MinValue;

            // When the result must stay safe, the answer is never a removal before the
            // advised-maximum cap is applied, because the target weight is raised to at least the
            // current content.
            if (mustBeSafe && weight < contentWt) weight = contentWt;   // A minimum of contentWt
            if (weight > station.MaxWeightAdvised) weight = station.MaxWeightAdvised;   // up to sanity = MaxWeightAdvise

            // ADJUST: The result of this component is a delta (yet to be added) from the having the weight in..
            int adjWeight = weight - contentWt;

            // prevent station from subtracting down below it's fixed weight
            int minWeight = contentWt - station.FixedWeight;
            // The change may not take the content below the station's fixed weight. Example:
            // content 40 with FixedWeight 30 and a target of 0 gives −40, which is clamped to −10.
            if (adjWeight < -minWeight) adjWeight = -minWeight;

            // -------- BUG WORKAROUND: Issues resolved that aren't resolved (F-15 Profile - Crew Chief) ----
            if (!resolvesIssue) {
                // Only when the current result is unsafe: applies the proposed change and checks
                // whether the new CG and total weight land inside the envelope. The outcome is
                // stored in resolvesIssue.
                float cg = FindCgWithAddedMoment(origMoment.Weight, origMoment.Arm, adjWeight, aircraftArm);
                int addedWt = origMoment.Weight + adjWeight;

                resolvesIssue = IsCgWeightSafe(cg, addedWt, out var actMaxWt);
                // The new CG is outside the envelope and moved further in the direction the base
                // CG was already off (the flags come from the base-CG check in the worker), so the
                // change cannot help and no solution is reported.
                if (actMaxWt == int.MinValue &&
                    ((isCGTooFarForward && cg < origMoment.Arm) ||
                      (isCGTooFarBack && cg > origMoment.Arm))) {
                    adjWeight = int.MinValue;
                } else if (!resolvesIssue) {   // When CG moves it farther from the CG Issue, but the Wt available decreases..
                                               // Example: C182 - MTOW+800LBs => CG=51.2' so that -52lbs => CG=52.16' & dist=(3.31-0.96)min < (0 - -10lb)        
                    var x = IsCgWeightSafe(origMoment.Arm, origMoment.Weight, out var inMaxWt);
                    // Still unsafe: compares the weight margin below the envelope's maximum before
                    // and after the change. Example: original max 2400 at 2500 gives −100. After
                    // the change, a total of 2450 with max 2380 gives −70 and is kept; max 2340
                    // gives −110, which is ≤ −100 and is rejected. The change is also rejected if
                    // the original point itself passes the safety test.
                    int wtDelta = (inMaxWt == int.MinValue) ? int.MinValue : inMaxWt - origMoment.Weight;
                    int actWtDelta = actMaxWt - addedWt;
                    if (x || actWtDelta <= wtDelta) adjWeight = int.MinValue;
                }
            }

            if (adjWeight < 0) {
                // Among negative answers, Math.Max keeps the smallest removal seen so far across
                // stations. The int.MinValue starting value, reset by ResultsCalc.Update, lets the
                // first negative answer replace it.
                if (isTOW) Results.TowMaxLoseWeight = Math.Max(adjWeight, Results.TowMaxLoseWeight);
                else Results.ZfwMaxLoseWeight = Math.Max(adjWeight, Results.ZfwMaxLoseWeight);
            }
            return adjWeight;
        }

        #region Search Routines
        /// <summary>Worker Routine: Find the maximum result Wt (summing the new aircraft weight) to fully utilize this station's addition.</summary>
        int _FindMaxWeightAtStation(int origWeight, float origArm, float stationArm, int contentWeight,
                                    out bool isCGTooFarForward, out bool isCGTooFarBack, out bool isStationForward)
        {
            bool _tmp;
            // The heaviest envelope point is the weight ceiling. A negative ceiling (int.MinValue
            // when there are no points) ends the search with all flags false.
            int resultMaxWt = _FindMaxWeightLimit();
            if (resultMaxWt < 0) {
                isCGTooFarBack = isCGTooFarForward = isStationForward = false;
                return int.MinValue;
            }
            // Example: 2000 @ 40 with 200 of content at arm 80 gives (80000 − 16000) / 1800 =
            // 35.56 as the CG without this content.
            float addedPos = FindCgWithAddedMoment(origWeight, origArm, -contentWeight, stationArm);        // hypothetical cg w/o this station's content
            int baseWt = origWeight - contentWeight;
            float baseCG = addedPos;                                                        // baseCG = cg w/o this station
            
            // addedWt is the content weight that brings the aircraft exactly to the ceiling, and
            // it is the upper end of the search. Example: ceiling 2450 with base 1800 gives 650.
            int addedWt = resultMaxWt - baseWt;
            int addedWtSw = 0;

            isStationForward = stationArm < addedPos;  // Orientation of the Station aka SWEEP! if(false)== stationCG is back..

            // Maximum weight the envelope allows at the base CG. When the base CG is outside, the
            // flags say which side it is off on.
            int maxWt_BaseCG = _FindMaxWeightAtCG(addedPos, out isCGTooFarForward, out isCGTooFarBack, out var _topLimit);
            if (maxWt_BaseCG == int.MinValue) {
                // The base CG is already out on the same side as this station, so any weight here
                // makes it worse. The answer is 0 (empty the station) when it holds content,
                // otherwise no solution.
                if (isCGTooFarForward == isStationForward && 
                    isCGTooFarBack == !isStationForward)
                    return (contentWeight)>0 ? 0 : int.MinValue ;

                // The station is on the opposite side. Target the envelope's limit arm at the base
                // weight, and compute the station weight needed to sweep the CG onto it; NaN there
                // becomes int.MinValue.
                float adjCG = (isCGTooFarForward) ? _FindForeCGAtWeight(baseWt) : _FindAftCGAtWeight(baseWt);
                addedWtSw = _FindAddedWeightToMoveCG(addedPos, adjCG, baseWt, stationArm);
                if (addedWtSw >= addedWt) return addedWt;         // SWEEPING! This station to the CG will allow: STA_max_wt
                maxWt_BaseCG = resultMaxWt;                       // _FindMaxWeightAtCG(addedPos...) returns max X - where CG.balancePos.X is in range
            } else if (_topLimit.Weight > maxWt_BaseCG) {
                maxWt_BaseCG = _topLimit.Weight;
            }

            // First tries the full ceiling amount. If that CG is inside the envelope and the
            // envelope allows the resulting total there, the full amount is the answer.
            float testCG = FindCgWithAddedMoment(baseWt, addedPos, addedWt, stationArm);
            int maxWt_AddedWt = _FindMaxWeightAtCG(testCG, out _tmp, out _tmp, out _topLimit);
            bool met_STA_max = maxWt_AddedWt != int.MinValue;
            if (met_STA_max && maxWt_AddedWt - baseWt >= addedWt) return addedWt;

            // The full amount leaves the envelope, so the sweep weight is retested instead. When
            // the base CG was inside, the sweep weight is still 0, so the base CG itself is
            // rechecked.
            if (!met_STA_max) {                                                                 // WORST CASE: (greater CG move)
                if (addedWtSw == int.MinValue) return int.MinValue;                             // Un-SWEEPABLE - it's not safe ever...
                testCG = FindCgWithAddedMoment(baseWt, addedPos, addedWtSw, stationArm);
                maxWt_AddedWt = _FindMaxWeightAtCG(testCG, out _tmp, out _tmp, out _topLimit);
                if (maxWt_AddedWt == int.MinValue) return int.MinValue;                                 // Doesn't meet CG constraints
            }

            // By Now, we know that 'addedWt' is a value that doesn't satisfy our final requirements - find Max Addition satisfying this STA cannot add..
            if (!_FindWeightRangeForCGConstraints(baseWt, addedPos, stationArm, ref addedWtSw, ref addedWt))
                return int.MinValue;                                    // unable to find min(addedWtSw) - fail to find break points to staicfy CG constraints..?! 

            // Find -CG + W interesection where ZFW wt falls in TOW envelope
            testCG = FindCgWithAddedMoment(baseWt, addedPos, addedWt, stationArm);
            // By now the range step has moved both ends so their CGs sit within the envelope's
            // overall arm span. The upper end is tested again: outside the envelope falls back to
            // the base reference, and meeting or beating that reference makes the upper end the
            // answer.
            maxWt_AddedWt = _FindMaxWeightAtCG(testCG, out _tmp, out _tmp, out _topLimit);
            if (maxWt_AddedWt == int.MinValue) maxWt_AddedWt = maxWt_BaseCG;        // CASE: C182 small standalone case - skip the SWEEP - it's tough!
            if (maxWt_AddedWt >= maxWt_BaseCG) return addedWt;       
                                                                                    // Find added_W that claims the new maxWt (not proven safe yet)
            int addedX = addedWt;                                                   ////// STA_max - err on the CG Envelope side eg.NewWt;
            // Bounded search of at most 40 outer rounds. Each round steps down from triedX by
            // halving steps toward the lower bound testMinX, as long as the gap between the
            // envelope's maximum and the aircraft weight keeps shrinking in size. Once a step of 1
            // is reached, it settles on a point under the limit. If the walk leaves the envelope
            // or the gap grows, the lower bound moves just above the last point and a new round
            // starts.
            int _tries = 40;
            int deltaX = addedX - addedWtSw;
            int newPosDelta = maxWt_AddedWt - (baseWt + addedWt);
            int newPosX = newPosDelta;
            int triedX = addedWt, cachedX = int.MinValue;
            int testMinX = addedWtSw;
            int lastX = addedX;
            
            // speed optimization: cache these vars and... e.g. 2750LBs only x2 to rehash the same calcs
            float op_testCG = 0;
            // Cached CG and maximum weight for triedX; they are recomputed only when triedX
            // differs from the previous round's value.
            int op_maxWt_AddedWt = 0;
            bool shortCutRecalc = false;
            while (_tries > 0) {
                _tries--;
                addedX = triedX;                                                                
                // Half the distance to the lower bound, rounded up. Example: triedX 650 with
                // testMinX 100 gives (650 − 100 + 1) / 2 = 275.
                deltaX = (triedX - testMinX + 1) / 2;
                if (triedX != cachedX) {
                    cachedX = triedX;
                    op_testCG = FindCgWithAddedMoment(baseWt, addedPos, addedX, stationArm);
                    op_maxWt_AddedWt = _FindMaxWeightAtCG(op_testCG, out _tmp, out _tmp, out _topLimit);
                }
                testCG = op_testCG;
                maxWt_AddedWt = op_maxWt_AddedWt;
                // A positive gap means the aircraft is still below the envelope's maximum weight
                // at that CG; a negative gap means it is over.
                newPosDelta = maxWt_AddedWt - (baseWt + addedX);

                int _tries2 = 0;
                bool _firstX = false, _outOfLimits = false;
                while (true) {                                                      
                    _firstX = shortCutRecalc || deltaX <= 1;                        // interval lower limit reached .. settle here
                    lastX = addedX; addedX -= deltaX;
                    testCG = FindCgWithAddedMoment(baseWt, addedPos, addedX, stationArm);
                    maxWt_AddedWt = _FindMaxWeightAtCG(testCG, out _tmp, out _tmp, out _topLimit);
                    // Leaving the envelope ends this inner walk, and the outer round then raises
                    // the lower bound.
                    if (maxWt_AddedWt == int.MinValue) {
                        _outOfLimits = true;
                        break;
                    }
                    newPosX = newPosDelta; newPosDelta = maxWt_AddedWt - (baseWt + addedX);
                    // Stops stepping once the gap grows in size, because the previous point was
                    // closer to the limit line.
                    if (Math.Abs(newPosDelta) - Math.Abs(newPosX) > 0) {
                        break;
                    }
                    _tries2++;
                    if (_firstX) {
                        if (shortCutRecalc || newPosDelta >= 0) {                                // First step is under CG limit..
                            return addedX;
                        } else if (newPosX >= 0) {                                               // was over CG limt on last calc so return: lastX
                            addedX += deltaX;
                            return addedX; 
                        } else {
                            // Neither this point nor the previous one is under the limit, so the
                            // next inner step settles at once without further halving.
                            shortCutRecalc = true;
                        }
                    }
                    deltaX = (deltaX + 1) / 2;
                    // After two inner steps, the next outer round restarts from the point before
                    // the latest step instead of the original start.
                    if (_tries2 >= 2) triedX = lastX;
                }
                // A settled step that stayed inside the envelope undoes its last move and returns
                // the point before it.
                if (!_outOfLimits && _firstX) {
                    addedX += deltaX; return addedX;
                }                                               // resume-interation at 'lower limit'
                // The next round never retries at or below this point.
                testMinX = addedX + 1;
            }
            // No settlement after 40 rounds: logs a rate-limited warning and reports no solution.
            Log.WarnLimited("WBProfile.FindMaxAddedWeightAtCG() - max tries failed: {0}, {1}, {2}",
                origWeight, origArm, baseCG);
            return int.MinValue;
        }
        bool _FindWeightRangeForCGConstraints(int zeroWt, float zeroCG, float stationArm, ref int minAddedWeight, ref int maxAddedWeight)
        {
            // Runs the intersection twice. The first call moves the lower added weight, bounded by
            // the upper; the second moves the upper, bounded by the updated lower. Both must
            // succeed, and both values reach the caller through ref.
            if (!(_FindWeightIntersectionForCGConstraints(zeroWt, zeroCG, stationArm, ref minAddedWeight, maxAddedWeight) &&
                  _FindWeightIntersectionForCGConstraints(zeroWt, zeroCG, stationArm, ref maxAddedWeight, minAddedWeight)))
                return false;
            return true;
        }
        bool _FindWeightIntersectionForCGConstraints(int zeroWt, float zeroCG, float stationArm, ref int addedWeight, int otherWtLimit)
        {   // CG Wt Intersection == outer_limit(point>bounds) -> polygon limit( inner_limit(bounds>point) ) 
            // CG of the aircraft with addedWeight at the station; a zero addition skips the
            // calculation.
            float cg = (addedWeight == 0) ? zeroCG : FindCgWithAddedMoment(zeroWt, zeroCG, addedWeight, stationArm);
            // Overall arm span over every envelope point, with no weight filter.
            if (!_FindMinMaxCGLimit(out float minCG, out float maxCG)) return false;

            // A value at or below the other bound is treated as the lower end of the range, and
            // this decides the order test at the end.
            bool isForwardCGLimit = otherWtLimit >= addedWeight;

            // Up to 10 correction steps. Each step measures how far the CG lies outside the span,
            // computes the station weight change that would put the CG on that edge at the current
            // total weight, adds it, and recomputes the CG.
            int tries = 10;
            bool foundPt = false;
            while (tries > 0 && !foundPt) {
                tries--;
                int wt = zeroWt + addedWeight;
                float distF;

                if (cg < minCG) distF = minCG - cg;
                else if (cg > maxCG) distF = maxCG - cg;
                else distF = 0;
                // A CG inside the span, or within 0.02 of it, counts as converged.
                if (Math.Abs(distF) < 0.02) { foundPt = true; break; }  // close enough to exit interpolation

                float cg2 = cg + distF;
                float wtFloat = _FindAddedWeightToMoveCG_Float(cg, cg2, wt, stationArm);            // interpolated wt
                // NaN means the station arm is no farther from the CG than the target, so no
                // weight at this station can reach it.
                if (float.IsNaN(wtFloat)) break;                                                    // fail
                int wtInt = (int)Math.Round(wtFloat);
                if (wtInt == 0) { foundPt = true; break; }

                addedWeight += wtInt;
                cg = FindCgWithAddedMoment(zeroWt, zeroCG, addedWeight, stationArm);                // has to hit this time..
            }
            if (foundPt) {
                // A converged value must keep its order: the lower end may not pass above the
                // upper, nor the upper below the lower. Failing that check, or failing to
                // converge, returns false.
                if (!isForwardCGLimit) return addedWeight >= otherWtLimit;
                else return addedWeight <= otherWtLimit;                                            // we either totally converged, or...
            }           
            return false;
        }

        /// <summary> Find aircraft CG with weight/arm added </summary>
        public static float FindCgWithAddedMoment(int currentWt, float currentCG, int addedWt, float addedArm)
        {
            // Combined moment over combined weight; a negative addedWt removes weight. Example:
            // 1800 @ 35 plus 200 @ 80 gives (63000 + 16000) / 2000 = 39.5. A zero final weight
            // returns 0.
            int finalWt = currentWt + addedWt;
            float moment = currentWt * currentCG + addedWt * addedArm;
            return (finalWt != 0) ? (moment / finalWt) : 0;
        }


        public bool IsCgWeightSafe(Moment cgWeight, out int maxWeight)
        {
            return IsCgWeightSafe(cgWeight.Arm, cgWeight.Weight, out maxWeight);
        }
        public bool IsCgWeightSafe(float cg, float weight, out int maxWeight)
        {
            // Compares the weight against the envelope's maximum at this CG with 1 unit of slack:
            // a maximum of 2450 accepts 2451 but not 2452. A CG outside the envelope is unsafe and
            // reports int.MinValue as the maximum.
            maxWeight = _FindMaxWeightAtCG(cg, out _, out _, out var _);
            if (maxWeight == int.MinValue) return false;
            if (weight > maxWeight + 1) return false;
            return true;
        }
        // For a given C.G. what is the maximum weight
        int _FindMaxWeightAtCG(float cg, out bool isTooFarForward, out bool isTooFarBack, out IMoment highestLimit)
        {
            highestLimit = null;
            // Finds the envelope segment spanning cg. If none is found, it retries once with the
            // CG nudged 0.05 inward: aft when too far forward, forward otherwise.
            if (!_FindLineLimitAtCG(cg, out IMoment start, out IMoment end, out isTooFarForward, out isTooFarBack) || start == null) {     // Tricky: This is called expecting the case where there is no match
                cg += isTooFarForward ? 0.05f : -0.05f;                     // Workaround: If a bit too far in certain direction, try again (rounding)
                if (!_FindLineLimitAtCG(cg, out start, out end, out isTooFarForward, out isTooFarBack) || start == null)
                    return int.MinValue;
            }
            highestLimit = (start.Weight >= end.Weight) ? start : end;                    // cheesy mod - just return heavier limit
            float diffArm = end.Arm - start.Arm;
            // Guard for a zero-width segment: the heavier endpoint's weight is returned instead of
            // dividing by zero.
            if (diffArm == 0) return Math.Max(start.Weight, end.Weight);

            // Linear interpolation of weight along the segment. Example: segment 1950 @ 31 to 2450
            // @ 35 with cg 33 gives percent 0.5 and weight 2200. The int cast drops any fraction.
            float percent = (cg - start.Arm) / diffArm;         // #       P = Fp (XL-Xs) + Xs         (xL = end.Arm)
            return (int)((1 - percent) * start.Weight + percent * end.Weight);    // #       Wmax = (1 - P)WL + PWS
        }
        /// <summary> Find the maximum limit weight for all CG limits given </summary>
        int _FindMaxWeightLimit()
        {
            // Scans the source envelope points; int.MinValue remains when there are none.
            int maxWt = int.MinValue;
            foreach (var limit in NormalLimits) maxWt = Math.Max(maxWt, limit.Weight);
            return maxWt;
        }
        /// <summary> Find the maximum limit weight for the limit CG closest to given CG</summary>
        int _FindMaxWeightLimitNearestCG(float cg, bool isSide, bool isLeftSide = false)
        {
            // Picks the envelope point whose arm is nearest cg; on equal distance, the heavier
            // point wins. Example: points 1500 @ 35 and 2550 @ 35 with cg 30 both sit 5 away, so
            // 2550 is returned.
            float minDist = float.MaxValue;
            int maxWt = int.MinValue;
            foreach (var limit in GetLimits(isSide, isLeftSide)) {
                float dist = Math.Abs(limit.Arm - cg);
                if (dist < minDist) {
                    minDist = dist;
                    maxWt = limit.Weight;
                } else if (dist == minDist && limit.Weight > maxWt) {
                    maxWt = limit.Weight;
                }
            }
            return maxWt;
        }

        /// <summary>Find the lower and upper bounds of the CG limits</summary>
        bool _FindMinMaxCGLimit(out float minCGLimit, out float maxCGLimit, int atWeight = int.MinValue)
        {
            // Only points at or above atWeight count; the default counts every point. Returns
            // false when none qualify, leaving the minimum at float.MaxValue and the maximum at
            // float.MinValue.
            minCGLimit = float.MaxValue; maxCGLimit = float.MinValue;
            bool found = false;
            foreach (var limit in GetLimits()) {
                if (limit.Weight >= atWeight) {
                    found = true;
                    if (limit.Arm < minCGLimit) minCGLimit = limit.Arm;
                    if (limit.Arm > maxCGLimit) maxCGLimit = limit.Arm;
                }
            }
            return found;
        }
        bool _FindLineLimitAtCG(float cg, out IMoment start, out IMoment end, out bool isTooFarForward, out bool isTooFarBack)
        {
            start = end = null;
            isTooFarForward = true;
            isTooFarBack = true;
            // Walks NormalLimits in outline order and considers only segments whose arm rises from
            // one point to the next. In a sorted envelope those are the forward-edge and top-edge
            // segments, i.e. the lines that bound weight from above at a given CG. The first
            // rising segment spanning cg wins. isTooFarForward clears once a rising segment starts
            // at or forward of cg; isTooFarBack clears when one spans cg or starts aft of it. With
            // no match the method returns false.
            float prevCGLimit = float.MinValue;
            float cmpIf1stSmaller = cg, ifLater = cg;                                       // respectively for both Fwd and Back CG Limits Search
            foreach (var limit in GetLimits()) {
                if (limit.Arm > prevCGLimit && start != null) {                             // -> until next lower boundary register to retest
                    if (ifLater >= prevCGLimit) {
                        isTooFarForward = false;
                        if (cmpIf1stSmaller <= limit.Arm) {
                            isTooFarBack = false;        // i.e., it goes back far enough to hit the CG
                            end = limit;
                            return true;
                        }
                    } else {
                        isTooFarBack = false;           // not back far enough (not even with a combined increase with isTooFarBack?)
                    }         
                }
                start = limit; prevCGLimit = limit.Arm;
            }
            return false;
        }

        /// <summary> Interpolate the FRONT limit of the CG @ weight </summary>
        float _FindForeCGAtWeight(int wt) 
        {
            // Interpolates the forward arm at wt along the processed fore list, whose weights
            // rise. Only segments with strictly rising weight are used. Example: 1950 @ 31 to 2450
            // @ 35 at weight 2200 gives 33. A weight outside the list's range gives NaN.
            Moment start = null, end = null;
            var startWt = int.MinValue;
            foreach (var limit in _NormalForeLimits) {
                if (limit.Weight > startWt && start != null && wt >= startWt && wt <= limit.Weight) {
                    end = limit;
                    int scale = end.Weight - start.Weight;
                    float pct = Math.Abs((scale == 0) ? 0.5f : ((float)(wt - start.Weight)) / scale);
                    return (1 - pct) * start.Arm + pct * end.Arm;
                }
                start = limit; startWt = limit.Weight;
            }
            return float.NaN;
        }
        /// <summary> Interpolate the AFT limit of the CG @ weight </summary>
        float _FindAftCGAtWeight(int wt)
        {
            // Same interpolation along the processed aft list, whose weights fall. Example: 2550 @
            // 47 to 1500 @ 47 gives 47 at any weight between. A weight outside the range gives
            // NaN.
            Moment start = null, end = null;
            var startWt = int.MinValue;
            foreach (var limit in _NormalAftLimits) {
                if (limit.Weight < startWt && start != null && wt <= startWt && wt >= limit.Weight) {
                    end = limit;
                    int scale = end.Weight - start.Weight;
                    float pct = Math.Abs((scale == 0) ? 0.5f : ((float)(wt - start.Weight)) / scale);
                    return (1 - pct) * start.Arm + pct * end.Arm;
                }
                start = limit; startWt = limit.Weight;
            }
            return float.NaN;
        }
        /// <summary>duplicated weigth at a CG shift based upon WtAdded * WtArm <= CGLimit</summary>
        int _FindAddedWeightToMoveCG(float curCG, float targetCG, int curWt, float addedArm)     
        {
            // NaN becomes int.MinValue; otherwise the value is rounded to the nearest whole
            // weight.
            float _newWt = _FindAddedWeightToMoveCG_Float(curCG, targetCG, curWt, addedArm);
            if (float.IsNaN(_newWt)) return int.MinValue;
            return (int)Math.Round(_newWt);
        }

        float _FindAddedWeightToMoveCG_Float(float curCG, float targetCG, int curWt, float addedArm)
        {
            // Solves (W·c + w·a) / (W + w) = t for the added weight w, which gives w = W(t − c) /
            // (a − t); the two factors below multiply to exactly that. Example: W 1800, c 35, t
            // 37, a 80 gives 1800 · 2 / 43 ≈ 83.7. A target on the other side of c yields a
            // negative weight, i.e. a removal.
            float deltaTarget = targetCG - curCG;
            float deltaWtArm = addedArm - curCG;
            
            if (Math.Abs(deltaWtArm) <= Math.Abs(deltaTarget)) return float.NaN;	// somebody's heavier load in the baggage won't help
            
            float ext  =  (targetCG - curCG) * curWt   / (addedArm - curCG);
            float ext2 =  (addedArm - curCG) / (addedArm - targetCG);
            return ext * ext2;   
        }
        #endregion
        #endregion

        /// <summary>Clearance of a result (weight & CG) to the normal CG limits</summary>
        public bool FindClearance(Moment2 result, out float cgClearance, out int wtClearance, out bool isForeClearance)
        {
            return FindClearance(result.Arm, result.Weight, out cgClearance, out wtClearance, out isForeClearance);
        }
        public bool FindClearance(float cg, int weight, out float cgClearance, out int wtClearance, out bool isForeClearance)
        {
            // Safety verdict and the envelope's maximum weight at this CG, with int.MinValue when
            // the CG is outside.
            bool isSafe = IsCgWeightSafe(cg, weight, out int maxWt);
            // Outside the envelope there is no maximum at this CG, so the nearest limit point's
            // weight is used instead, but only when the aircraft is heavier than it.
            if (maxWt == int.MinValue) {
                int nearestMaxWt = _FindMaxWeightLimitNearestCG(cg, false);
                if (weight > nearestMaxWt) maxWt = nearestMaxWt;
            }
            // Arm span over points at or above maxWt, or over all points while maxWt is still
            // int.MinValue. With no qualifying point, every output is unknown and the result is
            // unsafe.
            if (!_FindMinMaxCGLimit(out float minCG, out float maxCG, maxWt)) {
                cgClearance = float.NaN;
                wtClearance = int.MinValue;
                isForeClearance = true;
                return false;
            }
            float foreClearance, aftClearance;
            // Fore clearance is positive when the CG is aft of the forward limit at this weight.
            // When the weight is outside the fore list's range, a value is given only if the CG is
            // at least 0.05 forward of the span, as the negative distance to its minimum arm.
            float foreCG = _FindForeCGAtWeight(weight);
            if (float.IsNaN(foreCG)) foreClearance = (cg <= minCG - 0.05f) ? cg - minCG : float.NaN;
            else foreClearance = cg - foreCG;

            // Aft clearance is positive when the CG is forward of the aft limit. Outside the aft
            // list's range, a value is given only when the CG is at least 0.05 aft of the span's
            // maximum arm.
            float aftCG = _FindAftCGAtWeight(weight);
            if (float.IsNaN(aftCG)) aftClearance = (cg >= maxCG + 0.05f) ? maxCG - cg : float.NaN;
            else aftClearance = aftCG - cg;

            // The smaller clearance wins, so the nearer edge is reported; fore is chosen when aft
            // is unknown. Example: cg 34 at weight 2200 with forward limit 33 and aft limit 47
            // gives 1.0 against 13, so cgClearance is 1.0 on the fore side.
            isForeClearance = float.IsNaN(aftClearance) || (!float.IsNaN(foreClearance) && foreClearance <= aftClearance);
            cgClearance = (isForeClearance) ? foreClearance : aftClearance;
            // Example: a maximum of 2325 at cg 34 with the aircraft at 2200 gives a weight
            // clearance of 125; an unknown maximum leaves it at int.MinValue.
            wtClearance = (maxWt == int.MinValue) ? int.MinValue : maxWt - weight;
            // A CG up to 0.05 outside the limit, with no weight clearance available, is treated as
            // sitting on the limit and therefore safe.
            if (!isSafe && wtClearance == int.MinValue && cgClearance < 0 && cgClearance >= -0.05f) {
                cgClearance = 0;            // rounding tolerance
                isSafe = true;
            }
            return isSafe;
        }


        /// <summary>
        /// One item loaded at a station. Its weight never drops below the station's FixedWeight,
        /// which models fixed or unusable load such as fuel left in a tank.
        /// </summary>
        public class Content
        {
            private int _weight;
            public const string EmptyString = "<empty>";

            /// <summary>
            /// Zero-weight content of the station's default type; used to fill unused slots and
            /// after parse failures.
            /// </summary>
            public static Content CreateEmpty(Station station) { return new Content(station, station.DefaultContentType, 0); }
            public string Name { get; private set; }                    // custom - different from all other types
            public ContentType Type { get; set; }
            public Station Station { get; set; }
            public int Weight
            {
                get { return _weight; }
                // Values are clamped to at least MinWeight. Example: a station with FixedWeight 30
                // stores 30 when set to 10; a content without a station clamps at 0.
                set { _weight = MathUtil.Clamp(value, MinWeight, Int32.MaxValue); }
            }
            /// <summary>
            /// The floor comes from the owning station on each read, so changing the station's
            /// FixedWeight moves it for all of the station's contents.
            /// </summary>
            public int MinWeight { get { return (Station == null) ? 0 : Station.FixedWeight; } }
            /// <summary>
            /// Weight above the fixed part; GetContentsWeight uses it for fuel tanks, so unusable
            /// fuel is left out of usable totals.
            /// </summary>
            public int VariableWeight { get { return Weight - MinWeight; } }

            /// <summary>
            /// Signed weight change found by ResultsCalc.Update for this content; int.MinValue
            /// means no result. Update resets it before each run.
            /// </summary>
            public int MaxAddWeight = int.MinValue;
            /// <summary>
            /// Set by ResultsCalc.Update when the found change was checked against both the
            /// take-off and zero-fuel results and kept both inside the envelope.
            /// </summary>
            public bool DoesMaxAddWeightSolveSafetyIssue;
            public bool IsNull { get { return Weight == 0; } }
            /// <summary>
            /// Sets 0, which the setter raises to MinWeight, so content at a station with fixed
            /// weight keeps that weight and IsNull stays false.
            /// </summary>
            public void MakeNull() { Weight = 0; }
            public string GetSummary(bool isNarrow = false)
            {
                // Example: a 180 lbs Person gives "Person (180 lbs)". The narrow form moves the
                // weight to a second line, and zero weight gives the empty marker.
                return (Weight == 0) ? EmptyString : (isNarrow) ? $"{Type}\n({Weight} {WBProfile.WeightUnits})" : $"{Type} ({Weight} {WBProfile.WeightUnits})";
            }

            public Content(Station station, ContentType type, int weight, string name = null)
            {
                // Station is assigned before Weight so the clamp in the setter already uses the
                // station's fixed weight.
                Station = station; Type = type; Name = name; Weight = weight;
            }
            #region Serialization Support
            public static void Serialize(TextWriter writer, Content item) { item._Serialize(writer); }
            protected void _Serialize(TextWriter writer)
            {
                // Two lines per content, the type name and then the weight; Name is not written.
                writer.WriteLine(this.Type);
                writer.WriteLine(this.Weight);
            }
            public static Content Deserialize(TextReader reader, int formatVer, Station station)
            {
                string str = reader.ReadLine();
                if (!Enum.TryParse<ContentType>(str, out var type))
                    return _ErrorOnDeserialize(station, "Failed to parse ContentType: " + str);
                // Formats before 1015 stored empty slots as a _None type with no further lines, so
                // those return an empty content at once. Other types carried an extra line, which
                // is skipped before the weight is read.
                if (formatVer < 1015) {
                    if (type == ContentType._None) {
                        return CreateEmpty(station);
                    } else {
                        reader.ReadLine(); 
                    }
                }

                str = reader.ReadLine();
                if (!int.TryParse(str, out int wt)) return _ErrorOnDeserialize(station, "Failed to parse Content-Weight: " + str);

                return new Content(station, type, wt);
            }
            static Content _ErrorOnDeserialize(Station station, string msg)
            {
                // A failure is logged and an empty content is returned, so the station's remaining
                // slots still get read.
                Log.Error("WeightBalance.Content.FromDeserialization() - failed: {0}", msg);
                return CreateEmpty(station);
            }
            #endregion
        }

        /// <summary> Graph Singleton </summary>
        public class LimitsGrapher
        {
            /// <summary>
            /// Interval multiples tried smallest first by _CalcSpacing when fitting gridlines into
            /// the pixel budget.
            /// </summary>
            int[] _multSet = new int[] { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000 };
            /// <summary>
            /// Base label steps of 1 arm unit and 100 weight units. _labelSpacing becomes the
            /// chosen multiple of these and is overwritten on each graph by _FindGraphSpacing.
            /// </summary>
            PointF _targetLabelSpacing = new PointF(1, 100), _labelSpacing = new PointF(1, 100);
            /// <summary>
            /// Kept between calls, one bitmap for the weight chart and one for the side chart, and
            /// reused while the size matches. Callers receive this shared instance, which the next
            /// call of the same kind redraws.
            /// </summary>
            Bitmap _bitmap, _bitmap_side;
            /// <summary>
            /// Floor on the allowed gridline count per axis, whatever the pixel budget.
            /// </summary>
            const int MIN_DESIRED_LINES = 3;

            // Graphing Pixel Metrics ? Implied Accessors - in function only
            int _maxY;
            /// <summary>
            /// Pixel margins around the plot area. The bottom margin also serves as the y origin in
            /// the graph's upward coordinates.
            /// </summary>
            Point _drawMarginTopLeft,
                  _drawMarginBtmRight;
            /// <summary>
            /// Plot area in pixels: the bitmap size minus both margins, set in _DrawingSetup.
            /// </summary>
            Size _graphSizePixels;

            // Graphics Parameters
            WBProfile _prof;                                                // current limits being graphed
            /// <summary>
            /// Minimum pixel gap between gridlines, supplied by the caller of GenerateGraph.
            /// </summary>
            PixelCount _minGraphSpacing;

            // Pen setup
            iPen _graphPlotPen = Constants.IsCompactLayout ? iPens.Red_Darker_Width3 : iPens.Red_Darker_Width4;
            /// <summary>
            /// Pens chosen once when the singleton is created; the three that depend on night mode
            /// are read again in _DrawingSetup.
            /// </summary>
            iPen _perfPlotPen = Constants.IsCompactLayout ? iPens.Green_Width3 : iPens.Green_Width4,
                    _bewPlotPen = Constants.IsCompactLayout ? iPens.BlueDark_Width3 : iPens.BlueDark_Width4,
                    _perfPlotPenRed = Constants.IsCompactLayout ? iPens.Red_Width3 : iPens.Red_Width4,
                    _perfPlotPenOutline = CurrentState.IsNightMode ? iPens.Lighter2Gray_Width4 : iPens.White_Width4;
            
            iPen _graphLinePen = CurrentState.IsNightMode ? iPens.Black : iPens.DarkGray;
            iPen _graphLinePenLt = CurrentState.IsNightMode ? iPens.Gray : iPens.Lighter2Gray;

            iFont _axisFont,
                     _perfFont,
                     _numberFont;

            /// <summary>
            /// Graph coordinates grow upward and bitmap coordinates grow downward; _maxY is the
            /// bitmap height minus one.
            /// </summary>
            int _InvY(int y) { return _maxY - y; }

            /// <summary>
            /// Value bounding box: arm on X; weight, or side arm in thousandths in side mode, on Y.
            /// </summary>
            PointF _minRange, _maxRange, _graphSpacing;                              // gleaned from the WBProfile set of limits and _imgSize(_outerDrawMargin)
            /// <summary>
            /// Gridline counts and the chosen interval multiples per axis, from _FindGraphSpacing.
            /// </summary>
            Point _graphLineCount, _graphIncrMutliple;

            Bitmap _weightsLabel, _latCgLabel;
            /// <summary>
            /// Coordinate transform set by _DrawGraphPaper and read by _ValueToPosition: origin
            /// pixel, origin value, and pixels per unit.
            /// </summary>
            PointF _graphMinOriginPos, _graphMinOriginValue, _graphPixelsPerValue;
            /// <summary>
            /// Guards all drawing state, since every step works through shared fields of the
            /// singleton.
            /// </summary>
            object _lock = new object();

            /// <summary>
            /// Single shared grapher instance.
            /// </summary>
            public static readonly LimitsGrapher It = new LimitsGrapher();
            public Bitmap GenerateGraph(WBProfile prof, Size imgSize, PixelCount minGraphSpacing, bool isSideArm)
            {
                // Serialized by the lock because the ranges, transform and bitmaps are all fields.
                lock (_lock) {
                    try {
                        // The two axis-label images are loaded once, on the first call.
                        if (_weightsLabel == null) {
                            _weightsLabel = Bitmaps.LoadFromFile(Constants.ImagesDir + "WeightLbs-Label.png");
                            _latCgLabel = Bitmaps.LoadFromFile(Constants.ImagesDir + "LatCG-Label.png");
                        }
                        _minGraphSpacing = minGraphSpacing;
                        return _GenerateGraph(prof, imgSize, isSideArm);
                    } catch (Exception ex) {
                        // Any failure is logged and returns null instead of a partly drawn bitmap.
                        Log.Error("WBProfile.LimitsGrapher.GenerateGraph() - failed: {0}, {1}", prof, ex);
                        return null;
                    }
                }
            }
            Bitmap _GenerateGraph(WBProfile prof, Size imgSize, bool isSideArm)
            {
                var _refbitmap = isSideArm ? _bitmap_side : _bitmap;
                // A cached bitmap of a different size is disposed and replaced; otherwise the same
                // bitmap is drawn over.
                if (_refbitmap == null || _refbitmap.Width != imgSize.Width || _refbitmap.Height != imgSize.Height) {
                    if (_refbitmap != null) _refbitmap.Dispose();
                    _refbitmap = Bitmaps.Create("WBProfile.Limits", imgSize.Width, imgSize.Height);
                    if (isSideArm) _bitmap_side = _refbitmap; else _bitmap = _refbitmap;
                }
                _maxY = imgSize.Height - 1;
                _prof = prof;
                // Order matters: setup computes the ranges, fonts, margins and spacing; the graph
                // paper then sets the coordinate transform that both plotting steps depend on.
                _DrawingSetup(_refbitmap, isSideArm);

                using (var g = Graphics.FromImage(_refbitmap)) {
                    _DrawGraphPaper(g, _refbitmap, isSideArm);
                    _PlotLimitsPolygon(g, _refbitmap, isSideArm); 
                    _PlotPerformanceLine(g, _refbitmap, isSideArm);
                }
                return _refbitmap;
            }
            void _PlotPerformanceLine(Graphics g, Bitmap bm, bool isSideArm)
            {
                var results = _prof.Results;
                var p1 = _ResultToPosition(isSideArm, results.TowResult);
                var p2 = _ResultToPosition(isSideArm, results.ZfwResult);
                var p3 = _ResultToPosition(isSideArm, results.BewResult);
                // The empty-weight detail text is shown only when the zero-fuel point sits at
                // least 52 graph pixels above the empty-weight point, so the two labels do not
                // overlap.
                bool dispDetail = p2.Y - p3.Y >= 52;                            // workaround for collision of two text bodies
                string detail = "";
                if (dispDetail) {
                    string armProp;
                    // Side mode shows the side arm where the weight would be.
                    if(!isSideArm) armProp = $"({results.BewResult.Weight} {WBProfile.WeightUnits} @ {results.BewResult.Arm.ToString("0.0")} {WBProfile.DistUnits})";
                    else armProp = $"({results.BewResult.ArmSide.ToString("0.0#")} {WBProfile.DistUnits} @ {results.BewResult.Arm.ToString("0.0")} {WBProfile.DistUnits})";
                    detail = armProp;
                }
                _DrawEndPoint(g, bm, p3, 3, _bewPlotPen, "BEW", false, true, detail, iColors.Blue_Dark);
                bool safe = isSideArm ? results.IsSafe_Side : results.IsSafe;
                // Line colour follows the overall safety of the chosen mode. The outlines are
                // drawn first, and the coloured rings and labels are drawn over them.
                var useP = safe ? _perfPlotPen : _perfPlotPenRed;
                g.DrawLine(useP, p1.X, _InvY(p1.Y), p2.X, _InvY(p2.Y));
                _DrawEndPoint(g, bm, p1, 4, _perfPlotPenOutline, null, true, safe);
                _DrawEndPoint(g, bm, p2, 4, _perfPlotPenOutline, null, false, safe);

                // Draw TOW End-Point Red if either
                bool isTowSafe = results.GetIsTowSafe(isSideArm);
                useP = (isTowSafe) ? _perfPlotPen : _perfPlotPenRed;
                // The take-off label goes above when take-off plots at or above zero-fuel, and the
                // zero-fuel label goes above only when strictly above, so the two labels separate.
                _DrawEndPoint(g, bm, p1, 2, useP, "TOW", p1.Y >= p2.Y, isTowSafe, results.GetTowClearanceSummary(isSideArm) );

                bool isZfwSafe = results.GetIsZfwSafe(isSideArm);
                useP = (isZfwSafe) ? _perfPlotPen : _perfPlotPenRed;
                _DrawEndPoint(g, bm, p2, 2, useP, "ZFW", p2.Y > p1.Y, isZfwSafe, results.GetZfwClearanceSummary(isSideArm) );
            }
            string _SignPrefix(float num) { return (num < 0) ? "" : "+"; }
            void _DrawEndPoint(Graphics g, Bitmap bm, Point p, int radius, iPen pen, string text, bool txtOfsUpwards, bool isSafe, 
                               string txtClearance = null, Color? txtColorSpec = null)
            {
                // Top edge of the circle's bounding square in bitmap coordinates, since the graph
                // point is its centre.
                int y = _InvY(p.Y + radius);
                var rect = new Rectangle(p.X - radius, y, 2 * radius, 2 * radius);
                g.DrawEllipse(pen, rect);

                Color bg = (CurrentState.IsNightMode) ? iColors.Gray_Light : iColors.White;
                if (text != null) {
                    var sz = _perfFont.MeasureText(text);
                    int x = p.X - sz.Width / 2;
                    // Text is placed just above the circle, or 3 pixels plus the radius below it.
                    y = y + ((txtOfsUpwards) ? -sz.Height : 3 + radius);

                    Color fg;
                    if (txtColorSpec != null) fg = (Color)txtColorSpec;
                    else fg = (CurrentState.IsNightMode) ? (isSafe ? iColors.Green_Darker : iColors.Red_Dark ) : (isSafe ? iColors.Green_Dark : iColors.Red);
                    iFont.Drawing.DrawTextOutlined(text, _perfFont, bm, fg, bg, x, y);

                    if (txtClearance != null) {
                        int dir = (txtOfsUpwards) ? -1 : 1;
                        // The clearance summary goes one text line further in the same direction
                        // as the label.
                        y += dir * (sz.Height - 3);
                        sz = _axisFont.MeasureText(txtClearance);
                        x = p.X - sz.Width / 2;

                        // Summaries near the edges are pulled inward. Example: width 400 with the
                        // point at x 350 gives deltaL (350 − 300) / 100 = 0.5, so a 90-pixel text
                        // shifts 15 pixels left. The left side mirrors this below 30% of the
                        // width.
                        float rightShift = bm.Width * 0.75f;
                        if (p.X > rightShift) {              // Bias: Shift summaries away from graph edges..
                            var deltaL = (p.X - rightShift) / (bm.Width * (1 - 0.75f));
                            x -= (int)(deltaL * (sz.Width / 3));
                        } else {
                            float leftShift = bm.Width * 0.3f;
                            if (leftShift > p.X) {
                                var deltaR = (leftShift - p.X) / (bm.Width * 0.3f);
                                x += (int)(deltaR * (sz.Width / 3));
                            }
                        }
                        iFont.Drawing.DrawTextOutlined(txtClearance, _axisFont, bm, fg, bg, x, y);
                    }
                }
            }
            void _PlotLimitsPolygon(Graphics g, Bitmap bm, bool isSideArm)
            {
                if (isSideArm) {
                    // Side mode draws the right envelope and then the left, with the left negated
                    // so it plots below the zero line; neither outline is closed.
                    _2PlotLimitsPolygon(g, _prof.NormalRightLimits, false);
                    _2PlotLimitsPolygon(g, _prof.NormalLeftLimits, false, true);
                } else
                    _2PlotLimitsPolygon(g, _prof.NormalLimits, true);
            }
            void _2PlotLimitsPolygon(Graphics g, IEnumerable<IMoment> limits, bool closeLoop, bool isLeftSide = false)
            {
                IMoment prev = null, first = null;
                foreach (var limit in limits) {
                    if (prev != null) {
                        _PlotLine(g, prev, limit, _graphPlotPen, isLeftSide);
                    } else {
                        first = limit;
                    }
                    prev = limit;
                }
                if (closeLoop) _PlotLine(g, prev, first, _graphPlotPen);
            }
            void _PlotLine(Graphics g, IMoment m1, IMoment m2, iPen pen, bool isLeftSide = false)
            {
                // Left-side points plot with negated values, matching the negated range in
                // _CalcMinMaxRangeAndSpacing.
                var p1 = _ValueToPosition(m1.Arm, isLeftSide ? -m1.Weight : m1.Weight);
                var p2 = _ValueToPosition(m2.Arm, isLeftSide ? -m2.Weight : m2.Weight);
                g.DrawLine(pen, p1.X, _InvY(p1.Y), p2.X, _InvY(p2.Y));
            }
            Point _ResultToPosition(bool isSideArm, Moment2 result)
            {
                // In side mode the Y value is the side arm in thousandths, matching the envelope
                // points' Weight.
                return _ValueToPosition(result.Arm, isSideArm ? result.ArmSideK : result.Weight);
            }
            Point _ValueToPosition(float xVal, float yVal)
            {
                // Linear map from value to pixel using the transform from _DrawGraphPaper; the
                // result is in upward coordinates and is inverted when drawn.
                float xDelta = xVal - _graphMinOriginValue.X;
                float yDelta = yVal - _graphMinOriginValue.Y;
                float xPos = _graphMinOriginPos.X + _graphPixelsPerValue.X * xDelta;
                float yPos = _graphMinOriginPos.Y + _graphPixelsPerValue.Y * yDelta;
                return new Point((int)Math.Round(xPos), (int)Math.Round(yPos));
            }
            void _DrawGraphPaper(Graphics g, Bitmap bm, bool isSide)
            {
                g.Clear((CurrentState.IsNightMode) ? iColors.Gray_Light : Color.White);
                // Plot rectangle in upward coordinates: startX and endY are the left and bottom
                // edges, endX and startY the right and top.
                int startX = _drawMarginTopLeft.X, endY = _drawMarginBtmRight.Y;
                int endX = _graphSizePixels.Width + _drawMarginTopLeft.X;
                int startY = _graphSizePixels.Height + _drawMarginBtmRight.Y;
                float incrX = _graphSizePixels.Width / (float)_graphLineCount.X;         // we draw lines from the line count given
                float incrY = _graphSizePixels.Height / (float)_graphLineCount.Y;
                float start0X = _labelSpacing.X, start0Y = _labelSpacing.Y;
                float spanX = _graphLineCount.X * start0X;
                // The maximum range is rebuilt from whole gridline counts times the label step, so
                // the grid ends exactly on a label.
                _maxRange.X = _minRange.X + spanX;
                float spanY = _graphLineCount.Y * start0Y;
                _maxRange.Y = _minRange.Y + spanY;

                // now create the coordinate transformation arguments
                _graphMinOriginPos = new PointF(startX, endY);
                _graphMinOriginValue = _minRange;
                // Pixels per unit. Example: 10 lines of 1 arm unit across 500 pixels gives 50
                // pixels per arm unit.
                _graphPixelsPerValue = new PointF(_graphSizePixels.Width / spanX, _graphSizePixels.Height / spanY);

                // Draw some text
                iFont.Drawing.DrawText("CG (inches)", _axisFont, bm, iColors.Black, bm.Width / 2, _InvY(endY - 35));
                var imgLabel = (isSide) ? _latCgLabel : _weightsLabel;
                // Vertical axis label image, placed at 42% of the spare height.
                g.DrawImage(imgLabel, 0, (int)((bm.Height - imgLabel.Height) * 0.42), true);
                
                // draw 2x subInterval lines on y-axis (wt axis) 
                float subIntrMult = _GetSubIncrFactor(_graphIncrMutliple.X);       // use same multiple of loop interval vs X-axis
                // Light sub-lines are drawn first, then the major lines with their labels over
                // them.
                _DrawGraphLineSet(isSide, g, bm, _graphLinePenLt, true, startX, endY, startY, endX, incrX * subIntrMult);
                
                // draw 2x subInterval lines on x-axis (cg axis)
                float subIntrMultY = _GetSubIncrFactor(_graphIncrMutliple.Y);
                _DrawGraphLineSet(isSide, g, bm, _graphLinePenLt, false, endY, startX, endX, startY, incrY * subIntrMultY);

                // draw arm (cg) major & minor label intervals on y-axis
                _DrawGraphLineSet(isSide, g, bm, _graphLinePen, true, startX, endY, startY, endX, incrX, _minRange.X, start0X);
                
                // draw wieght (cg) major & minor label intervals on x-axis
                _DrawGraphLineSet(isSide, g, bm, _graphLinePen, false, endY, startX, endX, startY, incrY, _minRange.Y, start0Y);
            }
            float _GetSubIncrFactor(int mult)
            {
                // Multiples 1, 2, 20 and 200 get halves, the others fifths. Example: multiple 5
                // with factor 0.2 puts a light line at every base unit.
                return (mult > 2 && mult != 20 && mult != 200) ? 0.2f : 0.5f;
            }
            void _DrawGraphLineSet(bool isSide, Graphics g, Bitmap bm, iPen pen, bool isAxisHorizontal, float linePosF, int lineStart, int lineEnd, float maxPos, float posIncr, float labelStart = 0, double labelIncr = double.NaN)
            {
                // Label value for the first line; it advances by labelIncr at each labelled line.
                double next = (float)labelStart;
                // Half-pixel tolerance so rounding error does not drop the last line.
                maxPos += 0.5f;
                var isLabeled = !double.IsNaN(labelIncr);
                // Side-mode weight-axis labels are shown in whole units, i.e. thousandths divided
                // by 1000.
                bool sideK1000 = isSide && !isAxisHorizontal;

                while (linePosF <= maxPos) {
                    int pos = (int)Math.Round(linePosF);
                    if (isAxisHorizontal) _DrawGraphLine(g, pen, pos, lineStart, pos, lineEnd);
                    else _DrawGraphLine(g, pen, lineStart, pos, lineEnd, pos);

                    if (isLabeled) {
                        var label = (sideK1000) ? Math.Round(0.001 * next, 3) : next;
                        string txtLabel = label.ToString();
                        _numberFont.MeasureText(txtLabel);
                        int txtX, txtY;
                        if (isAxisHorizontal) {     //center text to line start
                            txtX = pos - 15;
                            txtY = lineStart - 10;
                        } else {
                            // Longer labels start further left so they end before the axis.
                            txtX = lineStart - ((txtLabel.Length > 4) ? 50 : 42);
                            txtY = pos + 12;          // center text to line start
                        }
                        iFont.Drawing.DrawText(txtLabel, _numberFont, bm, iColors.Black, txtX, _InvY(txtY));
                        next += labelIncr;
                    }
                    linePosF += posIncr;
                    if (linePosF > maxPos) break;
                }
            }
            void _DrawGraphLine(Graphics g, iPen pen, int x1, int y1, int x2, int y2)
            {
                g.DrawLine(pen, x1, _InvY(y1), x2, _InvY(y2));
            }

            void _DrawingSetup(Bitmap bm, bool isSideArm)
            {
                // Night-mode pens are re-read each time so a mode change shows on the next graph.
                _perfPlotPenOutline = (CurrentState.IsNightMode) ? iPens.Lighter2Gray_Width4 : iPens.White_Width4;

                _graphLinePen = (CurrentState.IsNightMode) ? iPens.Black : iPens.DarkGray;
                _graphLinePenLt = (CurrentState.IsNightMode) ? iPens.Gray : iPens.Lighter2Gray;

                _CalcMinMaxRangeAndSpacing(isSideArm);        // pre-scale drawing regions to this limit setting

                // Existing pixels data returned about image               
                if (Constants.IsCompactLayout) {
                    _axisFont = iFonts.Tahoma13Bold;
                    _perfFont = iFonts.Tahoma14Bold;
                    _numberFont = iFonts.Tahoma12;
                    _drawMarginTopLeft = new Point(45 + 24, 30);
                    _drawMarginBtmRight = new Point(32 + 10, 43 + 14);
                } else {
                    _axisFont = iFonts.Tahoma14Bold;
                    _perfFont = iFonts.Tahoma16Bold;
                    _numberFont = iFonts.Tahoma12;
                    _drawMarginTopLeft = new Point(45 + 35, 35);
                    _drawMarginBtmRight = new Point(43 + 12, 50 + 14);
                }
                // Plot size is the bitmap minus both margins; _FindGraphSpacing needs it, so it
                // must be set first.
                _graphSizePixels = new Size(bm.Width - (_drawMarginTopLeft.X + _drawMarginBtmRight.X),
                                        bm.Height - (_drawMarginTopLeft.Y + _drawMarginBtmRight.Y));
                _FindGraphSpacing();
            }
            void _CalcMinMaxRangeAndSpacing(bool isSideArm)
            {
                _minRange = new PointF(float.MaxValue, float.MaxValue);
                _maxRange = new PointF(float.MinValue, float.MinValue);

                // In side mode this covers the right envelope, then the left with negated values.
                var limits = _prof.GetLimits(isSideArm, false);
                _ExpandMinMaxRange_ForList(limits, ref _minRange, ref _maxRange);

                if (isSideArm) {
                    limits = _prof.GetLimits(isSideArm, true);
                    _ExpandMinMaxRange_ForList(limits, ref _minRange, ref _maxRange, true);
                }
                // Result points are included so take-off, zero-fuel and empty-weight points always
                // fall inside the view.
                _ExpandMinMaxRange_ForList(_prof.Results.EnumerateResults(isSideArm), ref _minRange, ref _maxRange);

                _AddMinMaxRangePadding();
            }
            void _ExpandMinMaxRange_ForList(IEnumerable<IMoment> limits, ref PointF min, ref PointF max, bool isLeftSide = false)
            {
                foreach (var limit in limits) {
                    _minRange.X = (float)Math.Min(_minRange.X, limit.Arm);
                    _maxRange.X = (float)Math.Max(_maxRange.X, limit.Arm);
                    int weight = (isLeftSide) ? -limit.Weight : limit.Weight;
                    _minRange.Y = (float)Math.Min(_minRange.Y, (float)weight);
                    _maxRange.Y = (float)Math.Max(_maxRange.Y, (float)weight);
                }
            }
            void _AddMinMaxRangePadding()
            {
                PointF minSpacing = _targetLabelSpacing;
                // Artificially pad the range so its a round number
                _minRange.X -= minSpacing.X * 0.5f;
                _maxRange.X += minSpacing.X * 0.5f;
                _minRange.Y -= minSpacing.Y * 1.25f;
                _maxRange.Y += minSpacing.Y * 0.50f;

                // Round either end of our ranges to selfsame interval so its a round number
                _minRange.X = (float)Math.Floor(_minRange.X);
                _maxRange.X = (float)Math.Ceiling(_maxRange.X);
                _minRange.X = minSpacing.X * (float)Math.Floor(_minRange.X / minSpacing.X);
                _maxRange.X = minSpacing.X * (float)Math.Ceiling(_maxRange.X / minSpacing.X);

                _minRange.Y = minSpacing.Y * (float)Math.Floor(_minRange.Y / minSpacing.Y);
                _maxRange.Y = minSpacing.Y * (float)Math.Ceiling(_maxRange.Y / minSpacing.Y);
            }
            void _FindGraphSpacing(int roundDownsLeft = 3)
            {
                // For each axis, picks the smallest interval multiple that keeps the line count
                // within the pixel budget, then sets the label step to that multiple times the
                // base step.
                var minSpacing = _targetLabelSpacing;
                float spanX = _maxRange.X - _minRange.X;
                _graphSpacing.X = _CalcSpacing(out int linesX, out int linesMultX, _minGraphSpacing.Value, _graphSizePixels.Width, spanX, minSpacing.X);

                float spanY = _maxRange.Y - _minRange.Y;
                _graphSpacing.Y = _CalcSpacing(out int linesY, out int linesMultY, _minGraphSpacing.Value, _graphSizePixels.Height, spanY, minSpacing.Y);

                _graphLineCount = new Point(linesX, linesY);                        // #_s of lines to draw current scale = increasing inline multiple
                _graphIncrMutliple = new Point(linesMultX, linesMultY);    // minX=3pix, span=cg_max-min, numIncr=span/min, actSpacing=span/numIncr
                _labelSpacing = new PointF(linesMultX * minSpacing.X, linesMultY * minSpacing.Y); // Actual spacing between labels (max x, min y..)

                // Moves each minimum down to a whole label step; if either moved, spacing is
                // computed again, at most three times in all.
                if (roundDownsLeft > 0) {               // Normalize min values..
                    bool modifiedRange = false;
                    _minRange.X = _RoundDownMinRange(_minRange.X, _labelSpacing.X, ref modifiedRange);   // (fix Y axis start on an interval == label)
                    _minRange.Y = _RoundDownMinRange(_minRange.Y, _labelSpacing.Y, ref modifiedRange);
                    if (modifiedRange) {
                        _FindGraphSpacing(--roundDownsLeft);                    // pass back - retest range/spacing
                    }
                }
            }
            float _RoundDownMinRange(float minRange, float labelSpacing, ref bool wasModified)
            { 
                // Example: 1300 with step 200 gives 6 whole steps, so 1200 is returned and the
                // range is flagged modified. A negative value such as −1250 with step 500 goes
                // down to −1500.
                var intervals = (int)(Math.Abs(minRange) / labelSpacing);
                var v1 = (Math.Sign(minRange)) * intervals * labelSpacing;
                if (Math.Abs(v1 - minRange) < 0.01f) return minRange;
                wasModified = true;
                return (minRange < 0) ? v1 - labelSpacing : v1;             // round down
            }
            float _CalcSpacing(out int lines, out int intervalMultiple, int minSpacing, int drawSpan, float spanSize, float minInterval)
            {
                // Example: a 300-pixel span with a 40-pixel minimum allows 7 lines. A weight span
                // of 1100 at multiple 1 needs 11 lines, at multiple 2 needs 6, so 2 is chosen and
                // the step is 200.
                int max = Math.Max(MIN_DESIRED_LINES, drawSpan / minSpacing);
                int i = 0;
                do {
                    intervalMultiple = _multSet[i];
                    lines = (int)Math.Ceiling(spanSize / (intervalMultiple * minInterval));
                    if (lines <= max) break;
                    i++;
                } while (i < _multSet.Length);
                // If no multiple fits, the last one tried (1000) is used with its line count.
                return intervalMultiple * minInterval;
            }
        }
        #region Graph Utility
        /// <summary>
        /// Value-type IMoment used when enumerating result points for the graph range.
        /// </summary>
        public struct _Moment : IMoment
        {
            public int Weight { get; set; }              // Total Added Weight
            /// <summary>
            /// Weight in thousands, rounded to three decimals; setting it stores the nearest whole
            /// weight.
            /// </summary>
            public float WeightF1000 { get { return (float)Math.Round(Weight * 0.001f, 3); } set { Weight = (int)Math.Round(value * 1000f); } }
            public float Arm { get; set; }               // Average or Combined Arm Setting

            /// <summary>Check for __DEFAULT status where no moment has been set yet</summary>
            public bool IsNull { get { return Weight <= 0; } }
            /// <summary>
            /// Marks the value unset with int.MinValue, which IsNull reports because it is not
            /// above zero.
            /// </summary>
            public void MakeNull() { Weight = int.MinValue; }

            public _Moment(int wt, float arm) { Weight = wt; Arm = arm; }
        }
        /// <summary>
        /// Weight/arm point used for fixed-wing envelope points.
        /// </summary>
        public class Moment : IMoment
        {
            public static Moment Create(int weight, float arm) { return new Moment(weight, arm); }
            public int Weight { get; set; }             // Total Added Weight
            public float Arm { get; set; }              // Average or Combined Arm Setting
            public float WeightF1000
            {
                get { return (float)Math.Round(Weight * 0.001f, 3); }
                set { Weight = (int)Math.Round(value * 1000f); }
            }
            /// <summary>
            /// Moment of the point. Example: 200 at 37 gives 7400.
            /// </summary>
            public float Result { get { return Weight * Arm; } }

            /// <summary>
            /// Non-positive weights count as null, so ProcessLimits drops such envelope points.
            /// </summary>
            public bool IsNull { get { return Weight <= 0; } }
            public void MakeNull() { Weight = 0; }
            public Moment() { }
            public Moment(int weight, float arm) { Weight = weight; Arm = arm; }
            public override string ToString() { return GetSummary(""); }
            public void SetValues(int wt, float arm) { Weight = wt; Arm = arm; }
            /// <summary>
            /// Example: "1700 lbs @ 39.6 in" followed by the suffix.
            /// </summary>
            public string GetSummary(string suffix = "") { return $"{Weight} {WBProfile.WeightUnits} @ {Arm.ToString("0.0")} {WBProfile.DistUnits}{suffix}"; }
        }
        #endregion

        /// <summary>
        /// Clearance of one result. Moment.Weight holds the weight clearance and Moment.Arm the CG
        /// clearance; int.MinValue and NaN mean unknown.
        /// </summary>
        public class Clearance
        {
            public Moment Moment = new Moment(int.MinValue, float.NaN);
            public bool IsForeClearance;

            /// <summary>
            /// Side clearance for helicopters: Fore is the fore-arm clearance and SideK the side
            /// clearance in thousandths.
            /// </summary>
            public SideClearance SideResult = new SideClearance(ArmPair.NULL, false);
            public bool IsSideForeClearance;

            /// <summary>
            /// Shows the weight part alone while the side result is null.
            /// </summary>
            public override string ToString() { return (SideResult.Result.IsNull) ? Moment.ToString() : Moment + "/" + SideResult.ToString(); }
            public struct Result
            {
                public int Weight;
                public float Arm;
                public bool IsForeClearance;
                public Result(int wt, float arm, bool isForeC) { Weight = wt; Arm = arm; IsForeClearance = isForeC; }
            }
            public Result GetResult(bool isSide)
            {
                // Side results report the side clearance in place of weight and the fore-arm
                // clearance in place of arm, so one formatter serves both modes.
                return (isSide) ? new Result(SideResult.Result.SideK, SideResult.Result.Fore, IsSideForeClearance)
                                : new Result(Moment.Weight, Moment.Arm, IsForeClearance);
            }
        }
        /// <summary>
        /// Side clearance plus which side envelope it was measured against.
        /// </summary>
        public struct SideClearance
        {
            public ArmPair Result;
            public bool IsLeftSide;
            public SideClearance(ArmPair result, bool isLeft) { Result = result; IsLeftSide = isLeft; }
        }
        // Right/Left Sideache format for heli has/needs arms only unlike narmal arms/wt moments
        public struct ArmPair : IMoment
        {
            public float Fore;
            /// <summary>
            /// Side arm in thousandths, so it fits the integer Weight slot of IMoment.
            /// </summary>
            public int SideK;
            public static ArmPair Create(int sideK, float fore) { return new ArmPair(fore, sideK); }

            public bool IsNull { get { return float.IsNaN(Fore); } }
            public void MakeNull() { Fore = float.NaN; }

            /// <summary>
            /// Example: a side arm of 2.6 is stored as 2600 and reads back as 2.6.
            /// </summary>
            public float Side { get { return (float)(Math.Round(SideK * 0.001f, 3)); } set { SideK = (int)Math.Round(1000f * value); } }

            public ArmPair(float fore, float side) { Fore = fore; SideK = (int)Math.Round(side * 1000f); }
            public ArmPair(float fore, int sideK) { Fore = fore; SideK = sideK; }

            /// <summary>
            /// Explicit IMoment members map Weight to SideK and Arm to Fore, so the envelope code
            /// reads side limits as if they were weight limits.
            /// </summary>
            int IMoment.Weight { get { return SideK; } set { SideK = value; } }
            float IMoment.Arm { get { return Fore; } set { Fore = value; } }
            float IMoment.WeightF1000 { get { return Side; } set { Side = value; } }

            /// <summary>
            /// Null marker: fore arm NaN, side 0.
            /// </summary>
            public static readonly ArmPair NULL = new ArmPair(float.NaN, 0f);

            public override string ToString() { return GetSummary(); }
            public string GetSummary() { return $"{Side.ToString("0.00")} {WBProfile.DistUnits} @ {Fore.ToString("0.0")} {WBProfile.DistUnits}"; }            
            public void SetValues(float fore, int sideK) { Fore = fore; SideK = sideK; }
        }

        // Helpfer classes for armpair -> _armPair transisiton
        public class ArmPairRef : IMoment
        {
            /// <summary>
            /// Argument order (sideK, fore) matches the (weight, arm) creator used by
            /// _DeserializeLimits.
            /// </summary>
            public static ArmPairRef Create(int sideK, float fore) { return new ArmPairRef(fore, sideK); }

            public bool IsNull { get { return float.IsNaN(Fore); } }
            public void MakeNull() { Fore = float.NaN; }

            public float Fore { get { return _arms.Fore; } set { _arms.Fore = value; } }
            public int SideK { get { return _arms.SideK; } set { _arms.SideK = value; }}
            public float Side { get { return (float)(Math.Round(SideK * 0.001f, 3)); } set { SideK = (int)Math.Round(1000f * value); } }
            /// <summary>
            /// Wraps an ArmPair in a class, so presets can pass null for an absent point, which
            /// _limitsSW then skips.
            /// </summary>
            ArmPair _arms = ArmPair.NULL;
            public ArmPairRef(float fore, float side) { Fore = fore; SideK = (int)Math.Round(side * 1000f); }
            public ArmPairRef(float fore, int sideK) { Fore = fore; SideK = sideK;}

            int IMoment.Weight { get { return SideK; } set { SideK = value; } }
            float IMoment.Arm { get { return Fore; } set { Fore = value; } }
            float IMoment.WeightF1000 { get { return Side; } set { Side = value; } }

            public static readonly ArmPairRef NULL = new ArmPairRef(float.NaN, 0f);

            public override string ToString() { return GetSummary(); }
            public string GetSummary() { return $"{Side.ToString("0.00")} {WBProfile.DistUnits} @ {Fore.ToString("0.0")} {WBProfile.DistUnits}"; }
            public void SetValues(float fore, int sideK) { Fore = fore; SideK = sideK; }
        }


        #region Calc Results

        /// <summary>
        /// Calculated result: total weight plus fore and side arms.
        /// </summary>
        public class Moment2          // formerly CgPoint
        {
            public int Weight;

            // Forward CG & RightSide scaled as sideK (e.g. (-)3.31124f = 3311;., sumation = 994.86 = 2950952 
            public ArmPair Arms;
            public float Arm { get { return Arms.Fore; } set { Arms.Fore = value; } }
            public float ArmSide { get { return Arms.Side; } set { Arms.Side = value; } }
            /// <summary>
            /// Integer view of the side arm in thousandths; the grapher plots this value in side
            /// mode.
            /// </summary>
            public int ArmSideK { get { return Arms.SideK; } set { Arms.SideK = value; } }

            public float Result { get { return Weight * Arm; } }
            /// <summary>
            /// Side moment. Example: 1700 at a side arm of 0.5 gives 850.
            /// </summary>
            public float ResultSide { get { return Weight * ArmSide; } }
            public float GetArm(bool isSide) { return (isSide) ? ArmSide : Arm; }

            /// <summary>Check for __DEFAULT status where no moment has been set yet</summary>
            public bool IsNull { get { return Weight <= 0; } }
            /// <summary>
            /// Zero weight marks the result unset, as IsNull checks for non-positive weight.
            /// </summary>
            public void MakeNull() { Weight = 0; }

            public Moment2(int weight, float arm, float armSide) : this(weight, new ArmPair(arm, armSide)) { }
            public Moment2(int weight, ArmPair arms) { Weight = weight; Arms = arms; }

            public override string ToString() { return GetSummary_Both(""); }

            public string GetSummary(bool isSide = false, string suffix = "") { return (isSide) ? GetSummary_Side(suffix) : $"{Weight} {WBProfile.WeightUnits} @ {Arm.ToString("0.0")} {WBProfile.DistUnits}{suffix}"; }
            public string GetSummary_Side(string suffix = "") { return $"{Arm.ToString("0.0")} {WBProfile.DistUnits} @ {ArmSide.ToString("0.0")} {WBProfile.DistUnits}{suffix}"; }
            public string GetSummary_Both(string suffix = "") { return $"{Weight} {WBProfile.WeightUnits} @ {Arm.ToString("0.0")}/{ArmSide.ToString("0.0")} {WBProfile.DistUnits}{suffix}"; }
        }

        /// <summary>Calculated results from current WBProfile state and boundry arguments</summary>
        public class ResultsCalc
        {
            /// <summary>
            /// Take-off, zero-fuel and empty-weight results; they are readonly references updated
            /// in place by Update.
            /// </summary>
            public readonly Moment2 TowResult = new Moment2(0, 0, 0);                  // Calculated Result CG Inboard
            public readonly Moment2 ZfwResult = new Moment2(0, 0, 0);
            public readonly Moment2 BewResult = new Moment2(0, 0, 0);

            /// <summary>
            /// Results mirrored as stations, with arm, side arm and weight copied in Update.
            /// </summary>
            public readonly Station TowStation = new Station("Take-Off(TOW)", StationType.RESULT, 0, 1, 0, 0, new Content(null, ContentType.RESULT, 0, "Take-Off(TOW)"));
            public readonly Station ZfwStation = new Station("Zero-Fuel(ZFW)", StationType.RESULT, 0, 1, 0, 0, new Content(null, ContentType.RESULT, 0, "Zero-Fuel(ZFW)"));
                
            /// <summary>
            /// Combined clearance: the worse of the take-off and zero-fuel clearances, built in
            /// step 5 of Update.
            /// </summary>
            public readonly Clearance Clearance = new Clearance();  // Clearance of Final Result @ returned CG.Inboard X
            public readonly Clearance TowClearance = new Clearance();               // Clearance Summary from TOW to Limit @ CG.Inboard X
            public readonly Clearance ZfwClearance = new Clearance();
            /// <summary>
            /// Smallest weight reduction found by any station search for each result; int.MinValue
            /// means none was found.
            /// </summary>
            public int TowMaxLoseWeight = int.MinValue, ZfwMaxLoseWeight = int.MinValue;

            public bool IsSafe { get; private set; }                                    // Both TOW ZFW
            public bool IsTowSafe { get; private set; }                                 // From Clearance of TOW Result
            /// <summary>
            /// Update sets these from FindClearance; IsSafe is only set true at the end of Update.
            /// </summary>
            public bool IsZfwSafe { get; private set; }                                 // From Clearance of ZFW Result

            /// <summary>
            /// Normal and side text indexed 0 and 1; Update clears all three pairs.
            /// </summary>
            struct StringPair {
                public string Normal, Side;
                public string this[int index] {
                    get { return (index == 0) ? Normal : Side; }
                    set { if (index == 0) Normal = value; else Side = value; }
                }
                public void Clear() { Normal = Side = null; }
            }
            StringPair _TowClearanceSummaries, _ZfwClearanceSummaries, _ClearanceSummaries;
            
            /// <summary>
            /// True only when both the weight-envelope and side-envelope checks pass.
            /// </summary>
            public bool IsSafeOverall { get { return IsSafe && IsSafe_Side; } }
            public bool IsSafe_Side { get; private set; }
            public bool IsTowSafe_Side { get; private set; }
            public bool IsZfwSafe_Side { get; private set; }

            /// <summary>
            /// These accessors pick the side-envelope or weight-envelope value by the isSide flag.
            /// </summary>
            public bool GetIsSafe(bool isSide) { return (isSide) ? IsSafe_Side : IsSafe; }
            public bool GetIsTowSafe(bool isSide) { return (isSide) ? IsTowSafe_Side : IsTowSafe; }
            public bool GetIsZfwSafe(bool isSide) { return (isSide) ? IsZfwSafe_Side : IsZfwSafe; }
            
            public string GetTowClearanceSummary(bool isSide)
            {
                // Formats the take-off clearance; int.MinValue is passed as maxFixWeight, so it
                // never limits the shown weight.
                return _GetClearanceSummary(isSide, _TowClearanceSummaries, TowClearance, int.MinValue, GetIsTowSafe(isSide));
            }
            public string GetZfwClearanceSummary(bool isSide)
            {
                return _GetClearanceSummary(isSide, _ZfwClearanceSummaries, ZfwClearance, int.MinValue, GetIsZfwSafe(isSide));
            }
            public string GetClearanceSummary(bool isSide)
            {
                return _GetClearanceSummary(isSide, _ClearanceSummaries, Clearance, int.MinValue, GetIsSafe(isSide));
            }
            public IEnumerable<IMoment> EnumerateResults(bool isSideArm)
            {
                // Side mode yields the ArmPairs, whose Weight is SideK; otherwise weight/arm
                // values.
                if (isSideArm) {
                    yield return TowResult.Arms;
                    yield return ZfwResult.Arms;
                    yield return BewResult.Arms;
                } else {
                    yield return new _Moment(TowResult.Weight, TowResult.Arm);
                    yield return new _Moment(ZfwResult.Weight, ZfwResult.Arm);
                    yield return new _Moment(BewResult.Weight, BewResult.Arm);
                }
            }

            public void Update(WBProfile prof)
            {
                // Returns without touching the previous results when either source envelope list
                // is empty. The processed copies are built here on first use if ProcessLimits has
                // not run yet.
                if (prof.NormalForeLimits.Count == 0 || prof.NormalAftLimits.Count == 0) return;      // !!! Force clear this list
                if (prof._NormalForeLimits.Count == 0) prof.ProcessLimits();

                _ClearanceSummaries.Clear();
                _TowClearanceSummaries.Clear(); _ZfwClearanceSummaries.Clear();
                TowMaxLoseWeight = int.MinValue; ZfwMaxLoseWeight = int.MinValue;
                IsSafe = false; IsSafe_Side = false;

                // Pre-Calc - CLEAN SLATE all Content Results
                foreach (var st in prof.Stations) {
                    // Every content's search result is reset first, so values from earlier runs
                    // cannot survive the Min taken later.
                    foreach (var ct in st.EnumerateContent()) {
                        if (ct != null) {
                            ct.MaxAddWeight = int.MinValue;
                            ct.DoesMaxAddWeightSolveSafetyIssue = false;
                        }
                    }
                }
                // 1. Store BEW Results
                BewResult.Arm = prof.BasicEmptyAircraft.Arm;
                BewResult.ArmSide = prof.BasicEmptyAircraft.ArmSide;
                // For the HULL station this is the plain sum of its content weights.
                BewResult.Weight = prof.BasicEmptyAircraft.GetContentsWeight();

                // 2. Calculate TOW &  ZFW results
                // NOTE: The Correct Aircraft Weight/CG in inches is the summation of all fixed and variable weights
                prof.UpdateLoadedResult(TowResult, false);
                // Take-off uses all fuel; zero-fuel below counts fuel tanks at their fixed weight
                // only.
                TowStation.Arm = TowResult.Arm;
                TowStation.ArmSide = TowResult.ArmSide;
                TowStation.MainContent.Weight = TowResult.Weight;

                prof.UpdateLoadedResult(ZfwResult, true);
                ZfwStation.Arm = ZfwResult.Arm;
                ZfwStation.ArmSide = ZfwResult.ArmSide;
                ZfwStation.MainContent.Weight = ZfwResult.Weight;
                
                // 3. Calculate TOW & ZFW Envelope Clearance
                // Test is derived from the X=CG_Inboard (source) coordinates system
                // The <cgSide> element is SKETCHED without weights because both factors are plotted on same graph (prevent clutter)
                
                // Clearance - an amount of overload or default range border vs arbitrary cg point               
                IsTowSafe = prof.FindClearance(TowResult, out float cgTOWClearance, out int towWtClearance, out TowClearance.IsForeClearance);
                // The weight clearance goes into Moment.Weight and the CG clearance into
                // Moment.Arm.
                TowClearance.Moment.SetValues(towWtClearance, cgTOWClearance);

                if (prof.IsHelo) {
                    // A negative side arm selects the left envelope.
                    bool isLeft = TowResult.ArmSideK < 0;
                    IsTowSafe_Side = prof._sideAnal.FindSideClearance(isLeft, TowResult, out var foreArm, out int tOver, out TowClearance.IsSideForeClearance);
                    TowClearance.SideResult = new SideClearance(new ArmPair(foreArm, tOver), isLeft);
                }

                // Same clearance test for the zero-fuel result.
                IsZfwSafe = prof.FindClearance(ZfwResult, out float cgZFWClearance, out int zfwWtClearance, out ZfwClearance.IsForeClearance);
                ZfwClearance.Moment.SetValues(zfwWtClearance, cgZFWClearance);

                if (prof.IsHelo) {
                    bool isLeft = ZfwResult.ArmSideK < 0;
                    IsZfwSafe_Side = prof._sideAnal.FindSideClearance(isLeft, ZfwResult, out var foreArm, out int zOver, out ZfwClearance.IsSideForeClearance);
                    ZfwClearance.SideResult = new SideClearance(new ArmPair(foreArm, zOver), isLeft);
                }

                // Searches must keep the result safe only when both results are already safe.
                bool isSafeBoth = IsTowSafe && IsZfwSafe;

                // 4. Calculate Maximum Weight Increase at each Station - including % of safety features
                foreach (var st in prof.Stations) {
                    foreach (var ct in st.EnumerateContent()) {
                        int contentWt = ct == null ? 0 : ct.Weight;                                         // Calc Max Wt for *this empty Station* with ^isTOW || ^isZFW constraints

                        bool ttIsSafe = IsTowSafe;                                                          //* let's assume the TOW - SAFE 
                        // Each search starts with resolvesIssue set to its result's current
                        // safety, and may turn it true.
                        int towMaxWt = prof.FindMaxAddWeightAtStation(TowResult, st, isSafeBoth, contentWt, true, ref ttIsSafe);
                        bool zzIsSafe = IsZfwSafe;                                                          //* let's assume the ZFW - SAFE 
                        int zfwMaxWt = prof.FindMaxAddWeightAtStation(ZfwResult, st, isSafeBoth, contentWt, false, ref zzIsSafe);

                        // The stricter of the two answers applies. int.MinValue from either search
                        // makes the minimum int.MinValue, and the content is skipped.
                        int lowestMaxWt = Math.Min(towMaxWt, zfwMaxWt);
                        if (lowestMaxWt != int.MinValue) {

                            // Verify either or both: Fwd-CG AT (lowestMaxWt - ZFW). if NOT SAFE -> not a solution

                            if (!ct.DoesMaxAddWeightSolveSafetyIssue && (ttIsSafe || zzIsSafe)) {
                                // Cross-check: the answer came from one result, so it is applied
                                // to the other result too, and the content is flagged as solving
                                // the issue only when both stay inside the envelope.
                                bool tooFar = false;
                                if(ttIsSafe || zzIsSafe) {
                                    // Take-off gave the smaller answer, so the zero-fuel result is
                                    // tested with that weight added at this station.
                                    if (lowestMaxWt != zfwMaxWt) {
                                        float testCG_Zfw = WBProfile.FindCgWithAddedMoment(  //* CASE: CG(any) - Added(floodLimit) < limit FALSE
                                                            ZfwResult.Weight, ZfwResult.Arm, lowestMaxWt, st.Arm);
                                        tooFar |= !ttIsSafe || !prof.IsCgWeightSafe(testCG_Zfw, ZfwResult.Weight + lowestMaxWt, out var _x);
                                    }
                                    // Zero-fuel gave the smaller answer, so the take-off result is
                                    // tested with that weight added.
                                    if (lowestMaxWt != towMaxWt) {
                                        float testCG_Tow = WBProfile.FindCgWithAddedMoment(  //* CASE: TOW OVERLOAD 
                                                            TowResult.Weight, TowResult.Arm, lowestMaxWt, st.Arm);
                                        tooFar |= !zzIsSafe || !prof.IsCgWeightSafe(testCG_Tow, TowResult.Weight + lowestMaxWt, out var _y);
                                    }
                                }
                                if(!tooFar) ct.DoesMaxAddWeightSolveSafetyIssue = true;   // flag for yellow - pending a finding here, make RED it might safely go...
                            }

                            // Keeps the smaller of the stored and new answers; the reset value
                            // int.MinValue counts as unset.
                            ct.MaxAddWeight = GetWeightClearanceMinimum(ct.MaxAddWeight, lowestMaxWt);
                        }
                    }
                }

                // 5. Calculate Final Clearance just as above
                var minCgClearance = GetCombinedCgClearance(false, TowClearance, ZfwClearance);
                // Combined weight clearance: the smaller known value, or the one known negative
                // value.
                int combWtClearance = GetCombinedWeightClearance(towWtClearance, zfwWtClearance);
                Clearance.Moment.SetValues(combWtClearance, minCgClearance.Moment.Arm);
                Clearance.IsForeClearance = minCgClearance.IsForeClearance;

                // Overall safety is the pair computed before the search; the search does not
                // change it.
                IsSafe = isSafeBoth;

                // The same combination over the side clearances, with SideK in place of weight.
                var minCgSideClearance = GetCombinedCgClearance(true, TowClearance, ZfwClearance);
                int combSideKClearance = GetCombinedWeightClearance(TowClearance.SideResult.Result.SideK, ZfwClearance.SideResult.Result.SideK);
                Clearance.SideResult.Result.SetValues(minCgSideClearance.SideResult.Result.Fore, combSideKClearance);
                // Both side verdicts stay false for fixed-wing profiles, because only the
                // helicopter branches set them.
                IsSafe_Side = IsTowSafe_Side && IsZfwSafe_Side;
            }
            // uses Clearance.Arm, Clearance.IsForeClearance to output as a text string
            // This function also constrains the value at the MIN constraint margin - while _IS_FINAL -> (RED UP)
            string _GetClearanceSummary(bool isSide, StringPair txtClearances, Clearance clearance, int maxFixWeight, bool isSafe)
            {
                var sel = (isSide) ? 1 : 0;
                string retMsg = txtClearances[sel];
                if (!string.IsNullOrEmpty(retMsg)) return retMsg;

                // Builds the text from the selected clearance: the weight part, then the CG part.
                var forClearance = clearance.GetResult(isSide);
                int wtClearance = Math.Max(forClearance.Weight, maxFixWeight);
                float cgClearance = forClearance.Arm;
                retMsg = null;

                string cgSummary = "";
                if (!float.IsNaN(cgClearance)) {
                    // A CG clearance under 0.05 in size is shown as 0.
                    if (Math.Abs(cgClearance) < 0.05f) cgSummary = $"0 {WBProfile.DistUnits}";
                    else {                                   //-- Target MRG: Less Tricky
                        // For a fore clearance, a negative value gets a trailing ">"; otherwise a
                        // leading "<" is added. Example: fore clearance 1.04 gives "<+1.0in".
                        bool checkFore = (forClearance.IsForeClearance) ? (cgClearance < 0) : (cgClearance >= 0);
                        string eq = (checkFore) ? ">" : "";
                        string lt = (checkFore) ? "" : "<";
                        cgSummary = $"{lt}{_SignPrefix(cgClearance)}{cgClearance.ToString("0.0")}{WBProfile.DistUnits}{eq}";
                    }
                }
                // Unknown weight clearance shows only the CG part; if both parts are unknown the
                // text stays null.
                if (wtClearance == int.MinValue) {
                    if (!float.IsNaN(cgClearance)) retMsg = "(" + cgSummary + ")";
                } else {
                    // A safe result never shows a negative weight clearance.
                    if (isSafe && wtClearance < 0) wtClearance = 0;
                    // Side weight clearance is shown in distance units. Example: 1200 thousandths
                    // gives "+1.20 in". Combined example: weight 125 with the CG above gives
                    // "(+125 lbs, <+1.0in)".
                    string wtSummary = _SignPrefix(wtClearance) + ((isSide) ? $"{Math.Round(0.001 * wtClearance, 3):0.00} {WBProfile.DistUnits}" 
                                                : $"{wtClearance} {WBProfile.WeightUnits}" );
                    if (float.IsNaN(cgClearance)) retMsg = "(" + wtSummary + ")";
                    else retMsg = $"({wtSummary}, {cgSummary})";
                }
                txtClearances[sel] = retMsg;
                return retMsg;
            }
            string _SignPrefix(float num) { return (num < 0) ? "" : "+"; }
            public static Clearance GetCombinedCgClearance(bool isSide, Clearance c1, Clearance c2)
            {   // return worst case vs two arguments
                // Returns the clearance with the smaller CG value. When only one is known, that
                // one is returned if negative, otherwise the other (unknown) one.
                float cg1 = (isSide) ? c1.SideResult.Result.Fore : c1.Moment.Arm;
                float cg2 = (isSide) ? c2.SideResult.Result.Fore : c2.Moment.Arm;
                // When both CG clearances are NaN, c1 is returned.
                if (float.IsNaN(cg1)) {
                    if (!float.IsNaN(cg2)) return (cg2 < 0) ? c2 : c1;
                    return c1;
                } else
                if (!float.IsNaN(cg2)) return (cg1 <= cg2) ? c1 : c2;
                return (cg1 < 0) ? c1 : c2;
            }
            public static int GetCombinedWeightClearance(int w1, int w2)
            {
                // Both known gives the minimum. Only one known gives it if negative, otherwise
                // int.MinValue. Example: (−50, unknown) gives −50, and (120, unknown) gives
                // unknown.
                if (w1 != int.MinValue) {
                    if (w2 != int.MinValue) return Math.Min(w1, w2);
                    else return (w1 >= 0) ? int.MinValue : w1;
                } else {
                    if (w2 != int.MinValue) return (w2 >= 0) ? int.MinValue : w2;
                    else return int.MinValue;
                }
            }
            /// <summary> Weight Clearance minimum that returns better __DEFAULT means forget the negative = DO NOT ADD - NOT UTILIZED BELIEVING EVEN UNSAFE </summary>
            public static int GetWeightClearanceMinimum(int w1, int w2)
            {
                // int.MinValue means unset and is ignored in the minimum.
                if (w1 == int.MinValue) return w2;
                if (w2 != int.MinValue) return Math.Min(w1, w2); else return w1;
            }           
        }
        #endregion

        /// <summary>Station with in contents/weight & price (optional)</summary>
        public class Station
        {
            public string Name { get; set; }
            public StationType Type { get; set; }

            /// <summary>
            /// Fore arm of everything loaded here; contents carry no arm of their own.
            /// </summary>
            public float Arm { get; set; }                              // 1D single CG
            public float ArmSide { get; set; }                          // _Side_ CG: LEFT = (-) : RightAsForward          

            /// <summary>
            /// Count of content slots, clamped to 1..4 when set. Setting a different count rebuilds
            /// the array, keeping existing contents up to the new size.
            /// </summary>
            public int MaxContentCount
            {
                get { return (_Contents == null) ? 0 : _Contents.Length; }
                set { value = MathUtil.Clamp(value, MIN_CONTENT_COUNT, MAX_CONTENT_COUNT); if (MaxContentCount != value) ResetContents(value, _Contents); }
            }
            /// <summary>
            /// Content slots; ResetContents fills every slot with a content or an empty
            /// placeholder.
            /// </summary>
            WBProfile.Content[] _Contents;
            public bool IsFuelTank { get { return Type == StationType.Fuel; } }

            public int FixedWeight { get; set; }                        // Unusable fuel in tanks -> IsFuelTank
            public IEnumerable<WBProfile.Content> EnumerateContent()
            {
                if (_Contents != null) foreach (var x in _Contents) yield return x;
            }
            /// <summary>
            /// Without an array, a fresh empty content is returned instead of throwing.
            /// </summary>
            public WBProfile.Content GetContent(int index) { return (_Contents == null) ? WBProfile.Content.CreateEmpty(this) : _Contents[index]; }
            public void SetContent(int index, WBProfile.Content c)
            {
                // An out-of-range index is reported to the log before the assignment is attempted;
                // null becomes an empty content.
                if (index < 0 || index >= MaxContentCount) Log.CodingError("WBProfile.Station.SetContent() - index out of range: {0}, {1}, {2}", this, index, c);
                _Contents[index] = c ?? WBProfile.Content.CreateEmpty(this);
            }
            /// <summary>
            /// First slot; the empty-aircraft and result stations keep their single value here.
            /// </summary>
            public Content MainContent { get { return _Contents[0]; } }
            
            public const int UNLIMITED_VALUE = Int32.MaxValue;
            int _MaxWeight = Int32.MaxValue;
            /// <summary>
            /// Values of 0 or below, and values of 99999999 or more, mean unlimited. Example:
            /// presets passing 0 get Int32.MaxValue.
            /// </summary>
            public int MaxWeightAdvised { get { return _MaxWeight; } set { _MaxWeight = ((value > 0 && value < 99999999) ? value : UNLIMITED_VALUE); } }
            /// <summary>
            /// False for unlimited stations.
            /// </summary>
            public bool IsMaxWeightSpecified { get { return !(MaxWeightAdvised == UNLIMITED_VALUE); } }

            // Working Variables
            public bool IsNull { get { return Type == StationType._None; } }
            public void MakeNull() { Type = StationType._None; }
            /// <summary>
            /// Content type used for empty placeholders; types not listed map to _None.
            /// </summary>
            public ContentType DefaultContentType
            {
                get {
                    switch (Type) {
                        case StationType.HULL: return ContentType.HULL;
                        case StationType.Seat: return ContentType.Person;
                        case StationType.Storage: return ContentType.Cargo;
                        case StationType.Fuel: return ContentType.Fuel;
                        case StationType.Equipment: return ContentType.Equipment;
                    }
                    return ContentType._None;
                }
            }

            public Station(string name, StationType type, float arm, int maxContentCount = 1, int maxWeight = UNLIMITED_VALUE, int fixedWeight = 0, params Content[] contents)
                : this(name, type, arm, maxContentCount, maxWeight, fixedWeight, float.NaN, contents) { }

            public Station(string name, StationType type, float arm, int maxContentCount, int maxWeight, int fixedWeight, float armSide, params Content[] contents)
            {               
                // The name "HULL" is stored under the empty-aircraft label.
                if (name == "HULL") name = "B.E.W";
                Name = name; Type = type; Arm = arm; ArmSide = armSide; MaxWeightAdvised = maxWeight;
                FixedWeight = fixedWeight;

                // The slot count is clamped to 1..4, then raised to the number of contents
                // supplied, so none of them is dropped.
                maxContentCount = MathUtil.Clamp(maxContentCount, MIN_CONTENT_COUNT, MAX_CONTENT_COUNT);
                int initialized = (contents == null) ? 0 : contents.Length;
                if (maxContentCount < initialized) maxContentCount = initialized;
                ResetContents(maxContentCount, contents);
            }

            public void ResetContents(int maxContentCount = -1, IEnumerable<Content> contents = null)
            {
                // A negative count keeps the current count; the array is always replaced, so old
                // contents survive only if passed back in.
                if (maxContentCount < 0) maxContentCount = MaxContentCount;
                _Contents = new WBProfile.Content[maxContentCount];

                int contentCount = 0;
                if (contents != null) {
                    foreach (var c in contents) {
                        if (contentCount < maxContentCount) {
                            c.Station = this;
                            SetContent(contentCount++, c ?? WBProfile.Content.CreateEmpty(this));
                        }
                    }
                }
                // Slots past the supplied contents are filled with empty placeholders.
                for (int n = maxContentCount - 1; n >= contentCount; n--) SetContent(n, WBProfile.Content.CreateEmpty(this));
            }
            public override string ToString() { return $"Station[{Type}, {Arm}]"; }
            public int GetContentsWeight(bool isUnusedFuelOnly = false)
            {
                // Fuel tanks sum only usable weight above the fixed part, or only the fixed part
                // when isUnusedFuelOnly is set; other stations sum full weights.
                int weight = 0;  bool _fuelTank = IsFuelTank;
                foreach (var c in EnumerateContent()) {
                    if (_fuelTank) weight += isUnusedFuelOnly ? c.MinWeight : c.VariableWeight;
                    else weight += c.Weight;
                }
                return weight;
            }
            #region Serialization Support
            public void Serialize(TextWriter writer)
            {
                // Field order here must match Deserialize: name, type, arm, side arm, slot count,
                // advised maximum, fixed weight, then each content.
                writer.WriteLine(Name);
                writer.WriteLine(this.Type);
                writer.WriteLine(this.Arm);
                writer.WriteLine(this.ArmSide);
                writer.WriteLine(this.MaxContentCount);
                writer.WriteLine(this.MaxWeightAdvised);
                writer.WriteLine(this.FixedWeight);
                foreach (var ct in EnumerateContent()) WBProfile.Content.Serialize(writer, ct);
            }
            public static Station Deserialize(TextReader reader, int formatVer)
            {
                // The name line is kept as-is; each later field returns null with a log entry on a
                // parse failure.
                string str = reader.ReadLine();
                string nam = str;
                str = reader.ReadLine();
                if (!Enum.TryParse<StationType>(str, out var type))
                    return _ErrorOnDeserialize("Failed to parse StationType: " + str);

                str = reader.ReadLine();
                if (!float.TryParse(str, out float arm))
                    return _ErrorOnDeserialize("Failed to parse Arm: " + str);


                float armSide = float.NaN;
                // Side arm exists from format 1019; older records get NaN.
                if (formatVer >= 1019) {
                    str = reader.ReadLine();
                    if (!float.TryParse(str, out armSide))
                        return _ErrorOnDeserialize("Failed to parse ArmSide: " + str);
                }


                // _Contents entry
                str = reader.ReadLine();
                if (!int.TryParse(str, out int maxCt)) return _ErrorOnDeserialize("Failed to parse MaxContentCount: " + str);
                int maxWt = UNLIMITED_VALUE;
                int fixedWt = 0;
                // Advised maximum from format 1014 and fixed weight from 1016; older records
                // default to unlimited and 0.
                if (formatVer >= 1014) {
                    str = reader.ReadLine();
                    if (!int.TryParse(str, out maxWt)) return _ErrorOnDeserialize("Failed to parse MaxWeight: " + str);
                    if (formatVer >= 1016) {
                        str = reader.ReadLine();
                        if (!int.TryParse(str, out fixedWt)) return _ErrorOnDeserialize("Failed to parse FixedWeight: " + str);
                    }
                }
                // The constructor clamps the slot count, but the loop still reads the stored count
                // of content entries, keeping the reader aligned with what was written.
                var station = new Station(nam, type, arm, maxCt, maxWt, fixedWt, armSide);
                for (int n = 0; n < maxCt; n++) {
                    var ct = WBProfile.Content.Deserialize(reader, formatVer, station);
                    station.SetContent(n, ct);
                }
                return station;
            }
            static Station _ErrorOnDeserialize(string msg)
            {
                Log.Error("WeightBalance.Station.FromDeserialization() - failed: {0}", msg);
                // Returns null after logging; Deserialize then works with a null station.
                return null;
            }
            #endregion
            /// <summary>
            /// Slot-count range applied by the constructor and the MaxContentCount setter.
            /// </summary>
            public const int MIN_CONTENT_COUNT = 1, MAX_CONTENT_COUNT = 4;
        }

        #region Generative Profiles - CreateDefault() Impl.
        public static class Presets
        {
            /// <summary>
            /// Capacity times the current unit weight; with no aircraft the result is 0, which the
            /// fuel station then treats as unlimited.
            /// </summary>
            static int _FindMaxFuelWeight(AircraftProfile acp)
            {
                if (acp == null) return 0;
                double gallons = acp.FuelCapacity;     // Assume a Gallon - only supported unit right now..
                float weightUnit = GetWeightOfFuelUnit(acp.FuelType == AircraftProfile.FuelTypeOption.JetA);
                return (int)Math.Round(gallons * weightUnit);
            }
            /// <summary>
            /// Builds a fixed-wing profile from explicit numbers. Fore limits are min @ minArm, mid
            /// @ midArm, and max @ midArm2 when mid is below max. Aft limits are max @ maxArm and
            /// min @ maxArm2, where maxArm2 defaults to maxArm.
            /// </summary>
            static WBProfile _ConfigurePreset(AircraftProfile aircraft, int emptyWt, float emptyCG,
                int fsCount, float fsArm, int bsCount, float bsArm, float compArm, float compArm2, float fuelArm, int dfltFuel, int minWeight, int midWeight, int maxWeight,
                float minArm, float midArm, float midArm2, float maxArm, float maxArm2 = float.NaN)
            {
                var wbp = new WBProfile(aircraft, false);
                wbp.BasicEmptyAircraft.MainContent.Weight = emptyWt;
                wbp.BasicEmptyAircraft.Arm = emptyCG;
                wbp.BasicEmptyAircraft.ArmSide = 0;

                // fsCount and bsCount index this array, so they are 1 or 2 to pick the singular or
                // plural label.
                string[] seats = new string[] { "Seat", "Seats" };
                wbp.Stations.Add(new Station("Front " + seats[fsCount - 1], StationType.Seat, fsArm, fsCount, 0, 0, new Content(null, ContentType.Person, 175)));          // Pilot + Copilot

                if (bsCount > 0) {
                    wbp.Stations.Add(new Station("Back " + seats[bsCount - 1], StationType.Seat, bsArm, bsCount, Int32.MaxValue));
                }
                if (!float.IsNaN(compArm)) {
                    wbp.Stations.Add(new Station("Compartment", StationType.Storage, compArm, 1, Int32.MaxValue));
                }
                if (!float.IsNaN(compArm2)) {
                    wbp.Stations.Add(new Station("Compartment2", StationType.Storage, compArm2, 1, Int32.MaxValue));
                }
                // Fuel tank filled to capacity, with the advised maximum set to the same weight.
                int fuel = _FindMaxFuelWeight(aircraft);
                wbp.Stations.Add(new Station("Fuel Tank", StationType.Fuel, fuelArm, 1, fuel, 0, new Content(null, ContentType.Fuel, fuel)));

                // Limits
                wbp.NormalForeLimits.Add(new Moment(minWeight, minArm));
                wbp.NormalForeLimits.Add(new Moment(midWeight, midArm));
                // Equal mid and max weights skip the third fore point, which would duplicate the
                // top weight.
                if (midWeight < maxWeight) wbp.NormalForeLimits.Add(new Moment(maxWeight, midArm2));
                wbp.NormalAftLimits.Add(new Moment(maxWeight, maxArm));
                if (float.IsNaN(maxArm2)) maxArm2 = maxArm;
                wbp.NormalAftLimits.Add(new Moment(minWeight, maxArm2));
                return wbp;
            }
            public static WBProfile CreateNamedPreset(AircraftProfile aircraft, string modelCode, int fallbackNumSeats = 4)
            {
                // Known model codes map to fixed numbers; the first code reuses the generic
                // four-seat layout.
                if (modelCode == CESSNA_CESSNA_172S) return CreateGenericPreset(aircraft, 4);
                if (modelCode == PIPER_PA_28_161) {
                    return _ConfigurePreset(aircraft, 1520, 85.4f, 2, 80.5f, 2, 118.1f, 142.8f, float.NaN, 95, 288, 1200, 1950, 2450,
                                            83, 83, 87, 93);
                }
                if (modelCode == CESSNA_152) {
                    return _ConfigurePreset(aircraft, 1170, 29.7f, 2, 39f, 0, 0, 64f, 84f, 42.2f, 150, 1000, 1350, 1670,
                                            31, 31, 32.65f, 36.5f);
                }
                if (modelCode == CESSNA_150) {
                    return _ConfigurePreset(aircraft, 1100, 33.2f, 2, 39.1f, 0, 0, 63f, 85f, 42.2f, 135, 1100, 1600, 1600,
                                            30.9f, 32.75f, 32.75f, 37.5f, 37.3f);
                }
                if (modelCode == CESSNA_182R) {
                    return _ConfigurePreset(aircraft, 1860, 37.2f, 2, 37.0f, 2, 74f, 100f, 122f, 46.5f, 528, 1700, 2250, 3100,
                                            33f, 33f, 40.8f, 46f);
                }
                if (modelCode == PIPER_J3C65) {
                    return _ConfigurePreset(aircraft, 767, 16.52f, 1, 9, 1, 36, 49f, float.NaN, -18, 72, 700, 1200, 1200,
                                            10.6f, 10.6f, 10.6f, 22.7f);
                }
                if (modelCode == BEECHCRAFT_F33A) {
                    return _ConfigurePreset(aircraft, 2370, 82f, 2, 87f, 2, 124f, 114f, 150f, 75, 350, 2000, 2800, 3400, 77f, 75f, 82.1f, 86.7f, 83.7f);
                }
                if (modelCode == MOONEY_M20F) {
                    return _ConfigurePreset(aircraft, 1700, 44.49f, 2, 39.6f, 2, 75.7f, 95f, 119f, 48.4f, 384, 1840, 2470, 2470,
                                            41, 41.8f, 45, 51.6f);
                }
                if (modelCode == PIPER_PA22_150) {
                    return _ConfigurePreset(aircraft, 1200, 73.7f, 1, 81, 1, 97, 127f, float.NaN, 84f, 75, 1200, 1300, 1750,
                                            70.5f, 70.5f, 74f, 80f);
                }
                // Unknown codes fall back to the generic layout with the given seat count.
                return CreateGenericPreset(aircraft, fallbackNumSeats);
            }
            public static WBProfile CreateGenericPreset(AircraftProfile aircraft, int numSeats)
            {
                var wbp = new WBProfile(aircraft, false);
                // Everything scales with seat count. Example with 4 seats: empty 1600 @ 39, front
                // seats at 37, two back seats at 73, compartment at 95, fuel at 48. Limits are
                // fore 1500 @ 35, 1950 @ 35, 2550 @ 41 and aft 2550 @ 47, 1500 @ 47.
                wbp.BasicEmptyAircraft.MainContent.Weight = 600 + 250 * numSeats;
                wbp.BasicEmptyAircraft.Arm = 35 + numSeats;
                wbp.BasicEmptyAircraft.ArmSide = 0;

                if (numSeats == 1) {
                    wbp.Stations.Add(new Station("Pilot Seat", StationType.Seat, 33 + numSeats, 1, 0, 0, new Content(null, ContentType.Person, 175)));          // Pilot
                } else {
                    wbp.Stations.Add(new Station("Front Seats", StationType.Seat, 33 + numSeats, 2, 0, 0, new Content(null, ContentType.Person, 175)));          // Pilot + Copilot
                }
                if (numSeats > 2) {
                    if (numSeats == 3) wbp.Stations.Add(new Station("Back Seat", StationType.Seat, 65 + 2 * numSeats, 1, Int32.MaxValue));
                    else wbp.Stations.Add(new Station("Back Seats", StationType.Seat, 65 + 2 * numSeats, numSeats - 2, Int32.MaxValue));
                }
                wbp.Stations.Add(new Station("Compartment", StationType.Storage, 75 + numSeats * 5, 1, Int32.MaxValue));

                int fuel = _FindMaxFuelWeight(aircraft);
                float fuelArm = 40 + 2 * numSeats;
                wbp.Stations.Add(new Station("Fuel Tank", StationType.Fuel, fuelArm, 1, fuel, 0, new Content(null, ContentType.Fuel, fuel)));

                // Limits
                int n1 = 900 + 150 * numSeats, n2 = 1250 + 175 * numSeats, m = 1650 + 225 * numSeats;
                wbp.NormalForeLimits.Add(new Moment(n1, 31 + numSeats));
                wbp.NormalForeLimits.Add(new Moment(n2, 31 + numSeats));
                wbp.NormalForeLimits.Add(new Moment(m, 35 + 1.5f * numSeats));
                wbp.NormalAftLimits.Add(new Moment(m, 41 + 1.5f * numSeats));
                wbp.NormalAftLimits.Add(new Moment(n1, 41 + 1.5f * numSeats));
                return wbp;
            }
        }
        public static class Presets_Helo
        {
            /// <summary>
            /// One known helicopter code has its own numbers; every other code gets a second fixed
            /// layout.
            /// </summary>
            public static WBProfile CreateNamedPreset(AircraftProfile aircraft, string modelCode, int fallbackNumSeats = 4)
            {
                ArmPair _AP(double fore, double side) { return new ArmPair((float)fore, (float)side); }
                // Converts a side arm to thousandths, e.g. 2.6 becomes 2600.
                ArmPairRef _APR(double fore, double side) { return ArmPairRef.Create( (int) Math.Round(side * 1000.0), (float)fore ); }
                Moment _M(int wt, double arm) { return new Moment(wt, (float)arm); }

                // Null markers for absent stations (nulx) and absent side-limit points (nul); both
                // are skipped when the profile is built.
                ArmPair nulx = ArmPair.NULL;
                ArmPairRef nul = null;
                if (modelCode == HELO_R22) {
                    return _ConfigurePreset(aircraft, _M(873, 103.84), _AP(78, 10.7), _AP(78, 10.7), _AP(78, -9.3), _AP(78, -9.3), nulx, nulx, nulx, nulx,
                                            _AP(108.60, -11), 101, _AP(103.8, 10.7), 56,
                                            _M(920, 95.5), _M(1275, 95.5), _M(1370, 96.5), _M(1370, 100), _M(1175, 102), _M(920, 102),     // pilot limits
                                            _APR(95.5, 0), _APR(95.5, 1), _APR(98, 2.6), _APR(102, 1.2), _APR(102, 0), nul,  // right side limits
                                            _APR(95.5, 0), _APR(95.5, 0.8), _APR(97, 2.2), _APR(98, 2.2), _APR(102, 0.5), _APR(102, 0)   // left side limits
                                           );
                }
                return _ConfigurePreset(aircraft, _M(1510, 106.50), _AP(49.5, 12.2), _AP(44, 11.5), _AP(49.5, -10.4), _AP(44, -11.5), 
                                        _AP(79.5, 12.2), _AP(79.5, 12.2), _AP(79.5, -12.2), _AP(79.5, -12.2),
                                        _AP(106, -13.5), 177, _AP(102, 13), 102,
                                        _M(1600, 92), _M(2300, 92), _M(2500, 93), _M(2500, 98), _M(2100, 102.5), _M(1600, 102.5),   // pilot limits
                                        _APR(92, 0), _APR(92, 3), _APR(100, 3), _APR(102.5, 1.5), _APR(102.5, 0), nul,    // right side limits
                                        _APR(92, 0), _APR(92, 3), _APR(100, 3), _APR(102.5, 1.5), _APR(102.5, 0), nul     // left side limits
                                        );  
            }
            static int _FindMaxFuelWeight(AircraftProfile acp)
            {
                if (acp == null) return 0;
                double gallons = acp.FuelCapacity;     // Assume a Gallon - only supported unit right now..
                float weightUnit = WBProfile.GetWeightOfFuelUnit(acp.FuelType == AircraftProfile.FuelTypeOption.JetA);
                return (int)Math.Round(gallons * weightUnit);
            }
            /// <summary>
            /// Builds a helicopter profile. Stations with a null arm pair are skipped, fuel tanks
            /// are capped at their default fuel weight, and only non-null limit points are added.
            /// </summary>
            static WBProfile _ConfigurePreset(
                AircraftProfile aircraft, Moment empty, ArmPair pilotArms, ArmPair bpilotArms, ArmPair fPassArms, ArmPair bfPassArms,
                ArmPair aRPassArms, ArmPair baRPassArms, ArmPair aLPassArms, ArmPair baLPassArms, 
                ArmPair mainTankArms, int mainDfltFuelWt, ArmPair auxTankArms, int auxDfltFuelWt,
                        Moment pFore1Limit, Moment pFore2Limit, Moment pFore3Limit, Moment pAft1Limit, Moment pAft2Limit, Moment pAft3Limit,
                        ArmPairRef pR1Side, ArmPairRef pR2Side, ArmPairRef pR3Side, ArmPairRef pR4Side, ArmPairRef pR5Side, ArmPairRef pR6Side,
                        ArmPairRef pL1Side, ArmPairRef pL2Side, ArmPairRef pL3Side, ArmPairRef pL4Side, ArmPairRef pL5Side, ArmPairRef pL6Side
                        )
            {
                var wbp = new WBProfile(aircraft, true);
                wbp.BasicEmptyAircraft.MainContent.Weight = empty.Weight;
                wbp.BasicEmptyAircraft.Arm = empty.Arm;
                wbp.BasicEmptyAircraft.ArmSide = 0;

                // Each station holds a single content, has an unlimited advised maximum, and
                // carries its side arm.
                Station _AddStation(string name, StationType type, ArmPair arms, Content[] contents)
                    {
                        // A null arm pair means this station is absent from the layout.
                        if (arms.IsNull) return null;
                        var x = new Station(name, type, arms.Fore, 1, 0, 0, arms.Side, contents);
                        wbp.Stations.Add(x);
                        return x;
                    }
                _AddStation("Pilot Seat", StationType.Seat, pilotArms, new Content[] { new Content(null, ContentType.Person, 175)});
                _AddStation("Pilot Bags", StationType.Storage, bpilotArms, new Content[] { });
                _AddStation("Co-Pilot Seat", StationType.Seat, fPassArms, new Content[] { });
                _AddStation("Co-Pilot Bags", StationType.Storage, bfPassArms, new Content[] { });
                _AddStation("BackRight Seat", StationType.Seat, aRPassArms, new Content[] { });
                _AddStation("BackRight Bags", StationType.Storage, baRPassArms, new Content[] { });
                _AddStation("BackLeft Seat", StationType.Seat, aLPassArms, new Content[] { });
                _AddStation("BackLeft Bags", StationType.Storage, baLPassArms, new Content[] { });

                // Variable PROPS: FUEL TANKS
                _tankSW( _AddStation("Main Tank", StationType.Fuel, mainTankArms, new Content[] { new Content(null, ContentType.Fuel, mainDfltFuelWt) }), mainDfltFuelWt);
                // A skipped tank returns null, which _tankSW ignores.
                _tankSW( _AddStation("Aux Tank", StationType.Fuel, auxTankArms, new Content[] { new Content(null, ContentType.Fuel, auxDfltFuelWt) }), auxDfltFuelWt);

                // Limits
                _limitsSW(wbp.NormalForeLimits, new IMoment[] { pFore1Limit, pFore2Limit, pFore3Limit });
                // Empty slots among the limit points are skipped by _limitsSW.
                _limitsSW(wbp.NormalAftLimits, new IMoment[] { pAft1Limit, pAft2Limit, pAft3Limit });
                _limitsSW(wbp.NormalRightForeLimits, new IMoment[] { pR1Side, pR2Side, pR3Side });
                _limitsSW(wbp.NormalRightAftLimits, new IMoment[] { pR4Side, pR5Side, pR6Side });
                _limitsSW(wbp.NormalLeftForeLimits, new IMoment[] { pL1Side, pL2Side, pL3Side });
                _limitsSW(wbp.NormalLeftAftLimits, new IMoment[] { pL4Side, pL5Side, pL6Side });
                return wbp;
            }
            static void _tankSW(Station station, int maxFuelWt = int.MaxValue, int unusedFuelWt = 0)
            {
                if (station != null) {
                    // Fixed (unusable) fuel defaults to 0, and the advised maximum is the default
                    // fuel weight.
                    station.FixedWeight = unusedFuelWt;
                    station.MaxWeightAdvised = maxFuelWt;
                }
            }
            static void _limitsSW<T>(List<T> limits, IMoment[] momentSet) where T : IMoment
            {
                foreach (var x in momentSet) {
                    // Adds only entries of the list's type that are not null, so null ArmPairRef
                    // slots and NaN points are left out.
                    if (x is T m && !m.IsNull) limits.Add(m);
                }
            }
        }
        /// <summary>
        /// Model codes matched by CreateNamedPreset.
        /// </summary>
        public const string CESSNA_CESSNA_172S = "C172S"; 
        public const string PIPER_PA_28_161 = "PA28-161";
        public const string CESSNA_152 = "C152";
        public const string CESSNA_150 = "C150";
        public const string CESSNA_182R = "C182R";
        public const string PIPER_J3C65 = "J3-C65";
        public const string BEECHCRAFT_F33A = "BB-F33A";
        public const string MOONEY_M20F = "M20F";
        public const string PIPER_PA22_150 = "PA22-150";

        /// <summary>
        /// Helicopter model code matched by Presets_Helo.CreateNamedPreset.
        /// </summary>
        const string HELO_R22 = "R22";
        #endregion

        #region Records Archive

        /// <summary>
        /// Computed once from the aircraft save folder, then cached for the rest of the run.
        /// </summary>
        public static string RecordsFolder { get { return _RecordsFolder ?? (_RecordsFolder = AircraftProfile.SaveFolder + RecordsFolderName + "/"); } }
        static string _RecordsFolder;
        public const string RecordsFolderName = "WBRecords", RecordsFileExt = ".iwbr", RecordsSearchPattern = "*" + RecordsFileExt;
        /// <summary>
        /// Marker line written in place of a null profile; Deserialize returns null when it reads
        /// it.
        /// </summary>
        private const string NullEntry = "<|.NULL-WBP.|>";

        public static void Serialize(WBProfile prof, TextWriter writer)
        {
            if (prof != null) prof._Serialize(writer);               // null instances should be serialized by caller
            else writer.WriteLine(NullEntry);
        }
        void _Serialize(TextWriter writer)
        {            
            // Field order must match Deserialize: name, empty station, helicopter flag, station
            // count and stations, fore and aft limits, then the four side lists for helicopters.
            writer.WriteLine(AircraftName);
            BasicEmptyAircraft.Serialize(writer);
            writer.WriteLine(IsHelo);           // FormatVersion >= 1021

            writer.WriteLine(Stations.Count);
            foreach (var station in Stations) station.Serialize(writer);
            _SerializeLimits("Fore", NormalForeLimits, writer);
            _SerializeLimits("Aft", NormalAftLimits, writer);
            if (IsHelo) {
                _SerializeLimits("RightFore", NormalRightForeLimits, writer);
                _SerializeLimits("RightAft", NormalRightAftLimits, writer);
                _SerializeLimits("LeftFore", NormalLeftForeLimits, writer);
                _SerializeLimits("LeftAft", NormalLeftAftLimits, writer);
            }
        }
        public static WBProfile Deserialize(AircraftProfile aircraft, TextReader reader, int formatVersion)
        {
            // Formats older than the first supported version give null without reading anything.
            if (formatVersion < FirstFormatVersion) {
                return null;
            }
            
            string str = reader.ReadLine();
            if (str == NullEntry) return null;

            // When an aircraft is given and its name differs, the mismatch is logged and the
            // aircraft's name is adopted.
            if (aircraft != null && str != aircraft.Name) {
                Log.Warn("WBProfile.Deserialize() - aircraft name no longer matches: {0} vs {1}", str, aircraft.Name);
                str = aircraft.Name;
            }
            var station = Station.Deserialize(reader, formatVersion);
            bool isHelo = false;
            string line;
            // Older formats carry no helicopter flag and load as fixed-wing.
            if (formatVersion >= FirstFormatVersion_HELO) {
                line = reader.ReadLine();
                if (!bool.TryParse(line, out isHelo))
                    return _ErrorOnDeserialize("Failed to parse IsHelo mode: " + line);
            }
            // The constructor creates the side lists that the helicopter branch fills below.
            var wbp = new WBProfile(aircraft, isHelo);
            wbp.AircraftName = str;
            wbp.BasicEmptyAircraft = station;

            line = reader.ReadLine();
            if (!int.TryParse(line, out int stationCount)) return _ErrorOnDeserialize("Failed to parse Station Count: " + line);
            for (int m = 0; m < stationCount; m++) {
                station = Station.Deserialize(reader, formatVersion);
                // Stations stored with type _None are read and then dropped.
                if(station.Type != StationType._None) {
                    wbp.Stations.Add(station);
                }
            }
            // Each list returns an error text or null; the first error is logged and ends loading
            // with null.
            string parseException = _DeserializeLimits("Normal-Fore", wbp.NormalForeLimits, reader, Moment.Create);
            if (parseException != null) return _ErrorOnDeserialize(parseException);
            parseException = _DeserializeLimits("Normal-Aft", wbp.NormalAftLimits, reader, Moment.Create);
            if (parseException != null) return _ErrorOnDeserialize(parseException);

            if (wbp.IsHelo) {
                if (formatVersion < FirstFormatVersion_HELO) 
                    return _ErrorOnDeserialize($"Helo Mode enabled in unsupported Format Version: {formatVersion} < 1020");
                parseException = _DeserializeLimits("Normal-RightFore", wbp.NormalRightForeLimits, reader, ArmPairRef.Create);
                if (parseException != null) return _ErrorOnDeserialize(parseException);
                parseException = _DeserializeLimits("Normal-RightAft", wbp.NormalRightAftLimits, reader, ArmPairRef.Create);
                if (parseException != null) return _ErrorOnDeserialize(parseException);
                parseException = _DeserializeLimits("Normal-LeftFore", wbp.NormalLeftForeLimits, reader, ArmPairRef.Create);
                if (parseException != null) return _ErrorOnDeserialize(parseException);
                parseException = _DeserializeLimits("Normal-LeftAft", wbp.NormalLeftAftLimits, reader, ArmPairRef.Create);
                if (parseException != null) return _ErrorOnDeserialize(parseException);
            }
           
            // Loaded points are cleaned and sorted, and results computed, before the profile is
            // returned.
            wbp.ProcessLimits();
            wbp.UpdateResults();
            return wbp;
        }
        static WBProfile _ErrorOnDeserialize(string msg)
        {
            Log.Error("WeightBalance.Profile.FromDeserialization() - failed: {0}", msg);
            return null;
        }

        void _SerializeLimits<T>(string limitType, List<T> limits, TextWriter writer) where T : IMoment
        {
            // Count, then a weight line and an arm line per point; for side lists the weight line
            // holds SideK.
            writer.WriteLine(limits.Count);
            foreach (var limit in limits) {
                writer.WriteLine(limit.Weight);
                writer.WriteLine(limit.Arm);
            }
        }
        static string _DeserializeLimits<T>(string limitType, List<T> limits, TextReader reader, Func<int, float, T> creator) where T : IMoment
        {
            string str = reader.ReadLine();
            // Points parsed before a failure have already been added to the list when the error
            // text is returned.
            if (!int.TryParse(str, out int count)) return "Failed to parse " + limitType + "-Limit-Count: " + str;
            for (int i = 0; i < count; i++) {
                str = reader.ReadLine();
                if (!int.TryParse(str, out int wt)) return $"Failed to parse {limitType}-Limit-Weight: {i}, {str}";
                str = reader.ReadLine();
                if (!float.TryParse(str, out float arm)) return $"Failed to parse {limitType}-Limit-Arm: {i}, {str}";

                var limit = creator( wt, arm);
                limits.Add(limit);
            }
            return null;
        }

        public void SaveRecord(IForm parentForm)
        {
            var fp = CurrentState.FlightPlan;
            // A flight plan with no route counts as no plan.
            if (fp != null && fp.Route.Count == 0) fp = null;

            string defaultName = AircraftProfile.Current.Name + "-" + (fp?.Name ?? "NoPlan");
            string recordName = UI.Instance.Keyboard_GetInput(parentForm, "Weight/Balance Record Name", "Save", defaultName);
            if (string.IsNullOrEmpty(recordName)) return;

            var now = Time.Now;
            // The file name starts with a timestamp followed by the entered name and the record
            // extension.
            string title = Utilities.Paths.TimeStampToFileName(now) + "-" + recordName + RecordsFileExt;
            string file = RecordsFolder + title;
            StreamWriter sw = null;
            try {
                Utilities.Paths.EnsureDirectoryExists(RecordsFolder);
                sw = new StreamWriter(file, false);
                // The format version is written first so LoadRecord can read it before the
                // profile.
                sw.WriteLine(WBProfile.FormatVersion);
                _Serialize(sw);
                string ts = now.ToShortDateString() + ", " + now.ToShortTimeString();
                iMessageBox.ShowModal(parentForm, "Weight/Balance Profile Record Saved:\n\n   " + recordName + "\n   (" + ts + ")", "W/B Profile Saved - SUCCESS");
            }
            catch (Exception ex) {
                Log.Error("WBProfile.SaveRecord() - failed: {0}, {1}", file, ex);
                iMessageBox.ShowModal(parentForm, "FAILED to save Weight/Balance Profile Record:\n\n   " + recordName + "\n\nError: " + ex.Message, "FAILED to Save Profile");
            }
            finally {
                // The writer is closed on both success and failure.
                if (sw != null) sw.Close();
            }
        }

        /// <summary> Display a list of all saved and tagged weight and balance designs </summary>
        public static void BrowseRecords()
        {
            var plogf = new Forms.WBProfileListRecordsForm(null);
            plogf.ShowDialog();
        }
        public static List<string> GetSortedRecordsFileList()
        {
            var list = new List<string>(Directory.GetFiles(RecordsFolder, RecordsSearchPattern));    // BROWSE works with all formats..
            list.Sort();                                                                              // Alphabetical Sort - tieback to Date
            return list;
        }
        public static WBProfile LoadRecord(string filepath)
        {
            StreamReader sr = null;
            try {
                sr = new StreamReader(filepath);
                // A first line that is not a number returns null. Passing no aircraft keeps the
                // stored aircraft name.
                if (int.TryParse(sr.ReadLine(), out int formatVer)) {
                    return Deserialize(null, sr, formatVer);
                }
            }
            catch (Exception ex) {
                Log.Error("WBProfile.LoadRecord() - exception: {0}, {1}", filepath, ex);
            }
            finally {
                if (sr != null) sr.Close();
            }
            return null;
        }
        #endregion

        #region (side) IsCgSafe -> FindSideMaxWeightAtSideCG() and base WB.CG methods
        class CompareCgLimits<T> : IComparer<T> where T : IMoment
        {
            bool _isFore;
            public CompareCgLimits(bool isFore) { _isFore = isFore; }
            public int Compare(T x, T y)
            {
                // Fore points sort by rising weight and aft points by falling weight; equal
                // weights sort by rising arm in both cases.
                if (_isFore) {
                    if (x.Weight == y.Weight) return x.Arm.CompareTo(y.Arm);             // Drop identical points (shouldn't be any anyway)
                    else return x.Weight.CompareTo(y.Weight);
                } else {
                    if (x.Weight == y.Weight) return x.Arm.CompareTo(y.Arm);
                    else return y.Weight.CompareTo(x.Weight);
                }
            }
        }

        /// <summary>
        /// Common shape of envelope points and results. For side data, Weight holds the side arm in
        /// thousandths.
        /// </summary>
        public interface IMoment
        {
            bool IsNull { get; }
            void MakeNull();
            int Weight { get; set; }                     // Total Added Weight
            /// <summary>
            /// Weight expressed in thousands, or the side arm in units for side data.
            /// </summary>
            float WeightF1000 { get; set; }
            float Arm { get; set; }                      // Average or Combined Arm Setting
        }

        bool _ProcessLimits<T>(List<T> srcList1, List<T> srcList2, List<T> adjList1, List<T> adjList2) where T : IMoment
        {
            // Cleans both source lists, copies them into the processed lists, then fixes the join
            // between the edges.
            var x = _ProcessLimits(srcList1, true);
            x |= _ProcessLimits(srcList2, false);
            adjList1.Clear(); adjList1.AddRange(srcList1);
            adjList2.Clear(); adjList2.AddRange(srcList2);

            // If the last fore point is at or forward of the first aft point and lighter than it,
            // that aft point is moved onto the end of the fore list.
            if (srcList1.Count > 0 && srcList2.Count > 0) {
                var c1 = srcList1[srcList1.Count - 1];
                var c2 = srcList2[0];
                if (c1.Arm <= c2.Arm && c1.Weight < c2.Weight) {
                    Log.WarnLimited( "WBProfile.ProcessLimits() - shifted first Aft Limit to become Final Fore Limit: {0} vs {1}", c1, c2);
                    adjList1.Add(c2);
                    adjList2.RemoveAt(0);
                }
            }
            if (adjList1.Count > 0 && adjList2.Count > 0) {
                // Aft points heavier than the fore list's top are moved over; then, if the aft
                // list now starts lighter, the fore top is inserted as the aft start. Example:
                // fore [1500 @ 35, 2400 @ 39] with aft [2550 @ 47, 1500 @ 47] ends as fore [1500 @
                // 35, 2400 @ 39, 2550 @ 47] and aft [2550 @ 47, 1500 @ 47].
                while (adjList2.Count > 0 && adjList2[0].Weight > adjList1[adjList1.Count - 1].Weight) {
                    adjList1.Add(adjList2[0]);
                    adjList2.RemoveAt(0);
                }
                if(adjList2.Count>0 && adjList1.Count>0) {
                    if (adjList2[0].Weight < adjList1[adjList1.Count - 1].Weight)
                        adjList2.Insert(0, adjList1[adjList1.Count - 1]);
                }
            }
            // Reports only cleaning changes to the sources, not the join adjustment.
            return x;
        }
        /// <summary>drop dupes and resort sets of lists</summary>
        bool _ProcessLimits<T>(List<T> limits, bool isFore) where T : IMoment
        {
            // Empty lists are left alone and count as unchanged.
            if (limits.Count == 0) return false;
            bool modified = false;
            // Null points (non-positive weight, or NaN fore arm for side points) are removed
            // first.
            for (int i = limits.Count - 1; i >= 0; i--) {
                if (limits[i].IsNull) { modified = true; limits.RemoveAt(i); }
            }

            CompareCgLimits<T> compare = new CompareCgLimits<T>(isFore);
            limits.Sort(compare);
            if (limits.Count > 1) {         // drop dupes
                // After sorting, identical points sit next to each other; walking from the end,
                // each point equal to the last kept one is removed.
                IMoment prev = limits[limits.Count - 1];
                for (int i = limits.Count - 2; i >= 0; i--) {
                    IMoment next = limits[i];
                    if (next.Weight == prev.Weight && next.Arm == prev.Arm) {
                        modified = true;
                        limits.RemoveAt(i);
                    } else prev = next;
                }
            }
            return modified;
        }

        /// <summary>Check Whether Profiles are compatible for swapping purposes</summary>
        public bool AreStationsCompatible(WBProfile other)
        {
            // Both station sequences, including the empty aircraft, must match in count and, index
            // by index, in slot count, type, arm and side arm.
            if (other == null) return false;
            var stList1 = new List<Station>(GetAllStations());
            var stList2 = new List<Station>(other.GetAllStations());
            if (stList1.Count != stList2.Count) return false;

            for (int i = 0; i < stList1.Count; i++) {
                var st1 = stList1[i];
                var st2 = stList2[i];
                if (st1.MaxContentCount != st2.MaxContentCount ||
                    st1.Type != st2.Type ||
                    st1.Arm != st2.Arm ||
                    st1.ArmSide != st2.ArmSide) return false;
            }
            return true;
        }

        /// <summary>Side (lateral) CG analysis of a helicopter profile: fore arm vs side arm (sideK) limits</summary>
        public class SideAnalysis
        {
            /// <summary>
            /// Owning profile whose side lists this analyzer reads.
            /// </summary>
            WBProfile _prof;
            public SideAnalysis(WBProfile prof) { _prof = prof; }

            public bool FindSideClearance(bool isLeftSide, Moment2 result, out float cgClearance, out int sideKClearance, out bool isForeClearance)
            {
                // Mirrors FindClearance with the side arm in thousandths in place of weight: the
                // fore arm is measured against the side envelope of the chosen side.
                float cg = result.Arm;
                int sideK = result.ArmSideK;
                bool isSafe = IsSideCgSafe(isLeftSide, cg, sideK, out int maxSideK);
                // Arm span over side points at or above the allowed side value. With no qualifying
                // point, all outputs are unknown and the result is unsafe.
                if (!_FindMinMaxCGLimit(isLeftSide, out float minCG, out float maxCG, maxSideK)) {
                    cgClearance = float.NaN;
                    sideKClearance = int.MinValue;
                    isForeClearance = true;
                    return false;
                }
                float foreClearance, aftClearance;
                // Fore and aft arm clearance at this side value, with the same 0.05 rules as the
                // weight envelope.
                float foreCG = _FindForeCGAtWeight(sideK, isLeftSide);
                if (float.IsNaN(foreCG)) foreClearance = (cg <= minCG - 0.05f) ? cg - minCG : float.NaN;
                else foreClearance = cg - foreCG;

                float aftCG = _FindAftCGAtWeight(sideK, isLeftSide);
                if (float.IsNaN(aftCG)) aftClearance = (cg >= maxCG + 0.05f) ? maxCG - cg : float.NaN;
                else aftClearance = aftCG - cg;

                isForeClearance = float.IsNaN(aftClearance) || (!float.IsNaN(foreClearance) && foreClearance <= aftClearance);
                cgClearance = (isForeClearance) ? foreClearance : aftClearance;
                // Side clearance in thousandths, e.g. an allowed 2200 against 1500 gives 700.
                sideKClearance = (maxSideK == int.MinValue) ? int.MinValue : maxSideK - sideK;
                if (!isSafe && sideKClearance == int.MinValue && cgClearance < 0 && cgClearance >= -0.05f) {
                    cgClearance = 0;            // rounding tolerance
                    isSafe = true;
                }
                return isSafe;
            }
            public bool IsSideCgSafe(bool isLeftSide, float cg, float weight, out int maxSideKCG)
            {
                // Allowed side value at this fore arm, with 1 thousandth of slack.
                maxSideKCG = _FindMaxSideCGAtCG(isLeftSide, cg, out _, out _, out var _);
                if (maxSideKCG == int.MinValue) return false;
                if (weight > maxSideKCG + 1) return false;
                return true;
            }
            int _FindMaxSideCGAtCG(bool isLeftSide, float cg, out bool isTooFarForward, out bool isTooFarBack, out IMoment highestLimit)
            {
                highestLimit = null;
                // Same segment search and 0.05 inward retry as the weight envelope, over the
                // chosen side's limits.
                if (!_FindLineLimitAtCG(isLeftSide, cg, out IMoment start, out IMoment end, out isTooFarForward, out isTooFarBack) || start == null) {
                    cg += isTooFarForward ? 0.05f : -0.05f;                     // If a bit too far in certain direction, try again (rounding)
                    if (!_FindLineLimitAtCG(isLeftSide, cg, out start, out end, out isTooFarForward, out isTooFarBack) || start == null)
                        return int.MinValue;
                }
                highestLimit = (start.Weight >= end.Weight) ? start : end;
                float diffArm = end.Arm - start.Arm;
                if (diffArm == 0) return Math.Max(start.Weight, end.Weight);

                float percent = (cg - start.Arm) / diffArm;
                return (int)((1 - percent) * start.Weight + percent * end.Weight);
            }
            bool _FindLineLimitAtCG(bool isLeftSide, float cg, out IMoment start, out IMoment end, out bool isTooFarForward, out bool isTooFarBack)
            {
                start = end = null;
                isTooFarForward = true;
                isTooFarBack = true;
                float prevCGLimit = float.MinValue;
                float cmpIf1stSmaller = cg, ifLater = cg;
                // Walks the chosen side envelope in outline order, keeping only segments whose
                // fore arm rises.
                foreach (var limit in _prof.GetLimits(true, isLeftSide)) {
                    if (limit.Arm > prevCGLimit && start != null) {
                        if (ifLater >= prevCGLimit) {
                            isTooFarForward = false;
                            if (cmpIf1stSmaller <= limit.Arm) {
                                isTooFarBack = false;
                                end = limit;
                                return true;
                            }
                        } else {
                            isTooFarBack = false;
                        }
                    }
                    start = limit; prevCGLimit = limit.Arm;
                }
                return false;
            }
            /// <summary>
            /// Side point nearest the fore arm; on ties, the larger side value wins.
            /// </summary>
            int _FindMaxWeightLimitNearestCG(float cg, bool isLeftSide)
            {
                float minDist = float.MaxValue;
                int maxSideK = int.MinValue;
                foreach (var limit in _prof.GetLimits(true, isLeftSide)) {
                    float dist = Math.Abs(limit.Arm - cg);
                    if (dist < minDist) {
                        minDist = dist;
                        maxSideK = limit.Weight;
                    } else if (dist == minDist && limit.Weight > maxSideK) {
                        maxSideK = limit.Weight;
                    }
                }
                return maxSideK;
            }
            /// <summary>
            /// Fore-arm span over side points whose side value is at least atSideCG.
            /// </summary>
            bool _FindMinMaxCGLimit(bool isLeftSide, out float minCGLimit, out float maxCGLimit, int atSideCG)
            {
                minCGLimit = float.MaxValue; maxCGLimit = float.MinValue;
                bool found = false;
                foreach (var limit in _prof.GetLimits(true, isLeftSide)) {
                    if (limit.Weight >= atSideCG) {
                        found = true;
                        if (limit.Arm < minCGLimit) minCGLimit = limit.Arm;
                        if (limit.Arm > maxCGLimit) maxCGLimit = limit.Arm;
                    }
                }
                return found;
            }
            /// <summary> Interpolate the FRONT limit of the CG @ side CG </summary>
            float _FindForeCGAtWeight(int sideKCG, bool isLeftSide)
            {
                // Interpolates the fore arm at a side value along the processed fore side list,
                // whose side values rise. Example: 1000 @ 95.5 to 2600 @ 98 at 1800 gives 96.75.
                ArmPairRef start = ArmPairRef.NULL, end = ArmPairRef.NULL;
                var startSideK = int.MinValue;
                foreach (var limit in (isLeftSide) ? _prof._NormalLeftForeLimits : _prof._NormalRightForeLimits) {
                    if (limit.SideK > startSideK && !start.IsNull && sideKCG >= startSideK && sideKCG <= limit.SideK) {
                        end = limit;
                        int scale = end.SideK - start.SideK;
                        float pct = Math.Abs((scale == 0) ? 0.5f : ((float)(sideKCG - start.SideK)) / scale);
                        return (1 - pct) * start.Fore + pct * end.Fore;
                    }
                    start = limit; startSideK = limit.SideK;
                }
                return float.NaN;
            }
            /// <summary> Interpolate the AFT limit of the CG @ side CG </summary>
            float _FindAftCGAtWeight(int sideKCG, bool isLeftSide)
            {
                // Interpolates along the processed aft side list, whose side values fall; a side
                // value outside the range gives NaN.
                ArmPairRef start = ArmPairRef.NULL, end = ArmPairRef.NULL;
                var startSideK = int.MinValue;
                foreach (var limit in (isLeftSide) ? _prof._NormalLeftAftLimits : _prof._NormalRightAftLimits) {
                    if (limit.SideK < startSideK && !start.IsNull && sideKCG <= startSideK && sideKCG >= limit.SideK) {
                        end = limit;
                        int scale = end.SideK - start.SideK;
                        float pct = Math.Abs((scale == 0) ? 0.5f : ((float)(sideKCG - start.SideK)) / scale);
                        return (1 - pct) * start.Fore + pct * end.Fore;
                    }
                    start = limit; startSideK = limit.SideK;
                }
                return float.NaN;
            }
        }
        #endregion

        /// <summary>
        /// Written and parsed by member name in records, so renaming a member would break loading
        /// of saved files.
        /// </summary>
        public enum ContentType
        {
            _None = 0,
            HULL = 1,
            Person = 2,
            Fuel = 3,
            Cargo = 4,
            Equipment = 5,
            RESULT = 6,
        }
        /// <summary>
        /// Also stored by name in records; _None stations are dropped on load.
        /// </summary>
        public enum StationType : byte
        {
            _None = 0,
            Seat = 1,
            Storage = 2,
            Fuel = 3,
            Equipment = 4,
            HULL = 5,
            RESULT = 6,
        }
    }
}
