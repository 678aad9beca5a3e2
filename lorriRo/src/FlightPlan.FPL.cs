using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using lorriRo.Application;
using lorriRo.Data;
using static lorriRo.NavDB;

namespace lorriRo {
	public partial class FlightPlan {
	//====================== FPDef helper class for Import =========================
		public class FPDef {
			public string FlightPlanName;
			public string FlightPlanDataString;
			public string FlightPlanPlatesData;
			public FPDef() {
			}
			public FPDef(FlightPlan fp) : this(fp.Name, fp.ToSaveString(true), fp.PlatesData) {
			}
			public FPDef(string name, string dataStr, string platesData=null) {
				FlightPlanName = name;
				FlightPlanDataString = dataStr;
				FlightPlanPlatesData = platesData;
			}
		}
//--------------------------------------- Flight Plan Schema - V1.1 from Garmin ------------------------
// The object can be [de]serialized by a standard XML_Serializer.
// http://www.garmin.com/exts/FlightPlan/v1/FPL/index_htm_files/FlightPlan_xsd.htm   .. from website
// http://www8.garmin.com/xmlschemas/FlightPlan/FlightPlanv1.xsd                      .. from FPL file
		[GeneratedCode("xsd", "4.8.3928.0")]
		[Serializable()]
		[DebuggerStepThrough()]
		[DesignerCategory("code")]
		[XmlType(Namespace="http://www8.garmin.com/xmlschemas/FlightPlan/v1")]
		[XmlRoot("flight-plan", Namespace="http://www8.garmin.com/xmlschemas/FlightPlan/v1", IsNullable=false)]
		public class FPL {
		    
		    private string filedescriptionField;
		    
		    private Person_t authorField;
		    
		    private string linkField;
		    
		    private string createdField;
		    
		    private bool createdFieldSpecified;
		    
		    private Waypoint_t[] waypointtableField;
		    
		    private Route_t routeField;
		    
		    private Extensions_t extensionsField;

			[XmlElement("flight-data")]
			public _FlightData FlightData;
			
			public override string ToString() {
				if (route != null && route.routepoint != null)
					return "FPL["+route.routename+", "+route.routepoint.Length+"]";
				return "FPL[NULL]";
			}
		
		    ///<remarks/>
		    [XmlElement("file-description")]
		    public string filedescription {
		        get {
		            return this.filedescriptionField;
		        }
		        set {
		            this.filedescriptionField = value;
		        }
		    }
		    
		    ///<remarks/>
		    public Person_t author {
		        get {
		            return this.authorField;
		        }
		        set {
		            this.authorField = value;
		        }
		    }
		    
		    ///<remarks/>
		    [XmlElement(DataType="anyURI")]
		    public string link {
		        get {
		            return this.linkField;
		        }
		        set {
		            this.linkField = value;
		        }
		    }
		    
		    ///<remarks/>
		    public string created {
		        get {
		            return this.createdField;
		        }
		        set {
		            this.createdField = value;
		        }
		    }
		    
		    ///<remarks/>
		    [XmlIgnore()]
		    public bool createdSpecified {
		        get {
		            return this.createdFieldSpecified;
		        }
		        set {
		            this.createdFieldSpecified = value;
		        }
		    }
		    
		    ///<remarks/>
		    [XmlArray("waypoint-table")]
		    [XmlArrayItem("waypoint", IsNullable=false)]
		    public Waypoint_t[] waypointtable {
		        get {
		            return this.waypointtableField;
		        }
		        set {
		            this.waypointtableField = value;
		        }
		    }
		    
		    ///<remarks/>
		    public Route_t route {
		        get {
		            return this.routeField;
		        }
		        set {
		            this.routeField = value;
		        }
		    }
		    
		    ///<remarks/>
		    public Extensions_t extensions {
		        get {
		            return this.extensionsField;
		        }
		        set {
		            this.extensionsField = value;
		        }
		    }
		    
			public class _FlightData { 
				[XmlElement(ElementName="etd-zulu")]
				public string ETDZ { get; set; }
				
				[XmlElement(ElementName="altitude-ft")]
				public string altitudeFtStr {
					get {
						return AltitudeFt.ToString();
					}
					set {
						int val;
						Int32.TryParse(value, out val);
						AltitudeFt = val;
					}
				}
				
				[XmlIgnore]
				public int AltitudeFt { get; set; }
			}
			#region Conversion Block
			public static class Conversion {
				private const string FullSpecPrefix = "lorriRoFullSpec:"; // written into the description field
				
				private static FlightPlan _CheatLoadFlightPlanFromFPL(string desc) {
					// By saving a FlightPlan inside an FPL and loading it, we don't have to worry about data losses
					if (desc != null && desc.StartsWith(FullSpecPrefix)) {
						try {
							string flightPlanStr = desc.Substring(FullSpecPrefix.Length);
							using (StreamReader sr = new StreamReader((Stream) new MemoryStream(Encoding.UTF8.GetBytes(flightPlanStr)), Encoding.UTF8)) {
								FlightPlan fp = LoadFromStream(sr);
								if (fp != null) {
									WaypointList.CurrentFlightPlanRoute = fp.Route;
									string dataStr = fp._dataString;
									fp.ApplyDataString(true, false);
									return fp;
								}
							}
						} catch (Exception ex) {
							Log.Error("_CheatLoadFlightPlanFromFPL() - failed: {0}, {1}", desc, ex.Message);
						}
					}
					return null;
				}
				
				public static FlightPlan ConvertFPLtoFlightPlan(FPL fpl) {
					if (fpl == null)
						return null;
					FlightPlan fp = null;
					// A serialized FlightPlan is written up the pipe-line in the description field
					// prefaced by the FullSpecPrefix
					fp = _CheatLoadFlightPlanFromFPL(fpl.filedescription);
					if (fp != null && fp.Route.Count > 0)
						return fp;
					// else see what we can salvage from the FPL as it was exported from Garmin
					if (fp == null)
						fp = new FlightPlan();
					try {
						if (fpl.route == null || fpl.route.routepoint == null)
							return fp;
					
						fp.Name = fpl.route.routename;
						Dictionary<string, Waypoint> wpLookup = new Dictionary<string, Waypoint>();
						WaypointList wpl = fp.Route;
						Waypoint wp = null;
						Dictionary<Waypoint, Altitude> wpAlts = new Dictionary<Waypoint, Altitude>();
						foreach(Waypoint_t wpt in fpl.waypointtable) {
							Coordinate coord = Coordinate.FromDegrees((double) wpt.lat, (double) wpt.lon);
							wp = new Waypoint((WaypointList) wpl, coord);
							if (wpt.elevationSpecified) {
								Altitude alt = Altitude.FromMeters((double) wpt.elevationField);
								wpAlts[wp] = alt;
							} else if (wpLookup.Count == 0 && fpl.FlightData != null && fpl.FlightData.AltitudeFt > 0) {
								Altitude alt = Altitude.FromFeet(fpl.FlightData.AltitudeFt);
								wpAlts[wp] = alt;
							}
							
							_SetWaypointType(wpt, wp);
							if (!String.IsNullOrEmpty(wpt.comment)) {
								_ApplyComment(wp, wpt.comment);
							}
							if (wpLookup.ContainsKey(wpt.identifier))
								Log.Warn("ConvertFPLtoFlightPlan() - duplicate waypoint encountered: {0}, {1}", wpt.identifier, wp);
							wpLookup[wpt.identifier] = wp;
						}
						if (fpl.route.routepoint != null) {
							try {
								wpl.IsLoadingInProgress = true;
								foreach (RoutePoint_t rpt in fpl.route.routepoint) {
									if (wpl.Count > 0 && wp != null && wp.HasAssociatedAirport)
									  wp.IsTakeOffLocation = false; // make sure airports are land-on WP's
									if (!wpLookup.TryGetValue(rpt.waypointidentifier, out wp))
										Log.Warn("ConvertFPLtoFlightPlan() - failed to find Waypoint: {0}", rpt.waypointidentifier);
									else {
										if (wp.Index != 0) {
											// Waypoints can only be in a WaypointList once, it's easier this
											// way for the deserializer code to not explicitly have a fully-detached Waypoint.
											wp = wp.Clone();
										}
										wpl.Add(wp);
									}
								}
							} finally {
								wpl.IsLoadingInProgress = false;
							}
							// Now finish the Altitude assignments
							foreach (Waypoint w in wpl) {
								foreach (KeyValuePair<Waypoint, Altitude> pair in wpAlts) {
									if (pair.Key == w) {
										w.TargetAltitude = pair.Value;
										break;
									}
								}
							}
						}
					} catch (Exception ex) {
						Log.Warn("ConvertFPLtoFlightPlan() - exception: {0}, {1}", fp, ex.Message);
					}
					return fp;
				}
				
				private static void _ApplyComment(Waypoint wp, string comment) {
					if (comment == null)
						return;
					string[] options = comment.Split('|');
					foreach (string opt in options) {
						__ApplyComment(wp, opt);
					}
				}
				private static void __ApplyComment(Waypoint wp, string option) {
					switch (option) {
					case "RP":
						wp.IsRealPlanPoint = true;
						break;
					case "FS":
						wp.IsFuelStop = true;
						break;
					}
				}
				
				private static string _CheatSaveFlightPlantoFPL(FlightPlan fp) {
					// By saving a FlightPlan inside an FPL and loading it, we don't have to worry about data losses
					string str = null;
					using (new MemoryStream()) {
						StringBuilder sb = new StringBuilder();
						using (StringWriter sr = new StringWriter((StringBuilder) sb)) {
							fp.SaveToStream((TextWriter) sr);
						}
						str = sb.ToString();
					}
					return str;
				}
				
				public static FPL ConvertFlightPlantoFPL(FlightPlan fp) {
					FPL fpl = new FPL();
					string flightPlanStr = _CheatSaveFlightPlantoFPL(fp);
					if (!string.IsNullOrEmpty(flightPlanStr))
						fpl.filedescription = FullSpecPrefix + flightPlanStr;
					try {
						DateTime dt = Time.UtcNow;
						fpl.created = _ConvertDateToString(Time.UtcNow);
						fpl.createdFieldSpecified = true;
					
						List<Waypoint_t> wpts = new List<Waypoint_t>(fp.Route.Count);
						StringBuilder comment = new StringBuilder();
						foreach (Waypoint wp in fp.Route) {
							if (wp.IsPseudoWaypoint)
								continue;
							Waypoint_t wpt = new Waypoint_t();
							wpt.elevationSpecified = wp._TargetAltitudeSet.IsValid;
							if (wpt.elevationSpecified)
								wpt.elevationField = (decimal) wp._TargetAltitudeSet.InMeters;
							wpt.identifier = wp.ObjectShortName;
							wpt.lat = (decimal) wp.Location.Latitude.Degrees;
							wpt.lon = (decimal) wp.Location.Longitude.Degrees;
							wpt.WPType = _GetWaypointType(wp);
							comment.Length = 0;
							if (wp.IsRealPlanPoint) {
								_AppendComment(comment, "RP");
							}
							if (wp.IsFuelStop) {
								_AppendComment(comment, "FS");
							}
							if (comment.Length > 0)
								wpt.comment = comment.ToString();
							if (wpt.WPType == WaypointType_t.AIRPORT) {
								Airport.Header save = wp.GetAssociatedAirport(false);
								if (save.IsValid) {
									// sets the Airport WP name back to AirportCode instead of longer Airport name
									wpt.identifier = save.MoreInfo.ICAO_Code ?? save.MoreInfo.AirportCode;
								}
							}
							wpts.Add(wpt);
						}
						fpl.waypointtable = wpts.ToArray();
					
						Route_t routeh = new Route_t();
						routeh.routename = fp.Name;
						routeh.flightplanindex = "1";
						routeh.routepoint = new RoutePoint_t[wpts.Count];
						int len = 0;
						foreach (Waypoint_t w in wpts) {
							RoutePoint_t rpt = new RoutePoint_t();
							rpt.waypointidentifier = w.identifier;
							rpt.WaypointType = w.WPType;
							routeh.routepoint[len] = rpt;
							len++;
						}
						fpl.route = routeh;
					} catch (Exception ex) {
						Log.Warn("ConvertFlightPlantoFLP() - exception: {0}, {1}", fp, ex.Message);
					}
					return fpl;
				}
				
				private static void _AppendComment(StringBuilder existingComment, string newComment) {
					if (existingComment.Length > 0)
						existingComment.Append("|");
					existingComment.Append(newComment);
				}
				
				public static bool SaveFPLtoFile(FPL fpl, string filepath) {
					StreamWriter stream = null;
					try {
						stream = new StreamWriter(filepath, false);
						XmlSerializer xer = new XmlSerializer(typeof(FPL));
						xer.Serialize(stream, fpl);
						Log.Info("SaveFPLtoFile(): {0}, {1}", filepath, fpl);
						return true;
					} catch (Exception ex) {
						Log.Error("SaveFPLtoFile() - exception: {0}", ex);
					} finally {
						if (stream != null) {
							stream.Flush();
							stream.Dispose();
						}
					}
					Log.Warn("SaveFPLtoFile() - failed: {0}, {1}", fpl.route.routename, filepath);
					return false;
				}
				
				public static FlightPlan LoadFplToFlightPlan(string fplPath) {
					FPL fpl = LoadFPL(fplPath);
					if (fpl == null) {
						Log.Warn("LoadFplToFlightPlan() - unable to parse FPL file '{0}'", fplPath);
						iMessageBox.ShowModal(null, "File '" + fplPath + "' is not readable as an FPL Flight Plan.", "Failed to load FPL file");
						return null;
					}
					return ConvertFPLtoFlightPlan(fpl);
				}
				
				public static FPL LoadFPL(string filepath) {
					StreamReader stream = null;
					try {
						stream = new StreamReader(filepath);
					} catch (Exception ex) {
						Log.Error("LoadFPL() - exception: {0}", ex);
					}
					string description = filepath;
					return ParseFPL(stream, description);
				}
				
				public static FPL ParseFPL(TextReader reader, string description) {
					if (reader == null) {
						Log.Error("ParseFPL() - reader is null");
						return null;
					}
					
					XmlSerializer xer = new XmlSerializer(typeof(FPL));
					try {
						XmlReaderSettings settings = new XmlReaderSettings();
						settings.DtdProcessing = DtdProcessing.Ignore;
						settings.XmlResolver = null;
						using (XmlReader xmlReader = XmlReader.Create(reader, settings)) {
							FPL fpl = xer.Deserialize(xmlReader) as FPL;
							Log.Info("ParseFPL(): {0}, {1}", description, fpl);
							return fpl;
						}
					} catch (Exception ex) {
						Log.Warn("ParseFPL() - cannot deserialize as FPL: {0}", ex);
					} finally {
						if (reader != null)
							reader.Dispose();
					}
					return null;
				}
				
				private static string _ConvertDateToString(DateTime dt) {
					string sYear = dt.Year.ToString("0000");
					string sMonth = dt.Month.ToString("00");
					string sDay = dt.Day.ToString("00");
					string sHour = dt.Hour.ToString("00");
					string sMinute = dt.Minute.ToString("00");
					string sSecond = dt.Second.ToString("00");
					return sYear + sMonth + sDay + "T" + sHour + ":" + sMinute + ":" + sSecond + "Z";
				}
				
				private static WaypointType_t _GetWaypointType(Waypoint wp) {
					try {
						switch (wp.Type) {
						case Waypoint.WaypointType.Airport:
							return WaypointType_t.AIRPORT;
						case Waypoint.WaypointType.Navaid:
							Waypoint.WaypointTypeInfo.NavaidWaypointInfo wpTypeInfo = wp.TypeInfo as Waypoint.WaypointTypeInfo.NavaidWaypointInfo;
							if (wpTypeInfo != null) {
								if (wpTypeInfo._navaidType.Contains("VOR") || wpTypeInfo._navaidType.Contains("VOT"))
									return WaypointType_t.VOR;
								if (wpTypeInfo._navaidType.Contains("NDB"))
									return WaypointType_t.NDB;
							}
							return WaypointType_t.INTVRP;
						case Waypoint.WaypointType.Fix:
							return WaypointType_t.INT;
						case Waypoint.WaypointType.Custom:
						case Waypoint.WaypointType.Geo:
						default:
							return WaypointType_t.USERWAYPOINT;
						}
					} catch (Exception ex) {
						Log.Warn("_GetWaypointType() - exception: {0}, {1}", wp, ex.Message);
						return WaypointType_t.USERWAYPOINT;
					}
				}
				
				private static void _SetWaypointType(Waypoint_t wpt, Waypoint wp) {
					bool success = false;
					try {
						switch (wpt.WPType) {
						case WaypointType_t.AIRPORT:
							Airport.Header header = NavDB.Find.AirportByCode(wpt.identifier);
							if (header.IsValid) {
								wp.AssociateToAirport(header);
								success = true;
							} else
								Log.Warn("FPL._SetWaypointType() - failed to find Airport: {0}, {1}", wpt.identifier, wp);
							break;
						case WaypointType_t.NDB:
						case WaypointType_t.VOR:
							NavDB.NavaidInfo nav = NavDB.Find.NavaidById(wpt.identifier);
							if (nav != null) {
								wp.AssociateToNavaid(nav);
								success = true;
							} else
								Log.Warn("FPL._SetWaypointType() - failed to find Navaid: {0}, {1}", wpt.identifier, wp);
							break;
						case WaypointType_t.INT:
						case WaypointType_t.INTVRP:
							NavDB.FixInfo fix = NavDB.Find.FixByName(wpt.identifier);
							if (fix != null) {
								wp.AssociateToFix(fix);
								success = true;
							} else
								Log.Warn("FPL._SetWaypointType() - failed to find Fix: {0}, {1}", wpt.identifier, wp);
							break;
						case WaypointType_t.USERWAYPOINT:
							if (!_IsID(wpt.identifier)) {
								// Treat as a Geo coordinate WP if not a name
								wp.AssociateToCoordinate(wp.Location);
								success = true;
								break;
							}
							// Do we have a CustomLocation by this name?
							CustomLocation cl = CustomLocation.Controller.Instance.FindClosestInRange(wp.Location, Distance.FromNauticalMiles(1));
							if (cl != null) {
								wp.AssociateToCustomLocation(cl);
								success = true;
							} else {
								// Maybe this WP is an unnamed Fix?
								NavDB.FixInfo fix2 = NavDB.Find.FixByName(wpt.identifier);
								if (fix2 != null) {
									wp.AssociateToFix(fix2);
									success = true;
								}
							}
							break;
						default:
							wp.AssociateToCoordinate(wp.Location);
							break;
						}
					} catch (Exception ex) {
						Log.Warn("_SetWaypointType() - exception: {0}, {1}, {2}, {3}", wpt.WPType, wpt.identifier, wp.Location, ex.Message);
					}
					if (!success) {
						wp.AssociateToCoordinate(wp.Location);
						if (_IsID(wpt.identifier))
							wp.UserName = wpt.identifier;
						Log.Warn("FPL._SetWaypointType() - fallback for defining Waypoint type: {0}, {1}", wpt.identifier, wp);
					}
				}
				private static bool _IsID(string id) {
					if (string.IsNullOrEmpty(id))
						return false;
					char chr = id[0];
					if (char.IsDigit(chr) || chr == '-')
						return false;
					return true;
				}
				
				public static bool IsFPL(string filepath, int maxLength) {
					int step = 0;
					try {
						using(FileStream stream = new FileStream(filepath, FileMode.Open, FileAccess.Read)) {
							step++;
							if (stream.Length > maxLength) {
								Log.WarnLimited("IsFPL() - stream too long: {0}, {1}", filepath, stream.Length);
								return false;
							}
							step++;
							using (StreamReader reader = new StreamReader(stream)) {
								step++;
								int lineCount = 0;
								int signatures = 0;
								for (;;) {
									step++;
									string line = reader.ReadLine();
									if (line == null)
										break;
									lineCount++;
									if (line.Contains("flight-plan"))
										signatures++;
									if (line.Contains("waypoint-table"))
										signatures++;
									if (signatures >= 2)
										return true;
									if (signatures == 0) {
										if (lineCount > 10)
											return false;
										else
											continue;
									}
								
									if (lineCount > 100) // weed out usage of false data
										break;
								}
								return false;
							}
						}
					} catch (Exception ex) {
						Log.ErrorLimited("IsFPL() - exception: {0}, {1}, {2}", step, filepath, ex);
						return false;
					}
				}
				
				public static Action LoadActiveFplFromStream(Stream stream) {
					int step = 0;
					try {
						if (stream != null && stream.Length > 0 && stream.Length < 999999) {
							step++;
							Action action = delegate () {
								string name = Constants.TempDir + "FplImport.fpl";
								Utilities.Streams.InputStreamToFile(stream, name);
								
								step++;
								if (IsFPL(name, 999999)) {
									step++;
									FlightPlan fp = LoadFplToFlightPlan(name);
									if (fp != null) {
										FlightPlanLoader.OnFlightPlanLoaded(fp);
									}
								}
							};
							if (Platform.Instance != null) {
								Platform.Instance.ExecuteOnNextTick(action);
								return null;
							}
							return action;
						} else
							Log.WarnLimited("HandleFPL() - stream too long: {0}", stream.Length);
						return (Action) null;
					} catch (Exception ex) {
						Log.Error("LoadActiveFplFromStream() - failed: {0}, {1}", stream, ex);
						return null;
					}
				}	
				
				public static WaypointType_t ConvertToWaypointType(string strVal) {
					WaypointType_t type;
					if (!Enum.TryParse<WaypointType_t>(strVal, out type))
						type = WaypointType_t.USERWAYPOINT;
					return type;
				}
			}
			#endregion
		}
			
		[GeneratedCode("xsd", "4.8.3928.0")]
		[Serializable()]
		[DebuggerStepThrough()]
		[DesignerCategory("code")]
		[XmlType(Namespace="http://www8.garmin.com/xmlschemas/FlightPlan/v1")]
		public class Person_t {
		    
		    private string authornameField;
		    
		    private Email_t emailField;
		    
		    private string linkField;
		    
		    ///<remarks/>
		    [XmlElement("author-name")]
		    public string authorname {
		        get {
		            return this.authornameField;
		        }
		        set {
		            this.authornameField = value;
		        }
		    }
		    
		    ///<remarks/>
		    public Email_t email {
		        get {
		            return this.emailField;
		        }
		        set {
		            this.emailField = value;
		        }
		    }
		    
		    ///<remarks/>
		    [XmlElement(DataType="anyURI")]
		    public string link {
		        get {
		            return this.linkField;
		        }
		        set {
		            this.linkField = value;
		        }
		    }
		}
	
		[GeneratedCode("xsd", "4.8.3928.0")]
		[Serializable()]
		[DebuggerStepThrough()]
		[DesignerCategory("code")]
		[XmlType(Namespace="http://www8.garmin.com/xmlschemas/FlightPlan/v1")]
		public class Email_t {
		    
		    private string idField;
		    
		    private string domainField;
		    
		    ///<remarks/>
		    [XmlAttribute()]
		    public string id {
		        get {
		            return this.idField;
		        }
		        set {
		            this.idField = value;
		        }
		    }
		    
		    ///<remarks/>
		    [XmlAttribute()]
		    public string domain {
		        get {
		            return this.domainField;
		        }
		        set {
		            this.domainField = value;
		        }
		    }
		}
		
		[GeneratedCode("xsd", "4.8.3928.0")]
		[Serializable()]
		[DebuggerStepThrough()]
		[DesignerCategory("code")]
		[XmlType(Namespace="http://www8.garmin.com/xmlschemas/FlightPlan/v1")]
		public partial class RoutePoint_t {
		    
		    private string waypointidentifierField;
		    
		    private WaypointType_t waypointtypeField;
		    
		    private string waypointcountrycodeField;
		    
		    private Extensions_t extensionsField;
		    
		    ///<remarks/>
		    [XmlElement("waypoint-identifier")]
		    public string waypointidentifier {
		        get {
		            return this.waypointidentifierField;
		        }
		        set {
		            this.waypointidentifierField = value;
		        }
		    }
		    
		    ///<remarks/>
		    [XmlIgnore()]
		    public WaypointType_t WaypointType {
		        get {
		            return this.waypointtypeField;
		        }
		        set {
		            this.waypointtypeField = value;
		        }
		    }
		}
}}
