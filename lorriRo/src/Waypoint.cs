using System;
using System.Collections.Generic;
using static lorriRo.ArincDB;
using Route = lorriRo.WaypointList;
using static lorriRo.NavDB;
using Waypoint = lorriRo.Waypoint;
using static lorriRo.Utilities;
using static lorriRo.RealPlan.PathFinding;
using static lorriRo.Charts;
using Elevs = lorriRo.Elevations.ElevationService;
using System.Linq;
using System.Collections;
using System.Collections.Concurrent;

#if !UNITY_5_0
using System.ComponentModel;
using System.Runtime.CompilerServices;
#endif

namespace lorriRo
{
    public partial class Waypoint
    {
        #region Enum definitions
        public enum WaypointType
        {
            None,
            Geo,
            Airport,
            Navaid,
            Fix,
            Custom,
            NamedPoint,
        }

        [Flags]
        public enum RouteLineFlags
        {
            None = 0,
            ActiveRoute = 0x0001,
            Selected = 0x0002,
            AltitudeWarning = 0x0004,
            AltitudeCritical = 0x0008,
            AltitudeDeadly = 0x0010,
            AnyAltitudeIssue = AltitudeWarning | AltitudeCritical | AltitudeDeadly,
        }

        public enum ElevationAlertType : byte
        {
            None,
            Warning,
            Critical,
            Deadly,
        }

        public enum RouteEndPointStyle
        {
            None,
            ThinCircle,
            FilledCircle,
        }

        public enum AltitudeSegmentType : byte
        {
            None,
            Level,
            Descent,
            Ascent,
        }
        #endregion // Enum definitions

        #region Public sub-types
        public partial class AltitudeChangeCalculations
        {
            public readonly Waypoint WaypointOwner;

            Altitude _targetAltitude;
            Altitude _initialAltitude;

            public bool IsBoostWarning; // In flight, if the user needs to speed up...
            const double BoostFactorWarningThreshold = 0.75;
            const double BoostFactorCriticalThreshold = 0.50;

            public static AltitudeChangeCalculations Calculate(Waypoint waypoint, Route route)
            {
                #region Bail out hierarchy
                // The first waypoint means we are at ground level.  No change in altitude.
                Waypoint prevWayPoint = waypoint.PreviousWaypoint;
                if (prevWayPoint == null)
                {
                    waypoint.TimeOffsetFromStart = Time.Zero;
                    return null;
                }
                Waypoint.AltitudeChangeCalculations prevAltitudeChange = prevWayPoint != null ? prevWayPoint.AltitudeChange : null;
                Distance distToPrevWayPoint = prevWayPoint != null ? waypoint.DistanceFromPreviousWaypoint : Distance.Null;
                route.GetNextChangeInAltitude(waypoint);
                #endregion // Bail out hierarchy

                bool hasAltChange = waypoint.AltitudeChange != null;
                if (hasAltChange & waypoint.Index > 1)
                {
                    _HandleAltitudeChange(route, waypoint
                        , waypoint.AltitudeChange, prevWayPoint, prevAltitudeChange, distToPrevWayPoint);
                    return waypoint.AltitudeChange;
                }

                // Otherwise, this waypoint either has a target altitude set, or is
                // inheriting it from the next restriction.
                AltitudeChangeCalculations result = new AltitudeChangeCalculations(waypoint);
                if (waypoint.IsTakeOffLocation || waypoint.IsTakeOffEndPoint)
                    result.IsPartOfTakeOffOrLanding = true;
                Altitude targetAlt = waypoint.IsTakeOffLocation 
                    ? waypoint.GroundElevation : waypoint.TargetAltitude;
                if (targetAlt.IsValid)
                {
                    result.TargetAltitude = targetAlt;
                    if (prevWayPoint == null)
                    {
                        result.InitialAltitude = waypoint.GroundElevation;
                        if (result.TargetAltitude < result.InitialAltitude)
                            result.InitialAltitude = result.TargetAltitude;
                    }
                    else if (waypoint.NextWaypoint == null)
                    {
                        if (prevAltitudeChange != null)
                            result.InitialAltitude = prevAltitudeChange.TargetAltitude;
                        else
                            result.InitialAltitude = prevWayPoint.ExpectedAltitude;

                        result.TargetAltitude = targetAlt;

                        if (result.InitialAltitude < result.TargetAltitude)
                        {
                            if (result.InitialAltitude >= waypoint.GroundElevation)
                                result.TargetAltitude = result.InitialAltitude;
                            else if (result.TargetAltitude <= waypoint.GroundElevation)
                                result.InitialAltitude = result.TargetAltitude;
                            else
                            {
                                result.InitialAltitude = waypoint.GroundElevation;
                                result.TargetAltitude = waypoint.GroundElevation;
                            }
                        }
                    }
                    else
                    {
                        Waypoint inheritedTargetAltitudeWaypoint = route.GetInheritedWaypointAltitude(waypoint, false);
                        if (inheritedTargetAltitudeWaypoint != null)
                        {
                            if (inheritedTargetAltitudeWaypoint.Index < waypoint.Index || inheritedTargetAltitudeWaypoint.TargetAltitude.IsNull)
                                result.InitialAltitude = inheritedTargetAltitudeWaypoint.ExpectedAltitude;
                            else
                                result.InitialAltitude = inheritedTargetAltitudeWaypoint.TargetAltitude;
                        }
                    }
                }
                else
                    return null;

                result._CalculateDistanceRequiredToChangeAltitude();
                if (result.ChangeInAltitude == Altitude.Zero)
                    return null;

                if (waypoint.Index > 1)
                    _HandleAltitudeChange(route, waypoint, result, prevWayPoint, prevAltitudeChange, distToPrevWayPoint);

                return result;
            }

            static void _HandleAltitudeChange(Route route, Waypoint waypoint
                , Waypoint.AltitudeChangeCalculations change
                , Waypoint prevWaypoint, Waypoint.AltitudeChangeCalculations prevAltitudeChange
                , Distance distToPrevWaypoint)
            {
                if (prevAltitudeChange != null || prevWaypoint.Index <= 1
                    || (prevWaypoint._TargetAltitudeSet.IsValid && !prevWaypoint.IsOptimizedTargetAltitude
                        || route.IsRealPlanOptimized))
                {
                    Distance dstReqToChgAlt = change.DistanceRequiredToChangeAltitude;
                    if (dstReqToChgAlt > distToPrevWaypoint && distToPrevWaypoint.Feet > 0)
                    {
                        double boostFactor = 1.0 * (distToPrevWaypoint.FeetDouble / dstReqToChgAlt.Feet);
                        change.BoostChangeRate(boostFactor);
                    }
                }
                else if (change.IsDistanceRequiredToChangeAltitudeOverflow)
                {
                    AltitudeChangeCalculations _prevAltitudeChange = new AltitudeChangeCalculations(prevWaypoint);
                    _prevAltitudeChange.DistanceRequiredToChangeAltitude = change.DistanceRequiredToChangeAltitude - distToPrevWaypoint;
                    if (_prevAltitudeChange.DistanceRequiredToChangeAltitude > prevWaypoint.DistanceFromPreviousWaypoint
                        || prevWaypoint.IsExpectedAltitudePartOfAscentOrDescent)
                        _prevAltitudeChange.IsDistanceRequiredToChangeAltitudeOverflow = true;

                    double ratio = _prevAltitudeChange.DistanceRequiredToChangeAltitude.FeetDouble / change.DistanceRequiredToChangeAltitude.Feet;
                    _prevAltitudeChange.TargetAltitude = change.InitialAltitude + Altitude.FromFeet((int)(change.ChangeInAltitude.Feet * ratio));
                    _prevAltitudeChange.InitialAltitude = change.InitialAltitude;
                    change.InitialAltitude = _prevAltitudeChange.TargetAltitude;
                    change.DistanceRequiredToChangeAltitude = waypoint.DistanceFromPreviousWaypoint;
                    change.IsDistanceRequiredToChangeAltitudeOverflow = false;
                    change.IsPropagatedToPreviousWaypoint = true;
                    if (change.IsPartOfTakeOffOrLanding)
                        _prevAltitudeChange.IsPartOfTakeOffOrLanding = true;
                    prevWaypoint.AltitudeChange = _prevAltitudeChange;
                    prevWaypoint.CalculateAltitudeChangeAndWind(route);
                }
            }

            public static Distance CalculateDistanceRequiredToChangeAltitude(Waypoint waypoint, Altitude startAltitude, Altitude changeInAltitude, WaypointList.WindSample windSample, Speed airspeed, Time timeRequired)
            {
                if (changeInAltitude.Feet == 0 || startAltitude.IsNull)
                {
                    timeRequired = Time.Zero;
                    return Distance.Zero;
                }

                bool isClimbing = changeInAltitude.Feet > 0;
                if (windSample != null && windSample.IsValid)
                {
                    Winds.MetaData mdWind = Winds.Database.Instance.MetaData;

                    int tw;
                    Altitude startIndAlt = isClimbing ? startAltitude : startAltitude + changeInAltitude;
                    Altitude endIndAlt = isClimbing ? startAltitude + changeInAltitude : startAltitude;
                    int firstIndAlt = mdWind.FindAltIndex(startIndAlt.Feet);
                    int lastIndAlt = mdWind.FindAltIndex(endIndAlt.Feet);

                    int totalTW = 0;
                    for (int i = firstIndAlt; i <= lastIndAlt; ++i)
                    {
                        windSample.CalculateTailWind(i, Altitude.Zero, out tw);
                        totalTW += tw;
                    }
                    int avgTW = totalTW / (1 + (lastIndAlt - firstIndAlt));
                    airspeed.Knots += avgTW;
                    if (airspeed.Knots < 1) // Can't go backwards!
                        airspeed.Knots = 1;
                }

                return Distance.FromFeet((int)(airspeed.Knots * timeRequired.ToHours()
                    * Distance.FeetPerNauticalMileRounded));
            }

            public static Distance CalculateDistanceRequiredToChangeAltitude_NoWind(Waypoint waypoint, Altitude changeInAltitude
                , out Speed airspeed, out Time timeRequired, out VerticalSpeed vertSpd)
            {
                if (changeInAltitude.Feet == 0)
                {
                    airspeed = Speed.FromKnots(AircraftProfile.Current.CruiseSpeedKnots);
                    timeRequired = Time.Zero;
                    vertSpd = VerticalSpeed.Zero;
                    return Distance.Zero;
                }

                bool isClimbing = changeInAltitude.Feet > 0;
                vertSpd = VerticalSpeed.FromFPM(isClimbing ? waypoint.ClimbRateFPM : -waypoint.DescentRateFPM);
                timeRequired = vertSpd.FPM == 0 ? Time.Zero : Time.FromMilliseconds(Time.MillisecondsPerMinute * changeInAltitude.Feet / vertSpd.FPM);
                airspeed = Speed.FromKnots(Waypoint.ForwardSpeedKnots(isClimbing));
                return Distance.FromFeet((int)(airspeed.Knots * timeRequired.ToHours()
                    * Distance.FeetPerNauticalMileRounded));
            }

            public static Distance CalculateDistanceRequiredToChangeAltitude(Waypoint waypoint, Altitude startAltitude, Altitude changeInAltitude, bool rampForward, out VerticalSpeed vertSpd)
            {
                Speed airspeed;
                Time timeRequired;
                Distance result = CalculateDistanceRequiredToChangeAltitude_NoWind(waypoint, changeInAltitude, out airspeed, out timeRequired, out vertSpd);

                if (result.Feet > 0)
                {
                    Distance distMidPoint = Distance.FromFeet(result.Feet / 2);
                    if (rampForward)
                        distMidPoint.Feet *= -1;

                    Distance distFromStart = waypoint.DistanceFromStart;
                    if (distFromStart.Feet < 0)
                        distFromStart = Distance.Zero;
                    WaypointList.WindSample windSample = waypoint.Route.GetWindSample(distFromStart);
                    if (windSample != null && windSample.IsValid)
                        result = CalculateDistanceRequiredToChangeAltitude(waypoint
                            , startAltitude, changeInAltitude, windSample, airspeed, timeRequired);
                }

                return result;
            }

            Distance _CalculateDistanceRequiredToChangeAltitude_NoWind()
            {
                Speed airspeed;
                Time timeRequired;
                VerticalSpeed vertSpd;
                Distance result = CalculateDistanceRequiredToChangeAltitude_NoWind(
                    WaypointOwner, ChangeInAltitude, out airspeed, out timeRequired, out vertSpd);
                return result;
            }

            public Distance _distanceRequiredToChangeAltitude = Distance.Null;
            public VerticalSpeed VertSpeed = VerticalSpeed.Zero;
            public float BoostFactor = 1.0f;

            public AltitudeChangeCalculations(Waypoint owner)
            {
                WaypointOwner = owner;
            }

            public override string ToString()
            {
                return "WP#" + WaypointOwner.Index.ToString() + "(" + ChangeInAltitude.ToString()
                    + ", " + InitialAltitude.ToString() + " -> " + TargetAltitude.ToString()
                    + ", " + DistanceRequiredToChangeAltitude.ToString()
                    + ")";
            }

            public Altitude TargetAltitude
            {
                get { return _targetAltitude; }
                private set
                {
                    _targetAltitude = value;
                }
            }

            public Altitude InitialAltitude
            {
                get { return _initialAltitude; }
                private set
                {
                    _initialAltitude = value;
                }
            }

            public Altitude ExpectedAltitudeAtWaypoint
            {
                get { return TargetAltitude; }
            }

            public Distance DistanceRequiredToChangeAltitude
            {
                get { return _distanceRequiredToChangeAltitude; }
                internal set
                {
                    _distanceRequiredToChangeAltitude = value;
                }
            }

            public bool HideStartRouteMarkerText { get; private set; }
            public bool IsDistanceRequiredToChangeAltitudeOverflow { get; private set; }
            public bool IsPropagatedToPreviousWaypoint { get; private set; }
            public bool IsPartOfTakeOffOrLanding { get; private set; }
            public bool WasPropagatedFromNextWaypoint { get { return WaypointOwner._TargetAltitudeSet.IsNull; } }
            public bool IsAltitudeChangeRateBoosted { get; private set; }
            public bool IsBoostCritical { get { return BoostFactor <= BoostFactorCriticalThreshold; } }

            public void BoostChangeRate(double invBoostFactor)
            {
                DistanceRequiredToChangeAltitude = Distance.FromFeet(DistanceRequiredToChangeAltitude.Feet * invBoostFactor);
                VertSpeed.FPM = (int)Math.Round(VertSpeed.FPM / invBoostFactor);
                IsAltitudeChangeRateBoosted = true;
                BoostFactor = (float)(BoostFactor * invBoostFactor);
                IsBoostWarning = BoostFactor <= BoostFactorWarningThreshold;
            }

            public Altitude ChangeInAltitude { get { return TargetAltitude - InitialAltitude; } }
            public bool IsAscent { get { return ChangeInAltitude.Feet >= 0; } }
            public bool IsDescent { get { return ChangeInAltitude.Feet < 0; } }
        }

        public class RouteSegment
        {
            public readonly Waypoint NextWaypoint;

            public readonly Altitude StartAltitude;
            public readonly Altitude EndAltitude;
            public readonly Distance DistanceFromPrevWaypoint;
            public readonly Distance AltitudeRisePerKFeet;
            public readonly Altitude AltitudeRiseFPM;
            public readonly bool IsRampSteeperThanProfile;

            public readonly Coordinate StartLocation;
            public readonly Coordinate EndLocation;
            public readonly Distance Length;
            public readonly Time ExpectedDuration;
            public readonly float FuelBurned;

            public readonly bool IsTakeOffOrLanding;
            public readonly bool IsPartOfTakeOffOrLanding;

            AltitudeSegmentType _type = AltitudeSegmentType.None;

            public Waypoint PreviousWaypoint { get { return NextWaypoint.PreviousWaypoint; } }
            public bool IsLevel { get { return AltitudeRisePerKFeet._QuarterFeet == 0; } }


            public AltitudeSegmentType Type { get { return _type; } internal set { _type = value; } }


            public override string ToString()
            {
                return "Seg<" + Type.ToString() + ">(#" + PreviousWaypoint.UserIndex.ToString()
                    + ":" + DistanceFromPrevWaypoint.ToString()
                    + ", " + StartLocation.ToString() + "{" + StartAltitude.ToString() + "}"
                    + " => " + EndLocation.ToString() + "{" + EndAltitude.ToString() + "}"
                    + " => " + Length.ToString() + ")";
            }

            public RouteSegment(Waypoint nextWaypoint, Coordinate startLocation, Altitude startAltitude
                , Distance distFromPrevWaypoint
                , Coordinate endLocation, Altitude endAltitude, bool isTakeOffOrLanding, bool isPartOfTakeOffOrLanding)
                : this(nextWaypoint, startLocation, startAltitude, distFromPrevWaypoint, endLocation, endAltitude, isTakeOffOrLanding, isPartOfTakeOffOrLanding, AltitudeSegmentType.None)
            {
            }

            public RouteSegment(Waypoint nextWaypoint, Coordinate startLocation, Altitude startAltitude
                , Distance distFromPrevWaypoint
                , Coordinate endLocation, Altitude endAltitude, bool isTakeOffOrLanding, bool isPartOfTakeOffOrLanding, AltitudeSegmentType type)
            {
                if (endAltitude.IsNull)
                    endAltitude = startAltitude;
                else if (startAltitude.IsNull)
                    startAltitude = endAltitude;

                NextWaypoint = nextWaypoint;
                StartLocation = startLocation;
                EndLocation = endLocation;
                StartAltitude = startAltitude;
                EndAltitude = endAltitude;
                DistanceFromPrevWaypoint = distFromPrevWaypoint;
                IsTakeOffOrLanding = isTakeOffOrLanding;
                IsPartOfTakeOffOrLanding = isPartOfTakeOffOrLanding;

                bool isStartOfSeg = DistanceFromPrevWaypoint.Feet == 0;
                bool isEndOfSeg = endLocation == nextWaypoint.Location;
                if (nextWaypoint.TurnConfig != null)
                {
                    if (!isEndOfSeg)    // Allow for path-rounding error.
                        isEndOfSeg = Utilities.Geo.FindDistance_SquaredUnits(endLocation, nextWaypoint.Location) < 500 * 500;

                    if (isStartOfSeg && isEndOfSeg)
                        Length = nextWaypoint.DistanceFromPreviousWaypoint;
                    else if (isStartOfSeg)
                    {
                        Distance distFromStart = nextWaypoint.TurnConfig.FindDistanceFromStart(endLocation);
                        Length = distFromStart;
                    }
                    else if (isEndOfSeg)
                        Length = nextWaypoint.DistanceFromPreviousWaypoint - DistanceFromPrevWaypoint;
                    else
                    {
                        Distance distFromStartToStartLoc = nextWaypoint.TurnConfig.FindDistanceFromStart(startLocation);
                        Distance distFromStartToEndLoc = nextWaypoint.TurnConfig.FindDistanceFromStart(endLocation);
                        Length = distFromStartToEndLoc - distFromStartToStartLoc;
                    }
                }
                else
                {
                    if (isStartOfSeg && isEndOfSeg)
                        Length = nextWaypoint.DistanceFromPreviousWaypoint;
                    else
                        Length = startLocation.FindDistance(endLocation);
                }

                Distance seg_AltitudeDist;

                if (endAltitude.IsValid && startAltitude.IsValid)
                {
                    seg_AltitudeDist = Distance.FromFeet(endAltitude.Feet - startAltitude.Feet);
                    if (Length.Feet == 0)
                        AltitudeRisePerKFeet = Distance.Zero;
                    else
                    {
                        AltitudeRisePerKFeet = Distance.FromQuarterFeet(4096 * seg_AltitudeDist.Feet / Length.Feet);
                    }    
                }
                else
                {
                    seg_AltitudeDist = Distance.Zero;
                    AltitudeRisePerKFeet = Distance.Zero;
                }

                float fuelBurnRate;
                int forwardSpeed = Waypoint.ForwardSpeedKnots(AltitudeRisePerKFeet, out fuelBurnRate);
                if (forwardSpeed > 0 && nextWaypoint.PreviousWaypoint != null && AltitudeRisePerKFeet.IsValid)
                {
                    WaypointList route = nextWaypoint.Route;
                    Distance distFromStart = nextWaypoint.PreviousWaypoint.DistanceFromStart + distFromPrevWaypoint;
                    Distance endDistanceFromStart = distFromStart + Length;
                    int startSampleIndex = route.GetWindSampleIndex(distFromStart, 0);
                    int endSampleIndex = route.GetWindSampleIndex(endDistanceFromStart, startSampleIndex);

                    double hoursRequired = 0;
                    Altitude currAlt = StartAltitude;
                    Altitude prevAlt = currAlt;
                    Distance distToEvaluate = Length;
                    if (Winds.Database.IsEnabled && route.Winds.Count > 0)
                    {
                        Winds.MetaData mdWind = Winds.Database.Instance.MetaData;
                        Angle course = Utilities.Geo.FindCourse(startLocation, endLocation);

                        for (int i = startSampleIndex; i <= endSampleIndex; ++i)
                        {
                            WaypointList.WindSample windSample = route.Winds[i];
                            Distance dstToSampleEnd = windSample.EndDistanceFromStart - distFromStart;
                            distFromStart = windSample.EndDistanceFromStart;
                            Distance dstToEval = distToEvaluate > dstToSampleEnd ? dstToSampleEnd : distToEvaluate;
                            distToEvaluate -= dstToEval;
                            int altIndex = mdWind.FindAltIndex(currAlt.Feet);
                            int avgTW = 0;
                            int altFtAtAltIndex = mdWind.AltitudesFeet[altIndex];
                            int altOffset = currAlt.Feet - altFtAtAltIndex;
                            if (dstToEval.Feet > 0)
                            {
                                bool isChgInAltitudeBetweenAltIndecies = false;
                                if (seg_AltitudeDist.Feet != 0)
                                {
                                    prevAlt = currAlt;
                                    currAlt.Feet += (AltitudeRisePerKFeet._QuarterFeet * dstToEval.Feet) >> 12;
                                    int altIndex2 = mdWind.FindAltIndex(currAlt.Feet);
                                    if (altIndex != altIndex2)
                                    {
                                        isChgInAltitudeBetweenAltIndecies = true;

                                        Altitude interpAlt = prevAlt;
                                        Altitude interpIncr = Altitude.FromFeet(Math.Sign(seg_AltitudeDist.Feet) * 500);
                                        int count = 0;
                                        int interpCount = (int)Math.Round(((double)(currAlt - prevAlt).Feet) / interpIncr.Feet);
                                        if (interpCount < 1)
                                            interpCount = 1;
                                        int interpIndex = 0;
                                        while (interpIndex < interpCount)
                                        {
                                            int tmpCount = 0;
                                            int tmpAltIndex = altIndex;
                                            altFtAtAltIndex = mdWind.AltitudesFeet[altIndex];
                                            altOffset = currAlt.Feet - altFtAtAltIndex;

                                            while (tmpAltIndex == altIndex && interpIndex < interpCount)
                                            {
                                                altOffset = interpAlt.Feet - altFtAtAltIndex;
                                                int tw;
                                                windSample.CalculateTailWind(tmpAltIndex, altOffset, forwardSpeed, course, out tw);
                                                avgTW += tw;
                                                ++tmpCount;
                                                ++interpIndex;
                                                interpAlt += interpIncr;
                                                tmpAltIndex = mdWind.FindAltIndex(interpAlt.Feet);
                                            }
                                            altIndex = tmpAltIndex;
                                            count += tmpCount;
                                        }
                                        avgTW /= count;
                                    }

                                }
                                if (!isChgInAltitudeBetweenAltIndecies)
                                {
                                    int tw;
                                    windSample.CalculateTailWind(altIndex, 0, forwardSpeed, course, out tw);
                                    int nextAltIndex = altIndex + (altOffset >= 0 ? 1 : -1);
                                    if (nextAltIndex >= 0 && nextAltIndex < mdWind.AltitudesFeet.Count)
                                    {
                                        int nextAltFtAtAltIndex = mdWind.AltitudesFeet[nextAltIndex];
                                        int tw2;
                                        windSample.CalculateTailWind(nextAltIndex, 0, forwardSpeed, course, out tw2);
                                        double ratio = Math.Abs((double)altOffset / (double)(nextAltFtAtAltIndex - altFtAtAltIndex));
                                        double inv_ratio = 1.0 - ratio;
                                        tw = (int)Math.Round(tw * inv_ratio + tw2 * ratio);
                                    }
                                    avgTW = tw;
                                }

                                int speedNM = (forwardSpeed + avgTW);
                                if (speedNM < 1)
                                    speedNM = 1;
                                double hrs = dstToEval.InNauticalMiles / speedNM;
                                hoursRequired += hrs;
                            }
                        }

                        ExpectedDuration = Time.FromHours(hoursRequired);
                    }
                    else
                    {
                        ExpectedDuration = Time.FromHours(Length.InNauticalMiles / forwardSpeed);
                    }

                    if (route.IsRealPlanOptimized)
                    {
                        double perFootClimbTimeMins = (1.0 / 60) / Profile.ClimbRate.FPM;
                        Time profileExpectedDuration = Time.FromMilliseconds((long)(Math.Abs(seg_AltitudeDist.Feet) * perFootClimbTimeMins
                            * 3600000.0 * TargetRampTimeRatio));
                        if (ExpectedDuration < profileExpectedDuration)
                            ExpectedDuration = profileExpectedDuration;
                    }

                    if (ExpectedDuration.Milliseconds > 1000)
                        AltitudeRiseFPM.Feet = (int)(seg_AltitudeDist.Feet * Time.MillisecondsPerMinute / ExpectedDuration.Milliseconds);
                    else
                        AltitudeRiseFPM = Altitude.Null;
                }
                else
                {
                    AltitudeRiseFPM = Altitude.Null;
                    ExpectedDuration = Time.Null;
                }

                if (AltitudeRiseFPM.IsValid)
                {
                    int maxFPM = seg_AltitudeDist.Feet >= 0 ? nextWaypoint.ClimbRateFPM : nextWaypoint.DescentRateFPM;

                    maxFPM += 10; // Now allow a bit tolerance.
                    if (Math.Abs(AltitudeRiseFPM.Feet) > maxFPM)
                        IsRampSteeperThanProfile = true;
                }

                FuelBurned = (float)(fuelBurnRate * ExpectedDuration.ToHours());
                _type = type;
            }

            public static RouteSegment Calculate(Waypoint prevWaypoint, ref Distance startDistanceFromPrevWaypoint, Distance endDistanceFromPrevWaypoint
                , bool isTakeOffOrLanding, ref Altitude startAltitude, Altitude endAltitude, out Coordinate endLocation)
            {
                Waypoint nextWaypoint = prevWaypoint.NextWaypoint;

                Coordinate startLoc = prevWaypoint.FindPathPoint(startDistanceFromPrevWaypoint);
                endLocation = prevWaypoint.FindPathPoint(endDistanceFromPrevWaypoint);

                bool clsTkOff = isTakeOffOrLanding;
                bool isWithinClimbing = startAltitude != endAltitude;

                if (!isTakeOffOrLanding)
                {
                    Waypoint wpTest = nextWaypoint;
                    Waypoint wpPrev = prevWaypoint.IsTakeOffEndPoint ? prevWaypoint.PreviousWaypoint : prevWaypoint;

                    while (wpTest != null)
                    {
                        if (wpTest.IsTakeOffEndPoint || wpTest.IsTakeOffLocation || wpPrev.ProcedureOwner != null
                            && wpPrev.ProcedureOwner.PlateType == Charts.Type.Approach
                            || wpTest.IsProceduralRunway || wpPrev.IsProceduralRunway)
                        {
                            clsTkOff = true;
                            break;
                        }
                        else if (wpTest.AltitudeChange == null || !wpTest.AltitudeChange.WasPropagatedFromNextWaypoint)
                            break;
                        wpTest = wpTest.NextWaypoint;
                    }


                    if (!clsTkOff && endAltitude.Feet > startAltitude.Feet)
                    {
                        if (prevWaypoint.IsTakeOffEndPoint)
                            clsTkOff = true;
                        else
                        {
                            wpPrev = prevWaypoint.PreviousWaypoint;
                            if (wpPrev != null && wpPrev.RouteSegments != null
                                && wpPrev.RouteSegments[wpPrev.RouteSegments.Length - 1].IsPartOfTakeOffOrLanding)
                            {
                                clsTkOff = true;
                            }
                        }
                    }
                }


                RouteSegment result = new RouteSegment(nextWaypoint, startLoc, startAltitude
                    , startDistanceFromPrevWaypoint
                    , endLocation, endAltitude, isTakeOffOrLanding, clsTkOff);
                startDistanceFromPrevWaypoint = endDistanceFromPrevWaypoint;
                startAltitude = endAltitude;

                if (result.Length.Feet <= 0 && !isWithinClimbing)
                    return null;

                return result;
            }

        }

        public struct RouteSubSegment
        {
            public static Altitude WarningBuffer = Altitude.FromFeet(1000);
            public static Altitude CriticalBuffer = Altitude.FromFeet(500);

            #region Private data
            uint _distanceAndAlertType;
            const uint Mask_DistanceFromPrevWaypoint = (1u << 28) - 1; // 28 LSBits
            public Altitude RouteAltitude;
            public Altitude GroundElevation;
            #endregion // Private data

            public Distance DistanceFromPreviousWaypoint
            {
                get
                {
                    return Distance.FromFeet((int)(_distanceAndAlertType & Mask_DistanceFromPrevWaypoint));
                }
            }

            public Altitude RelativeAltitude
            {
                get { return Altitude.FromFeet(RouteAltitude.Feet - GroundElevation.Feet); }
            }

            public ElevationAlertType AlertType
            {
                get
                {
                    int index = (int)(_distanceAndAlertType >> 28);
                    return s_AlertTable[index];
                }
            }
            static ElevationAlertType[] s_AlertTable = new ElevationAlertType[]{
                ElevationAlertType.None,
                ElevationAlertType.Warning,
                ElevationAlertType.Critical,
                ElevationAlertType.Deadly,
            };

            public override string ToString()
            {
                string typeStr = AlertType == ElevationAlertType.None ? "SubSeg" : "SubSeg<" + AlertType.ToString() + ">";
                return typeStr
                    + "["
                    + DistanceFromPreviousWaypoint.ToString()
                    + ", Alt=" + RouteAltitude.ToString() + ", " + GroundElevation.ToString()
                    + "]";
            }

            public RouteSubSegment(RouteSegment segment
                , Distance distanceFromSegmentStart, Altitude routeAltitude, Altitude groundElevation, AltitudeSegmentType segmentType, Waypoint previousWaypoint)
            {
                RouteAltitude = routeAltitude;
                GroundElevation = groundElevation;

                Altitude relativeAltitude = routeAltitude - groundElevation;
                ElevationAlertType alertType = _DetermineAlertType(segment, relativeAltitude, segmentType, previousWaypoint);
                uint _dist = ((uint)distanceFromSegmentStart.Feet) & Mask_DistanceFromPrevWaypoint;
                _distanceAndAlertType = (((uint)alertType) << 28) + _dist;
            }

            internal static ElevationAlertType _DetermineAlertType(RouteSegment segment, Altitude relativeAltitude, AltitudeSegmentType segmentType, Waypoint previousWaypoint)
            {
                bool isTkOffOrLanding = segment.IsPartOfTakeOffOrLanding;
                if (!isTkOffOrLanding && segmentType != AltitudeSegmentType.Level)
                {
                    if (segmentType == AltitudeSegmentType.Ascent)
                        isTkOffOrLanding = previousWaypoint.IsTakeOffLocation;
                    else if (segmentType == AltitudeSegmentType.Descent)
                        isTkOffOrLanding = previousWaypoint.NextWaypoint != null
                            && previousWaypoint.NextWaypoint.IsTakeOffLocation;
                }
                if (isTkOffOrLanding && relativeAltitude.Feet > -120)
                    return ElevationAlertType.None;

                if (relativeAltitude > WarningBuffer)
                    return ElevationAlertType.None;

                if (relativeAltitude > CriticalBuffer)
                    return ElevationAlertType.Warning;

                if (relativeAltitude > Altitude.Zero || isTkOffOrLanding)
                    return ElevationAlertType.Critical;

                return ElevationAlertType.Deadly;
            }
        }

        public class TurnInfo
        {
            public Coordinate Center;
            public Coordinate StartLoc;
            public Distance Radius;
            public bool IsRightTurn;
            public bool IsLeftTurn { get { return !IsRightTurn; } }
            public Angle StartCourse;
            public Angle EndCourse;
            public double TurnAmountRadians;
            public int TurnAmountDegrees { get { return (int)(TurnAmountRadians * (180.0 / Math.PI)); } }
            const int DEGINCR = 12;
            public static Angle TargetArcIncrement = Angle.FromDegrees(DEGINCR);
            public Angle ArcIncrement;
            public Distance ArcIncrementDistance;
            public int NumberOfIncrements;
            int _ltRadiusBU_sm4, _lgRadiusBU_sm4;

            public override string ToString()
            {
                return "Turn[" + Radius.ToString()
                    + ", " + TurnAmountDegrees.ToString() + " deg, "
                    + StartCourse.ToString() + " => " + EndCourse.ToString()
                    + "]";
            }

            public TurnInfo(Coordinate ctr, Distance radius, bool isRightTurn, Angle startCourse, Angle endCourse, Coordinate startLoc)
            {
                Center = ctr;
                Radius = radius;

                IsRightTurn = isRightTurn;
                StartCourse = startCourse;
                EndCourse = endCourse;
                StartLoc = startLoc;

                int crsDif = endCourse.Degrees - startCourse.Degrees;

                if (IsRightTurn)
                {
                    if (crsDif < 0)
                        crsDif += 360;
                }
                else if (crsDif > 0)
                    crsDif -= 360;

                TurnAmountRadians = crsDif * (Math.PI / 180.0);

                int turnAmountDegrees = Math.Abs(crsDif);

                NumberOfIncrements = 1 + turnAmountDegrees / DEGINCR;
                ArcIncrement = Angle.FromDegrees((double)crsDif / NumberOfIncrements);
                ArcIncrementDistance = Distance.FromFeet(Math.Abs((int)(Radius.Feet * ArcIncrement.InRadians())));

                double cosLat = startLoc.Latitude.CosOf();

                _ltRadiusBU_sm4 = (Radius.Feet * 11025) >> 17;
                _lgRadiusBU_sm4 = (int)Math.Round(_ltRadiusBU_sm4 / cosLat);
            }

            public static Coordinate FindProjectedCoord(Coordinate loc, Angle bearing, Distance dist)
            {
                double cosLat = loc.Latitude.CosOf();
                int baseUnitsForMinute = (dist.Feet * 11025) >> 17;
                int lgBUS_PerMinute = (int)Math.Round(baseUnitsForMinute / cosLat);

                int cosCrs_sm4 = bearing.CosOf_s25() >> 9;
                int lat = (baseUnitsForMinute * cosCrs_sm4) >> 10;

                int sinCrs_sm4 = bearing.SinOf_s25() >> 9;
                int lng = (lgBUS_PerMinute * sinCrs_sm4) >> 10;

                loc.Latitude.BaseUnits += lat;
                loc.Longitude.BaseUnits += lng;

                return loc;
            }

            public Coordinate GetArcPoint(double lerp)
            {
                Angle arcOffsetFromCenter = Angle.FromRadians(lerp * TurnAmountRadians);
                Angle courseTowardsArcLocation = Angle.FromDegrees(StartCourse.Degrees + (IsRightTurn ? -90 : 90));
                courseTowardsArcLocation.BaseUnits += arcOffsetFromCenter.BaseUnits;
                courseTowardsArcLocation.Normalize();

                int c = courseTowardsArcLocation.CosOf_s25() >> 9;
                int lat = (_ltRadiusBU_sm4 * c) >> 10;

                int s = courseTowardsArcLocation.SinOf_s25() >> 9;
                int lng = (_lgRadiusBU_sm4 * s) >> 10;
                Coordinate loc = Center;
                loc.Latitude.BaseUnits += lat;
                loc.Longitude.BaseUnits += lng;

                return loc;
            }

            public Distance FindDistanceFromStart(Coordinate loc)
            {
                Angle crs = Utilities.Geo.FindCourse(Center, loc);
                crs.Degrees = crs.Degrees + (IsRightTurn ? 90 : -90);
                crs.Normalize();
                int dir = crs.Degrees - StartCourse.Degrees;

                if (IsRightTurn)
                {
                    if (dir < 0)
                        dir += 360;
                }
                else if (dir > 0)
                    dir -= 360;

                return Distance.FromFeet(Math.Abs((int)(Math.Abs(dir) * (Math.PI / 180.0) * Radius.Feet)));
            }

            public IEnumerable<Coordinate> GetArcCoordinates(Coordinate finalLoc)
            {
                Angle radial = Angle.FromDegrees(StartCourse.Degrees + (IsRightTurn ? -90 : 90));
                radial.BaseUnits += ArcIncrement.BaseUnits;
                yield return StartLoc;
                for (int i = 1; i < NumberOfIncrements; i++)
                {
                    int cosRadial_sm4 = radial.CosOf_s25() >> 9, deltaLt1025 = (_ltRadiusBU_sm4 * cosRadial_sm4) >> 10;
                    int sinRadial_sm4 = radial.SinOf_s25() >> 9, deltaLg1025 = (_lgRadiusBU_sm4 * sinRadial_sm4) >> 10;

                    Coordinate loc = Center;
                    loc.Latitude.BaseUnits += deltaLt1025;
                    loc.Longitude.BaseUnits += deltaLg1025;
                    radial.BaseUnits += ArcIncrement.BaseUnits;
                    yield return loc;
                }
                yield return finalLoc;
            }
        }

        public abstract class WaypointTypeInfo
        {
            public Waypoint Owner { get; private set; }

            public WaypointType Type { get; private set; }
            public Coordinate Location { get { return Owner.Location; } }
            public abstract void OnSetDerivedValues(out string baseName, 
                ref string objectCode, ref string longLabel, ref string shortName,
                ref string uniqueID);


            protected WaypointTypeInfo(Waypoint owner, WaypointType type)
            {
                this.Owner = owner;
                this.Type = type;
                if (owner.ProcedureElement != null && !owner.ProcedureElement.HasDynamicLocation)
                {
                    owner.ProcedureElement = null;
                    owner.ProcedureElementSeqNumber = 0;
                    owner.IsProceduralInterimPoint = false;
                }
            }

            #region Public subtypes (inherited from WaypointTypeInfo)
            public class GeoWaypointInfo : WaypointTypeInfo
            {
                public GeoWaypointInfo(Waypoint owner)
                    : base(owner, WaypointType.Geo)
                {
                }

                public override void OnSetDerivedValues(out string baseName, ref string objectCode, ref string longLabel, ref string shortName,
                    ref string uniqueID)
                {
                    baseName = Location.ToMinutesStringNoSpaces(0);
                    longLabel = Location.ToLatDmsString("00", true) + ", " + Location.ToLonDmsString("00", true);

                    objectCode = Location.ToSmallString();
                    shortName = objectCode;
                    uniqueID = objectCode;
                }
            }

            public class AirportWaypointInfo : WaypointTypeInfo
            {
                string _airportDBID { get { return Airport.AirportCode; } }
                string _airportTextID { get { return Airport.AirportCode; } }
                string _airportICAO_Code { get { return Airport.MoreInfo.ICAO_Code; } }
                string _airportName { get { return Airport.AirportName; } }
                public override string ToString()
                {
                    return "AptInfo[" + Airport.AirportCode + "]";
                }
                
                public Airport.Header Airport { get; private set; }

                #region For approaches, SIDs and STARs
                public ILoadedProcedure LoadedArrival;
                public ILoadedProcedure LoadedApproach;
                public ILoadedProcedure LoadedDeparture;

                public IEnumerable<ILoadedProcedure> LoadedProcedures 
                { 
                    get
                    {
                        if (LoadedArrival != null)
                            yield return LoadedArrival;
                        if (LoadedApproach != null)
                            yield return LoadedApproach;
                        if (LoadedDeparture != null)
                            yield return LoadedDeparture;
                    }
                }
                #endregion // For approaches, SIDs and STARs

                public string LandingRunwayID;
                public string TakeOffRunwayID;

                public AirportWaypointInfo(Waypoint owner, Airport.Header airport)
                    : base(owner, WaypointType.Airport)
                {
                    this.Airport = airport;
                }

                public override void OnSetDerivedValues(out string baseName, ref string objectCode, ref string longLabel, ref string shortName,
                    ref string uniqueID)
                {
                    baseName = "[" + _airportICAO_Code + "] " + _airportName;
                    objectCode = _airportTextID;
                    longLabel = _airportName;
                    shortName = _airportICAO_Code;
                    uniqueID = _airportICAO_Code;
                }

                public string DBID { get { return _airportDBID; } }
            }

            public class NavaidWaypointInfo : WaypointTypeInfo
            {
                NavaidInfo _navaid;

                internal string _navaidCode { get { return _navaid.LocationID; } }
                internal string _navaidType { get { return _navaid.TypeCodeStr; } }
                internal string _navaidName { get { return _navaid.Name; } }

                public NavaidWaypointInfo(Waypoint owner, NavaidInfo navaid)
                    : base(owner, WaypointType.Navaid)
                {
                    _navaid = navaid;
                }

                public override void OnSetDerivedValues(out string baseName, ref string objectCode, ref string longLabel, ref string shortName, ref string uniqueID)
                {
                    baseName = "[" + _navaid.FacilityId + "] " + _navaidName + " " + _navaidType;
                    objectCode = _navaidCode;
                    longLabel = _navaidName;
                    shortName = _navaid.FacilityId;
                    uniqueID = _navaid.uniqueId;
                }
            }

            public class FixWaypointInfo : WaypointTypeInfo
            {
                public FixInfo Fix;

                string _fixName { get { return Fix.FixName; } }

                public FixWaypointInfo(Waypoint owner, FixInfo fix)
                    : base(owner, WaypointType.Fix)
                {
                    Fix = fix;
                }

                public override void OnSetDerivedValues(out string baseName, ref string objectCode, ref string longLabel, 
                    ref string shortName, ref string uniqueID)
                {
                    baseName = "Fix: " + _fixName;
                    objectCode = _fixName;
                    longLabel = "Fix: " + _fixName;
                    shortName = objectCode;
                    uniqueID = objectCode;
                }
            }

            public class CustomLocationWaypointInfo : WaypointTypeInfo
            {
                public readonly lorriRo.Data.CustomLocation CustomLocation;
                string _customLocationId;
                string _customLocationName;
                public readonly string CustomType;
 
                public bool IsLanding;


                public CustomLocationWaypointInfo(Waypoint owner, lorriRo.Data.CustomLocation cl)
                    : this(owner, cl.Name, cl.IconType.Name, cl.GroupName, cl.Location)
                {
                    CustomLocation = cl;
                }

                private CustomLocationWaypointInfo(Waypoint owner, string customLocationName, string customType, string groupName, Coordinate loc)
                    : base(owner, WaypointType.Custom)
                {
                    _customLocationName = customLocationName;
                    this.CustomType = customType;
 
                    if (customType!=null)
                        IsLanding = customType.EndsWith("Airport") || customType.EndsWith("Landing");
                     _customLocationId = loc.ToSerializedString();
                }

                public override void OnSetDerivedValues(out string baseName, 
                    ref string objectCode, ref string longLabel, ref string shortName,
                    ref string uniqueID)
                {
                    baseName = _customLocationName;
                    objectCode = _customLocationId;
                    longLabel = "Custom Waypoint: " + _customLocationName;
                    shortName = _customLocationName;
                    if (shortName.Length >= 10)
                        shortName = shortName.Substring(0, 8) + "..";
                    uniqueID = objectCode;
                }
            }

            public class NamedPointWaypointInfo : WaypointTypeInfo
            {
                string _shortName;
                string _name;

                public NamedPointWaypointInfo(Waypoint owner, string customLocationName, string shortName)
                    : base(owner, WaypointType.NamedPoint)
                {
                    _name = customLocationName;
                    _shortName = shortName;
                }

                public override void OnSetDerivedValues(out string baseName,
                    ref string objectCode, ref string longLabel, ref string shortName,
                    ref string uniqueID)
                {
                    baseName = _name;
                    objectCode = _shortName;
                    longLabel = "Named Waypoint: " + _name;
                    shortName = _shortName;
                    if (shortName.Length >= 17)
                        shortName = shortName.Substring(0, 15) + "...";
                    uniqueID = objectCode;
                }
            }
            #endregion // Public subtypes
        } // class WaypointTypeInfo
        #endregion // Public sub-types

        #region Private types
        struct SegEntry
        {
            public int StartLongitude_BU;
            public int StartAltitudeFt;
            public int LengthQFt;

            public SegEntry(int startLgBU, int startAltFt, int lengthQFt)
            {
                StartLongitude_BU = startLgBU;
                StartAltitudeFt = startAltFt;
                LengthQFt = lengthQFt;
            }
        }
        #endregion //Private... types

        #region The rest of the member data
        public RouteSegment[] RouteSegments;
        public FuelingInfo FuelInfo;
        Altitude _maxElevationToNextWaypoint; //in feet..

        //this is the minimum ground elevation that will be used in status alerts for this segment.
        public Altitude MinElevationToNextWaypoint;
        public Time TimeSincePreviousTakeoff;
        public Time TimeSinceFuelStop;
        public float FuelBurnedSincePreviousTakeoff;
        public float FuelBurnedSinceFuelStop;
        public Waypoint PreviousTakeOffLocation;
        public Waypoint PreviousFuelStop;
        public Distance DistanceSinceFuelStop;

        static int s_NextID;
        public int IdNumber;
        public bool WasInsertedForAltitudeOptimization;
        #endregion // The rest of the member data

        #region Cached properties
        public void SetRoute(Route route) { Route = route ?? Route; }
        public Route Route { get; private set; }
        #endregion // Cached properties

        #region Distance Helpers
        public Distance DistanceToPreviousTakeoff()
        {
            return DistanceToPreviousTakeoff(false, true);
        }

        public Distance DistanceToPreviousTakeoff(bool mustBeFuelStop, bool ignoreSelf)
        {
            if (ignoreSelf && IsTakeOffLocation)
                return Distance.Zero;

            Waypoint prevTklPoint = mustBeFuelStop ? PreviousFuelStop : PreviousTakeOffLocation;

            if (prevTklPoint == null)
                prevTklPoint = Route.FirstWaypoint;

            Waypoint takeOffPoint = prevTklPoint;

            if (takeOffPoint.NextWaypoint.IsProceduralRunway)
                takeOffPoint = takeOffPoint.NextWaypoint;

            Waypoint wp = this;
            Distance dist = Distance.Zero;
            while (wp.PreviousWaypoint != null && wp != takeOffPoint)
            {
                dist += wp.DistanceFromPreviousWaypoint;
                wp = wp.PreviousWaypoint;
            }

            return dist;
        }
        #endregion // Distance Helpers

        #region Public methods
        #region Alternative construction methods
        public static Waypoint CreateProcedural(Route route)
        {
            return CreateProcedural(route, Coordinate.Null);
        }

        public static Waypoint CreateProcedural(Route route, Coordinate loc)
        {
            return new Waypoint(route, loc);
        }
        #endregion // Alternative construction methods

        #region Constructors
        public Waypoint(Route route)
            : this(route, Coordinate.Null)
        {
        }

        public Waypoint(Route route, Coordinate location)
        {
            IdNumber = s_NextID++;
            Route = route;
            Location = location;
        }

        public Waypoint Clone()
        {
            Waypoint result = this.MemberwiseClone() as Waypoint;

            result.IdNumber = s_NextID++;
            result.Index = 0;
            result.PreviousWaypoint = null;
            result.NextWaypoint = null;

            return result;
        }
        #endregion // Constructors

        #region Path / airway / procedure associaion
        private Airway _airwayOwner;
        public Airway AirwayOwner { get { return _airwayOwner; } }

        public ArincDB.AirwayWaypointDef AirwayWaypoint;

        public bool HasLoadedPathOwner { get { return _procedureOwner != null || _airwayOwner != null; } }


        IRoutePath _pathOwner;

        //If this waypoint belongs to an airway, which direction is it?
        public IRoutePath PathOwner
        {
            get { return _pathOwner; }
            set
            {
                _pathOwner = value;
                _procedureOwner = value as ILoadedProcedure;
                _airwayOwner = value as Airway;
            }
        }

        ILoadedProcedure _procedureOwner;
        public ILoadedProcedure ProcedureOwner 
        { 
            get { return _procedureOwner; } 
            set { PathOwner = value; } 
        }

        public void SetProcedureOwner(ILoadedProcedure lp)
        {
            _procedureOwner = lp;
            _pathOwner = lp;
            _airwayOwner = null;
        }

        IPathElement _pathElement;

        public IPathElement PathElement
        {
            get
            {
                if (_pathElement != null)
                    return _pathElement;

                if (_procedureElement != null)
                    _pathElement = _procedureElement;
                else if (_airwayOwner != null)
                {
                    for (Waypoint wp = this; wp != null && wp._airwayOwner == _airwayOwner; wp = wp.PreviousRealWaypoint)
                    {
                        int wpIdx = _airwayOwner.Definition.FindIdIndex(ObjectShortName, Location);
                        if (wpIdx >= 0)
                        {
                            AirwayElement ae = new AirwayElement();
                            ae.Waypoint = _airwayOwner.Definition.WaypointDefs[wpIdx];
                            ae.IsForwardPath = _airwayOwner.IsForwardPath;
                            return ae;
                        }
                    }
                    return null;
                }

                return _pathElement;
            }
        }

        ProcedureElement _procedureElement;
        public ProcedureElement ProcedureElement
        {
            get { return _procedureElement; }
            set
            {
                if (_procedureElement != value)
                {
                    _procedureElement = value;
                    _pathElement = value;
                    if (_procedureElement != null)
                        _procedureElement.GetWaypointDisplayName(this, ref _displayName);
                }
            }
        }

        public bool IsTargetAltitudeSpecifiedByApproachElement
        {
            get 
            {
                IPathElement pathElement = PathElement;
                return pathElement != null && pathElement.SpecifiesAltitude && pathElement.PlateType == Charts.Type.Approach; 
            }
        }

        public bool IsTargetAltitudeSpecifiedByPathElement
        {
            get
            {
                IPathElement pathElement = PathElement;
                return pathElement != null && pathElement.SpecifiesAltitude;
            }
        }

        public bool CanOptimizeTargetAltitude
        {
            get
            {
                if (ProcedureElement == null) // Use default altitude optimization behavior.
                    return true;

                Altitude minAlt = ProcedureElement.GetMinimumAltitude();
                if (minAlt.IsNull) // Allow optimization if there's no minimum altitude specified.
                    return true;

                Altitude maxAlt = ProcedureElement.GetMaximumAltitude();
                if (minAlt != maxAlt)    // Allow optimization if the min/max restirction specifications are different.
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Indicates that the user customized the altitude for a procedural waypoint
        /// </summary>
        public bool IsProceduralAltitudeCustomized
        {
            get
            {
                if (ProcedureElement == null)
                    return false;
                if (Index <= 0)
                    return false; // Ignore first waypoints that have no procedures.
                Altitude currAlt = _TargetAltitudeSet;
                Altitude defAlt = ProcedureElement.GetInheritedAltitude();
                if (defAlt.IsValid && currAlt.IsValid)
                    return Math.Abs(currAlt.Feet - defAlt.Feet) > 10;
                return _TargetAltitudeSet.IsValid;
            }
        }

        #endregion // Path / airway / procedure associaion

        #region Type info
        public WaypointType Type
        {
            get
            {
                if (_typeInfo == null)
                    return WaypointType.None;
                return _typeInfo.Type;
            }
        }

        /// <summary>
        /// Indicates either a path landing or a takeoff
        /// </summary>
        public bool IsLanding { get { return IsTakeOffLocation || IsCustomLanding; } }
        public bool IsAirportLanding { get { return IsTakeOffLocation && Type == WaypointType.Airport; } }
        public bool HasAssociatedAirport { get { return Type == WaypointType.Airport; } }
        public bool CanLandHere { get { return HasAssociatedAirport || IsCustomLanding || IsTakeOffLocation; } }


        public bool IsCustomWaypoint { get { return Type == WaypointType.Custom; } }
        public bool IsCustomLanding
        {
            get
            {
                if (!IsCustomWaypoint)
                    return false;
                var cinfo = this.TypeInfo as Waypoint.WaypointTypeInfo.CustomLocationWaypointInfo;
                if (cinfo == null)
                    return false;
                return cinfo.IsLanding;
            }
        }

        public lorriRo.Data.CustomLocation GetAssociatedCustomLocation()
        {
            var cinfo = this.TypeInfo as Waypoint.WaypointTypeInfo.CustomLocationWaypointInfo;
            if (cinfo == null)
                return null;
            return cinfo.CustomLocation;
        }


        public Airport.Header GetAssociatedAirport(bool allowInheritance)
        {
            WaypointTypeInfo.AirportWaypointInfo airportInfo = _typeInfo as WaypointTypeInfo.AirportWaypointInfo;
            if (allowInheritance && airportInfo == null && this.ProcedureOwner != null)
            {
                Waypoint inheritedWP = this.ProcedureOwner.Airport;
                if (inheritedWP != null)
                    airportInfo = inheritedWP.TypeInfo as WaypointTypeInfo.AirportWaypointInfo;
            }

            return airportInfo != null ? airportInfo.Airport
                : this.IsCustomLanding ? this.GetAssociatedCustomLocation().GetFakeAirport()
                : Airport.Header.Null;
        }

        public bool IsTakeOffEndPoint { get; private set; }

        /// <summary>
        /// TakeOffEndPoint or DirectTo waypoint or TurnEndPoint or procedural insertion
        /// </summary>
        public bool IsNonProceduralPseudoWaypoint { get { return IsTakeOffEndPoint || IsDirectToInsertion || IsTurnEndPoint || IsProceduralInsertion; } }
        public bool IsPseudoWaypoint { get { return IsNonProceduralPseudoWaypoint; } }

        public bool IsProceduralPseudoWaypoint { get { return IsTakeOffEndPoint || IsTurnEndPoint || IsProceduralInsertion; } }

        /// <summary>
        /// True if this is a plate procedure waypoint with dynamic location and user did not change it. 
        /// In that case, we can alert about a change in the source data and should update the location dynamically.
        /// </summary>
        public bool HasDynamicLocation
        {
            get
            {
                return IsTurnEndPoint && !IsNonDynamicTurnEndPoint ||
                    IsProceduralInsertion ||
                    ProcedureElement != null && ProcedureElement.HasDynamicLocation && !IsProceduralLocationCustomized;
            }
        }

        public bool IsProceduralRunway { get { return ProcedureElement != null && ProcedureElement.IsRunway; } }

        /// <summary>
        /// Using the ARINC supplied order number to load, save and sort waypoints.
        /// </summary>
        public ushort ProcedureElementSeqNumber
        {
            get { return _procedureElementSeqNumber; }
            set { _procedureElementSeqNumber = value; }
        }

        /// <summary>
        /// Indicates if this Waypoint is the first in a route.
        /// Since you may reverse a route, it may not always be the actual starting waypoint.
        /// </summary>
        public bool IsFirstWaypoint { get { return this == Route.FirstWaypoint; } }

        public bool IsLastWaypoint { get { return this == Route.LastWaypoint; } }

        public bool IsTakeOffLocation
        {
            get
            {
                if (_isTakeOffLocation)
                    return true;
                if (this == Route.FirstWaypoint || this == Route.LastWaypoint 
                    && _TargetAltitudeSet.IsValid && _TargetAltitudeSet.Feet == this.GroundElevation.Feet)
                    return true;
                return false;
            }
            set
            {
                if (_isTakeOffLocation == value)
                    return;

                _isTakeOffLocation = value;
                WasLandingDefaulted = false;

                // If we are turning this off, unload the procedures loaded for this airport.
                if (!_isTakeOffLocation)
                {
                    WaypointTypeInfo.AirportWaypointInfo airptInfo = this.AirportTypeInfo;
                    if (airptInfo != null)
                    {
                        bool proceduresPresent = false;
                        foreach (ILoadedProcedure lp in airptInfo.LoadedProcedures)
                        {
                            proceduresPresent = true;
                            lp.UnloadFromFlightPlan("ToggleLanding", false);
                        }
                        if (proceduresPresent)
                            Route.UpdateRouteData();
                    }
                }
            }
        }
        public bool IsFuelStop { get { return _isFuelStop || (Index == 0 && _isTakeOffLocation && HasAssociatedAirport); } set { _isFuelStop = value; } }
        #endregion // Type info

        #region Type info methods
        public bool IsAssociatedWithLandmark { get { return _typeInfo != null && _typeInfo.Type != WaypointType.Geo; } }

        void SetTypeInfo(WaypointTypeInfo typeInfo, Coordinate location)
        {
            _typeInfo = typeInfo;
            Location = location;
        }

        void SetTypeInfo(WaypointTypeInfo typeInfo)
        {
            _typeInfo = typeInfo;
            SetDerivedValues();
        }

        public WaypointTypeInfo TypeInfo { get { return _typeInfo; } }

        public WaypointTypeInfo.AirportWaypointInfo AirportTypeInfo
        {
            get { return _typeInfo as WaypointTypeInfo.AirportWaypointInfo; }
        }
        #endregion // Type info methods

        public Waypoint TakeOffEndPoint { get; internal set; }

        #region Pseudo-waypoint flags

        #region Turn member data
        public bool IsDirectToInsertion;
        public bool IsRealPlanPoint;
        public bool IsProceduralLocationCustomized;
        public bool IsFlyOverPoint;
        public bool IsProceduralInterimPoint;
        public bool IsDynamicLocationValid;
        /// <summary>
        /// This turn end point will dynamically reposition itself
        /// </summary>
        public bool IsTurnEndPoint;

        /// <summary>
        /// This turn end point will not reposition itself on procedure positional changes
        /// </summary>
        public bool IsNonDynamicTurnEndPoint;

        public bool IsNextTurnDirectionReversed;
        public bool IsProceduralInsertion;
        #endregion // Turn member data

        #region Turn setup and methods

        public TurnInfo TurnConfig;
        #endregion // Turn setup and methods

        #endregion // Pseudo-waypoint flags

        #region Take-off/landing members
        ushort _procedureElementSeqNumber;
        bool _isTakeOffLocation;
        bool _isFuelStop;
        public bool WasLandingDefaulted;
        #endregion // Take-off/landing members

        #region Concrete type-specific members
        WaypointTypeInfo _typeInfo = null;
        public void ManuallySetDerivedValues(string displayName, string objectCode, string longLabel, string shortName)
        {
            _displayName = displayName;
            _objectCode = objectCode;
            _longLabel = longLabel;
            _objectShortName = shortName;
            
        }
        string _displayName;
        protected string _longLabel;
        string _userName;
        bool _isAltitudeChangeDescriptionDirty = true;
        string _altitudeChangeDescription;


        public bool IsNE;
        public bool IsOptimizedTargetAltitude;
        public bool IsTargetAltitudeForLeg;
        Altitude __TargetAltitudeSet = Altitude.Null;
        Altitude _expectedAltitude;
        public bool IsGrounded;
        public bool IsInFlightOrigin;
        Altitude _groundElevation;

        Waypoint _nextWaypoint;
        Waypoint _previousWaypoint;
        Distance _distanceFromPreviousWaypoint = Distance.Null;
        AltitudeChangeCalculations _altitudeChange;
        Angle? _bearingFromPreviousWaypoint;
 
        bool _isPathDirty = true;
        internal Altitude _inheritedTakeOffAltitude = Altitude.Null;

        string _objectCode;
        string _objectShortName;
        string _uniqueId;

        public static Waypoint LastAltitudeAdjustedWaypoint = null;
        #endregion // Types-specific members

        #region Cached properties
        public static AircraftProfile Profile { get { return AircraftProfile.Current; } }
        #endregion // Cached properties

        #region Public properties
        public static bool UseFilteredElevationData = true;

        protected Coordinate _location;
        public Coordinate Location
        {
            get { return _location; }
            set
            {
                _location = value;
                SetDerivedValues();

                _groundElevation = Altitude.Null;
            }
        }

        public RouteLineFlags LineTypeToThisLocation { get; set; }

        public RouteEndPointStyle EndPointStyle { get; set; }

        protected void SetDerivedValues()
        {
            _isPathDirty = true;
            if (_previousWaypoint != null)
                _previousWaypoint._isPathDirty = true;
            _groundElevation = Altitude.Null;

            if (_typeInfo == null)
                _typeInfo = new WaypointTypeInfo.GeoWaypointInfo(this);
            _typeInfo.OnSetDerivedValues(out _displayName, ref _objectCode,ref _longLabel, ref _objectShortName, ref _uniqueId);

            //Unless this waypoint has been customized, set its name equal to the procedure element's name.
            if (ProcedureElement != null && ProcedureElement.GetWaypointDisplayName(this, ref _displayName))
                _objectShortName = _displayName;

            _isAltitudeChangeDescriptionDirty = true;
        }

        #region member data in terms of the underlying path
        Map.GreatCirclePath _path;
        #endregion // member data in terms of the underlying path

        bool _EnsurePathIsInitialized()
        {
            if (!_isPathDirty)
                return true;

            if (NextWaypoint == null)
                return false;

            if (_path == null)
                _path = new Map.GreatCirclePath(_location, NextWaypoint.Location);
            else
                _path.Initialize(_location, NextWaypoint.Location);

            _isPathDirty = false;
            return true;
        }

        public Coordinate FindPathPoint(Distance distanceTowardsNextWaypoint)
        {
            if (!_EnsurePathIsInitialized())
                return Location;

            Waypoint walker = NextWaypoint;
            if (walker.IsTakeOffEndPoint && walker.NextWaypoint.TurnConfig != null)
                walker = walker.NextWaypoint; // Allows a turn to pop AFTER a fuel stop.

            Distance segLength = walker.DistanceFromPreviousWaypoint;
            if (walker.TurnConfig != null)
            {
                segLength = Distance.FromFeet((Math.Abs((int)(walker.TurnConfig.TurnAmountRadians * walker.TurnConfig.Radius.Feet))));
                double lerp = (double)distanceTowardsNextWaypoint.FeetDouble / (1 + segLength.Feet);
                if (lerp > 1.0)
                    lerp = 1.0;
                return walker.TurnConfig.GetArcPoint(lerp);
            }
            double lerpAmt = (double)distanceTowardsNextWaypoint.FeetDouble / segLength.Feet;
            return _path.FindPoint(lerpAmt);
        }

        public Coordinate FindPathPointFromLerp(double lerpAmount)
        {
            if (!_EnsurePathIsInitialized())
                return Location;
            return _path.FindPoint(lerpAmount);
        }

        public Coordinate FindPathPoint(Coordinate1 angularDistanceTowardsNextWaypoint)
        {
            if (!_EnsurePathIsInitialized())
                return Location;

            return _path.FindPoint(angularDistanceTowardsNextWaypoint);
        }

        IEnumerable<Coordinate> _FindPathPoints(int steps, bool skipFirstPoint)
        {
            if (!_EnsurePathIsInitialized())
                return null;

            return _path.FindPoints(steps, skipFirstPoint);
        }

        RouteSegment _GetNextRouteSegment(ref int index)
        {
            if (RouteSegments == null || RouteSegments.Length == 0)
                return new RouteSegment(NextWaypoint, Location, ExpectedAltitude, Distance.Zero, NextWaypoint.Location, NextWaypoint.ExpectedAltitude, false, false);

            if (index >= RouteSegments.Length)
                index = RouteSegments.Length - 1;
            return RouteSegments[index++];
        }

        public void UpdateRouteLines()
        {
            if (NextWaypoint == null)
            {
                RouteLines = new List<WaypointList.RouteLine>(0);
                return;
            }

            if (NextWaypoint.TurnConfig != null)
            {
                _DetermineTurnLines();
                return;
            }

            Distance dstToNext = NextWaypoint.DistanceFromPreviousWaypoint;
            int mult = RouteSegments != null ? RouteSegments.Length : 1;
            Distance maxLength = AviationMap.Instance.QuickDrawMode ? MaxRouteSegmentLength_QuickDraw : MaxRouteSegmentLength;

            if (dstToNext > maxLength || (RouteSegments != null && RouteSegments.Length > 1))
            {
                Coordinate loc = Location;
                // We want to split these lines up to make colors appear changed as you move over them.
                int steps = 2 + (dstToNext.Feet / maxLength.Feet);

                Distance length = Distance.FromFeet(dstToNext.Feet / (steps - 1));
                RouteLines = new List<WaypointList.RouteLine>(steps + (mult - 1));
                Altitude al = ExpectedAltitude;
                Altitude drawStartAlt = al;
                Altitude drawEndAlt = drawStartAlt;
                int segmentIndex = 0;
                RouteSegment currSegment = _GetNextRouteSegment(ref segmentIndex);
                Distance endOfSeg = currSegment.Length;
                bool handleSegments = RouteSegments != null && RouteSegments.Length > 1;
                int profileAltRise = (length.Feet * currSegment.AltitudeRisePerKFeet.Feet) >> 10;

                WaypointList.RouteLine raw;

                Distance distAlongSeg = Distance.Zero;
                foreach (Coordinate endLoc in _FindPathPoints(steps, true))
                {
                    distAlongSeg.Feet += length.Feet;
                    if (handleSegments && distAlongSeg > endOfSeg)
                    {
                        raw = WaypointList.RouteLine.Create(loc, currSegment.EndLocation, drawStartAlt, currSegment.EndAltitude);
                        RouteLines.Add(raw);
                        currSegment = _GetNextRouteSegment(ref segmentIndex);
                        raw = WaypointList.RouteLine.Create(currSegment.StartLocation, endLoc
                            , drawStartAlt, currSegment.AltitudeRisePerKFeet.Feet);
                        drawStartAlt = raw.EndAltitude;
                        RouteLines.Add(raw);
                        loc = endLoc;
                        profileAltRise = (length.Feet * currSegment.AltitudeRisePerKFeet.Feet) >> 10;
                        handleSegments = false;
                    }
                    else
                    {
                        if (currSegment.IsLevel)
                            drawEndAlt = drawStartAlt;
                        else
                            drawEndAlt = Altitude.FromFeet(drawStartAlt.Feet + profileAltRise);
                        raw = new WaypointList.RouteLine(loc, endLoc, length, drawStartAlt, drawEndAlt);
                        drawStartAlt = drawEndAlt;
                        RouteLines.Add(raw);
                        loc = endLoc;
                    }
                }
            }
            else
            {
                WaypointList.RouteLine raw = new WaypointList.RouteLine(Location, NextWaypoint.Location
                    , NextWaypoint.DistanceFromPreviousWaypoint
                    , ExpectedAltitude, NextWaypoint.ExpectedAltitude);
                RouteLines = new List<WaypointList.RouteLine>(1);
                RouteLines.Add(raw);
            }
        }


        void _DetermineTurnLines()
        {
            TurnInfo ti = NextWaypoint.TurnConfig;
            int length = ti.NumberOfIncrements + 1;
            RouteLines = new List<WaypointList.RouteLine>(length);

            Altitude al = ExpectedAltitude;
            Altitude alEnd = NextWaypoint.ExpectedAltitude;
            int incr = (alEnd.Feet - al.Feet) / length;
            Altitude drawStartAlt = al;
            Altitude drawEndAlt = drawStartAlt;

            Coordinate prevLoc = Coordinate.Null;
            foreach (Coordinate loc in ti.GetArcCoordinates(NextWaypoint.Location))
            {
                if (prevLoc.IsValid)
                {
                    drawEndAlt.Feet += incr;
                    WaypointList.RouteLine raw = new WaypointList.RouteLine(prevLoc, loc, ti.ArcIncrementDistance, drawStartAlt, drawEndAlt);
                    RouteLines.Add(raw);
                    drawStartAlt = drawEndAlt;
                }
                prevLoc = loc;
            }
        }

        public override string ToString()
        {
            string typeStr = "";
            if (IsTakeOffEndPoint)
                typeStr = "<EndTakeOff>";
            else if (IsDirectToInsertion)
                typeStr = "<Direct2>";
            else if (IsTakeOffLocation)
            {
                if (Index <= 1)
                    typeStr = "<TakeOff>";
                else if (NextWaypoint == null)
                    typeStr = IsAirportLanding ? "<AptLanding>" : "<Destination>";
                else
                    typeStr = "<Land/TakeOff>";
            }
            string altChgStr = AltitudeChangeDescription ?? "";
            string targetAltStr = TargetAltitude.IsNull ? "" : "(" + TargetAltitude.ToString() + ")";
            string pathStr = "";
            if (PathOwner != null)
            {
                pathStr = ProcedureOwner != null ? ", Proc=[" + ProcedureOwner.Airport.ObjectShortName + "]" + ProcedureOwner.Plate.NiceName
                    : AirwayOwner != null ? ", Airway=" + (string)AirwayOwner.ID
                    : ", RealPlan";
            }
            string turnStr = IsTurnEndPoint ? ", EndTurn" : "";
            return "Waypoint#" + Index.ToString() + "(" + DisplayName + ")" + typeStr + altChgStr + targetAltStr + pathStr + turnStr;
        }

        public bool IsEquivalent(Waypoint other)
        {
            if (other == null)
                return false;
            if (_location == other._location && UniqueID == other.UniqueID && IsPseudoWaypoint == other.IsPseudoWaypoint)
            {
                if (_pathOwner == null && other._pathOwner == null)
                    return true;
                if (_pathOwner == null || other._pathOwner == null)
                    return false;
                return _pathOwner.ShortName == other._pathOwner.ShortName;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            Waypoint other = obj as Waypoint;
            if (other == null)
                return false;
            return _location == other._location && UniqueID == other.UniqueID && IsPseudoWaypoint == other.IsPseudoWaypoint
                && _pathOwner == other._pathOwner && (object)ProcedureElement == (object)other.ProcedureElement;
        }

        public override int GetHashCode()
        {
            return _location.GetHashCode();
        }

        public void Disassociate()
        {
            IsTakeOffLocation = false;
            SetTypeInfo(new WaypointTypeInfo.GeoWaypointInfo(this));
        }

        public void AssociateToAirport(Airport.Header airport)
        {
            if (airport.IsNull)
                return;
            SetTypeInfo(new WaypointTypeInfo.AirportWaypointInfo(this, airport), airport.Location);
        }

        public bool AssociateToNavaid(NavaidInfo navaid)
        {
            if (navaid == null)
                return false;
            IsTakeOffLocation = false;
            SetTypeInfo(new WaypointTypeInfo.NavaidWaypointInfo(this, navaid), navaid.Location);
            return true;
        }

        public void AssociateToFix(FixInfo fix)
        {
            if (fix == null)
                return;
            IsTakeOffLocation = false;
            SetTypeInfo(new WaypointTypeInfo.FixWaypointInfo(this, fix), fix.Location);
        }

        public void AssociateToCustomLocation(lorriRo.Data.CustomLocation cl)
        {
            if (cl == null)
                return;
            IsTakeOffLocation = false;
            SetTypeInfo(new WaypointTypeInfo.CustomLocationWaypointInfo(this, cl), cl.Location);
        }

        public void ConfigureAsNamedPoint(string name, string shortName, Coordinate location)
        {
            IsTakeOffLocation = false;
            SetTypeInfo(new WaypointTypeInfo.NamedPointWaypointInfo(this, name, shortName), location);
        }

        public void AssociateToCoordinate(Coordinate location)
        {
            IsTakeOffLocation = false;
            SetTypeInfo(new WaypointTypeInfo.GeoWaypointInfo(this), location);
        }

        #endregion // Public properties

        #region Pragmatic route segmentation
        public const double TargetRampTimeRatio = 0.8;
        public const double MinRampTimeRatio = 0.77;

        public static readonly Distance MaxRouteSegmentLength = Distance.FromNauticalMiles(5);
        public static readonly Distance MaxRouteSegmentLength_QuickDraw = Distance.FromNauticalMiles(200);

        public static int ElevationSampleCount;

        public List<WaypointList.RouteLine> RouteLines;
        #endregion // Pragmatic route segmentation

        #region Computed data
        #region Altitude / terrain sample data
        public RouteSubSegment[] RouteSubSegments { get; private set; }

        public ElevationAlertType WorstAlertStatus { get; private set; }
        public Distance GroundElevationSpacing { get; private set; }

        List<SegEntry> _lastAnalyzedRouteSegments = new List<SegEntry>();
        Altitude _lastAnalyzedExpectedAltitude;
        Altitude _lastAnalyzedStartingAltitude;

        Dictionary<string, short[]> s_ElevationsCache = new Dictionary<string, short[]>();
        #endregion // Altitude / terrain sample data
        #endregion // Computed data

        #region Public HL member data
        public Altitude MaxElevationToNextWaypoint
        {
            get { return _maxElevationToNextWaypoint; }
            set
            {
                if (_maxElevationToNextWaypoint != value)
                {
                    _maxElevationToNextWaypoint = value;

                }
            }
        }

        public Altitude TargetAltitude
        {
            get
            {
                if (_TargetAltitudeSet.IsNull && IsTakeOffLocation)
                {
                    if (_inheritedTakeOffAltitude.IsNull
                        && !Route.AreAllAltitudesNull())
                    {
                        Waypoint wpInherited = Route.GetInheritedWaypointAltitude(this, false);
                        if (wpInherited != null && wpInherited != this) // Endpoints will be equal and cause a never-ending stack.
                            _inheritedTakeOffAltitude = wpInherited.TargetAltitude; // Could be null.

                        _isAltitudeChangeDescriptionDirty = true;
                    }
                    return _inheritedTakeOffAltitude;
                }

                return _TargetAltitudeSet;
            }
            
            set
            {
                if (_TargetAltitudeSet != value)
                {
                    if (Route != null && Route.Plan != null && Route.Plan.IsIgnoringAllAltitudes)
                        return;
                    _TargetAltitudeSet = value;
                }
                IsOptimizedTargetAltitude = false;
                _inheritedTakeOffAltitude = Altitude.Null;
                SetDerivedValues();
            }
        }

        // Same logical thing as TargetAltitude, but never looks ahead (to better predict if a change in sign is possible).
        public Altitude _TargetAltitudeSet { get { return __TargetAltitudeSet; }
            set { 
                if (value.IsValid && value.Feet < -1000)
                    value = Altitude.Null;
                __TargetAltitudeSet = value;
                if (value.IsValid && !IsTakeOffEndPoint)
                    LastAltitudeAdjustedWaypoint = this;
            } }


        public Altitude ExpectedAltitude
        {
            get
            {
                return IsGrounded ? GroundElevation : _expectedAltitude;
            }
            set
            {
                if (_expectedAltitude._Feet != value._Feet)
                {
                    _expectedAltitude = value;
                }
            }
        }

        public Altitude RoundExpectedAltitude
        {
            get 
            {
                if (IsProceduralRunway)
                    return _expectedAltitude;
                Altitude result = ExpectedAltitude;
                result.RoundUp(Altitude.FromFeet(50));
                return result;
            }
        }

        public bool IsExpectedAltitudePartOfAscentOrDescent { get; internal set; }

        public AltitudeChangeCalculations AltitudeChange
        {
            get { return _altitudeChange; }
            internal set
            {
                _altitudeChange = value;

            }
        }

        public Waypoint FindSourceOfAltitudeChange()
        {
            if (AltitudeChange == null || !AltitudeChange.WasPropagatedFromNextWaypoint
                || IsTakeOffEndPoint || IsTakeOffLocation)
                return this;

            Waypoint result = NextWaypoint;
            for (Waypoint.AltitudeChangeCalculations ac = result.AltitudeChange; ac != null && ac.WasPropagatedFromNextWaypoint && (result.NextWaypoint != null);
                result = result.NextWaypoint, ac = result.AltitudeChange)
            {
                if (result.IsTakeOffLocation || result.IsTakeOffEndPoint)
                    break;
            }
            return result;
        }

        /// <summary>
        /// Creates the take-off end point for a take-off location that has a following waypoint.
        /// </summary>
        public bool DetermineTakeOffEndPoints(Route route)
        {
            if (IsTakeOffLocation &&
                TakeOffEndPoint == null && NextWaypoint != null && !IsInFlightOrigin)
            {
                Altitude targetAltitude = GetTargetAltitude();
                return _DetermineTakeOffEndPoints(route, targetAltitude);
            }
            return false;
        }

        public bool _DetermineTakeOffEndPoints(Route route, Altitude targetAltitude)
        {
            Altitude elevation = GroundElevation;
            if (targetAltitude.IsValid)
            {
                //change altitude is how many feet to the target altitude.
                Altitude changeInAltitude = targetAltitude - elevation;

                if (changeInAltitude.Feet > 0)
                {
                    // The distance needed to climb/descend to targetAltitude
                    VerticalSpeed vertSpd;
                    Distance distReqToMatchRampRate =
                        Waypoint.AltitudeChangeCalculations.CalculateDistanceRequiredToChangeAltitude(this,
                        elevation, changeInAltitude, true, out vertSpd);
                    Distance distRequiredTillWeReachTargetAltitude = distReqToMatchRampRate;

                    Waypoint nextWP = NextWaypoint;
                    if (nextWP.IsProceduralRunway)
                        nextWP = nextWP.NextWaypoint;
                    while (distRequiredTillWeReachTargetAltitude > nextWP.DistanceFromPreviousWaypoint && nextWP.NextWaypoint != null && !nextWP.IsTakeOffLocation)
                    {
                        if (Route.IsRealPlanOptimized)
                        {
                            distRequiredTillWeReachTargetAltitude = nextWP.DistanceFromPreviousWaypoint - Distance.FromFeet(100);
                            break;
                        }

                        if (!nextWP.IsProceduralRunway)
                        {
                            nextWP.TargetAltitude = Altitude.Null;
                            distRequiredTillWeReachTargetAltitude -= nextWP.DistanceFromPreviousWaypoint;
                        }
                        nextWP = nextWP.NextWaypoint;
                    }

                    if (!nextWP.IsTakeOffLocation)
                    {
                        if (nextWP.TargetAltitude.IsValid)
                        {
                            // This is the height difference to the destination altitude
                            Altitude destinationAlt = nextWP.TargetAltitude - targetAltitude;
                            Distance distToReachEndingAlt = Waypoint.AltitudeChangeCalculations.CalculateDistanceRequiredToChangeAltitude(
                                 nextWP,
                                 targetAltitude, destinationAlt, false, out vertSpd);
                            if (nextWP.DistanceFromPreviousWaypoint - distRequiredTillWeReachTargetAltitude < distToReachEndingAlt)
                            {
                                double lerp = nextWP.DistanceFromPreviousWaypoint.FeetDouble
                                    / (distRequiredTillWeReachTargetAltitude.Feet + distToReachEndingAlt.Feet);
                                distRequiredTillWeReachTargetAltitude.Feet = (int)(distRequiredTillWeReachTargetAltitude.Feet * lerp);
                            }
                        }
                    }
                    if (distRequiredTillWeReachTargetAltitude > nextWP.DistanceFromPreviousWaypoint)
                    {
                        // This needs to be less than the distance from the previous waypoint.
                        distRequiredTillWeReachTargetAltitude.Feet = (int)(0.95 * nextWP.DistanceFromPreviousWaypoint.Feet);
                    }
                    Coordinate path = nextWP.PreviousWaypoint.FindPathPoint(distRequiredTillWeReachTargetAltitude);

                    TakeOffEndPoint = new Waypoint(route, path);
                    TakeOffEndPoint.IsTakeOffEndPoint = true;
                    TakeOffEndPoint.TargetAltitude = targetAltitude;
                    TakeOffEndPoint.DistanceFromStart = this.DistanceFromStart + distReqToMatchRampRate;
                    TakeOffEndPoint.DistanceFromPreviousWaypoint = distRequiredTillWeReachTargetAltitude;
                    nextWP.DistanceFromPreviousWaypoint -= distRequiredTillWeReachTargetAltitude;
                    //this is the waypoint that determines which optimization distance this climb gets.
                    TakeOffEndPoint.PreviousTakeOffLocation = this;
                    TakeOffEndPoint.PreviousFuelStop = IsFuelStop ? this : PreviousFuelStop;

                    //add the take off.
                    route.BaseInsert(nextWP.PreviousWaypoint.Index, TakeOffEndPoint);

                    // Clear the target altitudes of the waypoints the climb passes through, except procedural runways.
                    Waypoint wpClean = NextWaypoint;
                    while (wpClean != null && wpClean.Index < nextWP.Index)
                    {
                        if(!wpClean.IsProceduralRunway)
                            wpClean.TargetAltitude = Altitude.Null;
                        wpClean = wpClean.NextWaypoint;
                    }
                    return true; 
                }
            }
            return false;
        }


        /// <summary>
        /// Calculates the expected altitude for this waypoint on the route.
        /// </summary>
        public void CalculateAltitudeChangeAndWind(Route route)
        {
            if (IsGrounded)
            {
                ExpectedAltitude = GroundElevation;
                AltitudeChange = null;
            }
            else
            {
                AltitudeChange = Waypoint.AltitudeChangeCalculations.Calculate(this, route);
            }


            if (AltitudeChange != null)
            {
                //well this needs to be calculated differently when there is a takeoff altitude involved.
                Waypoint prevTakeoff = this.PreviousTakeOffLocation;
                if (prevTakeoff!=null && prevTakeoff.TakeOffEndPoint != null && prevTakeoff.TakeOffEndPoint.Index >= this.Index)
                {
                    Distance distTotalFromLastTakeOff = DistanceToPreviousTakeoff();
                    Distance prevDistFromLastTakeoff = PreviousWaypoint.DistanceToPreviousTakeoff();
                    Distance distTotalFromLastTakeOffWithoutBeingThere = distTotalFromLastTakeOff - prevDistFromLastTakeoff;
                    AltitudeChange.DistanceRequiredToChangeAltitude = distTotalFromLastTakeOffWithoutBeingThere;
                }
                else
                {
                    if (route.IsRealPlanOptimized && this != route.LastWaypoint && AltitudeChange.DistanceRequiredToChangeAltitude > this.DistanceFromPreviousWaypoint)
                        AltitudeChange.DistanceRequiredToChangeAltitude = DistanceFromPreviousWaypoint;
                }

                ExpectedAltitude = AltitudeChange.ExpectedAltitudeAtWaypoint;
                if (!IsExpectedAltitudePartOfAscentOrDescent
                    && (TargetAltitude.IsNull || ExpectedAltitude != TargetAltitude))
                    IsExpectedAltitudePartOfAscentOrDescent = true;
            }
            else
            {
                //if no change in altitide, then just set the ExpectedAltitude (which will be .TargetAltitude).
                if (IsTakeOffLocation && !IsInFlightOrigin)
                {
                    ExpectedAltitude = GroundElevation;
                    IsExpectedAltitudePartOfAscentOrDescent = false;
                }
                else if (TargetAltitude.IsValid)
                {
                    ExpectedAltitude = TargetAltitude;
                    IsExpectedAltitudePartOfAscentOrDescent = false;
                }
                else
                {
                    //we don't have a target altitude, so just inherit from the last one.
                    Waypoint wpInherited = route.GetInheritedWaypointAltitude(this, true);
                    ExpectedAltitude = !IsGrounded && wpInherited != null ? wpInherited.TargetAltitude : GroundElevation;
                    if (ExpectedAltitude.IsNull)
                        ExpectedAltitude = GroundElevation + Altitude.FromFeet(500);
                    IsExpectedAltitudePartOfAscentOrDescent = false;
                }
            }
        }

        public Altitude GroundElevation
        {
            get 
            {
                if (_groundElevation.IsNull)
                    _groundElevation = Elevs.Instance.GetElevation(0, UseFilteredElevationData, Location);
                return _groundElevation;
            }
        }
        #endregion // Public HL member data

        #region Linked list pointers
        public Waypoint NextRealWaypoint
        {
            get 
            {
                Waypoint wp = NextWaypoint;
                while (wp != null && wp.IsNonProceduralPseudoWaypoint)
                    wp = wp.NextWaypoint;
                return wp;
            }
        }

        public Waypoint PreviousRealWaypoint
        {
            get
            {
                Waypoint wp = PreviousWaypoint;
                while (wp != null && wp.IsNonProceduralPseudoWaypoint)
                    wp = wp.PreviousWaypoint;
                return wp;
            }
        }

        public Waypoint NextWaypoint
        {
            get { return this._nextWaypoint; }
            internal set
            {
                if (this._nextWaypoint != value)
                {
                    if (value == this)
                    {
                        Log.WarnLimited("WP.NextWaypoint set to SELF.  Nulling it: {0}", this);
                        value = null;
                    }
                    this._nextWaypoint = value;
                    this._isPathDirty = true;
                }
            }
        }

        public Waypoint PreviousWaypoint
        {
            get { return _previousWaypoint; }
            set
            {
                if (_previousWaypoint == value) return;
                _previousWaypoint = value;
            }
        }
        #endregion // Linked list pointers

        #region Public routing data members
        public Distance DistanceFromPreviousWaypoint
        {
            get { return _distanceFromPreviousWaypoint; }
            internal set { this._distanceFromPreviousWaypoint = value; }
        }

        public Angle? BearingFromPreviousWaypoint
        {
            get { return this._bearingFromPreviousWaypoint; }
            internal set { this._bearingFromPreviousWaypoint = value; }
        }
        #endregion // Public routing data members

        #region Names
        public string ObjectCode { get { return _objectCode; } }
        /// <summary>
        /// This is the full name for the procedural waypoints or on export.
        /// </summary>
        public string DisplayName
        {
            get { return _userName ?? _displayName; }
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                }
            }
        }
        public string ObjectShortName { get { return _objectShortName; } }

        public string UserName { get { return _userName; } set { _userName = value; } }
        public string ObjectCodeName { get { return string.IsNullOrEmpty(_objectCode) ? _objectShortName : _objectCode; } }
        public string UniqueID { get { return _uniqueId; } }


        public string AltitudeChangeDescription
        {
            get
            {
                if (_isAltitudeChangeDescriptionDirty)
                {
                    _isAltitudeChangeDescriptionDirty = false;
                    if (TargetAltitude.IsValid)
                    {
                        bool show = this == Route.FirstWaypoint;
                        if (!show)
                        {
                            if (this != Route.LastWaypoint || !IsAirportLanding)
                            {
                                Altitude prevAltitude = Route.GetActualWaypointAltitude(PreviousWaypoint);
                                if (prevAltitude.IsValid)
                                {
                                    show = prevAltitude != TargetAltitude || this == Route.LastWaypoint;
                                }
                            }
                        }
                        _altitudeChangeDescription = show ? '(' + TargetAltitude.Feet.ToString() + " MSL)" : null;
                    }
                    else
                        _altitudeChangeDescription = null;
                }
                return _altitudeChangeDescription;
            }
        }
        #endregion // Names

        #region Numbers
        public int Index { get; internal set; }

        public int UserIndex
        {
            get;
            internal set;
        }

        public Altitude GetTargetAltitude()
        {
            Altitude targetAltitude = TargetAltitude;
            if (targetAltitude.IsNull)
            {
                Waypoint wp = Route.GetInheritedWaypointAltitude(this, true);
                if (wp != null)
                    targetAltitude = wp.TargetAltitude;
            }
            return targetAltitude;
        }

        public Altitude SetOptimizedTargetAltitude(Altitude targetAltitude)
        {
            IPathElement pathElement = PathElement;
            if (pathElement != null && pathElement.SpecifiesAltitude)
            {
                Altitude maxAlt = pathElement.GetMaximumAltitude ();
                Altitude minAlt = pathElement.GetMinimumAltitude ();

                if (maxAlt.IsValid && targetAltitude > maxAlt)
                    targetAltitude = maxAlt;
                else if (minAlt.IsValid && targetAltitude < minAlt)
                    targetAltitude = minAlt;

               targetAltitude.Feet = FlightPlan.GetLowestFRAltitudeFt(targetAltitude.Feet, this);
            }

            TargetAltitude = targetAltitude;
            IsOptimizedTargetAltitude = true;
            return targetAltitude;
        }

        public Waypoint GetAdjacentDuplicate()
        {
            Waypoint wp = PreviousRealWaypoint;
            if (wp != null && wp.ObjectShortName == this.ObjectShortName)
            {
                if (Location.IsNearTo(wp.Location, 0x2000) && IsTakeOffLocation == wp.IsTakeOffLocation)
                    return wp;
            }
            wp = NextRealWaypoint;
            if (wp != null && wp.ObjectShortName == this.ObjectShortName)
            {
                if (Location.IsNearTo(wp.Location, 0x2000) && IsTakeOffLocation == wp.IsTakeOffLocation)
                    return wp;
            }
            return null;
        }

        public void UserSetTargetAltitude(Altitude newAlt)
        {
            TargetAltitude = newAlt;
            IsRealPlanPoint = false;
            Waypoint wp = GetAdjacentDuplicate();
            if (wp != null)
                wp.TargetAltitude = newAlt;
        }

        public Altitude NextLegAltitude
        {
            set
            {
                TargetAltitude = value;
            }
        }
        #endregion // Numbers

        #region Internal and protected methods
        /// <summary>
        /// Returns the altitude of the path at the passed in distance from the beginning of the segment.
        /// </summary>
        /// <param name="distanceFrom">The distance from the start of the route segment for the altitude.</param>
        /// <returns></returns>
        public Altitude GetAltitudeAlongRouteFrom(Distance distanceFrom)
        {
            if (ExpectedAltitude.IsNull || RouteSegments == null) // This prevents false errors  when the route is marked "not ready."
                return Altitude.Null;

            Distance dstToEndSeg = Distance.Zero;
            RouteSegment segment = null;
            for (int i = 0; i < RouteSegments.Length; i++)
            {
                segment = RouteSegments[i];
                dstToEndSeg += segment.Length;
                if (distanceFrom <= dstToEndSeg)
                    break;
            }
            if (segment.AltitudeRisePerKFeet.IsNull)
                return distanceFrom.Feet > 0 ? segment.EndAltitude : segment.StartAltitude;

            Distance distIntoSegment = distanceFrom - segment.DistanceFromPrevWaypoint;
            Altitude change = Altitude.FromFeet((distIntoSegment.Feet * segment.AltitudeRisePerKFeet.Feet) >> 10);

            return segment.StartAltitude + change;
        }

        public bool CanProcedureBeLoaded(Charts.Type chartType)
        {
            if (chartType == Charts.Type.STAR || chartType == Charts.Type.Approach)
                return Index > 1;
            return chartType == Charts.Type.Departure && (this != Route.LastWaypoint || this == Route.FirstWaypoint);
        }


        public void UpdateRouteSegments(Route route, bool isQuick, ref Distance distFromStart, ref float totalFuelBurned, bool hasAltitude)
        {
            if (!_UpdateRouteSegments(route, isQuick, ref distFromStart, ref totalFuelBurned) || !hasAltitude)
            {
                _lastAnalyzedRouteSegments.Clear();
                GroundElevationSpacing = Distance.MaxValue;
                RouteSubSegments = null;
                WorstAlertStatus = ElevationAlertType.None;
            }

        }

        public bool _UpdateRouteSegments(Route route, bool isQuick, ref Distance distFromStart, ref float totalFuelBurned)
        {
            _DetermineRouteSegments(route, ref distFromStart, ref totalFuelBurned);

            if (NextWaypoint == null)
                return false;

            if (RouteSegments == null)
                return false;

            bool ignoreAltitudeChanges = RouteSegments.Length == 1
                && (AltitudeChange == null || NextWaypoint != null && NextWaypoint.AltitudeChange == null && !IsTakeOffLocation)
                && ExpectedAltitude == _lastAnalyzedExpectedAltitude;

            if (_HaveSegmentsChangedSinceLastAnalysis(ignoreAltitudeChanges))
            {
                GroundElevationSpacing = Distance.MaxValue;
                RouteSubSegments = null;
                WorstAlertStatus = ElevationAlertType.None;
                Distance totalRouteLineDistance;
                Distance elevationSpacing;
                short[] elevations = _FindElevations(isQuick || Route.AllowOptimization, out totalRouteLineDistance, out elevationSpacing);
                _DetermineRouteSubSegments(elevations, elevationSpacing, totalRouteLineDistance);
                _RecordSegmentsLastAnalyzed();
            }
            else if (ignoreAltitudeChanges)
            {
                Altitude startSegAlt = RouteSegments[0].StartAltitude;
                if (startSegAlt != _lastAnalyzedStartingAltitude)
                {
                    if (RouteSubSegments != null)
                    {
                        for (int i = RouteSubSegments.Length - 1; i >= 0; --i)
                        {
                            RouteSubSegment sub = RouteSubSegments[i];
                            sub.RouteAltitude = startSegAlt;
                            RouteSubSegments[i] = sub;
                        }
                    }
                    _lastAnalyzedStartingAltitude = startSegAlt;
                }
            }
            return true;
        }

        /// <summary>
        /// Determines if we have change since last time,
        /// because all route segements might be identical as previously and current route.
        /// So, we save the "hash" ( collection of route segements) 
        /// and compare with the current route to find out if we had change.
        /// </summary>
        /// <param name="ignoreAltitudeChanges">If this is true, when comparing altitudes, we don't count that as affecting the determination.</param>
        /// <returns></returns>
        private bool _HaveSegmentsChangedSinceLastAnalysis(bool ignoreAltitudeChanges)
        {
            _lastAnalyzedExpectedAltitude = ExpectedAltitude;
            if (Route.FinalWaypointToAnalyzeNextTime == this)
            {
                Route.FinalWaypointToAnalyzeNextTime = null;
                return false;
            }
            if (Route.DoFullAnalysisNextTime)
                return true;

            if (RouteSegments.Length != _lastAnalyzedRouteSegments.Count)
                return true;

            int i = 0;
            foreach (RouteSegment seg in RouteSegments)
            {
                SegEntry e = _lastAnalyzedRouteSegments[i];

                if (seg.StartLocation.Longitude.BaseUnits != e.StartLongitude_BU
                    || seg.Length._QuarterFeet != e.LengthQFt)
                    return true;

                if (!ignoreAltitudeChanges && seg.StartAltitude._Feet != e.StartAltitudeFt)
                    return true;

                ++i;
            }

            if (i != _lastAnalyzedRouteSegments.Count)
                return true;

            return false;
        }

        private void _RecordSegmentsLastAnalyzed()
        {
            _lastAnalyzedRouteSegments.Clear();
            foreach (RouteSegment seg in RouteSegments)
            {
                SegEntry e = new SegEntry(seg.StartLocation.Longitude.BaseUnits, seg.StartAltitude._Feet, seg.Length._QuarterFeet);
                _lastAnalyzedRouteSegments.Add(e);
            }
            _lastAnalyzedStartingAltitude = RouteSegments[0].StartAltitude;
        }
        
        /// <summary>
        /// Determines our route segments with ramping from takeoff, climb, cruise, descent and landing.
        /// </summary>
        private void _DetermineRouteSegments(Route route, ref Distance distFromStart, ref float totalFuelBurned)
        {
            if (Index < route.Count && NextWaypoint != null)
            {
                if (ExpectedAltitude.IsValid)
                {
                    //distance from the segment.
                    Distance distFromThisWaypoint = NextWaypoint.DistanceFromPreviousWaypoint;

                    List<RouteSegment> routeSegments = new List<RouteSegment>(4);

                    AltitudeChangeCalculations altitudeRequired = NextWaypoint.AltitudeChange;

                    Coordinate startLocation = Location;
                    Altitude altitudeStart = ExpectedAltitude;
                    Altitude altitudeEnd = ExpectedAltitude;
                    Distance startDistFromPrevWaypoint = Distance.Zero;
                    Distance moveDist;

                    bool climbFollowsTakeOff = NextWaypoint.IsTakeOffEndPoint || NextWaypoint.IsTakeOffLocation
                        || this.IsTakeOffLocation;
                    if (!climbFollowsTakeOff && AltitudeChange != null && AltitudeChange.WasPropagatedFromNextWaypoint)
                    {
                        Waypoint wpChgStart = FindSourceOfAltitudeChange();
                        climbFollowsTakeOff = wpChgStart.IsTakeOffLocation || wpChgStart.IsTakeOffEndPoint;
                    }

                    if (altitudeRequired != null)
                    {
                        if (climbFollowsTakeOff != altitudeRequired.IsPartOfTakeOffOrLanding)
                            climbFollowsTakeOff = altitudeRequired.IsPartOfTakeOffOrLanding;

                        moveDist = distFromThisWaypoint - altitudeRequired.DistanceRequiredToChangeAltitude;
                        Distance minLevelFlightDist = Distance.FromFeet(0.0012 * distFromThisWaypoint.Feet + 60);
                        if (moveDist > minLevelFlightDist)
                        {
                            altitudeEnd = altitudeRequired.InitialAltitude;

                            RouteSegment s = RouteSegment.Calculate(this
                                , ref startDistFromPrevWaypoint, moveDist
                                , false, ref altitudeStart, altitudeEnd, out startLocation);
                            _AddSegment(routeSegments, s, AltitudeSegmentType.Level, ref distFromStart, ref totalFuelBurned);
                        }
                        moveDist = distFromThisWaypoint;
                        altitudeEnd = altitudeRequired.TargetAltitude;

                        AltitudeSegmentType segType = altitudeStart > altitudeEnd ? AltitudeSegmentType.Descent : AltitudeSegmentType.Ascent;

                        RouteSegment s2 = RouteSegment.Calculate(this
                            , ref startDistFromPrevWaypoint, moveDist
                            , climbFollowsTakeOff, ref altitudeStart, altitudeEnd, out startLocation);
                        _AddSegment(routeSegments, s2, segType, ref distFromStart, ref totalFuelBurned);
                    }
                    else
                    {
                        // If we are NOT changing altitudes, just build one segment that goes the distance.
                        moveDist = distFromThisWaypoint;
                        altitudeEnd = NextWaypoint.ExpectedAltitude;
                        if (altitudeEnd.IsNull)
                            altitudeEnd = altitudeStart;
                        RouteSegment s = RouteSegment.Calculate(this
                            , ref startDistFromPrevWaypoint, moveDist
                            , climbFollowsTakeOff, ref altitudeStart, altitudeEnd, out startLocation);
                        _AddSegment(routeSegments, s, AltitudeSegmentType.Level, ref distFromStart, ref totalFuelBurned);
                    }

                    RouteSegments = routeSegments.Count > 0 ? routeSegments.ToArray() : null;
                    return;
                }
            }


            RouteSegments = null;

            return;
        }

        public int ClimbRateFPM { get { return _GetFPM(AircraftProfile.Current.ClimbRateFPM); } }
        public int DescentRateFPM { get { return _GetFPM(AircraftProfile.Current.DescentRateFPM); } }
        int _GetFPM(int fpm)
        {
            if(NextWaypoint == null)
                return fpm;
            if (ProcedureOwner != null && ProcedureOwner.VerticalRateFPM > fpm
                && NextRealWaypoint.ProcedureOwner == ProcedureOwner 
                && NextRealWaypoint.DistanceToPreviousTakeoff().Feet < 72000)
            {
                fpm = ProcedureOwner.VerticalRateFPM;
            }
            else if (IsTakeOffLocation && NextWaypoint.ProcedureOwner != null && NextWaypoint.ProcedureOwner.VerticalRateFPM > fpm)
                fpm = NextWaypoint.ProcedureOwner.VerticalRateFPM;
            else if (IsTakeOffEndPoint && PreviousWaypoint.ProcedureOwner != null && PreviousWaypoint.ProcedureOwner.VerticalRateFPM > fpm)
                fpm = PreviousWaypoint.ProcedureOwner.VerticalRateFPM;
            return fpm;
        }

        void _AddSegment(List<RouteSegment> segments, RouteSegment segment, AltitudeSegmentType segmentType,
            ref Distance distFromStart, ref float totalFuelBurned)
        {
            if (segment == null)
                return;
            distFromStart = distFromStart + segment.Length;
            totalFuelBurned = totalFuelBurned + segment.FuelBurned;
            if (segment.Length.Feet > 0 || segment.AltitudeRisePerKFeet._QuarterFeet != 0)
            {
                segment.Type = segmentType;

                segments.Add(segment);
            }
        }

        public static int ForwardSpeedKnots(Distance ascentFPM, out float fuelBurnRate)
        {
            if (ascentFPM.IsValid)
            {
                if (ascentFPM.Feet > 20)
                {
                    fuelBurnRate = (float)Profile.ClimbBurnRate;
                    return Profile.ClimbSpeedKnots;
                }

                if (ascentFPM.Feet < -20)
                {
                    fuelBurnRate = (float)Profile.DescentBurnRate;
                    return Profile.DescendSpeedKnots;
                }
            }

            fuelBurnRate = (float)Profile.FuelBurnRate;
            return Profile.CruiseSpeedKnots;
        }
        
        public static int ForwardSpeedKnots( bool isAscension)
        {
            return isAscension ? Profile.ClimbSpeedKnots : Profile.DescendSpeedKnots;
        }
        
        public static int FuelBurnR(bool isAscension)
        {
            return isAscension ? Profile.ClimbSpeedKnots : Profile.DescendSpeedKnots;
        }

        private short[] _FindElevations(bool isQuick, out Distance totalRouteLineDistance, out Distance elevationSpacing)
        {
            short[] elevations;

            totalRouteLineDistance = NextWaypoint.DistanceFromPreviousWaypoint;
            int mapLevel;
            int idealDist;
            int maxIndex, steps;
            string dgbKey="";

            if (totalRouteLineDistance.Feet > 600000)
            {
                dgbKey = totalRouteLineDistance.Feet.ToString() + "," + this.Location.BaseUnitsLtLg + "," + NextWaypoint.Location.BaseUnitsLtLg;
                if (s_ElevationsCache.TryGetValue(dgbKey, out elevations))
                {
                    elevationSpacing = Distance.FromFeet(totalRouteLineDistance.FeetDouble / (elevations.Length - 1));
                    return elevations;
                }
            }

            if (totalRouteLineDistance.IsNull)
            {
                elevationSpacing = Distance.FromNauticalMiles(1);
                return new short[0];
            }
            
            int distanceNM = totalRouteLineDistance.Feet / 6000;

            if (isQuick)
            {
                mapLevel = 3;
                idealDist = 99999999;
            }
            else if (distanceNM <= 50)
            {
                mapLevel = 0;
                idealDist = 2500;
            }
            else if (distanceNM <= 500)
            {
                mapLevel = 1;
                idealDist = 5000;
            }
            else if (distanceNM <= 1000)
            {
                mapLevel = 2;
                idealDist = 10000;
            }
            else
            {
                mapLevel = 3;
                idealDist = 20000;
            }

            steps = 2 + (totalRouteLineDistance.Feet / idealDist);
            maxIndex = steps - 1;

            elevations = new short[steps];
            double lerpIncrement = 1.0 / (steps - 1);

            elevationSpacing = Distance.FromFeet(totalRouteLineDistance.FeetDouble / maxIndex);
            double lerpAmount = 0;
            Coordinate incrDelta = Coordinate.Null;

            Coordinate loc = Location;
            int i = 0;

            lorriRo.Elevations.ElevationMap elevMap = Elevs.Instance.GetOrCreateMap(mapLevel, UseFilteredElevationData);
            if (isQuick || elevMap == null)
            {
                for (; i <= maxIndex; ++i)
                {
                    if (i % 16 == 0)
                    {
                        Coordinate endLoc = FindPathPointFromLerp(lerpAmount + 16 * lerpIncrement);
                        incrDelta = endLoc - loc;
                        incrDelta.Latitude.BaseUnits >>= 4;
                        incrDelta.Longitude.BaseUnits >>= 4;
                    }
                    elevations[i] = MaxElevationToNextWaypoint.FeetShort;
                    loc += incrDelta;
                    lerpAmount += lerpIncrement;
                }
            }
            else
            {
                Lock.Execute(elevMap.DataLock, "WP._FindElevs",
                () =>
                {
                    for (; i <= maxIndex; ++i)
                    {
                        if (i % 16 == 0)
                        {
                            Coordinate endLoc = FindPathPointFromLerp(lerpAmount + 16 * lerpIncrement);
                            incrDelta = endLoc - loc;
                            incrDelta.Latitude.BaseUnits >>= 4;
                            incrDelta.Longitude.BaseUnits >>= 4;
                        }
                        var elev = elevMap.GetElevation_NoLock(loc);
                        elevations[i] = elev.FeetShort;
                        loc += incrDelta;
                        lerpAmount += lerpIncrement;

                    }
                }, 300);
            }

            if (totalRouteLineDistance.Feet > 600000)
            {
                if (s_ElevationsCache.Count > 12)
                    s_ElevationsCache.Clear();
                dgbKey = totalRouteLineDistance.Feet.ToString() + "," + this.Location.BaseUnitsLtLg + "," + NextWaypoint.Location.BaseUnitsLtLg;
                s_ElevationsCache[dgbKey] = elevations;
            }
            return elevations;
        }

        private void _DetermineRouteSubSegments(short[] elevations, Distance elevationSpacing, Distance totalRouteLineDistance)
        {
            if (RouteSegments == null || RouteSegments.Length < 1)
                return;

            RouteSegment lastSeg = null;
            Distance dstToCurrAlt = Distance.FromFeet(ExpectedAltitude.Feet);
            Distance increment = Distance.Zero;
            RouteSegment seg = RouteSegments[0];
            Distance endOfSegDist = Distance.MaxValue;
            int segmentIndex = 0;
            bool handleSegments = true;
            List<RouteSubSegment> routeSubSegs = new List<RouteSubSegment>(2 + (elevations.Length >> 1));
            ElevationAlertType worstAlertStatus = ElevationAlertType.None;
            RouteSubSegment lastSub = new RouteSubSegment(seg, Distance.Zero,
                Altitude.FromFeet(dstToCurrAlt.Feet), Altitude.FromFeet(elevations[0]),
                seg.Type,
                this);
            AddSubSeg(routeSubSegs, lastSub, ref worstAlertStatus);
            Distance cumulativeLength = Distance.Zero; // Sum of previous segements.
            int count = elevations.Length - 1;
            ElevationAlertType lastType = lastSub.AlertType;
            int laptIndex = 100;
            int lastAltIndeciesCount = -1;

            for (int i = 0; i < count; i++)
            {
                if (lastSeg == null)
                {
                    lastSeg = seg;
                    dstToCurrAlt = Distance.FromFeet(lastSeg.StartAltitude.Feet);
                    if (lastSeg.AltitudeRisePerKFeet.IsValid)
                    {
                        increment = Distance.FromQuarterFeet((int)(((long)(lastSeg.AltitudeRisePerKFeet.QuarterFeet) * (long)elevationSpacing.QuarterFeet) >> 12));
                    }
                    else
                        increment = Distance.Zero;
                }

                if (handleSegments)
                {
                    handleSegments = false;
                    ++segmentIndex;
                    seg = RouteSegments.Length > segmentIndex ? RouteSegments[segmentIndex] : null;
                    endOfSegDist = seg != null ? Distance.FromFeet(seg.DistanceFromPrevWaypoint.Feet) : totalRouteLineDistance;

                }
                if (cumulativeLength >= endOfSegDist)
                {
                    if (seg != null)
                    {
                        Altitude altitude = Elevs.Instance.GetElevation(0, UseFilteredElevationData, seg.StartLocation);
                        lastSub = new RouteSubSegment(lastSeg, endOfSegDist, seg.StartAltitude, altitude, seg.Type, this);
                        AddSubSeg(routeSubSegs, lastSub, ref worstAlertStatus);
                        lastAltIndeciesCount = i;
                        lastSeg = null;
                    }
                    handleSegments = true;
                }
                else
                {
                    Altitude elev = Altitude.FromFeet(elevations[i]);
                    Altitude relAlt = Altitude.FromFeet(dstToCurrAlt.Feet - elev.Feet);
                    ElevationAlertType currType = RouteSubSegment._DetermineAlertType(lastSeg, relAlt, lastSeg.Type, this);
                    int altIndiciesSinceLastProcessed = i - lastAltIndeciesCount;
                    if (currType != lastType || altIndiciesSinceLastProcessed >= laptIndex)
                    {
                        lastSub = new RouteSubSegment(lastSeg,
                            cumulativeLength, Altitude.FromFeet(dstToCurrAlt.Feet), elev,
                            lastSeg.Type,
                            this);
                        AddSubSeg(routeSubSegs, lastSub, ref worstAlertStatus);

                        lastAltIndeciesCount = i;

                    }

                    lastType = currType;

                    cumulativeLength += elevationSpacing;
                    dstToCurrAlt += increment;

                    // Keep going on the last sample until every route segment has been reached.
                    if (i == count - 1 && segmentIndex < RouteSegments.Length)
                        i--;
                }
            }
            while (segmentIndex < RouteSegments.Length)
            {
                lastSeg = RouteSegments[segmentIndex++];
            }


            if (lastSeg != null)
            {
                lastSub = new RouteSubSegment(lastSeg, totalRouteLineDistance,
                    lastSeg.EndAltitude, Altitude.FromFeet(elevations[count]),
                    lastSeg.Type,
                    this);
                AddSubSeg(routeSubSegs, lastSub, ref worstAlertStatus);
            }
            RouteSubSegments = routeSubSegs.ToArray();
            WorstAlertStatus = worstAlertStatus;
        }

        void AddSubSeg(List<RouteSubSegment> routeSubSegs, RouteSubSegment subSeg, ref ElevationAlertType worstAlertStatus)
        {
            routeSubSegs.Add(subSeg);
            if (subSeg.AlertType > worstAlertStatus)
                worstAlertStatus = subSeg.AlertType;
        }

        #endregion // Internal and protected methods

        #region Helper methods
        public Time TimeOffsetFromStart;
        public Time TimeOffsetFromForecastWinds { get { return TimeOffsetFromStart+Route.StartTimeOffsetFromWindsForecast; } }

        public Distance DistanceFromStart; // Dist From _The_ start, not the previous WP.
        public float FuelBurnedSinceStart;

        #region Weather
        public void FindWeatherSamples(ref Distance wpDistanceFromStart, ref bool areWindSamplesChanged, 
            ref Altitude currAltitude, ref double hrsAhead, ref int lastSpeedKt, ref Distance takeOffRampDistanceLeft)
        {
            DistanceFromStart = wpDistanceFromStart;
            int preSecs = (int)Math.Round(hrsAhead);
            var vtWind = Winds.Database.Instance.TimeStampUTC;
            var vtCldBase = Clouds.Database.Instance.TimeStampUTC;
            var hrsMetaDataIsOffset = (vtWind - vtCldBase).TotalHours;
            sbyte cldOffsetHours = (sbyte)Math.Round(hrsAhead + hrsMetaDataIsOffset);

            if (NextWaypoint == null)
                return;
            Distance distFromThisWaypoint = Location.FindDistance(NextWaypoint.Location);
            if (distFromThisWaypoint.Feet == 0)
                return;
            wpDistanceFromStart = wpDistanceFromStart + distFromThisWaypoint;

            Altitude chgInAlt = Altitude.Zero;
            bool isChgInAlt = false;
            if (currAltitude.IsValid)
            {
                if (NextWaypoint.TargetAltitude.IsValid)
                {
                    chgInAlt = NextWaypoint.TargetAltitude - currAltitude;
                    if (chgInAlt.Feet != 0)
                        isChgInAlt = true;
                }

            }
            // Long legs are split into one step per 300,000 feet.
            int steps = 1 + (distFromThisWaypoint.Feet / 300000);
            Distance incrDist = Distance.FromFeet(distFromThisWaypoint.Feet / steps);
            double deltaLerp = (isChgInAlt ? 6000.0 : 15000.0) / incrDist.Feet;
            double oldLerp = 0;
            double lerp = 0;
            double deltaSecs = incrDist.Feet * deltaLerp;
            int isecs = (int)Math.Round(deltaSecs);
            Distance deltaDist = Distance.FromFeet(deltaSecs);
            Waypoint end = NextWaypoint;
            while (end.Location == this.Location && end.NextWaypoint != null)
                end = end.NextWaypoint;
            var locs = Map.Drawing.FindGreatCircleCoordinates(Location, end.Location, steps + 1, true);

            var winds = Winds.Database.Instance;
            if (winds == null)
            {
                Log.WarnLimited("Waypoint.FindWindSamples() - invalid winds DB.");
                return;
            }
            var clouds = Clouds.Database.Instance;
            bool hasValidCldBase = Clouds.Database.IsReadyAndRecent;

            var mdWind = winds.MetaData;

            var acft = AircraftProfile.Current;
            Coordinate startLoc = Location;
            int iSample = Route.Winds.Count - 1;
            WaypointList.WindSample windSample = iSample < 0 ? null : Route.Winds[iSample];
            Winds.Database.IndexResult currWindIndices = new Winds.Database.IndexResult();
            var lastWindIndeciesFound = windSample == null ? Winds.Database.IndexResult.Null : windSample.Indices;
            int iCloudSample = Route.Clouds.Count - 1;
            WaypointList.CloudSample cloudSample = iCloudSample < 0 ? WaypointList.CloudSample.Null : Route.Clouds[iCloudSample];
            Clouds.Database.IndexResult ndxInfoCurr = new Clouds.Database.IndexResult();
            Clouds.Database.IndexResult ndxInfoLast = new Clouds.Database.IndexResult();
            clouds.FindIndexResult(ref startLoc, ref ndxInfoLast);
            var initWindDist = this.DistanceFromStart;
            var initCldPos = Distance.FromFeet(initWindDist.Feet + (int)(incrDist.Feet * oldLerp));
            int altFtsCount = mdWind.AltitudesFeet.Count;
            double hrsInitSpeed = deltaSecs / (acft.CruiseSpeedKnots * Distance.FeetPerNauticalMileRounded);
            double hrsRampSpeed = hrsInitSpeed;
            Distance rampAccelDistance = Distance.MaxValue;
            int aircraftAirspeedKnots = takeOffRampDistanceLeft._QuarterFeet > 0? acft.ClimbSpeedKnots: acft.CruiseSpeedKnots;
            if (TargetAltitude.IsValid)
                currAltitude = TargetAltitude;
            if (isChgInAlt)
            {
                aircraftAirspeedKnots = ForwardSpeedKnots(chgInAlt.Feet > 0);
                if(acft.CruiseSpeedKnots - aircraftAirspeedKnots > 0)
                {
                    int fpm = chgInAlt.Feet > 0? end.ClimbRateFPM: end.DescentRateFPM;
                    Distance rampDist = Distance.FromNauticalMiles(chgInAlt.Feet / (fpm * 60.0) * aircraftAirspeedKnots);
                    hrsInitSpeed = deltaSecs / (aircraftAirspeedKnots * Distance.FeetPerNauticalMileRounded);
                    rampAccelDistance = this.DistanceFromStart + end.DistanceFromPreviousWaypoint - rampDist;
                    if (chgInAlt.Feet == 1) // Special case.
                        rampAccelDistance = Distance.MaxValue;
                }
            }

            double convDist = Route.ConvertDistFtToRatio;
            var windSamples = Route.Winds;
            var cldLtLgSamples = Route.Clouds;

            var elevMap = Elevs.Instance.GetOrCreateMap(4, false);

            short cumMinGrElevFt = Int16.MaxValue;
            Coordinate cldStartLoc = Location;
            int passIndex = 0;
            foreach (var coordLoc in locs)
            {
                ++passIndex;
                bool isLastPass = passIndex >= steps;
                Angle courseAngle = Utilities.Geo.FindCourse(startLoc, coordLoc);
                Distance windDist = Distance.FromFeet(initWindDist.Feet + (int)(incrDist.Feet * oldLerp));

                while (oldLerp < 1.0)
                {
                    lerp += deltaLerp;

                    Coordinate intermLoc = Coordinate.Lerp(startLoc, coordLoc, oldLerp);
                    int forwardSpeedKnots = windDist >= rampAccelDistance || takeOffRampDistanceLeft.Feet > 0 ?
                        aircraftAirspeedKnots : acft.CruiseSpeedKnots;
                    winds.FindIndexResult(ref intermLoc, ref currWindIndices);
                    bool isNewWind = currWindIndices.IsLtLgChanged(lastWindIndeciesFound);

                    if (isNewWind || forwardSpeedKnots != lastSpeedKt)
                    {
                        lastSpeedKt = forwardSpeedKnots;
                        if (isNewWind)
                        {
                            if (windSample != null)
                                windSample.EndDistanceFromStart = windDist;
                            int minuteIndexRelativeToLocalUTC = mdWind.FindClosestTimeIndexRelativeToLocalUTC(preSecs);
                            windSample = new WaypointList.WindSample(Route.Winds.Count, 
                                currWindIndices, windDist, courseAngle, 
                                Speed.FromKnots(forwardSpeedKnots), 
                                minuteIndexRelativeToLocalUTC, altFtsCount);
                            windSamples.Add(windSample);
                        }
                        lastWindIndeciesFound = currWindIndices;
                    }
                    #region cloud sampling for change target alt
                    if (hasValidCldBase)
                    {
                        var gridElevFt = (short)(elevMap.GetElevation(intermLoc).Feet);
                        if (gridElevFt < cumMinGrElevFt)
                            cumMinGrElevFt = gridElevFt;

                        clouds.FindIndexResult(ref intermLoc, ref ndxInfoCurr);

                        if (ndxInfoCurr.IsLtLgChanged(ref ndxInfoLast) || isLastPass && lerp > 1.0)
                        {
                            #region sample for ahead and behind
                            Coordinate delta = intermLoc - cldStartLoc;
                            sbyte offsetx = 0;
                            sbyte offsety = 0;
                            if (delta.IsValid)
                            {
                                var normDiff = delta.GetNormalizeToOne();
                                double ltNorm = normDiff.Item1;
                                Coordinate baseLoc = Coordinate.FromBaseUnits((int)(normDiff.Item2 * 229376.0), (int)(ltNorm * -229376.0));
                                var baseLocCalc = Coordinate.FromBaseUnits((intermLoc.Latitude.BaseUnits + cldStartLoc.Latitude.BaseUnits) >> 1, (intermLoc.Longitude.BaseUnits + cldStartLoc.Longitude.BaseUnits) >> 1);
                                var potential = baseLocCalc + baseLoc;
                                if (clouds.LastRegion.Area.ContainsCoord(potential))
                                {
                                    short ltPot, lgPot;
                                    clouds.LastRegion.FindLatLonIndex(ref potential, out ltPot, out lgPot);
                                    if (ltPot != ndxInfoLast.LtIndex || lgPot != ndxInfoLast.LgIndex)
                                    {
                                        var feetDiffSignAlongLt = 1 + Math.Sign(ltPot - ndxInfoLast.LtIndex);
                                        var feetDiffSignAlongLg = 1 + Math.Sign(lgPot - ndxInfoLast.LgIndex);
                                        offsetx = (sbyte)((int)(((uint)feetDiffSignAlongLt) << 4) | feetDiffSignAlongLg);
                                    }
                                }

                                var altPot = baseLocCalc + Coordinate.FromBaseUnits(-baseLoc.Latitude.BaseUnits, -baseLoc.Longitude.BaseUnits);
                                if (clouds.LastRegion.Area.ContainsCoord(altPot))
                                {
                                    short ltPot, lgPot;
                                    clouds.LastRegion.FindLatLonIndex(ref altPot, out ltPot, out lgPot);
                                    if (ltPot != ndxInfoLast.LtIndex || lgPot != ndxInfoLast.LgIndex)
                                    {
                                        var feetDiffSignAlongLt = 1 + Math.Sign(ltPot - ndxInfoLast.LtIndex);
                                        var feetDiffSignAlongLg = 1 + Math.Sign(lgPot - ndxInfoLast.LgIndex);
                                        offsety = (sbyte)((int)(((uint)feetDiffSignAlongLt) << 4) | feetDiffSignAlongLg);
                                    }
                                }

                            }
                            #endregion

                            var minTtlAltFtSinceLastCaldLtLg = (ushort)(initCldPos.Feet * convDist);

                            cloudSample = new WaypointList.CloudSample(minTtlAltFtSinceLastCaldLtLg, cldOffsetHours, ndxInfoLast, offsetx, offsety);
                            cloudSample.GroundElevFt = cumMinGrElevFt;
                            cumMinGrElevFt = Int16.MaxValue;
                            cldLtLgSamples.Add(cloudSample);
                            cldStartLoc = intermLoc;
                            ndxInfoLast = ndxInfoCurr;
                            initCldPos = windDist;
                        }
                    }
                    #endregion
                    windDist.Feet += isecs;
                    oldLerp = lerp;
                    double hrsStep = windDist > rampAccelDistance ? hrsRampSpeed : hrsInitSpeed;
                    hrsAhead += hrsStep;
                    preSecs = (int)Math.Round(hrsAhead);
                    cldOffsetHours = (sbyte)Math.Round(hrsAhead + hrsMetaDataIsOffset);
                    if (takeOffRampDistanceLeft._QuarterFeet > 0)
                        takeOffRampDistanceLeft = takeOffRampDistanceLeft - deltaDist;
                }

                lerp--;
                oldLerp = lerp;
                startLoc = coordLoc;
                initWindDist = initWindDist + incrDist;
            }
        }

        #endregion // Weather
        #endregion // Helper methods
        #endregion // Public methods
    
 
    }
}
