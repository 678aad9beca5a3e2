/*
 * Holds the search state for one leg of a RealPlan and prepares it for a path search. The
 * constructor takes in the aircraft, the obstruction data, the altitude table and the AGL limits.
 * Initialize then sets the per-leg state: it builds the NodeSet, pins any landing stacks to ground
 * elevation, sets the altitude step limit from the row count, clears old collisions, widens the
 * leg scope around airspaces that contain either endpoint, and picks the target altitude index.
 * CalculatePath builds and costs a Pathway while RP's minimum AGL is lowered for the run. Small
 * helpers turn remaining fuel into range and an altitude change into hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo
{
    public partial class RealPlan
    {
        public partial class PathFinding
        {
            public RealPlan RP;
            public ObstructionData[] ObstructionDataSet;
            public NodeSet AllNodes;

            /// <summary>
            /// This is static, so all instances share one reference, and each constructor call sets
            /// it again from Winds.Database.Instance.
            /// </summary>
            protected static Winds.Database s_WindsDB;
            
            private Altitude[] _altitudes;
            /// <summary>
            /// Initialize sets this to the first altitude index whose altitude is above the target
            /// MSL, or to the last index if none is.
            /// </summary>
            public byte TargetMaxAltIndex;
            
            public AircraftProfile Aircraft;
            private bool _aircraftRequiresHardRunway;

            public readonly Altitude MinAGL;
            public readonly Altitude MinAbsAGL;

            private float _startingFuel;
            private float _startingFuelBeforeFillUp;

            public float MaxFuel;
            public float MinFuelAtDestinationLanding;
            public float MaxRefuelAtDestination;

            public bool UseWinds;
            /// <summary>
            /// The constructor replaces this default with the cents-per-hour setting scaled by
            /// 0.01.
            /// </summary>
            public double MaintCostPerHour = 20.0;
            
            private Altitude _takeOffAltitude;
            private Coordinate _startLoc;
            private Coordinate _endLoc;
            public string StartCode;
            public string EndCode;
            public bool IsStartLanding;
            public bool IsEndLanding;
            public bool IsEndPointFuelStop;
            private double _startingHrsAhead;
            private int _fuelStopCount;

            public int ComplexityLevel;
            public GeoRectangle Scope;
            public Progress.LegProgress Progress;
            public Pathway OriginalPath;

            public static PathFinding ActiveInstance;

            /// <summary>
            /// Stays 1 until Initialize sets it to a value from 3 to 7 based on the number of
            /// altitude rows.
            /// </summary>
            public int AltitudeStepMax = 1;

            private float EfficiencyPower = 2.0f;
            internal PathFinding._CompareNodes NodeSorter = new _CompareNodes();

            private double PricePower = 3.0;

            private const double AssumedGlideRatio = 5.0;

            private List<Coordinate> _lastGreatCirclePoints = new List<Coordinate>();
            private int _findPathDepth;

            public Speed AircraftSpeed { get { return Aircraft.CruiseSpeed; } }

            private Func<Coordinate, Shape, bool> _NearbyShapeFilterer = _FilterNearbySpaces;

            public PathFinding(RealPlan realPlan, ObstructionData[] obstructionDataSet, Altitude[] alts, AircraftProfile aircraft, Altitude minAGL, Altitude minAbsAGL, bool useWinds)
            {
                this.RP = realPlan;
                this.ObstructionDataSet = obstructionDataSet;
                this.UseWinds = useWinds;

                _altitudes = alts;
                Aircraft = aircraft;
                
                MinAGL = minAGL;
                MinAbsAGL = minAbsAGL;

                // Only hard runways are usable when none of soft, water or frozen is allowed.
                _aircraftRequiresHardRunway = Aircraft.AllowRunways_Hard && (!Aircraft.AllowRunways_Soft && !Aircraft.AllowRunways_Water && !Aircraft.AllowRunways_Frozen);

                // Every new instance sets this shared static again, so any earlier instance sees
                // the same database.
                s_WindsDB = Winds.Database.Instance;

                // For example, a setting of 2000 cents per hour gives 20.0, the same as the
                // field's default.
                MaintCostPerHour = 0.01 * RealPlan.Settings.Current.MaintCostCentsHr;
            }

            public void Initialize(int complexityLevel, Progress.LegProgress prog, 
                                   string startCode, Coordinate startLoc, 
                                   string endCode, Coordinate endLoc, 
                                   bool isEndCodeFuelStop,
                                   bool isStartLanding, bool isEndLanding,
                                   Altitude takeOffAlt, Altitude endAlt,
                                   float startingFuel, float fuelBeforeFillUp, float maxFuel, float minFuelDest, float maxFuelDest, 
                                   double startingHrs, Pathway origPath, double maxPathHrs, int fuelStopCount,
                                   Altitude targetMaxMSL,
                                   ref GeoRectangle legScope)
            {
                ComplexityLevel = complexityLevel;
                this.Progress = prog;

                // Higher complexity allows wider sideways deviation from the direct course.
                SideDeviationRatio = (ComplexityLevel == 0 ? 0.7 : (ComplexityLevel == 1 ? 1.7 : 2.0));

                this.StartCode = startCode;
                _startLoc = startLoc;
                this.EndCode = endCode;
                
                this.IsEndPointFuelStop = isEndCodeFuelStop;
                this.IsStartLanding = isStartLanding;
                this.IsEndLanding = isEndLanding;
                _endLoc = endLoc;
                _takeOffAltitude = takeOffAlt;

                _startingFuel = startingFuel;
                _startingFuelBeforeFillUp = fuelBeforeFillUp;
                this.MaxFuel = maxFuel;
                this.MinFuelAtDestinationLanding = minFuelDest;
                // Refuel at the destination is capped by tank capacity.
                this.MaxRefuelAtDestination = Math.Min(maxFuel, maxFuelDest);

                _startingHrsAhead = startingHrs;
                _fuelStopCount = fuelStopCount;

                //Initiate the nodes from scratch
                AllNodes = new NodeSet(RP, startLoc, endLoc, takeOffAlt, _altitudes, ObstructionDataSet, startingHrs, startingFuel, origPath, maxPathHrs, complexityLevel, endAlt);

                // Landing ends are pinned to ground elevation at every altitude index, so the path
                // starts or finishes on the ground.
                if (IsStartLanding)
                {
                    var stack = AllNodes.StartStack;
                    // Elevation is looked up once at the stack location. Each node keeps its own
                    // altitude index but gets the same ground altitude. Null slots in the stack
                    // are skipped.
                    Altitude grdAlt = RealPlan.s_elev0.GetElevation(stack.Location);
                    foreach (Node n in stack.Nodes)
                    {
                        if (n != null)
                        {
                            n.IsLanding = true;
                            n.SetAltitude(grdAlt, n.AltitudeIndex);
                        }
                    }
                }

                if (IsEndLanding)
                {
                    var stack = AllNodes.EndStack;
                    Altitude grdAlt = RealPlan.s_elev0.GetElevation(stack.Location);
                    foreach (Node n in stack.Nodes)
                    {
                        if (n != null)
                        {
                            n.IsLanding = true;
                            n.SetAltitude(grdAlt, n.AltitudeIndex);
                        }
                    }
                }

                // Fewer altitude rows allow larger altitude jumps per step. Complexity 0 allows
                // smaller jumps than the higher levels.
                if (complexityLevel == 0)
                {
                    // For example, complexity 0 with 4 rows gives 4, and complexity 1 with 7 rows
                    // gives 5. Any level other than 0 uses the second table.
                    if (AllNodes.Rows.Count >= 5)
                        AltitudeStepMax = 3;
                    else if (AllNodes.Rows.Count >= 4)
                        AltitudeStepMax = 4;
                    else
                        AltitudeStepMax = 5;
                }
                else
                {
                    if (AllNodes.Rows.Count >= 9)
                        AltitudeStepMax = 3;
                    else if (AllNodes.Rows.Count >= 8)
                        AltitudeStepMax = 4;
                    else if (AllNodes.Rows.Count >= 6)
                        AltitudeStepMax = 5;
                    else if (AllNodes.Rows.Count >= 4)
                        AltitudeStepMax = 6;
                    else
                        AltitudeStepMax = 7;
                }

                // Collision results from a previous leg are cleared before this leg is searched.
                foreach (var osd in ObstructionDataSet)
                {
                    foreach(var ob in osd.Obstructions)
                        ob.ClearCollisions();
                }

                // The leg scope grows to cover airspaces that contain either endpoint, so the
                // search can leave them.
                _ExpandScopeForShapes(startLoc, AllNodes.StartStack, ref legScope);
                // legScope is passed by ref, so the end-point expansion builds on the start-point
                // result before the total is stored in Scope.
                _ExpandScopeForShapes(endLoc, AllNodes.EndStack, ref legScope);

                this.Scope = legScope;

                //Determine best MaxAlt index...
                for (int index = 0; index < _altitudes.Length; index++)
                {
                    // The index is assigned before the test, so when the loop finds nothing it
                    // ends on the last index. For example, altitudes 1000, 3000 and 5000 with a
                    // target of 4000 give 2. With an empty table the field is left unchanged.
                    this.TargetMaxAltIndex = (byte)index;
                    if (targetMaxMSL < _altitudes[index])
                        break;
                }
            }


            /// <summary>
            /// Widens scope and the stack's encapsulation area, which starts as a 3 NM box, to
            /// cover the non-terrain shapes containing loc. Returns true if scope grew.
            /// </summary>
            private bool _ExpandScopeForShapes(Coordinate loc, NodeStack stack, ref GeoRectangle scope)
            { 
                // Growth of the stack's encapsulation area alone does not set this flag. Only
                // scope growth counts.
                bool changed = false;
                bool areaStarted = false;
                var encShapes = stack.EncapsulatingShapes;
                if (encShapes != null)
                {
                    foreach (var s in encShapes)
                    {
                        // Names are gathered in a first pass. The second pass then includes every
                        // same-named piece of the shape, even pieces that do not contain loc.
                        List<string> encNames = null;
                        foreach (var sourceShape in s.GetSourceObstructions())
                        {
                            // Terrain-only sources are skipped, so terrain never starts or widens
                            // an encapsulation area.
                            if (!sourceShape.IsTerrainOnly && Shape.IsPointInsideShape(loc, sourceShape))
                            {
                                if (encNames == null)
                                    encNames = new List<string>();

                                encNames.Add(sourceShape.Name);
                            }
                        }

                        if (encNames != null)
                        {
                            // The area is reset to the 3 NM box only once per call, and only when
                            // at least one enclosing shape is found. If none is found, the stack
                            // keeps its existing area.
                            if (!areaStarted)
                            {
                                stack.EncapsulationArea = new GeoRectangle(stack.Location, Distance.FromNauticalMiles(3.0));
                                areaStarted = true;
                            }

                            foreach (var sourceShape in s.GetSourceObstructions())
                            {
                                if (encNames.Contains(sourceShape.Name))
                                {
                                    var sBnds = sourceShape.Bounds;
                                    // Each source's bounds are padded by 0.07 degrees in latitude
                                    // and longitude, so the widened area clears the shape's edge.
                                    sBnds.Expand(Coordinate.FromDegrees(0.07, 0.07));

                                    if(!stack.EncapsulationArea.Contains(sBnds))
                                        stack.EncapsulationArea.ExtendIfNeeded(sBnds);

                                    if (!scope.Contains(sBnds))
                                    {
                                        changed = true;
                                        scope.ExtendIfNeeded(sBnds);
                                    }
                                }
                            }
                        }
                    }
                }

                // True when either endpoint's shapes pushed the scope outward.
                return changed;
            }

            public Distance DetermineMaxDistance(float fuelLeft)
            {
                // For example, 20 gal at 10 gal/hr and 120 kt gives 240 NM.
                return Distance.FromNauticalMiles((fuelLeft / Aircraft.FuelBurnRate) * AircraftSpeed.Knots);
            }

            /// <summary>
            /// Hours spent changing altitude. Climb and descent use separate rates, and the result
            /// is 0 when the altitude is unchanged.
            /// </summary>
            public double GetMinHrs(Altitude alt, Altitude nextAlt)
            {
                // For example, going from 2000 ft to 5000 ft gives 3000, which is multiplied by
                // ClimbHrsPerFt. A negative difference uses DescendHrsPerFt on its absolute value.
                int altAdj = nextAlt.Feet - alt.Feet;

                if (altAdj == 0)
                    return 0.0;

                // Equal altitudes have already returned, so the >= test here only splits climbs
                // from descents.
                double rate = (nextAlt.Feet >= alt.Feet ? RP.ClimbHrsPerFt : RP.DescendHrsPerFt);

                return rate * Math.Abs(altAdj);
            }

            public void CalculatePath(Pathway path)
            {
                // This is a field of the shared RealPlan, so other code that reads RP._minAGL
                // during this call sees the lowered value.
                Altitude origMinAGL = RP._minAGL;
                // minAGL is dropped to -2000 ft while the path is calculated. The finally block
                // restores the original value even if calculation throws.
                RP._minAGL = Altitude.FromFeet(-2000);

                try
                {
                    // The path is built before its costs are computed, and _CalculateCosts
                    // receives this instance so it can read the leg's settings.
                    _CalculatePath(path);
                    path._CalculateCosts(this);
                }
                finally
                {
                    RP._minAGL = origMinAGL;
                }
            }
        }
    }
}
