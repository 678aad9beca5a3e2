/* FiledPlan.Storage.cs
 * 
 * Keeps track of where the Filed Plans are saved on the phone, and their
 * ultimate transitions/deletion.
 */

using System;
using System.IO;
using System.Collections.Generic;

namespace lorriRo
{
	public partial class FlightPlan
	{
		public partial class FiledPlan
		{
			public static partial class Storage
			{
				/// <summary>
				/// Each path is computed on first access and then cached, and each ends with '/' so
				/// file names can be appended directly.
				/// </summary>
				private static string s_BaseFolder;
				private static string s_HistoryFolder;
				private static string s_RecentFolder;
				private static bool s_HasCheckedExcessHistory;
				private static Time s_EarliestTimeToExpireIfrPlans;

				public static string BaseFolder
				{
					get
					{
						if( s_BaseFolder == null )
						{
							// s_BaseFolder is set before the sub folders are touched, so their
							// getters, which read BaseFolder, get the cached value instead of
							// re-entering this branch.
							s_BaseFolder = Constants.UserDir + "#FiledPlans/";
							Utilities.Paths.EnsureDirectoryExists( s_BaseFolder );
							// make sure the sub folders are created as well
							_ = RecentFolder;
							_ = HistoryFolder;
						}
						return s_BaseFolder;
					}
				}
				public static string HistoryFolder
				{
					get
					{
						if( s_HistoryFolder == null )
						{
							s_HistoryFolder = BaseFolder + "#History/";
							Utilities.Paths.EnsureDirectoryExists( s_HistoryFolder );
						}
						return s_HistoryFolder;
					}
				}
				/// <summary>
				/// A new DirectoryInfo is made on each access.
				/// </summary>
				public static DirectoryInfo RecentDirectory => new DirectoryInfo( RecentFolder );
				public static string RecentFolder
				{
					get
					{
						if( s_RecentFolder == null )
						{
							s_RecentFolder = BaseFolder + "#Recent/";
							Utilities.Paths.EnsureDirectoryExists( s_RecentFolder );
						}
						return s_RecentFolder;
					}
				}

				/// <summary>
				/// A missing file is not logged here; on success the loaded record keeps the path
				/// it came from.
				/// </summary>
				public static FiledPlan LoadRecord(string reason, string filepath)
				{
					if( filepath == null )
						return null;

					var ffp = _LoadFromFilepath( reason, filepath, null, true );
					if( ffp != null )
					{
						ffp.Filepath = filepath;
					}
					return ffp;
				}

				public static FiledPlan LoadExactMatchElseNull(FlightPlan fp)
				{
					// Looks only in the recent folder, under the base name the plan gives now;
					// passing fp makes the loader attach the record to that plan.
					var filepath = Naming.GetFilepathInRecents( fp, out _ );
					return _LoadFromFilepath( "LoadExactMatch", filepath, fp, true );
				}

				internal static FiledPlan _LoadFromFilepath(string reason, string filepath, FlightPlan fp = null, bool isMissingFileAcceptable = false)
				{
					if( filepath == null )
						return null;

					FileStream stream = null;
					try
					{
						if( !Utilities.Paths.FileExists( filepath ) )
						{
							if( !isMissingFileAcceptable )
							{
								Log.CodingError( "FFP.LoadFromFilepath() - file not found: {0}, {1}", reason, filepath );
							}
							return null;
						}

						// The flag is meant to be set only during the Deserialize call; the
						// finally block also clears it, so an exception cannot leave it set.
						IsDeserializationInProgress = true;
						// FileShare.None keeps the file locked while the stream is open, which is
						// why the stream is disposed before the delete below.
						stream = new FileStream( filepath, FileMode.Open, FileAccess.Read, FileShare.None );
						var ffp = (FiledPlan) Serializer.Deserialize( stream );
						IsDeserializationInProgress = false;

						if( ffp.FilenameBase == null )
						{
							// A record with no stored base name gets one derived from its file
							// path.
							ffp._FixFilenameBase( filepath );
						}
						ffp._isDoneLoading = true;

						if( fp != null )
						{
							// A record that matches less closely than an exact match is logged but
							// still attached to the plan.
							if( ffp.CheckCompatibility( fp, null ) > FFPCompatibility.ExactMatch )
							{
								Log.CodingError( "FFP._LoadFromFilepath() - non-match being attached: {0} vs {1}", ffp.FilenameBase, fp.GetFiledPlanBaseName( null ) );
							}
							fp.SetAssociatedFiledPlan( "FFP_LoadFromFilepathSuccess", ffp );
						}
						// A successful load clears the failure count for this path.
						s_LoadSuccessiveFailures.Remove( filepath );
						return ffp;
					}
					catch( Exception e )
					{
						Log.Error( "FlightPlanList.Load() - failed with exception: {0}, {1}", filepath, e );

						// Failure counts are kept per path, and a missing entry reads as 0.
						// Example: the first failure stores 1; the second reaches 2 and, if the
						// file still exists, asks the user, after which the count goes back to 0
						// whatever the answer.
						s_LoadSuccessiveFailures.TryGetValue( filepath, out int failures );
						failures++;
						if( failures >= 2 && Utilities.Paths.FileExists( filepath ) )
						{
							failures = 0;
							iMessageBox.HighlightConfirmButton();
							var result = iMessageBox.ShowModal( (IForm) null,
								"Filed Plan record appears to be corrupted, and cannot be loaded. This may mean that you need to go direct to 1-800-WX-BRIEF, to handle this filed plan appropriately.\n\nTap 'OK' to proceed with deleting this corrupted local file.\n\n(filepath: " + filepath + ")",
								"Corrupted - Filed Plan Record",
								iMessageBox.Buttons.OKCancel );
							if( result == iDialogResult.OK )
							{
								stream?.Dispose();
								stream = null;
								DeleteFiledPlan( filepath );
							}
						}
						s_LoadSuccessiveFailures[ filepath ] = failures;
						return null;
					}
					finally
					{
						IsDeserializationInProgress = false;
						stream?.Dispose();
					}
				}

				public static FiledPlan FindSimilarOrCreate_AndAssociate(FlightPlan fp, FFPCompatibility maxCompat, out FFPCompatibility compat)
				{
					var ffp = _FindSimilar( fp, maxCompat, out compat );
					// When no similar record is found, a new one is made for the plan and reported
					// as an exact match. A record that is found is attached to the plan, and
					// compat keeps the value from the search.
					if( ffp == null )
					{
						ffp = FiledPlan.Create( fp, null, true );
						compat = FFPCompatibility.ExactMatch;
					}
					else
					{
						fp.SetAssociatedFiledPlan( "FindSimilarOrCreate-Found", ffp );
					}
					return ffp;
				}
			}
		}
	}
}
