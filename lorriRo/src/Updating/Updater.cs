/*
 * Downloads and deploys data updates: it builds the current and preview manifests from the server,
 * downloads each selected component file into the temp folder, and deploys it into its data folder
 * by moving it into place or by unzipping it. PrepareForUpdate runs BuildManifests under the
 * static Lock, and when only meta data is listed it installs that and builds again.
 * UpdateFromInternet then runs InstallUpdates for the current manifest and, optionally, the
 * preview one. Each install goes through DownloadAndDeployComponents, _DownloadAndDeployComponent,
 * DownloadFile and DeployComponent, while DownloadBytesReceived keeps the byte counters that drive
 * progress and cancel. Weather, FBO and NOTAM zips take a separate path that builds a one-group
 * manifest per data type and puts it in the Manifest field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Linq;
using ETree = lorriRo.Data.Tree<string, System.IO.FileSystemInfo>;
using EBranch = lorriRo.Data.Tree<string, System.IO.FileSystemInfo>.Branch;
using lorriRo.Data;
using lorriRo.Database;
using System.Text;
using lorriRo.Licensing;
using lorriRo.Database;
using lorriRo.Updating.Components.ZippedRegion;
using static lorriRo.Platform;
using lorriRo.Database;


namespace lorriRo.Updating
{
	/// <summary>
	/// An Updater instance holds the state of one run: its manifests, byte counters, cancel flag
	/// and the preview groups it touched. Each step reads what the previous one left, for example
	/// InstallUpdates works on the Manifest that BuildManifests or the weather path assigned. As a
	/// stop-rendering source it reports itself active while a download is in progress and before
	/// FileDeploymentTimeOut.
	/// </summary>
	class Updater : AviationMap.IStopRenderingSource
	{
		/// <summary> - IForm must be in the Main GUI Thread so the cross-thread invocation to get its text works - </summary>
		private StatusForm _statusForm;
		public readonly string Name;

		/// <summary> - This is the object which actually moves the bits from the server to the devices - </summary>
		public readonly UpdateManager UpdateManager;


		//----------------------------------------------------------------
		// parameters set externally before starting
		//----------------------------------------------------------------
		public int PercentDone;

		/// <summary>
		/// - Limits updating to just one file at a time (any file, or part of a group) -
		/// </summary>
		public bool IsUpdatingSingleFileOnly;


        //----------------------------------------------------------------
        //
        //----------------------------------------------------------------
        private static string s_FboVer;
        /// <summary>
        /// These static fields hold the last known versions of the weather, FBO info and airport
        /// NOTAM zips, and every Updater instance shares them. _GetWxVersion fills each one from
        /// its local version file only while it is null. UpdateWxZipFileFromInternet replaces it
        /// with the server version after a successful deploy.
        /// </summary>
        private static string s_NotamsVer;
        private static string s_WxVer;

        //----------------------------------------------------------------
        //
        //----------------------------------------------------------------
        public bool IsMandatoryDataCurrent;
        /// <summary>
        /// Set from Environment.TickCount when UpdateFromInternet starts, so it counts milliseconds
        /// since system start and can wrap like TickCount.
        /// </summary>
        public int TicksUpdateStarted;


        #region Updating Log And Event Notifications

        /// <summary>
        /// - Indicates if the Data Update Form is currently being displayed - 
        /// </summary>
        public static bool IsUpdateFormShown =>
            Forms.DataUpdateForm.Instance != null && Forms.DataUpdateForm.Instance.Visible;

        /// <summary>
        /// Reads the static UpdateManager.Instance, not the UpdateManager passed to this instance's
        /// constructor.
        /// </summary>
        public static bool IsDownloadingNow =>
            lorriRo.Updating.UpdateManager.Instance.IsDownloadingNow;


        /// <summary>
        /// Set while PrepareForUpdate is building manifests. A second caller sees it, polls until
        /// it clears, and then reports _prepareForUpdateSucceeded from the first run without
        /// building again.
        /// </summary>
        private bool _isPreparingForUpdate;
        private bool _prepareForUpdateSucceeded;

        /// <summary>
        /// Pushed to 60 seconds past the current application time when PrepareForUpdate and
        /// BuildManifests start and after each slow stage, so it always trails the latest progress
        /// by one minute.
        /// </summary>
        public Time EarliestTimeToExpireManifestBuild;


        /// <summary>
        /// The current manifest. BuildManifests sets it, and UpdateWxZipFileFromInternet also
        /// replaces it with a cached weather manifest, so after a weather update it holds that
        /// weather manifest rather than the data manifest.
        /// </summary>
        public Manifest Manifest;
        /// <summary>
        /// Non-null only when the server manifest is a preview and a current manifest could also be
        /// loaded; Manifest then holds the release named by the preview's LastReleaseSubFolder.
        /// </summary>
        public Manifest PreviewManifest;

        public int ItemsCompleted;
		public string DownloadCategory;
		public IComponentFolder DownloadFolder;
		public IComponent DownloadComponent;
		/// <summary>
		/// The ManifestBytes counters cover the manifest being installed, and InstallUpdates resets
		/// them. The Mandatory counters cover only mandatory groups when InstallUpdates runs in
		/// Mandatory mode. All the downloaded counters are raised in DownloadBytesReceived and
		/// lowered after failed attempts.
		/// </summary>
		public long ManifestBytesExpected;
		public long ManifestBytesDownloaded;
		public long MandatoryBytesExpected;
		public long MandatoryBytesDownloaded;
		
		/// <summary> Total expected bytes across all download requests. </summary>
		public long TotalBytesExpected;
		/// <summary> Total downloaded bytes across all download requests </summary>
		public long TotalBytesDownloaded;
		/// <summary>
		/// Added to TotalBytesDownloaded when progress is computed. Every DownloadBytesReceived
		/// call and every failed attempt sets it back to 0.
		/// </summary>
		public long TempBytesDownloaed;
		public long CurrentItemLength;
		public long CurrentItemBytesDownloaded;
		/// <summary>
		/// Set per component by DownloadAndDeployComponents: true for the current manifest, false
		/// for the preview.
		/// </summary>
		public bool IsCurrentDownloadOld;
		public bool IsDownloadingMandatoryDataNow;
		/// <summary>
		/// Counts components that failed one after another in DownloadAndDeployComponents; reaching
		/// 3 ends the set and asks the user to cancel. InstallUpdates and each successful component
		/// reset it to 0.
		/// </summary>
		private int _contiguousFailures;

		/// <summary>
		/// Carries progress text from SendUserMessage; isError is true only for the "retrying"
		/// notice after a failed file download.
		/// </summary>
		public event Action<string, bool> UserMessage;

		private void SendUserMessage(string text, bool isError)
		{
			if (UserMessage != null)
				UserMessage(text, isError);
		}

		/// <summary>
		/// Defaults to the largest time, so StillActive stays true for the whole download unless a
		/// caller sets an earlier limit.
		/// </summary>
		public Time FileDeploymentTimeOut = Time.MaximumValue;

		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public static event Action MapDataUpdated;
		/// <summary>
		/// Static, so subscribers are notified whichever Updater or caller raises it.
		/// </summary>
		public static void RaiseMapDataUpdated()
		{
			if (MapDataUpdated != null)
				MapDataUpdated();
		}

		/// <summary>
		/// NavDB is marked installed before the file is written, so it stays true even if the write
		/// fails and is only logged. An existing marker file is left as it is and is not rewritten.
		/// </summary>
		public static void CreateCompletionFile()
		{
			NavDB.IsDatabaseInstalled = true;

			if (!File.Exists(Constants.DataUpdateCompleteFile))
			{
                StreamWriter sw = null;
				try
				{
                    sw = new StreamWriter(Constants.DataUpdateCompleteFile, false);
                    sw.WriteLine("Data Download is Complete");
					Log.Warn("Data Update Completion Filed Created: {0}", Constants.DataUpdateCompleteFile);
				}
				catch (Exception ex)
				{
					Log.Error("CreateCompletionFile() - failed with exception: {0}", ex);
				}
				finally
                {
                    if(sw != null)
                    {
                        sw.Close();
                        sw.Dispose();
                        sw = null;
                    }
                }
			}
		}

		/// <summary>
		/// Set by CancelUpdate, by the prompt after three failures in a row, and in single-file
		/// mode when a file runs out of tries. The download loops check it after each file and each
		/// set, and DownloadBytesReceived returns its inverse.
		/// </summary>
		public bool WasCancelRequested { get; set; }


		/// <summary>
		/// Read from the licensing singleton on every access, so each check sees the current
		/// license.
		/// </summary>
		private Licensing.License License => Licensing.License.Instance;
		#endregion


		public Updater(string name, UpdateManager updateMgr)
		{
			this.Name = name;
			this.UpdateManager = updateMgr;
		}
		

		public override string ToString()
		{
			return "Updater[" + this.PercentDone + "%, ID: " + this.GetHashCode() + "]";
		}


		/// <summary>
		/// True only while UpdateFromInternet is running and before FileDeploymentTimeOut.
		/// </summary>
		bool AviationMap.IStopRenderingSource.StillActive()
		{
            return IsDownloadInProgress &&
				      Time.ApplicationTime < FileDeploymentTimeOut;
        }


		/// <summary>
		/// Preview groups whose folders received downloads; InstallUpdates clears it at the start
		/// of each call.
		/// </summary>
		private List<ComponentGroup> _groupsDownloading = new List<ComponentGroup>(0);

		/// <summary>
		/// Progress shown in the banner. It is updated per component only when
		/// ManifestBytesExpected is positive.
		/// </summary>
		public UpdateStatus Status = new UpdateStatus();

		#region WeatherDataDownloads


		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public bool UpdateWeatherFromInternet()
		{
            // With no weather base URL nothing is fetched and false is returned. Weather goes
            // first, and FBO info and airport NOTAMs are fetched only if weather succeeded; their
            // own results do not change the return value.
            if (Manifest.WxBaseURL == null)
				return false;

            // Loads the local version only if it is not cached yet, so a later
            // UpdateWxZipFileFromInternet can skip an unchanged download.
            _GetWxVersion("weather/weatherversion.txt", ref s_WxVer);
            var success = UpdateWxZipFileFromInternet("weather", ref s_WxVer);
			if(success)
			{
			    _GetWxVersion("fboinfo/fboinfoversion.txt", ref s_FboVer);
                UpdateWxZipFileFromInternet("fboinfo", ref s_FboVer);

			    _GetWxVersion("airportnotams/airportnotamsversion.txt", ref s_NotamsVer);
                UpdateWxZipFileFromInternet("airportnotams", ref s_NotamsVer);
			}

            // NextWeatherUpdateCompleted fires once: it is invoked only on success, but its
            // subscribers are dropped either way, so after a failed update they are discarded
            // without being called.
            if(NextWeatherUpdateCompleted != null)
			{
				if (success)
					NextWeatherUpdateCompleted();

				NextWeatherUpdateCompleted = null;
			}

			return success;
		}

        private void _GetWxVersion(string relpath, ref string cachedVer)
        {
            // The first line of the local version file under WxDataDir becomes the cached version.
            // It is read only while cachedVer is null, a missing file leaves it null, and a read
            // error sets it back to null so the next call tries again.
            if (cachedVer != null)
                return;

            string infoPath = $"{Constants.WxDataDir}{relpath}";
            StreamReader sr = null;
            try
            {
                if (!File.Exists(infoPath))
                    return;

                sr = new StreamReader(infoPath);
                cachedVer = sr.ReadLine();
            }
            catch (Exception err)
            {
                Log.WarnLimited("_GetFboVersion() - failed: {0}, {1}", infoPath, err.Message);
                cachedVer = null;
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
        }

        /// <summary>
        /// Static and one-shot: UpdateWeatherFromInternet clears it after each update that has
        /// subscribers.
        /// </summary>
        public static event Action NextWeatherUpdateCompleted;

        //----------------------------------------------------------------
        // New approach, combined Zipped folders and GetAspx URLs
        //----------------------------------------------------------------
        private static Dictionary<string, Manifest> s_WxManifests = new Dictionary<string, Manifest>();
 
        /// <summary>
        /// Builds a standalone manifest for one weather data type through get.aspx on the weather
        /// base URL. It holds a single mandatory, always-downloaded group "wxdata" with no license
        /// requirement, whose folder is "wxdata/" plus the current region folder. That group has
        /// one zipped-region folder with a single zip component.
        /// </summary>
        private Manifest _CreateWxManifest(string dataType)
        {
            var manifest = new Manifest();
            manifest.UseGetAspx = true;
            manifest.BaseURL = Manifest.WxBaseURL;
            manifest.RegionFolder = Constants.CurrentRegionFolder;
            manifest.ReleaseSubFolder = "";


            var wxCmpGroup = new ComponentGroup("Wx/FBO");
            wxCmpGroup.Manifest = manifest;
            wxCmpGroup.ID = "wxdata";
            wxCmpGroup.Folder = wxCmpGroup.ID + "/" + Constants.CurrentRegionFolder;
            wxCmpGroup.BaseFolder = wxCmpGroup.Folder;
            wxCmpGroup.OptionMode = Manifest.OptionMode.Mandatory;
            wxCmpGroup.Locality = Manifest.LocalityMode.ZippedRegion;
            wxCmpGroup.LicenseReq = LicenseRequirements._None;
            wxCmpGroup.IsAlwaysDownloaded = true;

            manifest.ComponentGroups = new List<lorriRo.Updating.ComponentGroup>(1);
            manifest.ComponentGroups.Add(wxCmpGroup);


            // The folder prefix is "", so the zip's file name is the bare data type plus ".zip".
            var folder = new Components.ZippedRegion.Folder("", wxCmpGroup);
            folder.Components = new List<Components.ZippedRegion.Component>(2);
            folder.SetFileExtensions("zip");


            _AddWxZip(dataType, folder);

            wxCmpGroup.MainFolder = folder;
            
            return manifest;
        }

        private static string _ReadServerVersion(string url)
        {

            // Returns the first line of the server file, or null when the stream cannot be opened
            // or reading throws. Once a stream is opened it is disposed on every path.
            int exceptionStatus;
            Stream strm = Downloader.DownloadFileStream(url, out exceptionStatus, false, true);
            if (strm == null)
                return null;

            StreamReader sr = null;
            try
            {
                sr = new StreamReader(strm);
                return sr.ReadLine();
            }
            catch (Exception err)
            {
                Log.WarnLimited("ReadServerVersion() - failed: {0}, {1}", url, err.Message);
                return null;
            }
            finally
            {
                if (sr != null)
                    sr.Close();

                strm.Dispose();
            }
        }


        public bool UpdateWxZipFileFromInternet(string dataType, ref string localVer)
        {
            // The server version file sits under "WxData/": dataType "weather" gives
            // "WxData/weatherversion.txt", which is turned into a get.aspx URL on the weather base
            // URL.
            string filename = "WxData/" + dataType + "version.txt";
            var url = Manifest.ConvertToGetAspxUrl(Manifest.WxBaseURL, filename);
            var serverVer = _ReadServerVersion(url);
            // An unchanged version counts as success without downloading anything.
            if (serverVer == localVer)
                return true;

            // Each data type's manifest is built once and kept in the static cache. It is assigned
            // to this.Manifest, which InstallUpdates and OnDownloadCompleted also read.
            if (false == s_WxManifests.TryGetValue(dataType, out this.Manifest))
            {
                this.Manifest = _CreateWxManifest(dataType);

                if (this.Manifest != null)
                    s_WxManifests[dataType] = this.Manifest;
                else
                    return false;
            }

            // The local version moves forward only after at least one component was deployed, so a
            // failed download is tried again on the next call.
            if (_UpdateSingleRegionalZippedGroup(this.Manifest))
            {
                localVer = serverVer;
                return true;
            }

            return false;
        }

        private void _AddWxZip(string name, Components.ZippedRegion.Folder folder)
        {
            // The component is marked Changed so it is always fetched. Size -1 and a null CRC mean
            // DownloadFile passes no size or CRC to the downloader, because it sends them only
            // when Size is positive. For example, name "airportnotams" gives "airportnotams.zip".
            var component = new Components.ZippedRegion.Component();
            component.ReleaseState = ComponentReleaseState.Changed;
            component.Name = name;

            var fileExt = ".zip"; // Under the get.aspx all weather files are .zip (there's no server folders per-type anymore)
            string file = folder.Prefix + name + fileExt;
            component.Size = -1; // Unknown
            component.File = new ComponentFile(file, -1, iCRC.Null, folder);

            folder.Components.Add(component);
        }

        private bool _UpdateSingleRegionalZippedGroup(Manifest manifest)
        {
            // One ComponentEntry is reused for every component of the first group's main folder,
            // with its index and component updated on each pass. Each component is downloaded as
            // non-preview with an empty resolution path. The result is true if any component
            // succeeded.
            IComponentFolder folder = manifest.ComponentGroups[0].MainFolder;
            var entry = new Manifest.ComponentEntry() { Folder = folder };
            int componentIndex = 0;
            var paths = entry.Group.GetPaths(entry.Folder);
            var failedDownloads = new List<object>();
            var resources = new List<FileResource>();
            bool anySucceeded = false;

            foreach (IComponent component in folder.GetComponents())
            {
                entry.ComponentIndex = componentIndex++;
                entry.Component = component;
                if (_DownloadAndDeployComponent(manifest, entry, 2, false, paths, "", failedDownloads, resources))
                    anySucceeded = true;
            }

            return anySucceeded;
        }

        #endregion WeatherDataDownloads


        //----------------------------------------------------------------
        //
        //----------------------------------------------------------------
        public bool IsMetaDataCurrent { get; private set; }



        public long GetTotalByteSizeExpected() 
		{
			// Needs a non-null Manifest, or the property access throws. UpdateFromInternet calls
			// this inside its try, so that exception is only logged.
			long size = this.Manifest.SelectedDownloadSize;
			if (PreviewManifest != null)
				size += PreviewManifest.SelectedDownloadSize;

			return size;
		}

		public bool IsDownloadInProgress { get; private set; }

		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public long UpdateFromInternet(int retries, bool includePreview, bool? isRegional, Manifest.OptionMode? mode)
		{
			// Returns the bytes downloaded across both manifests, or 0 when InstallUpdates returns
			// false, which happens only on cancel. An exception is logged and the bytes counted so
			// far are still returned. IsDownloadInProgress is cleared on every exit.
			TicksUpdateStarted = Environment.TickCount;
			
			try
			{
				TotalBytesExpected = GetTotalByteSizeExpected();
				TotalBytesDownloaded = 0L;
				WasCancelRequested = false;

				IsDownloadInProgress = true;

				if (this.Manifest != null)
				{

                    // DeleteOldContents is on only while the current manifest installs. Afterwards
                    // every old path checked during that install is deleted if it is empty, even
                    // when the install failed or threw.
                    Manifest.DeleteOldContents = true;
                    try
                    {

                        if (false == InstallUpdates(this.Manifest, retries, isRegional, mode))
                        {
                            // Fatal Error - Return Zero
                            return 0;
                        }
                    }
                    finally
                    {
                        foreach (var dir in Manifest.OldPathsChecked.Values)
                        {
                            if (dir != null)
                            {
                                // One file or folder is enough to keep the directory, so each
                                // enumeration stops at the first item. Delete(false) is not
                                // recursive and would throw on a non-empty folder.
                                bool hasFilesOrFolders = false;

                                foreach (var fi in Utilities.EnumerateFiles(dir))
                                {
                                    hasFilesOrFolders = true;
                                    break;
                                }

                                foreach (var di in Utilities.EnumerateDirectories(dir))
                                {
                                    hasFilesOrFolders = true;
                                    break;
                                }

                                if (!hasFilesOrFolders)
                                {
                                    try
                                    {
                                        dir.Delete(false);
                                    }
                                    catch (Exception)
                                    {
                                        Log.Error("Delete Old Content Folder - failed: {0}", dir.FullName);
                                    }
                                }
                            }
                        }
                        Manifest.DeleteOldContents = false;
                    }


                    // The preview installs after the old-content cleanup, with DeleteOldContents
                    // already off.
                    if (includePreview && PreviewManifest != null)
                        if( false == InstallUpdates(PreviewManifest, retries, isRegional, mode) )
						{
							// Fatal Error - Return Zero
							return 0;
						}
                    
				}
			}
			catch (Exception err)
			{
				Log.Error("UpdateFromInternet() - failed with exception: {0}", err);
			}
			finally
			{
				IsDownloadInProgress = false;
			}
			
			return TotalBytesDownloaded;
		}

		private void _SetStatusText(string text)
		{
			// Always logged; the status form gets the text only when one is set.
			Log.Info("StatusText: {0}", text);
			if (_statusForm != null)
				_statusForm.SetStatusText(text);
		}


		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public bool AllowIFR
		{
			// Example: a valid device license without IFR rights and a non-trial subscription
			// gives false. With no subscription at all the second term is true, so IFR is allowed.
			get
			{
                // Unless explicitly Pro, we assume it is HSLD (since there might not be a subscription when PrepareForUpdate is called)
                return (License.IsValidForThisDevice && License.IncludesIFR) ||                                     // It's Pro, and it has IFR rights, or ...
                    (License.Subscription != null ? License.IsTrialSubscription : true);        // It's not Pro, and it's a Trial Subscription
			}
		}

		public bool ExcludeIFRGroups
		{
			// Example: AllowIFR true and FirstTimeUser_IncludeIFR null gives !true, which is
			// false, so IFR groups are kept. An explicit false choice gives true, so they are
			// excluded. When AllowIFR is false they are always excluded.
			get 
			{
				return AllowIFR ? !(FirstTimeUser_IncludeIFR ?? true) : true; 
			}
		}

		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public void PrepareForUpdate(Action<bool> onDone = null)
		{
			Log.Info("PrepareForUpdate() - called: {0}", _isPreparingForUpdate);
            // Builds the manifests inside lorriRo.Lock.Execute on the static Lock and reports the
            // outcome to onDone, which runs inside that locked block. If the built manifest lists
            // only meta data, that data is installed, and the manifests are built again only when
            // meta data bytes arrived; otherwise the user is told and the application exits.
            EarliestTimeToExpireManifestBuild = Time.ApplicationTime + Time.FromSeconds(60);

            Utilities.Paths.EnsureDirectoryExists(Constants.MetaDir);

            if (_isPreparingForUpdate)
			{
				// OK, we're behind a thread that already called, so we wait until it finishes
				Log.Warn("PrepareForUpdate() - already called - waiting started.");
				// Polls every 200 ms until the first caller clears the flag, then hands its result
				// to onDone.
				while( _isPreparingForUpdate )
				{
					Utilities.ThreadSleep( 200 );
				}

				if(onDone != null)
					onDone(_prepareForUpdateSucceeded);

				Log.Warn("PrepareForUpdate() - already called.");
				return;
			}

			_isPreparingForUpdate = true;
			try
			{
                lorriRo.Lock.Execute(Lock, "DataUpdateForm._BuildManifests", () =>
                {
                    try
					{
						// If there are corrupted data files, we queue them up for delete so they will be re-downloaded
						if (Data.FileResource.OtherCorruptedDataFiles.Count > 0)
						{
							try
							{
								// The list is copied and cleared before deleting, so the loop
								// never walks a collection it changes. The deleted files are
								// fetched again because they are no longer present locally; files
								// already gone are only logged.
								string[] filesToDelete =
									Data.FileResource.OtherCorruptedDataFiles.ToArray();
								Data.FileResource.OtherCorruptedDataFiles.Clear();
								foreach (string fdd in filesToDelete)
								{
									if (Utilities.Paths.FileExists(fdd))
									{
										Log.Warn("Deleting corrupted file: {0}", fdd);
										Utilities.Paths.TryDeleteFile(fdd);
									}
									else
									{
										Log.Warn("Corrupted file not found: {0}", fdd);
									}

								}
							}
							catch (Exception ex)
							{
								Log.Error("Error while trying to delete corrupted data files: {0}", ex);
							}
						}


						// Example: ExcludeIFRGroups false gives prefix "ifr" and the file
						// "ifrManifest.bin"; true gives "Manifest.bin".
						var manifestPrefix = this.ExcludeIFRGroups ? "" : "ifr";
						
						this.BuildManifests(Manifest.DataURL, manifestPrefix, Constants.CurrentRegionFolder);

						//----------------------------------------------------------------
						// Determine if we need to update our meta-data manifest to continue
						//----------------------------------------------------------------
						if (this.Manifest != null && this.Manifest.IncludeMetaOnly)
						{
							// Local files are processed before the install, as _ProcessManifest
							// does, and only mandatory groups are installed, with the regional
							// filter set.
							this.Manifest.ProcessLocalFiles();

							// Update Meta Data
							if (false == InstallUpdates(this.Manifest, 3, true, Manifest.OptionMode.Mandatory))
							{
								Log.Error("UpdateMetaData() - failed");
							}

							// If we have downloaded meta data, then the next manifest should be valid
							if (this.ManifestBytesDownloaded > 0)
							{
								// Try it again
								this.BuildManifests(Manifest.DataURL, manifestPrefix, Constants.CurrentRegionFolder);
							}
							else
							{
								string err = Manifest.LastManifestLoadError == null ? "" : "\n\n(ERROR: " +
									Manifest.LastManifestLoadError + ")";
								iMessageBox.ShowModal(null, 
									"lorriRo EFB failed to download required meta data, and cannot continue until this is successful." + 
									"\n\nPlease check to make sure you have a working internet connection and that lorriRo EFB has permissions to use it." + 
									"\n\n" + err + "lorriRo EFB will now shutdown.", 
									"Required Meta Data Missing!",
									iMessageBox.Buttons.OK);

								Platform.Instance.ExitApplication(null, null);
							}
						}
						//----------------------------------------------------------------
						_prepareForUpdateSucceeded = true;
					}
					catch (Exception ex)
					{
						// Any exception leaves _prepareForUpdateSucceeded as it was and records
						// its message as the manifest load error.
						Manifest.LastManifestLoadError = ex.Message;
						Log.Error("DataUpdateForm._BuildManifests Failed: {0}", ex);
					}

					Log.Info( "Updater.PrepareForUpdate() - suceeded" );
					EarliestTimeToExpireManifestBuild = Time.ApplicationTime + Time.FromSeconds(60);

					try
					{
						// Exceptions from onDone are caught so they cannot escape the locked
						// block; they also become the manifest load error.
						if(onDone != null)
							onDone(_prepareForUpdateSucceeded);
					}
					catch (Exception ex)
					{
						Manifest.LastManifestLoadError = ex.Message;
						Log.Error("DataUpdateForm._BuildManifests.OnDone() - Failed: {0}", ex);
					}

				}, 300);
			}
			catch( Exception ex )
			{
				Log.Error( "Updater.PrepareForUpdate() - failed: {0}", ex );
			}
			finally
			{
				// Cleared in finally so that waiting callers are always released, even when the
				// locked call throws.
				_isPreparingForUpdate = false;
			}
		}

		/// <summary>
		/// These choices are stored in CurrentState.App. Null means the user has not chosen yet,
		/// and ExcludeIFRGroups treats a null IFR choice as include.
		/// </summary>
		public static bool? FirstTimeUser_IncludeIFR
		{
			get { return CurrentState.App.FirstTimeUser_IncludeIFR; }
			set { CurrentState.App.FirstTimeUser_IncludeIFR = value; }
		}

		public static bool? FirstTimeUser_IncludeIFRHigh
		{
			get { return CurrentState.App.FirstTimeUser_IncludeIFRHigh; }
			set { CurrentState.App.FirstTimeUser_IncludeIFRHigh = value; }
		}

		public static bool? FirstTimeUser_IncludeHELO
		{
			get { return CurrentState.App.FirstTimeUser_IncludeHELO; }
			set { CurrentState.App.FirstTimeUser_IncludeHELO = value; }
		}

		/// <summary>
		/// This needs to be called for any content updates to take place (meta data or bulk data)
		/// </summary>
		public void BuildManifests( string baseServerPath, string manifestPrefix, string regionFolder )
		{
            // Clears the load error first so a message from an earlier run does not survive. A
            // null license stores a new error and stops before any download.
            EarliestTimeToExpireManifestBuild = Time.ApplicationTime + Time.FromSeconds(60);
            Manifest.LastManifestLoadError = null;

            //----------------------------------------------------------------
            // First, Getting a manifest requires a valid subscription (trial or otherwise)
            // to authenticate our request to obtain the latest data.  If there is no account
            // we cannot get to any of it.
            //----------------------------------------------------------------
            if (License == null)
            {
                Manifest.LastManifestLoadError = "Can't Get Manifest without Subscription";
                return;
            }

			//----------------------------------------------------------------
			// Download the Manifests (releases deltas)
			//----------------------------------------------------------------
			_SetStatusText("Downloading file manifest");

			// A cancel at this point returns before any manifest is fetched, leaving Manifest
			// unchanged.
			if (this.WasCancelRequested)
				return;


			bool usedFallback;
			// Example: region folder "X" and prefix "ifr" give baseServerPath +
			// "X_manifest/ifrManifest.bin".
			string manifestUrl = baseServerPath + Constants.CurrentRegionFolder + "_manifest/" + manifestPrefix + "Manifest.bin";
			// This fetch is given Time.Now, while the current-release fetch below passes
			// DateTime.MaxValue for the same parameter.
			this.Manifest = Manifest.DownloadManifestFromServer(manifestUrl, Manifest.DataBaseURL, manifestPrefix, Time.Now, out usedFallback);
			Log.Info("BuildManifest() - downloaded manifest, transfer completed.");
            EarliestTimeToExpireManifestBuild = Time.ApplicationTime + Time.FromSeconds(60);
            
            //----------------------------------------------------------------
			// We're cleaning out possible indexed release moves here.  The thinking is
			// that this index data is old anyways, so if we need to rebuild it
			// after a full revision after having moved preview files, we just 
			// dump it and let it rebuild thru comparing size and datetime
			//----------------------------------------------------------------
			if (Manifest != null && Manifest.WerePreviewFilesMoved)
            {
                // After preview files were moved, each folder's versions index is brought up to
                // date. With moved files recorded, the saved index is loaded and the CRC of each
                // component with a moved file is updated; otherwise the index is built anew.
                // Failures are swallowed, and IsMovingPreviewFiles is reset in finally.
                Manifest.IsMovingPreviewFiles = true;
                try
                {
                    Manifest.WerePreviewFilesMoved = false;


					foreach (var group in Manifest.ComponentGroups)
					{
						foreach (var folder in group.AllFolders())
						{
							string ext = folder.FileExtString;
							string[] altexts = null;

							if (folder.FileExtensions != null)
							{
								// The first extension is the primary one and the rest are passed
								// as alternates; for example {"a","b","c"} gives ext "a" and
								// altexts {"b","c"}. A single extension leaves altexts null.
								ext = folder.FileExtensions[0];
								int cnt = folder.FileExtensions.Length - 1;
								if (cnt > 0)
								{
									altexts = new string[cnt];
									Array.Copy(folder.FileExtensions, 1, altexts, 0, cnt);
								}
							}

							Manifest.VersionsIndex index;
							if (Manifest.PreviewFilesMoved.Count > 0)
							{
								index = Manifest.VersionsIndex.LoadFromFile(folder.FullPath, folder.Prefix, ext, group.UseNameCodes, altexts);
								if (index != null)
								{
									// Update any missed files
									foreach (var cmp in folder.GetComponents())
									{
										foreach (var file in folder.GetFiles(cmp))
										{
											if (Manifest.PreviewFilesMoved.ContainsKey(file.FileName))
											{
												int idx;
												var previewEntry = index.GetEntry(cmp.NameHash, out idx);
												// The entry is rewritten only when its CRC differs
												// from the manifest's CRC for that component.
												if (previewEntry.CRC != cmp.CRC)
												{
													index.UpdateEntry(cmp.NameHash, cmp.CRC);
												}
												break;	// Done - don't need to update again for other files in the same component
											}
										}
									}
									// Save it.
									index.Save();
								}
							}
							else
							{
								// With no moved files recorded, the index is built from the folder
								// path with IDs counted from 0.
								int nextIndexID = 0;
								index = Manifest.VersionsIndex.Build(folder.FullPath, folder.Prefix, ext, group.UseNameCodes, altexts, ref nextIndexID);
							}
						}
					}
				}
				catch
                { 
                    // For safety, we don't let failures here to stop us from reloading it again - for real this time...
                }
                finally
                {
                    Manifest.IsMovingPreviewFiles = false;
                }
            }


			// Weather and meta-only manifests stop here and are never processed. A null manifest
			// also stops here, and the caller sees it as a null Manifest.
			if (this.Manifest == null 
				|| manifestPrefix == "Wx" /* don't do for weather */ 
				|| this.Manifest.IncludeMetaOnly  /* don't do for meta data only */)
				return;

			if (this.Manifest.IsPreview)
			{
				PreviewManifest = this.Manifest;

				// The current release URL swaps the preview's release subfolder for its last one;
				// for example "A" becomes "B" wherever it occurs. If the URL does not change, the
				// current manifest is not fetched and an error is logged.
				string currManifestUrl = manifestUrl.Replace(PreviewManifest.ReleaseSubFolder, PreviewManifest.LastReleaseSubFolder);
				if (currManifestUrl != manifestUrl)
				{
					this.Manifest = Manifest.DownloadManifestFromServer(currManifestUrl, Manifest.DataBaseURL, manifestPrefix, DateTime.MaxValue, out usedFallback);
					// A current manifest whose activation date is in the future is still used; the
					// date is only logged.
					if (this.Manifest != null && this.Manifest.ActivationDate.ToDateTime() > Time.Now)
					{
						Log.Error("Update() - Current Manifest Activation Date is in the future!: {0} > {1}", this.Manifest.ActivationDate, Time.Now);
					}
				}
				else
				{
					Log.Error("Unable to download the Current Manifest: {0}, {1}, {2}", manifestUrl, PreviewManifest.ReleaseSubFolder, PreviewManifest.LastReleaseSubFolder);
				}

				// If no current manifest could be loaded, the preview becomes the only manifest
				// and PreviewManifest is cleared, so it installs as current.
				if (this.Manifest == null)
				{
					this.Manifest = PreviewManifest;
					PreviewManifest = null;
				}
				
				if (PreviewManifest != null)
				{
					// Activation date files are written only for preview groups whose folders
					// already exist.
					foreach (ComponentGroup group in PreviewManifest.ComponentGroups)
					{
						if (Directory.Exists(group.FolderPath))
							Manifest.EnsureActivationDateFile(group, PreviewManifest);
					}
				}
			}

			if (this.Manifest == null)
			{
				Log.Warn("BuildManifests() - failed: {0}, {1}", usedFallback, manifestUrl);
				return;
			}

			Log.Info("BuildManifest() - downloaded manifest, size = {0}, preview = {1}", this.Manifest.Size, PreviewManifest != null ? PreviewManifest.Size : 0);
			EarliestTimeToExpireManifestBuild = Time.ApplicationTime + Time.FromSeconds(60);

			// The "software" group is removed by name from both manifests before processing, so it
			// is never downloaded here.
			List<string> excludedGroupNames = new List<string>(new string[] { "software" });

			_ExcludeGroups(this.Manifest, excludedGroupNames);
			_ExcludeGroups(PreviewManifest, excludedGroupNames);

			// Copy any newly downloaded Current Manifest to the Preview (to be used when the next update arrives)
			Manifest.CopyPreviewToCurrentIfTime(Time.Now);

			//----------------------------------------------------------------
			// Process the Manifest - moves files from Release to/from Preview folders as required
			//----------------------------------------------------------------
			_SetStatusText("Comparing server and device, finding updates");

			if (this.WasCancelRequested)
			{
				Log.Warn("BuildManifest Thread was Aborted.");
				return;
			}

			// State mappings are read first because _ProcessManifest applies them to each
			// manifest.
			StateMappings.ReadBinStateMappings();
			
			_ProcessManifest(this.Manifest, "");
			Log.Info("BuildManifest() - processing completed.");
			EarliestTimeToExpireManifestBuild = Time.ApplicationTime + Time.FromSeconds(60);



			// Called even when there is no preview; _ProcessManifest returns at once for null.
			_ProcessManifest(PreviewManifest, "Preview" );
			Log.Info("BuildManifest() - PREVIEW processing completed.");
			EarliestTimeToExpireManifestBuild = Time.ApplicationTime + Time.FromSeconds(60);

		}

		private void _ProcessManifest( Manifest manifest, string prefix )
		{
			// Be sure to handle null so this can be called with Preview Manifest
			if( manifest == null )
				return;

            // Local files are processed before state mappings are applied.
            manifest.ProcessLocalFiles();

            manifest.ApplyStateMappings();
        }
		
		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		private void _ExcludeGroups( Manifest manifest, List<string> excludedGroupNames )
		{
			// Groups are matched by exact name. Removal happens in a second pass because a List
			// throws if it is modified during its foreach.
			if( manifest == null )
				return;

			List<ComponentGroup> removeList = new List<ComponentGroup>();
			foreach( var group in manifest.ComponentGroups )
			{
				if( excludedGroupNames.Contains( group.Name ) )
					removeList.Add( group );
			}

			foreach( var group in removeList )
			{
				manifest.ComponentGroups.Remove( group );
			}
		}


		private bool _ValidateInternetConnection()
		{
			try
			{
				// Fetches the access test page and expects "SITEACCESSOKAY" in it. Without that
				// text, Internet Explorer is opened on the test URL if it exists at its fixed
				// path, otherwise a message is shown; both cases return false. An exception also
				// shows a message and returns false.
				var text = Downloader.DownloadFileText(UpdaterConstants.AccessTestUrl);
                if (text != null)
                {
                    if( false == text.Contains("SITEACCESSOKAY"))
                    {
                        string iexplorePath = @"C:\Program Files (x86)\Internet Explorer\iExplore.exe";
                        if (File.Exists(iexplorePath))
                        {
                            NotifyUser("Unable to access lorriRo servers.  Additional login information may be required.  A browser will be opened to confirm your Internet access.  When done close the browser and select the Update option again.",
                                       "Internet not yet connected");

                            Platform.AppLauncher.LaunchApp(iexplorePath, UpdaterConstants.AccessTestUrl, false);
                        }
                        else
                        { 
                            const string msg =
                                "Unable to access lorriRo servers."
                                    + "  Please confirm you are properly attached to the Internet."
                                    +
                                    "\r\nNote: It is possible this WiFi connection requires additional login information (which is common at some public hot-spots, hotels, etc)."
                                ;

                            NotifyUser(msg, "Internet not yet connected");
                        }

                        return false;

                    }
                }
            }
            catch
			{
				NotifyUser("Unable to access lorriRo servers.  Please confirm you are properly attached to the Internet, or try again later.", "Internet not yet connected");
				return false;
			}
			return true;
		}

		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public bool DownloadBytesReceived(long additionalBytesReceived)
		{
			// Adds the chunk to the manifest, item and total counters, and to the mandatory
			// counter while mandatory data downloads. A call with 0, as InstallUpdates and
			// DownloadAndDeployComponents make, only clears TempBytesDownloaed. It returns false
			// once a cancel is requested.
			ManifestBytesDownloaded += additionalBytesReceived;
			CurrentItemBytesDownloaded += additionalBytesReceived;
			TempBytesDownloaed = 0;

			TotalBytesDownloaded += additionalBytesReceived;
            
            if(this.IsDownloadingMandatoryDataNow)
				this.MandatoryBytesDownloaded += additionalBytesReceived;

			return !this.WasCancelRequested;
		}

		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public void OnDownloadStarted( IComponent component )
		{
		}

		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public void OnDownloadCompleted( IComponent component, IComponentFolder folder )
		{
			// Counts the item and flags each state the component belongs to as data-dirty in the
			// current Manifest's state manifest. A null state set flags nothing.
			ItemsCompleted++;
			StateCodes states = folder.GetStateMemberships(component);
			var stateManifest = this.Manifest.StateManifest;

			if(false == states.IsNull)
			{
				foreach(var stateIndex in states.StateIndices)
				{
					stateManifest.StateDefs[stateIndex].IsDataStateDirty = true;
				}

			}
		}


		private void CleanTempFolder()
		{
			// Empties the temp folder only if it already exists; the folder itself is kept.
			if (Directory.Exists(Constants.TempDir))
			{
				Utilities.Paths.EnsureDirectoryExists(Constants.TempDir, false);
				Utilities.Paths.TryDeleteDirectoryContents(Constants.TempDir);
			}
		}


		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public bool InstallUpdates(Manifest manifest, int retries, bool? isRegional, Manifest.OptionMode? mode)
		{
			// Clears both cancel flags and the counters for this manifest, then downloads each set
			// from GetDownloadSets for the aircraft location, mode and regional filter. Failed
			// items are gathered into one message unless IsUpdatingSingleFileOnly is set. It
			// returns false only when a cancel is seen after a set.
			_contiguousFailures = 0;
			Downloader.IsCancelRequested = false;
			this.ManifestBytesExpected = manifest.SelectedDownloadSize;
			this.MandatoryBytesExpected = 0;
			// The mandatory total is computed only for Mandatory mode; in other modes it stays 0.
			if (Manifest.OptionMode.Mandatory == mode)
			{
				foreach (var grp in manifest.ComponentGroups)
				{
					if (grp.OptionMode == Manifest.OptionMode.Mandatory)
					{
						foreach (var cmp in grp.Components)
						{
							// Only components whose status byte is below Current (5) count toward the
							// mandatory total; that ordering of status values is assumed here.
							if ((byte)(cmp.Status) < (byte)ComponentStatus.Current)
								MandatoryBytesExpected += cmp.Size;
						}
					}
				}
			}
			ManifestBytesDownloaded = 0;
			CurrentItemLength = 0;
			CurrentItemBytesDownloaded = 0;
			DownloadFolder = null;
			DownloadComponent = null;
			// Passing 0 changes no counter and only clears TempBytesDownloaed.
			DownloadBytesReceived(0);

			// Leftover files from an earlier run are removed so that deploys move only this run's
			// downloads.
			CleanTempFolder();
			
			List<object> failedDownloads = new List<object>();

			_groupsDownloading.Clear();

			foreach( Manifest.ComponentSet compSet in manifest.GetDownloadSets( CurrentState.Aircraft.Location, mode, isRegional )  )
			{
				Log.Info( "Starting Component Set Download: {0}", compSet.DisplayName );
				var groupFailures = this.DownloadAndDeployComponents(compSet, manifest.IsPreview);

				if( groupFailures != null )
				{
					Log.Warn( "Group Download FAILED: {0}", compSet.DisplayName );

					failedDownloads.AddRange( groupFailures );
				}

				if (this.WasCancelRequested)
					return false;
			}

			Log.Info( "Group Downloads Completed!!!" );

			if (IsUpdatingSingleFileOnly == false && failedDownloads.Count > 0)
			{
				var groupFailureText = new StringBuilder();
				foreach (object failedItem in failedDownloads)
				{
					if (failedItem is ComponentGroup)
					{
						groupFailureText.AppendLine("       " + ((ComponentGroup)failedItem).DisplayName);
					}
					else if (failedItem is IComponent)
					{
						groupFailureText.AppendLine("       " + ((IComponent)failedItem).Name);
					}
					else
					{
						groupFailureText.AppendLine("       " + failedItem);
					}
				}
				iMessageBox.Show(null, "The following items failed to download: " + Environment.NewLine +
											groupFailureText + Environment.NewLine +
											"Please verify your Internet connection and 'Check For Updates' again.",
									"Failed Updates", iMessageBox.Buttons.OK);
			}
			
			// LastUpateTime advances only when nothing failed, so any failure leaves the previous
			// time in place.
			if (failedDownloads.Count == 0)
				LastUpateTime = Time.ApplicationTime;
				
			return true;
		}

		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public static bool CheckForFreeSpace()
		{
			return true;
		}

		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		private void _UpdateDownloadProgress()
		{
			// Example: 250 of 1000 expected bytes gives 25. The result is 100 when
			// TotalBytesExpected is 0, or when ManifestBytesExpected is 0 even if the total is
			// positive. It is not clamped, so more bytes than expected give more than 100.
			if (TotalBytesExpected > 0)
				this.PercentDone = ManifestBytesExpected > 0 ? (int)(100L * (TotalBytesDownloaded + TempBytesDownloaed) / TotalBytesExpected) : 100;
			else
				this.PercentDone = 100;
		}

		public List<object> DownloadAndDeployComponents( Manifest.ComponentSet compSet, bool isPreview)
		{
			// Takes entries in order and returns the failed items, or null when none failed. The
			// same applies on an early stop after three failures in a row.
			Manifest manifestUsed = isPreview ? PreviewManifest : this.Manifest;
			

			DownloadCategory = compSet.DisplayName;
			List<object> failures = new List<object>();

			bool useLoRez = false;
			IComponentFolder currentFolder = null;
			ComponentType lastCompType = ComponentType._None;
			string currentRezPath = null;
			List<FileResource> newResources = new List<FileResource>();
			ComponentGroup.GroupPaths paths = null;
			IComponentFolder completedFolder = null;

			foreach (Manifest.ComponentEntry entry in compSet.GetEntries())
			{
				var component = entry.Component;

				// A deploy folder changes when the entry's folder or its group's component type
				// differs from the previous entry. Paths, the resolution subpath and
				// DownloadFolder are recomputed only then.
				bool isNewDeployFolder = (entry.Folder != currentFolder) ||
										 entry.Group.ComponentType != lastCompType;

				if (isNewDeployFolder)
				{
					currentFolder = entry.Folder;
					lastCompType = entry.Group.ComponentType;
					// useLoRez is false, so BinCondo groups fetch from the "hi/" subpath and other
					// types use no subpath.
					currentRezPath = lastCompType == ComponentType.BinCondo ? (useLoRez ? @"lo/" : @"hi/") : null;
					paths = entry.Group.GetPaths(entry.Folder);
					DownloadFolder = entry.Folder;
				}


				if (this.ManifestBytesExpected > 0)
				{
					Status.OverallSizeBytes = this.TotalBytesExpected;
					Status.Update(entry.Folder.Group.Name, TotalBytesDownloaded + TempBytesDownloaed);
				}

				//----------------------------------------------------------------
				// Ensure the activation date file when deploying into the preview environment
				//----------------------------------------------------------------
				if( isNewDeployFolder && isPreview )
				{
					Manifest.EnsureActivationDateFile( entry.Group, manifestUsed );
				}
				IsCurrentDownloadOld = !isPreview;

				CurrentItemLength = component.Size;
				CurrentItemBytesDownloaded = 0;
                DownloadComponent = component;
                DownloadBytesReceived(0);

				OnDownloadStarted(component);

				if (!CheckForFreeSpace())
				{
					CancelUpdate();
					break;
				}

				// The failures list is created above, so the callee adds failed components to it;
				// this method returns null when nothing failed.
				if (_DownloadAndDeployComponent(manifestUsed, entry, /*retries*/5, isPreview, paths, currentRezPath, failures, newResources))
				{
					// completedFolder holds the last folder with a success. Its
					// OnDownloadCompleted runs once, when a later success lands in another folder
					// or after the loop.
					_contiguousFailures = 0;
					// Successfully Updated Component - notify the previous folder once we've moved on from it
					if( completedFolder != currentFolder && completedFolder != null )
						completedFolder.OnDownloadCompleted();
					
					completedFolder = currentFolder;
					entry.UpdateComponent();
					OnDownloadCompleted(component, entry.Folder);

					//----------------------------------------------------------------
					//
					//----------------------------------------------------------------
					_UpdateDownloadProgress();
				}
				else
				{
					_contiguousFailures++;

					// Three failures in a row end this set, and the counter restarts at 0 for the
					// next one.
					if (_contiguousFailures >= 3)
					{
						_contiguousFailures = 0;
						if (false == WasCancelRequested)
						{
							// The prompt runs through UI.InvokeFromUI, and the cancel flag is set
							// inside that callback after the modal box returns. Returning here
							// skips the folder and global group notifications below.
							UI.InvokeFromUI("ServerConnectionIssues", () => 
							{
								iMessageBox.ShowModal(null,
									"lorriRo is experiencing issues with downloading files.  Please check your WiFi and internet connections and try again later.",
									"Cancel Download - Server Connection Issues",
									iMessageBox.Buttons.OK, "Cancel Download", "NA");
							
								WasCancelRequested = true;
							});
						}
						
						return failures.Count > 0 ? failures : null;
					}
				}

				//----------------------------------------------------------------
				// Record any group reference used in the preview environment
				//----------------------------------------------------------------
				if( isNewDeployFolder && isPreview && false == _groupsDownloading.Contains(entry.Group))
				{
					// Each preview group is recorded once, when its first deploy folder is
					// entered.
					_groupsDownloading.Add(entry.Group);
				}

				
			}
			
			
			if( completedFolder != null )
				completedFolder.OnDownloadCompleted();	// Note, this won't find the last components obsolete files if we don't do this.
			
			// The global group is notified once, after every entry of the set was tried.
			if (compSet.GlobalGroup != null)
			{
				compSet.GlobalGroup.OnGlobalGroupDownloadCompleted();
			}

			return failures.Count > 0 ? failures : null;
		}

		private bool _DownloadAndDeployComponent(Manifest manifest, 
												Manifest.ComponentEntry entry,
												int retries, 
												bool isPreview, 
												ComponentGroup.GroupPaths paths,
												string rezPath, 
												List<object> failedDownloads, 
												List<FileResource> resources)
		{
			// Downloads every file of the component into the temp folder, then deploys them
			// together. The first file that fails clears the temp folder, adds the component to
			// failedDownloads and skips deployment. The result is true when all files downloaded,
			// even if the deploy then fails; a cancel or an exception gives false.
			IComponent component = entry.Component;
			IComponentFolder folder = entry.Folder;

			try
			{
				bool failed = false;
				retries = 1;
					foreach (var file in folder.GetFiles(component))
					{
						string targetFilePath = GetTargetPathFromManifest( manifest, folder, file.FileName );
						DownloadResult result = DownloadResult.Failed;

						int tries = 0;
						do
						{
							tries++;
							var oldBytes = ManifestBytesDownloaded;
							result = DownloadFile(isPreview, manifest.BaseURL, manifest.UseGetAspx, paths.LocalPath, paths.ReleasePath, file, Constants.TempDir, rezPath);

                            if (this.WasCancelRequested)
								return false;
							

							if (result != DownloadResult.Success)
							{
								// See if we downloaded anything in the download even while failed (download size reduced)
								var dataDownloaded = this.ManifestBytesDownloaded - oldBytes;
								
								// Bytes counted during a failed attempt are taken back. Example:
								// with 1000 before the attempt and 300 reported during it, both
								// counters return to 1000, so only deployed data counts toward
								// progress.
								ManifestBytesDownloaded -= dataDownloaded;
								TotalBytesDownloaded -= dataDownloaded;
								TempBytesDownloaed = 0;
								SendUserMessage("File download failed, retrying...", true);
								Platform.Instance.DoEvents("Updater.DownloadDeployCmp");
								Utilities.ThreadSleep(100);

								if (tries >= retries)
								{
									// In single-file mode a file that used up its tries sets the
									// cancel flag, which ends the loop and the callers' loops.
									if (IsUpdatingSingleFileOnly)
									{
										// We notify the updater to cancel because a data deploy has failed, so the other
										// folders are not tried when updating single files
										WasCancelRequested = true;
									}
									else
									{
										Log.Warn("Giving up on Download: {0}", paths.ReleasePath);
										// Give up after retries, we continue on to next file
										break;
									}
								}
							}
						}
						while (result != DownloadResult.Success && tries < retries && false == WasCancelRequested);

						if (result != DownloadResult.Success)
						{
							failed = true;
							_DeleteDownloadedFiles();
							if (failedDownloads == null)
								failedDownloads = new List<object>(8);
							failedDownloads.Add(component);
							break;
						}
					}
					if (false == failed)
					{
						// The resources list is filled by the deploy and re-enabled inside
						// DeployComponent. The component and folder callbacks run only when the
						// deploy succeeded.
						if (DeployComponent(isPreview, entry, resources:resources))
						{
							component.OnDownLoadCompleted(folder);
							folder.OnComponentDownloaded(component);
						}
						else
						{
							Log.Warn("Updater.Deploy Component failed: {0}", component);
						}

						// Logs an error when the component still needs an update after deployment.
						if(Manifest.NeedsUpdate(component.Status))
							Log.Error("Component.OnDownloadCompleted() - failed install Old: {0}, {1}", component.Status, component);


					}

				return false == failed;
			}
			catch (Exception err)
			{
				Log.ErrorLimited("Updater.DownloadAndDeployComponent() - failed: {0}, {1}", entry, err);
				return false;
			}
		}

		public void CancelUpdate()
		{
			// Sets both this updater's flag and the downloader's flag, so the current transfer and
			// the loops above it both see the cancel.
			this.WasCancelRequested = true;
			Downloader.IsCancelRequested = true;
		}

		public DownloadResult DownloadFile(bool isPreview, string baseURL, bool useGetAspx, 
									string localPath, 
                                    string releasePath, 
									ComponentFile file, 
									string targetPath,
									string rezPath)
		{
			SendUserMessage("Downloading '" + file.FileName + "' ...", false);

			// Example: release path "P/", rez "hi/" and file "f.bin" fetch "P/hi/f.bin". A null
			// rezPath adds nothing. sourcePath points at the file's current local copy under
			// BaseDataDir.
			string remotePath = releasePath + rezPath  + file.FileName;
			string sourcePath = Constants.BaseDataDir + localPath + file.FileName;

			iCRC fileCRC = iCRC.Null;
			int? fileSize = null;
			// Size and CRC are passed only when the manifest gives a positive size; otherwise both
			// stay unset.
			if (file.Size > 0)
			{
				fileSize = file.Size;
				fileCRC = file.CRC;
			}

			// Cached hashing is turned off only when the update form is open and forces a full
			// database download; with no form it stays on.
			bool useCachedHashing = false == (Forms.DataUpdateForm.Instance?.IsDatabaseDownloadForced_FULL ?? false);

			if( false == Downloader.DownloadFile( baseURL, remotePath, useGetAspx, targetPath, file.FileName, localPath, rezPath, sourcePath, DownloadBytesReceived, fileSize, fileCRC, useCachedHashing) )
			{
				Log.Warn("Updater.DownloadFile() - failed: {0}", file.FileName);
				return DownloadResult.Failed;
			}
			return DownloadResult.Success;
		}

		private void GetChangesManifest()
		{
		}

		public static void NotifyUserGlobal( string message, string title )
		{
			// Static and without an owner window, unlike NotifyUser, which uses the status form as
			// owner.
			iMessageBox.ShowModal(null, message, title, iMessageBox.Buttons.OK);
		}


		public void NotifyUser( string message, string title )
		{
			iMessageBox.ShowModal(_statusForm, message, title, iMessageBox.Buttons.OK );
		}


		public event Action<Updater> DeployRemainingFilesStarting;
		public event Action<Updater> DeployComponentCompleted;


		private void _DeleteDownloadedFiles()
		{
			// Deletes files directly inside the temp folder and leaves its subfolders alone.
			foreach( var fileName in Directory.GetFiles( Constants.TempDir ) )
			{
				Utilities.Paths.TryDeleteFile( fileName );
			}
		}

		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		private bool DeployComponent( bool isPreview, Manifest.ComponentEntry entry, List<FileResource> resources )
		{
			// Raises DeployRemainingFilesStarting before the deploy and DeployComponentCompleted
			// after it, whatever the outcome.
			if (DeployRemainingFilesStarting != null)
				DeployRemainingFilesStarting(this);

			// The caller's list is reused across components, so it is cleared here to hold only
			// this component's resources.
			resources.Clear();

			bool ret = _DeployComponent(isPreview, entry, resources);

			// Resources that _DeployFile disabled while replacing their files are enabled again
			// once every file of the component is in place.
			foreach( var res in resources )
			{
				res.EnableUsage();
			}

			if (DeployComponentCompleted != null)
				DeployComponentCompleted(this);

			return ret;
		}

		string GetTargetPathFromManifest(Manifest manifest, IComponentFolder folder, string filename)
		{
			// FullPath is joined directly to the file name, as in the other target paths in this
			// class.
			return folder.FullPath + filename;
		}

		private bool _DeployComponent( bool isPreview, Manifest.ComponentEntry entry, List<FileResource> resources )
		{
			SendUserMessage( "Deploying Component: " + entry.Component.Name, false );

			// A zipped folder unzips each file and succeeds if any file succeeded. Plain files are
			// moved from the temp folder, succeed if any move returned no error, and record any
			// "TargetNotDeleted" result in targetKept.
			bool succeeded = false;
			bool targetKept = false;

			foreach( ComponentFile file in entry.Folder.GetFiles( entry.Component ) )
			{
				if( entry.Folder.AreComponentsZipped )
				{
					succeeded |= _DeployZipContents( Constants.TempDir, file.FileName, entry.Folder, entry.Component, resources );
				}
				else
				{
					string sourceFilePath = Constants.TempDir + file.FileName;

					FileResource tmpResource;;
					bool enabled;

					string targetFilePath = entry.Folder.FullPath + file.FileName;
					string deployError = _DeployFile(sourceFilePath, targetFilePath, out tmpResource, out enabled);
					if (deployError == null)
					{
						succeeded = true;
					}
					targetKept |= deployError == "TargetNotDeleted";

					// Only resources that were enabled, or whose target was new, are collected for
					// re-enabling.
					if (resources != null && tmpResource != null && enabled)
					{
						resources.Add(tmpResource);
					}
				}
			}

			// Note: We need to keep this protection against a zero status as long as non-zipped components can not otherwise fail (which is
			//       the current situation, and a likely outcome for many future releases).  This quirk could be an issue, since
			//       the logic surrounding it is simply fixing it if it gets set otherwise wrong elsewhere.
			//       A target file that could not be replaced still fails the component, as it keeps its old data.

			if( !succeeded && !entry.Folder.AreComponentsZipped && !targetKept )
			{ 
				Log.WarnLimited("DeployComponent() - non-zipped component not permitted to fail: {0}", entry.Folder);
				succeeded = true;
			}

			// Example: two plain files, one moved and one left as "TargetNotDeleted": succeeded
			// and targetKept are both true, so the component fails.
			return succeeded && !targetKept;
		}



		public bool IsUnzipInProgress { get; private set; }

		private bool _DeployZipContents(string sourceFolder, 
										string zipFilename,
										IComponentFolder folder,
										IComponent component,
										List<FileResource> resources)
		{
			this.IsUnzipInProgress = true;
			// A component named like its group's ID or named "resources" deploys into the folder
			// root; any other goes into a subfolder, for example "charts" goes to FullPath +
			// "charts/".
			string componentFolder = component.Name == folder.Group.ID || component.Name == "resources" ? "" : component.Name + "/";
			string targetFolder = folder.FullPath + componentFolder;

			try
			{
				return DeployZipContents(sourceFolder, zipFilename, targetFolder, resources);
			}
			catch (Exception err)
			{
				Log.Error("DeployZipContents() - failed: {0}, {1}, {2}, {3}", sourceFolder, zipFilename, folder, err);
				return false;
			}
			finally
			{
				this.IsUnzipInProgress = false;
			}
		}


		public static bool DeployZipContents(string sourceFolder,
										string zipFilename,
										string targetFolder,
										List<FileResource> resources)
		{
			// Example: sourceFolder ".../temp/" and "a.zip" give the unzip folder ".../temp/a/",
			// by dropping the last four characters. The check below refuses any unzip folder
			// outside a "/temp/" path.
			string unzipSourcePath = sourceFolder + zipFilename;
			string unzipFolder = unzipSourcePath.Substring(0, unzipSourcePath.Length - 4) + "/";

			if (!unzipFolder.Contains("/temp/"))
			{
				Log.Error("DeployZipContent - failed safety check, unzipfolder not temp: {0}", unzipFolder);
				return false;
			}

			// A stale unzip folder from an earlier run is emptied and removed so that only this
			// archive's files get deployed.
			if( Directory.Exists( unzipFolder ))
			{
				Utilities.Paths.TryDeleteDirectoryContents( unzipFolder );
				Utilities.Paths.TryDeleteDirectory( unzipFolder );
			}
			Utilities.Paths.EnsureDirectoryExists(unzipFolder);
                bool ret = UnzipToFolder(unzipSourcePath, unzipFolder, resources);
				// The zip is deleted whether or not unzipping worked; UnzipToFolder also tries to
				// delete it.
				if (false == Utilities.Paths.TryDeleteFile(unzipSourcePath) )
				{
					Log.Error("_DeployZipContents() - failed to delete Zip file: {0}", unzipSourcePath);
				}

				// Files are moved into the target only when extraction succeeded; the unzip folder
				// is cleared afterwards in either case.
				if (ret == true)
				{
					_DeployZipFolderContents(unzipFolder, targetFolder);
				}

				Utilities.Paths.TryDeleteDirectoryContents(unzipFolder);
				Utilities.Paths.TryDeleteDirectory( unzipFolder );

				return ret;
		}


		private static void _DeployZipFolderContents( string unzipFolder, string targetFolder )
		{
			// Moves every extracted file into the target folder, then recurses into each
			// subfolder, creating the matching target subfolder on the way.
			Log.Info("Deploying Zip folder: {0}", targetFolder);
			Utilities.Paths.EnsureDirectoryExists(targetFolder);

			var di = new DirectoryInfo( unzipFolder );

			foreach (var fi in Utilities.EnumerateFiles(di))
			{
				string srcFileName = fi.Name;
				string targetFilePath = targetFolder + srcFileName;

				//----------------------------------------------------------------
				// Free up the target file - the just extracted file will be renamed (moved) to this target path
				//----------------------------------------------------------------
				var activeResource = FileResource.GetOrCreateFileResource(targetFilePath, null);
				// Only an enabled resource is disabled and enabled again; a disabled one is set to
				// null so it stays disabled.
				if (activeResource != null)
				{
					if (activeResource.IsEnabled)
					{
						activeResource.DisableUsage();
					}
					else
					{
						activeResource = null;
					}
				}

				// The existing target is deleted first because File.Move throws when the
				// destination exists.
				if (File.Exists(targetFilePath))
				{
					File.Delete(targetFilePath);
				}

				File.Move(fi.FullName, targetFilePath);

                if (activeResource != null)
				{
					activeResource.EnableUsage();
				}
			}

			// Now do any sub folders in this folder
			foreach (var di2 in Utilities.EnumerateDirectories(di))
			{
				// Example: subfolder "b" of ".../temp/a/" deploys into targetFolder + "b/".
				string subSrcFolder = di2.Name + "/";
				string subSrcPath = unzipFolder + subSrcFolder;
				string subTargetPath = targetFolder + subSrcFolder;

				_DeployZipFolderContents(subSrcPath, subTargetPath);
			}

			// Delete without recursion works only on an empty folder; it is empty here because
			// every file was moved out and each subfolder was deleted by its own call.
			di.Delete(); // at the end, pop the unzipFolder 
		}
		//----------------------------------------------------------------
		//
		//----------------------------------------------------------------
		public static bool UnzipToFolder(string zipFilePath,
													string targetFolder,
													List<FileResource> resources)
		{
			Log.Info("Unzipping to folder: {0}", zipFilePath);

			Unzip.InflateZipFile zipFile = new Unzip.InflateZipFile();

			int fileCount = 0;

			try
			{
				// A true result from OpenZipFile is handled as a failure here, and so is a true
				// result from DecompressZipFile below.
				if (zipFile.OpenZipFile(zipFilePath))
				{
					
					Log.ErrorLimited("_DeployZipContents() - failed to open Zip File: {0}", zipFilePath);
					return false;
				}

				if( zipFile.ZipDir == null )
				{
					
					Log.Warn("_DeployZipContents() - failed to open zip file: {0}", zipFilePath);
					return false;
				}

				if( CheckForFreeSpace() )
				{
					// The first entry that fails to extract returns false at once, leaving any
					// entries already extracted in the unzip folder.
					foreach (var fh in zipFile.ZipDir)
					{
						if (zipFile.DecompressZipFile( fh, targetFolder, null, true, true))
						{
							Log.Error("DeployZipContents() - Failed to unzip file: {0}, {1}", zipFilePath, fh.FileName);
							// Bad things happening, get out quick-like (otherwise it'll keep marking and deleting files in the install folder)
							return false;
						}
						fileCount++;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("DeployZipContents() - Failed with exception: {0}, {1}", zipFilePath, ex);
				return false;
			}
			finally
			{
				if (zipFile != null)
				{
					zipFile.CloseZipFile();
				}

				// try to always delete the compressed file
				try
				{
					// The downloaded zip is deleted on every exit, and a failed delete is ignored.
					File.Delete(zipFilePath);
				}
				catch
				{
					// if we already had a failure there should be real issue... just leave it go, since this is the compressed download 
				}
			}

			// True only when at least one entry was extracted, so an empty archive counts as a
			// failure.
			return fileCount > 0;
		}


		private static string _DeployFile( string sourceFilePath, string targetFilePath, out FileResource activeResource, out bool wasResourceEnabled )
		{
			// Returns null on success, or "SourceFileMissing", "TargetNotDeleted" or "Exception".
			// activeResource is the target's resource, disabled before the file is swapped, and
			// wasResourceEnabled tells the caller whether to enable it again.
			wasResourceEnabled = false;
			Utilities.Paths.EnsureDirectoryExistsForFilePath(targetFilePath);
			activeResource = FileResource.GetOrCreateFileResource(targetFilePath);

			if( false == File.Exists( sourceFilePath ) )
			{
				Log.WarnLimited("DeployFile() - missing source file: {0} => {1}", sourceFilePath, targetFilePath);
				return "SourceFileMissing";
			}

			//----------------------------------------------------------------
			// Free up the target file - the just extracted file will be renamed (moved) to this target path
			//----------------------------------------------------------------
			if (activeResource != null)
			{
				// A ".str" target is always reported as enabled, so it is enabled again after
				// deployment even if it was disabled before.
				wasResourceEnabled = activeResource.IsEnabled || targetFilePath.EndsWith(".str");
				activeResource.DisableUsage();
			}
			//----------------------------------------------------------------

			if (File.Exists(targetFilePath))
			{
				try
				{
					File.Delete(targetFilePath);
				}
				catch (Exception err)
				{
					// A failed delete is tried again after setting the attributes to Normal, which
					// clears a read-only flag; a second failure is only logged.
					try
					{
						FileInfo fi = new FileInfo(targetFilePath);
						fi.Attributes = FileAttributes.Normal;
						File.Delete(targetFilePath);

					}
					catch (Exception)
					{
						Log.Warn("_DeployFile() - failed to delete Target File: {0}, {1}", targetFilePath, err.Message);
					}
				}
			}
			else
			{
				// With no existing target, the flag is set so the new file's resource gets enabled
				// after deployment.
				wasResourceEnabled = true;
			}

			try
			{
				// If the delete above failed, the target is still there; the source is then
				// discarded rather than overwriting the file in use, and the deploy fails.
				if (false == Utilities.Paths.FileExists( targetFilePath ))
				{
					File.Move(sourceFilePath, targetFilePath);
				}
				else
				{
					Log.Error("_DeployFile() failed to delete target file: {0}, {1}", targetFilePath, activeResource);
					Utilities.Paths.TryDeleteFile(sourceFilePath);
					return "TargetNotDeleted";
				}
			}
			catch (Exception)
			{
				// If the move throws but both files can be read with equal lengths, the deploy
				// counts as done and null is returned.
				bool success = false;
				try
				{
					FileInfo sourceFile = new FileInfo(sourceFilePath);
					FileInfo targetFile = new FileInfo(targetFilePath);
					if (sourceFile.Length == targetFile.Length)
					{
					success = true;
					}
				}
				catch
				{

				}
				if(!success)
				{
					Log.Warn("Unable to deploy file: " + targetFilePath, "Warning");
					return "Exception";
				}
			}
			return null;
		}


        //----------------------------------------------------------------
        //
        //----------------------------------------------------------------
        public class UpdateStatus
        {
            public string CurrentItem = null;
            public int OverallProgress = 0;
            public long OverallBytesDownloaded = 0;
            public long OverallSizeBytes = 0;

            /// <summary>
            /// A null currentItem keeps the previous item name. The banner message is set only when
            /// a total size is known.
            /// </summary>
            public void Update(string currentItem, long overallBytesDownloaded)
            {
                if (currentItem != null)
                    this.CurrentItem = currentItem;
                this.OverallBytesDownloaded = overallBytesDownloaded;
                if (this.OverallSizeBytes > 0)
                {
                    // Example: 150 bytes of 100 gives 150, clamped to 100. Integer division rounds
                    // down, so 999 of 1000 shows 99.
                    this.OverallProgress = MathUtil.Clamp((int)(100L * this.OverallBytesDownloaded / OverallSizeBytes), 0, 100);

					string downloadMsg = "Download " + this.OverallProgress + "%";

					CurrentState.App.Banner.SetDownloadMessage( downloadMsg );
                }
                else
                    this.OverallProgress = 0;
            }
        }

        /// <summary>
        /// Static and shared by all Updater instances; PrepareForUpdate builds manifests while
        /// holding it.
        /// </summary>
        public static readonly object Lock = new object();

        /// <summary>
        /// Application time of the last install in which nothing failed. It is static, so it is
        /// shared across instances.
        /// </summary>
        public static Time LastUpateTime = Time.Zero;
		}
	}
