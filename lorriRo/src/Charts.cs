/*
 * Finds, groups and caches an airport's charts (approach plates and airport diagrams), and shows a
 * selected chart on the map overlays. AirportCharts.Create builds an AirportCharts, whose
 * constructor calls LoadChartFiles once for plates and once for diagrams. LoadChartFiles tries a
 * streamed index without streaming, then a local state condo file, then the streamed index with
 * streaming allowed. It turns the file names into FileSets grouped by nice name, attaches georef
 * data, sorts them, numbers them and caches the list in NavDB.Cache. Controller takes a FileSet,
 * decides between in-map and full-screen display, records the last chart shown and warns once when
 * a state's charts have expired.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Xml.Schema;
using System.Threading;
using Microsoft.VisualBasic;
using lorriRo.Licensing;
using lorriRo.Updating;
using Airport = lorriRo.Airport;


namespace lorriRo
{
	public partial class Charts
	{
		/// <summary>
		/// Saved map view per plate, keyed by FileSet.UniqueID; CachePlateCropping adds entries
		/// only while the map is in NonGeorefPlates mode.
		/// </summary>
		protected static Dictionary<string, Cropping> s_PreviewPlateCroppings = new Dictionary<string, Cropping>();

		/// <summary>
		/// Removing the entry means the next CachePlateCropping creates a fresh Cropping, so
		/// FullScale is taken again from the map's current scale; plate must not be null because
		/// UniqueID is read unconditionally.
		/// </summary>
		public static void ClearPlateCroppingCache(FileSet plate)
		{
			if (s_PreviewPlateCroppings.ContainsKey(plate.UniqueID))
			{
				s_PreviewPlateCroppings.Remove(plate.UniqueID);
			}
		}

		/// <summary>
		/// FullScale is written only when the entry is first created, so it keeps the scale at
		/// first caching, while Center, Rotation and Scale are overwritten on every call; a null
		/// plate or any other map mode leaves the cache unchanged.
		/// </summary>
		public static void CachePlateCropping(FileSet plate)
		{
			if (plate != null)
			{
				AviationMap map = AviationMap.Instance;
				if (map.MapModeType == AviationMap.ModeType.NonGeorefPlates)
				{
					Cropping cropping;
					if (!s_PreviewPlateCroppings.TryGetValue(plate.UniqueID, out cropping))
					{
						cropping = new Cropping();
						cropping.FullScale = map.Scale;
						s_PreviewPlateCroppings.Add(plate.UniqueID, cropping);
					}
					cropping.Center = map.CenterLocationAbs;
					cropping.Rotation = map.Rotation;
					cropping.Scale = map.Scale;
				}
			}
		}

		/// <summary>
		/// The three name lists line up by position, e.g. position 2 is "Approach", "Approaches"
		/// and "IAP"; keep them the same length and order when adding a type.
		/// </summary>
		protected static List<string> s_ChartTypeNames = new List<string>(new string[] { "Diagram", "STAR", "Approach", "Departure", "Minimums", "Hotspot", "Legend", "Sketch", "Unknown" });
		protected static List<string> s_ChartTypePluralNames = new List<string>(new string[] { "Diagrams", "STARs", "Approaches", "Departures", "Minimums", "Hotspots", "Legends", "Sketch", "Unknown" });
		public static List<string> ChartTypeImageNames = new List<string>(new string[] { "AirportDiagram", "STAR", "IAP", "DP", "MIN", "Hot", "Legend", "Sketch", "Unknown" });

		/// <summary>
		/// Map view remembered for one plate: the scale when first cached plus the latest center,
		/// rotation and scale.
		/// </summary>
		protected class Cropping
		{
			public int FullScale;
			public Coordinate Center;
			public int Scale;
			public Angle Rotation;
		}

		/// <summary>
		/// One airport's charts, split into per-type lists plus AllCharts; state codes that are
		/// empty or not found in STANDARDSTATES are replaced by "XX" before the state condo or
		/// index file is located.
		/// </summary>
		public class AirportCharts
		{	private const string STANDARDSTATES = "AK,AL,AR,AZ,CA,CO,CT,DC,DE,FL,GA,HI,IA,ID,IL,IN,KS,KY,LA,MA,MD,ME,MI,MN,MO,MS,MT,NC,ND,NE,NH,NJ,NM,NV,NY,OH,OK,OR,PA,PR,RI,SC,SD,TN,TX,UT,VA,VI,VT,WA,WI,WV,WY";
			/// <summary>
			/// Process-wide cache keyed by airport code; Create clears it completely once it holds
			/// 3 entries, so it never holds more than 3 airports.
			/// </summary>
			public static Dictionary<string, AirportCharts> AptChartsCache = new Dictionary<string, AirportCharts>();
			/// <summary>
			/// State condo files found by GetCachedStateCondo when addToCache was false, keyed the
			/// same way ("CC-" + state + directory + prefix), so the .fix file is not parsed again
			/// on the next lookup.
			/// </summary>
			public static Dictionary<string, CondoFile> UncachedAirportResults = new Dictionary<string, CondoFile>();

			/// <summary>
			/// Set through the out parameters of LoadChartFiles; stays false when plates or
			/// diagrams were not requested at all.
			/// </summary>
			public bool ArePlatesMissing;
			public bool AreDiagramsMissing;
			public bool WasStreamingAttempted;
			/// <summary>
			/// Twelve or sixty seconds after construction; Create only rebuilds an incomplete
			/// cached entry after this time.
			/// </summary>
			public Time ExpirationTime;

			private static byte[] s_Buffer2;

			public bool AreAnyMissing { get { return ArePlatesMissing || AreDiagramsMissing; } }
			
			/// <summary>
			/// The per-type lists hold the same FileSet objects as AllCharts, filled by
			/// GetListByType in the constructor.
			/// </summary>
			public ChartList AirportDiagrams = new ChartList();
			public ChartList Approaches = new ChartList();
			public ChartList Departures = new ChartList();
			public ChartList STARs = new ChartList();
			public ChartList Minimums = new ChartList();
			/// <summary>
			/// Plates first, then diagrams, each part in the sorted order produced by
			/// LoadChartFiles.
			/// </summary>
			public ChartList AllCharts;

			public string AirportCode;
			public string StateCode;

			/// <summary>
			/// Expects existing to be in AllCharts and in the list for chart's type, and chart to
			/// have a type GetListByType maps to a list; both slots are replaced in place, so
			/// positions and FileSet.Index order are kept.
			/// </summary>
			public void ReplaceChart(FileSet existing, FileSet chart)
			{
				int idx = AllCharts.IndexOf(existing);
				AllCharts[idx] = chart;

				ChartList list = GetListByType(chart.ChartType);
				idx = list.IndexOf(existing);
				list[idx] = chart;
			}

			/// <summary>
			/// Returns null for Legend, Hotspot, Sketch and other types, so those charts live only
			/// in AllCharts.
			/// </summary>
			public ChartList GetListByType(Type chartType)
			{
				switch(chartType)
				{
					case Type.Approach: return Approaches;
					case Type.Departure: return Departures;
					case Type.STAR: return STARs;
					case Type.Diagram: return AirportDiagrams;
					case Type.Minimums: return Minimums;
					default: return null;
				}
			}

			/// <summary>
			/// Streaming allowed by default.
			/// </summary>
			public static AirportCharts CreateDiagramsOnly(string airportCode, string stateCode)
			{
				return CreateDiagramsOnly(airportCode, stateCode, true);
			}

			/// <summary>
			/// Passing a null plates directory skips plate loading, so the result holds diagrams
			/// only and is not stored in AptChartsCache.
			/// </summary>
			public static AirportCharts CreateDiagramsOnly(string airportCode, string stateCode, bool allowStreaming)
			{
				return new AirportCharts(airportCode, stateCode, null, Constants.AptDiagramsDir, allowStreaming);
			}

			public static AirportCharts Create(string airportCode, string stateCode)
			{
				return Create(airportCode, stateCode, true);
			}

			/// <summary>
			/// reload is true when a cached entry exists and means "reuse it"; it is cleared,
			/// forcing a rebuild, when there is no entry, or when the entry is incomplete or empty
			/// and past ExpirationTime. An entry with nothing missing but zero charts is only
			/// rebuilt if the nav database says the airport has a diagram or approach plates.
			/// Example: a cached entry with AreDiagramsMissing true, read after its ExpirationTime,
			/// is rebuilt.
			/// </summary>
			public static AirportCharts Create(string airportCode, string stateCode, bool allowStreaming)
			{
				AirportCharts result;
				bool reload = AptChartsCache.TryGetValue(airportCode, out result);
				if(result != null)
				{
					if(result.AreAnyMissing || result.AllCharts.Count == 0)
					{
						if(Time.ApplicationTime > result.ExpirationTime)
						{
							// If our app is running, but missing plates, then first check that our database actually has plates for this airport
							//NOTE: We could get the AirportHeader from the cached 'result', but we don't want a result that had no plates
							//	to cause this airport to never have its plates load. :/
							if(!result.AreAnyMissing)
							{
								// An invalid header or one without diagram or plate flags keeps
								// reload true, so the empty cached result is returned until it is
								// replaced.
								Airport.Header apt = NavDB.Find.AirportByCode(result.AirportCode);
								if(apt.IsValid && (apt.MoreInfo.HasDiagram || apt.MoreInfo.HasApproachPlates))
									reload = false;
							}
							else
								reload = false;
						}
					}
				}

				if(!reload)
				{
					// A new result is cached when nothing is missing or streaming was allowed; a
					// non-streaming result with missing parts is returned without being cached.
					result = new AirportCharts(airportCode, stateCode, Constants.PlatesDir, Constants.AptDiagramsDir, allowStreaming);
					if(!result.AreAnyMissing | allowStreaming)
					{
						// The whole cache is dropped, not just the oldest entry.
						if(AptChartsCache.Count >= 3)
							AptChartsCache.Clear();            // Don't cache more then 3 airports at a time

						AptChartsCache[airportCode] = result;
					}
				}
				return result;
			}

			/// <summary>
			/// Uses Create with streaming allowed; Legend, Hotspot and other types give null.
			/// </summary>
			public static ChartList GetCharts(string airportCode, string stateCode, Type chartType)
			{
				AirportCharts allTypes = AirportCharts.Create(airportCode, stateCode);
				switch(chartType)
				{
					case Type.Approach: return allTypes.Approaches;
					case Type.Departure: return allTypes.Departures;
					case Type.STAR: return allTypes.STARs;
					case Type.Minimums: return allTypes.Minimums;
					case Type.Diagram: return allTypes.AirportDiagrams;
					default: return null;
				}
			}

			/// <summary>
			/// Loads plates with no prefix (which GetStreamedIndexFile turns into "P_") and
			/// diagrams with "A_", then distributes AllCharts into the per-type lists.
			/// </summary>
			public AirportCharts(string airportCode, string stateCode, string rootPlatesDirectory, string rootAptDiagramsDirectory, bool allowStreaming)
			{
				WasStreamingAttempted = allowStreaming;
				AirportCode = airportCode;
				StateCode = stateCode;

				// Only get plates if there is no license or the license includes IFR
				ChartList plates = rootPlatesDirectory != null && (License.Instance == null || License.Instance.IncludesIFR) ? LoadChartFiles(airportCode, stateCode, rootPlatesDirectory, "", allowStreaming, out ArePlatesMissing) : null;
				// Both loads share the per-airport NavDB cache inside LoadChartFiles, so repeated
				// construction within five minutes does not reread condo files.
				ChartList diagrams = rootAptDiagramsDirectory != null ? LoadChartFiles(airportCode, stateCode, rootAptDiagramsDirectory, "A_", allowStreaming, out AreDiagramsMissing) : null;
				
				AllCharts = new ChartList();
				if(plates != null) AllCharts.AddRange(plates);
				if(diagrams != null) AllCharts.AddRange(diagrams);

				foreach(FileSet fileSet in AllCharts)
				{
					ChartList targetList = GetListByType(fileSet.ChartType);
					if(targetList != null)
					{
						// A diagram clears its list before being added, so AirportDiagrams ends up
						// holding only the last diagram in AllCharts order, while AllCharts keeps
						// all of them.
						if(fileSet.IsDiagram)
							targetList.Clear();

						targetList.Add(fileSet);
					}
				}

				// Example: while taxiing or in a later flight phase, an incomplete result is kept
				// for 60 seconds before Create retries; before taxi, only 12 seconds.
				int cacheSeconds = FlightPhaseManager.Instance.CurrentPhase >= FlightPhase.Taxi ? 60 : 12;
				ExpirationTime = Time.ApplicationTime + Time.FromSeconds(cacheSeconds);
			}

			/// <summary>
			/// Reports whether an airport has charts, first from local or cached data and then, if
			/// allowed and something is missing, from the streamed index files.
			/// </summary>
			public class ContentCheck
			{
				public readonly string AirportCode;
				public readonly string StateCode;
				public bool HasDiagram { get; private set; }
				public bool HasPlates { get; private set; }
				public bool HasCharts { get { return HasPlates || HasDiagram; } }
				public bool AreDiagramsMissing { get; private set; }
				public bool ArePlatesMissing { get; private set; }

				public ContentCheck(string aptCode, string state, bool allowStreaming)
				{
					AirportCode = aptCode;
					StateCode = state;

					// Streaming is disabled here so the local check cannot trigger downloads; the
					// streamed check below is separate and controlled by allowStreaming.
					AirportCharts cache = AirportCharts.Create(aptCode, state, false);
                    HasDiagram = cache.AirportDiagrams.Count > 0;
                    // Any chart beyond the diagram count is treated as a plate, so legends or
                    // hotspots in AllCharts also make HasPlates true.
                    HasPlates = cache.AllCharts.Count > cache.AirportDiagrams.Count;
					AreDiagramsMissing = cache.AreDiagramsMissing;
					ArePlatesMissing = cache.ArePlatesMissing;

					if(cache.AreAnyMissing && allowStreaming)
					{
						// Streaming is on, so check if charts are available on the server

						if(cache.AreDiagramsMissing)
						{
							bool isMissing = cache.AreDiagramsMissing;
							// isMissing is forwarded as an out parameter, so the value copied from
							// the cache is overwritten; only a null index file counts as missing.
							CondoFile.SearchableIndex2.IndexFile indexFile = GetStreamedIndexFile(state, Constants.AptDiagramsDir, "A_", true, ref isMissing);
							AreDiagramsMissing = indexFile == null;
							HasDiagram = indexFile != null && indexFile.HasHeader(aptCode);
						}

						if(cache.ArePlatesMissing)
						{
							bool isMissing = cache.ArePlatesMissing;
							CondoFile.SearchableIndex2.IndexFile indexFile = GetStreamedIndexFile(state, Constants.PlatesDir, "", true, ref isMissing);
							ArePlatesMissing = indexFile == null;
							HasPlates = indexFile != null && indexFile.HasHeader(aptCode);
						}
					}
				}
			}
			
			/// <summary>
			/// Splits a condo path into its parts. Example: "a/b/XX/P_XX-ILE2.pdf00001" gives name
			/// "P_XX-ILE2.pdf00001", category "P_", state "XX", airport "ILE2.pdf00001" (everything
			/// after the last dash), filenameLen 18 + 2 + 1 = 21, and nationSources "a/b/" with the
			/// trailing slash kept.
			/// </summary>
			public static CondoFile GetStreamedCondoFile(string condoFilepath, string filename, bool allowStreaming)
			{
				// This sucks, because we have to guess what the folder name, so we can try to get the existing cache with the state/folder,
				// so we don't need to automatically reload the file...

				string[] folders = condoFilepath.Split('/');
				int count = folders.Length;
				// Fewer than four path segments returns null without any lookup.
				if (count < 4) return null;			// We don't have the correct file structure for this to be a condo file

				string name = folders[count - 1];
				string sourceCategory = name.Substring(0, 2);					// P_XX-ILE2.pdf00001 = P_, A_
				string state   = folders[count - 2];
				int pos = name.LastIndexOf('-');
				string airport = name.Substring(pos + 1);

				int filenameLen = name.Length + state.Length + 1;
				string nationSources = condoFilepath.Substring(0, condoFilepath.Length - filenameLen);

				bool IsMissing = false;
				// nationSources becomes the source folder and the category becomes the file name
				// prefix of the streamed index lookup.
				return GetStreamedCondoFile(airport, state, Constants.CurrentRegionFolder, nationSources, sourceCategory, allowStreaming, out IsMissing);
			}

			/// <summary>
			/// Uses the current region as the nation folder.
			/// </summary>
			public static CondoFile GetStreamedCondoFile(string airportCode, string stateCode, string sourceFolder, string filenamePrefix, bool allowStreaming, out bool areChartsMissing)
			{
				return GetStreamedCondoFile(airportCode, stateCode, Constants.CurrentRegionFolder, sourceFolder, filenamePrefix, allowStreaming, out areChartsMissing);
			}
			
			/// <summary>
			/// Missing is true when the index file cannot be initialized; otherwise GetCondoFile
			/// may set it again for this airport.
			/// </summary>
			public static CondoFile GetStreamedCondoFile(string airportCode, string stateCode, string nationFolder, string sourceFolder, string filenamePrefix, bool allowStreaming, out bool areChartsMissing)
			{
				CondoFile.SearchableIndex2.IndexFile indexFile = GetStreamedIndexFile(stateCode, nationFolder, sourceFolder, filenamePrefix, allowStreaming, out areChartsMissing);
				
				areChartsMissing = indexFile == null;
				if(indexFile == null) return null;

				String5 airportId = new String5(airportCode);
				return indexFile.GetCondoFile(airportId, ref areChartsMissing);
			}

			/// <summary>
			/// The ref value coming in is ignored because it is passed on as out and always
			/// overwritten.
			/// </summary>
			public static CondoFile.SearchableIndex2.IndexFile GetStreamedIndexFile(string stateCode, string sourceFolder, string filenamePrefix, bool allowStreaming, ref bool areChartsMissing)
			{
				return GetStreamedIndexFile(stateCode, Constants.CurrentRegionFolder, sourceFolder, filenamePrefix, allowStreaming, out areChartsMissing);
			}

			/// <summary>
			/// Builds sourceFolder + state + "/" + prefix + state + ".six"; e.g. prefix "" and
			/// state "TX" give "&lt;sourceFolder&gt;TX/P_TX.six". Initialize decides, with
			/// allowStreaming, whether the index is usable; failure returns null with missing set
			/// to true.
			/// </summary>
			public static CondoFile.SearchableIndex2.IndexFile GetStreamedIndexFile(string stateCode, string nationFolder, string sourceFolder, string filenamePrefix, bool allowStreaming, out bool areChartsMissing)
			{
				if (filenamePrefix == "") filenamePrefix = "P_";

				// XX/P_XX.six
				string filePath = sourceFolder + stateCode + "/" + filenamePrefix + stateCode + ".six";

				CondoFile.SearchableIndex2.IndexFile indexFile = CondoFile.SearchableIndex2.IndexFile.GetOrCreate(filePath);
				if(!indexFile.Initialize(allowStreaming))
				{
					areChartsMissing = true;
					return null;
				}
				else
				{
					areChartsMissing = false;
					return indexFile;
				}
			}
			
			ChartList LoadChartFiles(string airportCode, string stateCode, string sourceFolder, string filenamePrefix, bool allowStreaming, out bool areChartsMissing)
			{
				// The key uses the state code before it is normalized to "XX", so an unknown state
				// gives a separate cache entry per spelling.
				string chartListKey = "LCF-" + airportCode + stateCode + sourceFolder + filenamePrefix;
				ChartList chartsForThisAirport = null;
				if(!NavDB.Cache.ContainsKey(chartListKey))
				{
					CoarseDate activationDate = CoarseDate.Null;
					CoarseDate expDate = CoarseDate.Null;

					if(string.IsNullOrEmpty(stateCode) || !STANDARDSTATES.Contains(stateCode))
						stateCode = "XX";
					
					chartsForThisAirport = new ChartList();
					try
					{
						var allChartFiles = new Dictionary<string, FileSet>();		// Organize by nice file set names to assign all files as file sets together
						string aptKey = null;

						// First try: the streamed index without streaming, so only data already
						// available is used.
						CondoFile sourceCondoFile = GetStreamedCondoFile(airportCode, stateCode, sourceFolder, filenamePrefix, false, out areChartsMissing);
						if(!areChartsMissing)
						{
							if(sourceCondoFile != null)
							{
								activationDate = sourceCondoFile.ActivationDate;
								expDate = sourceCondoFile.ExpirationDate;
							}
						}
						else
						{
							// Second try: map the current directory constant to its older folder
							// and read the local state condo, adding it to NavDB.Cache.
							string oldSourceFolder = sourceFolder;
							if(oldSourceFolder == Constants.PlatesDir)
								oldSourceFolder = Constants.Old_PlatesDir;
							if (oldSourceFolder == Constants.AptDiagramsDir)
								oldSourceFolder = Constants.Old_AptDiagramsDir;
							if (oldSourceFolder == Constants.ImagesDir)
								oldSourceFolder = Constants.Old_AptImagesDir;
							sourceCondoFile = GetCachedStateCondo(stateCode, oldSourceFolder, filenamePrefix, true);
							areChartsMissing = sourceCondoFile == null;
							if (!areChartsMissing)
							{
								activationDate = sourceCondoFile.ActivationDate;
								expDate = sourceCondoFile.ExpirationDate;
							}
							else
							{
								// Last try: the streamed index with streaming allowed; activation
								// and expiration dates stay Null if this fails too.
								sourceCondoFile = GetStreamedCondoFile(airportCode, stateCode, sourceFolder, filenamePrefix, true, out areChartsMissing);
								if(!areChartsMissing && sourceCondoFile != null)
								{
									activationDate = sourceCondoFile.ActivationDate;
									expDate = sourceCondoFile.ExpirationDate;
								}
							}
						}
					
						aptKey = airportCode ?? "";
						// With no condo file the lists stay empty, and the empty result is still
						// cached only if areChartsMissing ended false.
						List<string> fileList = sourceCondoFile != null ? sourceCondoFile.GetFileList(aptKey) : new List<string>();
						
						// First iterate over the list, looking for all chart images (non-data files).
						//	This creates all of the file sets, so when we look for geo-ref data
						//	in the second phase, we've already got the FileSets we need the geo-ref
						//	data matched with and we don't have to look it up once per file.
						foreach(string filename in fileList)
						{
							// Image files first, so all FileSets exist before the georef pass.
							if(!filename.EndsWith(".dat"))
								ProcessFile(airportCode, stateCode, filename, allChartFiles, sourceCondoFile, activationDate, expDate);
						}

						// Iterate over the list again, but this time only get the geo-ref data
						//	files (data files). And, we already have a dictionary of file sets
						//	to compare it with, to assign the geo-ref data to the appropriate
						//	file set.
						foreach(string filename in fileList)
						{
							if(filename.EndsWith(".dat"))
							{
								// Skip the date stamp at the front of the file name (up to the first dash)
								//	and the extension at the end. The rest of the filename remains the same.
								int dashPos = filename.IndexOf(@"-");
								// Drops everything up to the first dash and the last four
								// characters, then lowercases. Example: "X-ABC12.dat" gives
								// "abc12". Without a dash, IndexOf gives -1, so only the extension
								// is dropped.
								string s = filename.Substring(dashPos+1, filename.Length - dashPos-1 - 4).ToLower();
								// Every FileSet whose FaaFilename matches receives the data, not
								// just the first.
								foreach(FileSet fileSet in allChartFiles.Values)
								{
									if(fileSet.FaaFilename == s)
									{
										fileSet.HasGeorefInfo = true;
										fileSet.GeorefInfo = sourceCondoFile.GetGeoRefData(filename);
									}
								}
							}
						}
	
						// Replaces the empty list created above with the grouped sets.
						chartsForThisAirport = new ChartList(allChartFiles.Values);
						foreach(FileSet fileSet in chartsForThisAirport)
						{
							// Ensure that the files of a set are in page order.
							if (fileSet.Filenames.Count > 1)
							{
								bool isOrdered = true;
								Charts.File last = fileSet.Filenames[0];
								// Sorting happens only when a page is found out of order, so
								// already ordered sets keep their list untouched.
								for (int i = 1; i < fileSet.Filenames.Count; i++)
								{
									Charts.File file = fileSet.Filenames[i];
									if (last.PageNum > file.PageNum)
									{
										isOrdered = false;
										break;
									}
									last = file;
								}
								if (!isOrdered)
									fileSet.Filenames.Sort();
							}
						}

						// Now that we've got all of the file sets, sort them in category order.
						if(chartsForThisAirport.Count > 1)
							chartsForThisAirport.Sort();

						// Finally, ensure we have the chart's index (in sorted order) in the FileSet's
						//	Index variable. This way, we can pass around FileSet objects and always
						//	tell what the chart's index in the chart list is.
						int index = 0;
						foreach(FileSet fileSet in chartsForThisAirport)
						{
							// Index matches the position after sorting, so code holding only a
							// FileSet can find it in the list.
							fileSet.Index = index;
							index++;
						}

						// We need some charts to continue to come from streaming, but there could be some others coming from
						//	disk. Nevertheless, we still need to cache the results from this as they are sure to change
						if(!areChartsMissing || chartsForThisAirport.Count > 0)
						{
							// 5 * 60 = 300 seconds; a result that is missing and empty is not
							// cached, so the next call repeats all three tries.
							NavDB.Cache.Add(chartListKey, chartsForThisAirport, 5 * 60);		// Cache the results for five minutes
						}
					}
					catch(Exception ex)
					{
						// Nothing is cached on failure, so the method falls through to the empty
						// "missing" result below.
						Log.Error("Failed to read Condo File: {0}, {1}, {2}", airportCode, stateCode, ex);
					}
				}

				// The outcome is read back from NavDB.Cache, so a result that was not cached is
				// reported as missing with an empty list even if some files were found.
				if(NavDB.Cache.ContainsKey(chartListKey))
				{
					areChartsMissing = false;
					return (ChartList)NavDB.Cache.Get(chartListKey);
				}
				else
				{
					areChartsMissing = true;
					return new ChartList();
				}
			}

			/// <summary>
			/// A cached list answers directly, true only if non-empty; otherwise it tries the same
			/// three sources without building FileSets and returns true as soon as the condo lists
			/// any file for the airport. Any exception gives false.
			/// </summary>
			public static bool DoChartsExistForAirport(string airportCode, string stateCode, string sourceFolder, string filenamePrefix, ref bool isFileMissing)
			{
				// Check the cache first
				string chartListKey = "LCF-" + airportCode + stateCode + sourceFolder + filenamePrefix;
				if (NavDB.Cache.ContainsKey(chartListKey))
				{
					ChartList charts = NavDB.Cache.Get(chartListKey) as ChartList;
					if (charts != null && charts.Count > 0) return true;
					return false;
				}

				// Check the condo file list
				if (string.IsNullOrEmpty(stateCode) || !STANDARDSTATES.Contains(stateCode))
					stateCode = "XX";
				try
				{
					CondoFile sourceCondoFile = GetStreamedCondoFile(airportCode, stateCode, sourceFolder, filenamePrefix, false, out isFileMissing);
					if (sourceCondoFile == null)
						sourceCondoFile = GetCachedStateCondo(stateCode, sourceFolder, filenamePrefix, false);
					if (sourceCondoFile == null)
						sourceCondoFile = GetStreamedCondoFile(airportCode, stateCode, sourceFolder, filenamePrefix, true, out isFileMissing);
					if (sourceCondoFile == null)
						isFileMissing = true;
					if (sourceCondoFile != null)
					{
						string aptKey = airportCode;
						List<string> fileList = sourceCondoFile.GetFileList(aptKey);
						if (fileList != null && fileList.Count > 0)
							return true;
					}
					return false;
				}
				catch (Exception)
				{
					return false;
				}
			}

			/// <summary>
			/// Returns a state's local condo, from NavDB.Cache if present, else from
			/// UncachedAirportResults or by opening the ".fix" file in the converted folder. A null
			/// result is not remembered, so disk is checked again next time.
			/// </summary>
			public static CondoFile GetCachedStateCondo(string stateCode, string rootDirectory, string filenamePrefix, bool addToCache)
			{
				string stateCondoKey = "CC-" + stateCode + rootDirectory + filenamePrefix;
				if (!NavDB.Cache.ContainsKey(stateCondoKey))
				{
					CondoFile sourceCondoFile = null;
					if (!UncachedAirportResults.TryGetValue(stateCondoKey, out sourceCondoFile))
					{
						string condoPath = CondoFile.ConvertToOldFolder(rootDirectory);
						// Dates come from a ".lic" file beside the ".fix" file when it exists;
						// otherwise they keep whatever Create set.
						if (Utilities.Paths.FileExists(condoPath + filenamePrefix + stateCode + ".fix"))
						{
							try
							{
								sourceCondoFile = CondoFile.SearchableIndex.Create(condoPath, filenamePrefix + stateCode);
								if (sourceCondoFile != null)
								{
									var licPath = condoPath + filenamePrefix + stateCode + ".lic";
									if (Utilities.Paths.FileExists(licPath))
									{
										sourceCondoFile.ExpirationDate = new CoarseDate(ParseExpireDate(licPath, "end:"));
										sourceCondoFile.ActivationDate = new CoarseDate(ParseExpireDate(licPath, "start:"));
									}
								}
							}
							catch(Exception)
							{ }
						}
						if (!addToCache && sourceCondoFile != null)
							UncachedAirportResults.Add(stateCondoKey, sourceCondoFile);
					}
					// A remembered condo whose file has since disappeared is forgotten and null is
					// returned.
					if (sourceCondoFile != null && !sourceCondoFile.CondoFilename.FileExists())
					{
						sourceCondoFile = null;
						if (UncachedAirportResults.ContainsKey(stateCondoKey))
							UncachedAirportResults.Remove(stateCondoKey);
					}
					if (addToCache && sourceCondoFile != null)
					{
						if (UncachedAirportResults.ContainsKey(stateCondoKey))
							UncachedAirportResults.Remove(stateCondoKey);
						// 600 seconds = 10 minutes; the entry moves from UncachedAirportResults
						// into NavDB.Cache.
						NavDB.Cache.Add(stateCondoKey, sourceCondoFile, 600);		// Cache the template used to find an airport's file set for 10 minutes (not the results themselves)
					}
					return sourceCondoFile;
				}
				return (CondoFile)NavDB.Cache.Get(stateCondoKey);
			}
			
			/// <summary>
			/// Returns DateTime.MinValue when the label is absent, the value is empty or parsing
			/// throws.
			/// </summary>
			public static DateTime ParseExpireDate(string filename, string label)
			{
				string d = GetLicenseField(filename, label);
				DateTime dt = DateTime.MinValue;
				if (!string.IsNullOrEmpty(d))
				{
					try
					{
						dt = Utilities.ParseDate(d, null);
					}
					catch (Exception ex)
					{
						Log.WarnLimited("ParseExpireDate - failed: {0}, {1}", d, ex.Message);
					}
				}
				return dt;
			}

			/// <summary>
			/// Case-insensitive search for label; the value runs from just after the label to the
			/// next CRLF or the end of text, whitespace kept. Example: "start:ABC\r\nend:XYZ" with
			/// "end:" gives j 11, z 18, and "XYZ".
			/// </summary>
			public static string GetLicenseField(string filename, string label)
			{
				string rawfile = Utilities.ReadTextFile(filename);
				int j = rawfile.ToLower().IndexOf(label.ToLower());
				if (j >= 0)
				{
					int z = rawfile.IndexOf("\r\n", j + 1);
					if (z == -1) z = rawfile.Length;
					if (z > 0)
					{
						return rawfile.Substring(j + label.Length, z - j - label.Length);
					}
				}
				return null;
			}

			/// <summary>
			/// Builds a FileSet from the name and merges it into allChartFiles by NiceName; only
			/// the first FileSet for a name is kept, later ones just add their File to it. Files
			/// with an empty NiceName are dropped.
			/// </summary>
			void ProcessFile(string airportCode, string state, string filename,
					Dictionary<string, FileSet> allChartFiles, CondoFile sourceCondoFile, CoarseDate activationDate, CoarseDate expDate)
			{
				FileSet fileSet = new FileSet();

				fileSet.PopulateFromFilename(filename);
				fileSet.State = state;
				fileSet.AirportCode = airportCode;
				fileSet.CondoFile = sourceCondoFile;
				fileSet.ActivationDate = activationDate.ToDateTime();
				fileSet.ExpirationDate = expDate.ToDateTime();
				int pageNum = 1;
				if(fileSet.NiceName == null) fileSet.NiceName = string.Empty;
				// Removing the ", CONT." suffix lets continuation pages join their base chart:
				// CONT.1 becomes page 2, CONT.2 page 3.
				if(fileSet.NiceName.Contains(@", CONT.1"))
				{
					fileSet.NiceName = fileSet.NiceName.Replace(@", CONT.1", @"");
					pageNum = 2;
				}
				else if(fileSet.NiceName.Contains(@", CONT.2"))
				{
					fileSet.NiceName = fileSet.NiceName.Replace(@", CONT.2", @"");
					pageNum = 3;
				}
				else
				{
					// The filename is the full 8.3 it could have the postfix of -01, which is too much data to put into the FileSet more info, so
					//	let's see if we can determine the pageNum right now
					int pageNumStr = filename.IndexOf(".PDF00");
					if(pageNumStr > 0)
						pageNum = Convert.ToInt32(Conversion.Val(filename.Substring(pageNumStr+4,4)));
				}

				if(!String.IsNullOrEmpty(fileSet.NiceName))
				{
					FileSet tmpFileSet = null;
					if(allChartFiles.ContainsKey(fileSet.NiceName))
						tmpFileSet = allChartFiles[fileSet.NiceName];
					else
					{
						tmpFileSet = fileSet;
						allChartFiles.Add(tmpFileSet.NiceName, tmpFileSet);
					}

					// The File points at the kept set, not at the discarded new one.
					tmpFileSet.Filenames.Add(new File(filename, pageNum, tmpFileSet));
				}
			}
		}

		public partial class Controller
		{
            /// <summary>
            /// Registers itself as the static PlateOverlay or GeoDiagramOverlay by layer type, so
            /// the last Controller built for a type wins; the first Controller also starts the
            /// shared image loader thread.
            /// </summary>
            public Controller(string name, GeorefPlateLayer layer)
            {
                this.Name = name;
                this.Layer = layer;
                if (layer.ChartType == AviationMap.VectorLayerType.PlateOverlay)
                    PlateOverlay = this;
                else
                    GeoDiagramOverlay = this;

				if(s_ImgLoader == null)
				{
					s_ImgLoader = new Thread(_LoadImageLoop);
					s_ImgLoader.Name = "ChartImageLoader";
					s_ImgLoader.Start();
				}
			}

			public string Name { get; private set; }

			public override string ToString()
			{
				return "CharsCtrl[" + Name + "]";
			}

			public static GeorefPlateLayer ActiveLayer
			{
				get { return GeorefPlateLayer.ActiveLayer; }
			}

			public bool DoNotClampScaleOnNextShow;
			/// <summary>
			/// Stored on the layer, not on the controller.
			/// </summary>
			public FileSet CurrentChart
			{
				get { return Layer.CurrentChart; }
				set { Layer.CurrentChart = value; }
			}

			public readonly GeorefPlateLayer Layer;
			public ChartList PeerPlates = new ChartList();
			
			public static void SetMapModeToChart(FileSet chart)
			{
				// By default, we will show plates in the selected map view mode, but other ways of calling
				//	our show chart system will not have a specific fullscreen/in-map mode.
				SetMapModeToChart(chart, true);
			}			

			/// <summary>
			/// Unhides diagrams, then picks the georef diagram overlay or the plate overlay. A
			/// diagram headed for full screen while not already full screen, on an empty overlay or
			/// in sketch mode, goes straight to full screen unless another chart holds it.
			/// Otherwise the chart is shown on the overlay, and full screen is entered afterwards
			/// if wanted.
			/// </summary>
			public static void SetMapModeToChart(FileSet chart, bool allowFullscreenMode)
            {
                // If we have an airport diagram to show, then make sure it is not hidden
                if (chart.IsDiagram)
                {
                    GeorefPlateLayer.HideAptDiagram = false;
                    SetAirportDiagramVisibility(chart.AirportCode, true);
                }

                // By default, we will show plates in the selected map view mode, but other ways of calling
                //	our show chart system will not have a specific fullscreen/in-map mode.
                bool showInFullScreen = allowFullscreenMode && ((FileSet.DefaultDiagramsToFullscreen && chart.IsDiagram) || (FileSet.DefaultPlatesToFullscreen && !chart.IsDiagram) || AviationMap.Instance.IsSketchMode);
                
				Charts.Controller overlay = chart.IsGeorefDiagramNotFullScreen ? Charts.GeorefPlateLayer.GeoDiagramOverlay.Controller : Charts.GeorefPlateLayer.PlateOverlay.Controller;
				bool showWithChart = overlay.CurrentChart == null || AviationMap.Instance.IsSketchMode;
				if(!FileSet.ShowInFullScreen && showInFullScreen && chart.IsDiagram && showWithChart)
                {
                    if (GeorefPlateLayer.ChartToShowFullScreen == null)
                        GeorefPlateLayer.ShowFullScreen(chart, overlay);
					else
						overlay.ShowChart(chart, true);
                }
                else
                {
                    if (!showInFullScreen) FileSet.ShowInFullScreen = false;
                    overlay.ShowChart(chart, true);
                    if (showInFullScreen) EFIS.Instance.EnsureNotActive();
                    if (showInFullScreen && !FileSet.ShowInFullScreen)
                    {
                        GeorefPlateLayer.ShowFullScreen(chart, overlay);

                        //move and zoom to the scale/location on show/hide when *not in* full screen
                        if (chart.LastMapScale != 0)
                        {
                            AviationMap.Instance.SetScale(chart.LastMapScale);
                            AviationMap.Instance.CenterLocationAbs = chart.LastMapCenter;
                        }
                    }
                }
            }

			/// <summary>
			/// Does nothing.
			/// </summary>
			public static void AutoShowLastSelectedPlate(Airport.Header airport, bool forced)
			{
			}

			public static FileSet LastChartShown { get; private set; }
			
			public void ClearLastChart()
			{
				_lastChart = null;
				_lastReqChart = null;
			}
			
            /// <summary>
            /// LastChartShown is set before _ShowChart, so it holds the request even on failure,
            /// and is set again afterwards because _ShowChart may swap chart through ref. Charts
            /// other than in-map georef diagrams are recorded as the airport's last viewed plate.
            /// </summary>
            public bool ShowChart(Charts.FileSet chart, bool centerMap = false)
            {
                LastChartShown = chart;
                if (_ShowChart(ref chart, centerMap))
                {
                    UI.Instance.HideContextOptions();
                    LastChartShown = chart;
                    if (!chart.IsGeorefDiagramNotFullScreen)
                    {
                        PlateSetData plateSetData;
                        if(!LastChartViewedPerAirport.TryGetValue(chart.Airport.AirportCode, out plateSetData))
                            LastChartViewedPerAirport[chart.Airport.AirportCode] = plateSetData = new PlateSetData(chart.Airport.AirportCode);
                        plateSetData.SetPlate(chart);
                    }
                    if (chart.HasGeorefInfoAndNotFullscreen)
						AviationMap.Instance.EnsureNormalMapMode();
                    // Check if this chart is expired and show a message                    
                    if(!String.IsNullOrEmpty(chart.State))
                    {
						var stateCode = StateDefs.FindStateNameDef(chart.State);
					    string category = chart.IsDiagram ? "Diagrams" : "Plates";
						// One warning per state and category, e.g. "TX-Plates", kept in
						// _previouslyWarnedCharts; legends never warn.
						string key = chart.State + "-" + category;
						if(!chart.IsLegend && chart.ExpirationDate < Time.Now && !_previouslyWarnedCharts.Contains(key))
						{
							_previouslyWarnedCharts.Add(key);
							var message = category + " for " + stateCode.Name + "(" + stateCode.Code + ") expired on " + chart.ExpirationDate.ToString("M/d/yyyy", CurrentState.DateTimeFormatter);
							// The warning is shown two seconds later, not during the show itself.
							Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), () => _ShowChartExpiration(message, category, chart));
						}
                    }
					
                    AviationMap.Instance.SetMapChanged("ChartShown");
                    return true;
                }
                AviationMap.Instance.SetMapChanged("ChartHidden");
                return false;
            }
            
            /// <summary>
            /// Keeps rescheduling itself every two seconds while the map has rendered fewer than 7
            /// times or search results, context options or a visible modal form are showing.
            /// </summary>
            private void _ShowChartExpiration(string message, string category, Charts.FileSet chart)
            {
                if (AviationMap.Instance._gisMapRenderCount < 7 || UI.Instance.IsSearchResultsViewVisible || UI.Instance.AreContextOptionsShowing ||
                    (UI.Instance.ActiveModalForm != null && UI.Instance.ActiveModalForm.Visible))
                    Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(2), () => _ShowChartExpiration(message, category, chart));
                else
                    iMessageBox.Show(CurrentState.AppForm, message, $"Warning: {category} Expired ({chart.State})", iMessageBox.Buttons.OK);
            }

            /// <summary>
            /// Always returns false so callers can return its result as "nothing shown".
            /// </summary>
            private bool _ClearCurrentChart()
            {
                CurrentChart = null;
                CurrentState.AviationMap.EnsureNormalMapMode();
                return false;
            }

			/// <summary>
			/// Replaces the first pinned plate with the same UniqueID by this instance, so the
			/// flight plan refers to the object being shown; a pinned plate that is already this
			/// object is left alone.
			/// </summary>
			public static void EnsureChartFromFlightPlan(Charts.FileSet chart)
			{
				if (chart != null)
				{
					string chartUserID = chart.UniqueID;
					for (int i = 0; i < CurrentState.FlightPlan.PinnedPlates.Count; i++)
					{
						Charts.FileSet existing = CurrentState.FlightPlan.PinnedPlates[i];
						if (existing.UniqueID == chartUserID)
						{
							if ((object)chart == (object)existing) break;
							CurrentState.FlightPlan.PinnedPlates[i] = chart;
							break;
						}
					}
				}
			}
			
			public static Controller PlateOverlay { get; private set; }
			public static Controller GeoDiagramOverlay { get; private set; }

			/// <summary>
			/// Both are cleared together by ClearLastChart.
			/// </summary>
			FileSet _lastChart;
			FileSet _lastReqChart;

			string _lastDateStampedKey = null;
			Bitmaps.Bitbank _lastDateStampedChart = default;
			static Bitmap s_DateStampSource;

			Airport.Details _lastAirportOfDiagram;
			internal NavDB.StaticString _lastAirportCodeOfDiagram;
			
			#region Pinned plate stuff
			/// <summary>
			/// 1024 * 16 = 16384 bytes.
			/// </summary>
			const int ClearByteSize = 1024*16;		// 16k
			static unsafe byte *s_ClearBytes;

			System.Drawing.Size _opacityMaskSize;
			IntPtr _opacityMaskSource;
			unsafe byte *_opacityMask;
			bool _isOpacityMaskDirty = true;

			internal bool IsOpacityMaskDisabled;			

			static bool s_FitFullScreenPlateUseCropCache;
			/// <summary>
			/// A string literal is interned, so every Controller instance holds the same lock
			/// object.
			/// </summary>
			internal object Lock = "Charts.Controller.Lock";
			#endregion

			/// <summary>
			/// Started once by the first Controller and shared by all of them.
			/// </summary>
			static System.Threading.Thread s_ImgLoader;

			#region Download warnings stuff

			List<NavDB.StaticString> _downloadWarnings = new List<NavDB.StaticString>();
			#endregion
		}
	}
}
