/*
 * Builds a flight plan from deep-link style arguments: the argument string is split into
 * '&'-separated key=value pairs, the "route" and "altitude" values are parsed, and the route text
 * is run through the object search to fill a new FlightPlan. Optional departure, arrival and
 * approach procedures are then attached from the charts of the airport at the first or last
 * waypoint. Back-to-back waypoints at the same location are thinned, and the plan can be made
 * active. The static host and args fields hold a pending link that the parameterless
 * LoadFlightPlan consumes once.
 */
using System;
using System.Collections.Generic;

using lorriRo.Forms;
using static lorriRo.NavDB;
using static lorriRo.ArincDB;

namespace lorriRo.Application
{
    public class FlightPlanLoader
    {
        //platform-dependent static strings containing deep link information
        public static string FlightPlanHost;
        public static string FlightPlanArgs;

        //platform-dependent static list containing the command line arguments
        public static string[] CmdLineArgs;

        /// <summary>
        /// ProcedureName is matched against the ID of each chart's procedure, and TransitionName
        /// picks the path loaded from it.
        /// </summary>
        public class ProcedureSpec
        {
            public string ProcedureName;
            public string TransitionName;
        }

        public static void LoadFlightPlan()
        {
            if (FlightPlanHost != null)
            {
                Log.Warn("DeepLink to load Flight plan: {0}, {1}", FlightPlanHost, FlightPlanArgs);
                LoadFlightPlan(FlightPlanHost, FlightPlanArgs);
                // Clearing the host means a repeated call does nothing until a new link is stored;
                // FlightPlanArgs is left as it was.
                FlightPlanHost = null;
            }
        }

        public static FlightPlan LoadFlightPlan(string host, string args)
        {
            // Loads as the active plan and attaches no procedures.
            return LoadFlightPlan(host, args, true, null, null, null);
        }

        public static FlightPlan LoadFlightPlan(string host, string args, bool loadActive, ProcedureSpec departure, ProcedureSpec arrival, ProcedureSpec approach)
        {
            if (host != null)
            {
                return _LoadStandardPlan(loadActive, args, departure, arrival, approach);
            }
            else
            {
                return null;
            }
        }

        private static FlightPlan _LoadStandardPlan(bool loadActive, string args, ProcedureSpec departure, ProcedureSpec arrival, ProcedureSpec approach)
        {
            // For example "route=KSFO+V25+KLAX&altitude=9000" gives two entries.
            string[] entries = args.Split('&');

            string route = null;
            Altitude altitude = Altitude.Null;

            foreach (string kvp in entries)
            {
                Log.Info("LoadStandardPlan - Entry: '{0}'", kvp);

                int equalCharIndex = kvp.IndexOf('=');
                // Entries with no '=' or an empty key are skipped and unknown keys are ignored; a
                // repeated key keeps its last value, and a value may itself contain '=' since only
                // the first one splits.
                if (equalCharIndex > 0)
                {
                    string key = kvp.Substring(0, equalCharIndex);
                    string value = kvp.Substring(equalCharIndex + 1);
                    switch (key)
                    {
                        case "route":
                            route = _ParseRoute(value);
                            break;

                        case "altitude":
                            altitude = _ParseAltitude(value);
                            break;
                    }
                }
            }
            Log.Info("FlightPlanLoader() - route: {0}", route);
            if (route != null)
            {
                // Case is normalised after '+' decoding, so the search always sees upper-case
                // text.
                route = route.ToUpperInvariant();

                //create a search list with all possible types being valid for this formatted route string
                GeoSearchable.ResultsList resultsList = new GeoSearchable.ResultsList();
                // This sets the shared search filter to all result types and it is not restored
                // afterwards.
                Find.Filter.ResultsType = Find.ResultsType.AllTypes;
                ObjectSearchKeyboard.DoSearch(route, true, true, true, ref resultsList);

                if (resultsList.Count > 0)
                {
                    //create a test route
                    FlightPlan fp = new FlightPlan();

                    //power up GPS when no altitudes presented only
                    bool altitudesMissing = altitude.IsNull;
                    // altitudesMissing is true whenever no usable altitude entry was parsed.
                    fp.LoadFromSearchResults(resultsList, altitudesMissing);

                    //set user altitude - overrides everything but the Eng out!
                    if (altitude.IsValid && fp.Route.Count > 1)
                    {
                        // The altitude is set only on the first waypoint, and only when the route
                        // has more than one waypoint; altitude=9000 becomes a 9000 ft user target
                        // there.
                        fp.Route[0].UserSetTargetAltitude(altitude);
                    }

                    // Departure attaches at the first waypoint's airport, STAR and approach at the
                    // last; LastWaypoint is read again for the approach after the arrival has been
                    // loaded.
                    _LoadProcedure(departure, fp, fp.Route.FirstWaypoint, Charts.Type.Departure);
                    _LoadProcedure(arrival, fp, fp.Route.LastWaypoint, Charts.Type.STAR);
                    _LoadProcedure(approach, fp, fp.Route.LastWaypoint, Charts.Type.Approach);

                    //remove any double points
                    Waypoint prevWpt = null;
                    // Duplicates are collected first and removed after the loop so the route is
                    // not changed while it is being enumerated.
                    List<Waypoint> removeList = new List<Waypoint>();
                    foreach (Waypoint wpt in fp.Route)
                    {
                        // For two waypoints at one location, the earlier one is dropped if it is
                        // plain; otherwise the later one if it is plain; if both belong to a
                        // procedure or airway, both stay.
                        if (prevWpt != null && wpt.Location == prevWpt.Location)
                        {
                            //only remove connection points with no proc elements or airways owners
                            if (prevWpt.ProcedureElement == null && prevWpt.AirwayOwner == null)
                            {
                                //remove the prev point
                                removeList.Add(prevWpt);
                            }
                            else if (wpt.ProcedureElement == null && wpt.AirwayOwner == null)
                            {
                                //remove the first connection point that is not part of a
                                //SID, STAR or Approach or an Airway
                                removeList.Add(wpt);
                            }
                        }
                        prevWpt = wpt;
                    }
                    foreach (Waypoint wpt in removeList)
                    {
                        fp.Route.Remove(wpt);
                    }

                    // With loadActive false the caller gets the plan without CurrentState being
                    // changed.
                    if (loadActive)
                    {
                        //store the plan as active
                        OnFlightPlanLoaded(fp);
                    }

                    Log.Warn("LoadStdrdPlan() - Success: {0}, {1}", loadActive, fp.Route.Count);
                    return fp;
                }
            }
            Log.Warn("LoadStdrdPlan() - failed: {0}, {1}", loadActive, args);
            return null;
        }

        public static void OnFlightPlanLoaded(FlightPlan fp)
        {
            CurrentState.FlightPlan = fp;
            fp.SaveActive();

            // The form is shown through a zero-delay delayed action rather than called directly.
            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(0f), () => UI.Instance.ShowFlightPlanForm(false));
        }

        /// <summary>
        /// Returns true only when a chart's procedure ID matches the spec; a null spec, no match,
        /// or any exception (logged) gives false. Callers here ignore the result.
        /// </summary>
        private static bool _LoadProcedure(ProcedureSpec procSpec, FlightPlan fp, Waypoint wp, Charts.Type chartType)
        {
            if (procSpec != null)
            {
                try
                {
                    string procedureID = procSpec.ProcedureName;

                    Charts.AirportCharts aptCharts;
                    Charts.ChartList chartList = _LoadProcedure(fp, chartType, procSpec, wp, out aptCharts);
                    foreach (Charts.FileSet charts in chartList)
                    {
                        // Matching uses the unloaded chart entries; only the matching chart is
                        // loaded, its procedure read again from the loaded copy, and the entry
                        // swapped in the airport chart set.
                        IProcedure procSearched = ArincDB.Instance.GetProcedureForChart(charts);
                        if (procSearched.ID == procedureID)
                        {
                            Charts.FileSet chart = (charts.Load()) as Charts.FileSet;
                            ArincDB.IProcedure procedure = ArincDB.Instance.GetProcedureForChart(chart);
                            aptCharts.ReplaceChart(charts, chart);

                            //tell the chart that it is ready to load a procedure
                            chart.SetLoadedProcedureID(fp, procSpec.ProcedureName);
                            chart.SetLoadedPathID(fp, procSpec.TransitionName);

                            fp.SetProcedure(chart, procedure);
                            // TransitionName selects which path of the procedure is written into
                            // the plan.
                            IProcedurePathSet procPath = procedure.GetPath(procSpec.TransitionName);
                            procPath.LoadToFlightPlan(fp);

                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("FlightPlanLoader._LoadProc() - failed: {0}, {1}, {2}", procSpec.ProcedureName, procSpec.TransitionName, ex);
                }
            }
            return false;
        }

        private static Charts.ChartList _LoadProcedure(FlightPlan fp, Charts.Type chartType, ProcedureSpec proc, Waypoint aptWP, out Charts.AirportCharts aptCharts)
        {
            // The airport tied to the waypoint supplies the code and state used to build its chart
            // set.
            Airport.Header apt = aptWP.GetAssociatedAirport(false);

            //Load the airport charts
            aptCharts = Charts.AirportCharts.Create(apt.AirportCode, apt.State);

            return aptCharts.GetListByType(chartType);
        }

        private static string _ParseRoute(string strVal)
        {
            // Only '+' is translated, so "KSFO+V25+KLAX" becomes "KSFO V25 KLAX"; no other escape
            // decoding is done.
            return strVal.Replace('+', ' ');
        }

        private static Altitude _ParseAltitude(string altVal)
        {
            // Starting at -1 means that if parsing leaves alt below zero, Altitude.Null is
            // returned; "0" still counts as a valid altitude.
            int alt = -1;
            Utilities.TryParse(altVal, ref alt);
            if (alt >= 0)
            {
                return Altitude.FromFeet(alt);
            }
            return Altitude.Null;
        }

    }
}
