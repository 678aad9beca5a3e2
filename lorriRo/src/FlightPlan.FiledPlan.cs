/*
 * Finds, renames, moves and prunes filed-plan records on disk. Each record is paired with a PDF at
 * the same path with a ".pdf" extension. _FindSimilar looks for the stored record closest to a
 * flight plan: first the associated plan if it is an exact match, then an exact-match load, then
 * the best file in the recent directory by compatibility and time-stamp distance. DoCleanup runs
 * its pass once per process: it expires old IFR records, re-saves legacy XML records, then moves
 * or deletes stale active records. Static flags and a time threshold keep these passes from
 * repeating.
 */
using System;
using static lorriRo.GeoShape;

namespace lorriRo
{
	//======================================================================================

	public partial class FlightPlan
	{
		//=================================================================================================

		public partial class FiledPlan
		{
			public static partial class Storage
			{
				public static bool IsDeserializationInProgress = false;

				static System.Collections.Generic.Dictionary<string, int> s_LoadSuccessiveFailures = new System.Collections.Generic.Dictionary<string, int>();

				#region General Utilities
				private static FlightPlan.FiledPlan _FindSimilar(FlightPlan fp, FFPCompatibility maxCompat
					, out FFPCompatibility compat)
				{
					FiledPlan associatedPlan = fp.AssociatedFiledPlan;
					// With no associated plan, compat starts at TooDifferent. Lower compatibility
					// values are closer matches, as the comparisons below show.
					compat = associatedPlan?.EnsuredAssociatedPlanCompat ?? FFPCompatibility.TooDifferent;
					if (compat == FFPCompatibility.ExactMatch)
					{
						return associatedPlan;
					}

					FlightPlan.FiledPlan ffp = LoadExactMatchElseNull(fp);
					if (ffp != null)
					{
						compat = FFPCompatibility.ExactMatch;
						fp.SetAssociatedFiledPlan("FFP-ExactMatchFound", ffp);
						return ffp;
					}

					string autoName = FiledPlan.Naming.GetAutoNameForPlan(fp);
					DateTime timeStamp = FiledPlan.Timing.ParseFilenameDateStamp(autoName);
					string pattern = PatternForSimilar(fp, maxCompat);
					if (pattern == null)
					{
						return associatedPlan;
					}

					// The start value is larger than any real gap, so the first file at a given
					// compatibility is always taken.
					double deltaMsec2 = Int64.MaxValue;
					var bestCompat = compat;
					string similar1Filepath = null;
					foreach (var fi in RecentDirectory.EnumerateFiles(pattern))
					{
						string filepath = fi.FullName;
						string filenameBase = FiledPlan.Naming.GetBasenameFromFilename(fi.Name);
						TimeSpan deltaTime = FiledPlan.Timing.ParseFilenameDateStamp(filenameBase) - timeStamp;
						var thisCompat = FiledPlan.CheckCompatibility(autoName, filenameBase);
						// A file wins if its compatibility is strictly better, or equally good
						// with a departure stamp closer to the plan's. The candidate must be at
						// least as good as the associated plan's compatibility.
						if (thisCompat <= bestCompat)
						{
							double msec = Math.Abs(deltaTime.TotalMilliseconds);
							if (thisCompat < bestCompat || msec < deltaMsec2)
							{
								bestCompat = thisCompat;
								similar1Filepath = filepath;
								deltaMsec2 = msec;
							}
						}
					}

					// Nothing at or within maxCompat yields null here, even when an associated
					// plan exists.
					if (bestCompat > maxCompat)
					{
						return null;
					}

					FFPCompatibility selected = bestCompat;
					ffp = _LoadFromFilepath("FindSimilarFFP", similar1Filepath);
					if (ffp != null)
					{
						return ffp;
					}
					return associatedPlan;
				}

				#region Naming Utilities
				private static string PatternForSimilar(FlightPlan fp, FFPCompatibility maxCompat)
				{
					return FlightPlan.FiledPlan.Naming._GetSearchFilePattern(FlightPlan.FiledPlan.Naming.GetAutoNameForPlan(fp), fp.IsIFR, maxCompat);
				}

				public static string AsPDFFilepath(string ffpFilepath)
				{
					if (ffpFilepath == null)
					{
						return null;
					}
					// For example, "x/plan.xml" becomes "x/plan.pdf".
					return System.IO.Path.ChangeExtension(ffpFilepath, "pdf");
				}
				#endregion Naming Utilities
				#endregion General Utilities

				#region Cleanup Related
				/// <summary>
				/// Runs once per process and keeps the history folder to at most 125 files. Once
				/// over the limit, five extra are removed. For example, 130 files give excess 5 + 5
				/// = 10 deletions, leaving 120.
				/// </summary>
				internal static void _RemoveExcessHistory()
				{
					if (s_HasCheckedExcessHistory)
						return;
					s_HasCheckedExcessHistory = true;

					var list = new System.Collections.Generic.List<string>(System.IO.Directory.GetFiles(HistoryFolder));
					const int maxCount = 125;
					int excess = list.Count - maxCount;
					if (excess > 0)
					{
						excess += 5;
						Log.Info("Removing {0} Excess Fss Records: {1} -> {2}", excess, list[0], list[excess - 1]);

						// Deletions follow sorted path order, so the lowest-sorting paths go
						// first.
						list.Sort();
						for (int i = 0; i < excess; ++i)
						{
							DeleteFiledPlan(list[i]);
						}
					}
				}

				/// <summary>
				/// Removes the record and its companion PDF. Empty or null paths are ignored.
				/// </summary>
				public static void DeleteFiledPlan(string filepath)
				{
					if (string.IsNullOrEmpty(filepath))
						return;
					Utilities.Paths.TryDeleteFile(filepath);
					Utilities.Paths.TryDeleteFile(AsPDFFilepath(filepath));
				}

				public static void MoveFiledPlan(string oldFilepath, string newFilepath)
				{
					if (string.IsNullOrEmpty(oldFilepath))
						return;
					Utilities.Paths.TryMoveFile(oldFilepath, newFilepath);
					Utilities.Paths.TryMoveFile(AsPDFFilepath(oldFilepath), AsPDFFilepath(newFilepath));
				}

				static bool s_HasDoneCleanup = false;

				/// <summary>
				/// The flag is set before the steps run, so a later call returns true even if this
				/// one returned false. A false return from ExpireIfrPlans skips the legacy move and
				/// the active-plan cleanup.
				/// </summary>
				public static bool DoCleanup()
				{
					if (s_HasDoneCleanup)
						return true;
					s_HasDoneCleanup = true;

					if (!ExpireIfrPlans())
						return false;
					_MoveLegacyFFPs();
					_CleanupActivePlans(true);
					return true;
				}
				#endregion Cleanup Related

				#region Storage Related

				#region _MoveLegacyFFPs 2019/06 LEGACY
				static void _MoveLegacyFFPs()
				{
					try
					{
						var baseDir = new System.IO.DirectoryInfo(FlightPlan.FiledPlan.Storage.BaseFolder);
						foreach (var v in baseDir.EnumerateFiles("*.xml"))
						{
							// Each legacy XML is re-saved through Save. The source file is deleted
							// only when that save succeeds. Any exception stops the whole pass and
							// is logged.
							var ffp = Storage.LoadRecord("MoveLegacyFFPs", v.FullName);
							if (ffp.Save("Moving Legacy FFPs"))
								v.Delete();
						}
					}
					catch (Exception ex)
					{
						Log.ErrorLimited("MoveLegacyFFPs() - failed: {0}", ex);
					}
				}
				#endregion _MoveLegacyFFPs 2019/06 LEGACY

				#region KLUDGE_HandleIFRIFR 2019/07
				/// <summary>
				/// Renames a path ending ".IFR.IFR.xml" to end ".IFR.xml", for example
				/// "a.IFR.IFR.xml" to "a.IFR.xml", and moves its PDF too. It returns true when it
				/// renamed the file.
				/// </summary>
				public static bool KLUDGE_HandleIFRIFR(string filepath)
				{
					var suff = ".IFR.IFR.xml";
					var newSuffix = ".IFR.xml";
					if (filepath.EndsWith(suff))
					{
						var newPath = filepath.Replace(suff, newSuffix);
						Storage.MoveFiledPlan(filepath, newPath);
						return true;
					}
					return false;
				}
				#endregion KLUDGE_HandleIFRIFR 2019/07

				#region ExpireIfrPlans
				public static bool ExpireIfrPlans()
				{
					// The scan is limited to once per 10 minutes of application time.
					if (Time.ApplicationTime < s_EarliestTimeToExpireIfrPlans)
					{
						return true;
					}
					s_EarliestTimeToExpireIfrPlans = Time.ApplicationTime + Time.FromMinutes(10);

					string pattern = FlightPlan.FiledPlan.Naming._GetFilePattern(true);
					string[] array = System.IO.Directory.GetFiles(FlightPlan.FiledPlan.Storage.RecentFolder, pattern);
					if (array != null && array.Length != 0)
					{
						foreach (string text in array)
						{
							// After the first rename the pass returns false, and any remaining
							// files wait for the next allowed scan.
							if (Storage.KLUDGE_HandleIFRIFR(text))
							{
								return false;
							}
							FlightPlan.FiledPlan ffp = Storage.LoadRecord("ExpireIfrPlans", text);
							if (ffp != null)
							{
								// A negative time until arrival means arrival is past. Below -4
								// hours, the record is archived as closed.
								if (ffp.GetTimeTilArrival().TotalHours < -4.0)
								{
									ffp.SetStateAndSave("ExpireIFR-Closed-FORCED", FlightPlan.FiledPlanState.Archived_Closed);
								}
							}
						}
					}

					return true;
				}
				#endregion ExpireIfrPlans

				#region _CleanupActivePlans
				private static void _CleanupActivePlans(bool keepSimilar)
				{
					string pattern = FlightPlan.FiledPlan.Naming._GetFilePattern(false);

					string[] files = System.IO.Directory.GetFiles(FlightPlan.FiledPlan.Storage.RecentFolder, pattern);
					// Records stamped more than 48 hours ago are candidates. A file name that
					// fails to parse yields DateTime.MinValue, so it also qualifies.
					DateTime beforeThis = Time.UtcNow.AddHours(-48);

					string similarToThis = CurrentState.FlightPlan.GetFiledPlanBaseName();

					foreach (string file in files)
					{
						DateTime dt = FiledPlan.Timing.ParseFilenameDateStamp(Utilities.Paths.GetFileNameFromPath(file));
						if (dt < beforeThis)
						{
							FlightPlan.FiledPlan ffp = Storage._LoadFromFilepath("CleanupOldActivePlans", file);
							if (ffp != null)
							{
								if (!ffp.IsOpen)
								{
									// Open records, and records at least Similar_1_DiffTimeSmall
									// to the current flight plan, are kept in place.
									if (!ffp.IsAtLeastAsSimilarAs(FlightPlan.FFPCompatibility.Similar_1_DiffTimeSmall, similarToThis, ffp.FilenameBase))
									{
										// Records that were briefed or filed move to history.
										// Others are deleted with their PDF.
										if (ffp.HasBriefing || ffp.WasFiled)
										{
											ffp.MoveToHistory(file);
										}
										else
										{
											Storage.DeleteFiledPlan(file);
										}
									}
								}
							}
						}
					}
				}
				#endregion _CleanupActivePlans
				#endregion Storage Related
			}
		}
	}
}
