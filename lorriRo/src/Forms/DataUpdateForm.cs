using lorriRo.Database;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Text;
using System.Threading;

using Android.OS;
using Environment = System.Environment;
using SkiaSharp;

using lorriRo.Application;
using lorriRo.Database;
using static lorriRo.Application.DiskMountManager;
using lorriRo.Controls;
using lorriRo.Data;
using lorriRo.Licensing;
using lorriRo.Updating;
using lorriRo.Vision3D;

namespace lorriRo.Forms
{
	partial class DataUpdateForm : iForm
	{
		#region class AdvancedPanel /////////////////////////////////////////////

		/// <summary>
		/// Panel of advanced options: one checkbox per selectable data group, the
		/// force-database-refresh checkbox, the storage location box with its change button, and a
		/// bug report button. It has two layouts, chosen by whether a ScrollablePanel context is
		/// passed. It reads and changes form state only through DataUpdateForm.Instance, so it must
		/// be built while a form instance exists and its manifest has been built.
		/// </summary>
		internal class AdvancedPanel : iPanel
		{
			/// <summary>
			/// Hosting ScrollablePanel in the compact layout, where every control is added to it
			/// instead of to this panel; null in the full layout, which adds controls to this panel
			/// itself.
			/// </summary>
			IControlContext _ctx;

			private const int				 MAX_PIXEL_JUMP_ALLOWED = 7;		// if mouse move is more than 7 pixels, then interpolate other moves in between

			public static Color BackgroundColor;
			public static iPen	ForecolorPen	= iPens.Black;

			/// <summary>
			/// Bordered panel that holds the data type checkboxes; _AddDataTypeCheckbox adds to it,
			/// so it has to be created before the first checkbox is added.
			/// </summary>
			iPanel _pnlTypes;
			iRadioButton.ButtonSet _rbsChartResolution;
			iTextBox _txtStorageLocation;
			iButton _btnSendLogs;

			/// <summary>
			/// Collects the checkboxes only while the constructor runs, so their fonts can be
			/// linked in one call; it is set to null afterwards, so _AddDataTypeCheckbox must not
			/// be called after construction.
			/// </summary>
			List<iCheckBox>	_dataTypesBoxes	 = null;

			iBrush _pnlTypesBackground = iBrush.Create(new iColor(iColors.White, iColors.Gray_Dark));


			// class AdvancedPanel ----------------------------

			public AdvancedPanel(Rectangle area, iBrush backgroundBrush, ScrollablePanel panel) : base(area, backgroundBrush)
			{
				// A non-null context selects the compact layout below; the full layout passes
				// null.
				_ctx				 = panel;
				_dataTypesBoxes  = new List<iCheckBox>(10);

				if (_ctx != null)
				{
					OnConstruct_Compact();
				}
				else
				{
					OnConstruct();
				}

				// Runs after either layout has added all its checkboxes, so every data type box is
				// included in the font dependency group.
				iControl.SetFontDependencies(_dataTypesBoxes.ToArray());
				_dataTypesBoxes = null;
			}

			protected void OnConstruct_Compact()
			{
				// Two columns only when the panel is wider than 620 px and the user font is not
				// above Large. Example: Width 700 gives fullWidth 696, colWidth 696 - 2 - 10 =
				// 684, halved to (684 - 10) / 2 = 337, so the second column starts at 337 + 2 + 15
				// = 354.
				bool isDualColumn = (Width > 620) && !(Fonts.UserSelectedSize > FontSizeRating.Large);

				int tx				 = 2;
				int ty				 = 2;
				iFont font			 = (isDualColumn ? iFonts.Tahoma14Bold : iFonts.Tahoma16Bold);
				int fullWidth		 = Width - 4;
				int colWidth		 = fullWidth - tx - 10;

				if (isDualColumn)
				{
					colWidth = (colWidth - 10) / 2;
				}

				int secondColX = colWidth + tx + 15;
				// Narrow columns get taller checkboxes (65 px below 300 px width, else 50) so
				// wrapped group names fit.
				int dataTypeCheckboxHeight = (colWidth < 300 ? 65 : 50);

				// Only the current manifest's selectable groups get a checkbox; a click still
				// updates both manifests through UpdateSelectedDataByGroupCode.
				List<ComponentGroup> dataTypes = new List<ComponentGroup>(_stateManifest.CurrentManifest.GetSelectableGroups());
				int fullDataTypeCount = dataTypes.Count;
				if (isDualColumn)
				{
					// Rows in the first column, rounded up: 7 groups give (7 + 1) / 2 = 4 rows on
					// the left and 3 on the right.
					fullDataTypeCount = (fullDataTypeCount + 1) / 2;
				}

				// Panel height is a 50 px header plus one row per checkbox, e.g. 50 + 4 * 50 = 250
				// for four 50 px rows.
				int fullPanelHeight = 50 + dataTypeCheckboxHeight * fullDataTypeCount;
				// ..Column Headers Container .........................

				_pnlTypes			 = ((IControlParent)_ctx).AddControl(new iPanel(new Rectangle(tx, ty, fullWidth, fullPanelHeight), _pnlTypesBackground));
				_pnlTypes.Name		 = "DataTypes";
				_pnlTypes.BorderPen	 = iPens.Black_Width2;
				_pnlTypes.AddControl(new iLabel("Selected Data Types:", new Rectangle(5, 5, 340, 35), 0, iFonts.Tahoma16Underlined));

				// First checkbox starts below the 5 + 35 px header label plus a small gap.
				int typeTop	 = 42 + 3;
				int groupNum = 0;
				foreach (ComponentGroup group in dataTypes)
				{
					// typeTop is passed by reference and advanced by one checkbox height per call.
					_AddDataTypeCheckbox(group.DisplayName, group.ID, group.IsIFR, dataTypeCheckboxHeight, ref typeTop, colWidth, tx);

					groupNum++;
					// After the left column holds fullDataTypeCount boxes, the next ones go to the
					// second column starting again at the top.
					if (isDualColumn && (groupNum == fullDataTypeCount))
					{
						tx	  = secondColX;
						typeTop = 42 + 3;
					}
				}

				typeTop += 5;

				// Following panels stack below the types panel, back at the left margin.
				ty = _pnlTypes.Bottom + 10;
				tx = 2;

				iPanel radiosPanel	 = ((IControlParent)_ctx).AddControl(new iPanel(new Rectangle(tx, ty, Width - 4, 200), _pnlTypesBackground));
				radiosPanel.BorderPen = iPens.Black_Width2;

				// -- Force Data Base Refresh -----

				iPanel dbgPanel		 = ((IControlParent)_ctx).AddControl(new iPanel(new Rectangle(tx, ty, Width - 4, 60), _pnlTypesBackground));
				dbgPanel.BorderPen	 = iPens.Black_Width2;
				typeTop				 = 5;

				iCheckBox cbForceDatabase	 = dbgPanel.AddControl(new iCheckBox("Force Database Refresh", iFonts.Tahoma16, new Rectangle(2, typeTop, 440, 50), "Small"));
				// Starts from the form's current flag; each toggle calls ForceDatabaseDownload,
				// which also counts toggles.
				cbForceDatabase.Checked		 = DataUpdateForm.Instance.IsDatabaseDownloadForced;
				cbForceDatabase.CheckedChanged += _cbForceDataBaseDownload_CheckChanged;

				// .........   Use Internal or External Storage? ....
				ty			 = dbgPanel.Bottom + 15;
				// Storage panel stacks 15 px below the force refresh panel.
				radiosPanel	 = ((IControlParent)_ctx).AddControl(new iPanel(new Rectangle(tx, ty, Width - 4, 185), _pnlTypesBackground));
				radiosPanel.BorderPen = iPens.Black_Width2;

				radiosPanel.AddControl(new iLabel("Storage Location:", new Rectangle(5, 5, 330, 35), 0, iFonts.Tahoma16Underlined));

				// Shows the current mount; the placeholder text is replaced right away by
				// _UpdateStorageLocation.
				_txtStorageLocation					 = radiosPanel.AddControl(new iTextBox("{Internal}", new Rectangle(10, 45, 455, 70), 5, iFonts.Tahoma14Bold));
				_txtStorageLocation.TextLineSpacing	 = 1.4f;
				// Tapping the text box opens the same storage picker as the button below it.
				_txtStorageLocation.IsClickable		 = true;
				_txtStorageLocation.Click			 += _btnChangeStorageLocation_Clicked;
				_UpdateStorageLocation();

				// Button placed 15 px below the storage text box, sharing its click handler.
				iButton btnChange	 = radiosPanel.AddControl(new iButton("Change Storage Location", 10, _txtStorageLocation.Bottom + 15, 455, _btnChangeStorageLocation_Clicked));

				// ... Logs ...........................
				ty = radiosPanel.Bottom + 10;

				// Bug report and Back buttons share one row below the storage panel.
				_btnSendLogs	 = ((IControlParent)_ctx).AddControl(new iButton("Send Bug Report", new Rectangle(10, ty, 240, 50)));
				_btnSendLogs.Click += _btnSendBugReport_Click;

				iButton btnClose = ((IControlParent)_ctx).AddControl(new iButton("< Back", new Rectangle(270, ty, 200, 50)));
				// Back closes the hosting form through _CloseAdvancedPanelForm.
				btnClose.Click	 += _btnClose_Click;


				// The panel's height follows the last stacked control, the Back button, plus a 15
				// px margin.
				Height = btnClose.Bottom + 15;
			}

			/// <summary>
			/// Full layout, built when no context is given: the data type checkboxes fill the left
			/// half of the panel and the options stack in the right half.
			/// </summary>
			protected void OnConstruct()
			{
				int tx				 = 5;
				int ty				 = 5;
				iFont fontGroupName	 = iFonts.Tahoma14Bold;
				int fullHeaderHeight = 28;

				// Each column is half the width less margins, e.g. Width 748 gives (748 - 20) / 2
				// = 364, so checkboxes in the right column are 354 px wide and labels 344 px.
				int fullColWidth	 = (Width - 20) / 2;
				int fullCheckOffset  = fullColWidth - 10;
				int fullLabelOffset  = fullColWidth - 20;

				// ..Column Headers Container .........................
				_pnlTypes				 = AddControl(new iPanel(new Rectangle(tx, ty, fullColWidth, Height - 10), _pnlTypesBackground));
				_pnlTypes.Name			 = "DataTypes";
				_pnlTypes.BorderPen		 = iPens.Black_Width2;
				_pnlTypes.AddControl(new iLabel("Selected Data Types:", new Rectangle(5, 7, 340, fullHeaderHeight), 0, iFonts.Tahoma18Underlined));

				// As passed to _AddDataTypeCheckbox below, this value is the running top of each
				// checkbox (starting at 40 and advanced by reference), typeTop is each checkbox's
				// height, and yDTypes (350) is the width.
				int dataTypeCheckboxHeight	 = 40;

				int yDTypes					 = 350;
				int typeTop					 = 55;

				List<ComponentGroup> dataTypes = new List<ComponentGroup>(_stateManifest.CurrentManifest.GetSelectableGroups());
				int numTypes = dataTypes.Count;
				if (numTypes > 7)
				{
					// With more than 7 groups each row height shrinks so all fit: a panel 520 px
					// high with 9 groups gives (520 - 40 - 10) / 9 = 52 px per row.
					typeTop = (_pnlTypes.Height - dataTypeCheckboxHeight - 10) / numTypes;
				}

				foreach (ComponentGroup group in dataTypes)
				{
					_AddDataTypeCheckbox(group.DisplayName, group.ID, group.IsIFR, typeTop, ref dataTypeCheckboxHeight, yDTypes, tx);
				}

				// Right column starts 10 px to the right of the types panel.
				tx = _pnlTypes.Right + 10;

				iPanel pnlRadios	 = AddControl(new iPanel(new Rectangle(tx, ty, fullColWidth, 175), _pnlTypesBackground));
				pnlRadios.BorderPen = iPens.Black_Width2;

				// -- Force Data Base Refresh -----

				ty					 = 7;
				// The force refresh panel is placed at the top of the right column, 7 px down.
				pnlRadios			 = AddControl(new iPanel(new Rectangle(tx, ty, fullColWidth, 65), _pnlTypesBackground));
				pnlRadios.BorderPen	 = iPens.Black_Width2;
				// Reused here as the checkbox's top offset inside the force refresh panel.
				dataTypeCheckboxHeight = 7;

				iCheckBox cbForceDatabase	 = pnlRadios.AddControl(new iCheckBox("Force Database Refresh", iFonts.Tahoma16, new Rectangle(5, dataTypeCheckboxHeight, fullCheckOffset, 50), "Small"));
				cbForceDatabase.Checked		 = DataUpdateForm.Instance.IsDatabaseDownloadForced;
				cbForceDatabase.CheckedChanged += _cbForceDataBaseDownload_CheckChanged;

				// Storage location panel stacks 10 px below the force refresh panel.
				ty						 = pnlRadios.Bottom + 10;
				pnlRadios				 = AddControl(new iPanel(new Rectangle(tx, ty, fullColWidth, 190), _pnlTypesBackground));
				pnlRadios.BorderPen		 = iPens.Black_Width2;

				pnlRadios.AddControl(new iLabel("Storage Location:", new Rectangle(5, 7, fullLabelOffset, fullHeaderHeight), 0, iFonts.Tahoma18Underlined));

				// Replaced at once by _UpdateStorageLocation with the current mount's name and
				// size.
				_txtStorageLocation					 = pnlRadios.AddControl(new iTextBox("{Internal}", new Rectangle(10, 45, fullLabelOffset, 70), 5, iFonts.Tahoma16Bold));
				_txtStorageLocation.TextLineSpacing	 = 1.4f;
				_txtStorageLocation.IsClickable		 = true;
				_txtStorageLocation.Click			 += _btnChangeStorageLocation_Clicked;
				_UpdateStorageLocation();
				
				// Button sits 10 px below the text box and shares its click handler.
				pnlRadios.AddControl(new iButton("Change Storage Location", 10, _txtStorageLocation.Bottom + 10, fullLabelOffset, _btnChangeStorageLocation_Clicked));


				// ... Logs ...........................

				ty				 = pnlRadios.Bottom + 10;

				// Bug report button goes below the storage panel, indented 5 px to line up with
				// the panel contents.
				_btnSendLogs	 = AddControl(new iButton("Send Bug Report", new Rectangle(tx + 5, ty, fullCheckOffset, 50)));
				_btnSendLogs.Click += _btnSendBugReport_Click;

				ty					 = _pnlTypes.Bottom + 15;
			}

			private void _btnClose_Click(iControl btn, Point mouseLoc)
			{
				_CloseAdvancedPanelForm();
			}

			/// <summary>
			/// Closes the hosting form found through the context's ParentContext; in the full
			/// layout the context is null, so nothing happens.
			/// </summary>
			private void _CloseAdvancedPanelForm()
			{
				ScrollablePanel panel = _ctx	 as ScrollablePanel;
				if (panel != null)
				{
					IForm form = panel.ParentContext as IForm;
					if (form != null)
					{
						form.Close();
					}
				}
			}

			private void _btnSendBugReport_Click(iControl btn, Point mouseLoc)
			{
				// Deferred to the next tick so the click handler returns before the bug report
				// starts.
				Platform.Instance.ExecuteOnNextTick(() => { UI.Instance.SendBugReport("DataUpdateBug"); });
			}

			private void _UpdateStorageLocation()
			{
				// Shows the name and size text of the mount currently holding the data, on two
				// lines.
				DiskMount mount		= DiskMountManager.CurrentDataMount;

				long freeSpace		 = mount.GetFreeSpaceMB();
				_txtStorageLocation.Text = mount.DisplayName + "\n  " + mount.DisplaySize;
			}

			private void _btnChangeStorageLocation_Clicked(iControl btn, Point screenPt)
			{
				// When MainActivity flags the device, an explanation about removable card access
				// is shown first, and the method then goes on to the mount check.
				if (MainActivity.HasKitKatIssue)
				{
					iMessageBox.ShowModal(null, "Your device has Android version 4.4.x (aka 'KitKat') installed, which has a security limitation which may hinder us from accessing your removable SD card.\n\nIf you are experiencing this issue, the solution is to create the following folders on your SD card (using your PC or Mac):\n\n    Android/data/iFly.GPS/files\n    (case-sensitive)\n\nThen disconnect this device from the PC/Mac and reboot this device.  Then try to 'Change Storage Location' again.", "Android KitKat - Limitation");
				}

				// Switching needs at least two mounts; with one there is nothing to choose, so the
				// picker is not shown.
				if (DiskMountManager.AvailableMounts.Count < 2)
				{
					iMessageBox.ShowModal(null, "There is only one storage location found on this device.", "No Other Storage Locations Available");
					return;
				}

				// Modal picker owned by the current form; it restarts the application itself when
				// a move succeeds.
				ChangeStorageForm picker = new ChangeStorageForm(DataUpdateForm.Instance);
				picker.ShowDialog();
			}

			private void _cbForceDataBaseDownload_CheckChanged(iCheckBox cb)
			{
				// Sets or clears forced download on the non-state groups, then RefreshMap
				// recomputes sizes and the download button.
				DataUpdateForm.Instance.ForceDatabaseDownload(cb.Checked);
				DataUpdateForm.Instance.RefreshMap();
			}

			protected override void OnDraw(Graphics g, Bitmap bitmap, int x, int y)
			{
				base.OnDraw(g, bitmap, x, y);
			}

			/// <summary>
			/// Reads the form's manifest wrapper, which is null until the manifest is built; both
			/// layouts dereference it while building the checkboxes.
			/// </summary>
			private StateManifest _stateManifest	 { get { return DataUpdateForm.Instance._stateManifest; } }
			
			private License License { get { return License.Instance; } }
			/// <summary>
			/// Returns false only when the license is not valid for this device or lacks IFR, and a
			/// subscription exists that is not a trial. A missing subscription or a valid IFR
			/// license both give true.
			/// </summary>
			private bool AllowIFR
			{
				get
				{
					if (!License.IsValidForThisDevice || !License.IncludesIFR)
					{
						if (License.Subscription != null)
						{
							return License.IsTrialSubscription;
						}
					}

					return true;
				}
			}

			/// <summary>
			/// Adds one checkbox for a group into _pnlTypes at (x, ty), then moves ty down by
			/// height. It must run during construction, while _dataTypesBoxes is still a list.
			/// </summary>
			private void _AddDataTypeCheckbox(string displayName, string groupID, bool requiresIFR, int height, ref int ty, int width, int x)
			{
				// A group that needs IFR is allowed only when AllowIFR is true; allowed groups
				// start checked unless their ID is in DataTypesUnselected.
				bool allowed			 = (requiresIFR == false) || AllowIFR;
				bool isChecked			 = allowed;

				if (DataUpdateForm.DataTypesUnselected.Contains(groupID))
				{
					isChecked = false;
				}

				// Wider checkboxes (over 320 px) get the larger bold font.
				iFont fontGroupName		 = (width > 320 ? iFonts.Tahoma16Bold : iFonts.Tahoma14Bold);

				iCheckBox cb			 = _pnlTypes.AddControl(new iCheckBox(displayName, fontGroupName, new Rectangle(x, ty, width, height), "Small"));
				cb.BackgroundBrush		 = iBrushes.Yellow;
				cb.HasBorder			 = true;
				// The Tag carries the group ID, prefixed with '!' for IFR groups;
				// SelectedDataTypeBox_Click strips the prefix and uses it to decide whether to
				// block the selection.
				if (requiresIFR)
				{
					cb.Tag = "!" + groupID;
				}
				else
				{
					cb.Tag = groupID;
				}

				_dataTypesBoxes.Add(cb);

				if (allowed == false)
				{
					// Groups the license does not allow are shown in the smaller non-bold font.
					cb.Font = iFonts.Tahoma14;
				}

				cb.Checked				 = isChecked;
				cb.Click				 += SelectedDataTypeBox_Click;

				// Hands the next free top position back to the caller through the ref parameter.
				ty						 = ty + height;
			}


			/// <summary>
			/// Click handler for the data type checkboxes. An IFR group clicked without IFR rights
			/// is forced unchecked and the user is offered an upgrade, or told that only VFR data
			/// is included. Unless the user accepts the upgrade, the group's selection in both
			/// manifests and in DataTypesUnselected is then matched to the checkbox, and the map is
			/// refreshed.
			/// </summary>
			private void SelectedDataTypeBox_Click(iControl ctrl, Point mouseLoc)
			{
				iCheckBox cb = ctrl as iCheckBox;
				if ((cb != null) && (cb.Tag is string))
				{
					string groupID = (string)cb.Tag;
					bool isIFR = false;
					// Decodes the IFR marker added in _AddDataTypeCheckbox and restores the plain
					// group ID.
					if (groupID[0] == '!')
					{
						isIFR = true;
						groupID = groupID.Substring(1);
					}

					if (AllowIFR == false)
					{
						if (isIFR)
						{
							// Unchecked before any dialog, so the unchecked state is what gets
							// applied below unless the user leaves for the license form.
							cb.Checked = false;
							if (License.CanBaseSubscriptionBePurchased)
							{
								if (iMessageBox.ShowModal(null, "Data for '" + cb.Text + "' is only included in an IFR subscription.  Would you like to upgrade your subscription to IFR now?", "Upgrade Subscription to IFR - Required", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
								{
									// Accepting the upgrade closes the whole data form and opens
									// the license form; the return skips the selection update.
									DataUpdateForm.Instance.Close();
									UI.Instance.ShowLicenseForm();
									return;
								}
							}
							else
							{
								iMessageBox.ShowModal(null, "Data for '" + cb.Text + "' is only included in an IFR subscription.  Your base iFly Device subscription only includes VFR data.", "VFR Subscription - IFR Access Denied");
							}
							
						}
					}

					// Applies the checkbox state to the group in both manifests and keeps
					// DataTypesUnselected in step, so the next SaveSelections persists it.
					_stateManifest.UpdateSelectedDataByGroupCode(groupID, cb.Checked, DataUpdateForm.DataTypesUnselected);
					_RefreshMap();
				}
			}

			/// <summary>
			/// Offers to move the data between internal storage and the SD card, whichever is not
			/// current, showing free space and path. After the space check and a second
			/// confirmation it moves the mount and exits the application.
			/// </summary>
			private void _ShowStorageOptions()
			{
				DiskMount currMount = DiskMountManager.CurrentDataMount;
				DiskMount otherMount = null;

				if (currMount.Type == DiskMountManager.DiskMountType.Internal)
				{
					otherMount = DiskMountManager.SDCardMount;
				}
				else
				{
					otherMount = DiskMountManager.InternalMount;
				}

				if (iMessageBox.ShowModal(null, "Your data is currently stored " + currMount.BriefDescription + " (with " + currMount.GetFreeSpaceMB().ToString() + " MB free space, and path '" + currMount.DataPath + "').\n\nDo you wish to change it over to being stored " + otherMount.BriefDescription + " (with " + otherMount.GetFreeSpaceMB().ToString() + " MB free space)?", "Change Data Storage Location?", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
				{
					// Selected size is converted to MB (>> 20) and compared with the target's free
					// MB. The move is refused only when the data does not fit and the target has
					// no data folder yet: 3000 MB selected with 2500 MB free and no folder is
					// refused.
					if (((int)(DataUpdateForm.Instance.SelectedDataSize >> 20)) > otherMount.GetFreeSpaceMB() && otherMount.DoesDataPathExist == false)
					{
						iMessageBox.ShowModal(null, "There is not enough space " + otherMount.BriefDescription + " to store your data.  You just free up more space before you can change to this data location.\n\nOperation Cancelled.", "Not Enough Space");
						return;
					}


					if (iMessageBox.ShowModal(null, "Changing the data location will require a restart of the iFly application.  This application will now shutdown; please re-launch iFly to complete this change.", "Confirm Data Location Change", iMessageBox.Buttons.OKCancel) == iDialogResult.OK)
					{
						// On success the application exits, so the new location takes effect on
						// the next launch.
						if (DiskMountManager.MoveMount(otherMount) == true)
						{
							Platform.Instance.ExitApplication();
						}
						else
						{
							iMessageBox.ShowModal(null, "Attempt to switch data mount failed.", "Mount Switch Failed");
						}
					}
					else
					{
						iMessageBox.ShowModal(null, "Operation Cancelled.  Your data will be remain stored " + currMount.BriefDescription + ".", "Data Location Change - Cancelled");
					}
				}
			}

			private long GetFreeDiskSpace()
			{
				// Free bytes less a 40 MiB reserve (41943040 = 40 * 1048576): 500 MB free gives
				// 524288000 - 41943040 = 482344960 bytes.
				return (((1048576L * DiskMountManager.CurrentDataMount.GetFreeSpaceMB()) - 41943040));
			}

			private void _UpdateComponentUI()
			{
			}

			/// <summary>
			/// Refreshes through the owning form, which recomputes sizes and redraws the map.
			/// </summary>
			private void _RefreshMap()
			{
				_UpdateComponentUI();
				DataUpdateForm.Instance.RefreshMap();
			}
		}

		#endregion /// class AdvancedPanel /////////////////////////////////////////////

		#region static fields ///////////////////////////////////////////////////

		private const int				 MAX_PIXEL_JUMP_ALLOWED = 7;		// if mouse move is more than 7 pixels, then interpolate other moves in between

		public static Color BackgroundColor;
		public static iPen				 ForecolorPen				= iPens.Black;
		public static bool				 IsAccountExist				= false;
		
		/// <summary>
		/// Color used for unselected states in _stateColors; the painting code restores background
		/// pixels when a state gets this color.
		/// </summary>
		private static Color			 _colorClear				= iColors.White;
		/// <summary>
		/// Fill for selected states whose current data needs an update.
		/// </summary>
		private static Color			 _colorCurrentUpdateAvailable  = Color.FromArgb(252, 128, 128);
		/// <summary>
		/// Fill for selected states with only a preview update pending.
		/// </summary>
		private static Color			 _colorPreviewUpdateAvailable  = Color.FromArgb(252, 252, 128);
		/// <summary>
		/// Fill for selected states whose data is up to date.
		/// </summary>
		private static Color			 _colorCurrent				= Color.FromArgb(42, 212, 42);
		private static Color[]			 _colors					= new[] { _colorCurrent, _colorPreviewUpdateAvailable, _colorCurrentUpdateAvailable };

		/// <summary>
		/// Legend swatch brushes; _brushExpired also fills the bar for data still to be downloaded.
		/// </summary>
		private static iBrush			 _brushExpired				 = iBrush.Create(Color.FromArgb(252, 100, 100));
		private static iBrush			 _brushUpdateAvail			 = iBrush.Create(Color.FromArgb(252, 128, 128));
		private static iBrush			 _brushCurrent				= iBrush.Create(Color.FromArgb(42, 212, 42));
		private static iBrush[]			 _brushes					= new[] { _brushCurrent, _brushUpdateAvail, _brushExpired };

		/// <summary>
		/// Set by the update thread when the download finishes or is cancelled, and read by the UI
		/// timer, which then closes out the update; static so a reopened form still sees it.
		/// </summary>
		private static bool				 s_isUpdateComplete			 = false;
		/// <summary>
		/// The previous timer tick's IsUpdateInProgress, so the tick after the thread clears that
		/// flag still runs the download branch and sees s_isUpdateComplete.
		/// </summary>
		private static bool				 s_wasDownloadInProgress;

		/// <summary>
		/// Gray used for the legend cover panel on the map.
		/// </summary>
		private static iBrush			 _mapBackground				 = iBrush.Create(Color.FromArgb(188, 188, 188));

		/// <summary>
		/// Key passed to both StopRendering and StartRendering on the aviation map, pairing the
		/// stop made on show with the start made on close.
		/// </summary>
		private static string			 _stopRenderingLock			 = @"DataUpdateFormShown";
		/// <summary>
		/// One-shot for the whole process: the first time the databases become valid during a
		/// download, the user is offered a return to the moving map; then it is cleared.
		/// </summary>
		private static bool				 s_CloseWhenDataBasesValid	 = true;
		/// <summary>
		/// Makes SelectCurrentStateIfNothingSelected run at most once per process.
		/// </summary>
		private static bool				 s_CalledSelectCurrentStateIfNothingSelected = false;

		#endregion /// static fields ///////////////////////////////////////////////


		/// <summary>
		/// Lowercase group IDs the user has excluded; shared by the form, AdvancedPanel and
		/// StateManifest, and saved after the colon in Settings.DownloadSelections.
		/// </summary>
		public static List<string> DataTypesUnselected = new List<string>();

		#region non-static fields ///////////////////////////////////////////////

		private iPanel					 _pnlMap;
		private iPictureBox				 _picMap;
		/// <summary>
		/// Map mask in which each state is painted in its own color; GetPixel on it turns a touch
		/// point into states.
		/// </summary>
		private Bitmap					 _maskImg;
		/// <summary>
		/// Unpainted map image; _picMap.Image is a clone of it that gets painted, and deselected
		/// states are restored by copying pixels from this one.
		/// </summary>
		private Bitmap					 _backGroundImg;
		private iButton					 _btnToggleAll;
		private AdvancedPanel			 _pnlAdvanced;
		/// <summary>
		/// Unselected-data legend items and the delete button, shown only while the unselected bar
		/// has width.
		/// </summary>
		private List<iControl>			 _unselectedLegendControls	 = new List<iControl>();
		
		private iButton					 _btnUpdateNow;
		private iButton					 _btnAdvanced;
		private iPanel					 _pnlButtons;
		private iLabel					 _labSelectedData;
		private iLabel					 _labUnselectedData;
		private iLabel					 _labFreeSpace;
		private iProgressBar			 _selectedDataBar;
		private iProgressBar			 _newSelectedDataBar;
		private iProgressBar			 _unselectedDataBar;
		private iProgressBar			 _freeSpaceBar;

		private iPanel					 _pnlProgress, _pnlProgress2;
		private iLabel					 _labCurrentItemName;
		private iLabel					 _labSelectedItemNum;
		private iLabel					 _labDownloadSpeed;
		private iProgressBar			 _progressAll;
		private iProgressBar			 _progressItem;
		private iLabel					 _labTotalBytesDownloaded;
		private iLabel					 _labDownloadRate;
		/// <summary>
		/// Starts at -1 so the first byte total read always counts as a change.
		/// </summary>
		private long					 _lastTotalBytesDownloaded	 = -1;
		private iLabel					 _labBytesDownloaded;
		private iButton					 _btnProgressCancel;
		private iLabel					 _labProgress;
		private iButton					 _debugBtn;

		private iPanel					 _pnlLoading;
		private iLabel					 _labPleaseWait;
		private iButton					 _btnManifestCancel;
		private iButton					 _btnBackToMap;
		protected StateManifest			 _stateManifest;

		private Updater					 _updater;
		private UpdateManager			 _updateManager;

		/// <summary>
		/// Color currently painted for each state index, letting repaints be skipped when the color
		/// is unchanged.
		/// </summary>
		private Color[]					 _stateColors;

		/// <summary>
		/// Time of the last change in downloaded bytes; no change for over 3 s shows a connection
		/// issue.
		/// </summary>
		private int						 _ticksOfLastChangeInBytesDownloaded;
		/// <summary>
		/// Smoothed download rate in bytes per second.
		/// </summary>
		private double					 _downloadSpeed				 = 0;
		private int						 _ticksOfLastStatsInfoUpdate;
		private int						 _connectionIssueTicks		 = 0;
		private long					 _byteCount;

		private int						 _lastManifestProgressUpdateTicks = Environment.TickCount;
		private ITimer					 _uiTimer;
		/// <summary>
		/// Cycles Restore, ALL, None on each Select All button click; the button text names the
		/// next action.
		/// </summary>
		private ToggleState				 _toggleAll					 = ToggleState.Restore;
		private StateCode				 _lastSwipeStateCode;
		/// <summary>
		/// State under the finger at mouse down, compared on click to tell a tap from a swipe.
		/// </summary>
		private StateCode				 _mouseDownStateCode;
		/// <summary>
		/// Whether the touched state was selected at mouse down; a swipe then deselects if it was
		/// and selects if it was not.
		/// </summary>
		private bool					 _wasMouseDownStateAlreadySelected = false;
		/// <summary>
		/// Last processed touch point, used to interpolate long moves.
		/// </summary>
		private Point					 _lastSwipePosition;
		private bool					 _isManifestDownloading;
		/// <summary>
		/// Deadline for the manifest build, pushed back while file checksums keep being computed.
		/// </summary>
		private Time					 _timeToAbortManifest;
		/// <summary>
		/// Last checksum time seen; a change means the build is still working.
		/// </summary>
		private Time					 _timeOfLastFileCRC;
		private Thread					 _buildManifestThread;
		private iPanel					 _legendCover;
		private int						 _pleaseWaitDotCount = 1;
		private Rectangle				 _mapRect;
		/// <summary>
		/// Corrupted file count when the form was shown; a non-zero count triggers a report on
		/// close.
		/// </summary>
		private int						 _corruptedFileCount = 0;
		private string					 _pleaseWaitTxt;
		// ReSharper disable once InconsistentNaming
		private static Thread			 s_UpdateThread;
		/// <summary>
		/// Bytes still to download as of the last refresh; -1 until the first refresh.
		/// _AutoReturnToMovingMap closes the form when it is 0.
		/// </summary>
		private long					 _bytesLeftToDownload = -1;

		/// <summary>
		/// Set once the user starts a download in this form; the automatic return to the map waits
		/// for it.
		/// </summary>
		private bool					 _hasBegunDownload;
		/// <summary>
		/// Lets the up-to-date reminder in _UpdateComponentUI run only on the first refresh.
		/// </summary>
		private bool					 _isFirstShow	= true;
		/// <summary>
		/// Stops the animated please-wait text once the manifest is built.
		/// </summary>
		private bool					 _isManifestBuilt	 = false;

		private string					 _downloadCategory;
		private IComponent				 _lastDownloadComponent;
		private int						 _updateItemsCompleted;
		private Time					 _latestTimeToUpdateUI;

		private iBrush					 _pnlTypesBackground = iBrush.Create(new iColor(iColors.White, iColors.Gray_Dark));

		public static bool IsFormShowing { get { return Instance != null && Instance.Visible; } }

		/// <summary>
		/// Set through ForceDatabaseDownload; the count goes up on every toggle, checked or not.
		/// </summary>
		public bool IsDatabaseDownloadForced		 = false;
		public int	IsDatabaseDownloadForced_Count	 = 0;

		/// <summary>
		/// Bytes still to download for the current selection, set in _UpdateComponentUI.
		/// </summary>
		public long						 SelectedItemDownloadSize;
		/// <summary>
		/// Free bytes (less a 40 MiB reserve) minus the pending download, capped at 100 GiB; can be
		/// negative.
		/// </summary>
		public long						 TotalFreeSpaceSize;
		public long						 UnselectedDataSize;
		public long						 SelectedDataSize;
		public bool						 AreUpdatesMandatory;
		

		/// <summary>
		/// A full refresh needs the forced flag plus at least 5 toggles of the force refresh
		/// checkbox.
		/// </summary>
		public bool IsDatabaseDownloadForced_FULL	 { get { return (IsDatabaseDownloadForced && (IsDatabaseDownloadForced_Count >= 5)); } }

		public iButton ButtonCancel { get; private set; }

		/// <summary>
		/// Set when the update thread starts and cleared when it ends, on cancel, or when the timer
		/// sees completion.
		/// </summary>
		public static bool IsUpdateInProgress { get; private set; }

		private License License { get { return License.Instance; } }

		#endregion /// non-static fields ///////////////////////////////////////////////

		#region singleton instance //////////////////////////////////////////////

		/// <summary>
		/// The most recently constructed form; the nested panels reach the form through it, and it
		/// is cleared on close only if it still points to that form.
		/// </summary>
		public static DataUpdateForm Instance { get; private set; }

		/// <summary>
		/// Always constructs a new form; the constructor makes it the new Instance.
		/// </summary>
		public static DataUpdateForm GetOrCreate(IForm parent)
		{
			DataUpdateForm frm	 = new DataUpdateForm(parent);

			return frm;
		}
		
		#endregion /// singleton instance //////////////////////////////////////////

		#region Construction ////////////////////////////////////////////////////

		protected DataUpdateForm(IForm owner)
			: base(owner, true)
		{
			// Set before building the layout so nested panels and handlers that go through
			// Instance reach this form.
			Instance					 = this;
			OnConstruct();
		}

		protected void OnConstruct()
		{
			_updateManager				 = UpdateManager.Instance;
			_updater					 = _updateManager.Updater;

			// Clears any cancel request left from an earlier run, so a new download is not stopped
			// at once.
			_updater.WasCancelRequested	 = false;

			try
			{
				if (Constants.IsCompactLayout)
				{
					InitializeAllComponents_Compact();
				}
				else
				{
					InitializeAllComponents();
				}

				// Shared setup for controls both layouts create.
				_picMap.Name				 = @"StatesMap";
				_picMap.BackgroundBrush		 = null;
				_picMap.IsClickable			 = true;
				_picMap.BorderPen			 = iPens.Black;

				// Hidden until the manifest is presented; _UpdateComponentUI then shows it only
				// when there is no local data.
				_legendCover.Visible		 = false;

				_pnlProgress.Name			 = @"DownloadProgress";
				_pnlProgress.Visible		 = false;

                // The side progress panel exists only in landscape layouts.
                if (_pnlProgress2 != null)
                {
                    _pnlProgress2.Visible = false;
                }

				_btnToggleAll.Click			 += _btnToggleAll_Click;
				_btnToggleAll.Visible		 = false;

				_btnProgressCancel.Click	 += _btnCancelDownload_Click;
				_btnBackToMap.Click			 += _btnBackToMap_Click;
				// Show Map is hidden when the app runs only to update and nothing is downloading
				// yet, or while mandatory data is downloading; otherwise it is highlighted.
				if ((!IsUpdateInProgress && Constants.IsUpdateOnlyMode) || _updater.IsDownloadingMandatoryDataNow)
				{
					_btnBackToMap.Visible = false;
				}
				else
				{
					_btnBackToMap.Highlighted = true;
				}

				iControl.SetFontDependencies(ButtonCancel, _btnAdvanced, _btnUpdateNow);
				// Everything stays disabled until the manifest is built.
				_ToggleUIEnable(false);

				_OnConstruct();
			}
			catch (Exception ex)
			{
				Log.Error("DataUpdateForm.OnConstruct() - failed: {0}", ex);
			}
		}

		/// <summary>
		/// Back button handling; returns true when the press is handled. When Cancel is disabled or
		/// the databases are not valid, a visible download gets the cancel prompt on the next tick
		/// and other cases are left to the caller; otherwise the form leaves toward the
		/// application.
		/// </summary>
		public override bool HandleBackButton()
		{
			if (ButtonCancel == null)
			{
				return false;
			}

			if (Instance.ButtonCancel.Enabled == false || !CurrentState.App.EnsureDatabasesValid())
			{
				if (_pnlProgress.Visible)
				{
					Platform.Instance.ExecuteOnNextTick(() => { _CancelDownload(); });
					return true;
				}
				return false;
			}

			_StartApplication(true);
			return true;
		}

		#endregion /// Construction ////////////////////////////////////////////////

		#region Layout //////////////////////////////////////////////////////////

		/// <summary>
		/// Compact layout: a 476 x 333 map at the top, the size legend and bars below, and three
		/// buttons placed either at the right (landscape) or along the bottom (portrait).
		/// </summary>
		private void InitializeAllComponents_Compact()
		{
			SetFullSizeFrame(0);
			int tx			 = 5;
			int xMargin		 = 2;
			int mapWidth	 = 480 - 2 * xMargin;
			int top			 = 2;
			int ty			 = top;

			int buttonWidth  = 180;

			Rectangle area	 = new Rectangle(tx, ty, buttonWidth, WizardButton.StandardHeight);
			iFont fontButtons = iFonts.Tahoma16Bold;

			#region .....  Map Canvas ................................

			Rectangle mapRect	 = new Rectangle(xMargin, ty, mapWidth, 333);
			_pnlMap			 = AddControl(new iPanel(mapRect, null));

			_picMap			 = _pnlMap.AddControl(new iPictureBox(new Rectangle(0, 0, mapRect.Width, mapRect.Height), iBrushes.Blue));

			_legendCover	 = _pnlMap.AddControl(new iPanel(new Rectangle(75, 25, 370, 23), _mapBackground));

			AddControl(new iLabel("(ver " + Constants.InitializeSoftwareVersion() + ")", new Rectangle(325, 50, 100, 30), 0, iFonts.Tahoma12, null, iColors.Gray_Darker2))
				.LimitFontScale = true;

			int tAll	 = 284;

			_btnToggleAll	 = _pnlMap.AddControl(new iButton("Select All", new Rectangle(90, tAll, 125, 45)));

			#endregion /// Map Canvas ................................
			
			Size sz			 = new Size(300, 130);
			// Centers the 300 x 130 loading panel over the map: (476 - 300) / 2 + 2 = 90 across
			// and (333 - 130) / 2 + 2 = 103 down.
			Point pt		 = new Point(xMargin + (_picMap.Width - sz.Width) / 2, top + (_picMap.Height - sz.Height) / 2);
			_pnlLoading		 = AddControl(new iPanel(new Rectangle(pt.X, pt.Y, sz.Width, sz.Height), iBrushes.PanelBackground));
			_pnlLoading.Name = @"DownloadingManifest";

			int buttonsPanelHeight = 125;
			int tsy			 = 2;
			int w			 = Constants.Width - 2 * xMargin;
			// The size panel and the progress panel take the same spot below the map; _StartUpdate
			// and the update thread's final step swap their visibility.
			_pnlButtons		 = AddControl(new iPanel(new Rectangle(xMargin, _pnlMap.Bottom + tsy, w, buttonsPanelHeight), null));
			_pnlButtons.Name = @"SizeInformation";

			_pnlButtons.Visible = true;
			_pnlButtons.BorderPen = null;

			int hDL			 = 270;

			_pnlProgress	 = AddControl(new iPanel(new Rectangle(xMargin, _pnlMap.Bottom + tsy, w,hDL), null));

			// Portrait leaves a 20 px margin; landscape leaves 140 px so the progress bars clear
			// the size labels.
			int pnlProgressWidth = _pnlProgress.Width - (Constants.IsPortraitMode? 20 : 140);

			_labCurrentItemName	 = _pnlProgress.AddControl(new iLabel("Download not started yet...", new Rectangle(10, 0, 360, 26), 0, iFonts.Tahoma14Bold));
			_progressItem = _pnlProgress.AddControl(new iProgressBar(new Rectangle(10, 26, pnlProgressWidth, 26), iFonts.Tahoma14Bold, iBrushes.Gray, iColors.White, iBrushes.Blue, 0.7f));
			_labBytesDownloaded	 = _pnlProgress.AddControl(new iLabel("0 MB out of 0 MB Downloaded", new Rectangle(380, 0, 320, 26), 0, iFonts.Tahoma14));

			_labProgress		 = _pnlProgress.AddControl(new iLabel("Overall Progress", new Rectangle(10, 55, 360, 26), 0, iFonts.Tahoma14Bold));
			_progressAll = _pnlProgress.AddControl(new iProgressBar(new Rectangle(10, 80, pnlProgressWidth, 26), iFonts.Tahoma13Bold, iBrushes.Gray, iColors.White, iBrushes.Blue, 0.7f));
			_labTotalBytesDownloaded = _pnlProgress.AddControl(new iLabel("0 MB out of 0 MB Downloaded", new Rectangle(380, 55, 320, 26), 0, iFonts.Tahoma14));

			_labDownloadRate	 = _pnlProgress.AddControl(new iLabel("Rate: Unknown,   Time Left: Unknown", new Rectangle(10, 105, 600, 26), 0, iFonts.Tahoma14));

			iPanel p = _pnlProgress;
			// Portrait puts Abort inside the progress panel; landscape adds a side panel right of
			// the map to hold it.
			if (Constants.IsPortraitMode)
			{
				_btnProgressCancel = p.AddControl(new iButton("Abort", new Rectangle(_pnlProgress.Width - 150, _labDownloadRate.Bottom + 5, 140, 45)));
			}
			else
			{
				int w2		 = Width - _picMap.Right;
				_pnlProgress2 = AddControl(new iPanel(new Rectangle(Width - w2, _picMap.Top, w2, _picMap.Height), null));
				p = _pnlProgress2;

				_btnProgressCancel	 = p.AddControl(new iButton("Abort", new Rectangle(10, 10, w2 - 20, 45)));
			}
			// Show Map goes directly under Abort with the same width.
			_btnBackToMap = p.AddControl(new iButton("Show Map", new Rectangle(_btnProgressCancel.Left, _btnProgressCancel.Bottom + 10, _btnProgressCancel.Width, 45)));

			#region .. Select Data Types below map when updating ..............................

			int hDBottom		 = 100;

			iPanel dataTypesFrame	 = _pnlButtons.AddControl(new iPanel(new Rectangle(tx, _pnlButtons.Top + 25 + 7, w, hDBottom), null));
			dataTypesFrame.Name		 = "OutlineOnly";
			dataTypesFrame.BorderPen = null;

			ty					 = 5;

			int dy			 = 5;

			int dTypeHeight	 = 20;
			int dGapW		 = 100;
			int dxGap		 = 20;

			Rectangle r			 = new Rectangle(dy, ty, dTypeHeight, dTypeHeight);
			iFont fontLegend	 = iFonts.Tahoma11Bold;

			// Two 20 px swatches for the selected-data legend, current then to-download, followed
			// by the label 42 px further on.
			r.Width				 = 20;
			_pnlButtons.AddControl(new iProgressBar(r, null, null, null, _brushCurrent, 100));
			r.X					 += 20;
			_pnlButtons.AddControl(new iProgressBar(r, null, null, null, _brushExpired, 100));
			dy += 2 * 20 + 2;

			_pnlButtons.AddControl(new iLabel("Selected Data", new Rectangle(dy, ty, 115, dTypeHeight), 0, fontLegend));
			_labSelectedData	 = _pnlButtons.AddLabel(new iLabel("0 MB", new Rectangle(dy, ty + dxGap, dGapW + 15, dTypeHeight + 7), 0, fontLegend));
			dy					 = dy + 115 + 20;

			r.Width				 = 20;
			r.X					 = dy;
			_pnlButtons.AddControl(new iProgressBar(r, null, null, null, iBrushes.Gray_Light, 100));

			dy					 = dy + 20 + 2;
			_pnlButtons.AddControl(new iLabel("Free Space", new Rectangle(dy, ty, 115, dTypeHeight), 0, fontLegend));
			_labFreeSpace		 = _pnlButtons.AddLabel(new iLabel("0 MB", new Rectangle(dy, ty + dxGap, dGapW + 15, dTypeHeight + 7), 0, fontLegend));
			dy					 = dy + 100 + 20;

			r.X					 = dy;
			// Unselected legend parts are listed so _toggleDeleteDataControls can hide them
			// together.
			_unselectedLegendControls.Add(_pnlButtons.AddControl(new iProgressBar(r, null, null, null, iBrushes.Gray_Darker, 100)));
			dy					 = dy + 20 + 2;
			_unselectedLegendControls.Add(_pnlButtons.AddControl(new iLabel("Unselected Data", new Rectangle(dy, ty, 140, dTypeHeight), 0, fontLegend)));
			_labUnselectedData	 = _pnlButtons.AddLabel(new iLabel("0 MB", new Rectangle(dy, ty + dxGap, dGapW + 15, dTypeHeight + 7), 0, fontLegend));
			_unselectedLegendControls.Add(_labUnselectedData);
			iButton btnDelData	 = null;
			// In landscape the delete button goes right of the legend at x = 495; in portrait it
			// is added after the bars.
			if (Constants.IsLandscapeMode)
			{
				dy					 = 495;
				btnDelData			 = _pnlButtons.AddControl(new iButton("Delete Unselected Data", new Rectangle(dy, ty, _pnlButtons.Width - dy - 15, 80)));
			}

			#region .. Progress Bar B/T Lgd and Map ...............

			ty				 += dTypeHeight + 30;

			// Placeholder shares out of 1000: with a and aa zero the selected and unselected bars
			// start at width 0 and the free bar takes the full width until _UpdateComponentUI sets
			// real widths.
			const int n	 = 1000;
			const int a	 = 0;
			const int aa	 = 0;
			int aaa			 = n - a - aa;
			if (aaa < 0)
			{
				aaa			 = 0;
			}

			int wy			 = _pnlButtons.Width - tx;
			int waNew		 = wy * a / n;
			int wa			 = wy * aa / n;
			int waa			 = wy * aaa / n;

			iFont smallFont	 = iFonts.Tahoma11Bold;

			dy				 = 5;
			r.X				 = dy;
			r.Y				 = ty;
			r.Height		 = 25;
			r.Width			 = waNew;
			_selectedDataBar = _pnlButtons.AddControl(new iProgressBar(r, smallFont, null, null, iBrushes.Green_Light, 100));
			_selectedDataBar.ManualText = " ";

			dy				 += _selectedDataBar.Width;
			// Same rectangle as the selected bar; _UpdateComponentUI later places each bar right
			// after the previous one.
			_newSelectedDataBar = _pnlButtons.AddControl(new iProgressBar(r, smallFont, null, null, _brushExpired, 100));
			_newSelectedDataBar.ManualText = " ";

			dy				 += _newSelectedDataBar.Width;
			r.X				 = dy;
			r.Width			 = wa;
			_unselectedDataBar = _pnlButtons.AddControl(new iProgressBar(r, smallFont, null, null, iBrushes.Gray_Dark, 100));
			_unselectedDataBar.ManualText = " ";

			dy				 += _unselectedDataBar.Width;
			r.X				 = dy;
			r.Width			 = waa;
			_freeSpaceBar	 = _pnlButtons.AddControl(new iProgressBar(r, smallFont, null, null, iBrushes.Gray_Light, 100));
			_freeSpaceBar.ManualText = " ";

			#endregion /// Progress Bar B/T Lgd and Map ...............

			ty				 = hDBottom - 15;

			_labSelectedItemNum	 = _pnlButtons.AddControl(new iLabel("Processing...", new Rectangle(tx, ty, dataTypesFrame.Width, 30), 0, fontButtons));

			ty				 = _pnlButtons.Bottom + 5;


			// Three equal buttons across the panel with 20 px gaps and the side margins.
			int buttonWidth2 = (_pnlButtons.Width - 40 - 2 * tx) / 3;


			if (Constants.IsPortraitMode)
			{
				_labSelectedItemNum.Width = 310;

				// Portrait puts the delete button beside the size label, level with the bars.
				btnDelData		 = _pnlButtons.AddControl(new iButton("Delete Unselected Data", new Rectangle(330, _selectedDataBar.Top - 2, buttonWidth2, 72)));
				ty +=5;
			}

			btnDelData.Click		 += btnRemoveUnselectedData_Click;
			_unselectedLegendControls.Add(btnDelData);
			#endregion /// Select Data Types below map when updating ..............................

			// Landscape stacks the three buttons 85 px apart at x = 495, filling the width to 15
			// px from the edge.
			if(Constants.IsLandscapeMode)
			{
				buttonWidth2 = Constants.Width - 510;
				ty = 10;
				tx				 = 495;

				ButtonCancel	 = AddControl(new iButton("Close", tx, ty, buttonWidth2));
				ButtonCancel.Height = 70;

				ty += 85;
				_btnAdvanced		 = AddControl(new iButton("Advanced Options", tx, ty, buttonWidth2));
				_btnAdvanced.Height = 70;

				ty				 += 85;
				_btnUpdateNow	 = AddControl(new iButton("Begin Download", tx, ty, buttonWidth2));
				_btnUpdateNow.Height = 70;
			}
			else
			{
				// Portrait pushes the button row down to just above the bottom of the form.
				int yEnd = Height - WizardButton.StandardHeight - 40;

				if (ty < yEnd)
				{
					ty = yEnd;
				}

				tx = xMargin + tx;

				ButtonCancel = AddControl(new iButton("Close", tx, ty, buttonWidth2));
				ButtonCancel.Height += 15;

				tx				 = ButtonCancel.Right + 20;

				_btnAdvanced	 = AddControl(new iButton("Advanced Options", tx, ty, buttonWidth2));
				_btnAdvanced.Height = ButtonCancel.Height;

				tx				 = _btnAdvanced.Right + 20;

				_btnUpdateNow	 = AddControl(new iButton("Begin Download", tx, ty, buttonWidth2));
				_btnUpdateNow.Height = ButtonCancel.Height;

				if (btnDelData != null)
				{
					// Lines the delete button up with Begin Download.
					btnDelData.Left	 = _btnUpdateNow.Left;
				}
			}

			// Done after Cancel exists; _ConfigureBtnCancel runs again on every refresh.
			_ConfigureBtnCancel();
			_btnAdvanced.Click += BtnAdvancedOptions_Click;

			_btnUpdateNow.Highlighted = true;
			_btnUpdateNow.Click		 += BtnUpdatenNow_Click;
		}

		/// <summary>
		/// Unhooks before hooking so repeated calls never attach the handler twice. The text is
		/// Close when the databases are valid and the nav database is installed, or in update-only
		/// mode; otherwise it is the quit label, which BtnCancel_Click compares against, so both
		/// strings must stay the same.
		/// </summary>
		private void _ConfigureBtnCancel()
		{
			ButtonCancel.Click -= BtnCancel_Click;
			ButtonCancel.Click += BtnCancel_Click;
			ButtonCancel.Text = (CurrentState.App.AreDatabasesValid() && NavDB.IsDatabaseInstalled) || Constants.IsUpdateOnlyMode ? "Close" : "Quit iFly";

		}

		/// <summary>
		/// Full layout: a 748 px map column centered on wider screens, with the progress and size
		/// panels below it, three buttons, and a 4 px frame around the whole group; large and small
		/// screens shift spacing.
		/// </summary>
		private void InitializeAllComponents()
		{
			int numStates	 = StateCode.GetStates().Count;
			// One color per state code, all starting as unselected; _OnManifestBuilt rebuilds this
			// array.
			_stateColors	 = new Color[numStates];
			for (int i = 0; i < _stateColors.Length; i++)
			{
				_stateColors[i] = _colorClear;
			}

			int hTitle				 = 0;

			// Screen classes by height: big above 1064, small below 1000 (no title text), tiny
			// below 850 (tighter spacing).
			bool isBigScreen = Constants.Height > 1064;
			bool isSmallScreen = Constants.Height < 1000;
			bool isTinyScreen = Constants.Height < 850;

			SetFrame(0, hTitle, Constants.Width, Constants.Height);
			_noTitleBarCloseButton	 = true;

			if (!isSmallScreen)
			{
				TitlebarText = @"iFly EFB Data Manager";
			}

			int xCore				 = 10;

			int tx					 = xCore;

			int w					 = 768 - 2 * xCore;
			// Centers the 768 px column by moving it right by half the extra width, never below 0.
			tx += Constants.ExtraWidth / 2;
			if (tx < 0)
			{
				tx = 0;
			}
			
			int ty					 = Constants.IsLandscapeMode ? 5 : 10;

			// Big screens push the content down by half the height above 1064; tiny screens taller
			// than 748 by half the height above 748, e.g. 800 px adds 26.
			if (isBigScreen)
			{
				ty += (Constants.Height - 1064) / 2;
			}

			if (isTinyScreen && Constants.Height > 748)
			{
				ty += (Constants.Height - 748) / 2;
			}


			int tyOffset = ty;
			// Places the map below the title bar when one exists.
			if (_titleBar != null)
			{
				tyOffset += _titleBar.Bottom;
			}

			Rectangle area			 = new Rectangle(xCore, tyOffset, 180, WizardButton.StandardHeight);
			iFont fontButtons		 = iFonts.Tahoma16Bold;

			#region .....  Map Canvas ................................

			int h = 530;
			_mapRect				 = new Rectangle(tx, tyOffset, w, h);
			_pnlMap					 = AddControl(new iPanel(_mapRect, null));

			// Background..
			_picMap					 = _pnlMap.AddControl(new iPictureBox(new Rectangle(0, 0, _mapRect.Width, _mapRect.Height), iBrushes.Blue));

			_legendCover			 = _pnlMap.AddControl(new iPanel(new Rectangle(120, 45, 540, 36), _mapBackground));
			AddControl(new iLabel("(ver " + Constants.InitializeSoftwareVersion() + ")", new Rectangle(Width - 130, 5, 125, 30), 0, iFonts.Tahoma13, null, iColors.Gray_Darker2));

			_btnToggleAll	 = _pnlMap.AddControl(new iButton("Select All", new Rectangle(_pnlMap.Width - 125, _picMap.Height - 165, 115, 50)));

			#endregion /// Map Canvas ................................

			Size sz					 = new Size(300, 130);
			// Centers the loading panel over the map.
			Point pt				 = new Point(tx + (_picMap.Width - sz.Width) / 2, ty + (_picMap.Height - sz.Height) / 2);
			_pnlLoading				 = AddControl(new iPanel(new Rectangle(pt.X, pt.Y, sz.Width, sz.Height), iBrushes.PanelBackground));
			_pnlLoading.Name		 = @"DownloadingManifest";

			// ... Selected Data -----------
			int buttonsPanelHeight = isTinyScreen ? 125 : 170;
			int tsy					 = isTinyScreen ? 2 : 10;
			int w2					 = _pnlMap.Width - 2 * xCore;
			_pnlButtons				 = AddControl(new iPanel(new Rectangle(tx, _pnlMap.Bottom + tsy, w2, buttonsPanelHeight), null));
			_pnlButtons.Name		 = @"SizeInformation";

			_pnlButtons.Visible		 = true;
			_pnlButtons.BorderPen	 = null;

			// ... Progress -----------
			int hDL					 = 270;
			_pnlProgress			 = AddControl(new iPanel(new Rectangle(tx, _pnlMap.Bottom + tsy, w2, hDL), null));

			_labCurrentItemName	 = _pnlProgress.AddControl(new iLabel("Download not started yet...", new Rectangle(10, 0, 400, 30), 0, iFonts.Tahoma14Bold));
			_progressItem = _pnlProgress.AddControl(new iProgressBar(new Rectangle(10, 30, _pnlProgress.Width - 20, 30), iFonts.Tahoma14Bold, iBrushes.Gray, iColors.White, iBrushes.Blue, 0.7f));
			_labBytesDownloaded	 = _pnlProgress.AddControl(new iLabel("0 MB out of 0 MB Downloaded", new Rectangle(420, 0, 320, 30), 0, iFonts.Tahoma14));

			_labProgress		 = _pnlProgress.AddControl(new iLabel("Overall Progress", new Rectangle(10, 65, 400, 30), 0, iFonts.Tahoma14Bold));
			_progressAll			 = _pnlProgress.AddControl(new iProgressBar(new Rectangle(10, 94, _pnlProgress.Width - 20, 30), iFonts.Tahoma13Bold, iBrushes.Gray, iColors.White, iBrushes.Blue, 0.7f));
			_labTotalBytesDownloaded = _pnlProgress.AddControl(new iLabel("0 MB out of 0 MB Downloaded", new Rectangle(420, 65, 320, 30), 0, iFonts.Tahoma14));
			

			_labDownloadRate	 = _pnlProgress.AddControl(new iLabel("Rate: Unknown,   Time Left: Unknown", new Rectangle(10, 125, 600, 30), 0, iFonts.Tahoma14));

			iPanel p				 = _pnlProgress;
			if (Constants.IsPortraitMode)
			{
				_btnProgressCancel = _pnlProgress.AddControl(new iButton("Abort", new Rectangle(_pnlProgress.Width - 165, 131, 155, 45)));
			}
			else
			{
				// The side panel spans from the map's right edge to the form edge less the map's
				// left margin; its buttons are capped at 200 px.
				int w2Max				 = Width - _picMap.Right - _pnlMap.Left;
				_pnlProgress2			 = AddControl(new iPanel(new Rectangle(Width - w2Max, _picMap.Top, w2Max, _picMap.Height), null));
				p						 = _pnlProgress2;

				int w2x					 = w2Max - 20;
				if (w2x > 200)
				{
					w2x = 200;
				}

				_btnProgressCancel = p.AddControl(new iButton("Abort", new Rectangle(10, 100, w2x, 45)));
			}
			_btnBackToMap = p.AddControl(new iButton("Show Map", new Rectangle(_btnProgressCancel.Left, _btnProgressCancel.Bottom + 10, _btnProgressCancel.Width, 45)));

			#region .. Select Data Types below map when updating ..............................

			// Big screens get a taller legend area.
			int hDBottom			 = isBigScreen ? 120 : 100;

			iPanel dataTypesFrame	 = _pnlButtons.AddControl(new iPanel(new Rectangle(xCore, _pnlButtons.Top + 25 + 7, w2, hDBottom), null));
			dataTypesFrame.Name		 = "OutlineOnly";
			dataTypesFrame.BorderPen = null;

			ty						 = 5;

			if (isBigScreen)
			{
				ty += 7;
			}

			tx						 = 10;

			int dTypeHeight			 = 20;
			int dGapW				 = 100;
			int dxGap				 = 20;

			Rectangle r				 = new Rectangle(tx, ty, dTypeHeight, dTypeHeight);
			iFont fontLegend		 = iFonts.Tahoma11Bold;

			r.Width					 = 20;
			_pnlButtons.AddControl(new iProgressBar(r, null, null, null, _brushCurrent, 100));
			r.X += 20;
			_pnlButtons.AddControl(new iProgressBar(r, null, null, null, _brushExpired, 100));
			tx += 2 * 20 + 2;

			_pnlButtons.AddControl(new iLabel("Selected Data", new Rectangle(tx, ty, 115, dTypeHeight), 0, fontLegend));
			_labSelectedData	 = _pnlButtons.AddLabel(new iLabel("0 MB", new Rectangle(tx, ty + dxGap, dGapW, dTypeHeight), 0, fontLegend));
			tx = tx + 115 + 20;

			r.Width				 = 20;
			r.X = tx;
			_pnlButtons.AddControl(new iProgressBar(r, null, null, null, iBrushes.Gray_Light, 100));

			tx += 20 + 2;
			_pnlButtons.AddControl(new iLabel("Free Space", new Rectangle(tx, ty, 115, dTypeHeight), 0, fontLegend));
			_labFreeSpace = _pnlButtons.AddLabel(new iLabel("0 MB", new Rectangle(tx, ty + dxGap, dGapW + 15, dTypeHeight + 7), 0, fontLegend));
			tx = tx + 100 + 20;
			
			r.X					 = tx;
			_unselectedLegendControls.Add(_pnlButtons.AddControl(new iProgressBar(r, null, null, null, iBrushes.Gray_Darker, 100)));
			tx					 += 22;
			_unselectedLegendControls.Add(_pnlButtons.AddControl(new iLabel("Unselected Data", new Rectangle(tx, ty, 140, dTypeHeight), 0, fontLegend)));
			_labUnselectedData	 = _pnlButtons.AddLabel(new iLabel("0 MB", new Rectangle(tx, ty + dxGap, dGapW, dTypeHeight), 0, fontLegend));
			_unselectedLegendControls.Add(_labUnselectedData);
			tx					 += 150;
			// The delete button takes the rest of the legend row, 10 px short of the panel edge.
			iButton btnDelData	 = _pnlButtons.AddControl(new iButton("Delete Unselected Data", new Rectangle(tx, ty, _pnlButtons.Width - tx - 10, 40)));
			btnDelData.Click	 += btnRemoveUnselectedData_Click;
			_unselectedLegendControls.Add(btnDelData);

			#region .. Progress Bar B/T Lgd and Map ...............

			ty						 += dTypeHeight + 35;
			if (isBigScreen)
			{
				ty					 += 7;
			}

			if (isTinyScreen)
			{
				ty					 -= 5;
			}

			// Same placeholder shares as the compact layout; real widths come from
			// _UpdateComponentUI.
			const int n				 = 1000;
			const int a				 = 0;
			const int aa			 = 0;
			int aaa					 = n - a - aa;
			if (aaa < 0)
			{
				aaa					 = 0;
			}

			int w3					 = _pnlButtons.Width - 2 * xCore;
			int wa					 = w3 * a / n;
			int waa					 = w3 * aa / n;
			int waaa				 = w3 * aaa / n;

			iFont smallFont			 = iFonts.Tahoma11Bold;

			tx						 = 10;
			r.X						 = tx;
			r.Y						 = ty;
			r.Height				 = 25;
			r.Width					 = wa;
			_selectedDataBar		 = _pnlButtons.AddControl(new iProgressBar(r, smallFont, null, null, iBrushes.Green_Light, 100));
			_selectedDataBar.ManualText							 = " ";

			tx						 += _selectedDataBar.Width;
			_newSelectedDataBar		 = _pnlButtons.AddControl(new iProgressBar(r, smallFont, null, null, _brushExpired, 100));
			_newSelectedDataBar.ManualText						 = " ";

			tx						 += _newSelectedDataBar.Width;
			r.X						 = tx;
			r.Width					 = waa;
			_unselectedDataBar		 = _pnlButtons.AddControl(new iProgressBar(r, smallFont, null, null, iBrushes.Gray_Dark, 100));
			_unselectedDataBar.ManualText						 = " ";

			tx						 += _unselectedDataBar.Width;
			r.X						 = tx;
			r.Width					 = waaa;
			_freeSpaceBar			 = _pnlButtons.AddControl(new iProgressBar(r, smallFont, null, null, iBrushes.Gray_Light, 100));
			_freeSpaceBar.ManualText							 = " ";

			#endregion /// Progress Bar B/T Lgd and Map ...............

			// Download size label sits under the bars, 15 px higher on tiny screens.
			ty						 = hDBottom;
			if (isTinyScreen)
			{
				ty					 -= 15;
			}

			_labSelectedItemNum			 = _pnlButtons.AddControl(new iLabel("Processing...", new Rectangle(xCore, ty, dataTypesFrame.Width, 30), 0, fontButtons));

			ty					 = _pnlButtons.Bottom + (isTinyScreen ? 2 : 10);



			// Three equal buttons under the size panel, 20 px apart.
			int buttonWidth2 = (_pnlButtons.Width - 40 - 2 * xCore) / 3;

			tx				 = _mapRect.Left + xCore;
			
			ButtonCancel	 = AddControl(new iButton("Close", tx, ty, buttonWidth2));
			_ConfigureBtnCancel();

			tx				 = ButtonCancel.Right + 20;
			_btnAdvanced	 = AddControl(new iButton("Advanced Options", tx, ty, buttonWidth2));
			_btnAdvanced.Click += BtnAdvancedOptions_Click;

			tx				 = _btnAdvanced.Right + 20;
			_btnUpdateNow	 = AddControl(new iButton("Begin Download", tx, ty, buttonWidth2));
			_btnUpdateNow.Highlighted = true;
			_btnUpdateNow.Click	 += BtnUpdatenNow_Click;

			#endregion /// Select Data Types below map when updating ..............................

			// Frame height reaches from the map top to 19 px below the buttons (10 px less on tiny
			// screens), outlining map, legend and buttons together.
			ty = 19 + _btnUpdateNow.Bottom - _pnlMap.Top;
			if (isTinyScreen)
			{
				ty -= 10;
			}


			int wMain = _pnlMap.Width + 4;
			iPanel pnlFrame	 = AddControl(new iPanel(new Rectangle(_pnlMap.Left - 2, _pnlMap.Top - 2, wMain, ty), null));
			pnlFrame.BorderPen	 = iPens.Black_Width4;
		}

		private void _CreateAdvancedPanel()
		{
			// Created on first use over the map area with no context, which selects the full
			// layout; it starts hidden and _ToggleAdvancedView shows it.
			_pnlAdvanced			 = AddControl(new AdvancedPanel(_mapRect, iBrushes.Gray_Dark, null));
			_pnlAdvanced.BorderPen	 = iPens.Black;
			_pnlAdvanced.Visible	 = false;
		}

		#endregion /// Layout //////////////////////////////////////////////////////////

		#region Form events /////////////////////////////////////////////////////

		/// <summary>
		/// Deletes local data the user has deselected after confirmation. Selections are saved
		/// first so the stored list matches what is deleted, then RemoveUnselectData deletes the
		/// files and RefreshMap recomputes the sizes.
		/// </summary>
		private void btnRemoveUnselectedData_Click(iControl ctrl, Point mp)
		{
			string unselectedSize = _labUnselectedData.Text;
			if (iMessageBox.ShowModal(this, "Do you want to remove the '" + unselectedSize + "' of unselected data?  This operation can only be undone by reselecting this data and downloading it again via 'Update Now'.", "Delete Unselected Data?", iMessageBox.Buttons.YesNo, "Delete Unselected Data", "Cancel", null) == iDialogResult.Yes)
			{
				SaveSelections();
				_stateManifest.RemoveUnselectData();
				RefreshMap();
			}
		}

		protected override void _OnShown()
		{
			// Counted when shown so _2OnClosed can report whether the download repaired the
			// corrupted files.
			_corruptedFileCount = FileResource.CorruptedResourceFiles.Count;
			// Starts the manifest build, or rejoins a running update.
			InitializeStateMap();
			base._OnShown();
			License.PauseNoLicenseShutdownEnforcement();
			// Map rendering is paused under this form's key until _OnClosed starts it again.
			AviationMap.Instance.StopRendering(_stopRenderingLock, _stopRenderingLock);
		}

		/// <summary>
		/// Prepares a showing: resets the completion flag, closes flight plan forms that compete
		/// with this one, chooses the please-wait text, adds the loading label and abort button,
		/// and starts the UI timer.
		/// </summary>
		protected override bool _OnShowing()
		{
			s_isUpdateComplete		 = false;
			_needsToBindFormData	 = true;
			_bindFormDataNow		 = false;
			iForm.CloseCompetingForms(new iForm[] { SetFlightPlanAltitudesForm.ActiveInstance, VerticalFlightPlanForm.ActiveInstance, AirspaceCheckForm.ActiveInstance });
			base._OnShowing();

			Server.DeviceUpdate(License.Device);

			_pleaseWaitTxt = "Preparing Update,\nPlease Wait...";
			// Without the hydro versions file the first update is assumed, so the longer
			// first-update wait text is shown.
			if (!Utilities.Paths.FileExists(Constants.StaticDataDir + "Hydro/_versions.bin"))
			{
				_pleaseWaitTxt = "Preparing First Update...\nThis may take a few minutes.";
			}

			_labPleaseWait					 = _pnlLoading.AddControl(new iLabel(_pleaseWaitTxt, new Rectangle(0, 0, _pnlLoading.Width, 60), 0, iFonts.Tahoma13Bold));
			_labPleaseWait.IsTextCentered	 = true;

			_btnManifestCancel				 = _pnlLoading.AddButton(new iButton("Abort", new Rectangle(50, 60, 200, 50)));
			_btnManifestCancel.Click		 += _btnCancelManifestDownload_Click;

			// Every 300 ms this timer handles manifest time-outs and download progress through
			// _UpdateUI.
			_uiTimer						 = UI.Instance.CreateTimer("FileUpdaterUI", 300, _UpdateUI);
			_uiTimer.Enabled				 = true;
			return true;
		}

		protected override void _OnClosing()
		{
			// Stopped before closing so _UpdateUI no longer runs against a closing form.
			_uiTimer.Enabled = false;
			base._OnClosing();
		}

		protected override void _OnClosed()
		{
			try
			{
				_2OnClosed();
			}
			finally
			{
				// Always restarts map rendering, even if the close logic throws, to match the stop
				// made in _OnShown.
				AviationMap.Instance.StartRendering(_stopRenderingLock, _stopRenderingLock);
			}
		}

		private void _2OnClosed()
		{
			// A newer form may already have replaced Instance; only this form's own reference is
			// cleared.
			if (Instance == this)
			{
				Instance = null;
			}

			License.StartNoLicenseShutdownEnforcement(false, 0);
			// Selections are persisted on every close.
			SaveSelections();
			base._OnClosed();

			// Holds off the next weather update for 3 seconds after closing.
			CurrentState.App.EarliestTimeForNextWeatherUpdate	 = Time.ApplicationTime + Time.FromSeconds(3);
			// The map stays disabled while the databases are not valid.
			CurrentState.App.IsMapRenderingDisabled				 = !CurrentState.App.AreDatabasesValid();

			if (_corruptedFileCount > 0)
			{
				// Deferred to the next tick after closing: reports how many corrupted files remain
				// and asks for a bug report.
				Platform.Instance.ExecuteOnNextTick(() =>
				{
					Log.Warn("Corrupted Files Remaining: {0}", FileResource.CorruptedResourceFiles.Count);
					if (FileResource.CorruptedResourceFiles.Count == 0)
					{
						iMessageBox.ShowModal(this, "Congratulations!  It appears that all corrupted files were fixed during this download process.", "Corrupted Files All Fixed", iMessageBox.Buttons.OK);
					}
					else
					{
						iMessageBox.ShowModal(this, "There appear to be '" + FileResource.CorruptedResourceFiles.Count.ToString() + "' files still corrupted.", "Corrupted Files Remain", iMessageBox.Buttons.OK);
					}

					if (iMessageBox.ShowModal(this, "Would you please send us a bug report now, to help us improve the iFly EFB app?", "Please Send Bug Report", iMessageBox.Buttons.YesNo, "Send Bug Report", "No", null) == iDialogResult.Yes)
					{
						UI.Instance.SendBugReport("CorruptedFilesFixed");
					}
				});
			}

			// In update-only mode, closing the form ends the application.
			if (Constants.IsUpdateOnlyMode)
			{
				AviationMap.Instance.ShowLoadingText(false);
				Platform.Instance.ExitApplication();
			}
		}

		#endregion /// Form events /////////////////////////////////////////////////

		#region Selections //////////////////////////////////////////////////////

		/// <summary>
		/// Applies a first-run helicopter answer once, saving it to settings and clearing it. The
		/// "helo" group is then kept out of or in DataTypesUnselected to match the DownloadHELO
		/// setting.
		/// </summary>
		private void _SetHeloDataState()
		{
			if (Updater.FirstTimeUser_IncludeHELO.HasValue)
			{
				if (CurrentState.Settings.DownloadHELO != Updater.FirstTimeUser_IncludeHELO.Value)
				{
					CurrentState.Settings.DownloadHELO = Updater.FirstTimeUser_IncludeHELO.Value;
					CurrentState.Settings.Save();
				}
				Updater.FirstTimeUser_IncludeHELO = null;
			}

			bool downloadHelo = CurrentState.Settings.DownloadHELO;
			foreach (ComponentGroup group in _updater.Manifest.ComponentGroups)
			{
				if (group.ID == "helo")
				{
					if (downloadHelo)
					{
						if (DataTypesUnselected.Contains(group.ID))
						{
							DataTypesUnselected.Remove(group.ID);
						}
					}
					else if (!DataTypesUnselected.Contains(group.ID))
					{
						DataTypesUnselected.Add(group.ID);
					}
				}
			}
		}

		/// <summary>
		/// When the updater excludes IFR groups, every IFR group is unselected. Otherwise a pending
		/// first-run answer decides: IFR declined unselects all IFR groups; IFR accepted selects
		/// them all except "enrhigh", which follows the high-altitude answer. Example: IFR yes,
		/// high no leaves only "enrhigh" unselected. The one-shot answers are cleared.
		/// </summary>
		private void _DeselectIFRTypes_IfVFR()
		{
			if (_updater.ExcludeIFRGroups)
			{
				Updater.FirstTimeUser_IncludeIFR = null;
				foreach (ComponentGroup group in _updater.Manifest.ComponentGroups)
				{
					if (group.IsIFR && !DataTypesUnselected.Contains(group.ID))
					{
						DataTypesUnselected.Add(group.ID);
					}
				}
			}
			else if (Updater.FirstTimeUser_IncludeIFR.HasValue)
			{
				bool includeIFR			 = Updater.FirstTimeUser_IncludeIFR.Value;
				bool includeIFRHigh		 = Updater.FirstTimeUser_IncludeIFRHigh.HasValue ? Updater.FirstTimeUser_IncludeIFRHigh.Value : false;

				Updater.FirstTimeUser_IncludeIFR		 = null;
				Updater.FirstTimeUser_IncludeIFRHigh	 = null;

				foreach (ComponentGroup group in _updater.Manifest.ComponentGroups)
				{
					if (group.IsIFR)
					{
						bool deselect = true;
						if (includeIFR)
						{
							deselect = (group.ID == "enrhigh") ? !includeIFRHigh : false;
						}

						if (deselect)
						{
							if (!DataTypesUnselected.Contains(group.ID))
							{
								DataTypesUnselected.Add(group.ID);
							}
						}
						else if (DataTypesUnselected.Contains(group.ID))
						{
							DataTypesUnselected.Remove(group.ID);
						}
					}
				}
			}
		}

		/// <summary>
		/// Restores selections from Settings.DownloadSelections, e.g. "A,B:x" selects states A and
		/// B and unselects group x. All state selections are cleared first; with parseTypes the
		/// unselected group list is rebuilt, first-run IFR and helicopter rules are applied, and
		/// the result is pushed to both manifests.
		/// </summary>
		private void ParseDownloadSelections(bool parseTypes)
		{
			try
			{
				StateMappings.ReadBinStateMappings();

				for (int i = 0; i < StateCode.StateSelections.Length; i++)
				{
					StateCode.StateSelections[i] = false;
				}

				if (parseTypes)
				{
					DataTypesUnselected.Clear();
				}

				string statesStr	 = "";
				string typesStr		 = "";
				// Without a colon the stored string is ignored, leaving no states selected and no
				// types unselected.
				if (!string.IsNullOrEmpty(CurrentState.Settings.DownloadSelections) && CurrentState.Settings.DownloadSelections.IndexOf(':') >= 0)
				{
					string[] parts	 = CurrentState.Settings.DownloadSelections.Split(':');
					statesStr		 = parts.Length != 0 ? parts[0] : "";
					typesStr		 = parts.Length > 1 ? parts[1] : "";
				}

				if (parseTypes)
				{
					_ParseDataTypesUnselected(typesStr);
					_DeselectIFRTypes_IfVFR();
					_SetHeloDataState();
					_SetGroupSelections(_updater.Manifest);
					_SetGroupSelections(_updater.PreviewManifest);
				}

				if (!string.IsNullOrEmpty(statesStr))
				{
					foreach (string code in statesStr.Split(','))
					{
						if (!string.IsNullOrEmpty(code))
						{
							try
							{
								StateCode stateCode = StateCode.Get(code);
								if (_stateManifest != null)
								{
									// Goes through the manifest wrapper when it exists so
									// component selections follow; otherwise only the raw state
									// flag is set.
									_stateManifest.SetStateSelect(true, stateCode);
								}
								else
								{
									StateCode.StateSelections[stateCode.Index] = true;
								}
							}
							catch (Exception ex)
							{
								// A bad code is logged and skipped, so the remaining codes still
								// load.
								Log.Warn("ParseDownloadSelections() - invalid State Code: {0}, {1}", code, ex.Message);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("ParseDownloadSelections() - failed with exception: {0}, {1}", CurrentState.Settings.DownloadSelections, ex);
			}
		}

		/// <summary>
		/// Adds each comma-separated ID, lowercased, to DataTypesUnselected, mapping
		/// "airportimages" to "realviews" and skipping duplicates.
		/// </summary>
		private void _ParseDataTypesUnselected(string selectedTypesStr)
		{
			if (string.IsNullOrEmpty(selectedTypesStr))
			{
				return;
			}

			foreach (string typeStr in selectedTypesStr.Split(','))
			{
				if (!string.IsNullOrEmpty(typeStr))
				{
					try
					{
						string groupID = typeStr.ToLowerInvariant();
						if (groupID == "airportimages")
						{
							groupID = "realviews";
						}

						if (!DataTypesUnselected.Contains(groupID))
						{
							DataTypesUnselected.Add(groupID);
						}
					}
					catch (Exception ex)
					{
						Log.Warn("ParseDownloadSelections() - invalid Group Code: {0}, {1}", typeStr, ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Writes "states:unselected types" (e.g. "A,B:x,y") from the selected valid states and
		/// DataTypesUnselected. A changed value also forces a winds database refresh; settings are
		/// saved either way. Nothing happens before the manifest exists.
		/// </summary>
		private void SaveSelections()
		{
			if (_stateManifest == null || _stateManifest.StateDefs == null)
			{
				return;
			}

			try
			{
				StringBuilder b = new StringBuilder(1000);
				bool isFirst = true;
				foreach (StateDef def in _stateManifest.StateDefs)
				{
					if (def.IsSelected && def.Code.IsValid)
					{
						if (isFirst)
						{
							isFirst = false;
						}
						else
						{
							b.Append(',');
						}
						b.Append(def.Code.ID);
					}
				}

				b.Append(":");
				isFirst = true;
				foreach (string groupID in DataTypesUnselected)
				{
					if (isFirst)
					{
						isFirst = false;
						b.Append(groupID.ToString());
					}
					else
					{
						b.Append("," + groupID.ToString());
					}
				}

				string selections = b.ToString();
				if (CurrentState.Settings.DownloadSelections != selections)
				{
					CurrentState.Settings.DownloadSelections = selections;
					Winds.Database.Instance.ForceRefresh();
				}
				CurrentState.Settings.Save();
			}
			catch (Exception ex)
			{
				Log.Error("DataUpdateForm exception on SaveSelections(): {0}", ex);
			}
		}

		/// <summary>
		/// Cycles the map selection: from ALL it clears everything and the button offers RESTORE;
		/// from None it reloads the saved states and offers Select All; otherwise it selects every
		/// state and offers Select None.
		/// </summary>
		private void _btnToggleAll_Click(iControl btn, Point mouseLoc)
		{
			bool selectAll = false;
			if (_toggleAll == ToggleState.ALL)
			{
				_btnToggleAll.Text	 = "RESTORE";
				_toggleAll			 = ToggleState.None;
				selectAll			 = false;
			}
			else if (_toggleAll == ToggleState.None)
			{
				_btnToggleAll.Text	 = "Select All";
				_toggleAll			 = ToggleState.Restore;
			}
			else
			{
				_btnToggleAll.Text	 = "Select None";
				_toggleAll			 = ToggleState.ALL;
				selectAll			 = true;
			}

			foreach (StateDef def in _stateManifest.StateDefs)
			{
				if (def.IsSelected)
				{
					// All selected states are cleared first in every branch, so Restore starts
					// from an empty map.
					_stateManifest.SetState(false, def.Code);
					ToggleStateColor(def, false, false);
				}
			}

			if (_toggleAll == ToggleState.Restore)
			{
				// Reloads only the state part of the saved selections; data types stay as they
				// are.
				ParseDownloadSelections(false);
			}
			else
			{
				foreach (StateDef def in _stateManifest.StateDefs)
				{
					if (def.IsSelected != selectAll)
					{
						_stateManifest.SetState(selectAll, def.Code);
						ToggleStateColor(def, selectAll, false);
					}
				}
			}

			RefreshMap();
		}

		#endregion /// Selections //////////////////////////////////////////////////

		#region Cancel / Close //////////////////////////////////////////////////

		private void _btnCancelDownload_Click(iControl btn, Point mouseLoc)
		{
			_CancelDownload();
		}

		/// <summary>
		/// Aborting with valid databases asks for confirmation unless the update is complete, then
		/// ends the update and closes on the next tick. Without valid databases the app cannot run,
		/// so the user is offered to quit: the update is cancelled, and after a 1.2 s pause the
		/// update is marked incomplete and the application exits.
		/// </summary>
		private void _CancelDownload()
		{
			iDialogResult result = iDialogResult.Yes;
			if (NavDB.IsDatabaseInstalled && CurrentState.App.AreDatabasesValid())
			{
				if (!s_isUpdateComplete)
				{
					result = MessageBox.ShowModal(this, "Are you sure you want to abort the data download?", "Abort?", iMessageBox.Buttons.YesNo);
				}

				if (result == iDialogResult.Yes)
				{
					iDialogResult = iDialogResult.Cancel;
					_updateManager.OnDoneUpdating();
					IsUpdateInProgress = false;
					_updater.CancelUpdate();
					Platform.Instance.ExecuteOnNextTick(Close);
				}
			}
			else
			{
				Log.Error("Cancelled Download, but DB's are not valid: {0}, {1}", NavDB.IsDatabaseInstalled, CurrentState.App.AreDatabasesValid());
				result = MessageBox.ShowModal(this, "iFly cannot operate until critical data is done downloading.  Do you want to quit this application?", "Quit iFly?", iMessageBox.Buttons.YesNo, iMessageBox.Location.Center, "Quit iFly", "Continue Downloading", null);
				if (result == iDialogResult.Yes)
				{
					_updater.CancelUpdate();
					Utilities.ThreadSleep(1200);
					Constants.SetDataUpdateNotComplete();
					Platform.Instance.ExitApplication();
				}
			}
		}

		/// <summary>
		/// Cancels the manifest build and leaves toward the application.
		/// </summary>
		private void _btnCancelManifestDownload_Click(iControl btn, Point mouseLoc)
		{
			iDialogResult = iDialogResult.Cancel;
			if (_updater != null)
			{
				_updater.CancelUpdate();
			}
			_StartApplication(true);
		}

		private void _btnBackToMap_Click(iControl btn, Point mouseLoc)
		{
			iDialogResult = iDialogResult.Cancel;
			_StartApplication(true);
		}

		#endregion /// Cancel / Close //////////////////////////////////////////////

		#region Map mouse handling //////////////////////////////////////////////

		/// <summary>
		/// Mouse coordinates are made relative to the map panel. A touch on a state flips it at
		/// once (unselected becomes selected, selected becomes unselected) and records its prior
		/// state for the click and swipe handlers.
		/// </summary>
		protected override void OnControlMouseDown(iControl control, int mouseX, int mouseY)
		{
			base.OnControlMouseDown(control, mouseX, mouseY);
			mouseX -= _pnlMap.Left;
			mouseY -= _pnlMap.Top;

			if (control == _picMap)
			{
				_mouseDownStateCode	 = GetStateCodeByPosition(mouseX, mouseY);
				_lastSwipeStateCode	 = _mouseDownStateCode;
				_lastSwipePosition	 = new Point(mouseX, mouseY);
				if (_mouseDownStateCode.IsValid)
				{
					StateDef def = _stateManifest.StateDefs[_mouseDownStateCode.Index];
					_wasMouseDownStateAlreadySelected = def.IsSelected;
					_SelectStatesByPosition(mouseX, mouseY, !def.IsSelected, true);
				}
			}
		}

		protected override void OnControlClick(iControl control, int mouseX, int mouseY)
		{
			base.OnControlClick(control, mouseX, mouseY);
			mouseX -= _pnlMap.Left;
			mouseY -= _pnlMap.Top;

			StateCode code = GetStateCodeByPosition(mouseX, mouseY);
			// A tap that begins and ends on the same already-selected state leaves it deselected.
			if (code.IsValid && code == _mouseDownStateCode && _wasMouseDownStateAlreadySelected)
			{
				_SelectStatesByPosition(mouseX, mouseY, false, true);
			}
		}

		protected override void OnControlMouseMoved(iControl control, int mouseX, int mouseY)
		{
			base.OnControlMouseMoved(control, mouseX, mouseY);
			mouseX -= _pnlMap.Left;
			mouseY -= _pnlMap.Top;

			if (control == _picMap)
			{
				int dx		 = mouseX - _lastSwipePosition.X;
				int absDx	 = dx >= 0 ? dx : -dx;
				int dy		 = mouseY - _lastSwipePosition.Y;
				int absDy	 = dy >= 0 ? dy : -dy;

				// Long moves are split into steps of at most 7 px so no state is skipped. From
				// (10,10) to (30,14): steps = 1 + 20 / 7 = 3, so (16,11) and (23,12) are processed
				// before (30,14).
				if (absDx > MAX_PIXEL_JUMP_ALLOWED || absDy > MAX_PIXEL_JUMP_ALLOWED)
				{
					int maxDist		 = absDx > absDy ? absDx : absDy;
					int steps		 = 1 + maxDist / MAX_PIXEL_JUMP_ALLOWED;
					float stepX		 = (float)dx / steps;
					float stepY		 = (float)dy / steps;
					for (int i = 1; i < steps; i++)
					{
						int x = _lastSwipePosition.X + (int)(i * stepX);
						int y = _lastSwipePosition.Y + (int)(i * stepY);
						_ProcessSwipeGesture(x, y);
					}
				}

				_lastSwipePosition = new Point(mouseX, mouseY);
				_ProcessSwipeGesture(mouseX, mouseY);
				// Redraws once per move event rather than per interpolated point.
				RefreshMap();
			}
		}

		/// <summary>
		/// Acts only when the point enters a different state code, including leaving the map,
		/// applying the swipe's select or deselect to the states found there.
		/// </summary>
		private void _ProcessSwipeGesture(int mouseX, int mouseY)
		{
			StateCode code = GetStateCodeByPosition(mouseX, mouseY);
			if (code != _lastSwipeStateCode)
			{
				_lastSwipeStateCode = code;
				StateDef def = code.IsValid ? _stateManifest.StateDefs[code.Index] : null;
				_SelectStatesByPosition(mouseX, mouseY, !_wasMouseDownStateAlreadySelected, false);
			}
		}

		/// <summary>
		/// Applies the selection to every state sharing the mask color under the point, skipping
		/// those with an empty bounding box. Only the first match is recolored here; the others get
		/// their color on the next refresh.
		/// </summary>
		private void _SelectStatesByPosition(int mouseX, int mouseY, bool isSelected, bool doRefresh)
		{
			bool isFirst = true;
			foreach (StateDef def in GetStatesByPosition(mouseX, mouseY))
			{
				if (def.BoundingBox.MaxX > def.BoundingBox.MinX)
				{
					if (isFirst)
					{
						isFirst = false;
						ToggleStateColor(def, isSelected, false);
					}
					Log.Info("SelectStateByPosition: {0} = ({1}, {2}) => {3}", def, mouseX, mouseY, isSelected);
					_stateManifest.SetStateSelect(isSelected, def.Code);
				}
			}

			if (isFirst)
			{
				Log.Info("SelectStateByPosition - no state found: ({0}, {1}) => {2}", mouseX, mouseY, isSelected);
			}

			if (doRefresh)
			{
				RefreshMap();
			}
		}

		/// <summary>
		/// Returns StateCode.Null before the mask is loaded or when the point lies outside the
		/// mask; otherwise the first state with that mask color.
		/// </summary>
		private StateCode GetStateCodeByPosition(int mouseX, int mouseY)
		{
			if (_maskImg == null)
			{
				return StateCode.Null;
			}

			// Converts map-panel coordinates to picture box coordinates, which index the mask
			// pixels.
			int x = mouseX - _picMap.Left;
			int y = mouseY - _picMap.Top;
			if (x < 0 || y < 0 || x >= _maskImg.Width || y >= _maskImg.Height)
			{
				return StateCode.Null;
			}

			Color maskColor = _maskImg.GetPixel(x, y);
			return _stateManifest.GetStatesCodeByMaskColor(maskColor);
		}

		private IEnumerable<StateDef> GetStatesByPosition(int mouseX, int mouseY)
		{
			int x = mouseX - _picMap.Left;
			int y = mouseY - _picMap.Top;
			if (x < 0 || y < 0 || x >= _maskImg.Width || y >= _maskImg.Height)
			{
				Log.WarnLimited("GetStatesByPosition() - out of bounds: ({0}, {1}) : ({2}, {3})", x, y, _maskImg.Width, _maskImg.Height);
				// Points outside the mask give an empty list, so the caller selects nothing.
				return new List<StateDef>();
			}

			Color maskColor = _maskImg.GetPixel(x, y);
			return _stateManifest.GetStatesByMaskColor(maskColor);
		}

		#endregion /// Map mouse handling //////////////////////////////////////////

		#region Buttons /////////////////////////////////////////////////////////

		/// <summary>
		/// When no nav database is installed and the button shows the quit label, the user is asked
		/// to confirm quitting, which exits with the update marked incomplete. Otherwise a
		/// completion file is written when the nav database exists, the update time is recorded
		/// when there is nothing to download, and the form leaves toward the application.
		/// </summary>
		private void BtnCancel_Click(iControl btn, Point mouseLoc)
		{
			if (!NavDB.IsDatabaseInstalled && btn.Text == "Quit iFly" && !Constants.IsUpdateOnlyMode)
			{
				if (MessageBox.ShowModal(this, "iFly EFB is missing data required to operate, which must be downloaded from our server.\n\nDo you want to quit iFly EFB?", "Quit iFly EFB?", iMessageBox.Buttons.YesNo, iMessageBox.Location.Center, "Quit iFly", "Resume", null) == iDialogResult.Yes)
				{
					iDialogResult = iDialogResult.Cancel;
					Constants.SetDataUpdateNotComplete();
					Platform.Instance.ExitApplication();
				}
				return;
			}

			if (NavDB.IsDatabaseInstalled)
			{
				Updater.CreateCompletionFile();
			}

			iDialogResult = iDialogResult.Cancel;
			if (!_btnUpdateNow.Enabled)
			{
				_RecordUpdateNow();
			}
			_StartApplication(true);
		}

		private void BtnAdvancedOptions_Click(iControl btn, Point mouseLoc)
		{
			// The compact layout shows the options as a separate modal form; the full layout swaps
			// them in place of the map.
			if (Constants.IsCompactLayout)
			{
				AdvancedPanelForm form = new AdvancedPanelForm(this);
				form.ShowDialog();
				return;
			}

			_ToggleAdvancedView();
			DrawnPanel.Draw("ToggledAdvancedMode");
		}

		/// <summary>
		/// Swaps the map and the advanced panel, creating the panel on first use; the button reads
		/// &lt;&lt; BACK and is highlighted while the options show.
		/// </summary>
		private void _ToggleAdvancedView()
		{
			_pnlMap.Visible = !_pnlMap.Visible;
			if (_pnlAdvanced == null)
			{
				_CreateAdvancedPanel();
			}

			_pnlAdvanced.Visible		 = !_pnlAdvanced.Visible;
			_btnAdvanced.Text			 = _pnlMap.Visible ? "Advanced Options" : "<< BACK";
			_btnAdvanced.Highlighted	 = !_pnlMap.Visible;
		}

		private void BtnUpdatenNow_Click(iControl btn, Point mouseLoc)
		{
			// TotalFreeSpaceSize already has the download subtracted, so a value of 1000 bytes or
			// less means the selection does not fit; the free space shown adds the download back.
			if (TotalFreeSpaceSize <= 1000)
			{
				string downloadSize		 = _GetSizeString(SelectedItemDownloadSize);
				string freeSize			 = _GetSizeString(TotalFreeSpaceSize + SelectedItemDownloadSize);
				string unselectedSize	 = _GetSizeString(UnselectedDataSize);
				string recoverText		 = "";
				// The hint about recovering space appears only when more than 10 MiB (10485760
				// bytes) of unselected data exists.
				if (UnselectedDataSize > 10485760)
				{
					recoverText = "\n\nYou can recover '" + unselectedSize + "' of space with the 'Delete Unselected Data' button shown here.";
				}

				// The first button cancels; choosing the second downloads anyway and is logged.
				if (iMessageBox.ShowModal(this, "Your device currently has '" + freeSize + "' free space, which is not enough room to store another '" + downloadSize + "' of data.\n\nYou must free up some of this space before downloading this much data, or you can reduce the amount of data selected for this download." + recoverText + "\n\nIf you believe this assessment might be in error, you may attempt to download the data anyways by selecting \"Download Anyways\" (rarely recommended).", "Not Enough Disk Space", iMessageBox.Buttons.YesNo, "Cancel Download", "Download Anyways", null) == iDialogResult.Yes)
				{
					return;
				}

				Log.Warn("User has decided to download despite our warning that there is not enough storage space!");
			}

			// Leaves the advanced view so the map and progress are visible during the download.
			if (_pnlAdvanced != null && _pnlAdvanced.Visible)
			{
				_ToggleAdvancedView();
			}

			UpdateData();
		}

		#endregion /// Buttons /////////////////////////////////////////////////////

		#region Updating ////////////////////////////////////////////////////////

		/// <summary>
		/// Warns about large downloads before starting: above 2 MiB combined over both manifests
		/// the user must confirm. Example: 3456789012 bytes is 3297 MB; from 1000 MB up it shows
		/// Math.Round(32.97) * 0.1, i.e. 3.3 GB.
		/// </summary>
		public void UpdateData()
		{
			int largeDownloadSize = 2097152;
			if (_updater.Manifest != null)
			{
				long downloadSize = _updater.Manifest.SelectedDownloadSize;
				if (_updater.PreviewManifest != null)
				{
					downloadSize += _updater.PreviewManifest.SelectedDownloadSize;
				}

				if (downloadSize > largeDownloadSize)
				{
					int sizeMB			 = (int)Math.Round(downloadSize / 1048576.0);
					string sizeText		 = sizeMB.ToString("###,###,###,###") + " MB";
					if (sizeMB >= 1000)
					{
						sizeText = (Math.Round(sizeMB * 0.01) * 0.1).ToString("###.0") + " GB";
					}

					iMessageBox.HighlightButtonIndex = 2;
					if (iMessageBox.ShowModal(this, "To perform this update, a large amount of data will be downloaded (" + sizeText + ").  To avoid possible Data Overage Charges, and for faster download speeds, we strongly recommend the use of a WiFi internet connection to perform this download.\n\nTap 'Begin Download' to proceed, or 'Cancel' the update.", "WiFi Connection Recommended (" + sizeText + " Download Size)", iMessageBox.Buttons.OKCancel, "Begin Download", "Cancel", null) == iDialogResult.Cancel)
					{
						return;
					}

					Log.LargeDownloadAttempted = true;
				}
			}

			_StartUpdate();
		}

		private void _StartUpdate()
		{
			// Switches the form to progress mode, hiding the size panel and the three buttons.
			_hasBegunDownload		 = true;
			_pnlProgress.Visible	 = true;
			if (_pnlProgress2 != null)
			{
				_pnlProgress2.Visible = true;
			}

			_pnlButtons.Visible		 = false;
			ButtonCancel.Visible	 = false;
			_btnUpdateNow.Visible	 = false;
			_btnAdvanced.Visible	 = false;
			DrawnPanel.Draw("UpdateStarted");

			int ticks;
			// A download already running keeps its original start ticks, so rate and time-left
			// cover the whole update.
			if (!_updateManager.IsDownloadingNow && _updater.TicksUpdateStarted == 0)
			{
				ticks = Environment.TickCount;
				_updater.TicksUpdateStarted = ticks;
			}
			else
			{
				ticks = _updater.TicksUpdateStarted;
			}

			_ticksOfLastChangeInBytesDownloaded	 = ticks;
			_ticksOfLastStatsInfoUpdate			 = ticks;
			_downloadSpeed						 = 0;

			NavDB.StaticString.EnableMatching(true);
			_RecordUpdateNow();
			_ToggleUIEnable();

			// An update thread that is still running means this form was reopened: it rebuilds the
			// map presentation instead of starting a second thread.
			if (s_UpdateThread != null)
			{
				_OnManifestBuilt(true);
				return;
			}

			s_isUpdateComplete	 = false;
			s_UpdateThread		 = ThreadHandler.CreateThread("UpdateData", _UpdateDataThread);
			s_UpdateThread.Start();
			// Set only after the thread starts; the thread's finally clears it again.
			IsUpdateInProgress	 = true;

			// Once per process, outside update-only mode: if the databases are already valid the
			// return-to-map offer is scheduled; if mandatory data is still downloading the user is
			// told to wait.
			if (!Constants.IsUpdateOnlyMode && s_CloseWhenDataBasesValid)
			{
				if (CurrentState.App.AreDatabasesValid())
				{
					s_CloseWhenDataBasesValid = false;
					Platform.Instance.ExecuteOnNextTick(_AutoReturnToMovingMap);
					return;
				}

				if (_updater.IsDownloadingMandatoryDataNow)
				{
					iMessageBox.ShowModal(this, "Before you can use iFly EFB, we must first complete the download of 187 MB required Aviation/Geographical map data, which has been in progress since the application started, and will be done shortly.  The iFly EFB map will show as soon as this data is downloaded.  Please wait for this data to download.", "Required Data Still Downloading", iMessageBox.Buttons.OK);
				}
			}
		}

		/// <summary>
		/// Thread entry: logs any escaping exception and always clears IsUpdateInProgress and
		/// s_UpdateThread when the thread ends.
		/// </summary>
		private void _UpdateDataThread()
		{
			try
			{
				__UpdateDataThread();
			}
			catch (Exception ex)
			{
				Log.Error("Uncaught exception on __UpdateDataThread(): {0}", ex);
			}
			finally
			{
				IsUpdateInProgress	 = false;
				s_UpdateThread		 = null;
			}
		}

		/// <summary>
		/// The download itself, on the worker thread. It waits while mandatory data is still
		/// downloading, prepares terrain, runs UpdateFromInternet, writes the completion file and
		/// clears navigation caches. A failure is logged and a bug report is offered on the UI
		/// thread. Completion is signaled through s_isUpdateComplete for the timer, and a final
		/// UI-thread step restores the selection controls.
		/// </summary>
		private void __UpdateDataThread()
		{
			bool updateFailed = false;
			try
			{
				s_isUpdateComplete		 = false;
				s_wasDownloadInProgress	 = false;

				// The EFIS display is switched off for the duration of the update.
				if (EFIS.Instance.IsActive)
				{
					EFIS.Instance.Deactivate();
				}

				Log.Info("Data Update Started.");

				// Polls every 100 ms until a mandatory download already in progress finishes.
				while (_updater.IsDownloadInProgress && _updater.IsDownloadingMandatoryDataNow)
				{
					Utilities.ThreadSleep(100);
				}

				// Reinitializes terrain when EFIS is ready and enabled but no elevation map is
				// loaded.
				if (EFIS.Instance.IsReadyToInitTerrain && EFIS.Instance.IsEnabled && Terrain3D.ElevationMap == null)
				{
					EFIS.Instance.ReInitializeTerrain();
				}

				_CloseOnRequiredDataDownloaded();

				_byteCount = _updater.UpdateFromInternet(5, true, null, null);
				Updater.CreateCompletionFile();
				NavDB.Cache.ClearNullEntries();

				// A cancelled update also counts as complete, so the timer closes out the form.
				if (_updater.WasCancelRequested)
				{
					s_isUpdateComplete = true;
				}

				// The whole navigation cache is cleared unless only a single file was updated.
				if (!_updater.IsUpdatingSingleFileOnly)
				{
					NavDB.Cache.Clear();
				}

				Log.Info("DATA DOWNLOAD COMPLETE, #bytes = {0}", _byteCount);
			}
			catch (Exception ex)
			{
				Log.Error("_UpdateDataThread() - failed with exception: {0}", ex);
				updateFailed = true;
				Platform.Instance.ExecuteOnNextTick(() =>
				{
					if (iMessageBox.ShowModal(this, "Your data update failed with an exception.  Would you like to report this failure to the Contoso Avionics technical staff?", "Data Update Failed", iMessageBox.Buttons.YesNo) == iDialogResult.Yes)
					{
						UI.Instance.SendBugReport("Data Update Failed");
					}
				});
			}

			if (_updateManager != null)
			{
				_updateManager.OnDoneUpdating();
			}

			// Completion is flagged only for an update that ran without cancel or failure.
			if (!_updater.WasCancelRequested && !updateFailed)
			{
				s_isUpdateComplete = true;
			}

			// When the form is hidden, the user is told the download has finished.
			if (!Visible && !_updater.WasCancelRequested)
			{
				Platform.Instance.ExecuteOnNextTick(() =>
				{
					iMessageBox.ShowModal(this, "Data download has completed.  You may continue to use iFly EFB, or you may now shutdown the app.", "Data Download Complete", iMessageBox.Buttons.OK);
				});
			}

			// Reset so the next update takes new start ticks.
			_updater.TicksUpdateStarted = 0;
			Updater.RaiseMapDataUpdated();

			// Runs on the UI thread after the update, restoring the selection controls.
			Platform.Instance.ExecuteOnNextTick(() =>
			{
				_pnlProgress.Visible = false;
				if (_pnlProgress2 != null)
				{
					_pnlProgress2.Visible = false;
				}

				_pnlButtons.Visible		 = true;
				ButtonCancel.Visible	 = true;
				_btnUpdateNow.Visible	 = true;
				_btnAdvanced.Visible	 = true;
				_ToggleUIEnable(true);
				RefreshMap();
				DrawnPanel.Draw("UpdateStarted");
			});
		}

		/// <summary>
		/// Persists when the last data update happened and which data version it was.
		/// </summary>
		private void _RecordUpdateNow()
		{
			CurrentState.PersistentState2.TicksOfLastDataUpdate	 = Time.UtcNow.Ticks;
			CurrentState.PersistentState2.VersionOfLastDataUpdate = CurrentState.App.LatestDataVersion;
			CurrentState.PersistentState2.Save();
		}

		/// <summary>
		/// Leaves the form toward the application: reinitializes terrain when an elevation map
		/// exists and turns map rendering back on. A completed update records its time and, in
		/// update-only mode, keeps the form open. The form closes after 300 ms only when the
		/// databases are valid.
		/// </summary>
		private void _StartApplication(bool wasCancelled)
		{
			if (EFIS.Instance.IsReadyToInitTerrain && EFIS.Instance.IsEnabled && Terrain3D.ElevationMap != null)
			{
				EFIS.Instance.ReInitializeTerrain();
			}

			CurrentState.AviationMap.Presentation.IsRendering = true;
			if (CurrentState.App.IsMapRenderingDisabled)
			{
				CurrentState.App.IsMapRenderingDisabled = false;
			}

			if (!wasCancelled)
			{
				_RecordUpdateNow();
				if (Constants.IsUpdateOnlyMode)
				{
					return;
				}
			}

			if (CurrentState.App.EnsureDatabasesValid())
			{
				Log.Info("Data Update Complete and this Form will now Auto-Close.");
				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(300), Close);
				return;
			}

			Log.Warn("Data Update Complete - BUT this form will not auto-close!  It appears that DB's are not valid.");
		}

		/// <summary>
		/// Offers to return to the moving map once mandatory data is in while more is downloading.
		/// The form closes if the user picks Show Map, the download has stopped, or nothing is left
		/// to download; nothing happens before the user has begun a download.
		/// </summary>
		private void _AutoReturnToMovingMap()
		{
			if (!_hasBegunDownload)
			{
				return;
			}

			if (Visible)
			{
				iMessageBox.HighlightButtonIndex = 2;
				if (iMessageBox.ShowModal(this, "iFly has downloaded all mandatory data, and now is downloading additional map data.  You may use the iFly EFB moving map while this download completes.  The status of downloading activity will be shown in the status bar near top of the screen.\n\nPlease do not shutdown iFly until the data downloading is complete, or you won't get all of the data.\n\nAlso, if you prefer you can just watch this form until the data download is complete.", "Use Application While Downloading Completes", iMessageBox.Buttons.OKCancel, "Show Map", "Watch Download", null) == iDialogResult.OK
					|| !_updater.IsDownloadInProgress || _bytesLeftToDownload == 0)
				{
					Close();
				}
			}
		}

		#endregion /// Updating ////////////////////////////////////////////////////

		#region Manifest ////////////////////////////////////////////////////////

		/// <summary>
		/// Starts the manifest build on a worker thread with a 600 s deadline, or, when an update
		/// is already running, rejoins it through _StartUpdate on the next tick.
		/// </summary>
		private void InitializeStateMap()
		{
			if (IsUpdateInProgress)
			{
				Platform.Instance.ExecuteOnNextTick(_StartUpdate);
				return;
			}

			Time.UpdateApplicationTime();
			_isManifestDownloading	 = true;
			_timeToAbortManifest	 = Time.ApplicationTime + Time.FromSeconds(600);
			_timeOfLastFileCRC		 = iCRC.TimeOfLastFileCRC;

			_buildManifestThread	 = ThreadHandler.CreateThread("BuildManifest", _BuildManifests);
			_buildManifestThread.Start();

			_ToggleUIEnable();
			// Starts the 400 ms please-wait animation, which stops itself once the manifest is
			// built.
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(400), _UpdatePleaseWaitText);
		}

		private void _UpdatePleaseWaitText()
		{
			if (_isManifestBuilt)
			{
				return;
			}

			// Cycles 1, 2, 3, 0, replacing the "..." in the text with that many dots; with 0 the
			// text ends without dots.
			_pleaseWaitDotCount	 = (_pleaseWaitDotCount + 1) % 4;
			string dots			 = ".....".Substring(0, _pleaseWaitDotCount);
			string text			 = _pleaseWaitTxt.Replace("...", dots);
			_labPleaseWait.Text	 = text;
			DrawnPanel.QuickDraw(new iControl[] { _labPleaseWait });
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(400), _UpdatePleaseWaitText);
		}

		private void _BuildManifests()
		{
			// Runs on the manifest thread; the updater reports the result to _OnManifestBuilt.
			_updater.PrepareForUpdate(_OnManifestBuilt);
		}

		/// <summary>
		/// A failure leaves the manifest null so the presentation step shows an error. Success
		/// resets the state colors and wraps the current and preview manifests in a new
		/// StateManifest. UI work is then posted to the next tick.
		/// </summary>
		private void _OnManifestBuilt(bool success)
		{
			try
			{
				if (!success)
				{
					_updater.Manifest = null;
				}
				else
				{
					_isManifestBuilt = true;
					if (_updater.Manifest != null)
					{
						int numStates	 = StateCode.GetStates().Count;
						_stateColors	 = new Color[numStates];
						for (int i = 0; i < _stateColors.Length; i++)
						{
							_stateColors[i] = _colorClear;
						}

						_stateManifest = new StateManifest(_updater.Manifest, _updater.PreviewManifest);
					}
				}

				Platform.Instance.ExecuteOnNextTick(_BuildManifestPresentation);
			}
			catch (Exception ex)
			{
				Log.Error("_OnManifestBuilt() - exception: {0}", ex);
			}
		}

		/// <summary>
		/// Controls are usable only when neither the manifest build nor an update is running.
		/// </summary>
		private void _ToggleUIEnable()
		{
			bool isEnabled = !_isManifestDownloading && !IsUpdateInProgress;
			_ToggleUIEnable(isEnabled);
		}

		private void _ToggleUIEnable(bool isEnabled)
		{
			_picMap.Enabled				 = isEnabled;
			_btnToggleAll.Enabled		 = isEnabled;
			_pnlButtons.Enabled			 = isEnabled;
			_btnUpdateNow.Enabled		 = isEnabled;
			ButtonCancel.Enabled		 = isEnabled;
			// Cancel is highlighted whenever Begin Download is disabled.
			ButtonCancel.Highlighted	 = !_btnUpdateNow.Enabled;
			_btnAdvanced.Enabled		 = isEnabled;
			_toggleDeleteDataControls();
		}

		/// <summary>
		/// The unselected legend and delete button appear only when the unselected bar has width,
		/// so bar widths must be set before this runs.
		/// </summary>
		private void _toggleDeleteDataControls()
		{
			bool hasUnselectedData = _unselectedDataBar.Width > 0;
			foreach (iControl ctrl in _unselectedLegendControls)
			{
				ctrl.Visible = hasUnselectedData;
			}
		}

		/// <summary>
		/// Loads the map and mask once; the compact layout uses the files with a "C" suffix. The
		/// picture box gets a clone so painting never changes the background image.
		/// </summary>
		private void _CreateImages()
		{
			if (_backGroundImg == null)
			{
				string suffix	 = Constants.IsCompactLayout ? "C" : "";
				_backGroundImg	 = Bitmaps.LoadFromFile(Constants.MetaResourcesDir + "StateSelectionMap" + suffix + ".png");
				_picMap.Image	 = _backGroundImg.Clone();
				_maskImg		 = Bitmaps.LoadFromFile(Constants.MetaResourcesDir + "StateSelectionMap" + suffix + "_mask.png");
			}
		}

		/// <summary>
		/// Presents the built manifest on the UI thread. A missing manifest shows an error (worded
		/// by whether an internet connection exists) and leaves. Otherwise saved selections are
		/// parsed, the images loaded, controls shown and enabled, the current GPS state selected if
		/// nothing is, corrupted data forced, component selections synced and the map refreshed.
		/// </summary>
		private void _BuildManifestPresentation()
		{
			_isManifestDownloading = false;

			if (_updater.Manifest == null)
			{
				if (MainScrollPanel != null)
				{
					MainScrollPanel.Draw("ManifestDownloadComplete");
				}

				if (Manifest.HasInternetConnection)
				{
					Log.Warn("Manifest Failed: {0}", Manifest.LastManifestLoadError);
					string errorText = Manifest.LastManifestLoadError != null ? "ERROR: " + Manifest.LastManifestLoadError : "No Error Message.";
					MessageBox.ShowModal(this, "We were unable to download the Database Index at this time.  An error occurred.  If this issue persists, please select 'Menu -> About -> Send Bug Report' to notify us of this issue.\n\n(" + errorText + ")", "Database Index Download Failed", iMessageBox.Buttons.OK);
				}
				else
				{
					MessageBox.ShowModal(this, "We were unable to download the Database Index at this time.  Please verify your internet connection and try again.", "Database Index Download Failed", iMessageBox.Buttons.OK);
				}

				iDialogResult = iDialogResult.Cancel;
				_StartApplication(true);
				return;
			}

			// Runs after _stateManifest exists so restored states pass through it into component
			// selections.
			ParseDownloadSelections(true);
			// Images must be loaded before RefreshMap, since painting skips states while the
			// background image is missing.
			_CreateImages();

			_legendCover.Visible	 = true;
			_btnToggleAll.Visible	 = true;
			_ToggleUIEnable(true);
			_pnlLoading.Visible		 = false;

			SelectCurrentStateIfNothingSelected();

			// A corrupted geographic database or missing high-resolution hydro data forces a
			// database refresh.
			if (CurrentState.PersistentState2.IsGeographicDatabaseCorrupted || !Constants.DoesHiRezHydroDataExist)
			{
				_SelectCorruptedDatabases();
			}

			_stateManifest.UpdateComponentSelections();
			RefreshMap();

			Log.Info("Manifest Downloaded: Selected={0}, NotSelected={1}, Free={2}", SelectedDataSize, UnselectedDataSize, TotalFreeSpaceSize);
			DrawnPanel.Draw("ManifestPresented");
		}

		/// <summary>
		/// Marks the groups listed in DataTypesUnselected as unselected in the given manifest; IDs
		/// it lacks are ignored, and no group is reselected here.
		/// </summary>
		private void _SetGroupSelections(Manifest manifest)
		{
			if (manifest == null)
			{
				return;
			}

			foreach (string groupID in DataTypesUnselected)
			{
				ComponentGroup group = manifest.GetGroupByID(groupID);
				if (group != null)
				{
					group.IsSelected = false;
				}
			}
		}

		private void _SelectCorruptedDatabases()
		{
			// The flags are cleared and saved before forcing, so the forced refresh is requested
			// once per detection.
			Constants.DoesHiRezHydroDataExist								 = false;
			CurrentState.PersistentState2.IsGeographicDatabaseCorrupted		 = false;
			CurrentState.PersistentState2.Save();
			ForceDatabaseDownload(true);
		}

		/// <summary>
		/// Sets or clears forced download on both manifests; every call, checking or unchecking,
		/// adds to the toggle count, and the fifth call announces a full refresh.
		/// </summary>
		public void ForceDatabaseDownload(bool forced)
		{
			IsDatabaseDownloadForced = forced;
			IsDatabaseDownloadForced_Count++;
			if (IsDatabaseDownloadForced_Count == 5)
			{
				iMessageBox.ShowModal(this, "FULL Database Refresh enabled (by toggling this checkbox on 3 times).", "FULL Database Refresh Enabled");
			}

			_ForceDatabaseDownload(forced, _stateManifest.CurrentManifest);
			_ForceDatabaseDownload(forced, _stateManifest.PreviewManifest);
		}

		private void _ForceDatabaseDownload(bool forced, Manifest manifest)
		{
			if (manifest == null)
			{
				return;
			}

			foreach (ComponentGroup group in manifest.ComponentGroups)
			{
				// Only groups not tied to states are forced; state data keeps following the map
				// selection.
				if (!group.HasStateAssociations)
				{
					group.IsAlwaysDownloaded = forced;
				}
			}
		}

		/// <summary>
		/// Converts the mount's free MB to bytes, logs a warning below 50 MiB (52428800), and
		/// subtracts a 40 MiB reserve; the result can be negative.
		/// </summary>
		private long GetFreeDiskSpace()
		{
			long freeSpace		 = 0;
			string mountName	 = DiskMountManager.CurrentDataMount.ToString();
			freeSpace			 = 1048576L * DiskMountManager.CurrentDataMount.GetFreeSpaceMB();
			if (freeSpace < 52428800)
			{
				Log.Warn("GetFreeDiskSpace() - shows scant space: {0} KB, {1}", freeSpace >> 10, mountName);
			}

			freeSpace -= 41943040;
			return freeSpace;
		}

		#endregion /// Manifest ////////////////////////////////////////////////////

		#region Progress UI /////////////////////////////////////////////////////

		/// <summary>
		/// Updates the progress panel from the updater's counters on each timer tick: current item,
		/// byte labels, both bars, smoothed rate, stall warning and time left.
		/// </summary>
		private void _UpdateStatsInfo()
		{
			int ticks = Environment.TickCount;
			if (_updater.IsUnzipInProgress)
			{
				// While unzipping, the stall timer is reset so the pause in downloaded bytes is
				// not shown as a connection problem.
				_ticksOfLastChangeInBytesDownloaded	 = ticks;
				_labDownloadRate.Text				 = "Unzipping data...";
				DrawnPanel.QuickDraw(new iControl[] { _labDownloadRate });
				return;
			}

			int ticksElapsed				 = ticks - _ticksOfLastStatsInfoUpdate;
			_ticksOfLastStatsInfoUpdate		 = ticks;

			long bytesDownloaded			 = _updater.TotalBytesDownloaded;
			// Bytes since the last recorded change; zero while the total is unchanged, never
			// negative.
			int bytesDelta					 = (int)(bytesDownloaded - _lastTotalBytesDownloaded);
			if (bytesDelta < 0)
			{
				bytesDelta = 0;
			}

			bool hasConnectionIssue = false;
			if (bytesDownloaded > 0)
			{
				if (bytesDownloaded == _lastTotalBytesDownloaded)
				{
					// Bytes unchanged for over 3 s after the download began count as a connection
					// issue.
					if (ticks - _ticksOfLastChangeInBytesDownloaded > 3000)
					{
						hasConnectionIssue = true;
					}
				}
				else
				{
					_lastTotalBytesDownloaded				 = bytesDownloaded;
					_ticksOfLastChangeInBytesDownloaded		 = ticks;
				}
			}

			if (ticksElapsed > 100)
			{
				double speed	 = 1000.0 * bytesDelta / ticksElapsed;
				// Exponential smoothing, 80% old and 20% new: old 100000 B/s and sample 200000
				// give 120000.
				_downloadSpeed	 = 0.2 * (4.0 * _downloadSpeed + speed);
			}

			long bytesExpected	 = _updater.TotalBytesExpected;
			// Overall percent of all expected bytes, or 100 when the manifest expects nothing.
			double percent		 = _updater.ManifestBytesExpected > 0 ? bytesDownloaded * 100.0 / bytesExpected : 100.0;

			// During the mandatory phase the labels and bar track only mandatory bytes; afterwards
			// Show Map becomes available.
			if (_updater.IsDownloadingMandatoryDataNow)
			{
				bytesDownloaded	 = _updater.MandatoryBytesDownloaded;
				bytesExpected	 = _updater.MandatoryBytesExpected;
				percent			 = _updater.ManifestBytesExpected > 0 ? bytesDownloaded * 100.0 / bytesExpected : 100.0;
			}
			else if (_btnBackToMap != null)
			{
				_btnBackToMap.Visible		 = true;
				_btnBackToMap.Highlighted	 = true;
			}

			// Capped at 99 so the bar never shows 100% while the update runs.
			_progressAll.ProgressPercent = MathUtil.Clamp((int)percent, 0, 99);

			IComponent comp = _updater.DownloadComponent;
			// The item label changes only when the updater moves to another component object;
			// zipped states show their group name, others the folder prefix and name, cut to 39
			// characters plus "..".
			if (!ReferenceEquals(comp, _lastDownloadComponent))
			{
				_downloadCategory = _updater.DownloadCategory;
				if (comp != null)
				{
					_lastDownloadComponent = comp;
					string itemName = comp.ComponentType == ComponentType.ZippedState ? _updater.DownloadFolder.Group.DisplayName : _updater.DownloadFolder.Prefix + comp.Name;
					string text		 = _downloadCategory + ": " + itemName;
					if (text.Length > 40)
					{
						text = text.Substring(0, 39) + "..";
					}
					_labCurrentItemName.Text = text;
				}
				else
				{
					_labCurrentItemName.Text = "Download not started yet...";
				}
			}

			_SetSizeLabelText(_labBytesDownloaded, _updater.CurrentItemBytesDownloaded, _updater.CurrentItemLength);
			_SetSizeLabelText(_labTotalBytesDownloaded, bytesDownloaded, bytesExpected);

			if (_updater.CurrentItemLength > 0)
			{
				int itemPercent = (int)(_updater.CurrentItemBytesDownloaded * 100 / _updater.CurrentItemLength);
				_progressItem.ProgressPercent = MathUtil.Clamp(itemPercent, 0, 99);
			}

			// Time left comes from elapsed time scaled by the remaining share: 60 s elapsed at 25%
			// gives 60000 * 3 * 0.001 = 180 s, shown as 3 minutes; under 100 s it shows seconds,
			// at least 1.
			int ticksSinceStart	 = ticks - _updater.TicksUpdateStarted;
			int kbPerSecond		 = (int)Math.Round(_downloadSpeed * 0.001);
			if (IsUpdateInProgress && ticksSinceStart > 0)
			{
				_labDownloadRate.Text = "Rate: " + kbPerSecond.ToString() + " KB/sec";
			}
			else
			{
				_labDownloadRate.Text = "";
			}

			if (hasConnectionIssue)
			{
				// The trailing dots cycle from 0 to 10 while the stall lasts, and the rate is
				// reset to 0.
				_connectionIssueTicks	 = (_connectionIssueTicks + 1) % 11;
				string dots				 = "...............".Substring(0, _connectionIssueTicks);
				_labDownloadRate.Text	 = _labDownloadRate.Text + " --- Connection Issue." + dots;
				_downloadSpeed			 = 0;
			}
			else if (kbPerSecond > 0 && percent > 0)
			{
				double remainingRatio	 = (100.0 - percent) / percent;
				int secondsLeft			 = (int)(ticksSinceStart * remainingRatio * 0.001);
				if (secondsLeft < 100)
				{
					if (secondsLeft < 1)
					{
						secondsLeft = 1;
					}
					_labDownloadRate.Text = _labDownloadRate.Text + ",  Time Left: " + secondsLeft.ToString() + " seconds";
				}
				else
				{
					double minutesLeft		 = Math.Round(secondsLeft / 60.0, 1);
					_labDownloadRate.Text	 = _labDownloadRate.Text + ",  Time Left: " + minutesLeft.ToString() + " minutes";
				}
			}

			DrawnPanel.Draw("UpdateTick");
		}

		/// <summary>
		/// Narrow screens (under 600 px) show only the received amount; 20 MiB (20971520) or more
		/// expected switches from KB to MB, e.g. "12 MB of 30 MB downloaded".
		/// </summary>
		private void _SetSizeLabelText(iLabel lbl, long bytesReceived, long bytesExpected)
		{
			if (Constants.Width < 600)
			{
				if (bytesExpected >= 20971520)
				{
					lbl.Text = (bytesReceived >> 20).ToString() + " MB";
					return;
				}
				lbl.Text = (bytesReceived >> 10).ToString() + " KB";
				return;
			}

			if (bytesExpected >= 20971520)
			{
				lbl.Text = (bytesReceived >> 20).ToString() + " MB of " + (bytesExpected >> 20).ToString() + " MB downloaded";
				return;
			}
			lbl.Text = (bytesReceived >> 10).ToString() + " KB of " + (bytesExpected >> 10).ToString() + " KB downloaded";
		}

		/// <summary>
		/// Timer tick. During a download it refreshes stats each tick and the map and sizes when an
		/// item completes or every 2 s, and on completion ends the update and leaves the form.
		/// During the manifest build it enforces the time-out, extending it while checksum activity
		/// continues.
		/// </summary>
		private void _UpdateUI(object sender, EventArgs e)
		{
			if (!_uiTimer.Enabled)
			{
				return;
			}

			if (IsUpdateInProgress || s_wasDownloadInProgress)
			{
				if (_updater == null || _stateManifest == null)
				{
					return;
				}

				_UpdateStatsInfo();

				// RefreshMap is costly, so it runs on item completion or at most every 2 seconds.
				if (_updater.ItemsCompleted != _updateItemsCompleted || Time.ApplicationTime > _latestTimeToUpdateUI)
				{
					_latestTimeToUpdateUI	 = Time.ApplicationTime + Time.FromSeconds(2);
					_updateItemsCompleted	 = _updater.ItemsCompleted;
					RefreshMap();

					if (_updater.IsDownloadingMandatoryDataNow)
					{
						_labProgress.Text = "Required Data Progress";
					}
					else
					{
						_labProgress.Text = "Overall Progress (" + (_stateManifest.CurrentManifest.IsPreview ? "preview" : "current") + ")";
					}
				}

				// Completion seen from the worker thread: the update is closed out once and the
				// flag is reset so it does not repeat.
				if (s_isUpdateComplete)
				{
					Log.Info("Data Update Completed!  Done with Data Update.");
					IsUpdateInProgress = false;
					_ToggleUIEnable();
					iDialogResult = iDialogResult.OK;
					_StartApplication(false);
					s_isUpdateComplete = false;
				}
			}
			else if (_isManifestDownloading)
			{
				// Times out only after both the 600 s deadline and the updater's earliest expiry
				// have passed.
				if (Time.ApplicationTime > _timeToAbortManifest && Time.ApplicationTime > _updater.EarliestTimeToExpireManifestBuild)
				{
					// A new checksum time means files are still being verified, so the deadline
					// moves another 600 s out.
					if (iCRC.TimeOfLastFileCRC.Milliseconds != _timeOfLastFileCRC.Milliseconds)
					{
						_timeOfLastFileCRC		 = iCRC.TimeOfLastFileCRC;
						_timeToAbortManifest	 = Time.ApplicationTime + Time.FromSeconds(600);
					}
					else
					{
						try
						{
							Log.Warn("ManifestDownload has timed out.  Aborting thread.");
						}
						catch (Exception)
						{
						}

						_isManifestDownloading = false;
						if (_updater != null)
						{
							_updater.CancelUpdate();
						}

						MessageBox.ShowModal(this, "Attempts to download Database Manifest have timed out.  Please verify your internet connection, and try again.", "Failed Download", iMessageBox.Buttons.OK);
						_ToggleUIEnable();
						_StartApplication(true);
					}
				}

				DrawnPanel.Draw("ShowManifestDownloadProgress");
			}

			// Remembered for the next tick, so completion is still processed on the tick after the
			// thread clears IsUpdateInProgress.
			s_wasDownloadInProgress = IsUpdateInProgress;
		}

		/// <summary>
		/// Returns true once the databases become valid during a download the user began, enabling
		/// map rendering and, if the form is visible, scheduling the return-to-map offer. One-shot
		/// through s_CloseWhenDataBasesValid, and called from both the UI and the update thread.
		/// </summary>
		private bool _CloseOnRequiredDataDownloaded()
		{
			if (!_hasBegunDownload)
			{
				return false;
			}

			if (s_CloseWhenDataBasesValid && _updateManager.Updater.IsDownloadInProgress)
			{
				CurrentState.App.IsMapRenderingDisabled = !CurrentState.App.AreDatabasesValid();
				if (!CurrentState.App.IsMapRenderingDisabled)
				{
					s_CloseWhenDataBasesValid = false;
					if (Visible)
					{
						Platform.Instance.ExecuteOnNextTick(_AutoReturnToMovingMap);
					}
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Recomputes everything derived from the selection: free space, selected, unselected and
		/// to-download sizes, state colors, the four-part size bar, labels, and the Cancel and
		/// Begin Download buttons.
		/// </summary>
		private void _UpdateComponentUI()
		{
			// Uses the previous pending size, since the new one is computed further down.
			TotalFreeSpaceSize = GetFreeDiskSpace() - SelectedItemDownloadSize;

			if (_stateManifest == null)
			{
				return;
			}

			// When the databases just became valid, the rest of the refresh is skipped.
			if (_CloseOnRequiredDataDownloaded())
			{
				return;
			}

			// The totals are zeroed here because GetComponentsState only adds to them.
			int selectItemCount			 = 0;
			SelectedDataSize			 = 0;
			UnselectedDataSize			 = 0;
			SelectedItemDownloadSize	 = 0;
			AreUpdatesMandatory			 = false;

			SuspendLayout();
			try
			{
				_stateManifest.RefreshStateStatuses();
				_stateManifest.GetComponentsState(ref selectItemCount, ref SelectedItemDownloadSize, ref SelectedDataSize, ref UnselectedDataSize, ref AreUpdatesMandatory);

				// Free space is capped at 100 GiB (107374182400 bytes) before it feeds the bar and
				// label.
				if (TotalFreeSpaceSize > 107374182400L)
				{
					TotalFreeSpaceSize = 107374182400L;
				}

				if (SelectedItemDownloadSize == 0)
				{
					// Nothing left to download means the data is complete, so the completion file
					// is written.
					Updater.CreateCompletionFile();
				}
			}
			finally
			{
				ResumeLayout();
			}

			int numStates = StateCode.GetStates().Count;
			// Only selected states are recolored here; deselection colors are applied where states
			// are deselected.
			for (int i = 0; i < numStates; i++)
			{
				StateDef def = _stateManifest.StateDefs[i];
				if (def.IsSelected)
				{
					ToggleStateColor(def, true, false);
				}
			}

			// Always 0 here, so selectedKB is the selected total and currentKB the part already
			// local.
			long bytesDownloaded	 = 0;
			long selectedKB			 = (SelectedDataSize - bytesDownloaded) >> 10;
			long currentKB			 = (SelectedDataSize - SelectedItemDownloadSize + bytesDownloaded) >> 10;
			long unselectedKB		 = UnselectedDataSize >> 10;
			long freeKB				 = TotalFreeSpaceSize >> 10;
			long downloadKB			 = SelectedItemDownloadSize >> 10;

			// The legend cover shows when nothing is stored locally.
			bool hasNoLocalData		 = currentKB + unselectedKB <= 0;
			_legendCover.Visible	 = hasNoLocalData;

			long totalKB			 = selectedKB + unselectedKB + freeKB;
			int barWidth			 = _picMap.Width - 20;
			if (Constants.IsCompactLayout && Constants.IsPortraitMode)
			{
				barWidth -= 150;
			}

			// Bar widths are proportional to the KB totals: with barWidth 456, 6 units local, 2 to
			// download, 1 unselected and 11 free out of 20, the widths are 136, 45, 22 and 250.
			int currentWidth		 = (int)(barWidth * currentKB / totalKB);
			int downloadWidth		 = (int)(barWidth * downloadKB / totalKB);
			int unselectedWidth		 = (int)(barWidth * unselectedKB / totalKB);
			int freeWidth			 = (int)(barWidth * freeKB / totalKB);

			// When the parts overflow the bar, free space is dropped first; if local plus download
			// alone fill it, unselected is dropped too and the download part takes the rest.
			if (currentWidth + downloadWidth + unselectedWidth >= barWidth)
			{
				freeWidth = 0;
				if (currentWidth + downloadWidth >= barWidth)
				{
					unselectedWidth	 = 0;
					downloadWidth	 = barWidth - currentWidth;
				}
				else
				{
					unselectedWidth = barWidth - (currentWidth + downloadWidth);
				}
			}

			// At least 1 px for more than 10000 bytes of unselected data, so the delete controls
			// stay visible.
			if (unselectedWidth == 0 && UnselectedDataSize > 10000)
			{
				unselectedWidth = 1;
			}

			if (freeWidth <= 0)
			{
				freeWidth = 0;
			}

			_selectedDataBar.Width				 = currentWidth;
			_selectedDataBar.ManualText			 = " ";
			// Bars are laid end to end: local, to download, unselected, free.
			_newSelectedDataBar.Left			 = _selectedDataBar.Left + _selectedDataBar.Width;
			_newSelectedDataBar.Width			 = downloadWidth;
			_newSelectedDataBar.ManualText		 = " ";
			_unselectedDataBar.Left				 = _newSelectedDataBar.Left + _newSelectedDataBar.Width;
			_unselectedDataBar.Width			 = unselectedWidth;
			_unselectedDataBar.ManualText		 = " ";
			_freeSpaceBar.Left					 = _unselectedDataBar.Left + _unselectedDataBar.Width;
			_freeSpaceBar.Width					 = freeWidth;
			_freeSpaceBar.ManualText			 = " ";

			_bytesLeftToDownload				 = SelectedItemDownloadSize - bytesDownloaded;
			string downloadSizeText				 = _GetSizeString(_bytesLeftToDownload);
			_labSelectedItemNum.Text			 = "Selected Download Size = " + downloadSizeText;

			// Once nothing needs downloading the quit label becomes Close and the completion file
			// is written.
			if (SelectedItemDownloadSize <= 0 && ButtonCancel.Text.Contains("Quit"))
			{
				ButtonCancel.Text = "Close";
				Updater.CreateCompletionFile();
			}

			_ConfigureBtnCancel();
			_btnBackToMap.Enabled = CurrentState.App.AreDatabasesValid();

			_labSelectedData.Text	 = "(" + _GetSizeString(SelectedDataSize) + ")";
			_labUnselectedData.Text	 = "(" + _GetSizeString(UnselectedDataSize) + ")";
			_labFreeSpace.Text		 = "(" + _GetSizeString(TotalFreeSpaceSize) + ")";

			// No free space turns the free label into a red warning on a pale yellow background;
			// otherwise it matches the selected-data label.
			if (freeKB <= 0)
			{
				_labFreeSpace.TextColor			 = iColors.Red_Dark;
				_labFreeSpace.Font				 = iFonts.Tahoma16Bold;
				_labFreeSpace.BackgroundBrush	 = iBrushes.Yellow_Pale;
				_labFreeSpace.BorderPen			 = iPens.Black;
			}
			else
			{
				_labFreeSpace.TextColor			 = _labSelectedData.TextColor;
				_labFreeSpace.Font				 = _labSelectedData.BaseFont;
				_labFreeSpace.BackgroundBrush	 = null;
				_labFreeSpace.BorderPen			 = null;
			}

			_btnUpdateNow.Enabled		 = true;
			_ToggleUIEnable();
			_btnUpdateNow.Text			 = "Begin Download\n(" + downloadSizeText + ")";
			// Begin Download is enabled when there is something to download, or when
			// _ToggleUIEnable has disabled Cancel.
			_btnUpdateNow.Enabled		 = SelectedItemDownloadSize > 0 || !ButtonCancel.Enabled;
			ButtonCancel.Highlighted	 = !_btnUpdateNow.Enabled;

			if (_isFirstShow)
			{
				_isFirstShow = false;
				// On the first refresh after an update reminder, an up-to-date selection records
				// the update and tells the user nothing is needed.
				if (CurrentState.App.WasUpdateReminderIssued && !_btnUpdateNow.Enabled)
				{
					CurrentState.App.WasUpdateReminderIssued = false;
					_RecordUpdateNow();
					iMessageBox.ShowModal(this, "It appears that your data is all up-to-date.  Just tap 'Cancel' to close the update form.", "No Update Required", iMessageBox.Buttons.OK);
				}
			}
		}

		/// <summary>
		/// Formats a signed byte count: under 1024 in bytes; under 1000 KB in KB; under 20 MiB as
		/// MB with one decimal (5 MiB gives "5 MB"); under 1000 MiB as whole MB; under 20 GiB as GB
		/// with one decimal; 99 GiB and above as "100+ GB" without a sign.
		/// </summary>
		private string _GetSizeString(long bytes)
		{
			if (bytes < 1024 && bytes > -1024)
			{
				return bytes.ToString() + " bytes";
			}

			string sign	 = bytes < 0 ? "-" : "";
			int kb		 = (int)(bytes >> 10);
			kb			 = Math.Abs(kb);

			if (kb < 1000)
			{
				return sign + kb.ToString() + " KB";
			}

			if (kb < 20480)
			{
				double mb = Math.Round(kb / 1024.0, 1);
				return sign + mb.ToString() + " MB";
			}

			if (kb < 1024000)
			{
				return sign + (kb >> 10).ToString() + " MB";
			}

			if (kb < 20971520)
			{
				double gb = Math.Round(kb / 1048576.0, 1);
				return sign + gb.ToString() + " GB";
			}

			if ((kb >> 20) >= 99)
			{
				return "100+ GB";
			}

			return sign + (kb >> 20).ToString() + " GB";
		}

		#endregion /// Progress UI /////////////////////////////////////////////////

		#region State colors ////////////////////////////////////////////////////

		/// <summary>
		/// Picks the fill for a state: clear when deselected; for selected states, the up-to-date
		/// color when no flags are set, the update color when NotCurrentUpToDate is set, and the
		/// preview color otherwise.
		/// </summary>
		private void ToggleStateColor(StateDef state, bool isSelected, bool refreshScreen)
		{
			if (state == null)
			{
				return;
			}

			Color drawColor = _colorClear;
			if (isSelected)
			{
				if (state.DataState == MapDataStates.None)
				{
					drawColor = _colorCurrent;
				}
				else if ((state.DataState & MapDataStates.NotCurrentUpToDate) != 0)
				{
					drawColor = _colorCurrentUpdateAvailable;
				}
				else
				{
					drawColor = _colorPreviewUpdateAvailable;
				}
			}

			_ToggleStateColor(state, drawColor, isSelected, refreshScreen);
		}

		/// <summary>
		/// Skips the paint when the state already has that color; moving from one fill color to
		/// another first restores the background, then paints the new color.
		/// </summary>
		private void _ToggleStateColor(StateDef state, Color drawColor, bool isSelected, bool refreshScreen)
		{
			if (_backGroundImg == null)
			{
				return;
			}

			Color currentColor = _stateColors[state.Code.Index];
			if (drawColor == currentColor)
			{
				return;
			}

			if (currentColor != _colorClear && drawColor != _colorClear)
			{
				_ToggleStateColor(state, _colorClear, false, false);
			}

			_stateColors[state.Code.Index] = drawColor;
			__ToggleStateColor(state.Code, state.MaskColor, state.BoundingBox.ToRectangle(), drawColor, isSelected, refreshScreen);
		}

		/// <summary>
		/// Paints one state into the picture directly in memory: every pixel in the state's
		/// bounding box whose mask pixel equals the state's mask color is either restored from the
		/// background (deselect) or recolored (select). Map gray pixels are left alone, bright
		/// pixels get the flat fill, mid pixels are blended and darkened, and dark pixels are
		/// darkened.
		/// </summary>
		private unsafe void __ToggleStateColor(StateCode stateCode, Color maskColor, Rectangle stateBox, Color drawColor, bool isSelected, bool refreshScreen)
		{
			if (stateBox.Width == 0 || stateBox.Height == 0)
			{
				return;
			}

			// Packs colors with red in the low byte and blue in bits 16 to 23, the int layout used
			// to compare and write these pixels.
			int drawPixel	 = (int)(0xFF000000L | (long)(drawColor.B << 16) | (long)(drawColor.G << 8) | drawColor.R);
			int maskPixel	 = (int)(0xFF000000L | (long)(maskColor.B << 16) | (long)(maskColor.G << 8) | maskColor.R);

			BitmapData maskData		 = null;
			BitmapData backData		 = null;
			BitmapData picData		 = null;
			try
			{
				int width			 = _backGroundImg.Width;
				Rectangle fullRect	 = new Rectangle(0, 0, width, _backGroundImg.Height);

				maskData	 = _maskImg.LockBits(fullRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
				backData	 = _backGroundImg.LockBits(fullRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, Bitmaps.PixelFormat);
				picData		 = _picMap.Image.LockBits(fullRect, System.Drawing.Imaging.ImageLockMode.ReadWrite, Bitmaps.PixelFormat);

				int* backPixels	 = (int*)backData.Scan0.ToPointer();
				int* maskPixels	 = (int*)maskData.Scan0.ToPointer();
				int* picPixels	 = (int*)picData.Scan0.ToPointer();

				ImageUtility.Color565 mapGray = ImageUtility.Color565.FromColor(Color.FromArgb(188, 188, 188));

				for (int y = stateBox.Top; y <= stateBox.Bottom; y++)
				{
					// Starts one before the left edge because the index is incremented before use,
					// covering Left through Right inclusive.
					int idx = y * width + stateBox.Left - 1;
					for (int x = stateBox.Right - stateBox.Left; x >= 0; x--)
					{
						idx++;
						if (maskPixels[idx] != maskPixel)
						{
							continue;
						}

						int backPixel = backPixels[idx];
						if (!isSelected)
						{
							picPixels[idx] = backPixel;
							continue;
						}

						ImageUtility.Color565 c = ImageUtility.Color565.FromARGB(backPixel);
						if (c.Value == mapGray.Value)
						{
							continue;
						}

						// Brightness from the 565 channels with green halved; 75 and above gets
						// the flat fill, 43 to 74 a blend, lower values are darkened.
						int brightness = c.R + (c.G >> 1) + c.B;
						if (brightness >= 43)
						{
							if (brightness >= 75)
							{
								picPixels[idx] = drawPixel;
							}
							else
							{
								// Averages each channel with the fill color, then scales by
								// 100/120.
								int r = 100 * ((2 * c.r + 2 * drawColor.R) >> 2) / 120;
								int g = 100 * ((2 * c.g + 2 * drawColor.G) >> 2) / 120;
								int b = 100 * ((2 * c.b + 2 * drawColor.B) >> 2) / 120;
								Android.Graphics.Color blended = new Android.Graphics.Color((byte)r, (byte)g, (byte)b);
								picPixels[idx] = blended.ToArgb();
							}
						}
						else
						{
							// Dark pixels such as lines and text keep their hue at two thirds
							// brightness, e.g. 90 becomes 60.
							int r = 100 * c.r / 150;
							int g = 100 * c.g / 150;
							int b = 100 * c.b / 150;
							Android.Graphics.Color darkened = new Android.Graphics.Color((byte)r, (byte)g, (byte)b);
							picPixels[idx] = darkened.ToArgb();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("_ToggleStateColor() - failed: {0}, {1}, {2}", stateCode, _backGroundImg, ex);
			}
			finally
			{
				// All three bitmaps are unlocked even when painting throws.
				if (maskData != null)
				{
					_maskImg.UnlockBits(maskData);
				}
				if (backData != null)
				{
					_backGroundImg.UnlockBits(backData);
				}
				if (picData != null)
				{
					_picMap.Image.UnlockBits(picData);
				}
			}

			if (refreshScreen)
			{
				RefreshMap();
			}
		}

		/// <summary>
		/// Recomputes sizes, bars and state colors, then redraws the form; called after nearly
		/// every selection change.
		/// </summary>
		public void RefreshMap()
		{
			_UpdateComponentUI();
			DrawnPanel.Draw("refresh");
		}

		/// <summary>
		/// Once per process, selects the states whose area contains the GPS position when no state
		/// is selected yet, then saves and refreshes. The flag is set before the GPS check, so a
		/// call without a fix still uses up the one attempt.
		/// </summary>
		public void SelectCurrentStateIfNothingSelected()
		{
			if (s_CalledSelectCurrentStateIfNothingSelected)
			{
				return;
			}
			s_CalledSelectCurrentStateIfNothingSelected = true;

			if (GPS.Instance == null || !GPS.Instance.HasReceivedGpsUpdate)
			{
				return;
			}

			if (_stateManifest == null)
			{
				return;
			}

			int numStates = StateCode.GetStates().Count;
			for (int i = 0; i < numStates; i++)
			{
				if (_stateManifest.StateDefs[i].IsSelected)
				{
					return;
				}
			}

			Coordinate location = GPS.CurrentLocation;
			if (location.IsValid)
			{
				for (int i = 0; i < numStates; i++)
				{
					StateDef def = _stateManifest.StateDefs[i];
					if (def.PtInRect(location))
					{
						_stateManifest.SetStateSelect(true, def.Code);
					}

					if (def.IsSelected)
					{
						ToggleStateColor(def, true, false);
					}
				}
			}

			SaveSelections();
			RefreshMap();
		}

		#endregion /// State colors ////////////////////////////////////////////////

		#region Change storage location /////////////////////////////////////////

		/// <summary>
		/// Modal list of storage mounts as radio buttons with the current one preselected. Apply
		/// becomes available only for a different mount; after confirmation and a space check the
		/// data mount is moved and the application restarts.
		/// </summary>
		internal class ChangeStorageForm : iForm
		{
			public DiskMount SelectedMount
			{
				get { return _options.SelectedButton.Tag as DiskMount; }
			}

			private ScrollableListBox<DiskMount>		 _lstMounts;
			public iButton						BtnApply;
			public iRadioButton.ButtonSet		_options;

			public ChangeStorageForm(IForm owner)
				: base(null, "ChangeStorageLocation")
			{
				OnConstruct();
				Owner					 = owner;
			}

			private void OnConstruct()
			{
				ConfigureMoveableDialog(0, 0, 480, 460, "Select Storage Location");

				_options = iRadioButton.CreateSet("StorageLocationOptions");
				_options.SelectionChanged += _optionChanged;

				int tx = 20;
				int ty = _titleBar.Bottom + 10;

				int w = Width - 2 * tx;

				iRadioButton selectedOption = null;
				foreach (DiskMount m in DiskMountManager.AvailableMounts)
				{
					// Each option shows the mount's name and size text on two lines and carries
					// the mount in its Tag.
					iRadioButton btn		 = new iRadioButton(_options, m.DisplayName + "\n" + m.DisplaySize, new Rectangle(tx, ty, w, 80));

					if (m == DiskMountManager.CurrentDataMount)
					{
						// current mount
						selectedOption = btn;
					}

					btn.TextLineSpacing = 0.93f;
					btn.Tag = m;

					AddControl(btn);
					ty = btn.Bottom + 10;
				}

				ty = ty + 15;

				int bw = (Width - 3 * tx) / 2;

				AddButton("Cancel", tx, ty, bw, BtnCancel_Click);
				BtnApply = AddButton("Apply", 2 * tx + bw, ty, bw, BtnSelect_Click);

				// Apply starts disabled; _optionChanged enables it only when a different mount is
				// picked.
				BtnApply.Enabled = false;

				int l = BtnApply.Right;

				_options.SelectedButton = selectedOption;


				ty = BtnApply.Bottom + 20;

				// Centers the dialog on screen, its height ending 20 px below the buttons.
				int borderX = (Constants.Width - Width) / 2;
				int borderY = (Constants.Height - ty) / 2;
				SetFrame(borderX, borderY, Width, ty);

				_OnConstruct();
			}

			/// <summary>
			/// Apply is usable only when the picked mount differs from the current one.
			/// </summary>
			private void _optionChanged(iRadioButton rb)
			{
				DiskMount m = SelectedMount;
				BtnApply.Enabled = (m != DiskMountManager.CurrentDataMount);
			}

			private void BtnSelect_Click(iControl ctrl, Point mouseLoc)
			{
				_HandleSelect();
			}

			private void BtnCancel_Click(iControl ctrl, Point mouseLoc)
			{
				iDialogResult = iDialogResult.Cancel;
				Close();
			}

			protected override bool _OnShowing()
			{
				try
				{
					CurrentState.AppForm.CenterChildForm(this);
				}
				catch (Exception ex)
				{
					Log.ErrorLimited("ChangeStorageLocation.OnShowing() - exception: {0}", ex);
				}
				return base._OnShowing();
			}

			private void _HandleSelect()
			{
				DiskMount currMount = DiskMountManager.CurrentDataMount;
				DiskMount newMount = SelectedMount;

				iMessageBox.HighlightButtonIndex = 2;
				if (iMessageBox.ShowModal(null, "You have selected to change the iFly data storage location from '" + currMount.DisplayName + "' to '" + newMount.DisplayName + "'.\n\nTap 'OK' to confirm this change.", "Change Storage Location - Confirmation", iMessageBox.Buttons.OKCancel) == iDialogResult.Cancel)
				{
					return;
				}

				// Same rule as the in-form check: refused only when the selected data (in MB)
				// exceeds the target's free MB and the target has no data folder yet.
				if (((int)(DataUpdateForm.Instance.SelectedDataSize >> 20)) > newMount.GetFreeSpaceMB() && newMount.DoesDataPathExist == false)
				{
					iMessageBox.ShowModal(null, "There is not enough space " + newMount.BriefDescription + " to store your data.  You must free up more space before you can change to this data location.\n\nOperation Cancelled.", "Not Enough Space");
					return;
				}

				iMessageBox.HighlightButtonIndex = 2;

				if (iMessageBox.ShowModal(null, "Changing data location requires iFly to restart, and the data will then be transferred to the new location upon startup.  This data transfer will take anywhere from 2 minutes to 30 minutes, depending upon the amount of data you have already downloaded." + "\n\nTap 'OK' to shutdown iFly and begin this transfer upon restart, or 'Cancel' to keep your data storage location unchanged.", "Restart iFly and Begin Transfer - Confirmation", iMessageBox.Buttons.OKCancel) == iDialogResult.Cancel)
				{
					return;
				}

				// A successful move restarts the application so the data can be transferred on
				// startup; a failure is reported and the dialog closes.
				if (DiskMountManager.MoveMount(newMount))
				{
					Platform.Instance.RestartApplication();
				}
				else
				{
					iMessageBox.ShowModal(null, "Attempt to switch data location failed.", "Mount Switch Failed");
				}

				iDialogResult = iDialogResult.OK;
				Close();
			}
		}

		#endregion /// Change storage location /////////////////////////////////////////


		#region AdvancedPanelForm - for compact layout /////////////////////////

		/// <summary>
		/// Full-screen form for the compact layout that hosts an AdvancedPanel inside a scrollable
		/// panel.
		/// </summary>
		internal class AdvancedPanelForm : iForm
		{
			private iForm _owner;
			AdvancedPanel _panel;

			public AdvancedPanelForm(iForm owner)
				: base(false)
			{
				_owner = owner;
				OnConstruct();
			}

			private void OnConstruct()
			{
				SetFullSizeFrame(0);
				TitlebarText = "Data Update - Advanced Option";

				MainScrollPanel = new ScrollablePanel(this, 0, TitlebarHeight + 2, Width + 42, Height - TitlebarHeight - 3, true, false);
				MainScrollPanel.BackColor = DrawnPanel.BackColor;
				Rectangle area = new Rectangle(0, 0, Width - 2, 1);
				// The panel gets a 1 px tall area and this form's scroll panel as context, so it
				// adds its controls to the scroll panel and sets its own height; its Back button
				// finds this form through the scroll panel's ParentContext.
				_panel = new AdvancedPanel(area, iBrushes.Gray_Dark, MainScrollPanel);

				_OnConstruct();
			}
		}

		#endregion /// AdvancedPanelForm - for compact layout /////////////////////////
	}
}
