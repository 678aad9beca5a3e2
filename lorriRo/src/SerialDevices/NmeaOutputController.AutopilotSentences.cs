/*
 * Builds three NMEA output sentences from the shared CurrentState: APB and XTE from the flight
 * plan's waypoints and cross-track error, and the Garmin PGRMZ altitude sentence. Each method
 * clears the shared _sb builder, appends the fields, appends a checksum computed over the text
 * built so far, and passes the builder and the caller's array to _SingleSentenceResult. Missing
 * input, or any exception, yields null, and exceptions are logged. Because every method reuses
 * _sb, one sentence must be finished before the next is built.
 */
using System;
using lorriRo.Adsb.Messages;

namespace lorriRo.SerialDevices
{
    public partial class NmeaOutputController
    {
        /// <summary>
        /// Autopilot sentence B: cross-track error, arrival, bearings to the active waypoint and
        /// the heading to steer, bearings magnetic.
        /// </summary>
        private string[] GetGPAPB(ref string[] sentence)
        {
            try
            {
                Coordinate userPosition = CurrentState.Gps.Location;
                Angle? bearing = CurrentState.FlightData.CurrentBearing;
                Waypoint to = CurrentState.FlightPlan.CurrentTargetWaypoint;
                Waypoint from = CurrentState.FlightPlan.CurrentDepartureWaypoint;
                // Without a position, a bearing and both waypoints there is no course to report,
                // so the sentence is skipped rather than sent with empty fields.
                if (userPosition.IsNull || this.anyAreNull(bearing, to, from, CurrentState.FlightData.CrossTrackError))
                {
                    return null;
                }

                Distance xtrack = CurrentState.FlightData.CrossTrackError;
                double xtrackNm = xtrack.IsNull ? 0 : xtrack.InNauticalMiles;
                // Same side convention as RMB: negative cross-track error is steered right.
                string lr = xtrackNm < 0 ? "R" : "L";
                xtrackNm = Math.Abs(xtrackNm);
                // Inside half a mile of the waypoint counts as having entered the arrival circle.
                bool arrived = CurrentState.FlightData.DistanceToNextWaypoint.InNauticalMiles < 0.5;

                // The origin-to-destination course is the true course from the departure to the
                // target waypoint, made magnetic at the departure point. The
                // present-to-destination bearing is made magnetic at the user's position, because
                // variation differs between the two places.
                Angle originToDest = Utilities.Geo.ConvertTrueToMagnetic(Utilities.Geo.FindCourse(from.Location, to.Location), from.Location);
                Angle presentToDest = Utilities.Geo.ConvertTrueToMagnetic(bearing.Value, userPosition);

                // Clearing the builder keeps text from the previous sentence out of this one. The
                // checksum argument is evaluated only after the earlier Appends have run, so it
                // covers everything from '$' up to the '*'.
                this._sb.Length = 0;
                this._sb.Append("$GPAPB,A,A,")
                    .Append(Precision(xtrackNm, 1, 2) + ",")
                    .Append(lr + ",N,")
                    .Append((arrived ? "A" : "V") + ",V,")
                    .Append(Precision(originToDest.Degrees360D, 3, 1) + ",M,")
                    .Append(GetNmeaSafeCode(to) + ",")
                    .Append(Precision(presentToDest.Degrees360D, 3, 1) + ",M,")
                    .Append(Precision(presentToDest.Degrees360D, 3, 1) + ",M")
                    .Append("*" + NMEAHelper.GetChecksum(this._sb));

                // The finished builder and the caller's array go to _SingleSentenceResult, which
                // produces the returned value.
                return _SingleSentenceResult(this._sb, ref sentence);
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPAPB", e);
                return null;
            }
        }

        /// <summary>Cross-track error, in nautical miles, and the side to steer to.</summary>
        private string[] GetGPXTE(ref string[] sentence)
        {
            try
            {
                // XTE needs only an active target waypoint and a cross-track error, not a position
                // or bearing.
                if (this.anyAreNull(CurrentState.FlightPlan.CurrentTargetWaypoint, CurrentState.FlightData.CrossTrackError))
                {
                    return null;
                }
                Distance xtrack = CurrentState.FlightData.CrossTrackError;
                double xtrackNm = xtrack.IsNull ? 0 : xtrack.InNauticalMiles;
                string lr = xtrackNm < 0 ? "R" : "L";
                xtrackNm = Math.Abs(xtrackNm);

                this._sb.Length = 0;
                this._sb.Append("$GPXTE,A,A,")
                    .Append(Precision(xtrackNm, 1, 2) + ",")
                    .Append(lr + ",N")
                    .Append("*" + NMEAHelper.GetChecksum(this._sb));

                return _SingleSentenceResult(this._sb, ref sentence);
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetGPXTE", e);
                return null;
            }
        }

        /// <summary>
        /// Garmin altitude sentence: feet, then 2 when it is the pressure altitude the receiver
        /// reports, 3 when it is the GPS altitude.
        /// </summary>
        private string[] GetPGRMZ(ref string[] sentence)
        {
            try
            {
                int feet;
                string source;
                // Pressure altitude is preferred and is tagged "2" in the source field.
                Altitude pressureAlt = OwnshipReport.Current.PressureAltitude;
                if (pressureAlt.IsValid)
                {
                    feet = pressureAlt.Feet;
                    source = "2";
                }
                else if (CurrentState.Gps.Altitude.HasValue && CurrentState.Gps.Altitude.Value.IsValid)
                {
                    feet = CurrentState.Gps.Altitude.Value.Feet;
                    source = "3";
                }
                else
                {
                    // With neither altitude valid, no sentence is produced.
                    return null;
                }

                this._sb.Length = 0;
                this._sb.Append("$PGRMZ,")
                    .Append(feet + ",f,")
                    .Append(source)
                    .Append("*" + NMEAHelper.GetChecksum(this._sb));

                return _SingleSentenceResult(this._sb, ref sentence);
            }
            catch (Exception e)
            {
                Log.Exceptions.Log("NmeaOutputController.GetPGRMZ", e);
                return null;
            }
        }
    }
}
