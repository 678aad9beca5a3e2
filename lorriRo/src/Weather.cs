/*
 * Keeps the application-wide weather display state and answers spatial searches for weather
 * reports. The static part holds flight-rule colors, age thresholds for METARs derived from the
 * forecast time, the enabled weather layers and the cloud display mode, and raises change events
 * whenever one of these really changes. SearchResults collects the nearest METARs, TAFs and winds
 * aloft around a point on first access. Controller merges stored report headers with per-station
 * updates received at runtime, keeping the newer of each pair, and drops expired reports from its
 * results. Updates are written under MetarsLock, and METAR searches read them under that same
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using lorriRo;
using lorriRo.Data;

using SkiaSharp;

namespace lorriRo
{
	public partial class Weather
	{
		public static bool IsSayWeatherEnabled = true;
		/// <summary>
		/// Six brushes, one per flight-rule color, in the order NotSet, Unknown, VFR, MVFR, IFR,
		/// LIFR; ReportColorPens below follows the same order.
		/// </summary>
		internal static iBrush[] ReportColorBrushes = new iBrush[]
		{
			iBrush.Create(iColors.UI.WeatherFR.NotSet), 
			iBrush.Create(iColors.UI.WeatherFR.Unknown), 
			iBrush.Create(iColors.UI.WeatherFR.VFR), 
			iBrush.Create(iColors.UI.WeatherFR.MVFR), 
			iBrush.Create(iColors.UI.WeatherFR.IFR), 
			iBrush.Create(iColors.UI.WeatherFR.LIFR)
		};
		internal static iPen[] ReportColorPens = new iPen[]
		{
			new iPen(iColors.UI.WeatherFR.NotSet),
			new iPen(iColors.UI.WeatherFR.Unknown),
			new iPen(iColors.UI.WeatherFR.VFR),
			new iPen(iColors.UI.WeatherFR.MVFR),
			new iPen(iColors.UI.WeatherFR.IFR),
			new iPen(iColors.UI.WeatherFR.LIFR)
		};

		/// <summary>
		/// NotSet and Unknown leave the control's current text color unchanged, MVFR gets the blue
		/// pair, and any other value falls to the default red pair.
		/// </summary>
		internal static void SetTextColor(lorriRo.Controls.iControl ctrl, FRType fr)
		{
			switch (fr)
			{
				case FRType.NotSet:
				case FRType.Unknown:
					break;
				case FRType.MVFR:
					ctrl.TextColor = MVFR_TextColor;
					break;
				default:
					ctrl.TextColor = IFR_TextColor;
					break;
			}
		}
		private static iColor MVFR_TextColor = new iColor(iColors.Blue_Dim, iColors.Blue_Dark);
		private static iColor IFR_TextColor = new iColor(iColors.Red_Dim, iColors.Red_Dark);

		/// <summary>
		/// Recomputed at most once per 15 seconds of application time, as ForecastTimeUTC minus 75
		/// minutes; e.g. a forecast time of 12:00 gives 10:45. The same refresh also sets
		/// MaxDateThreshold to forecast time plus 4 hours, so that field only changes when this
		/// getter is read.
		/// </summary>
		public static CoarseDate MetarAgedThreshold
		{
			get
			{
				if (Time.ApplicationTime.Milliseconds > s_TimeToUpdateMetarAgedThreshold.Milliseconds)
				{
					s_MetarAgedThreshold = new CoarseDate(ForecastTimeUTC - TimeSpan.FromMinutes(75));
					s_TimeToUpdateMetarAgedThreshold = Time.ApplicationTime + Time.FromSeconds(15);
					MaxDateThreshold = new CoarseDate(ForecastTimeUTC + TimeSpan.FromHours(4));
				}
				return s_MetarAgedThreshold;

			}
		}
		static CoarseDate s_MetarAgedThreshold;
		public static CoarseDate MaxDateThreshold;
		static Time s_TimeToUpdateMetarAgedThreshold;
		/// <summary>
		/// Cached like MetarAgedThreshold but refreshed every 30 seconds; the cutoff is
		/// ForecastTimeUTC minus 4 hours, so 12:00 gives 08:00.
		/// </summary>
		public static CoarseDate MetarExpiredThreshold
		{
			get
			{
				if (Time.ApplicationTime.Milliseconds > s_TimeToUpdateMetarExpiredThreshold.Milliseconds)
				{
					s_MetarExpiredThreshold = new CoarseDate(ForecastTimeUTC - TimeSpan.FromHours(4));
					s_TimeToUpdateMetarExpiredThreshold = Time.ApplicationTime + Time.FromSeconds(30);
				}
				return s_MetarExpiredThreshold;

			}
		}
		static CoarseDate s_MetarExpiredThreshold;
		static Time s_TimeToUpdateMetarExpiredThreshold;
		/// <summary>
		/// Zeroing both refresh times forces the next read of either threshold to recompute, as
		/// long as application time is past zero.
		/// </summary>
		public static void InvalidateThresholds()
		{
			s_TimeToUpdateMetarAgedThreshold.Milliseconds = 0;
			s_TimeToUpdateMetarExpiredThreshold.Milliseconds = 0;
		}

		private const int CvgMinVis = 60;
		private static DateTime s_ForecastTimeUTC;
		public static CoarseDate ForecastTimeUTC_Coarse;

		/// <summary>
		/// The setter does nothing for an equal value, so LayersChanged fires only on a real change
		/// and carries the full new flag set.
		/// </summary>
		public static WeatherLayers CurrentLayersEnabled
		{
			get
			{
				return s_LayersEnabled;
			}
			set
			{
				if (s_LayersEnabled == value)
				{
					return;
				}
				s_LayersEnabled = value;
				if(LayersChanged != null)
				{
					LayersChanged(value);
				}
			}
		}
		public static event Action<WeatherLayers> LayersChanged;
		static WeatherLayers s_LayersEnabled = WeatherLayers.Clouds | WeatherLayers.Winds;

		public static bool IsWeatherMode = false;

		public static bool AreCloudsEnabled
		{
			get { return GetWL(WeatherLayers.Clouds); }
			set { SetWL(WeatherLayers.Clouds, value); }
		}
		public static bool AreWindsEnabled
		{
			get { return GetWL(WeatherLayers.Winds); }
			set { SetWL(WeatherLayers.Winds, value); }
		}
		public static bool AreMetarsEnabled
		{
			get { return GetWL(WeatherLayers.MetarTAFs); }
			set { SetWL(WeatherLayers.MetarTAFs, value); }
		}
		public static bool AreMETsEnabled
		{
			get { return GetWL(WeatherLayers.METs); }
			set { SetWL(WeatherLayers.METs, value); }
		}

		/// <summary>
		/// These allow flags gate the Are...Shown properties below: a layer is shown only when it
		/// is both allowed here and enabled in CurrentLayersEnabled.
		/// </summary>
		public static bool AllowCloudsToShow = false;
		public static bool AllowWindsToShow = false;
		public static bool AllowMETsToShow = false;
		public static bool AllowMetarsToShow = false;
		public static bool AllowTAFsToShow = false;

		public static bool AreCloudsShown   { get { return GetShown(WeatherLayers.Clouds, AllowCloudsToShow); }  }
		public static bool AreWindsShown    { get { return GetShown(WeatherLayers.Winds, AllowWindsToShow); }     }
		public static bool AreMetarsShown   { get { return GetShown(WeatherLayers.MetarTAFs, AllowMetarsToShow); }}
		/// <summary>
		/// TAFs share the MetarTAFs layer bit with METARs but have their own allow flag, so either
		/// can be hidden on its own.
		/// </summary>
		public static bool AreTAFsShown     { get { return GetShown(WeatherLayers.MetarTAFs, AllowTAFsToShow); }}
		public static bool AreMETsShown     { get { return GetShown(WeatherLayers.METs, AllowMETsToShow); }       }

		static bool GetWL(WeatherLayers layer) { return (CurrentLayersEnabled & layer) != 0; }
		static bool GetShown(WeatherLayers layer, bool isAllowed) { return isAllowed && (CurrentLayersEnabled & layer) != 0; }

		/// <summary>
		/// Each change goes through the CurrentLayersEnabled setter, so LayersChanged is raised;
		/// clearing masks out the bit through uint and leaves the other bits as they were.
		/// </summary>
		static void SetWL(WeatherLayers layer, bool isOn)
		{
			if (isOn)
			{
				CurrentLayersEnabled |= layer;
			}
			else
			{
				CurrentLayersEnabled = (WeatherLayers)((uint)CurrentLayersEnabled & ~(uint)layer);
			}
		}

		public static void SynchEnabledLayers()
		{
		}
		public static void ApplyEnabledLayers()
		{
		}

		// --- cloud ---
		public static CloudMode CurrentCloudMode
		{
			get
			{
				return s_CurrentCloudMode;
			}
			// The derived altitude and coverage flags are updated before any event is raised, so
			// handlers read state that matches the new mode. IsCloudCoverageModeChanged fires only
			// when the coverage flag flips, while the full-mode event fires on every real mode
			// change.
			set
			{
				if (s_CurrentCloudMode == value)
				{
					return;
				}
				bool wasCoverage = IsCloudCoverageMode;
				s_CurrentCloudMode = value;
				IsCloudAltitudeMode = CurrentCloudMode == CloudMode.Base || CurrentCloudMode == CloudMode.Top;
				IsCloudCoverageMode = CurrentCloudMode == CloudMode.Cvg || CurrentCloudMode == CloudMode.CvgConv;
				if (CurrentCloudModeChanged != null)
				{
					CurrentCloudModeChanged(value);
				}
				if (IsCloudCoverageMode != wasCoverage)
				{
					if (IsCloudCoverageModeChanged != null)
					{
						IsCloudCoverageModeChanged(IsCloudCoverageMode);
					}
				}
				_RaiseFullCloudCoverageModeChange();
			}
		}
		private static CloudMode s_CurrentCloudMode = CloudMode.FR;
		public static bool IsCloudAltitudeMode { get; private set; } = false;
		public static bool IsCloudCoverageMode { get; private set; } = false;
		public static event Action<CloudMode> CurrentCloudModeChanged;
		public static event Action<bool> IsCloudCoverageModeChanged;
		public static event Action<FullCloudMode> FullCloudModeChanged;
		/// <summary>
		/// Recomputes and caches CurrentFullCloudMode before raising the event, so listeners and
		/// later readers see the same value.
		/// </summary>
		private static void _RaiseFullCloudCoverageModeChange()
		{
			FullCloudMode newMode = DetermineFullCloudMode();
			if(FullCloudModeChanged != null)
			{
				FullCloudModeChanged(newMode);
			}
		}
		private static float[] MinVis_FullCloudMode = new float[]
		{
			0,		// None,
			100,	// FR,
			100,	// IFR,
			122,	// LIFR,
			0,	// Ceiling,
			CvgMinVis,	// CvgHiLowMid,
			CvgMinVis,	// CvgHiLow,
			CvgMinVis,	// CvgHiMid,
			CvgMinVis,	// CvgLowMid,
			CvgMinVis,	// CvgConv,
			0,		// BaseAlt,
			0,		// TopAlt,
		};

		public static float GetMinVis()
		{
			return 122;
		}

		public static FullCloudMode DetermineFullCloudMode()
		{
			CurrentFullCloudMode = _DetermineFullCloudMode();
			return CurrentFullCloudMode;
		}
		/// <summary>
		/// Maps the cloud mode onto the wider FullCloudMode set; an unmatched mode gives
		/// FullCloudMode._None.
		/// </summary>
		private static FullCloudMode _DetermineFullCloudMode()
		{
			FullCloudMode mode;
			switch (CurrentCloudMode)
			{
				case CloudMode.None:
					mode = FullCloudMode.None;
					break;
				case CloudMode.FR:
					mode = FullCloudMode.FR;
					break;
				case CloudMode.IFR:
					mode = FullCloudMode.IFR;
					break;
				case CloudMode.LIFR:
					mode = FullCloudMode.LIFR;
					break;
				case CloudMode.Cient:
					mode = FullCloudMode.Ceiling;
					break;
				case CloudMode.Cvg:
					// The coverage variants are numbered on from CvgHiLowMid, so the coverage
					// mode's numeric value is added as an offset; a coverage mode with value 1
					// selects the member just after CvgHiLowMid.
					mode = (FullCloudMode)((byte)FullCloudMode.CvgHiLowMid + (byte)CurrentCloudCoverageMode);
					break;
				case CloudMode.CvgConv:
					mode = FullCloudMode.CvgConv;
					break;
				case CloudMode.Base:
					mode = FullCloudMode.BaseAlt;
					break;
				case CloudMode.Top:
					mode = FullCloudMode.TopAlt;
					break;
				default:
					mode = FullCloudMode._None;
					break;
			}
			return mode;
		}

		public static FullCloudMode CurrentFullCloudMode
		{
			get;
			private set;
		}
		public static int CurrentCloudLayerFocus
		{
			get
			{
				return s_CurrentCloudLayerFocus;
			}
			// Starts at -1; a real change raises the full cloud mode event, an equal value raises
			// nothing.
			set
			{
				if (s_CurrentCloudLayerFocus == value)
				{
					return;
				}
				s_CurrentCloudLayerFocus = value;
				_RaiseFullCloudCoverageModeChange();
			}
		}
		private static int s_CurrentCloudLayerFocus = -1;
		public static string CurrentCloudCoverageModeDesc()
		{
			switch (CurrentCloudCoverageMode)
			{
				case CloudCoverageMode.TOTAL: return "TOTAL";
				case CloudCoverageMode.Low: return "Low (FL00-12)";
				case CloudCoverageMode.Mid: return "Mid (FL12-24)";
				case CloudCoverageMode.High: return "High (FL24-90)";
				default: return "TOTAL";
			}

		}
		public static CloudCoverageMode CurrentCloudCoverageMode
		{
			get
			{
				return s_CurrentCloudCoverageMode;
			}
			// Raises the coverage event and then the full cloud mode event, since a coverage
			// change alters the Cvg member that _DetermineFullCloudMode picks.
			set
			{
				if (s_CurrentCloudCoverageMode == value)
				{
					return;
				}
				s_CurrentCloudCoverageMode = value;
				if (CurrentCloudCoverageModeChanged != null)
				{
					CurrentCloudCoverageModeChanged(value);
				}
				_RaiseFullCloudCoverageModeChange();
			}
		}
		private static CloudCoverageMode s_CurrentCloudCoverageMode = CloudCoverageMode.TOTAL;
		public static event Action<CloudCoverageMode> CurrentCloudCoverageModeChanged;

		/// <summary>
		/// A zero-tick stored value means live time, so the getter returns Time.UtcNow; any other
		/// value is a manually chosen forecast time.
		/// </summary>
		public static DateTime ForecastTimeUTC
		{
			get
			{
				if (s_ForecastTimeUTC.Ticks != 0)
				{
					return s_ForecastTimeUTC;
				}
				return Time.UtcNow;
			}
			// A manual time is stored one minute after the given value. Each change refreshes the
			// coarse copy, forces both thresholds to recompute on their next read, and invalidates
			// the TAFs drawn by the weather layer.
			set
			{
				if (value != s_ForecastTimeUTC)
				{
					s_ForecastTimeUTC = value;
					IsManualForecastTime = value.Ticks != 0;
					if (IsManualForecastTime)
					{
						s_ForecastTimeUTC += TimeSpan.FromMinutes(1);
					}
					ForecastTimeUTC_Coarse = new CoarseDate(s_ForecastTimeUTC);
					InvalidateThresholds();
					lorriRo.MapLayers.WeatherLayer.InvalidateTafs();
				}
			}
		}
		public static bool IsManualForecastTime { get; private set; } = false;

		/// <summary>
		/// Each list is searched lazily on first access and then cached, so reading Count runs all
		/// three searches. Each list holds at most five entries.
		/// </summary>
		public class SearchResults
		{
			public int Count
			{
				get { return Metars.Count + TAFs.Count + WindsAloft.Count; }
			}
			public Coordinate QueryLocation;
			public Distance MaxDistance;
			private List<Weather.Metar.Stub> _metars;
			public List<Weather.Metar.Stub> Metars
			{
				get
				{
					if(_metars == null)
					{
						// The METAR and TAF radius is the distance covered by
						// PixelCount.AboveStandard pixels at the query point, widened by 90,000
						// feet; the coordinate overload sorts nearest-first, so Take(5) keeps the
						// five closest.
						Distance sprib = NavDB.Find.ConvertPixelsToDist(QueryLocation, PixelCount.AboveStandard);
						sprib.Feet += 90000;
						_metars = new List<Metar.Stub>(CurrentState.WeatherController.MetarsGeoSearch(QueryLocation, sprib).Take(5));
					}
					return _metars;
				}
			}
			private List<Weather.WindsAloft> _windsAloft;
			public List<Weather.WindsAloft> WindsAloft
			{
				get
				{
					if (_windsAloft == null)
					{
						// Winds aloft use a fixed 100 nautical mile radius instead of the
						// pixel-based one.
						_windsAloft = new List<Weather.WindsAloft>(CurrentState.WeatherController.WindsAloftGeoSearch(QueryLocation, Distance.FromNauticalMiles(100)).Take(5));
					}
					return _windsAloft;
				}
			}
			private List<Weather.Taf.Stub> _tafs;
			public List<Weather.Taf.Stub> TAFs
			{
				get
				{
					if (_tafs == null)
					{
						Distance sprib = NavDB.Find.ConvertPixelsToDist(QueryLocation, PixelCount.AboveStandard);
						sprib.Feet += 90000;
						_tafs = new List<Weather.Taf.Stub>(CurrentState.WeatherController.TafsGeoSearch(QueryLocation, sprib).Take(5));
					}
					return _tafs;
				}
			}
			public SearchResults(Coordinate queryLocation)
			{
				QueryLocation = queryLocation;
			}

			/// <summary>
			/// Distance from the query point to the nearest METAR or TAF station found, or
			/// Distance.MaxValue when none is in range. Calling it runs both searches, so the
			/// results are ready when the popup shows them.
			/// </summary>
			public Distance ClosestReportDistance()
			{
				// Starts at Distance.MaxValue so that any station found is smaller, and the value
				// comes back unchanged when both lists are empty.
				Distance closest = Distance.MaxValue;
				foreach (var metar in Metars)
				{
					Distance d = QueryLocation.FindDistance(metar.Location);
					if (d < closest)
						closest = d;
				}
				foreach (var taf in TAFs)
				{
					Distance d = QueryLocation.FindDistance(taf.Location);
					if (d < closest)
						closest = d;
				}
				return closest;
			}
		}

		public partial class Controller
		{
			/// <summary>
			/// When set, every search skips its age check and returns reports of any age.
			/// </summary>
			public static bool DisableReportExpiration;

			private DataFile<Weather.Metar.Stub, Weather.Metar> _metarsDB { get { return Weather.Metar.Data; } }
			public DataFile<Weather.Taf.Stub, Weather.Taf> TafsDB { get { return Weather.Taf.Data; } }

			/// <summary>
			/// Age limits in hours for the searches: TAFs whose end time is more than 1 hour past
			/// and METARs reported more than 4 hours ago are left out.
			/// </summary>
			public int TAF_EXPIRE_HRS = 1;
			public int METAR_EXPIRE_HRS = 4;
			public int WINDS_EXPIRE_HRS = 12;

			public readonly object MetarsLock = new object();
			/// <summary>
			/// Runtime updates keyed by station ID; a search prefers them over the stored header
			/// when they are newer, and removes them when they are not.
			/// </summary>
			Dictionary<String5, Weather.Metar.Stub> _metarUpdates = new Dictionary<String5, Weather.Metar.Stub>();
			Dictionary<String5, Weather.Taf.Stub> _tafUpdates = new Dictionary<String5, Weather.Taf.Stub>();
			Dictionary<string, Weather.WindsAloft> _windsAloftUpdates = new Dictionary<string, Weather.WindsAloft>();
			Weather.Taf.Parser _tafParser = new Weather.Taf.Parser();
			Weather.WindsAloft.Parser _windsParser = new Weather.WindsAloft.Parser();
			lorriRo.Data.SectorTree<Weather.WindsAloft> _windsDB;
			GeoRectangle _validMetarsGeoRectangle;
			TimeSpan _adsbPlayerTimeOffset;
			DateTime _nextGeorectTest = DateTime.MinValue;

			/// <summary>
			/// Loads METAR, TAF and winds data in that order; the file names are given as .qtr
			/// paths.
			/// </summary>
			public Controller(string metarQtrFilename, string tafQtrFilename, string windsQtrFilename)
			{
				LoadMetars(metarQtrFilename);
				LoadTafs(tafQtrFilename);
				LoadWinds(windsQtrFilename);
			}

			// --- METAR ---

			public List<Weather.Metar.Stub> MetarsGeoSearch(Coordinate centerPoint, Distance radius)
			{
				// A rectangle search first narrows the candidates cheaply; then exact distance
				// drops the corners outside the circle and sorts nearest-first. Any failure is
				// logged and gives an empty list.
				try
				{
					var res = MetarsGeoSearch(new GeoRectangle(centerPoint, radius));
					var withDistance = res.Select(metar => new { metar = metar, distance = centerPoint.FindDistance(metar.Location) });
					var inRange = withDistance.Where(a => a.distance < radius);
					var nearestFirst = inRange.OrderBy(a => a.distance.Feet);
					return nearestFirst.Select(a => a.metar).ToList();
				}
				catch (Exception ex)
				{
					Log.Error("MetarsGeoSearch() - failed: {0}, {1}, {2}", centerPoint, radius, ex);
					return new List<Metar.Stub>(4);
				}
			}
			/// <summary>
			/// The two shorter overloads pass FRType.NotSet and LOD 0.
			/// </summary>
			public List<Weather.Metar.Stub> MetarsGeoSearch(GeoRectangle rect)
			{
				return MetarsGeoSearch(rect, FRType.NotSet, 0);
			}
			public List<Weather.Metar.Stub> MetarsGeoSearch(GeoRectangle rect, FRType minType)
			{
				return MetarsGeoSearch(rect, minType, 0);
			}
			List<Weather.Metar.Stub> _allMetarsInArea = new List<Weather.Metar.Stub>();
			List<Weather.Metar.Stub> _allMetarsInAreaNext = new List<Weather.Metar.Stub>();
			List<Weather.Metar.Stub> _metarSearchResult = new List<Weather.Metar.Stub>();
			/// <summary>
			/// Returns the controller's reusable _metarSearchResult, which the next search clears,
			/// so callers that keep results must copy them. Resetting the weather layer's
			/// TimeForNextQuery to zero happens before the search itself.
			/// </summary>
			public List<Weather.Metar.Stub> MetarsGeoSearch(GeoRectangle rect, FRType minType, uint lod)
			{
				if(lorriRo.MapLayers.WeatherLayer.Instance != null)
				{
					lorriRo.MapLayers.WeatherLayer.Instance.TimeForNextQuery = Time.Zero;
				}
				// MetarUpdate writes _metarUpdates under MetarsLock, which the search holds while it
				// reads them; the finally block always clears _isMetarUpdatesLocked, including when
				// an exception is thrown.
				try
				{
					_isMetarUpdatesLocked = true;
					bool dbEnabled = _metarsDB != null && _metarsDB.IsEnabled && _metarsDB.Headers.Count > 0;
					// ContainsCoord is used when the rectangle's width appears negative; otherwise
					// the unchecked variant is used.
					System.Func<Coordinate, bool> contains = rect.WidthAppearsNegative ? (System.Func<Coordinate, bool>)rect.ContainsCoord : rect.ContainsCoord_NoCheck;
					List<Weather.Metar.Stub> allMetarsInArea;

					// Candidates go into the spare list, which is then swapped with the current
					// one, so the list read under MetarsLock is the one filled by this call.
					lock (_allMetarsInAreaNext)
					{
						_allMetarsInAreaNext.Clear();
						if (dbEnabled)
						{
							foreach (var header in _metarsDB.Headers)
							{
								if (header.LOD >= lod)
								{
									if(contains(header.Location))
									{
										_allMetarsInAreaNext.Add(header);
									}
								}
							}
						}
						//swap
						var tmp = _allMetarsInArea;
						_allMetarsInArea = _allMetarsInAreaNext;
						_allMetarsInAreaNext = tmp;
						allMetarsInArea = _allMetarsInArea;
					}
					Lock.Execute(MetarsLock, "MetarsGeoSearch", () =>
					{
						_metarSearchResult.Clear();
						int missingAirportIDs = 0;
						// Example: at 12:00 UTC with METAR_EXPIRE_HRS at 4 the cutoff is 08:00, so
						// a report made at 07:55 is left out unless expiration is disabled.
						CoarseDate expiredDate = new CoarseDate(Time.UtcNow.AddHours(-METAR_EXPIRE_HRS));
						if (dbEnabled && allMetarsInArea.Count > 0)
						{
							lock (allMetarsInArea)
							{
								foreach (Weather.Metar.Stub header in allMetarsInArea)
								{
									Weather.Metar.Stub sr = header;
									if (sr.AirportID.EncodedValue != 0)
									{
										Weather.Metar.Stub sru;
										if (_metarUpdates.TryGetValue(sr.AirportID, out sru))
										{
											// An update replaces the header only when its date is
											// strictly later. An equal or older one is removed
											// from both update tables, so it is not checked again.
											if (sru.ReportedDate_UTC.CodedValue > sr.ReportedDate_UTC.CodedValue)
											{
												Log.WarnLimited(20, "MetarsGeoSearch() - adsb update FOUND: {0}, {1} > {2}", sr.AirportID, sru.ReportedDate_UTC, sr.ReportedDate_UTC);
												sr = sru;
											}
											else
											{
												Log.WarnLimited(20, "MetarsGeoSearch() - adsb update OLD: {0}, {1} <= {2}", sr.AirportID, sru.ReportedDate_UTC, sr.ReportedDate_UTC);
												//it is old, so remove it!
												_metarUpdates.Remove(sr.AirportID);
												Weather.Metar.Stub.MetarUpdates.Remove(sr.AirportID);
											}
										}
										if (DisableReportExpiration || (sr.ReportedDate_UTC.CodedValue > expiredDate.CodedValue))
										{
											if (sr.FR >= minType)
											{
												_metarSearchResult.Add(sr);
											}
										}
									}
									else
									{
										// Headers without an airport ID are counted and skipped.
										missingAirportIDs++;
									}
								}
							}
						}
						else
						{
							Log.WarnLimited(20, "MetarsGeoSearch() - no STR found: {0}", _metarUpdates.Count);
							// With no stored data, broadcast updates are used only at zoom level
							// 20 or below. The values are copied to an array, then the flag is
							// cleared; incoming updates wait for MetarsLock until the search ends.
							if (AviationMap.Instance.ZoomLevel <= 20)
							{
								Weather.Metar.Stub[] metarUpdates = _metarUpdates.Values.ToArray();
								_isMetarUpdatesLocked = false;

								foreach (Weather.Metar.Stub metarUpdate in metarUpdates)
								{
									Weather.Metar.Stub sr = metarUpdate;
									if (contains(sr.Location))
									{
										if (DisableReportExpiration || (sr.ReportedDate_UTC.CodedValue > expiredDate.CodedValue))
										{
											if (sr.FR >= minType)
											{
												_metarSearchResult.Add(sr);
											}
										}
									}
								}
							}
						}

						// Say-weather stations are added only when that feature is on and lod is
						// at most 1, with the same area, age and flight-rule filters.
						if(IsSayWeatherEnabled && lod <= 1)
						{
							foreach (var sameary in this.SayWeatherStations)
							{
								var sayweather = sameary;
								//if the vp boundaries contains the sayweather resource:
								if (contains(sayweather.Location))
								{
									//copy and add it to our search results:
									if (DisableReportExpiration || (sayweather.ReportedDate_UTC.CodedValue > expiredDate.CodedValue))
									{
										if (sayweather.FR >= minType)
										{
											_metarSearchResult.Add(sayweather);
										}
									}
								}
							}
						}
					}, 300);

					return _metarSearchResult;
				}
				catch (Exception exc)
				{
					Log.ErrorLimited("MetarGeoSearch() - failed: {0}, {1}", _metarUpdates.Count, exc);
					return new List<Metar.Stub>();
				}
				finally
				{
					_isMetarUpdatesLocked = false;
				}
			}
			Metar.Stub _nearestMetar = Weather.Metar.Stub.Null;

			/// <summary>
			/// Inserts "wx" before the last "data/" in the path; e.g. "/app/data/m.qtr" becomes
			/// "/app/wxdata/m.qtr". A path where "data/" is missing or starts at index 0 comes back
			/// unchanged.
			/// </summary>
			private string _ConvertResourceFilepath(string origName)
			{
				int offset = origName.LastIndexOf("data/");
				if (offset > 0)
				{
					string file = origName.Substring(offset + 5);
					return origName.Substring(0, offset) + "wxdata/" + file;
				}
				return origName;
			}

			private void LoadMetars(string metarQtrFilename)
			{
				try
				{
					string filename = _ConvertResourceFilepath(metarQtrFilename);
					string index = filename.Replace(".qtr", ".str");
					// Reading Weather.Metar.Data forces it to load now, so a failure is logged
					// here rather than at the first search.
					_ = Weather.Metar.Data;
				}
				catch(Exception exc)
				{
					Log.Exceptions.Log("Load Metars From STR", exc);
				}
			}

			public Time TimeForNextPressureUpdate;
			Weather.Metar.ParsedPressure _nearestPressure;
			bool _isCurrentPressureValid;
			public bool IsSayWeatherDataDirty;
			public Dictionary<String5, (string, Weather.Metar.Stub, Weather.Metar)> SayWeatherStationsTable = new Dictionary<String5, ValueTuple<string, Metar.Stub, Metar>>();
			public List<Weather.Metar.Stub> SayWeatherStations = new List<Weather.Metar.Stub>();
			
			public void MetarUpdate(string airport, string text)
			{
				_MetarUpdate(airport, text, true);
			}
			/// <summary>
			/// Returns the parsed report, or null when parsing fails, the airport ID is empty or
			/// shorter than 3 characters, or no station location is found. Only with
			/// registerAsUpdate set is the report stored for searches.
			/// </summary>
			private Weather.Metar _MetarUpdate(string airport, string text, bool registerAsUpdate)
			{
				try
				{
					Weather.Metar metar = new Weather.Metar();
					if (metar.Parse(text))
					{
						if (metar.AirportID.EncodedValue != 0 && metar.AirportID.Length >= 3)
						{
							metar.ParseDetails();
							String5 key = metar.AirportID;
							Coordinate loc = NavDB.Find.WeatherStationOrAirportLocationByICAO_Code(key);
							if (loc.IsValid)
							{
								metar.Location = loc;
								if (registerAsUpdate)
								{
									if (lorriRo.Adsb.AdsbStreamPlayback.Instance != null)
									{
										// During ADS-B playback the report is stamped with the
										// current coarse time instead of its own date.
										metar.ReportedDate_UTC = Time.CoarseUtcNow;
									}
									Weather.Metar.Stub stub = metar.ToStub();
									stub.Location = loc;

									// Reads and writes the update tables while holding MetarsLock,
									// the same lock the search uses.
									lock (MetarsLock)
									{
										Weather.Metar.Stub headerStub;
										if (!_metarUpdates.TryGetValue(key, out headerStub))
										{
											// The file position is taken from an earlier update
											// for this station, or else from the stored header, so
											// the stub still points at the station's stored
											// record.
											headerStub = Metar.Data.GetHeader(metar.AirportID);
										}
										stub.FilePosition = headerStub.FilePosition;
										_metarUpdates[key] = stub;
										Weather.Metar.Stub.MetarUpdates[key] = metar;
									}
								}
								return metar;
							}
							else
							{
								Log.WarnLimited(10, "MetarUpdate() - Failed to find Reporting Station/Location: {0}, {1}, {2}", metar.AirportID, metar.ReportedDate_UTC, text);
							}
						}
						else
						{
							Log.WarnLimited("MetarUpdate() - Null Airport ID: {0}", text);
						}
					}
					else
					{
						Log.WarnLimited("MetarUpdate() - failed to parse: {0}, {1}", airport, text);
					}
				}
				catch(Exception exc)
				{
					Log.Warn("MetarUpdate() - failed: {0}, {1}", text, exc);
				}
				return null;
			}

			private void LoadTafs(string tafQtrFilename)
			{
				try
				{
					_ = Taf.Data;
				}
				catch(Exception exc)
				{
					Log.Exceptions.Log("Load TAFs failed", exc);
				}
			}

			/// <summary>
			/// Same two-step search as the METAR version, without a try/catch, so exceptions reach
			/// the caller.
			/// </summary>
			public List<Weather.Taf.Stub> TafsGeoSearch(Coordinate centerPoint, Distance radius)
			{
				var res = TafsGeoSearch(new GeoRectangle(centerPoint, radius));
				var withDistance = res.Select(taf => new { taf = taf, distance = Distance.BetweenCoords(taf.Location, centerPoint) });
				var inRange = withDistance.Where(a => a.distance < radius);
				var nearestFirst = inRange.OrderBy(a => a.distance.Feet);
				return nearestFirst.Select(a => a.taf).ToList();
			}

			bool _isMetarUpdatesLocked;
			List<Weather.Taf.Stub> _allTafsInArea = new List<Weather.Taf.Stub>();
			List<Weather.Taf.Stub> _tafSearchResult = new List<Weather.Taf.Stub>();
			/// <summary>
			/// Unlike the METAR search, each call returns a new list, and the search runs while
			/// holding the _tafUpdates dictionary as its lock.
			/// </summary>
			public List<Weather.Taf.Stub> TafsGeoSearch(GeoRectangle rect)
			{
				if(lorriRo.MapLayers.WeatherLayer.Instance != null)
				{
					lorriRo.MapLayers.WeatherLayer.Instance.TimeForNextQuery = Time.Zero;
				}

				// This list is shared and filled inside the lock below.
				bool fromDB = TafsDB != null && TafsDB.IsEnabled && TafsDB.Headers.Count > 0;

				List<Weather.Taf.Stub> resultList = new List<Weather.Taf.Stub>();
				CoarseDate validDate = new CoarseDate(Time.UtcNow.AddHours(-TAF_EXPIRE_HRS));
				Lock.Execute(_tafUpdates, "TafsGeoSearch", () =>
				{
					_allTafsInArea.Clear();
					if (fromDB)
					{
						foreach (var header in TafsDB.Headers)
						{
							Coordinate loc = header.Location;
							if (rect.ContainsCoord(loc))
							{
								_allTafsInArea.Add(header);
							}
						}
					}
					if (fromDB && _allTafsInArea.Count > 0)
					{
						foreach (Weather.Taf.Stub header in _allTafsInArea)
						{
							Weather.Taf.Stub sr = header;
							Weather.Taf.Stub sru;
							if (_tafUpdates.TryGetValue(sr.AirportID, out sru))
							{
								// For TAFs an update wins ties: an equal posted date is enough,
								// while an older update is removed from both tables.
								if (sru.PostedDate_UTC.CodedValue >= header.PostedDate_UTC.CodedValue)
								{
									sr = sru;
								}
								else
								{
									//it is old, so remove it!
									_tafUpdates.Remove(header.AirportID);
									Weather.Taf.Stub.TafUpdates.Remove(header.AirportID);
								}
							}
							// A TAF is kept while its end time is later than now minus
							// TAF_EXPIRE_HRS; with 1 hour at 12:00, one ending at 11:30 is kept
							// and one ending at 10:45 is dropped.
							if (DisableReportExpiration || (sr.EndTimeUTC.CodedValue > validDate.CodedValue))
							{
								resultList.Add(sr);
							}
						}
					}
					else
					{
						// With no stored TAFs, or none in the rectangle, the search returns the
						// runtime updates inside the rectangle.
						foreach (Weather.Taf.Stub tafUpdate in _tafUpdates.Values)
						{
							Weather.Taf.Stub sr = tafUpdate;
							if (rect.ContainsCoord(sr.Location))
							{
								if (DisableReportExpiration || (sr.EndTimeUTC.CodedValue > validDate.CodedValue))
								{
									resultList.Add(sr);
								}
							}
						}
					}
				}, 300);

				return resultList;
			}

			/// <summary>
			/// A zero coded date is returned as the default date unchanged, so an unset date stays
			/// unset instead of becoming a real time.
			/// </summary>
			private CoarseDate _AddTime(TimeSpan timeAdd, CoarseDate date)
			{
				if (date.CodedValue == 0)
				{
					return default(CoarseDate);
				}
				DateTime dt = date.ToNullableDate().Value;
				dt += timeAdd;
				return new CoarseDate(dt);
			}
		}
	}
}
