/*
 * Turns instruction tokens into route changes on a flight plan, and provides the static entry
 * points that load, rebuild or edit the current plan. Each add method strips an optional leading
 * '+' that marks a fly-over, looks up or builds a Waypoint, and passes it to AppendRoutePoint or
 * InsertRoutePoint. The altitude and fuel directives without an explicit target act on
 * _lastAddedWaypoint, so they only make sense after the add directive they modify has been
 * processed. GPX and KML loaders build a new plan, show a modal message box on failure and return
 * null. Direct-to replaces CurrentState.FlightPlan with an empty plan, feeds it a synthesized
 * instruction string, then applies in-flight altitudes; the map-selection helpers toggle landing
 * points and build add/insert popup menus.
 */
using System.Xml.Serialization;
using lorriRo.MapLayers;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Xml;

namespace lorriRo
{
	public partial class FlightPlan
	{
		/// <summary>
		/// Accepts two forms: "feet,index" targets Route[index], and a bare value (with an optional
		/// '+', which here sets no fly-over flag) targets the last added waypoint. For example,
		/// "4500,2" sets the next-leg altitude of Route[2] to 4500 ft. Only the first two comma
		/// parts are read, and the index is used directly on Route.
		/// </summary>
		public Waypoint ProcessLegAltitudeInstruction(string additionalData)
		{
			int altFeet = 0, index = 0;
			Waypoint wpt = null;
			if (additionalData.Contains(","))
			{
				string[] items = additionalData.Split(',');
				Utilities.TryParse(items[0], ref altFeet);
				Utilities.TryParse(items[1], ref index);
				wpt = this.Route[index];
			}
			else
			{
				if (additionalData.StartsWith("+"))
					additionalData = additionalData.Substring(1);
				Utilities.TryParse(additionalData, ref altFeet);
				wpt = _lastAddedWaypoint;
			}

			return ProcessLegAltitudeInstruction(wpt, Altitude.FromFeet(altFeet));
		}

		/// <summary>
		/// A null waypoint, such as when nothing has been added yet, is a no-op that returns null.
		/// Otherwise it sets the altitude of the leg that follows the waypoint and raises an Edited
		/// event so listeners can refresh.
		/// </summary>
		public Waypoint ProcessLegAltitudeInstruction(Waypoint waypoint, Altitude newAltitude)
		{
			if (waypoint != null)
			{
				waypoint.NextLegAltitude = newAltitude;
				RaiseChangedEvent(new ChangeEvent(ChangeEventType.Edited, waypoint));
			}
			return waypoint;
		}

		/// <summary>
		/// The whole string is parsed as feet and becomes the crossing (target) altitude of the
		/// last added waypoint. Unlike the leg form, a leading '+' is not stripped here.
		/// </summary>
		public Waypoint ProcessCrossingAltitudeInstruction(string additionalData)
		{
			int feet = 0;
			Utilities.TryParse(additionalData, ref feet);

			return ProcessCrossingAltitudeInstruction(_lastAddedWaypoint, Altitude.FromFeet(feet));
		}

		/// <summary>
		/// Follows the same pattern as the leg-altitude overload, but writes TargetAltitude, the
		/// altitude to be reached at the waypoint itself.
		/// </summary>
		public Waypoint ProcessCrossingAltitudeInstruction(Waypoint waypoint, Altitude newAltitude)
		{
			if (waypoint != null)
			{
				waypoint.TargetAltitude = newAltitude;
				RaiseChangedEvent(new ChangeEvent(ChangeEventType.Edited, waypoint));
			}
			return waypoint;
		}

		public Waypoint ProcessFuelInstruction()
		{
			return ProcessFuelInstruction(this._lastAddedWaypoint);
		}

		/// <summary>
		/// Unlike the altitude setters, this overload has no null check and raises no change event;
		/// it only flags the waypoint.
		/// </summary>
		public Waypoint ProcessFuelInstruction(Waypoint waypoint)
		{
			waypoint.IsFuelStop = true;
			return waypoint;
		}

		/// <summary>
		/// Adds the airport as a point that is passed over: IsTakeOffLocation is set false, so it
		/// is not treated as a landing. An unknown code is logged and null is returned.
		/// </summary>
		public Waypoint ProcessAddAirportPassoverInstruction(string description, bool addToEnd)
		{
			bool flyOverLeader = _ProcessFlyOverPrefix(ref description);

			Airport.Header result = NavDB.Find.AirportByCode(description);
			if (result.IsValid)
			{	
				Waypoint wpt = new Waypoint(Route);
				wpt.AssociateToAirport(result);
                wpt.IsTakeOffLocation = false;
                if (addToEnd)
					return AppendRoutePoint(wpt, true, flyOverLeader);
				else
					return InsertRoutePoint(wpt, true, flyOverLeader);
			}
			else
				Log.Warn("ProcessAddAirportInstruction(), airport not found!: {0}", description);
			return null;
		}

		/// <summary>
		/// Removes a leading '+' in place through the ref parameter and reports whether it was
		/// there. For example, "+ABC" becomes "ABC" and the method returns true. A null or empty
		/// string is left unchanged and returns false.
		/// </summary>
		private bool _ProcessFlyOverPrefix(ref string description)
		{
			if (!string.IsNullOrEmpty(description) && description[0] == '+')
			{
				description = description.Substring(1);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Adds a waypoint using a landing directive
		/// </summary>
		public Waypoint ProcessAddAirportLandingInstruction(string description, bool addToEnd, bool isRealPlan)
		{
			// The fly-over flag must be read before the lookup, because the '+' would otherwise be
			// part of the airport code.
			bool flyOverLeader = _ProcessFlyOverPrefix(ref description);

			Airport.Header result = NavDB.Find.AirportByCode(description);
			if (result.IsValid)
			{
				Waypoint wpt = new Waypoint(Route);
				wpt.AssociateToAirport(result);
                // IsTakeOffLocation is the flag that marks a landing point; Select_ToggleLanding
                // flips the same flag.
                wpt.IsTakeOffLocation = true;
                // When isRealPlan is false, IsRealPlanPoint keeps whatever value the new Waypoint
                // starts with.
                if (isRealPlan)
                    wpt.IsRealPlanPoint = true;
				if (addToEnd)
					return AppendRoutePoint(wpt, true, flyOverLeader);
				else
					return InsertRoutePoint(wpt, true, flyOverLeader);
			}
			else
				Log.Warn("ProcessAddAirportInstruction(), airport not found!: {0}", description);
			return null;
		}

		public Waypoint ProcessAddNavaidInstruction(string description, bool addToEnd)
		{
			bool flyOverLeader = _ProcessFlyOverPrefix(ref description);

			// A null result means the ID was not found; the failure is logged and the method
			// returns null.
			NavDB.NavaidInfo result = NavDB.Find.NavaidById(description);
			if (result != null)
			{
				Waypoint wpt = new Waypoint(Route);
				wpt.AssociateToNavaid(result);
				if (addToEnd)
					return AppendRoutePoint(wpt, true, flyOverLeader);
				else
					return InsertRoutePoint(wpt, true, flyOverLeader);
			}
			else
				Log.Warn("ProcessAddNavaidInstruction(), Navaid not found!: {0}", description);
			return null;
		}

        public Waypoint ProcessProcedurePointInstruction(string description)
		{
			bool flyOverLeader = _ProcessFlyOverPrefix(ref description);
			try
			{
				string[] items = description.Split('@');
				if (items.Length == 3)
				{
					int seq = 0;
					if (Utilities.TryParse(items[0], ref seq))
					{
						string locStr = items[1];
                        string altStr = items[2];

                        Waypoint wpt = new Waypoint(this.Route);
                        // A fresh ApproachElement carries only the sequence number, which is
                        // mirrored into ProcedureElementSeqNumber on the waypoint.
                        wpt.ProcedureElement = new ArincDB.Approach.ApproachElement();
                        wpt.ProcedureElement.SequenceNumber = (ushort)seq;
                        wpt.ProcedureElementSeqNumber = (ushort)seq;
						// The location is set only when the middle part is longer than one
						// character and splits into exactly two values. Otherwise the waypoint
						// keeps its default location.
						if (locStr.Length > 1)
						{
							string[] locComps = items[1].Split(',');
							if (locComps.Length == 2)
							{
								wpt.Location = Coordinate.FromDegrees(Utilities.ParseDouble(locComps[0]), Utilities.ParseDouble(locComps[1]));
							}
						}
						// set Alt
                        if (altStr.Length > 0)
						{
							int feet = 0;
							if (Utilities.TryParse(altStr, ref feet))
							{
								wpt.TargetAltitude = Altitude.FromFeet(feet);
							}
						}
						return AppendRoutePoint(wpt, true, flyOverLeader);
					}
				}
			}
			catch (System.Exception e)
			{
				// Any exception thrown while building the point is logged through the limited
				// logger, and the method falls through to return null.
				Log.ErrorLimited("ProcessAddNamedPointInstruction() - exception: {0}, {1}", description, e);
			}
			return null;
		}


		public Waypoint ProcessAddFixInstruction(string description, bool addToEnd)
		{
			bool flyOverLeader = _ProcessFlyOverPrefix(ref description);

			NavDB.FixInfo result = NavDB.Find.FixByName(description);
			if (result != null)
			{
				Waypoint wpt = new Waypoint(Route);
				wpt.AssociateToFix(result);
				if (addToEnd)
					return AppendRoutePoint(wpt, true, flyOverLeader);
				else
					return InsertRoutePoint(wpt, true, flyOverLeader);
			}
			else
				Log.Warn("ProcessAddFixInstruction(), Failed to create waypoint: {0}", description);
			return null;
        }

        /// <summary>
        /// Takes "lat,lon" and looks for a custom location within 1 NM, first among the selected
        /// ones and then among all of them. A match is added as that custom location; otherwise the
        /// bare coordinate is added as a geo point.
        /// </summary>
        public Waypoint ProcessAddCustomLocationInstruction2(string description, bool addToEnd, bool isLanding)
        {
            bool flyOverLeader = _ProcessFlyOverPrefix(ref description);
            try
            {
                string[] comps = description.Split(',');
                if (comps.Length == 2)
                {
                    Coordinate coord = Coordinate.FromDegrees(Utilities.ParseDouble(comps[0]), Utilities.ParseDouble(comps[1]));

					lorriRo.Data.CustomLocation res = lorriRo.Data.CustomLocation.Controller.Instance.FindClosestInRangeSelected(coord, Distance.FromNauticalMiles(1));
					if(res == null)
						res = lorriRo.Data.CustomLocation.Controller.Instance.FindClosestInRange(coord, Distance.FromNauticalMiles(1));

					if (res != null)
                    {
                        Waypoint wpt = new Waypoint(Route);
                        wpt.AssociateToCustomLocation(res);
                        // The landing flag is set only when the stored location allows landing and
                        // the caller also asked for a landing.
                        if (res.IsLanding && isLanding)
                            wpt.IsTakeOffLocation = true;
						if (addToEnd)
							return AppendRoutePoint(wpt, true, flyOverLeader);
						else
							return InsertRoutePoint(wpt, true, flyOverLeader);
					}

					// The fallback path keeps the fly-over flag that was parsed from the '+'
					// prefix.
					return ProcessAddGeoPointInstruction(coord, addToEnd, flyOverLeader);
                }
                else
                    Log.WarnLimited("ProcessAddCustomLocationInstruction2() - failed to process Custom Location: {0}", description);
            }
            catch (System.Exception e)
            {
                Log.ErrorLimited("ProcessAddCustomLocationInstruction2() - exception: {0}, {1}", description, e);
            }

            return null;
		}

		public Waypoint ProcessAddNamedPointInstruction(string description, bool addToEnd)
		{
			bool flyOverLeader = _ProcessFlyOverPrefix(ref description);
			try
			{
				string[] items = description.Split('@');
				if (items.Length == 2)
				{
					string[] comps = items[1].Split(',');
					if (comps.Length == 2)
					{
						Coordinate coord = Coordinate.FromDegrees(Utilities.ParseDouble(comps[0]), Utilities.ParseDouble(comps[1]));
                        string name = items[0];

						Waypoint wpt = new Waypoint(Route);
						wpt.ConfigureAsNamedPoint(name, name, coord);
						if (addToEnd)
							return AppendRoutePoint(wpt, true, flyOverLeader);
						else
							return InsertRoutePoint(wpt, true, flyOverLeader);
					}
					else
						Log.WarnLimited("ProcessAddCustomLocationInstruction2() - failed to process Custom Location: {0}", description);
				}
			}
			catch (System.Exception e)
			{
				Log.ErrorLimited("ProcessAddNamedPointInstruction() - exception: {0}, {1}", description, e);
			}
			return null;
        }

        
        /// <summary>
        /// Adds "lat,lon" as a geo point, then marks it either as a direct-to insertion or as a
        /// real-plan point, depending on isDirectTo. A null result from the add skips the marking.
        /// </summary>
        private Waypoint ProcessAddInsertionInstruction(string description, bool addToEnd, bool isDirectTo)
        {
            bool flyOverLeader = _ProcessFlyOverPrefix(ref description);
            string[] comps = description.Split(',');
            if (comps.Length == 2)
            {
                Coordinate coord = Coordinate.FromDegrees(Utilities.ParseDouble(comps[0]), Utilities.ParseDouble(comps[1]));
                var wpt = ProcessAddGeoPointInstruction(coord, addToEnd, flyOverLeader);
                if (wpt != null)
                {
                    if(isDirectTo)
                        wpt.IsDirectToInsertion = true;
                    else
                          wpt.IsRealPlanPoint = true;
                }
                return wpt;
            }
            Log.Warn("ProcessAddGeoPointInstruction(), Failed to create waypoint: {0}", description);
            return null;
        }
		
		/// <summary>
		/// Parses "lat,lon" and then defers to the coordinate overload with the fly-over flag taken
		/// from the prefix.
		/// </summary>
		private Waypoint ProcessAddGeoPointInstruction(string description, bool addToEnd)
		{
			bool flyOverLeader = _ProcessFlyOverPrefix(ref description);

			string[] comps = description.Split(',');
			if (comps.Length == 2)
            {
                Coordinate coord = Coordinate.FromDegrees(Utilities.ParseDouble(comps[0]), Utilities.ParseDouble(comps[1]));
                return ProcessAddGeoPointInstruction(coord, addToEnd, flyOverLeader);
            }
			Log.Warn("ProcessAddGeoPointInstruction(), Failed to create waypoint: {0}", description);
            return null;
		}

		/// <summary>
		/// isFlyOver goes in the same argument slot that the other add methods fill with their
		/// parsed '+' flag.
		/// </summary>
		public Waypoint ProcessAddGeoPointInstruction(Coordinate coord, bool addToEnd, bool isFlyOver)
		{
			Waypoint wpt = new Waypoint(Route, coord);
			if(addToEnd)
				return AppendRoutePoint(wpt, true, isFlyOver);
			else
				return InsertRoutePoint(wpt, true, isFlyOver);
        }

        public static FlightPlan LoadFromGpxFile(string gpxFileName)
        {
			// get rid of Mac cruft, ie. patch resource fork
			if (gpxFileName.Contains("Plans/._"))
				return null;
            FlightPlan plan = new FlightPlan();
            // The outer catch handles a file that cannot be loaded as GPX. The inner catch handles
            // GPX that loads but cannot be converted to waypoints. Both show a message and end at
            // the null return.
            try
            {
                var gpx = GpxProcessor.LoadGpxFile(gpxFileName);
                try
                {
                    WaypointList list = GpxProcessor.GpxToWaypoints(gpx);
                    // The route is cleared before the converted list is added, so the plan holds
                    // only the GPX points.
                    plan.ClearFlightPlan();
                    plan.Route.AddRange(list);
                    return plan;
                }
                catch (System.Exception e)
                {
                    iMessageBox.ShowModal(CurrentState.AppForm, "Unable to extract flight plan from GPX file: " + gpxFileName, "Error");
                }
            }
            catch (System.Exception exc)
            {
                string message = "Invalid GPX file, unable to extract flight plan from " + gpxFileName;
                // Appends the inner exception's message in parentheses when there is one, because
                // the outer message alone may not say why parsing failed.
                if (exc.InnerException != null && !string.IsNullOrEmpty(exc.InnerException.Message))
                    message += "\r\n(" + exc.InnerException.Message + ")";
                iMessageBox.ShowModal(CurrentState.AppForm, message, "Error");
			}
            return null;
        }

        public static FlightPlan LoadFromKmlFile(string fileName)
        {
			// get rid of Mac cruft, ie. patch resource fork
			if (fileName.Contains("Plans/._"))
				return null;
			FlightPlan plan = new FlightPlan();
            try
            {
				// need to hack off some of the junk on some files..
				var sr = new System.IO.StreamReader(new System.IO.FileStream(fileName, System.IO.FileMode.Open));
				string content = sr.ReadToEnd();
				// The rewrite exists because the XPath queries below use unprefixed names, which
				// do not match elements in a default namespace. Lines containing "gx:" or "atom:"
				// are dropped, and a line starting with "<kml xmlns=" becomes a plain "<kml>".
				if (content.Contains("<kml xmlns="))
				{
					bool found = false;
					System.Text.StringBuilder sb = new System.Text.StringBuilder(content.Length);
					// Rewinds the stream so the same reader can pass over the content a second
					// time, line by line.
					sr.BaseStream.Position = 0;
					while (true)
                    {
                        string line = sr.ReadLine();
                        if(line == null)
                            break;
                        if (line.Contains("gx:"))
                            continue;
                        else if (line.Contains("atom:"))
                            continue;
                        else if(line.StartsWith("<kml xmlns="))
                        {
                            found = true;
                            line = "<kml>";
                        }
                        sb.AppendLine(line);
                    }
					// A declaration that does not start its line, for example one that is
					// indented, is not replaced; that case is only logged as a warning.
					if (!found)
						Log.WarnLimited("LoadFromKml - failed to remove offending line (<kml xmlns=...)");
					content = sb.ToString();
				}
				sr.Close();

				System.IO.StringReader input = new System.IO.StringReader(content);
                System.Xml.XmlDocument doc = new XmlDocument();
                doc.Load(input);
                input.Dispose();

				// The elevation map is fetched once and used only for points whose altitudeMode is
				// relativeToGround.
				var map = lorriRo.Elevations.ElevationService.Instance.GetOrCreateMap(0, false);

				var nameElt = doc.SelectSingleNode("/kml/Document/name");

				// Placemark points are searched for anywhere in the document first. The narrower
				// Document/Folder path is tried only when that search finds none.
				var pointList = doc.SelectNodes("//Placemark/Point");

				if (pointList.Count == 0)
					pointList = doc.SelectNodes("/kml/Document/Folder/Placemark/Point");

                foreach(System.Xml.XmlNode point in pointList)
                {
                    // A value of -1.0 means no altitude was given. Zero latitude and longitude
                    // mean nothing was parsed.
                    double lat = 0.0, lon = 0.0, alt = -1.0;

					// this is an option for KML, may or may not be there... assume not.
					bool relativeToGround = false;
					var altModeNode = point.SelectSingleNode("altitudeMode");
					if (altModeNode != null)
						relativeToGround = altModeNode.InnerText.ToLowerInvariant() == "relativetoground";

					var coordsNode = point.SelectSingleNode("coordinates");
                    if (coordsNode != null)
                    {
                        string text = coordsNode.InnerText;
                        // KML orders coordinates as lon,lat[,alt]. For example, "-122.3,47.5,300"
                        // gives lon -122.3, lat 47.5 and alt 300 m. If a parse fails partway, the
                        // values already read are kept and the rest stay at their defaults.
                        string[] comps = text.Split(',');
                        if (comps.Length >= 2)
                        {
                            try
                            {
                                lon = double.Parse(comps[0], System.Globalization.CultureInfo.InvariantCulture);
                                lat = double.Parse(comps[1], System.Globalization.CultureInfo.InvariantCulture);
                                if (comps.Length >= 3)
                                    alt = double.Parse(comps[2], System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch (System.Exception e)
                            {
                                Log.Warn("LoadFromKML() - failed parse: {0}, {1}", text, e.Message);
                            }
                        }
                    }                    
                                        
                    var id = point.Attributes["id"];

					// The name comes from the Point element's id attribute. "_NoID_" is used when
					// the attribute is absent.
					string name = id != null ? id.InnerText ?? "_NoID_" : "_NoID_";

					// A latitude or longitude of exactly zero is treated as unparsed, so such a
					// point is not added.
					if (lat != 0.0 && lon != 0.0)
                    {
                        Coordinate1 latitude = Coordinate1.FromDegrees(lat);
                        Coordinate1 longitude = Coordinate1.FromDegrees(lon);

                        Waypoint wpt = new Waypoint(plan.Route, new Coordinate(latitude, longitude));
                        // The derived names and UserName are set only when an id attribute exists;
                        // unnamed points keep their default naming.
                        if (id != null)
                        {   
                           wpt.ManuallySetDerivedValues(name, name, name, name);
                           // remember the user name
                           wpt.UserName = name;
                        }

                        // A stored altitude of exactly -1 m is indistinguishable from "no
                        // altitude" and is ignored.
                        if (alt != -1.0)
                        {
							// KML altitude specs can be either MSL, or AGL.
							Altitude altitude = Altitude.FromMeters(alt);
							// Ground-relative altitudes are converted by adding the terrain
							// elevation at the point. For example, 300 m above 150 m terrain
							// becomes 450 m.
							if (relativeToGround)
							{
								Altitude offsetAlt = map.GetElevation(wpt.Location);
								altitude = altitude + offsetAlt;
							}
						    wpt.UserSetTargetAltitude(altitude);
                        }
                        plan.Route.Add(wpt);                        
                    }
                }
				// The plan is named after the file, not after the KML Document name element read
				// above.
				plan.Name = Utilities.Paths.GetFileNameFromPath(fileName);
				return plan;
            }
            catch (System.Exception exc)
            {
                string message = "Invalid KML file, unable to extract flight plan from " + fileName + "\nError: " + exc.Message;
                if(exc.InnerException != null && !string.IsNullOrEmpty(exc.InnerException.Message))
                    message += "\r\n(" + exc.InnerException.Message + ")";
                iMessageBox.ShowModal(CurrentState.AppForm, message, "Error");
            }
			return null;
		}

		/// <summary>
		/// Builds the XmlSerializer for FlightPlan on first access and reuses the same instance
		/// afterwards.
		/// </summary>
		public static System.Xml.Serialization.XmlSerializer Serializer
		{
			get {
                if(s_Serializer == null)
                    s_Serializer = new System.Xml.Serialization.XmlSerializer(typeof(FlightPlan));
                return s_Serializer;
			}
		}

		/// <summary>
		/// Builds "X;" + origin + ";" + instruction and runs it on a fresh plan. With origin
		/// ";AA:ABC" and instruction T, the string is "X;;AA:ABC;T"; an empty origin gives "X;;T".
		/// When the target ends with the ID of the missed-approach fix and that fix has an
		/// altitude, an SA token carrying the altitude in feet is appended. That altitude is also
		/// passed on so the last waypoint receives it. The method always returns true.
		/// </summary>
		public static bool ExecuteDirectTo(string directToInstructionString)
        {
            // Backup the current altitude to be restored after DirectTo execution
            string additionalStr = "";
            Altitude lastAlt = Altitude.Null;
            Charts.FileSet chart = null;
            
            if (CurrentState.App.MissedFix != null
            && directToInstructionString.EndsWith(CurrentState.App.MissedFix.ID)
            && CurrentState.App.MissedFixAltitude.HasValue)
            {                
				// We will need to set LastWaypoint.TargetAltitude.
				CurrentState.FlightPlan.Route.Edited.OnEnded(true, false);
                chart = Charts.Controller.PlateOverlay.CurrentChart;
				lastAlt = CurrentState.App.MissedFixAltitude.Value;
                additionalStr = ";SA:" + lastAlt.Feet + "';";
            }

			// The order matters. The plan must be reset before the string is processed so the
			// instruction builds into an empty route, and the after-step must follow so that
			// route[0] and LastWaypoint exist.
			DirectTo_BeforeApplied();
			CurrentState.FlightPlan.ProcessInstructionString(null, "X;" + _GetInitialPointString() + ";" + directToInstructionString + additionalStr, null, false, true);
			UI.Instance.CloseSearchResultsView();

			DirectTo_AfterApplied(lastAlt);

            // The chart is captured only in the missed-fix branch, so it is re-shown only in that
            // case.
            if (chart != null)
			    Charts.Controller.PlateOverlay.ShowChart(chart, false);
            CurrentState.AviationMap.SetMapChanged("ExecuteDirectTo");
            return true;
        }

        /// <summary>
        /// Replaces the global plan with an empty one. Anything added to the previous plan is no
        /// longer reachable through CurrentState.
        /// </summary>
        public static void DirectTo_BeforeApplied()
        {
            // Reset the flight plan
	        CurrentState.FlightPlan = new FlightPlan();
	    }

		/// <summary>
		/// When the aircraft's phase is at or beyond InFlight_LowAlt in enum order and its altitude
		/// is valid, every waypoint is set to the current altitude. route[0] then becomes the
		/// in-flight origin, with that altitude as both target and expected altitude. A valid
		/// targetAlt then overrides the last waypoint's target, and route data is recomputed either
		/// way.
		/// </summary>
		public static void DirectTo_AfterApplied(Altitude targetAlt)
        {
			// if flight in progress with usable alt, set start point to last known position..
			var acFS = CurrentState.Aircraft;
			if (acFS.FlightPhase >= FlightPhases.InFlight_LowAlt && acFS.Altitude.IsValid)
			{
				var route = CurrentState.FlightPlan.Route;
				route.SetAllUniformAltitude(acFS.Altitude, false);

				var wpt = route[0];
				wpt.IsInFlightOrigin = true;
				wpt.TargetAltitude = acFS.Altitude;
				wpt.ExpectedAltitude = acFS.Altitude;
			}
			if (targetAlt.IsValid)
			{
				CurrentState.FlightPlan.Route.LastWaypoint.TargetAltitude = targetAlt;
			}
			CurrentState.FlightPlan.Route.UpdateRouteData(true);
        }

        /// <summary>
        /// Returns ";AA:" plus the airport code when the guessed departure is an airport, ";AG:"
        /// plus decimal coordinates when its location is valid, and an empty string otherwise. The
        /// leading ';' follows the "X;" prefix in ExecuteDirectTo.
        /// </summary>
        private static string _GetInitialPointString()
        {
		    string str = "";
		    Waypoint waypoint = FlightPlan.GuessDeparturePoint(CurrentState.FlightPlan.Route, CurrentState.Gps.Speed, CurrentState.PersistentState.CurrentLocation);
		    if (waypoint.Type == Waypoint.WaypointType.Airport)
		    {
                var apptinf = waypoint.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
			    str = ";AA:" + apptinf.Airport.AirportCode;
            }
		    else if (waypoint.Location.IsValid)
			    str = ";AG:" + waypoint.Location.ToDecimalString();
		    else
			    str = "";
		    return str;
        }

        /// <summary>
        /// Tags that are not a Waypoint are ignored. The first waypoint and points that cannot be
        /// landed at are left unchanged, but the change event, route update and target detection
        /// still run.
        /// </summary>
        public static void Select_ToggleLanding(Coordinate coord, System.Drawing.Point point, object tag)
        {
            Waypoint wpt = tag as Waypoint;
            if(wpt == null)
                return;
            
            if (wpt.CanLandHere && wpt != wpt.Route.FirstWaypoint)
            {
                // Toggling always clears the fly-over flag. Turning landing off also unassigns the
                // airport's procedures.
                wpt.IsFlyOverPoint = false;
                wpt.IsTakeOffLocation = !wpt.IsTakeOffLocation;
                if (!wpt.IsTakeOffLocation)
                   FlightPlan.UnAssignProcedures(wpt);
            }
            
            wpt.Route.Plan.RaiseChangedEvent(new FlightPlan.ChangeEvent(FlightPlan.ChangeEventType.Edited, wpt));
            wpt.Route.UpdateRouteData();
            CurrentState.FlightPlan.AutoDetectTarget(true);
			CurrentState.AviationMap.SetMapChanged("ToggleLanding");
        }

        /// <summary>
        /// Only airport waypoints carry loaded arrival, approach and departure procedures; for any
        /// other waypoint this method does nothing.
        /// </summary>
        public static void UnAssignProcedures(Waypoint aptWP)
        {
            var tinf = aptWP.TypeInfo as Waypoint.WaypointTypeInfo.AirportWaypointInfo;
            if (tinf != null)
            {
                _UnAssignProcedures(tinf.LoadedArrival, tinf.LoadedApproach, tinf.LoadedDeparture);
            }
        }

        /// <summary>
        /// Null entries are skipped, so an airport with only some procedures loaded unassigns just
        /// those.
        /// </summary>
        private static void _UnAssignProcedures(params ArincDB.ILoadedProcedure[] procs)
        {
            foreach (var p in procs)
            {
                if (p != null)
                    p.UnAssign("List");
            }
        }


		/// <summary>
		/// Merges nearby objects with nearby airports and adds one menu item per airport, navaid or
		/// fix, each with an append or insert handler. It then adds the closest selected custom
		/// location, if there is one, and always ends with a raw lat/lon entry. Other result types
		/// stay in the list but get no item.
		/// </summary>
		public static void Select_AddWaypoint(Coordinate coord, System.Drawing.Point point, bool appendToEnd)
        {
			// Get all the nearby objects
			NavDB.GeoSearchable.ResultsList list = NavDB.Find.ObjectsByLocation(coord, PixelCount.Standard, 6, true, true, false, true);

			// Get all the airports
			List<Airport.SearchResult> airports = NavDB.Find.AirportsByLocationWithExtension(coord, PixelCount.Standard, 7, true);
			
			// Add any airports that aren't already in the list
			foreach (var searchResult in airports)
			{
				// Duplicates are judged by ObjectName alone, with a linear scan of the list for
				// each airport.
				bool isDup = false;
				foreach (NavDB.GeoSearchable geoSearchable in list)
				{
					if (geoSearchable.ObjectName == searchResult.ObjectName)
					{
						isDup = true;
						break;
					}
				}
				if (!isDup)
				{
					list.Add(searchResult);
				}
			}

            var pop = new PopupMenu((appendToEnd ? "Add":"Insert")+" Waypoint Options", coord, point, CurrentState.AppForm);

			foreach (NavDB.GeoSearchable geoDB in list)
			{
				if (geoDB is Airport.SearchResult)
				{
                    // Airport items carry result.Airport as their tag, while navaid and fix items
                    // carry the search result itself; each menu handler has to expect the matching
                    // type.
                    Airport.SearchResult result = (Airport.SearchResult)geoDB;
                    if (appendToEnd)
						pop.AddItem(
                            "Apt: " + result.Airport.AirportCode + ", " + result.Airport.AirportName, Constants.ImagesDir + "Airport.png", result.Airport, Menu_AppendWaypointAirport, null);
                    else
						pop.AddItem(
                            "Apt: " + result.Airport.AirportCode + ", " + result.Airport.AirportName, Constants.ImagesDir + "Airport.png", result.Airport, Menu_InsertWaypointAirport, null);
                }
                else if (geoDB is NavDB.NavaidInfo.SearchResult)
				{
					NavDB.NavaidInfo.SearchResult result = (NavDB.NavaidInfo.SearchResult)geoDB;
					if (appendToEnd)
						pop.AddItem(string.Concat(result.Navaid.TypeCode, ": ", result.Navaid.FacilityId, ", ", result.Navaid.Name), Constants.ImagesDir + "VOR.png", result, Menu_AppendWaypointNavaid, null);
					else
						pop.AddItem(string.Concat(result.Navaid.TypeCode, ": ", result.Navaid.FacilityId, ", ", result.Navaid.Name), Constants.ImagesDir + "VOR.png", result, Menu_InsertWaypointNavaid, null);
				}
				else if (geoDB is NavDB.FixInfo.SearchResult)
				{
					NavDB.FixInfo.SearchResult result = (NavDB.FixInfo.SearchResult)geoDB;
					if (appendToEnd)
						pop.AddItem("Fix: " + result.Fix.FixName, "Fix", result, Menu_AppendWaypointFix, null);
					else
						pop.AddItem("Fix: " + result.Fix.FixName, "Fix", result, Menu_InsertWaypointFix, null);
				}
			}

            var custLoc = lorriRo.Data.CustomLocation.FindClosestSelected(coord);
            if (custLoc != null)
            {
                if (appendToEnd)
                    pop.AddItem(
                            "'" + custLoc.Name + "'", Constants.ImagesDir + "CustomLocation.png", custLoc, Menu_AppendCustomWaypoint, null);
                else
                    pop.AddItem(
                            "'" + custLoc.Name + "'", Constants.ImagesDir + "CustomLocation.png", custLoc, Menu_InsertCustomWaypoint, null);

            }
			if (appendToEnd)
				pop.AddItem("Lat/Lon: " + coord.ToSmallString(), Constants.ImagesDir + "AddWaypoint.png", coord, Menu_AppendWaypointGeoPoint, null);
			else
				pop.AddItem("Lat/Lon: " + coord.ToSmallString(), Constants.ImagesDir + "InsertWaypoint.png", coord, Menu_InsertWaypointGeoPoint, null);


			// The cancel text is set on the popup's form directly before showing it.
			pop._form.CancelButtonText = "Cancel";
			pop.Show();
        }

		/// <summary>
		/// Opens the plate browser on the chart's own airport and chart type, selecting that chart.
		/// </summary>
		private static void _SelectShowPlateBrowser(Coordinate coord, System.Drawing.Point mouseLoc, Charts.FileSet plate)
		{
			UI.Instance.ShowPlateBrowser(plate.Airport, plate.ChartType, plate, false, false);
		}

        public static void ShowFlightPlanningOptions(System.Drawing.Point mouseLoc, object item, bool isOnRouteLine, Coordinate coord, Airport.Header airport, Marker marker, bool isCoordOnly, bool isQuickMenu) 
        { 
            // Forwards to the full overload with Coordinate.Null as the extra final argument.
            ShowFlightPlanningOptions(mouseLoc, item, isOnRouteLine, coord, airport, marker, isCoordOnly, isQuickMenu, Coordinate.Null); 
        }	
	}	
}
