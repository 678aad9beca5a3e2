/*
 * Builds one row of the route-comparison list in the approval form, defines small data holders for
 * route planning, and traces outlines of unsafe terrain cells on an elevation grid.
 * RealPlanControl lays out its labels once, in its constructor, and compares its plan against
 * BaselineRoute. In ElevationProcessor, FindHighTerrainContours calls _FindSafetyRatings, which
 * fills the shared _edgeData grid and the cell geometry fields, before calling _FindContours,
 * which reads them. _FindContours marks each blocked cell's open sides, then walks each outline
 * through _FindShapeOutline, _ProcessBlock and _GetBlock, and turns it into a simplified Contour.
 * The loop coarsens the level of detail until the outlines fit a point budget.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using lorriRo;
using lorriRo.Controls;
using lorriRo.Forms;
using lorriRo.Elevations;

namespace lorriRo
{
    public partial class RealPlan
    {
        internal partial class ApprovalForm : iForm
        {
            /// <summary>
            /// One row in the approval form's route list. It shows the route type, any fuel stops,
            /// total time, fuel, distance and cost, and for a non-baseline route the difference of
            /// each from BaselineRoute.
            /// </summary>
            public class RealPlanControl : iContainerControl
            {
                #region Creation
                /// <summary>
                /// Rows stack when they are created one after another: y is passed by reference,
                /// and the constructor advances it by the row height.
                /// </summary>
                public static RealPlanControl Create(FlightPlan fp, RouteType rType, bool isCurrent, bool isBaseline, iRadioButton.ButtonSet radioSet, ref int y, bool isExpanded)
                {
                    return new RealPlanControl(fp, rType, isCurrent, isBaseline, radioSet, ref y, isExpanded);
                }
                public override string ToString()
                {
                    return "RtCtl[" + Frame.ToString() + "]";
                }
                #endregion

                #region Data Members

                public FlightPlan FP;
                public RouteType Type;
                public iRadioButton RadioOpt;

                #endregion
                #region Variable Data Members
                iBrush _bgBrush = RealPlan.s_DefaultRouteBackground;
                iPen _borderPen = RealPlan.s_ForecolorPen;
                iPen _borderPenDown = RealPlan.s_ForecolorPenDown;
                #endregion

                #region Constructor
                /// <summary>
                /// Every label is added here, in one pass. If any step throws, the exception is
                /// logged and the row keeps only the children added before the failure.
                /// </summary>
                protected RealPlanControl(FlightPlan fp, RouteType rType, bool isCurrent, bool isBaseline, iRadioButton.ButtonSet radioSet, ref int posY, bool isExpanded)
                {
                    // With no BaselineRoute there is nothing to compare against. The row is then
                    // treated as the baseline, so no difference is computed and BaselineRoute is
                    // never dereferenced below.
                    if (!isBaseline && BaselineRoute == null)
                    {
                        isBaseline = true;
                    }
                    FP = fp;
                    Type = rType;
                    try
                    {
                        IsClickable = true;
                        iColor txtColor = iControl.DefaultTextColor;
                        iColor cumColor = s_CumColor;
                        int width = RouteControlWidth;
                        int height = RouteControlHeight;
                        // The row sits 5 pixels from the left at the caller's current y. The y
                        // given to the children further down (5) is relative to this frame.
                        Rectangle rect = new Rectangle(5, posY, width, height);
                        Init(null /*name*/, null /*font*/, rect /*frame*/, null /*brush*/, null /*color*/);
                        posY += height;
                        int x = X0;
                        int y = 5;
                        bool is_narrow = _isNarrow;
                        int h = RouteControlHeight - 10;
                        int w = X1 - X0 - 2;
                        rect = new Rectangle(x, y, w, h);
                        // Counts intermediate fuel stops: waypoints that are both a fuel stop and
                        // a take-off location, excluding the last waypoint and the waypoint at
                        // index 1. Two such waypoints give the caption "<type>\n(2 fuel stops)".
                        // Zero gives the type alone.
                        int stops = 0;
                        Waypoint last = fp.Route.LastWaypoint;
                        foreach (Waypoint wp in fp.Route)
                        {
                            if (wp.IsFuelStop && wp.IsTakeOffLocation && wp != last && wp.Index != 1)
                            {
                                ++stops;
                            }
                        }
                        string plural = (stops == 1 ? "stop" : "stops");
                        string caption = Type.ToString() + (stops == 0 ? "" : "\n(" + stops.ToString() + " fuel " + plural + ")");
                        // Expanded rows show a radio button in the shared radioSet, tagged with
                        // the RouteType and preselected for the current plan. Collapsed rows show
                        // the same caption as a plain label.
                        if (isExpanded)
                        {
                            RadioOpt = AddControl<iRadioButton>(new iRadioButton(radioSet, caption, rect, _labelBold));
                            // The row itself was marked clickable above; the radio button inside
                            // it is not.
                            RadioOpt.IsClickable = false;
                            if (isCurrent)
                            {
                                RadioOpt.Select();
                            }
                            RadioOpt.Tag = Type;
                        }
                        else
                        {
                            AddControl<iLabel>(new iLabel(caption, rect /*frame*/, 0 /*imageID*/, _nameStyle));
                        }

                        Waypoint thisWP = FP.Route.LastWaypoint;
                        // baseWP stays null for the baseline row. Every use of it below is guarded
                        // by !isBaseline.
                        Waypoint baseWP = isBaseline ? null : BaselineRoute.Route.LastWaypoint;
                        string diffTimes = null;
                        if (!isBaseline)
                        {
                            Time deltaTimes = thisWP.TimeOffsetFromStart - baseWP.TimeOffsetFromStart;
                            // A time difference of at most 45 seconds either way is shown in
                            // seconds, and anything larger in minutes. For example, 30,000 ms
                            // gives "30 sec". The int cast truncates toward zero.
                            if (Math.Abs(deltaTimes.Milliseconds) <= 45 * 1000)
                            {
                                diffTimes = ((int)deltaTimes.ToSeconds()).ToString() + " sec";
                            }
                            else
                            {
                                diffTimes = ((int)deltaTimes.ToMinutes()).ToString() + " min";
                            }
                        }

                        // add times
                        int minTotal = (int)((thisWP.TimeOffsetFromStart.Milliseconds + (30 * 1000)) / (60 * 1000));
                        // minTotal rounds the elapsed time to the nearest minute by adding 30 s
                        // before the integer division. For example, 5,430,000 ms (90.5 min)
                        // becomes 5,460,000 / 60,000 = 91, so hr = 1 and min = 31.
                        int hr = minTotal / 60;
                        int min = minTotal - (hr * 60);
                        int unitWidth = is_narrow ? 28 : 32;
                        int minLeft = unitWidth;
                        // The hours value carries the time difference beneath it, in an
                        // 80-pixel-wide label. The minutes column starts at X1 + minLeft +
                        // unitGap.
                        _AddData(hr.ToString("00"), "h", X1, minLeft, diffTimes, 80);
                        int unitGap = is_narrow ? 8 : 12;
                        // The minutes column is left out once the whole-hour count reaches 100.
                        if (hr < 99.5)
                        {
                            // When a difference exists, the minutes column passes "" rather than
                            // null. This shortens its value label by the same 30 pixels as the
                            // hours label, so the two line up. _AddData draws no difference label
                            // for an empty string.
                            _AddData(min.ToString("00"), "m", X1 + minLeft + unitGap, unitWidth, diffTimes == null ? null : "");
                        }


                        // add fuel
                        float fuelBurned = thisWP.FuelBurnedSinceStart;
                        string fuelAbbrev = CurrentState.Settings.FuelUnitAbbrev;
                        // Totals of 100 or more drop the decimal. For example, 142.6 shows as
                        // "143" and 42.6 shows as "42.6".
                        string fuelTotal = fuelBurned >= 100 ? fuelBurned.ToString("0") : fuelBurned.ToString("0.0");
                        string fuelDiff = null;
                        if (!isBaseline)
                        {
                            // The difference keeps its sign. _AddData colours the label by the
                            // leading '-'.
                            fuelDiff = (thisWP.FuelBurnedSinceStart - baseWP.FuelBurnedSinceStart).ToString("0.0") + " " + fuelAbbrev;
                        }
                        _AddData(fuelTotal, fuelAbbrev, X2, ColumnWidth, fuelDiff);


                        // add distances
                        double dist = thisWP.DistanceFromStart.InNauticalMiles;
                        string distTotal = dist >= 100 ? dist.ToString("0") : dist.ToString("0.0");
                        string distAbbrev = "nm";
                        string distDiff = null;
                        if (!isBaseline)
                        {
                            double diff = dist - baseWP.DistanceFromStart.InNauticalMiles;
                            // Only differences of 100 or more lose the decimal. Negative ones
                            // always keep one decimal place, so -150 shows as "-150.0 nm".
                            if (diff >= 100)
                            {
                                distDiff = diff.ToString("0") + " nm";
                            }
                            else
                            {
                                distDiff = diff.ToString("0.0") + " nm";
                            }
                        }
                        _AddData(distTotal, distAbbrev, X3, ColumnWidth, distDiff);

                        // add costs
                        float cost = fp.CostEstimateDollars;
                        // Costs of $10 or more are whole dollars. Smaller costs show cents, so 7.5
                        // shows as "$7.50".
                        string cstTotal = "$" + (cost >= 10 ? cost.ToString("0") : cost.ToString("0.00"));
                        w -= 15;
                        string cstDiff = null;
                        if (!isBaseline)
                        {
                            float baseline = BaselineRoute.CostEstimateDollars;
                            float diff = cost - baseline;
                            // Differences of $10 or more either way are formatted with "#" (whole,
                            // rounded). Smaller ones get two decimals. Because this branch needs
                            // |diff| ≥ 10, "#" never meets a zero here.
                            if (Math.Abs(diff) >= 10)
                            {
                                cstDiff = diff.ToString("#");
                            }
                            else
                            {
                                cstDiff = diff.ToString("0.00");
                            }

                            // The sign is moved in front of the dollar sign: Substring(1) drops
                            // the '-'. For example, -12.4 → "-12" → "-$12", and 3.5 → "3.50" →
                            // "$3.50".
                            if (diff < 0)
                            {
                                cstDiff = "-$" + cstDiff.Substring(1);
                            }
                            else
                            {
                                cstDiff = "$" + cstDiff;
                            }
                        }
                        // The cost column has no units label and is 15 pixels narrower than the
                        // other columns.
                        _AddData(cstTotal, null, X4, ColumnWidth - 15, cstDiff);
                    }
                    catch (Exception ex)
                    {
                        // A failure is only logged. The partially built row still stays in place.
                        Log.ErrorLimited("RealPlanControl.Construct() - failed with exception: {0}, {1}", FP, ex);
                    }
                }

                /// <summary>
                /// Gives the difference label the same width as the value column.
                /// </summary>
                private void _AddData(string txt, string units, int x, int width, string diff)
                {
                    _AddData(txt, units, x, width, diff, width);
                }
                /// <summary>
                /// Lays out one data column: a value label sized to its measured text, an optional
                /// units label right after it, and an optional difference label below. Every label
                /// has font scaling disabled, so the measured widths stay valid.
                /// </summary>
                private void _AddData(string txt, string units, int x, int width, string diff, int diffWidth)
                {
                    int hgt = RouteControlHeight - 10;
                    // A non-null diff reserves a 30-pixel strip at the bottom for the difference
                    // label. This applies even when diff is empty.
                    if (diff != null)
                    {
                        hgt -= 30;
                    }
                    Rectangle r = new Rectangle(x, 5, width, hgt);
                    r.X = x;
                    // The value label is as wide as its text plus 3 pixels. The width argument
                    // only matters here through diffWidth.
                    int w = _dataStyle.Font.MeasureText(txt).Width + 3;
                    r.Width = w;
                    AddControl<iLabel>(new iLabel(txt, r, 0, _dataStyle)).IsFontScalingDisabled = true;
                    if (units != null)
                    {
                        // The units label starts 2 pixels before the value label's right edge and
                        // sits 4 pixels lower. Its height shrinks by the same 4 pixels, so
                        // r.Bottom stays where the value label ended.
                        r.X = r.Right - 2;
                        r.Y += 4;
                        r.Height -= 4;
                        AddControl<iLabel>(new iLabel(units, r, 0, _unitsStyle)).IsFontScalingDisabled = true;
                    }
                    if (!string.IsNullOrEmpty(diff))
                    {
                        // A leading '-' means the route does better than the baseline. The label
                        // is then green and wrapped as "(-$12)". Anything else is dark red with a
                        // plus added, as in "(+$3.50)".
                        bool isgreen = diff.Length >= 1 && diff[0] == '-';
                        // The difference label fills the 30-pixel strip reserved above, directly
                        // below the value label.
                        r = new Rectangle(x, r.Bottom, diffWidth, 30);
                        iFont font = LabelFont;
                        iColor color = isgreen ? (iColor)iColors.Green : (iColor)iColors.Red_Dark;
                        string pref = isgreen ? "(" : "(+";
                        AddControl<iLabel>(new iLabel(pref + diff + ")", r, 0, font, (iBrush)null, color)).IsFontScalingDisabled = true;
                    }
                }

                private void _PopulateData()
                {
                }
                private void SetAltBtn_Click(iControl arg1, Point mouseLoc)
                {
                }
                private void SetAlt_Click(iControl ctrl, Point mouseLoc)
                {
                }
                #endregion

                #region iControl Overrides

                /// <summary>
                /// Paints the row's background and border before the child labels, which
                /// base.OnDraw then draws on top.
                /// </summary>
                protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
                {
                    Rectangle r = new Rectangle(x + _frame.Left, y + _frame.Top, _frame.Width, _frame.Height - 1);
                    // The row whose plan is CurrentState.FlightPlan gets the selected background.
                    // The check runs on every draw, so the highlight follows the current plan
                    // without the row being rebuilt.
                    iBrush bk = FP == CurrentState.FlightPlan ? s_SelectedRouteBackground : s_DefaultRouteBackground;
                    g.FillRectangle(bk, r);
                    iPen border = IsMouseDown ? _borderPenDown : _borderPen;
                    g.DrawRectangle(border, r);
                    base.OnDraw(g, bitmap, x, y);
                }

                #endregion

                #region Static Data Members

                static iColor s_CumColor = new iColor(iColors.ReddishBrown, iColors.AmberDarker);

                #endregion
            }
        }

        /// <summary>
        /// Pairs a flight plan with its duration and fuel burned.
        /// </summary>
        public class FlightPlanEntry
        {
            public FlightPlan Plan;
            public Time Duration;
            public float FuelBurned;
        }
        /// <summary>
        /// Cost of an altitude change, made of fuel, time and required ramp time.
        /// </summary>
        public struct AltitudeChangeCost
        {
            /// <summary>
            /// All three costs are zero.
            /// </summary>
            public static readonly AltitudeChangeCost Free = new AltitudeChangeCost(0, 0, 0);
            public float FuelCost;
            public double TimeCost;
            public double RampTimeRequired;

            public AltitudeChangeCost(float fuelCost, double timeCost, double rampTimeReq)
            {
                FuelCost = fuelCost;
                TimeCost = timeCost;
                RampTimeRequired = rampTimeReq;
            }
            /// <summary>
            /// Prints FuelCost after a dollar sign and TimeCost followed by "hrs".
            /// </summary>
            public override string ToString()
            {
                return "ACC[$" + FuelCost.ToString() + ", " + TimeCost.ToString() + " hrs, " + RampTimeRequired.ToString() + " ramp]";
            }
        }
        /// <summary>
        /// The obstructions found at one altitude, with the cost of changing altitude from it.
        /// </summary>
        public class ObstructionData
        {
            public Altitude Altitude;
            public List<Shape> Obstructions;
            public AltitudeChangeCost[] ChangeCosts;
            public lorriRo.RealPlan.PathFinding.ShapeReplacement StartReplacement;
            public lorriRo.RealPlan.PathFinding.ShapeReplacement EndReplacement;

            /// <summary>
            /// Converts the altitude from feet. StartReplacement and EndReplacement are not set
            /// here and stay null until assigned.
            /// </summary>
            public ObstructionData(int altFt, List<Shape> obstructions, AltitudeChangeCost[] changeCosts)
            {
                Altitude = lorriRo.Altitude.FromFeet(altFt);
                Obstructions = obstructions;
                ChangeCosts = changeCosts;
            }
        }

        /// <summary>
        /// A path over the run of planner waypoints that follows _startWP. The run ends before the
        /// first real waypoint that is a fuel stop or not a RealPlan point.
        /// </summary>
        public class RoutePath : IRoutePath
        {
            Waypoint _startWP;
            Waypoint _finalWP;
            #region IRoutePath members


            public string ShortName
            {
                get
                {
                    return _startWP.ObjectShortName;
                }
            }

            public int WaypointCount { get; private set; }

            public bool IsEmpty
            {
                get
                {
                    return false;
                }
            }

            public Waypoint Airport
            {
                get
                {
                    return _startWP;
                }
            }

            public ArincDB.PathType PathType
            {
                get
                {
                    return ArincDB.PathType.RealPlan;
                }
            }

            public bool IsCustomPath()
            {
                return false;
            }

            public bool IsLoadedToFlightPlan { get { return true; } }
            #endregion
            /// <summary>
            /// Unlike Airport, which returns the start waypoint itself, this returns the waypoint
            /// after it.
            /// </summary>
            public Waypoint FirstWaypoint
            {
                get
                {
                    return _startWP.NextRealWaypoint;
                }
            }

            public Waypoint LastWaypoint
            {
                get
                {
                    return _finalWP;
                }
            }
            /// <summary>
            /// _finalWP and WaypointCount are cached here. Call UpdateCount again after the route
            /// changes.
            /// </summary>
            public RoutePath(Waypoint startWP)
            {
                _startWP = startWP;
                UpdateCount();
            }
            /// <summary>
            /// Walks forward from _startWP. Pseudo waypoints are skipped without being counted or
            /// ending the run. The walk stops at the first other waypoint that is a fuel stop or
            /// not a RealPlan point, and that waypoint is excluded. For example, start → P1 →
            /// pseudo → P2 → fuel stop gives count 2 and _finalWP = P2. With nothing after the
            /// start, _finalWP is _startWP and the count is 0.
            /// </summary>
            public void UpdateCount()
            {
                Waypoint wp = _startWP;
                Waypoint cursor = _startWP;
                int count = 0;
                while (true)
                {
                    Waypoint nm = cursor.NextRealWaypoint;
                    if (nm == null)
                    {
                        break;
                    }
                    cursor = nm;
                    // The cursor still advances past a pseudo waypoint, so the next step continues
                    // after it.
                    if (!nm.IsPseudoWaypoint)
                    {
                        if (!nm.IsRealPlanPoint || nm.IsFuelStop)
                        {
                            break;
                        }
                        wp = nm;
                        ++count;
                    }
                }
                _finalWP = wp;
                WaypointCount = count;
            }

            /// <summary>
            /// Removes the planner-inserted legs following _startWP, up to the next waypoint that
            /// is a fuel stop or not a RealPlan point, or to the route's end. When updateRoute is false the route is left
            /// unchanged. Take-off end points are removed before the indices are read, so that
            /// startIndex and endIndex describe the route after that removal.
            /// </summary>
            public void UnAssign(string reason, bool updateRoute)
            {
                if (!updateRoute)
                {
                    return;
                }
                _startWP.Route._RemoveTakeOffEndPoints();
                int startIndex = _startWP.Index;
                Waypoint wp = _startWP;
                // Unlike UpdateCount, this walk does not set pseudo waypoints apart. Any waypoint
                // that is not a RealPlan point, or is a fuel stop, ends it.
                do
                {
                    wp = wp.NextRealWaypoint;
                } while (wp != null && wp.IsRealPlanPoint && !wp.IsFuelStop);
                // endIndex is -1 when the walk ran off the end of the route. Otherwise it is the
                // stopping waypoint's index minus 2.
                int endIndex = wp == null ? -1 : wp.Index - 2;

                _startWP.Route.Plan.RemoveRealPlanInsertions(startIndex, endIndex);
            }
        }
        internal partial class ElevationProcessor
        {
            #region Enums and Structs

            /// <summary>
            /// A grid cell and the edge being followed there. The indices are stored as ushort, so
            /// they must fit in 0..65535; the cast truncates larger values.
            /// </summary>
            private struct Index2
            {
                public ushort LtIndex;
                public ushort LgIndex;
                public Edges Edge;

                public Index2(int ltIndex, int lgIndex, Edges edge)
                {
                    LtIndex = (ushort)ltIndex;
                    LgIndex = (ushort)lgIndex;
                    Edge = edge;
                }
                public override String ToString()
                {
                    return "Index[" + LtIndex.ToString() + ", " + LgIndex.ToString() + "] - " + Edge.ToString();
                }
            }

            #endregion

            #region Data Members

            /// <summary>
            /// Cached between calls. It is replaced only when the level of detail changes or no
            /// block count has been set.
            /// </summary>
            internal ElevationMap _elevationMap;

            bool _wasTrackingFlight = false;

            /// <summary>
            /// One flag set per grid cell, indexed [latitude, longitude], with latitude index 0 at
            /// the south. Any cell that is not _None is treated as blocked. _DetermineEdgeInfo
            /// rewrites those cells as UnsafeUnprocessed plus their open sides.
            /// </summary>
            public Edges[,] _edgeData;
            GeoAreaArraySize _gridDimensions;
            MapProjection _projection;
            GeoRectangle _lastBaseProfileArea;

            /// <summary>
            /// The requested area aligned to the elevation map's sample grid.
            /// </summary>
            public GeoRectangle ProfileArea;
            public Coordinate ProfileAreaMin;
            /// <summary>
            /// BlockSize is the size of one grid cell. HalfBlockSize and the four signed offsets
            /// are half a cell, used to reach a cell's sides and corners from its centre.
            /// </summary>
            public Coordinate BlockSize;
            public Coordinate HalfBlockSize;
            public Coordinate1 OffsetNorth;
            public Coordinate1 OffsetSouth;
            public Coordinate1 OffsetEast;
            public Coordinate1 OffsetWest;
            GeoRectangle _lastProfileArea;
            /// <summary>
            /// Zero until the first map is loaded, which forces that load on the first call.
            /// </summary>
            int _maxBlockCount = 0;
            int _minBlockCount = 0;
            int _ltDim;
            int _lgDim;
            int _maxLtIndex;
            int _maxLgIndex;
            /// <summary>
            /// Set only in the constructor, to 1.
            /// </summary>
            public readonly int HighRezFactor;
            public const int HighestAltitudeFactor = 20;
            /// <summary>
            /// Every outline trace starts on a cell's south side and is closed when it returns to
            /// that cell on that side.
            /// </summary>
            const Edges StartingEdge = Edges.South;
            int _scaleUsedForElevationsDetailSelection = Int32.MinValue;
            /// <summary>
            /// -1 never matches a real level of detail, so the first call always loads a map.
            /// </summary>
            int _lastLOD = -1;
            #endregion

            #region Constructor
            internal ElevationProcessor()
            {
                HighRezFactor = 1;
            }
            #endregion

            #region Private and Internal Methods
            /// <summary>
            /// Returns outlines of the terrain that _elevationMap marks unsafe for maxElevation.
            /// elevationLOD returns the level of detail actually used.
            /// </summary>
            public List<GeoShape> FindHighTerrainContours(bool forceHiRez, int complexityLevel, GeoRectangle baseProfileArea, Altitude maxElevation, Altitude landingElevation, Distance landingAreaExtent, ref int elevationLOD, params Coordinate[] landingLocs)
            {
                Coordinate1 diagLen = baseProfileArea.GetDiagonalLength();
                elevationLOD = _GetElevatioLOD(forceHiRez, (int)diagLen.Minutes);

                // The area is enlarged by Coordinate.FromDegrees(0.4, 0.4) before sampling.
                baseProfileArea.Expand(Coordinate.FromDegrees(0.4, 0.4));
                int maxPoints = 10000;
                int maxPointsPerContour = 2000;
                int hiRezFactor = HighRezFactor;
                // Point budgets scale with the resolution factor. By default (factor 1, complexity
                // 0) they are 10,000 points in total and 2,000 per contour. With forceHiRez and
                // complexity 1 the factor is 20 × 2 = 40, which gives budgets of 400,000 and
                // 80,000.
                if (forceHiRez && hiRezFactor < HighestAltitudeFactor)
                {
                    hiRezFactor = HighestAltitudeFactor;
                }
                if (complexityLevel >= 1)
                {
                    hiRezFactor *= (complexityLevel + 1);
                }
                if (hiRezFactor > 1)
                {
                    maxPoints *= hiRezFactor;
                    maxPointsPerContour *= hiRezFactor;
                }

                List<GeoShape> contours;
                // Each pass recomputes the grid and all outlines. If the result is over budget,
                // the level of detail is raised and the loop tries again.
                while (true)
                {
                    Edges[,] edges = _FindSafetyRatings(hiRezFactor, baseProfileArea, ref elevationLOD, maxElevation, landingElevation, landingAreaExtent, landingLocs);
                    contours = _FindContours();
                    int combinedPointCount = 0;
                    int mostComplicatedContourPointCount = 0;
                    foreach (GeoShape cont in contours)
                    {
                        int count = cont.GetPointCount();
                        combinedPointCount += count;
                        if (count > mostComplicatedContourPointCount)
                        {
                            mostComplicatedContourPointCount = count;
                        }
                    }
                    // The result is accepted when it fits both budgets. At level 5 or above it is
                    // accepted anyway, so the loop always ends.
                    if (combinedPointCount <= maxPoints && mostComplicatedContourPointCount <= maxPointsPerContour)
                    {
                        break;
                    }
                    else if (elevationLOD >= 5)
                    {
                        break;
                    }
                    // A changed level no longer equals _lastLOD, so the next _FindSafetyRatings
                    // call loads a coarser map.
                    ++elevationLOD;
                }
                return contours;
            }
            /// <summary>
            /// Because HighRezFactor is 1, only the first branch is reached: level 0 when forced,
            /// otherwise level 2. sizeMinutes plays no part in the choice.
            /// </summary>
            private int _GetElevatioLOD(bool forceHiRez, int sizeMinutes)
            {
                int elevationLOD;
                if (HighRezFactor <= 1)
                {
                    if (forceHiRez)
                    {
                        elevationLOD = 0;
                    }
                    else
                    {
                        elevationLOD = 2;
                    }
                }
                else if (HighRezFactor <= 3 && !forceHiRez)
                {
                    elevationLOD = 1;
                }
                else
                {
                    elevationLOD = 0;
                }
                return elevationLOD;
            }

            /// <summary>
            /// Loads a map and sets the cell geometry, then has the map mark unsafe cells into
            /// _edgeData. It returns null, without touching _edgeData, when the service gives no
            /// map.
            /// </summary>
            private Edges[,] _FindSafetyRatings(int hiRezFactor, GeoRectangle baseProfileArea, ref int elevationLOD, Altitude maxElevation, Altitude landingElevation, Distance landingAreaExtent, Coordinate[] landingLocs)
            {
                // The map is reloaded when none is cached or the level of detail differs from the
                // last one. The load loop raises the level while the grid has hiRezFactor ×
                // 1,000,000 cells or more, stopping at 7. For example, a 1500 × 1000 grid at
                // factor 1 goes one level coarser.
                if (_maxBlockCount <= 0 || _elevationMap == null || elevationLOD != _lastLOD)
                {
                    // Clearing the remembered area forces the geometry block below to run for the
                    // new map.
                    _lastBaseProfileArea = new GeoRectangle();
                    while (true)
                    {
                        _elevationMap = ElevationService.Instance.GetOrCreateMap(elevationLOD, false);
                        if (_elevationMap == null)
                        {
                            return null;
                        }
                        ProfileArea = _elevationMap.AlignAreaToSampleGrid(baseProfileArea, ref _gridDimensions, true);
                        int blockCount = _gridDimensions.LatitudeDimension * _gridDimensions.LongitudeDimension;
                        _maxBlockCount = hiRezFactor * 1000000;
                        if (blockCount < _maxBlockCount || elevationLOD >= 7)
                        {
                            break;
                        }
                        else
                        {
                            ++elevationLOD;
                        }
                    }
                    _lastLOD = elevationLOD;
                }

                // The cell geometry is recomputed only when the area differs from the last one
                // used with this map.
                if (!baseProfileArea.IsEqualTo(_lastBaseProfileArea))
                {
                    _lastBaseProfileArea = baseProfileArea;
                    ProfileArea = _elevationMap.AlignAreaToSampleGrid(baseProfileArea, ref _gridDimensions, true);
                    // The cell size is the aligned span divided by the cell count on each axis,
                    // using integer base units.
                    BlockSize = Coordinate.FromBaseUnits(((ProfileArea.MaxCoordinate.Latitude.BaseUnits - ProfileArea.MinCoordinate.Latitude.BaseUnits) / _gridDimensions.LatitudeDimension),
                                                         ((ProfileArea.MaxCoordinate.Longitude.BaseUnits - ProfileArea.MinCoordinate.Longitude.BaseUnits) / _gridDimensions.LongitudeDimension));
                    HalfBlockSize = Coordinate.FromBaseUnits(BlockSize.Latitude.BaseUnits / 2, BlockSize.Longitude.BaseUnits / 2);
                    OffsetNorth = Coordinate1.FromBaseUnits(BlockSize.Latitude.BaseUnits / 2);
                    OffsetSouth = Coordinate1.FromBaseUnits(-BlockSize.Latitude.BaseUnits / 2);
                    OffsetEast = Coordinate1.FromBaseUnits(BlockSize.Longitude.BaseUnits / 2);
                    OffsetWest = Coordinate1.FromBaseUnits(-BlockSize.Longitude.BaseUnits / 2);
                }

                // shift the lower corner of the scanned area by half a grid unit in each direction, so each
                //  block is centered within the grid lines the elevation map uses for it
                ProfileAreaMin = ProfileArea.MinCoordinate;
                // After this shift, _GetCoord with a zero offset gives the centre of cell
                // (ltIndex, lgIndex).
                ProfileAreaMin.Latitude.BaseUnits += HalfBlockSize.Latitude.BaseUnits;
                ProfileAreaMin.Longitude.BaseUnits += HalfBlockSize.Longitude.BaseUnits;

                _ltDim = _gridDimensions.LatitudeDimension;
                _lgDim = _gridDimensions.LongitudeDimension;
                // These maximum indices bound the neighbour checks in _DetermineEdgeInfo and
                // __GetBlock.
                _maxLtIndex = _ltDim - 1;
                _maxLgIndex = _lgDim - 1;
                // The array is reallocated only when the grid size changes. Otherwise the existing
                // one is reused and passed to SetUnsafeBlocks as it stands.
                if (_edgeData == null || _edgeData.GetLength(0) != _ltDim || _edgeData.GetLength(1) != _lgDim)
                {
                    _gridDimensions = new GeoAreaArraySize(_ltDim, _lgDim);
                    _edgeData = new Edges[_ltDim, _lgDim];
                }
                // An empty holes list is passed to the map.
                GeoRectangle[] holes = new GeoRectangle[0];

                // The map receives _edgeData, the aligned area and the grid size. The caller
                // receives the same array afterwards.
                _elevationMap.SetUnsafeBlocks(ProfileArea, maxElevation, _gridDimensions, _edgeData, landingElevation, holes);

                return _edgeData;
            }
            /// <summary>
            /// Marks open sides, then scans the grid row by row from south to north and west to
            /// east. A trace starts at every cell still flagged UnsafeUnprocessed whose south side
            /// is open. Each trace runs clockwise, keeping the blocked region on its right.
            /// </summary>
            private List<GeoShape> _FindContours()
            {
                _DetermineEdgeInfo();
                List<GeoShape> contours = new List<GeoShape>();
                List<Index2> thisContour = new List<Index2>();
                List<Coordinate> coordinates = new List<Coordinate>();
                for (int ltIndex = 0; ltIndex < _ltDim; ++ltIndex)
                {
                    for (int lgIndex = 0; lgIndex < _lgDim; ++lgIndex)
                    {
                        Edges eData = _edgeData[ltIndex, lgIndex];
                        // Both bits must be set: the cell must not yet belong to an accepted
                        // outline, and it must start on a south-facing boundary, which is
                        // StartingEdge.
                        if ((eData & Edges.UnsafeUnprocessed) == Edges.UnsafeUnprocessed && (eData & Edges.South) == Edges.South)
                        {
                            thisContour.Clear();
                            coordinates.Clear();
                            Index2 initial = new Index2(ltIndex, lgIndex, Edges.South);
                            _FindShapeOutline(initial, coordinates, thisContour);
                            // Outlines of two or fewer points are discarded, and their cells are
                            // left unmasked.
                            if (coordinates.Count > 2)
                            {
                                Contour contour = new Contour(coordinates);
                                contours.Add(contour);
                                // Each cell on an accepted outline is reduced to its AllDirections
                                // bits. This changes the flags the test above and __GetBlock
                                // check.
                                foreach (Index2 i2 in thisContour)
                                {
                                    Edges data = _edgeData[i2.LtIndex, i2.LgIndex];
                                    data &= Edges.AllDirections;
                                    _edgeData[i2.LtIndex, i2.LgIndex] = data;
                                }
                            }
                        }
                    }
                }
                return contours;
            }
            /// <summary>
            /// Records the start cell, adds the midpoint of its south side, then steps around the
            /// boundary with _ProcessBlock until that returns false.
            /// </summary>
            private void _FindShapeOutline(Index2 start, List<Coordinate> outline, List<Index2> processed)
            {
                int ltIndex = start.LtIndex;
                int lgIndex = start.LgIndex;
                Edges eData = _edgeData[ltIndex, lgIndex];
                Edges edge = StartingEdge;
                processed.Add(start);
                Coordinate offset = _GetOffsetSide(edge);
                outline.Add(_GetCoord(ltIndex, lgIndex, offset));

                while (_ProcessBlock(ref ltIndex, ref lgIndex, ref edge, start, outline, processed));
            }
            /// <summary>
            /// For the edge being followed, gives the step that continues along the boundary
            /// (straight) and the diagonal step of a left turn. For South, straight is (0, -1),
            /// heading west, and left is (-1, -1), the south-west cell. The increments are opposite
            /// in sign for North. East and West move along latitude.
            /// </summary>
            private DirectionalIncrements _GetDirectionalIncrements(Edges edge)
            {
                switch (edge)
                {
                    case Edges.North: return new RealPlan.ElevationProcessor.DirectionalIncrements( /*ltIncrStraight*/ 0, /*ltIncrLeft*/ 1, /*lgIncrStraight*/ 1, /*lgIncrLeft*/ 1);
                    case Edges.East: return new RealPlan.ElevationProcessor.DirectionalIncrements( /*ltIncrStraight*/ -1, /*ltIncrLeft*/ -1, /*lgIncrStraight*/ 0, /*lgIncrLeft*/ 1);
                    case Edges.South: return new RealPlan.ElevationProcessor.DirectionalIncrements( /*ltIncrStraight*/ 0, /*ltIncrLeft*/ -1, /*lgIncrStraight*/ -1, /*lgIncrLeft*/ -1);
                    case Edges.West: return new RealPlan.ElevationProcessor.DirectionalIncrements( /*ltIncrStraight*/ 1, /*ltIncrLeft*/ 1, /*lgIncrStraight*/ 0, /*lgIncrLeft*/ -1);
                    default: throw new Exception("_GetDirectionalIncrements() - Failed: " + edge.ToString());
                }
            }
            /// <summary>
            /// Makes one step of the trace. It first tries a left turn into the diagonal cell, then
            /// a straight step into the next cell. If neither cell is blocked, it turns right
            /// within the current cell. It returns false when the trace is back at the start or
            /// meets an already traced cell.
            /// </summary>
            private bool _ProcessBlock(ref int ltIndex, ref int lgIndex, ref Edges currentEdge, Index2 start, List<Coordinate> outline, List<Index2> processed)
            {
                bool isDone;
                // Needs more than one point so that the first call, which sits on the start cell
                // and south edge, does not end at once.
                if (currentEdge == StartingEdge && outline.Count > 1 && start.LgIndex == lgIndex && start.LtIndex == ltIndex)
                {
                    return false;
                }

                DirectionalIncrements incr = _GetDirectionalIncrements(currentEdge);

                isDone = false;
                Edges nextBlockSide;
                // The diagonal cell is blocked, so the trace moves into it and follows its
                // left-turn edge. For example, from South it moves to the south-west cell and
                // follows its East edge.
                if ((nextBlockSide = _GetBlock(_GetLeftTurnEdge(currentEdge), ref ltIndex, incr.LtIncrLeft, ref lgIndex, incr.LgIncrLeft, outline, processed, true, ref isDone)) != Edges._None)
                {
                    currentEdge = _GetLeftTurnEdge(currentEdge);
                    return true;
                }
                // isDone is set when a neighbour is blocked but no longer unprocessed. That means
                // the outline has joined one already accepted, so tracing stops.
                if (isDone)
                {
                    return false;
                }

                // The next cell along the boundary is blocked, so the trace moves into it on the
                // same edge.
                if ((nextBlockSide = _GetBlock(currentEdge, ref ltIndex, incr.LtIncrStraight, ref lgIndex, incr.LgIncrStraight, outline, processed, false, ref isDone)) != Edges._None)
                {
                    return true;
                }
                else if (isDone)
                {
                    return false;
                }

                // No blocked neighbour ahead, so the boundary bends around this cell. The corner
                // and the new side's midpoint are added by _AddPoint.
                currentEdge = _GetRightTurnEdge(currentEdge);

                return _AddPoint(ltIndex, lgIndex, currentEdge, true, outline, processed);
            }
            /// <summary>
            /// Always returns true, so a right turn always continues the trace.
            /// </summary>
            private bool _AddProcessed(List<Index2> processed, Index2 item)
            {
                processed.Add(item);
                return true;
            }
            /// <summary>
            /// Turn tables for a clockwise walk: the left turn of South is East, and the right turn
            /// of South is West.
            /// </summary>
            private Edges _GetLeftTurnEdge(Edges edge)
            {
                switch (edge)
                {
                    case Edges.North: return Edges.West;
                    case Edges.East: return Edges.North;
                    case Edges.South: return Edges.East;
                    case Edges.West: return Edges.South;
                    default: return Edges._None;
                }
            }
            private Edges _GetRightTurnEdge(Edges edge)
            {
                switch (edge)
                {
                    case Edges.North: return Edges.East;
                    case Edges.East: return Edges.South;
                    case Edges.South: return Edges.West;
                    case Edges.West: return Edges.North;
                    default: return Edges._None;
                }
            }
            /// <summary>
            /// Moves the indices by the step and reports the flags of the cell reached. If that
            /// cell is not blocked (out of the grid, _None, or already traced), the move is undone
            /// and _None returned. Otherwise the midpoint of the given edge of the new cell is
            /// recorded.
            /// </summary>
            private Edges _GetBlock(Edges edge, ref int ltIndex, int ltIncr, ref int lgIndex, int lgIncr, List<Coordinate> outline, List<Index2> processed, bool isLeftTurn, ref bool isDone)
            {
                ltIndex += ltIncr;
                lgIndex += lgIncr;
                Edges nextBlockSide;
                __GetBlock(ltIndex, lgIndex, out nextBlockSide, ref isDone);
                if (nextBlockSide == Edges._None)
                {
                    ltIndex -= ltIncr;
                    lgIndex -= lgIncr;
                    return Edges._None;
                }

                // isLeftTurn has no effect: both kinds of step record only the side midpoint.
                _AddPoint(ltIndex, lgIndex, edge, false, outline, processed);
                return nextBlockSide;
            }
            /// <summary>
            /// A right turn also records the corner where the old edge meets the new one, so the
            /// outline turns square.
            /// </summary>
            private bool _AddPoint(int ltIndex, int lgIndex, Edges edge, bool isRightTurn, List<Coordinate> outline, List<Index2> processed)
            {
                if (isRightTurn)
                {
                    outline.Add(_GetCoord(ltIndex, lgIndex, _GetOffsetCorner(edge)));
                }
                outline.Add(_GetCoord(ltIndex, lgIndex, _GetOffsetSide(edge)));

                return _AddProcessed(processed, new Index2(ltIndex, lgIndex, edge));
            }
            /// <summary>
            /// Reads a cell for the tracer. Cells off the grid read as _None, the same as open
            /// ground. Its bool result is not used by _GetBlock.
            /// </summary>
            private bool __GetBlock(int ltIndex, int lgIndex, out Edges result, ref bool isDone)
            {
                if (ltIndex < 0 || lgIndex < 0 || ltIndex > _maxLtIndex || lgIndex > _maxLgIndex)
                {
                    result = Edges._None;
                    return false;
                }
                result = _edgeData[ltIndex, lgIndex];
                // A blocked cell that has lost UnsafeUnprocessed belongs to an accepted outline.
                // It reports isDone and reads as _None.
                if (result != Edges._None && (result & Edges.UnsafeUnprocessed) != Edges.UnsafeUnprocessed)
                {
                    isDone = true;
                    result = Edges._None;
                }
                return true;
            }
            private bool _HasEdge(Edges data, Edges side)
            {
                return (data & side) == side;
            }
            /// <summary>
            /// Cell centre plus offset, in integer base units. For example, cell (2, 3) with the
            /// South offset has latitude ProfileAreaMin + 2 × BlockSize − BlockSize / 2, which is
            /// its southern boundary.
            /// </summary>
            private Coordinate _GetCoord(int ltIndex, int lgIndex, Coordinate offset)
            {
                Coordinate1 lt = Coordinate1.FromBaseUnits(ProfileAreaMin.Latitude.BaseUnits + ltIndex * BlockSize.Latitude.BaseUnits + offset.Latitude.BaseUnits);
                Coordinate1 lg = Coordinate1.FromBaseUnits(ProfileAreaMin.Longitude.BaseUnits + lgIndex * BlockSize.Longitude.BaseUnits + offset.Longitude.BaseUnits);
                return new Coordinate(lt, lg);
            }
            /// <summary>
            /// Offset from a cell's centre to the midpoint of the given side. Any value that is not
            /// a single direction gives Coordinate.Null.
            /// </summary>
            private Coordinate _GetOffsetSide(Edges edge)
            {
                switch (edge)
                {
                    case Edges.North: return new Coordinate(OffsetNorth, Coordinate1.Zero);
                    case Edges.East: return new Coordinate(Coordinate1.Zero, OffsetEast);
                    case Edges.South: return new Coordinate(OffsetSouth, Coordinate1.Zero);
                    case Edges.West: return new Coordinate(Coordinate1.Zero, OffsetWest);
                    default: return Coordinate.Null;
                }
            }
            /// <summary>
            /// The corner reached when turning right onto this edge: North → north-west, East →
            /// north-east, South → south-east, West → south-west.
            /// </summary>
            private Coordinate _GetOffsetCorner(Edges edge)
            {
                switch (edge)
                {
                    case Edges.North: return new Coordinate(OffsetNorth, OffsetWest);
                    case Edges.East: return new Coordinate(OffsetNorth, OffsetEast);
                    case Edges.South: return new Coordinate(OffsetSouth, OffsetEast);
                    case Edges.West: return new Coordinate(OffsetSouth, OffsetWest);
                    default: return Coordinate.Null;
                }
            }

            /// <summary>
            /// Rewrites each blocked cell as UnsafeUnprocessed plus one bit for each side whose
            /// neighbour is _None or off the grid. Cells on the grid border therefore have those
            /// sides open.
            /// </summary>
            void _DetermineEdgeInfo()
            {
                for (int ltIndex = 0; ltIndex < _ltDim; ++ltIndex)
                {
                    for (int lgIndex = 0; lgIndex < _lgDim; ++lgIndex)
                    {
                        Edges eData = _edgeData[ltIndex, lgIndex];
                        if (eData != Edges._None)
                        {
                            // The south and west neighbours may already have been rewritten this
                            // pass. That does not matter, because only equality with _None is
                            // tested.
                            bool isNorthOpen = (ltIndex >= _maxLtIndex || _edgeData[ltIndex + 1, lgIndex] == Edges._None);
                            bool isWestOpen = (lgIndex <= 0 || _edgeData[ltIndex, lgIndex - 1] == Edges._None);
                            bool isSouthOpen = (ltIndex <= 0 || _edgeData[ltIndex - 1, lgIndex] == Edges._None);
                            bool isEastOpen = (lgIndex >= _maxLgIndex || _edgeData[ltIndex, lgIndex + 1] == Edges._None);
                            eData = Edges.UnsafeUnprocessed;
                            if (isNorthOpen)
                            {
                                eData |= Edges.North;
                            }
                            if (isWestOpen)
                            {
                                eData |= Edges.West;
                            }
                            if (isSouthOpen)
                            {
                                eData |= Edges.South;
                            }
                            if (isEastOpen)
                            {
                                eData |= Edges.East;
                            }
                            _edgeData[ltIndex, lgIndex] = eData;
                        }
                    }
                }
            }

            #endregion

            #region Contour Class

            /// <summary>
            /// A closed outline made of one part, built from the traced points after collinear
            /// points are removed.
            /// </summary>
            public class Contour : GeoShape
            {
                public Contour(List<Coordinate> coords)
                    : base(Type.Normal)
                {
                    // The point list is simplified in place before it is copied into the part.
                    _Simplify(coords);
                    GeoShape.Part part = new Part();
                    part.Points = coords.ToArray();
                    _firstPart = part;
                }
                /// <summary>
                /// Removes each point that lies on a straight north–south or east–west run with the
                /// points on both sides of it. Index 0 is never removed. For example, points at
                /// latitude 5 with longitudes 1, 2, 3 lose the middle one.
                /// </summary>
                private void _Simplify(List<Coordinate> coords)
                {
                    // Lists with fewer than 4 points are left unchanged.
                    if (coords.Count < 4)
                    {
                        return;
                    }
                    int removed = 0;
                    // cNext and cPrev start as the wrapped neighbours of the last point, so the
                    // first test checks that point against coords[i] and coords[0].
                    Coordinate cNext = coords[0];
                    Coordinate cPrev = coords[coords.Count - 1];
                    for (int i = coords.Count - 2; i >= 0; --i)
                    {
                        Coordinate c = coords[i];
                        // look backward to see if this point is on a line with previous points
                        int lt = c.Latitude.BaseUnits;
                        int lg = c.Longitude.BaseUnits;
                        // The point tested for removal is coords[i + 1], which cPrev holds.
                        // Removing it does not shift the lower indices that are still to be
                        // visited.
                        if (cPrev.Latitude.BaseUnits == lt && cNext.Latitude.BaseUnits == lt)
                        {
                            coords.RemoveAt(i + 1);
                            ++removed;
                        }
                        else if (cPrev.Longitude.BaseUnits == lg && cNext.Longitude.BaseUnits == lg)
                        {
                            coords.RemoveAt(i + 1);
                            ++removed;
                        }
                        // A removed point stays in cNext. It lay on the same line, so later tests
                        // are unaffected.
                        cNext = cPrev;
                        cPrev = c;
                    }
                }
            }

            #endregion //Contour Class

            #region DirectionalIncrements

            private partial struct DirectionalIncrements
            {
                /// <summary>
                /// Signed steps from _GetDirectionalIncrements: Straight moves along the boundary,
                /// and Left moves diagonally into the cell for a left turn.
                /// </summary>
                public sbyte LtIncrStraight;
                public sbyte LtIncrLeft;
                public sbyte LgIncrStraight;
                public sbyte LgIncrLeft;
            }
            #endregion
        }
    }
}
