/*
 * Turns a flight plan's route into three forms: a map-search deep link, the plan's own line-based
 * .ifp file, and a compact instruction string of ';'-separated "CODE:data" records. Saving always
 * writes the active-plan file, and writes the named file only for plans kept in the list. Loading
 * reads the header lines and then replays the stored instruction string through
 * ProcessInstructions, which rebuilds Route one waypoint at a time. _ToSaveString and
 * _ProcessInstructionElement must stay symmetric over the same code constants. The static fields
 * s_CurrentAirway, _prevAltitude and s_PlatesSB are shared by all instances and reset at the start
 * of each pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml.Serialization;

using lorriRo.Application;
using lorriRo.Licensing;
using lorriRo.Updating;

using Time = lorriRo.Time;

namespace lorriRo
{
	[XmlRootAttribute]
	public partial class FlightPlan
	{
		public static readonly bool IsOnlineFilingSupported = true;

		/// <summary>
		/// Base of the search deep link; the waypoint tokens built below are appended after "q=".
		/// </summary>
		const string FPDeepLinkURL = "foreflightmobile://maps/search?q=";
		const string FF_Separator = "+";
		/// <summary>
		/// Last altitude written into the link, so an altitude token is emitted only when it
		/// changes; shared by every plan and reset at the start of each conversion.
		/// </summary>
		static Altitude _prevAltitude;

		/// <summary>
		/// Returns null for an empty route. Otherwise each non-pseudo waypoint in order adds a
		/// token, joined by '+', with an "/Fnnn" altitude suffix after a waypoint whose expected
		/// altitude differs from the previous one. Example: a takeoff airport, a fix expected at
		/// 4,460 ft, then a landing airport gives "AAAA+FIX/F045+BBBB". If an exception is thrown,
		/// it is logged and the link is built from the tokens appended so far.
		/// </summary>
		public static string ConvertToForeFlightURL(FlightPlan fp)
		{
			if (fp.Route.Count == 0)
				return null;

			// Reset per call so the first valid altitude of this route is always written.
			_prevAltitude = Altitude.Null;
			StringBuilder sb = new StringBuilder();
			try
			{
				foreach (Waypoint wp in fp.Route)
				{
					if (!wp.IsPseudoWaypoint)
						FF_AppendWaypoint(sb, wp);
				}

				AircraftProfile currProfile = AircraftProfile.Current;
			}
			catch(Exception ex)
			{
				Log.Warn("ConvertToForeFlightURL(): fp='{0}', ex: {1}", fp, ex.Message);
			}

			// The prefix is added only here, so FF_MaybeSeparator sees just the tokens and never
			// puts a '+' straight after "q=".
			return FPDeepLinkURL + sb.ToString();
		}
		private static void FF_AppendWaypoint(StringBuilder sb, Waypoint wp)
		{
			// Unknown types fall through to the Geo case and are written as coordinates; Custom
			// waypoints add no token.
			switch (wp.Type)
			{
				default:
				case Waypoint.WaypointType.Geo:
					FF_AppendLatLon(sb, wp);
					break;

				case Waypoint.WaypointType.Airport:
					FF_AppendAirport(sb, wp);
					break;
				case Waypoint.WaypointType.Fix:
					FF_AppendFix(sb, wp);
					break;
				case Waypoint.WaypointType.Navaid:
					FF_AppendNavAid(sb, wp);
					break;
				case Waypoint.WaypointType.Custom:
					break;
			}

			// No altitude is written after the last real waypoint, the landing point or the
			// takeoff location, so a departure airport never carries an "/F" suffix.
			if (wp.NextRealWaypoint != null && !wp.IsLanding && !wp.IsTakeOffLocation)
			{
				Altitude expectedALT = wp.ExpectedAltitude;
				if (expectedALT.IsValid && expectedALT != _prevAltitude)
				{
					FF_AppendAltitudeChange(sb, expectedALT);
					_prevAltitude = expectedALT;
				}
			}
		}
		private static void FF_AppendAltitudeChange(StringBuilder sb, Altitude newAltitude)
		{
			if (newAltitude == Altitude.Null)
				return;

			// Integer rounding to the nearest hundred feet: 8,249 ft gives (8249+50)/100 = 82, and
			// 8,250 ft gives 83.
			int hundreds = (newAltitude.Feet + 50) / 100;   // Round to nearest hundred
			// Padding to three digits turns 45 into "/F045"; values of 1,000 or more hundreds
			// simply get more digits.
			string str = "/F" + hundreds.ToString("000");   // Minimum of 3 digits -  '/F082'
			sb.Append(str);
		}
		private static void FF_AppendAirport(StringBuilder sb, Waypoint wp)
		{
			// An airport whose header is not valid adds nothing, including no separator.
			Airport.Header header = wp.GetAssociatedAirport(false);
			if (!header.IsValid)
				return;

			FF_MaybeSeparator(sb);
			sb.Append(header.MoreInfo.ICAO_Code);
		}
		private static void FF_AppendNavAid(StringBuilder sb, Waypoint wp)
		{
			// A navaid whose type info is not navaid info adds no token; the mismatch is logged as
			// a coding error.
			Waypoint.WaypointTypeInfo.NavaidWaypointInfo typeInfo = wp.TypeInfo as Waypoint.WaypointTypeInfo.NavaidWaypointInfo;
			if (typeInfo != null)
			{
				FF_MaybeSeparator(sb);
				sb.Append(typeInfo._navaidName);
			}
			else
			{
				Log.CodingError("FF Append NavAid failed: {0}", wp);
			}
		}
		private static void FF_AppendFix(StringBuilder sb, Waypoint wp)
		{
			// Same guard as for navaids: a fix with the wrong type info is logged and skipped.
			Waypoint.WaypointTypeInfo.FixWaypointInfo typeInfo = wp.TypeInfo as Waypoint.WaypointTypeInfo.FixWaypointInfo;
			if (typeInfo != null)
			{
				FF_MaybeSeparator(sb);
				sb.Append(typeInfo.Fix.FixName);
			}
			else
			{
				Log.CodingError("FF Append Fix failed: {0}", wp);
			}
		}
		private static void FF_AppendItem(StringBuilder sb, string name)
		{
			FF_MaybeSeparator(sb);
			sb.Append(name);
		}
		private static void FF_AppendLatLon(StringBuilder sb, Waypoint wp)
		{
			FF_MaybeSeparator(sb);

			// Both halves use the "00" format and are joined with no separator to form one
			// coordinate token.
			string latString = wp.Location.ToLatDmsString(@"00", false);
			string lonString = wp.Location.ToLonDmsString(@"00", false);
			string ll = latString + lonString;
			sb.Append(ll);
		}
		private static void FF_MaybeSeparator(StringBuilder sb)
		{
			// Adds '+' only between tokens, never before the first.
			if (sb.Length > 0)
				sb.Append(FF_Separator);
		}


		private static	string		s_activeSavePath;
		/// <summary>
		/// Built lazily on first read from Constants.UserDir and then cached for the process.
		/// </summary>
		public static	string		ActiveSavePath												{ get { if (s_activeSavePath == null) { s_activeSavePath = Constants.UserDir + @"ActiveFlightPlan.ifp"; } return s_activeSavePath; } }

		public const	string		FileExtension			= ".ifp";
		public static string		SaveFolder													{ get { return AppLogic.FlightPlanDir; } }


		/// <summary>
		/// Returns what TryDeleteFile reports for the name after it has been resolved through
		/// GetPathForName.
		/// </summary>
		public static bool DeletePlanByName(string name)
		{
			return Utilities.Paths.TryDeleteFile(GetPathForName(name), true);
		}
		/// <summary>
		/// A name that already starts with SaveFolder is taken as a full path; any other name
		/// becomes SaveFolder + name + ".ifp". Example: "Trip" resolves to SaveFolder + "Trip.ifp".
		/// </summary>
		public static string GetPathForName(string name)
		{
			if (name != null && name.StartsWith(SaveFolder))
				return name;

			return SaveFolder + name + FileExtension;
		}
		public static bool FindByName(string name)
		{
			return Utilities.Paths.FileExists(GetPathForName(name));
		}
		/// <summary>
		/// The plan is saved under the new name before the old file is removed, and the old file is
		/// deleted only if the new file is then found. A failed save therefore keeps the old copy,
		/// and saving under the same name deletes nothing.
		/// </summary>
		public void SaveAs(string newName)
		{
			string oldName = this.Name;
			this.Name = newName;
			Save();
			if (newName != oldName && FindByName(newName))
				DeletePlanByName(oldName);
		}
		public void Save()
		{
			// While device sync is transferring flight plans, a listed plan retries once a second
			// until sync ends.
			if (IsSavedToList && DeviceSynch.IsSyncingFlightPlans)
			{
				Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), Save);
				return;
			}

			// The active-plan file is written for every plan. The named copy and the sync upload
			// happen only for listed plans with at least one waypoint.
			SaveActive();
			if (this.IsSavedToList && this.Route.Count > 0)
			{
				string path = SaveFolder + Name + FileExtension;
				_SaveToPath(path);
				CurrentState.App.RequestDeviceSyncUpload();
			}
		}
		public void SaveActive()
		{
			// Skipped while instructions are being replayed, because the route is only partly
			// rebuilt then; ProcessInstructionString saves afterwards.
			if (IsProcessingInstructions)
				return;

			// The write is moved onto the main thread by rescheduling this same method for the
			// next tick.
			if (!CurrentState.IsMainThread)
			{
				Platform.Instance.ExecuteOnNextTick(SaveActive);
				return;
			}

			_SaveToPath(ActiveSavePath);
		}
		void _SaveToPath(string path)
		{
			StreamWriter writer = null;
			try
			{
				// The file is truncated, not appended to. SaveToStream closes the writer; a
				// failure to open or write is only logged.
				writer = new StreamWriter(path, false);
				this.SaveToStream(writer);
			}
			catch (Exception ex)
			{
				Log.Error("FlightPlan._SaveToPath() - failed: {0}, {1}", path, ex);
			}
		}
		public bool CheckForUnsavedChanges()
		{
			// A plan that is not in the list always counts as unsaved.
			if (!IsSavedToList)
				return true;

			try
			{
				string fpPath = SaveFolder + this.Name + FileExtension;
				if (!File.Exists(fpPath))
					return true;

				// The current plan is serialized in memory and compared as whole text with the
				// file. A file written in an older format version, or with a different departure
				// time, therefore counts as changed.
				string savedFP = File.ReadAllText(fpPath);
				StringBuilder sb = new StringBuilder();
				StringWriter writer = new StringWriter(sb);
				this.SaveToStream(writer);
				// Read from the StringBuilder directly, because SaveToStream has already closed
				// the StringWriter.
				string _currFP = sb.ToString();
				if (savedFP == _currFP)
					return false;

				return true;
			}
			catch (Exception ex)
			{
				Log.Error("FP.CheckForUnsavedChanges() - failed: {0}, {1}", this, ex);
				// Errors while reading count as "no unsaved changes".
				return false;
			}
		}
		/// <summary>
		/// Writes, in order, one line each: format version, name, departure ticks, saved-to-list
		/// flag, IFR flag, exclude-winds flag, instruction string, and plates data. LoadFromStream
		/// reads the lines back in this order. The writer passed in is always closed and disposed,
		/// so callers must not reuse it.
		/// </summary>
		public void SaveToStream(TextWriter writer)
		{
			// The cached instruction string is cleared and the DataString getter read again, so
			// the current route is serialized rather than a stale cached copy.
			_ClearDataString();
			_ = this.DataString;
			try
			{
				// The plan is marked current-format as it is written, and that number becomes the
				// file's first line.
				this.FormatVersion = CurrentFormatVersion;
				writer.WriteLine(this.FormatVersion.ToString());
				writer.WriteLine(this.Name);
				writer.WriteLine(this.DepartureTimeUTC.Ticks.ToString());
				writer.WriteLine(this.IsSavedToList);
				writer.WriteLine(this.IsIFR.ToString());
				writer.WriteLine(this.ExcludeWinds.ToString());
				writer.WriteLine(this.DataString);
				writer.WriteLine(this.PlatesData);
				writer.Close();
			}
			catch (Exception ex)
			{
				Log.Error("FlightPlan failed to Save(): {0}, {1}", this.DataString, ex);
			}
			finally
			{
				if (writer != null)
				{
					writer.Close();
					writer.Dispose();
				}
			}
		}

		static bool s_IsFirstLoad = true;
		public static FlightPlan LoadActive()
		{
			// The first call per process makes sure the plan folder exists and runs the migration
			// from the old list format before any plan is read.
			if (s_IsFirstLoad)
			{
				Utilities.Paths.EnsureDirectoryExists(lorriRo.Application.AppLogic.FlightPlanDir);
				s_IsFirstLoad = false;

				lorriRo.FlightPlan.FlightPlanList.MigrateFromOldFormat2();
			}

			FlightPlan fp = _LoadFromPath(ActiveSavePath);
			if (fp == null)
			{
				// A null result while the active file still exists is treated as corruption, and
				// the file is deleted so the next start does not fail on it again.
				if (Utilities.Paths.FileExists(ActiveSavePath))
				{
					Log.Error("Flight Plan appears corrupt, so deleting it: {0}", ActiveSavePath);
					Utilities.Paths.TryDeleteFile(ActiveSavePath);
				}
			}
			else
			{
				// The route is registered as the current route before the stored instructions are
				// replayed into it.
				WaypointList.CurrentFlightPlanRoute = fp.Route;
				string tempDataString = fp._dataString;
				fp.ApplyDataString(true, false);
			}

			return fp;
		}
/// <summary>
/// Looked up by plan name when LoadByName is called with allowCache.
/// </summary>
public static System.Collections.Generic.Dictionary<string, FlightPlan> Cache = new System.Collections.Generic.Dictionary<string, FlightPlan>();
		/// <summary>
		/// Tries, in order: the cache (if allowed), the .ifp file for the name, then the name as a
		/// .gpx, .kml or .fpl file, either as given or under SaveFolder. Example: "route.gpx" first
		/// resolves to SaveFolder + "route.gpx.ifp", which does not exist, so the fallback finds
		/// and imports SaveFolder + "route.gpx". Returns null if nothing loads.
		/// </summary>
		public static FlightPlan	LoadByName(string fpName, bool allowCache)
		{
			FlightPlan fp;
			if (allowCache && Cache.TryGetValue(fpName, out fp))
			{
				return fp;
			}

			string path = GetPathForName(fpName);
			fp = _LoadFromPath(path);
			// A plan from an older format version has its instructions replayed and is written
			// straight back to the same path in the current format.
			if (fp != null && fp.FormatVersion < CurrentFormatVersion)
			{
				WaypointList.CurrentFlightPlanRoute = fp.Route;
				string tempDataString = fp._dataString;
				fp.ApplyDataString(true, false);

Log.Warn("FlightPlan._LoadFromPath() - founded old format -- updating to new: {0}, {1}", fp.FormatVersion, fp.Name);
				fp._SaveToPath(path);
			}

			try
			{
				if (fp == null && fpName != null)
				{
					string fullPath = fpName;
					if (!Utilities.Paths.FileExists(fullPath) && !fullPath.StartsWith(SaveFolder))
						fullPath = SaveFolder + fullPath;
					if (Utilities.Paths.FileExists(fullPath))
					{
						FileInfo fi = new FileInfo(fullPath);
						// The extension is lowercased, so ".GPX" matches as well.
						if (fi.Extension.ToLower() == ".gpx")
						{
							fp = LoadFromGpxFile(fi.FullName);
						}
						else if (fi.Extension.ToLower() == ".kml")
						{
							fp = LoadFromKmlFile(fi.FullName);
						}
						else if (fi.Extension.ToLower() == ".fpl")
						{
							fp = FPL.Conversion.LoadFplToFlightPlan(fi.FullName);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("FlightPlan.LoadByName() - failed: {0}, {1}", fpName, ex.Message);
			}

			return fp;
		}

		/// <summary>Loads a flight plan from an explicit file.</summary>
		/// <param name="path">The path.</param>
		private static FlightPlan _LoadFromPath(string path)
		{
			// Only existing files ending in ".ifp" (checked case-insensitively) are read; anything
			// else gives null, which LoadByName uses to try its import formats.
			if (path == null || !Utilities.Paths.FileExists(path))
				return null;

			if (!path.ToLower().EndsWith(FileExtension))
				return null;
			
			StreamReader reader = null;
			try
			{
				reader = new StreamReader(path);
				return LoadFromStream(reader);
			}
			catch (Exception ex)
			{
				Log.Error("FlightPlan._LoadFromPath() - failed: {0}, {1}", path, ex);
				// A read failure gives an empty plan rather than null.
				return new FlightPlan();
			}
			finally
			{
				if (reader != null)
					reader.Close();
			}
		}
		/// <summary>
		/// Shared scratch buffer for the plates lines; it is emptied before and after each use.
		/// </summary>
		static StringBuilder s_PlatesSB = new StringBuilder();
		/// <summary>
		/// Reads the header lines written by SaveToStream and stores the instruction string in
		/// DataString without replaying it; callers run ApplyDataString afterwards. A file from a
		/// newer format version shows a modal message and returns an empty plan. The reader is
		/// always closed and disposed.
		/// </summary>
		public static FlightPlan LoadFromStream(StreamReader reader)
		{
			FlightPlan result = new FlightPlan();
			try
			{
				int formatVersion = -1;
				// If the first line does not parse, formatVersion stays -1. Such a file is read
				// with the oldest layout: no ticks line and no extra line.
				Utilities.TryParse(reader.ReadLine(), ref formatVersion);
				if (formatVersion > CurrentFormatVersion)
				{
					Log.Error("Flight Plan Format Version is from a newer version.  Please upgrade this device to the latest version of iFly.  Not compatible.: {0}", formatVersion);
					iMessageBox.ShowModal(null, "This flight plan is from a newer version of iFly EFB.  You will need to upgrade to the latest version of iFly EFB to load this flight plan.", "Flight Plan Version Incompatible", iMessageBox.Buttons.OK);
					return result;
				}

				result.FormatVersion = formatVersion;
				result.Name = reader.ReadLine();
				// The departure-ticks line exists only from format version 1005 on; older files go
				// straight to the flags.
				if (formatVersion >= 1005)		// Changed: use ticks.
				{
					long departureTimeTicks = 0;
					Utilities.TryParse(reader.ReadLine(), ref departureTimeTicks);
					if (departureTimeTicks <= 0)		// DepartureTime still Null ....
					{
						// With no stored time, the departure is set to 15 minutes from now and
						// passed through RoundDateTimeTo15Min.
						String tag = "FPLoad.LoadFromStream-SetDefault";
						DateTime depTime = DateTime.UtcNow;
						depTime = Utilities.RoundDateTimeTo15Min(tag, depTime.AddMinutes(15));
						departureTimeTicks = depTime.Ticks;
					}

					result.DepartureTimeUtcTicks = departureTimeTicks;
				}
				Utilities.TryParse(reader.ReadLine(), ref result.IsSavedToList);
				Utilities.TryParse(reader.ReadLine(), ref result.IsIFR);

				bool excludeWinds = true;
				Utilities.TryParse(reader.ReadLine(), ref excludeWinds);
				result.ExcludeWinds = excludeWinds;

				// Versions 1004 and 1005 have one more line before the instruction string, which
				// is read and discarded.
				if (formatVersion >= 1004 && formatVersion <= 1005)
				{
					/*Unused*/reader.ReadLine();
				}

				result.DataString = reader.ReadLine();
				// A "-" line is a placeholder: the instruction string is on the next line.
				if (result.DataString == "-")
					result.DataString = reader.ReadLine();

				s_PlatesSB.Length = 0;
				string plateData = reader.ReadLine();
				// Plates data is every remaining line up to the first empty line or the end of the
				// file (ReadLine returns null), kept with line breaks.
				while (!string.IsNullOrEmpty(plateData))
				{
					s_PlatesSB.AppendLine(plateData);
					plateData = reader.ReadLine();
				}
                result.PlatesData = s_PlatesSB.ToString();
				s_PlatesSB.Length = 0;

				reader.Close();
			}
			catch (Exception ex)
			{
				Log.Error("FlightPlan failed to LoadFromPath(): {0}", ex);
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
					reader.Dispose();
				}
			}

			return result;
		}

		/// <summary>
		/// Rebuilds Route from the stored instruction string. The stashed _dataString is preferred,
		/// then the DataString property, then "" so the replay always gets a string. Pinned plates
		/// whose procedure did not load again are then removed.
		/// </summary>
		public void ApplyDataString(bool loadProcedures, bool ensureAltitude)
		{
			_forceImmediateRouteDetection = true;

			if (_dataString == null)	// ie if data string was not being stashed...
			{
				_dataString = this.DataString;
				if (_dataString == null)
					_dataString = "";
			}
			string tempDataString = _dataString;

			IsInitialized = true;
			this.Route.Clear();
			ProcessInstructionString(null, tempDataString, null, loadProcedures, ensureAltitude);
			// With ensureAltitude the replay's own update path handles route data, so the update
			// is done here only when it is off.
			if (!ensureAltitude)
				this.Route.UpdateRouteData();

			// Runs backwards so RemoveAt does not shift entries that have not been checked yet.
			for (int i = PinnedPlates.Count - 1; i >= 0; --i)
			{
				Charts.FileSet chart = PinnedPlates[i];
				if (!IsProcedureLoaded(chart, false))
					PinnedPlates.RemoveAt(i);
			}
		}
		/// <summary>
		/// Replaces the route with the search results in their order and skips any result that
		/// yields no waypoint. An empty result list leaves the route untouched.
		/// </summary>
		public void LoadFromSearchResults(NavDB.GeoSearchable.ResultsList selectedObjects, bool setDefaultAltitude = true)
		{
			if (selectedObjects.Count > 0)
			{
				this.Route.Clear();
				int insertt_idx = 0;
				List<Waypoint> airwayInsertWaypoints = new List<Waypoint>();
				try
				{
					this.Route.IsLoadingInProgress = true;
					foreach (NavDB.GeoSearchable result in selectedObjects)
					{
						Waypoint wp = SelectedObjectToWaypoint(this.Route, result);
						if (wp != null)
						{
							if (wp.AirwayOwner != null)
								airwayInsertWaypoints.Add(wp);
							// Airway waypoints are first inserted like any other, so that each
							// gets an Index in the route.
							this.Route.Insert(insertt_idx, wp);
							insertt_idx++;
						}
					}
					// Second pass: take-off endpoints are removed, the entry just before each
					// airway waypoint's Index is removed, and the airway is loaded at that index.
					// insertIdx is passed by ref to the airway's loader.
					foreach (Waypoint wp in airwayInsertWaypoints)
					{
						this.Route._RemoveTakeOffEndPoints(false);
						int insertIdx = wp.Index - 1;
						this.Route.RemoveAt(insertIdx);
						wp.AirwayOwner.LoadToFlightPlan(ref insertIdx, setDefaultAltitude);
					}

					// Without a GPS fix and while on the ground, the stored current location moves
					// to the first waypoint.
					if (!FlightPhaseManager.Instance.IsInFlight && !GPS.Instance.HasFix && this.Route.Count > 0)
						CurrentState.PersistentState.CurrentLocation = this.Route[0].Location;
				}
				finally
				{
					// Runs even if conversion throws: loading is always ended, and a last waypoint
					// that can be landed at is marked as the take-off location.
					this.Route.IsLoadingInProgress = false;
					Waypoint lastWP = this.Route.LastWaypoint;
					if (lastWP != null && lastWP.CanLandHere)
						lastWP.IsTakeOffLocation = true;
				}
			}
		}

		[XmlIgnore]	// public; for threading debug
		public bool IsProcessingInstructions { get; private set; }
		public void ProcessInstructionString(FPDef fpdef, bool loadProcedures, bool ensureAltitude = true)
		{
			ProcessInstructionString(fpdef.FlightPlanName, fpdef.FlightPlanDataString, fpdef.FlightPlanPlatesData, loadProcedures, ensureAltitude);
		}
		/// <summary>
		/// While IsProcessingInstructions is true, SaveActive does nothing. The flag is cleared in
		/// finally, and then route data is updated and the plan saved. Without a rendered map
		/// screen this is deferred to the next tick. Otherwise route data is updated here unless
		/// ReloadProcedures has already done it (procedures changed and ensureAltitude set), and
		/// the plan is saved only if procedures changed.
		/// </summary>
		public void ProcessInstructionString(string name, string flightPlanInstruction, string platesData, bool loadProcedures, bool ensureAltitude = true)
		{
			bool hasProcedureChanged = false;
			try
			{
				this.IsProcessingInstructions = true;
				// A null platesData keeps the current PlatesData.
				if (platesData != null)
					this.PlatesData = platesData;
				_ProcessInstructionString(name, flightPlanInstruction);
				Route.SetCorrectIndices();

				// When altitudes are not being ensured and the replayed route has no altitudes at
				// all, the plan is flagged to ignore altitudes.
				if (!ensureAltitude && this.Route.AreAllAltitudesNull())
					SetIgnoreAllAtitudesIfDefault(true);

				if (loadProcedures)
					hasProcedureChanged = ReloadProcedures(ensureAltitude);
			}
			finally
			{
				this.IsProcessingInstructions = false;
				if (AviationMap.Instance.RenderScreenCount == 0)
					Platform.Instance.ExecuteOnNextTick(_OnProcessInstructionString);
				else
				{
					if (!hasProcedureChanged || !ensureAltitude)
						Route.UpdateRouteData();

					if (hasProcedureChanged)
						SaveActive();
				}
			}
		}
		void _OnProcessInstructionString()
		{
			Route.UpdateRouteData();
			SaveActive();
		}

		public bool ReloadProcedures()
		{
			return this.ReloadProcedures(true);
		}
		/// <summary>
		/// Loads again the procedure path of each pinned plate that is still marked loaded and
		/// whose airport is in the route, and returns true if any loaded. A missing airport,
		/// procedure, path ID or path set, or a plate that cannot be loaded, skips that plate
		/// without error. Refused entirely when License.Modes.GarbeTro is enabled.
		/// </summary>
		public bool ReloadProcedures(bool ensureAltitude)
		{
			if (License.Modes.GarbeTro.IsEnabled)
			{
				Log.WarnLimited("Northfield - refused to Load Procedures.");
				return false;
			}

			List<ArincDB.ILoadedProcedure> newProcedures = new List<ArincDB.ILoadedProcedure>(6);
			if (_pinnedPlates.Count > 0)
			{
				for (int i = PinnedPlates.Count - 1; i >= 0; i--)
				{
					Charts.FileSet chart = PinnedPlates[i];
					if (!chart.IsProcedureLoaded(this) || this.FindAirportWaypoint(chart.AirportCode) == null)
						continue;

					ArincDB.AirportProcedures procedures = ArincDB.Instance.GetProceduresForChartAirport(chart, this);
					if (procedures == null)
						continue;
					ArincDB.IProcedure trueProc = procedures.GetProcedureForChartByName(chart);
					if (trueProc == null)
						continue;
					if (!this.CanProcedureBeLoaded(trueProc.Plate, true))
						continue;

					string pathID = chart.GetLoadedPathID(this);
					if (pathID == null)
						continue;

					ArincDB.IProcedurePathSet pathSet = trueProc.GetPath(pathID);
					if (pathSet == null)
						continue;

					ArincDB.ILoadedProcedure proc = pathSet.LoadToFlightPlan(this);
					if (proc != null)
						newProcedures.Add(proc);
				}
			}

			// The order matters: positions first, then altitudes, then each procedure's completion
			// step (which can add or remove points), then zig-zag removal over the final set of
			// points.
			if (ensureAltitude && newProcedures.Count > 0)
			{
				// Before we do anything else, recalculate lat/lons (required for proper merge behavior)
				this.Route.UpdateRouteData();

				// Do height analysis before running "OnLoadingComplete"
				this.EnsureReasonableAltitude(true);

				// Proc OnLoadingComplete may change numbers of routepoints (remove EndPoints, add RTA/TAA pts, etc)
				foreach (ArincDB.ILoadedProcedure proc in newProcedures)
					proc.OnLoadingComplete(this);

				this.RemoveVerticalZigZags();

				this.Route.DoFullAnalysisNextTime = true;
			}

			// Runs whether or not anything was loaded.
			this.Route.RemoveUnnecessaryTargetAltitudes(false);
			return newProcedures.Count > 0;
		}
		void _ProcessInstructionString(string name, string flightPlanInstruction)
		{
			if (name != null)
				this.Name = name;

			ProcessInstructions(flightPlanInstruction);
		}

		/// <summary>
		/// Each ';'-separated record is split at ':' into a code and data, and only the first two
		/// pieces are used. A record without ':' is passed with empty data. Change events are held
		/// back during the loop and replaced by one BatchChange event, which is raised and followed
		/// by UpdateLineStyles even if a record throws.
		/// </summary>
		public void ProcessInstructions(string flightPlanInstruction)
		{
			try
			{
				this.Route.IsLoadingInProgress = true;
				_suspendChangedEvent = true;
				// The airway context is cleared so an airway left open by an earlier pass cannot
				// capture these waypoints.
				s_CurrentAirway = null;
				foreach (string element in flightPlanInstruction.Split(instructionSplitter))
				{
					if (element.Contains(element_Sep))
					{
						string[] bits = element.Split(element_Sep);
						ProcessInstructionElement(bits[0], bits[1]);
					}
					else
					{
						ProcessInstructionElement(element, "");
					}
				}
				_suspendChangedEvent = false;
			}
			catch (Exception ex)
			{
				Log.Error("FlightPlan.ProcessInstructionString() - exception thrown: {0}, {1}", flightPlanInstruction, ex);
			}
			finally
			{
				this.Route.IsLoadingInProgress = false;
			}

			RaiseChangedEvent(new ChangeEvent(ChangeEventType.BatchChange, null));
			UpdateLineStyles();
		}
		/// <summary>
		/// Strips an optional "n-" leg-number prefix and stamps it on the resulting waypoint.
		/// Example: the record "4-AF:NAME" arrives as element "4-AF" and data "NAME"; dashIndex is
		/// 1, so leg number 4 is parsed and "AF" is dispatched. The prefix must be a number that
		/// fits a ushort, otherwise ushort.Parse throws.
		/// </summary>
		public Waypoint ProcessInstructionElement(string element, string additionalData)
		{
			ushort procedureElementLegNum = 0;
			int dashIndex = element.IndexOf('-');
			if (dashIndex > 0 && element.Length > dashIndex + 1)
			{
				procedureElementLegNum = ushort.Parse(element.Substring(0, dashIndex));
				element = element.Substring(dashIndex + 1);
			}

			Waypoint wpAdded = _ProcessInstructionElement(element, additionalData);
			if (wpAdded != null && procedureElementLegNum > 0)
				wpAdded.ProcedureElementSeqNumber = procedureElementLegNum;

			return wpAdded;
		}
		/// <summary>
		/// Maps each instruction code to its handler. Most add a waypoint and return it; codes that
		/// only change state return null. Codes starting with "A" append a waypoint and codes
		/// starting with "I" call the same handlers with false. An empty element with empty data,
		/// as left after a trailing ';', is ignored without logging.
		/// </summary>
		Waypoint _ProcessInstructionElement(string element, string additionalData)
		{
			switch (element)
			{
				case IFR_SaveStringPrefix:
					this.IsIFR = true;
					return null;

				case _SS_AddSegment_ProcedureAltitude_:	// "PP"
					return ProcessProcedurePointInstruction(additionalData);

				case _SS_AddSegment_DirectTo:			// "D2"
					return ProcessAddInsertionInstruction(additionalData, true/*allowMerging*/, true/*makeDirectToInstance*/);

				case _SS_AddSegment_RealPlan_:			// "RP"
				case _SS_AddSegment_BackupRoute_:		// "BR"
					return ProcessAddInsertionInstruction(additionalData, true/*allowMerging*/, false/*makeDirectToInstance*/);

				case _SS_ClearFlightPlan:			// "X"
					return this.ClearFlightPlan();
				case _SS_AddAirportLandingRun:		// "AA"
					return ProcessAddAirportLandingInstruction(additionalData, true/*forTakeoff*/, false/*forRealPlan*/);
				case _SS_AddAirportLandingRun_FromRealPlan:		// "AB"
					return ProcessAddAirportLandingInstruction(additionalData, true/*forTakeoff*/, true/*forRealPlan*/);
				case _SS_AddAirportPassoverRun:		// "AP"
					return ProcessAddAirportPassoverInstruction(additionalData, true);
				case _SS_AddNavAid:					// "AN"
					return ProcessAddNavaidInstruction(additionalData, true);
				case _SS_AddNavFix:					// "AF"
					return ProcessAddFixInstruction(additionalData, true);
				case _SS_AddCustomPilotAction:		// "AC"	- obsolete
					return null;
				case _SS_AddCustomLocation:			// "AL"
					return ProcessAddCustomLocationInstruction2(additionalData, true, false);
				case _SS_AddCustomLocation_TakeOff_FromRealPlan:	// "AM"
					return ProcessAddCustomLocationInstruction2(additionalData, true, true);
				case _SS_AddNamedPoint:				// "AX"
					return ProcessAddNamedPointInstruction(additionalData, true);
				case _SS_AddAirway_Start:			// "AS"
					return this._OnAirwayStarted(additionalData);
				case _SS_AddAirway_End:				// "AE"
					return this._OnAirwayEnded(additionalData);
				case _SS_AddGeoLocation:			// "AG"
					return ProcessAddGeoPointInstruction(additionalData, true);

				case _SS_InsertNavaid:				// "IN"
					return ProcessAddNavaidInstruction(additionalData, false);
				case _SS_InsertGeoPoint:			// "IG"
					return ProcessAddGeoPointInstruction(additionalData, false);
				case _SS_InsertFix:					// "IF"
					return ProcessAddFixInstruction(additionalData, false);

				case _SS_UserName_:					// "NM"
					return ProcessUserNameInstruction(additionalData);

				case _SS_AddSegment_SetAltitude:	// "SA"
					return ProcessLegAltitudeInstruction(additionalData);
				case _SS_CrossingAltitude_:			// "CA"
					return ProcessCrossingAltitudeInstruction(additionalData);
				case _SS_AddSegment_SetFuelStop:	// "FS"
					return ProcessFuelInstruction();

				case "N":
					this.Name = additionalData;
					return null;

				// Expects to be nothing at all, records to be delimited by ';'
				// (but in case of hand-edited data, we can interpret as new-line delimited).
				case "\r\n":
					return null;

				default:
					if (!string.IsNullOrEmpty(element) || !string.IsNullOrEmpty(additionalData))
						Log.Error("Unrecognized ProcessInstructionElement: {0}, {1}", element, additionalData);
					return null;
			}
		}
		/// <summary>
		/// Last waypoint added by an instruction; "NM" and "AE" records refer to it.
		/// </summary>
		Waypoint _lastAddedWaypoint;

		/// <summary>
		/// Airway currently open while the save string is being parsed or written, shared by all
		/// plans.
		/// </summary>
		static ArincDB.Airway s_CurrentAirway;
		/// <summary>
		/// Data is an airway ID with an optional "-d" suffix; only the one character after the dash
		/// is read as the duplicate index. Example: "J5-2" looks up "J5" with index 2, while "J5-"
		/// (dash at the end) falls back to GetHeader with the whole text.
		/// </summary>
		Waypoint _OnAirwayStarted(string data)
		{
			ArincDB.AirwayDef.Header header;
			int headerMatchIdx = data.IndexOf('-');
			if (headerMatchIdx > 0 && headerMatchIdx < data.Length - 1)
			{
				string airwayID = data.Substring(0, headerMatchIdx);
				int dupIndex = data[headerMatchIdx + 1] - '0';
				header = ArincDB.Airway.DataFile.GetHeaderMatchIndex(airwayID, dupIndex);
			}
			else
				header = ArincDB.Airway.DataFile.GetHeader(data);
			s_CurrentAirway = new ArincDB.Airway(this, header);
			return null;
		}
		Waypoint _OnAirwayEnded(string data)
		{
			// The airway's exit is the last waypoint added before "AE"; an "AE" with no open
			// airway does nothing.
			if (s_CurrentAirway != null)
			{
				s_CurrentAirway.LastWaypoint = _lastAddedWaypoint;
				s_CurrentAirway = null;
			}

			return null;
		}
		public const string IFR_SaveStringPrefix = @"IFR";
		public string ToSaveString(int startRoutePoint, bool omitIFR = false)
		{
			return ToSaveString(this, this.Route, startRoutePoint, false, omitIFR);
		}
		/// <summary>
		/// Returns "" for a null list or if serialization throws; the exception is logged with the
		/// list count and start index.
		/// </summary>
		public static string ToSaveString(FlightPlan fp, IList<Waypoint> waypoints, int startIndex, bool includeProcedures, bool omitIFR = false)
		{
			if (waypoints == null)
				return "";

			try
			{
				return _ToSaveString(fp, waypoints, startIndex, includeProcedures, omitIFR);
			}
			catch (Exception ex)
			{
				Log.Error("FlightPlan.ToSaveString() - failed with exception: {0}, {1}, {2}, {3}", waypoints.Count, startIndex, includeProcedures, ex);
				return "";
			}
		}
		/// <summary>
		/// Emits one record per kept waypoint, in route order from startIndex. Pseudo waypoints are
		/// skipped unless they are direct-to or RealPlan points, and procedure waypoints are
		/// skipped unless includeProcedures. Example: an IFR plan with a take-off airport and then
		/// a fly-over fix gives "IFR;AA:AAAA;AF:+FIX;".
		/// </summary>
		static string _ToSaveString(FlightPlan fp, IList<Waypoint> waypoints, int startIndex, bool includeProcedures, bool omitIFR = false)
		{
			StringBuilder sb = new StringBuilder();
			s_CurrentAirway = null;

			if (!omitIFR && fp != null && fp.IsIFR)
				sb.Append(IFR_SaveStringPrefix + _SS_Delimeter);

			for (int i = startIndex; i <= waypoints.Count - 1; ++i)
			{
				Waypoint wp = waypoints[i];
				// Only direct-to and RealPlan pseudo waypoints are kept, because their own codes
				// ("D2", "RP") bring them back on load.
				if (wp.IsNonProceduralPseudoWaypoint && !wp.IsDirectToInsertion && !wp.IsRealPlanPoint)
					continue;

				if (!includeProcedures && wp.ProcedureOwner != null)
					continue;

				ArincDB.ProcedureElement procedureElement = wp.ProcedureElement;
				if (procedureElement != null)
				{
					Altitude alt = procedureElement.GetInheritedAltitude();
					// A procedure point with a dynamic location is written as
					// "PP:seq@location@altitude;" and nothing else. Each part after '@' stays
					// empty unless the user customized it, so an untouched point becomes
					// "PP:7@@;".
					if (procedureElement.HasDynamicLocation)
					{
						sb.Append(_SS_AddSegment_ProcedureAltitude_ + _SS_Separator);
						sb.Append(procedureElement.SequenceNumber.ToString());
						sb.Append(_SS_HandoffComponent_);
						if (wp.IsProceduralLocationCustomized)
							sb.Append(wp.Location.ToDecimalString());
						sb.Append(_SS_HandoffComponent_);
						if (wp.IsProceduralAltitudeCustomized)
							sb.Append(wp._TargetAltitudeSet.Feet);
						sb.Append(_SS_Delimeter);
						continue;
					}
					// Other procedure points get a "seq-" prefix that ProcessInstructionElement
					// strips off again.
					sb.Append(procedureElement.SequenceNumber.ToString() + _SS_AppendProcedureElementSequence_);
				}

				// Airway changes write "AE" for the airway being left and then "AS" for the one
				// being entered. Direct-to insertions never open or close an airway.
				if (s_CurrentAirway != wp.AirwayOwner && !wp.IsDirectToInsertion)
				{
					if (s_CurrentAirway != null)
					{
						sb.Append(_SS_AddAirway_End + _SS_Separator);
						sb.Append(s_CurrentAirway.ID.Value);
						sb.Append(_SS_Delimeter);
						s_CurrentAirway = null;
					}
					if (wp.AirwayOwner != null)
					{
						s_CurrentAirway = wp.AirwayOwner;
						sb.Append(_SS_AddAirway_Start + _SS_Separator);
						sb.Append(s_CurrentAirway.ID.Value);
						// A duplicate index is written only when it is above zero, and
						// _OnAirwayStarted reads back a single digit.
						if (s_CurrentAirway.Definition.DupIndex > 0)
							sb.Append("-" + s_CurrentAirway.Definition.DupIndex);
						sb.Append(_SS_Delimeter);
					}
				}

				// The fly-over '+' goes after the ':' and before the waypoint data.
				string flyOverPrefix = wp.IsFlyOverPoint ? _SS_SetFlyoverModifier : "";
				switch (wp.Type)
				{
					case Waypoint.WaypointType.Airport:
						if (wp.IsTakeOffLocation)
						{
							if (wp.IsRealPlanPoint)
								sb.Append(_SS_AddAirportLandingRun_FromRealPlan + _SS_Separator);
							else
								sb.Append(_SS_AddAirportLandingRun + _SS_Separator);
						}
						else
							sb.Append(_SS_AddAirportPassoverRun + _SS_Separator);
						sb.Append(flyOverPrefix);
						sb.Append(wp.ObjectCode);		//ICAO
						sb.Append(_SS_Delimeter);
						break;
					case Waypoint.WaypointType.Geo:
						if (wp.IsDirectToInsertion)
							sb.Append(_SS_AddSegment_DirectTo + _SS_Separator);
						else if (wp.IsRealPlanPoint)
							sb.Append(_SS_AddSegment_RealPlan_ + _SS_Separator);	// RP
						else
							sb.Append(_SS_AddGeoLocation + _SS_Separator);
						sb.Append(flyOverPrefix);
						sb.Append(wp.Location.ToDecimalString());
						sb.Append(_SS_Delimeter);
						break;
					case Waypoint.WaypointType.Navaid:
						sb.Append(_SS_AddNavAid + _SS_Separator);
						sb.Append(flyOverPrefix);
						sb.Append(wp.ObjectCode);		//ICAO
						sb.Append(_SS_Delimeter);
						break;
					case Waypoint.WaypointType.Fix:
						sb.Append(_SS_AddNavFix + _SS_Separator);
						sb.Append(flyOverPrefix);
						sb.Append(wp.ObjectCode);		//ICAO
						sb.Append(_SS_Delimeter);
						break;
					case Waypoint.WaypointType.Custom:
						// A custom take-off point is written as "AM:" plus the location, with no
						// fly-over prefix.
						if (wp.IsTakeOffLocation)
							sb.Append(_SS_AddCustomLocation_TakeOff_FromRealPlan + _SS_Separator);
						else
						{
							sb.Append(_SS_AddCustomLocation + _SS_Separator);
							sb.Append(flyOverPrefix);
						}
						sb.Append(wp.Location.ToDecimalString());
						sb.Append(_SS_Delimeter);
						break;
					case Waypoint.WaypointType.NamedPoint:
						sb.Append(_SS_AddNamedPoint + _SS_Separator);
						sb.Append(flyOverPrefix);
						// Named points store their display name and location joined by '@'.
						sb.Append(wp.DisplayName + @"@" + wp.Location.ToDecimalString());
						sb.Append(_SS_Delimeter);
						break;
					default:
						Log.Error("FlightPlan.ToSaveString() - called where a waypoint does not have a 'Type' defined: {0}", wp);
						break;
				}

				Altitude targetAlt = wp._TargetAltitudeSet;
				if (targetAlt.IsValid)
				{
					sb.Append(_SS_AddSegment_SetAltitude + _SS_Separator);
					// Here '+' marks an altitude for the whole leg; it is the same character as
					// the fly-over marker but appears only inside "SA" records.
					string altFormat = wp.IsTargetAltitudeForLeg ? _SS_ForLeg_Indicator : "";
					sb.Append(altFormat + targetAlt.ToString());
					sb.Append(_SS_Delimeter);
				}

				// Fuel stops are written as the fixed record "FS:+;"; ProcessFuelInstruction takes
				// no data.
				if (wp.IsFuelStop)
					sb.Append(_SS_AddSegment_SetFuelStop + _SS_Separator + _SS_SetFlyoverModifier + _SS_Delimeter);

				// The user name record follows its waypoint, because "NM" applies to the waypoint
				// added last.
				if (wp.UserName != null)
				{
					sb.Append(_SS_UserName_ + _SS_Separator);
					sb.Append(wp.UserName);
					sb.Append(_SS_Delimeter);
				}
			}
			// An airway still open at the route's end is closed too: the parser sets its exit only on "AE".
			if (s_CurrentAirway != null)
				sb.Append(_SS_AddAirway_End + _SS_Separator + s_CurrentAirway.ID.Value + _SS_Delimeter);
			// Cleared so that the next pass, parsing or saving, starts with no airway open.
			s_CurrentAirway = null;

			return sb.ToString();
		}
		public string ToSaveString(bool omitIFR = false) { return this.ToSaveString(0, omitIFR); }

		/// <summary>
		/// Must come after a waypoint-adding record; with none added yet, _lastAddedWaypoint is
		/// null and this throws.
		/// </summary>
		public Waypoint ProcessUserNameInstruction(string additionalData)
		{
			_lastAddedWaypoint.UserName = additionalData;
			return _lastAddedWaypoint;
		}

		#region Flight Phase Updated Values
		public int MaintCost;
		public int NetFuelValueGainedDollars;
		public int CostEstimateDollars;
		#endregion Flight Phase Updated Values


		bool _forceImmediateRouteDetection;

		public static Time		EarliestTimeToAcceptSharedPlan;
		public static bool		IsAutoUpdatingToSharedFlightPlanInProgress;
		public static string	SharedFlightPlanSourceDevice;
		public static List<string>		SharedPlanRejectionList = new List<string>();
		public static bool		IsAcceptingSharedPlansPaused;
		public static bool		IsSharingToOtherDevicesNow;

		bool _arePinnedPlatesSorted;
		bool _suspendChangedEvent;
		WaypointList _waypoints;
		[System.Xml.Serialization.XmlIgnore]
		public RealPlan.PathFinding.Pathway OriginalRealPlanPath;
		[System.Xml.Serialization.XmlIgnore]
		public IRoutePath ExpandedPath;
		[System.Xml.Serialization.XmlIgnore]
		public FPDef RestorePlanDef;
		[System.Xml.Serialization.XmlIgnore]
		public bool IsRestorePlanSaved;
		[System.Xml.Serialization.XmlIgnore]
		public bool IsRestoredPlanPreserved;
		[System.Xml.Serialization.XmlIgnore]
		public bool IsLoadingProcedureNow;

		string _dataString;
		string _name;

		static XmlSerializer s_Serializer;
		static Airport.Header s_LastExtendedRunwayAirport;
		static System.Drawing.Point s_ExtendRunwaysMouseLoc;

		[XmlIgnore]
		private Waypoint _wpDragged;
		[XmlIgnore]
		private string _originalRealPlanData;
		[XmlIgnore]
		private Waypoint _realPlanEditedWaypoint;
		/// <summary>
		/// Written into every saved file. Loading refuses a file with a higher version, and
		/// LoadByName rewrites a file with a lower one.
		/// </summary>
		public static int				CurrentFormatVersion								= 1018;
		[XmlElement("IsIFR")]
		public bool IsIFR;
		[XmlElement("IsSavedToList")]
		public bool IsSavedToList;
		[XmlIgnore]
		public bool IsAlternate;
		[XmlIgnore]
		public bool IsInitialized;

		Waypoint _currentTargetWaypoint;
		Waypoint _currentDepartureWaypoint;
		[XmlIgnore]
		public Waypoint LastDirectToWaypoint;
		[XmlIgnore]
		public Time LastDirectToWaypointExpiration;
		[XmlIgnore]
		public bool DisableTurnInfo;
		bool _isPlatesListDirty;
		/// <summary>
		/// Null means not yet decided; set to true when a replayed route has no altitudes at all.
		/// </summary>
		public Nullable<bool> IgnoreAllAltitudes;
		[XmlIgnore]
		public string LastSavedName;
		private FiledPlan _associatedFiledPlan;

		#region Statics
		static int	s_NextID;
		private static bool s_HasShownDisclaimer;
		#endregion Statics


		#region Constants
		const	string		element_Sep						= ":";
		/// <summary>
		/// Records are split on ';' only; line breaks inside the data are left for the "\r\n" case
		/// of the parser.
		/// </summary>
		static readonly	char[]		instructionSplitter
															= new char[] { ';' };
		/// <summary>
		/// One code per record type. Each must stay unique and must not contain ';' or ':', because
		/// those split records and fields.
		/// </summary>
		public const string _SS_ClearFlightPlan = "X";
		public const string _SS_AddAirportLandingRun = "AA";
		public const string _SS_AddAirportLandingRun_FromRealPlan = "AB";
		public const string _SS_AddAirportPassoverRun = "AP";
		public const string _SS_AddNavAid = "AN";
		public const string _SS_AddNavFix = "AF";
		public const string _SS_AddCustomPilotAction = "AC";
		public const string _SS_AddCustomLocation = "AL";
		public const string _SS_AddCustomLocation_TakeOff_FromRealPlan = "AM";
		public const string _SS_AddNamedPoint = "AX";
		public const string _SS_AddAirway_Start = "AS";
		public const string _SS_AddAirway_End = "AE";
		public const string _SS_AddGeoLocation = "AG";
		public const string _SS_InsertNavaid = "IN";
		public const string _SS_InsertGeoPoint = "IG";
		public const string _SS_InsertFix = "IF";
		public const string _SS_AddSegment_SetAltitude = "SA";
		public const string _SS_CrossingAltitude_ = "CA";
		public const string _SS_AddSegment_SetFuelStop = "FS";
		public const string _SS_AddSegment_ProcedureAltitude_ = "PP";
		public const string _SS_AddSegment_DirectTo = "D2";
		public const string _SS_AddSegment_RealPlan_ = "RP";
		public const string _SS_AddSegment_BackupRoute_ = "BR";
		public const string _SS_UserName_ = "NM";

		public const string _SS_Delimeter = ";";
		public const string _SS_Separator = ":";
		public const string _SS_ForLeg_Indicator = "+";

		public const string _SS_SetFlyoverModifier = "+";
		/// <summary>
		/// Written between a procedure sequence number and the record code; the parser splits on
		/// the first '-'.
		/// </summary>
		public const string _SS_AppendProcedureElementSequence_ = "-";

		/// <summary>
		/// Separates the sequence, location and altitude parts of a "PP" record.
		/// </summary>
		public const string _SS_HandoffComponent_ = "@";
		#endregion Constants
	}
}
