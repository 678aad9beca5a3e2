using lorriRo.Application;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;


#if true //IFLY_ADDIN
#endif


namespace lorriRo
{
    /// <summary>
    /// Holds a filed IFR/VFR flight plan, or a stub for one.
    /// </summary>
    public partial class FlightPlan
    {
        /// <summary>
        /// Holds a filed IFR/VFR flight plan.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Once saved to disk, do not change existing member definitions without bumping FormatVersion and being sure the
        /// Xml Serializer will handle it. Adding new fields is safe. Removing, renaming, or fundamentally redefining a
        /// field's encoded representation is not, because de-serialization code must handle all past FormatVersions.
        /// </para>
        /// </remarks>
        public partial class FiledPlan
        {
            #region Creation and Comparison.

            #region PlanState vars.

            public int FormatVersion = LatestFormatVersion;

            [XmlIgnore]
            public bool IsAssociationDirty { get; private set; } = true;

            FFPCompatibility _currentAssociationCompat = FFPCompatibility.TooDifferent;

            public bool IsEditable = true;

            FlightRulesType _type = FlightRulesType.VFR;

            public char FlightType = 'G';

            string _route = "";
            public int NumberAboard = 1;

            public List<string> FilingEvents = new List<string>();

            public List<string> SpecialHandlingList = new List<string>(4);

            StringBuilder _sb = new StringBuilder();

            #endregion

            #endregion

            #region Helper functions

            public static FFPCompatibility CheckCompatibility(string baseName1, string baseName2)
            {
                if (baseName1 == baseName2)
                {
                    return FFPCompatibility.ExactMatch;
                }

                if (FiledPlan.Naming.SplitFilenameBase(baseName1, out (string date, string speed, string routeEtc, string crc, string ifr) name1) &&
                    FiledPlan.Naming.SplitFilenameBase(baseName2, out (string date, string speed, string routeEtc, string crc, string ifr) name2)
                )
                {
                    if (name1.crc != name2.crc)
                    {
                        return FFPCompatibility.TooDifferent;
                    }
                    if (name1.ifr != name2.ifr)
                    {
                        return FFPCompatibility.Similar_6_DiffIFR;
                    }
                    if (name1.routeEtc != name2.routeEtc)
                    {
                        return FFPCompatibility.Similar_5_DiffRoute;
                    }
                    if (name1.speed != name2.speed)
                    {
                        var speed1 = Single.Parse(name1.speed);
                        var speed2 = Single.Parse(name2.speed);
                        return _CheckCompat_AirspeedKnots(speed1, speed2);
                    }
                    var time1 = DateTime.ParseExact(name1.date, "yyyyMMddHHmm", CultureInfo.InvariantCulture);
                    var time2 = DateTime.ParseExact(name2.date, "yyyyMMddHHmm", CultureInfo.InvariantCulture);
                    return _CheckCompat_DepartureTime(time1, time2);
                }
                return FFPCompatibility.TooDifferent;
            }

            public TimeSpan FlightDuration => TimeSpan.FromMilliseconds(FlightDurationMsec);

            public void SetDepartureTimeUTC(string reason, DateTime dtUTC)
            {
                if (DepartureTimeUTC != dtUTC)
                {
                    DepartureTimeUTCTicks = dtUTC.Ticks;
                    AssociatedPlan?.SynchTimeFromFFP_IfSimilar("FFP.SetDepartTime");
                    ClearFilenameBase("ChangedDepartTime");
                }
            }

            [XmlIgnore]
            public DateTime DepartureTimeUTC => Time.CreateDateTime(DepartureTimeUTCTicks, "FiledPlan.DepartureTimeUTC.Get");

            [XmlIgnore]
            public DateTime DepartureTimeLocal => DepartureTimeUTC.ToLocalTime();

            public void SetDepartureTimeLocal(string reason, DateTime dtLocal)
            {
                if (DepartureTimeLocal != dtLocal)
                {
                    var dtUTC = dtLocal.ToUniversalTime();
                    SetDepartureTimeUTC("SetDepartureTimeLocal", dtUTC);
                }
            }

            [XmlIgnore]
            public bool HasDepartureTime => DepartureTimeUTCTicks != 0;

            public bool DetectBriefingFailureAndNotifyUser()
            {
                string message = null;
                if (IsTooLateForBriefing)
                {
                    message = "Briefing cannot be created because departure time was more than two hours ago.";
                }
                else if (IsTooEarlyForBriefing)
                {
                    message = "Briefing cannot be created more than 25 days in advance.";
                }
                else
                {
                    return false;
                }

                iMessageBox.ShowModal(
                    parent: null,
                    $"iFly's attempt to obtain a Briefing because:\n\n  {message}\n\n" +
                        "Please rectify this issue and try again.",
                    "Briefing attempt Failed.");
                return true;
            }

            public TimeSpan GetTimeTilDeparture() => DepartureTimeLocal - Time.Now;

            public TimeSpan GetTimePastDeparture() => Time.Now - DepartureTimeLocal;

            public TimeSpan GetTimeTilArrival() => TimeSpan.FromMilliseconds(GetTimeTilDeparture().TotalMilliseconds + FlightDurationMsec);

            public DateTime GetArrivateTimeUTC() => DepartureTimeUTC.AddMilliseconds(FlightDurationMsec);

            public bool CanEditDepartureTime()
            {
                if (IsTooLateForAmends || State >= FiledPlanState.Activated)
                {
                    return false;
                }
                return true;
            }


            /// <summary>
            /// Whether an active VFR plan is more than 30 minutes past its arrival time.
            /// </summary>
            public bool IsOverdue()
            {
                if (IsIFR || !IsActive)
                {
                    return false;
                }
                var getTimeUTC = GetArrivateTimeUTC();
                if ((Time.UtcNow - getTimeUTC).TotalMinutes > 30)
                {
                    return true;
                }
                return false;
            }


            public bool IsBeyondArrivalTimeExpiration => (Time.UtcNow > GetArrivateTimeUTC() + TimeSpan.FromHours(2));

            public bool IsBeyondArrivalTimeExpiration_AndNotActive => IsBeyondArrivalTimeExpiration && !IsActive;

            public bool IsBeyondArrivalTimeExpiration_AndOpen => IsOpen && IsBeyondArrivalTimeExpiration;

            public bool IsTooLateForBriefing => (GetTimePastDeparture().TotalHours > 2);

            public bool IsTooEarlyForBriefing => (GetTimeTilDeparture().TotalDays > 25);

            public bool IsTooLateForFiling => (GetTimeTilDeparture().TotalMinutes < 1);

            /// <returns>True if not allowed to refresh briefing (plan past its 'best before' date)</returns>
            public bool IsUnableToGetBrief(out string reasonCannotRefresh)
            {
                if (IsArchived)
                {
                    reasonCannotRefresh = "History";
                }
                else if (IsBeyondArrivalTimeExpiration)
                {
                    reasonCannotRefresh = "Expired";
                }
                else
                {
                    reasonCannotRefresh = null;
                }

                return (reasonCannotRefresh != null);
            }

            public bool IsTooLateForAmends
            {
                get
                {
                    if (_isTooLateForAmends)
                    {
                        return true;
                    }

                    if (State == FiledPlanState.NeverFiled)
                    {
                        return false;
                    }
                    if (State > FiledPlanState.Activated)
                    {
                        return false;
                    }

                    DateTime dtCutoff = default;

                    if (IsIFR)
                    {
                        dtCutoff = DepartureTimeUTC - TimeSpan.FromMinutes(40);
                    }
                    else
                    {
                        if (IsActive)
                        {
                            return false;
                        }

                        dtCutoff = DepartureTimeUTC + TimeSpan.FromHours(2);
                    }

                    if (Time.UtcNow < dtCutoff)
                    {
                        return false;
                    }

                    _isTooLateForAmends = true;
                    return true;
                }
            }

            public static DateTime? WindsTimeUTCIfValid(FlightPlan fp)
            {
                DateTime earliestDepUTC = EarliestPermittedDepartureTimeUTC();
                var time = Winds.Database.Instance.Times.QueryTimeUTC;
                if (Winds.Database.IsReadyForUse &&
                    time >= earliestDepUTC &&
                    Winds.Database.Instance.Times.QueryMinutesAhead < 999 /* invalid */*1000*1000
                    )
                {
                    return time;
                }
                return null;
            }

            public static DateTime EarliestPermittedDepartureTimeUTC()
            {
                return Time.UtcNow + TimeSpan.FromMinutes(10);
            }

            #endregion

            #region Creation and persistence management

            /// <summary>
            /// Creates a FiledPlan derived from iFly state and the given flight plan (
            /// Departure, Dest, etc).
            /// </summary>
            public static FiledPlan Create(FlightPlan fp, FiledPlan srcPlan = null, bool includeNull = true)
            {
                var newOne = new FiledPlan();
                if (srcPlan != null)
                {
                    newOne._CopyBriefingFrom(srcPlan, includeNull);
                }
                if (!newOne._OnCreated(AircraftProfile.Current, fp))
                {
                    return null;
                }
                return newOne;
            }

            private FiledPlan()
            {
                _planNumber = s_NextPlanNumber++;
            }
            public override string ToString()
            {
                return GetDisplayName() + "[" + State.ToString() + "]#" + _planNumber.ToString();
            }

            [XmlIgnore]
            public FiledPlanState State => _state;
            [XmlElement("State")]
            public String zzzState_OnlyForSerializer
            {
                get => _state.ToString();
                set
                {
                    if (FormatVersion < LatestFormatVersion)
                    {
                        _state = _ConvertOldState(value);
                    }
                    else if (!Enum.TryParse(value, out _state))
                    {
                        Log.CodingError($"FFP.State.deserialize-badvalue: {value}");
                    }
                }
            }
            FiledPlanState _ConvertOldState(string state)
            {
                switch (state)
                {
                case "Not_Filed": 
                    return FiledPlanState.NeverFiled;
                case "Filed":     
                    return FiledPlanState.Filed;
                case "Activated": 
                    return FiledPlanState.Activated;
                case "Closed":    
                    return FiledPlanState.Archived_Closed;
                case "Cancelled": 
                    return FiledPlanState.Archived_Cancelled;
                default: 
                    Log.CodingError($"FFP._ConvertOldState() - unexpected val: {state}");
                    return FiledPlanState.NeverFiled;
                }
            }

            /// <returns>True if state was changed</returns>
            public bool SetStateAndSave(string reason, FiledPlanState state)
            {
                if (_state == state)
                {
                    return false;
                }

                // If operating on the "Active" one, then it's about to change state, so it will no longer be.

                if (this.IsActive && ActiveFiled.Path == Filepath)
                {
                    ActiveFiled.Clear();
                }

                _state = state;

                SaveIfAllowed("SetStateAndSave", reason);

                if (_state == FiledPlanState.Activated)
                {
                    ActiveFiled.Path = Filepath;
                }
                return true;
            }

            public bool WasNeverFiled => WasNeverFiled_AndArchived || WasNeverFiled_AndNotArchived;

            public bool WasNeverFiled_AndArchived => (State == FiledPlanState.Archived_ButNeverFiled);

            public bool WasNeverFiled_AndNotArchived => (State == FiledPlanState.NeverFiled);

            public bool IsOpen => (State == FiledPlanState.Filed || State == FiledPlanState.Activated);

            public bool IsArchived => State >= FiledPlanState.Archived_Closed;

            public bool WasFiled => (State != FiledPlanState.NeverFiled && State != FiledPlanState.Archived_ButNeverFiled);

            public bool IsFiledNow => (State == FiledPlanState.Filed);

            public bool IsActive => (State == FiledPlanState.Activated);

            public bool IsCompleted => (State == FiledPlanState.Archived_Closed || State == FiledPlanState.Archived_Cancelled);

            public bool WasClosed => (State == FiledPlanState.Archived_Closed);

            public bool WasCancelled => (State == FiledPlanState.Archived_Cancelled);

            public bool WasArchived => State >= FiledPlanState.Archived_Closed;

            public bool WasExpired => State >= FiledPlanState.Expired;

            #endregion

            #region Properties Or their Helpers

            public FlightRulesType Type
            {
                get => _type;
                set
                {
                    if (_type == value)
                    {
                        return;
                    }
                    _type = value;
                    var assoc = AssociatedPlan_IfSimilar(FFPCompatibility.Similar_4_DiffSpeedTooBig);
                    if (assoc != null)
                    {
                        assoc.IsIFR = (_type == FlightRulesType.IFR);
                    }
                    ClearFilenameBase("TypeChanged");
                }
            }

            public int AirspeedKnots
            {
                get => _airspeedKnots;
                set
                {
                    if (_airspeedKnots == value)
                    {
                        return;
                    }

                    _airspeedKnots = value;
                    ClearFilenameBase("AirspeedChanged");
                }
            }

            public string DeparturePoint
            {
                get => _departurePoint;
                set
                {
                    if (_departurePoint == value)
                    {
                        return;
                    }
                    _departurePoint = value;
                    ClearFilenameBase("DeparturePointChanged");
                }
            }

            public string Route
            {
                get => _route;
                set
                {
                    if (_route == value)
                    {
                        return;
                    }
                    _route = value;
                    ClearFilenameBase("RouteChanged");

                }
            }

            public string Destination
            {
                get => _destination;
                set
                {
                    if (_destination == value)
                    {
                        return;
                    }
                    _destination = value;
                    ClearFilenameBase("DestChanged");
                }
            }

            public void UpdateCRC(FlightPlan fp = null)
            {
                CRC = FiledPlan.Naming.CalcRouteCRC_ForRoute(Route, 6);
            }

            #region Generate Associated FlightPlan

            public FlightPlan GenerateAssociatedFlightPlan()
            {
                var fp = new FlightPlan(this);
                fp.SetAssociatedFiledPlan("GeneratedAssocFP", this);
                return fp;
            }

            #endregion

            public string LastFFPDataString => _lastFFPDataString;

            [XmlElement("LastFFPDataString")]
            public string zzz_LastFFPDataString
            {
                get => _lastFFPDataString;
                set => _lastFFPDataString = value;
            }

            public void SetLastFFPDataString(string reason, string dataStr)
            {
                _lastFFPDataString = dataStr;
            }

            #region Route validation

            /// <summary>
            /// Normalizes the route's separators in-place, so it will be consistently represented when re-read.
            /// </summary>
            public void Validate()
            {
                var route = Route;
                if (!String.IsNullOrEmpty(route))
                {
                    route = route.Trim();
                    if (route.Contains(", "))
                    {
                        route = route.Replace(", ", " ");
                    }
                    if (route.Contains(","))
                    {
                        route = route.Replace(',', ' ');
                    }
                    while (route.Contains("  "))
                    {
                        route = route.Replace("  ", " ");
                    }

                    Route = route;
                }
            }

            #endregion 
            #endregion

            #region Flight Plan serialized data

            #region BRIEFING - AS XML (OLD)
            [XmlElement(ElementName = "Briefing")]
            public Briefing XMLBriefing
            {
                get => _xmlBriefing;
                set => _xmlBriefing = value;
            }

            #endregion
            #region BRIEFING - AS PDF (NEW)
            public PDFBriefing PDFBriefing
            {
                get => _pdfBriefing;
                set => _pdfBriefing = value;
            }

            #endregion

            [XmlIgnore]
            public IBriefing Briefing => (UseLegacyBriefingFormat
                ? (IBriefing)XMLBriefing
                : this.PDFBriefing);

            [XmlIgnore]
            public IBriefing ValidBriefing => (HasValidBriefing
                ? (UseLegacyBriefingFormat
                        ? (IBriefing)XMLBriefing
                        : this.PDFBriefing)
                : null);

            private void _CopyBriefingFrom(FiledPlan srcPlan, bool includeNull = true)
            {
                var src = srcPlan.XMLBriefing;
                if (includeNull || src != null)
                {
                    XMLBriefing = src;
                }
                var src2 = srcPlan.PDFBriefing;
                if (includeNull || src2 != null)
                {
                    this.PDFBriefing = src2;
                }
            }

            private bool UseLegacyBriefingFormat => (CurrentState.Settings.UseLegacyBriefingFormat);
            private bool HasXMLBriefing => (_xmlBriefing != null);
            public bool HasValidXMLBriefing => (_xmlBriefing?.IsValid(this) ?? false);
            private bool HasPDFBriefing => (_pdfBriefing != null);
            private bool HasValidPDFBriefing => (_pdfBriefing?.IsValid(this) ?? false);

            public bool HasBriefing => UseLegacyBriefingFormat ? HasXMLBriefing : HasPDFBriefing;
            public bool HasValidBriefing => UseLegacyBriefingFormat ? HasValidXMLBriefing : HasValidPDFBriefing;

            #endregion

            #region Philots, SpeclHandling, Type

            public string SpecialHandling
            {
                get
                {
                    if (SpecialHandlingList == null || SpecialHandlingList.Count == 0)
                    {
                        return "(None)";
                    }
                    _sb.Length = 0;
                    foreach (var h in SpecialHandlingList)
                    {
                        Utilities.StartOrAppend(_sb, h, " ");
                    }
                    return _sb.ToString();
                }
                set
                {
                    SpecialHandlingList.Clear();
                    if (value != null && value.StartsWith("("))
                    {
                        return;
                    }

                    if (!String.IsNullOrEmpty(value))
                    {
                        var start = 0;
                        var next = 0;
                        while (next >= 0)
                        {
                            next = value.IndexOf(" ", start);
                            if (next < 0)
                            {
                                if (start == 0)
                                {
                                    SpecialHandlingList.Add(value);
                                }
                                else
                                {
                                    SpecialHandlingList.Add(value.Substring(start));
                                }
                            }
                            else
                            {
                                var code = value.Substring(start, next - start);
                                SpecialHandlingList.Add(code);
                                start = next + 1;
                            }
                        }
                    }
                }
            }

            public bool IsSpecialHandlingSelected(string code)
            {
                var j = code.IndexOf(' ');
                if (j > 0)
                {
                    code = code.Substring(0, j);
                }
                return SpecialHandlingList.Contains(code);
            }

            public void ToggleSpecialHandling(string code)
            {
                if (code == "NONE")
                {
                    SpecialHandlingList.Clear();
                    return;
                }
                if (SpecialHandlingList.Contains(code))
                {
                    SpecialHandlingList.Remove(code);
                }
                else
                {
                    SpecialHandlingList.Add(code);
                }
            }

            public bool IsIFR => (Type == FlightRulesType.IFR);
            public bool IsVFR => (Type == FlightRulesType.VFR);

            #endregion

            public bool CanBeAmended => IsOpen && !IsTooLateForAmends;

            public bool IsValidforFssFiling_Maybe => (DeparturePoint != Destination || !String.IsNullOrEmpty(Route));

            public bool IsAmendNeeded()
            {
                if (IsOpen && HasPlanDataChanged())
                {
                    return true;
                }
                return false;
            }

            public bool HasPlanDataChanged()
            {
                if(
                   Filing.GetFiledPlanDataString(ForCaller: "HasPlanDataChanged()", fp: this) != this.LastFFPDataString
                ) {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Initializes use from iFly state, and creates a FlightPlanDef from a progenitor FlightPlan.
            /// </summary>
            public bool _OnCreated(AircraftProfile prof, FlightPlan fp)
            {
                _isTooLateForAmends = false;
                _state = FiledPlanState.NeverFiled;

                SetFilenameBase("ClearOnCreated", null);
                Filepath = null;
                FileTime = null;
                ActivationTime = null;
                CompletionTime = null;
                FlightID = null;
                VersionStamp = null;
                SetLastFFPDataString("SetNULL-OnCreate", null);
                LastErrorMessage = null;
                ClosingLocation = null;

                FilingEvents.Clear();

                //From iFly state:
                Type = (fp.IsIFR ? FlightRulesType.IFR : FlightRulesType.VFR);

                _lastDestination = Destination;

                if (!FiledPlan.Aircraft.ApplyAircraftProfile(this, prof))
                {
                    return false;
                }

                //From ingested iFly flightplan:
                ApplyFlightPlan(fp);
                

                if (Destination != _lastDestination)    // forget alternates when destination changed
                {
                    AlternateAirport1 = null;
                    AlternateAirport2 = null;
                }

                //From iFly state:
                var settings = CurrentState.Settings;
                this.PilotAccountName = settings.PilotFssAccountName;
                this.PilotName = settings.PilotName;
                this.PilotAddress = settings.PilotAddress;
                this.PilotPhoneNumber = settings.PilotPhone;
                this.PilotHomeBase = settings.PilotHomeBase;

                var cruiseAlt = fp.GetModalAltitude();
                if (cruiseAlt.IsNull)
                {
                    cruiseAlt = Altitude.FromFeet(settings.LastPlannedCruiseAltitudeFeet);
                }
                CruiseAltitudeFeet = cruiseAlt.Feet;
                NumberAboard = settings.LastPlannedNumberAboard;

                UpdateFilePath();
                SetAssociatedPlan("FFP.OnCreated", fp);

                _isDoneLoading = true;

                return true;
            }

            public bool DataStringMatches(FlightPlan fp)
            {
                if (fp.DataString != this.FlightPlanDataString)
                {
                    return false;
                }
                return true;
            }

            public void ApplyFlightPlan(FlightPlan fp)
            {
                FlightPlanDef = new FPDef(fp);

                var startAndEnd = FiledPlan.Naming.StartAndEnd(fp);
                if (startAndEnd.Item1 == null)
                {
                    return;
                }

                Route = FiledPlan.RouteBuilder.ParseRoute(
                    fp,
                    startAndEnd,
                    out OnlyHasDeparture);

                CRC = FiledPlan.Naming.CalcRouteCRC_ForRoute(Route, 6);

                DeparturePoint = startAndEnd.Item1;

                double time;
                if (OnlyHasDeparture)
                {
                    Destination = startAndEnd.Item1;
                    Route = "";
                    time = 1.0;
                }
                else
                {
                    Destination = startAndEnd.Item2;
                    Route = FiledPlan.RouteBuilder.GetIntermediateRouteDescription(
                                fp,
                                destWP: ref startAndEnd.Item3,
                                isForNaming: false);

                    time = startAndEnd.Item3.TimeOffsetFromStart.ToHours();
                }

                SetDepartureTimeUTC("FFP.ApplyFlightPlan", fp.DepartureTimeUTC);

                FlightDurationMsec = (long)(3.6e6 * time);

                if (FlightDurationMsec < 600000)
                {
                    if (FlightDurationMsec == 0)
                    {
                        FlightDurationMsec = Time.MillisecondsPerHour;
                    }
                    else
                    {
                        FlightDurationMsec = 600000;
                    }
                }
            }

            public string GetDisplayName()
            {
                var name = $"{DeparturePoint}-" + $"{Destination}, " +
                           $"{Timing.GetDisplayTimeFormat(DepartureTimeLocal)}";
                return name;
            }

            #region ActiveFiledPlan

            public static class ActiveFiled
            {
                static string s_Path;
                static string s_PathPath;
                static Time s_nextAlertToCloseExpiration;

                public static string Path
                {
                    get
                    {
                        if (s_Path == null)
                        {
                            s_PathPath = FiledPlan.Storage.BaseFolder + "ActivePlan.txt";
                            StreamReader sr = null;
                            try
                            {
                                if (Utilities.Paths.FileExists(s_PathPath))
                                {
                                    sr = new StreamReader(s_PathPath);
                                    s_Path = sr.ReadLine();
                                }
                                else
                                {
                                    s_Path = null;
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error reading FiledPlan ActivePlan: {0}, {1}", s_PathPath, e.Message);
                                s_Path = null;
                            }
                            finally
                            {
                                sr?.Dispose();
                            }
                        }
                        return s_Path;
                    }
                    set
                    {
                        if (value == Path)
                        {
                            return;
                        }
                        StreamWriter sw = null;
                        try
                        {
                            if (value == null)
                            {
                                Storage.DeleteFiledPlan(s_PathPath);
                                s_Path = null;
                            }
                            else
                            {
                                sw = new StreamWriter(s_PathPath);
                                sw.WriteLine(value);
                                s_Path = value;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("Error Setting FiledPlan ActivePlan: {0}, {1}, {2}", s_PathPath, value, e.Message);
                        }
                        finally
                        {
                            sw?.Dispose();
                        }
                    }
                }

                public static bool Exists => (Path != null);

                public static void Clear()
                {
                    Path = null;
                }

                public static string EnsurePathOrNull()
                {
                    var path = Path;
                    if (path == null)
                    {
                        return null;
                    }
                    var check = FiledPlan.Storage.LoadRecord("ActiveFiled.EnsurePathOrNull", path);
                    if (check == null)
                    {
                        ClearActiveFiledPath_Unexpected("ActiveFiled.EnsurePathOrNull", null);
                        return null;
                    }
                    return Path;
                }

                public static void ClearActiveFiledPath_Unexpected(string reason, FiledPlan ffp)
                {
                    if (Path == null)
                    {
                        return;
                    }
                    Log.Warn("ClearActiveFiledPath_Unexpected(): {0}, {1}", reason, ffp);
                    Path = null;
                } 

                internal static void HandleFlightPhaseChanged(FlightPhase prevPhase, FlightPhase newPhase)
                {
                    try
                    {
                        if (prevPhase == FlightPhase.Cruise)
                        {
                            s_WasInCruise = true;
                        }
                        var _wasInCruise = s_WasInCruise;
                        if (newPhase == FlightPhase.OnGround)
                        {
                            s_WasInCruise = false;
                        }

                        if (prevPhase == FlightPhase.OnGround && (int)newPhase <= (int)FlightPhase.Cruise &&
                            AviationMap.Instance.RenderGisMapCount < 1
                            )
                        {
                            return;
                        }

                        if (_wasInCruise && newPhase == FlightPhase.OnGround)
                        {
                            AlertUserToClosePlan_IfNeeded();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("FiledPlan.HandlePhaseChanged() - failed: {0} => {1}, {2}", prevPhase, newPhase, e);
                    }
                }

                public static void AlertUserToClosePlan_IfNeeded()
                {
                    if (Time.ApplicationTime < s_nextAlertToCloseExpiration)
                    {
                        return;
                    }

                    var activeFFP = FiledPlan.Storage.LoadRecord("FlightPhaseChanged-ActivePlan-Mismatch", ActiveFiled.Path);
                    if (_IsTimeToIssueAlertToClosePlan(activeFFP))
                    {
                        Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(40), () =>
                        {
                            _AlertUserToClosePlan_Now(activeFFP);
                        });
                    }
                }

                private static bool _IsTimeToIssueAlertToClosePlan(FiledPlan activeFFP)
                {
                    if (activeFFP == null || !activeFFP.IsActive || activeFFP.IsIFR)
                    {
                        ClearActiveFiledPath_Unexpected("AlertUserToCloseActivePlan", activeFFP);
                        return false;
                    }

                    var arriveTimeUTC = activeFFP.GetArrivateTimeUTC();
                    var from = arriveTimeUTC - TimeSpan.FromMinutes(240);
                    var to = arriveTimeUTC + TimeSpan.FromMinutes(240);
                    var nowUTC = Time.UtcNow;
                    if (nowUTC > from && nowUTC < to)
                    {
                        s_nextAlertToCloseExpiration = Time.ApplicationTime + Time.FromHours(2);
                        _alertWaitsRemaining = 5;
                        return true;
                    }
                    return false;
                }

                private static void _AlertUserToClosePlan_Now(FiledPlan ffp)
                {
                    var snoozeSeconds = _GetSecondsDelayUntilShowAlertToClosePlan(ffp);
                    if (snoozeSeconds != 0)
                    {
                        if (snoozeSeconds > 0)
                        {
                            Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(snoozeSeconds), () =>
                            {
                                _AlertUserToClosePlan_Now(ffp);
                            });
                        }
                        return;
                    }

                    iMessageBox.HighlightConfirmButton();
                    var msg = (ffp.IsActive
                                  ? "Please be sure to Close your VFR Flight Plan with Leidos Flight Service.\n\n" +
                                    "You can do this with iFly using an internet connection, or by contacting Leidos Flight Service directly (800-WX-BRIEF)."
                                  : "Please be sure to Close your Flight Plan directly with Leidos Flight Service (800-WX-BRIEF)."
                                );
                    var answer = iMessageBox.ShowModal(null,
                                        msg,
                                        "Close Active Flight Plan - Reminder",
                                        iMessageBox.Buttons.OKCancel,
                                        "Acknowledge",  //default
                                        "Snooze(2 min)");
                    if (answer == iDialogResult.Cancel)
                    {
                        Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(120), () =>
                        {
                            _AlertUserToClosePlan_Now(ffp);
                        });
                        return;
                    }
                    if (lorriRo.Forms.FlightPlanFilingForm.ActiveInstance == null)
                    {
                        lorriRo.Forms.FlightPlanFilingForm.ShowDialogAsync(null, ffp, null);
                    }
                }

                /// <returns>
                /// Seconds to wait before trying again (4), 0 to show the reminder now, or -1 not to show it.
                /// </returns>
                private static int _GetSecondsDelayUntilShowAlertToClosePlan(FiledPlan ffp)
                {
                    if (FlightPhaseManager.Instance.IsInFlight)
                    {
                        return -1;                                      // in-flight
                    }
                    if (CurrentState.Aircraft.Speed.Knots > 2)          // driving or taxiing
                    {
                        _alertWaitsRemaining = 5;
                        return 4;
                    }

                    _alertWaitsRemaining--;
                    if (_alertWaitsRemaining >= 0)
                    {
                        return 4;    // ask again in a while
                    }

                    return 0;
                }

                private static int _alertWaitsRemaining = 5;
            }
            #endregion

            #region AircraftProfile Helper

            public static partial class Aircraft
            {
                public const int MinLength = 2;

                public const int MaxLengthForBriefing = 7;      // for printing manual briefing
                public const int MaxLengthForFiling = 99;

                public static bool ApplyAircraftProfile(FiledPlan ffp, AircraftProfile prof)
                {
                    if (ffp.State >= FiledPlanState.Activated)
                    {
                        return false;
                    }

                    string validatedID = null;
                    var id = BaseAircraftID(prof.AircraftID);
                    bool isFixedLen, okIDPattern;
                    AircraftIDValidity validity;
                    validatedID = EnsureValidIDPattern(id, FiledPlan.Aircraft.MaxLengthForFiling, out isFixedLen, out validity);
                    var isValidforExport = (validity == AircraftIDValidity.Valid);
                    okIDPattern = isValidforExport;

                    if (!isValidforExport)
                    {
                        ShowMessageBoxForInvalidAircraftID("FILE", id, validity);
                        AircraftProfile.UI.HandleNoAircraft(null, null);
                        return false;
                    }

                    if (isFixedLen)
                    {
                        ShowMessageBoxForShorteningAircraftID("FILE", id, validatedID, FiledPlan.Aircraft.MaxLengthForFiling);
                    }
                    
                    ffp.AircraftID = validatedID;
                    ffp.AircraftType = prof.AircraftType;
                    ffp.AircraftColor = prof.AircraftColor;

                    ffp.SpecialEquip = prof.SpecialEquip;
                    ffp.SpecialEquip_PBN = prof.SpecialEquip_PBN;
                    ffp.SurveilEquip = prof.SurveilEquip;
                    ffp.AirspeedKnots = prof.CruiseSpeedKnots;
                    ffp.WakeTurbulence = prof.WakeTurbulence;

                    if (ffp.FuelOnBoardMsec <= 0)
                    {
                        ffp.FuelOnBoardMsec = (long)(3.6e6 * (prof.FuelCapacity / prof.FuelBurnRate));
                    }

                    return okIDPattern;
                }
            }
            #endregion
        }
    }
}
