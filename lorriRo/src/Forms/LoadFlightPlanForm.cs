/*
 * Lists saved flight plans (.ifp files) and external GPX, KML and FPL files in a scrollable list,
 * and loads the chosen one either as the current primary plan or as an alternate. An entry at the
 * end of the list starts an import through the platform file picker. Selecting a saved plan
 * expands its row into a route summary. Delete and Rename act only on saved plans and rebuild the
 * list afterwards. The static helpers (load as current, rename, import, map update, disclaimer)
 * take no form state, so other code can call them too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace lorriRo.Forms
{
	//========================================================
	//	class LoadFlightPlanForm
	//========================================================
	//
	class LoadFlightPlanForm : iForm
	{
		//--------------------------------------------------------
		//	Constructor
		//
		//
		public LoadFlightPlanForm(IForm owner, bool isAlternate)
			: base(owner, true)
		{
			// Layout and list population run here rather than in the base constructor, so
			// IsAlternate is set before the title is chosen.
			OnConstruct(isAlternate);
		}
		public static iPen ForecolorPen = new iPen(new iColor(iColors.Black, iColor.FromGreyscale(200)));
		public static iColor BackgroundColor = new iColor(iColors.White, iColors.Black);
		List<string> PlanList;
		lorriRo.Controls.ScrollableListBox<string> ListBox;
		protected lorriRo.Controls.iButton BtnDelete;
		protected lorriRo.Controls.iButton BtnRename;
		protected lorriRo.Controls.iButton BtnLoad;
		protected lorriRo.Controls.iButton BtnCancel;

		/// <summary>
		/// Sentinel item, both shown text and value, appended after every other entry; selecting it
		/// starts an import rather than naming a plan.
		/// </summary>
		private const string ImportStr = "<IMPORT...>";

		public bool IsAlternate;

		private bool _debugSearch;

		/// <summary>
		/// Item value of the selection: the bare name for saved .ifp plans, but the full file path
		/// for external files. Null when nothing is selected.
		/// </summary>
		public string SelectedFlightPlanName
		{
			get { return ListBox.SelectedItemValue; }
		}

		//--------------------------------------------------------
		//	OnConstruct()
		//
		protected void OnConstruct(bool isAlternate)
		{
			IsAlternate = isAlternate;
			SetFullSizeFrame();

			int margin = 10;
			int x = margin;
			int y = margin;
			int buttonWidth = 160;

			// Narrower buttons on compact screens under 700 px wide, so all four still fit on one
			// row.
			if (Constants.IsCompactLayout && Constants.Width < 700)
				buttonWidth = 108;

			int buttonHeight = lorriRo.Controls.iButton.StandardHeight;

			string title = (IsAlternate) ? "Load Alternate Flight Plan" : "Load Primary Flight Plan";
			AddControl(new lorriRo.Controls.iLabel(title, new System.Drawing.Rectangle(x, y - 3, this.Width - 2 * x, 30), IContentAlignment.MiddleLeft, iFonts.Tahoma14Bold, null, null));
			y += 30;

			//	4S - Adjust list box height for small screens to have more room!
			//
			int listboxHeight = (Constants.IsCompactLayout && Constants.IsLandscapeMode)
				? (this.Height - 100 - 12) : (this.Height - 120 - 20);

			ListBox = new lorriRo.Controls.ScrollableListBox<string>(this, 2, 42, this.Width - 4, listboxHeight);
			ListBox.SelectedIndexChanged += ListBox_SelectedIndexChanged;
			ListBox.SelectedItemConfirmed += ListBox_SelectedItemConfirmed;

			MainScrollPanel = ListBox;
			y = MainScrollPanel.Bottom + 10;

			BtnDelete = AddButton("Delete", x, y, buttonWidth, (ctrl, pt) => BtnDelete_Click(ctrl, pt));
			BtnDelete.Enabled = false;

			x = BtnDelete.Right + margin;
			BtnRename = AddButton("Rename", x, y, buttonWidth, (ctrl, pt) => BtnRename_Click(ctrl, pt));
			BtnRename.Enabled = false;

			// Right-aligns Cancel and Load. With Width 800 and buttonWidth 160, Cancel starts at
			// 460 and Load at 630, so Load ends at 790, a 10 px margin from the edge.
			x = this.Width - 2 * (margin + buttonWidth);
			BtnCancel = AddButton("Cancel", x, y, buttonWidth, (ctrl, pt) => BtnCancel_Click(ctrl, pt));

			x += buttonWidth + margin;
			BtnLoad = AddButton("Load", x, y, buttonWidth, (ctrl, pt) => BtnLoad_Click(ctrl, pt));
			BtnLoad.Enabled = false;

			x += buttonWidth + 10;

			// Must run after the list and buttons exist, since the base setup may bind data into
			// them.
			_OnConstruct(new object[0]);
		}
		#region Control Events (MouseUp)

		//--------------------------------------------------------
		//	_ItemConfirmed()
		//
		void ListBox_SelectedItemConfirmed(lorriRo.Controls.ScrollableListBox<string> listbox)
		{
			_LoadFlightPlan();
		}

		//--------------------------------------------------------
		//	_ItemSelectionChanged()
		//
		private int _lastSelectedIndex = -1;
		/// <summary>
		/// Remembers which row was expanded so it can be collapsed on the next selection; -1 means
		/// none.
		/// </summary>
		void ListBox_SelectedIndexChanged(lorriRo.Controls.ScrollableListBox<string> listbox)
		{
			try
			{
				bool isImport = _IsImport();
				bool hasSelection = SelectedFlightPlanName != null;
				// Delete and Rename need a name that matches a saved plan. Load only needs a
				// selection that is not the import entry, so external files can be loaded but not
				// renamed or deleted.
				bool hasSelectionActually = (!isImport) && FlightPlan.FindByName(SelectedFlightPlanName);
				BtnDelete.Enabled = hasSelectionActually;
				BtnRename.Enabled = hasSelectionActually;
				BtnLoad.Enabled = hasSelection && (!isImport);

				BtnLoad.Highlighted = hasSelection;

				if (isImport)
				{
					// Picking the import entry acts at once as if it were confirmed, opening the
					// file picker without a press of Load.
					ListBox_SelectedItemConfirmed(listbox);
				}
				else
				{
					//	Make the previously expanded item small again!
					//
					if (ListBox.Items.Count > 0)
					{
						if (_lastSelectedIndex >= 0)
						{
							// Restores the previous row to its one-line text and standard row
							// height before the new row is expanded.
							var item = ListBox.Items[_lastSelectedIndex];

							item.Height = 0;
							item.Control.Text = item.DisplayText;
							item.Control.Height = ListBox.RowHeight;
							item.Control.ResetTextBox();
						}

						GetSelectedFlightPlan(fp =>
						{
							if (fp != null)
							{
								fp.ApplyDataString(false, false);
								// Enlarges the row before the text is set, so the control has room
								// for the text; the real height is computed from the measured text
								// below.
								ListBox.SelectedItem.Height += 150; // temp, to ensure control is big enough for text
								_lastSelectedIndex = ListBox.SelectedIndex;
								string text = _GetExpandedText(fp);
								ListBox.SelectedItem.Text = text;
								System.Drawing.Size size = ListBox.SelectedControl.Font.MeasureText(text, ListBox.SelectedControl.Width);
								// Height is the measured text plus 10 px padding, never less than
								// one standard row.
								int height = Math.Max(size.Height + 10, ListBox.RowHeight);
								ListBox.SelectedItem.Height = height;
								ListBox.RefreshLayout();
								ListBox.Draw("ExpandFlightPlan");

								this.DrawnPanel.Draw("ItemSelectionChanged");
							}
						});
					}

					this.DrawnPanel.Draw("ItemSelectionChanged");
				}
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("LoadFlightPlanForm.EventHandler() - exception: {0}", ex);
			}
		}
		private StringBuilder _sb = new StringBuilder();
		/// <summary>
		/// Builds "Name (A -&gt; B -&gt; ...) [count]" from the non-pseudo waypoints, reusing one
		/// StringBuilder, so the returned string must be taken before the next call.
		/// </summary>
		private string _GetExpandedText(FlightPlan fp)
		{
			_sb.Length = 0;

			_sb.Append(fp.Name);
			_sb.Append(" (");

			int i = 0;

			int endIndex = int.MaxValue;
			int startIndex = int.MinValue;
			int realCount = fp.GetRealWaypointCount();
			// Plans with more than 7 real waypoints show only the first three (indices 0-2) and
			// the last three. With 10 waypoints, startIndex is 7: indices 0-2 and 7-9 are shown
			// and 3-6 are skipped.
			if (realCount > 7)
			{
				endIndex = 2;
				startIndex = realCount - 3;
			}

			bool infoByByte = false;

			foreach (var wpt in fp.Route)
			{
				if (wpt.IsPseudoWaypoint == false)
				{
					// The arrow is added before the first hidden waypoint as well, so the output
					// reads "C ->  ..... H".
					if ((i > 0) && (!infoByByte))
						_sb.Append(" -> ");

					if ((i <= endIndex) || (i >= startIndex))
					{
						if (infoByByte)
						{
							infoByByte = false;
							// Marks the gap once, at the first waypoint shown after a run of
							// hidden ones.
							_sb.Append(" ..... ");
						}

						_sb.Append(wpt.ObjectShortName);
					}
					else
					{
						infoByByte = true;
					}

					++i;
				}
			}

			_sb.Append(") [");
			_sb.Append(realCount.ToString());
			_sb.Append("]");

			return _sb.ToString();
		}

		/// <summary>
		/// The callback runs at once with the plan loaded by name, or, for the import entry, on a
		/// later tick once the import ends, with null if it fails.
		/// </summary>
		private void GetSelectedFlightPlan(Action<FlightPlan> onLoaded)
		{
			if (_IsImport())
			{
				ImportFromExternalFileAsync(onLoaded);
			}
			else
			{
				var fp = FlightPlan.LoadByName(SelectedFlightPlanName, false);
				onLoaded(fp);
			}
		}

		//--------------------------------------------------------
		//	ImportFromExternalFileAsync()
		//
		public static void ImportFromExternalFileAsync(Action<FlightPlan> onLoadedCallback)
		{
			_HandleImportAsync((fp) => 
			{
				// An imported plan is saved into the list before the caller sees it; a null result
				// skips the save.
				fp?.Save();
				onLoadedCallback?.Invoke(fp);
			});
		}

		//--------------------------------------------------------
		//	_Click_BtnRename()
		//
		private void BtnRename_Click(lorriRo.Controls.iControl ctrl, System.Drawing.Point mouseLoc)
		{
			if(!(string.IsNullOrEmpty(SelectedFlightPlanName)))
			{
				if(!_IsImport())
				{
					GetSelectedFlightPlan(fp =>
					{
						if (RenameFlightPlan(fp, this))
						{
							BindFormData();
							MainScrollPanel.Draw("FlightPlan Renamed");
						}
					});
				}
			}
		}
		/// <summary>
		/// Asks for a new name, with the current name filled in. Empty or cancelled input returns
		/// false. An unchanged name just re-saves the rebuilt route; a new one goes to the overload
		/// that checks for clashes. Exceptions are logged and give false.
		/// </summary>
		public static bool RenameFlightPlan(FlightPlan fp, IForm parentForm)
		{
			try
			{
				if (fp == null)
					return false;

				string newName = UI.Instance.Keyboard_GetInput(parentForm, "Modify Name for this Flight Plan", "Rename", fp.Name);
				
				if (!string.IsNullOrEmpty(newName))
				{
					fp.ApplyDataString(false, false);
					fp.Route.Rebuild();

					if (newName == fp.Name)
					{
						fp.Save();
						return true;
					}
					else
					{
						return RenameFlightPlan(newName, fp);
					}
				}
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("LoadFlightPlanForm.BtnRename_Click() - exception: {0}", ex);
			}

			return false;
		}
		/// <summary>
		/// If a plan already has the new name, the user must confirm the overwrite; No returns
		/// false and nothing is saved. Otherwise the plan is marked as listed and saved under the
		/// new name.
		/// </summary>
		public static bool RenameFlightPlan(string newName, FlightPlan fp)
		{
			if (fp == null)
				return false;

			if (FlightPlan.FindByName(newName))
			{
				iMessageBox.HighlightButtonIndex = 2;
				if (iMessageBox.ShowModal(null, "Another flight plan in your list already has the name '" + newName + "'.\n\n" +
														"Do you want to overwrite this other flight plan with the current one?",
														"Overwrite Existing Flight Plan?",
														iMessageBox.Buttons.YesNo,
														"Yes, Overwrite", "Cancel") == iDialogResult.No)
				{
					return false;
				}
			}

			fp.IsSavedToList = true;
			fp.SaveAs(newName);

			return true;
		}

		//--------------------------------------------------------
		//	_Click_BtnDelete()
		//
		private void BtnDelete_Click(lorriRo.Controls.iControl ctrl, System.Drawing.Point mouseLoc)
		{
			// Read once, before the confirmation dialog, so the dialog cannot change which plan is
			// deleted.
			string planName = SelectedFlightPlanName;

			if (planName == null)
			{
				this.DrawnPanel.Draw("DeleteAttempted-NothingSelected");
				return;
			}

			try
			{
				if (iMessageBox.ShowModal(this, "Delete this flight plan, are you sure", "Delete?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
				{
					PlanList.Remove(planName);
					FlightPlan.DeletePlanByName(planName);

					// The loaded plan stays in use but is no longer marked as stored in the list,
					// since its file is gone.
					if (CurrentState.FlightPlan.Name == planName)
						CurrentState.FlightPlan.IsSavedToList = false;

					// Clears the selection before rebinding so no stale row is left selected.
					ListBox.SelectedItemValue = null;

					BindFormData();
					MainScrollPanel.Draw("FlightPlan Deleted");
				}
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("LoadFlightPlanForm.EventHandler() - exception: {0}", ex);
			}
		}

		//--------------------------------------------------------
		//	_Click_BtnCancel()
		//
		private void BtnCancel_Click(lorriRo.Controls.iControl ctrl, System.Drawing.Point mouseLoc)
		{
			iDialogResult = iDialogResult.Cancel;
			ListBox.SelectedItemValue = null;
			Close();
		}

		//--------------------------------------------------------
		//	_Click_BtnLoad()
		//
		private void BtnLoad_Click(lorriRo.Controls.iControl ctrl, System.Drawing.Point mouseLoc)
		{
			_LoadFlightPlan();
		}
		/// <summary>
		/// Returns the new current plan, or null on null input or any failure. The current plan is
		/// rebuilt from fp's name, data string and plates data rather than taken as fp itself.
		/// </summary>
		public static FlightPlan LoadAsCurrentFlightPlan(FlightPlan fp, bool savePrevious)
		{
			if (fp == null)
				return null;

			try
			{
				fp.ApplyDataString(false,false);

				//	Copy the current flight plan to make a brand new one.
				//
				var current = new FlightPlan();
				current.ProcessInstructionString(fp.Name, fp.DataString, fp.PlatesData, true, false);

				current.IsAlternate = fp.IsAlternate;

				//	Ensure that a loaded flight plan doesn't carry direct-to insertions left over
				//	from a previous flight.
				//
				bool removedAnyKMLs = false;
				// Walks backwards so removing an entry does not shift the indices still to be
				// checked; route data is recomputed once, and only if something was removed.
				for (int i = current.Route.Count - 1; i >= 0; --i)
				{
					if (current.Route[i].IsDirectToInsertion)
					{
						removedAnyKMLs = true;
						current.Route.BaseRemoveAt(i);
					}
				}
				if (removedAnyKMLs)
					current.Route.UpdateRouteData();

				// Must be set before the assignment below, since it controls whether the plan
				// being replaced is saved this time.
				CurrentState.DontSavePreviousPlanThisTime = !savePrevious;
				CurrentState.FlightPlan = current;
				CurrentState.FlightPlan.ApplyPlateSelections();

				return CurrentState.FlightPlan;
			}
			catch (Exception ex)
			{
				Log.Error("LoadAsCurrentFlightPlan() - failed: {0}, {1}", fp, ex);
				return null;
			}
		}
		private void _LoadFlightPlan()
		{
			GetSelectedFlightPlan(fp =>
			{
				if (fp == null)
					return;

				if (IsAlternate)
				{
					// For an import the selected value is the sentinel, so the imported plan's own
					// name is used instead.
					string planName = _IsImport() ? fp.Name : SelectedFlightPlanName;
					// Every copy of the name is removed first, so after the insert at index 0 it
					// appears exactly once, at the front.
					for (int i = CurrentState.AlternateFlightPlans.Count - 1; i >= 0; --i)
					{
						if (CurrentState.AlternateFlightPlans[i] == planName)
							CurrentState.AlternateFlightPlans.RemoveAt(i);
					}

					if (planName == CurrentState.FlightPlan.Name)
					{
						iMessageBox.ShowModal(this, "An alternate flight plan may not have the same name as the current primary flight plan.", "Alternate Plan Matches Primary - Rejected", iMessageBox.Buttons.OK);
						// Returns without closing, leaving the form open for another choice.
						return;
					}


					CurrentState.AlternateFlightPlans.Insert(0, planName);
					CurrentState.PersistentState2.Save();
					CurrentState.RaiseAlternateFlightPlansChanged();
					// The new list is saved and the change event is raised before the form closes.
					this.Close();
				}
				else
				{
					if (LoadAsCurrentFlightPlan(fp, true) != null)
					{
						UpdateMapZoomForFlightPlan();

						this.iDialogResult = iDialogResult.OK;
						Close();

						// Runs after Close so the disclaimer comes up once the form is gone.
						MaybeShowIFRDisclaimer(fp.Name);
					}
				}
			});
		}
		/// <summary>
		/// Stops the map from following the aircraft, then runs the plan's load handling. Does
		/// nothing for an empty route; errors are logged.
		/// </summary>
		public static void UpdateMapZoomForFlightPlan()
		{
			try
			{
				if (CurrentState.FlightPlan.Route.Count > 0)
				{
					CurrentState.AviationMap.TrackingAirplane = false;
					// Zoom tiers by total route distance: 20 for 400 nm or more, then one step
					// lower below 400, 200, 100 and 50. A 120 nm route gives 18.
					int zoom = 20;
					int dist = (int)CurrentState.FlightPlan.Route.TotalDistance.InNauticalMiles;
					if (dist < 400)
					{
						--zoom;
						if (dist < 200)
						{
							--zoom;
							if (dist < 100)
							{
								--zoom;
								if (dist < 50)
								{
									--zoom;
								}
							}
						}
					}

					CurrentState.FlightPlan.OnLoaded();
				}
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("LoadFlightPlanForm.EventHandler() - exception: {0}", ex);
			}
		}

		public static void MaybeShowIFRDisclaimer(string flightPlanName)
		{
			if (flightPlanName == null)
				return;
			// Deferred a tick so it runs after the closing form has been handled. It acts on the
			// current plan, not on the name passed in.
			Platform.Instance.ExecuteOnNextTick(() => CurrentState.FlightPlan.ShowIFRDisclaimer(false));
		}

		#endregion
		#region Overrides
		//--------------------------------------------------------
		//	_OnShowing()
		//
		static int s_LoadAttempts = 0;
		/// <summary>
		/// Returning false cancels showing. It is returned when the list comes back empty, after
		/// queueing a notice for the next tick.
		/// </summary>
		protected override bool _OnShowing()
		{
			iForm.CloseCompetingForms(SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance);
			CurrentState.AppForm.CenterAndMaximizeChildForm(this);
			// Forces a fresh bind each time the form opens, so files added or removed since the
			// last time appear.
			_needsToBindFormData = true;
			_bindFormDataNow = false;
			ListBox.SelectedItemValue = null;
			BtnLoad.Enabled = false;
			base._OnShowing();
			BindFormData();
			if (ListBox.Items.Count == 0)
			{
				Platform.Instance.ExecuteOnNextTick(() =>
					iMessageBox.ShowModal(null, "No Flight Plans have been saved yet, and therefore there are none to be loaded.", "No Flight Plans Saved", iMessageBox.Buttons.OK));

				iDialogResult = iDialogResult.Cancel;
				return false;
			}

			MainScrollPanel.Draw("LoadFlightPlanForm.Initialize()");
			return true;
		}
		protected override void OnFailedToShow()
		{
			base.OnFailedToShow();
			if (ListBox.Items.Count == 0)
			{
				iMessageBox.ShowModal(Owner, "There are no saved flight plans", "No plans found", iMessageBox.Buttons.OK);
				iDialogResult = iDialogResult.Cancel;
			}
		}

		//--------------------------------------------------------
		//	_OnBindFormData()
		//
		protected override void OnBindFormData()
		{
			ListBox.ClearControls();

			try
			{
				// Sorted file names with the .ifp extension removed become both text and value of
				// each row. Errors here are swallowed so external plans and the import entry are
				// still added.
				var planFileNames = System.IO.Directory.GetFiles(FlightPlan.SaveFolder, "*.ifp");
				System.Array.Sort(planFileNames);
				PlanList = new List<string>(planFileNames.Length);
				foreach (var filePath in planFileNames)
				{
					var fileName = Utilities.Paths.GetFileNameFromPath(filePath).Replace(".ifp", "");
					PlanList.Add(fileName);
				}

				foreach (var plan in PlanList)
				{
					ListBox.AddItem(plan, plan);
				}
			}
			catch
			{ }

			LoadExternalPlans();

			base.OnBindFormData();
		}
		private void _DebugLog(string msg)
		{
			if (_debugSearch)
				Log.Info(" - DBG: " + msg);
		}
		/// <summary>
		/// Skips duplicate folders, such as when two SD card paths resolve to the same string.
		/// </summary>
		private void _AddPath(string path, List<string> paths)
		{
			if(paths.Contains(path) == false)
			{
				_DebugLog("AddPath: " + path);
				paths.Add(path);
			}
		}

		private void LoadExternalPlans()
		{
			// The count is static across all instances; verbose search logging is on for exactly
			// the third list build.
			s_LoadAttempts++;
			_debugSearch = (s_LoadAttempts == 3);

			Log.Info("Searching for KML/GPX flight plans...: {0}, {1}", s_LoadAttempts, _debugSearch);
			try
			{
				List<string> paths = new List<string>();
				_AddPath(lorriRo.Application.DiskMountManager.SavedPlansPath, paths);

				if(lorriRo.Application.DiskMountManager.SDCardMount != null)
				{
					string basePath = lorriRo.Application.DiskMountManager.SDCardMount.BasePath;
					_AddPath(basePath + "FltPlans/", paths);
					_AddPath(basePath + "#FlightPlans/", paths);

					// If the SD card path lies under "/Android", the folder above it is searched
					// too: for "/storage/X/Android/data/" that adds "/storage/X/FltPlans/".
					int androidIndex = basePath.IndexOf("/Android");
					if (androidIndex > 1)
					{
						string path = basePath.Substring(0, androidIndex) + "/FltPlans/";
						_AddPath(path, paths);
					}
				}

				foreach(var path in paths)
				{
					// Each folder has its own try, so an unreadable folder does not stop the
					// others or the import entry from being added.
					try
					{
						if(System.IO.Directory.Exists(path) == true)
						{
							List<string> planFileNames = new List<string>();
							planFileNames.AddRange(System.IO.Directory.GetFiles(path, "*.gpx"));
							planFileNames.AddRange(System.IO.Directory.GetFiles(path, "*.kml"));
							planFileNames.AddRange(System.IO.Directory.GetFiles(path, "*.fpl"));

							planFileNames.Sort();

							_DebugLog("Folder Found: " + path + ", " + planFileNames.Count.ToString());

							foreach (var filePath in planFileNames)
							{
								var file = new System.IO.FileInfo(filePath);
								// Shown by file name only, but the value is the full path, which
								// is what SelectedFlightPlanName then returns.
								ListBox.AddItem(file.Name, filePath);
							}

							if (planFileNames.Count > 0)
							{
								Log.Info("Found External Flight Plans: {0}, {1}", planFileNames.Count, path);
							}
							else if (_debugSearch)
							{
								planFileNames.AddRange(System.IO.Directory.GetFiles(path));
								_DebugLog("No GPX/KML files found in this directory: " + planFileNames.Count.ToString());
								if (planFileNames.Count > 0)
									_DebugLog("Other File Type found: " + planFileNames[0]);
							}
						}
						else
						{
							_DebugLog("Folder NOT Found: " + path);
						}
					}
					catch
					{
					}
				}

				ListBox.AddItem(ImportStr, ImportStr);
			}
			catch
			{ }
		}
		private bool _IsImport()
		{
			return SelectedFlightPlanName == ImportStr;
		}


		#endregion
		#region Import / Export
		
		static bool s_IsImportExportInProgress;
		/// <summary>
		/// Does nothing while another import runs. Clears and recreates the temp folder, then
		/// starts the picker without waiting for it to finish.
		/// </summary>
		private static void _HandleImportAsync(Action<FlightPlan> onLoaded)
		{
			if (s_IsImportExportInProgress)
			{
				return;
			}

			string tempDir = FlightPlan.ImportExportDir;
			Utilities.Paths.TryDeleteDirectoryContents(tempDir);
			Utilities.Paths.EnsureDirectoryExists(tempDir);

			_2HandleImportAsync(tempDir, onLoaded);
		}
		private static async Task _2HandleImportAsync(string tempDir, Action<FlightPlan> onLoaded)
		{
			FlightPlan fp = null;

			// Checked again here because this method can also be reached while an import is
			// already waiting on the picker.
			if (s_IsImportExportInProgress)
			{
				return;
			}

			Log.Info("User Selects to Import Flight Plan from external source.");

			try
			{
				s_IsImportExportInProgress = true;
				// The picker may hold the UI for a long time, so lockup detection is suspended
				// until the next touch.
				AviationMap.Instance.DoNotDetectLockup_UntilNextMouseDown = true;

				var filePickerResult = await iEssentials.FilePicker_Pick("Select Flight Plan to Import");
				string tempPath = tempDir + filePickerResult.fileName;

				if(filePickerResult.fileStream != null)
				{
					Utilities.Streams.InputStreamToFile(filePickerResult.fileStream, tempPath);

					fp = FlightPlan.FPL.Conversion.LoadFplToFlightPlan(tempPath);

					// A file that parses to an empty route counts as a failed import.
					if (fp?.Route.Count == 0)
						fp = null;
				}
			}
			catch (Exception ex)
			{
				fp = null;
				Log.Error("FlightPlan.Import() - failed: {0}", ex);
			}
			finally
			{
				s_IsImportExportInProgress = false;

				// Always clears the busy flag and reports back, with null on cancel or failure, on
				// the next tick so the callback runs on the normal UI loop.
				Platform.Instance.ExecuteOnNextTick(() => onLoaded?.Invoke(fp));
			}
		}

		#endregion
	}
}
