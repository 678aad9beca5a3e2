/*
 * Lets the user pick which categories of server folders to download from another registered
 * device, or to upload from this device, and runs that transfer on a background thread. The static
 * ShowDeviceMenu is the entry point. It checks for a paid subscription, fetches the user's device
 * list and builds a popup menu of devices sorted newest sync first, with an optional upload item.
 * Menu choices go through ShowForm, which builds the dialog. The action button hands off to
 * _DoSynchNow on a new thread, which attaches to DeviceSynch's static events and calls download or
 * upload. The completion event schedules _OnDoneSyching, which closes the form and then shows
 * result dialogs, excess-file prompts or an application restart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime;
using lorriRo.Controls;
using lorriRo.Updating;
using static lorriRo.Updating.DeviceSynch;
using lorriRo.Licensing;

namespace lorriRo.Forms
{
    /// <summary>
    /// Its lifetime is tracked through the static Instance property: ShowForm creates one per call,
    /// and the constructor and ShowForm both point Instance at the new object.
    /// </summary>
    internal class SelectSyncFoldersForm : iForm
    {
        #region - variables -
        /// <summary>
        /// Set once in the constructor. When true, the Main, Instruments and Trails boxes may start
        /// checked, and after a download it suppresses the incompatible-layouts notice.
        /// </summary>
        bool _isLocalDeviceID;                                                                              // whether the local deviceID is selected...

        /// <summary>
        /// The device whose files are downloaded, or the local device ID when uploading, because
        /// _UploadFiles passes it; its model name also goes into the download caption.
        /// </summary>
        string _deviceID;
        /// <summary>
        /// Chooses the caption, the action button text, which checkboxes appear, which DeviceSynch
        /// call runs and which result messages are shown.
        /// </summary>
        bool _isDownloading;                                                                               // else is uploading...

        /// <summary>
        /// Shown in place of MainScrollPanel while a sync runs; the label below it is rewritten by
        /// every progress event.
        /// </summary>
        iPanel _pnlUpdates;
        iLabel _updateText;

        /// <summary>
        /// The sync reads checkbox state through _checkBoxes and each box's Tag, not through these
        /// individual fields.
        /// </summary>
        iCheckBox _chkMain, _chkInstr, _chkSketches, _chkCWP, _chkACP, _chkChecklists, _chkPlans, _chkTrails, _chkFiled, _chkLogs;
        iButton _btnCancel, _btnAction, _btnHelp;

        /// <summary>
        /// Guards against starting a second sync and makes Cancel request an abort instead of
        /// closing; the completion handler clears it.
        /// </summary>
        bool _isSynching;
        /// <summary>
        /// Records the first Abort press, so a second press closes the form, and switches the
        /// result wording to "Aborted" and "Some of your".
        /// </summary>
        bool _wasAborted;
        /// <summary>
        /// Written by the background thread and read after completion; it stays false if the
        /// transfer throws.
        /// </summary>
        bool _isSyncSuccess;

        /// <summary>
        /// Every checkbox added by _AddCheckBox, in display order; _DoSynchNow walks this list to
        /// build _paths.
        /// </summary>
        List<iCheckBox> _checkBoxes = new List<iCheckBox>();
        /// <summary>
        /// Filled during an upload by the excess-files event, keyed by server folder;
        /// Dictionary.Add throws if the same folder is reported twice in one run.
        /// </summary>
        Dictionary<ServerPath, List<UserManifest.ManifestFileEntry>> _excessFiles = new Dictionary<ServerPath, List<UserManifest.ManifestFileEntry>>();
        /// <summary>
        /// The server folders chosen for the current run, rebuilt at the start of each sync and
        /// read again afterwards to pick the result messages.
        /// </summary>
        List<ServerPath> _paths = new List<ServerPath>(8);
        #endregion

        #region - construction and disposal -
        /// <summary>
        /// Instance is set here before the controls are built, and ShowForm then assigns the same
        /// object to it.
        /// </summary>
        public SelectSyncFoldersForm(iForm parent, string devID, bool isDownloading)
            : base(parent, false)
        {
            Instance = this;
            _deviceID = devID;
            _isLocalDeviceID = (devID == DeviceInfo.GetLocalDeviceID());        // whether the local deviceID is selected...
            _isDownloading = isDownloading;
            // Builds every control, so it must run after _deviceID and _isDownloading are set
            // above.
            this.OnConstruct();
        }

        /// <summary>
        /// Clears Instance only while it still refers to this form, so closing an older form never
        /// clears a newer one.
        /// </summary>
        protected override void _OnClosed()
        {
            if (Instance == this)
                Instance = null;

            base._OnClosed();
        }

        /// <summary>
        /// Lays out a 480x480 dialog centred on the screen: an instruction label, a 315-pixel
        /// scrollable list of category checkboxes, a hidden progress panel in the same spot, and
        /// three buttons along the bottom.
        /// </summary>
        void OnConstruct()
        {
            string deviceName = DeviceInfo.GetDeviceModelWithID(_deviceID);

            int width = 480;
            int height = 480;
            // Centring example: on a screen 1280 wide, left = (1280 - 480) / 2 = 400.
            int left = (Constants.Width - width) / 2;
            int top = (Constants.Height - height) / 2;

            // The title bar is shrunk by 12 pixels before the dialog is configured.
            TitlebarHeight -= 12;
            string caption;
            if (_isDownloading) caption = "Sync from '" + deviceName + "'";
            else caption = "Upload Local Files to Server";
            this.ConfigureMoveableDialog(left, top, width, height, caption);

            int pad = 10;
            int x = pad;
            int y = this._titleBar.Bottom;
            // The usable inner width: with a width of 480 and a pad of 10, it is 460 pixels.
            int instX = Width - 2 * pad;
            iFont instFont = iFonts.Tahoma12;

            string txt;
            if (_isDownloading) txt = "Select the types of data to copy from the selected device(above) to your current device.";
            else txt = "Select the types of data to upload from your current device to the iFly Server.";
            // AddControl returns the added control, so its Bottom gives the next free y, 4 pixels
            // below the label.
            y = AddControl(new iLabel(txt, new Rectangle(x, y, instX, 60), 0, instFont)).Bottom + 4;

            int lineHeight = 42;

            iBrush bkBrush = CurrentState.IsNightMode ? iBrushes.Gray_Dark : iBrushes.Gray_Light;

            int scrollHeight = 315;
            // MainScrollPanel holds the checkboxes; the plain panel added on the next line, with
            // the same rectangle, supplies the background and border.
            MainScrollPanel = new ScrollablePanel(this, x, y, instX, scrollHeight, true, true);
            AddControl(new iPanel(new Rectangle(x, y, instX - 2, scrollHeight), bkBrush)).BorderPen = iPens.Black_Width2;

            // Has the same rectangle as the scroll area and stays hidden until _DoSynch swaps it
            // in for MainScrollPanel.
            _pnlUpdates = AddControl(new iPanel(new Rectangle(x, y, instX, scrollHeight), bkBrush));
            _pnlUpdates.BorderPen = iPens.Black_Width2;
            _pnlUpdates.Visible = false;
            _pnlUpdates.AddControl(new iLabel("File Sync in progress.   Please wait...", new Rectangle(10, 10, 460, 40), 0, instFont));
            _updateText = _pnlUpdates.AddControl(new iLabel("...", new Rectangle(10, 70, 460, 60), 0, instFont));

            // Main, Instruments and Trails start checked only when the chosen device is this one;
            // the first five categories always start checked.
            bool checkAll = _isLocalDeviceID;

            // y restarts at 2 because the checkboxes are placed inside MainScrollPanel, in its
            // coordinates.
            y = 2;
            _chkPlans = this._AddCheckBox(ServerPath.Plans, true, x, ref y, lineHeight);                   
            _chkCWP = _AddCheckBox(ServerPath.CustomWaypoints, true, x, ref y, lineHeight);                 
            _chkACP = _AddCheckBox(ServerPath.Aircrafts, true, x, ref y, lineHeight);                       
            _chkChecklists = _AddCheckBox(ServerPath.Checklists, true, x, ref y, lineHeight);              
            _chkSketches = _AddCheckBox(ServerPath.Sketches, true, x, ref y, lineHeight);                   
            _chkMain = this._AddCheckBox(ServerPath.Main, checkAll, x, ref y, lineHeight);                 
            _chkInstr = _AddCheckBox(ServerPath.Instruments, checkAll, x, ref y, lineHeight);              
            // Trails starts unchecked for every download, even one from this device.
            _chkTrails = _AddCheckBox(ServerPath.Trails, checkAll && !_isDownloading, x, ref y, lineHeight);          

            // Logs is offered only when uploading, and it always starts unchecked.
            if (!_isDownloading)
                _chkLogs = _AddCheckBox(ServerPath.Logs, false, x, ref y, lineHeight);                        

            iControl.SetFontDependencies(_chkMain, _chkInstr, _chkPlans, _chkCWP, _chkACP, _chkChecklists, _chkSketches,
                _chkTrails, _chkFiled, _chkLogs);

            // Places the buttons 4 pixels above the dialog's bottom edge.
            y = Height - 4 - iButton.StandardHeight;

            // Three equal buttons with 10-pixel gaps: (480 - 50) / 3 = 143 pixels each, placed at
            // x = 10, 163 and 316; the action button gets one more pad and is 153 wide.
            int buttonWidth = (Width - 5 * pad) / 3;
            this._btnHelp = AddButton("Help", x, y, buttonWidth, BtnHelp_Click);
            this._btnCancel = AddButton("Cancel", x + buttonWidth + 10, y, buttonWidth, BtnCancel_Click);
            string actionText = _isDownloading ? "Download" : "Upload";
            this._btnAction = AddButton(actionText, x + 2 * (buttonWidth + 10), y, buttonWidth + pad, BtnSync_Click);
            _btnAction.Highlighted = true;

            iControl.SetFontDependencies(this._btnHelp, this._btnCancel, this._btnAction);
            // Base construction runs last, after every control exists.
            base._OnConstruct();
        }

        /// <summary>
        /// Adds a checkbox titled with the folder's display name and stores the ServerPath in Tag
        /// for _DoSynchNow to read. It then advances y by the row height plus 3, so 42-pixel rows
        /// sit at y = 2, 47, 92 and so on.
        /// </summary>
        iCheckBox _AddCheckBox(ServerPath srvPath, bool defaultChecked, int x, ref int y, int height)
        {
            string title = GetServerPathName(srvPath);

            // The width leaves a margin of x pixels on each side inside the scroll panel.
            iCheckBox chkbox = this.MainScrollPanel.AddControl(
                new iCheckBox(title, new Rectangle(x, y, this.MainScrollPanel.Width - 2 * x, height)));

            chkbox.Checked = defaultChecked;
            chkbox.Tag = srvPath;
            y = chkbox.Bottom + 3;
            this._checkBoxes.Add(chkbox);
            return chkbox;
        }
        #endregion

        #region - event handling -

        void BtnHelp_Click(iControl button, Point clickpoint)
        {
            _ShowHelp();
        }

        /// <summary>
        /// Any exception while building or showing the help text is logged and not passed on.
        /// </summary>
        void _ShowHelp()
        {
            try
            {
                StringBuilder text = new StringBuilder(4000);

                text.Append("This form permits you to synchronize this device to another one of your devices associated with your iFly account.  Any files that you upload can then be downloaded to your other devices, to put them in sync.\n\n" +
                    "Note, when downloading and there is overlap, your local files may be OVERWRITTEN by those from the other device, making them the same.\n\n" +
                    "The primary purpose of this 'Sync Device' feature is to enable you to keep your devices synchronized more easily, and also to restore your data and settings in case you get a new device or need to reinstall iFly on a device.\n\n" +
                    "Note that the first three folders below ('Main User Settings', 'Flight Plans' and 'Custom Waypoints') are automatically uploaded to the iFly server when you are connected to the internet as a part of weather updates.  It is not necessary for you to upload these folders manually.\n\n" +

                    "The 'Main User Settings' folder includes the following: \n" +
                    "   - Base User Settings (100% OVERWRITTEN)\n" +
                    "   - Aircraft Profiles (100% OVERWRITTEN, not collated)\n\n" +
                    "Note, that '100% OVERWRITTEN' means that on the device being synched-to, the settings will be lost entirely, replaced by those from the device you are synching from.\n\n" +

                    "The 'Flight Plans' folder contains all of your flight plans (OVERWRITTEN for flight plans with same name).\n\n" +

                    "The 'Custom Waypoints' folder contains all of your custom waypoints, groupings, and icons (OVERWRITTEN for each icon or group with same name).\n\n" +

                    "The 'Instrument Layouts' folder contains all of your instrument layouts (100% OVERWRITTEN, with exception). " +
                    "Note that there are five(5) configurations for Instrument Layout based upon your screen resolution and orientation. If two devices don't have same screen resolution and orientation, " +
                    "then these layouts will be ignored, not overwritten. For example, if you sync between a Tablet and a Phone, the layouts will *not* be synced. But if you sync between two " +
                    "near-equivalent Tablets in Portrait mode, then these layouts will most likely be synced.\n\n" +

                    "The 'Flight Trails' folder contains all of your flight trails history.\n\n" +

                    "The 'Filed Flight Records' folder includes all of the records created from Leidos Flight Service when filing Flight Plans including the Briefings.\n\n" +

                    "The 'Debug Logs' folder contains all logs used by Bluefield Avionics tech support to help diagnose any issues that you might have experienced.\n\n" +

                    "Note that after you sync your device from another device, iFly will then shutdown, and require you to re-launch iFly to complete the sync'ing process.");

                // Upload mode appends one more paragraph about debug and raw log files.
                if (!_isDownloading)
                    text.Append("\n\nThe 'Debug Logs' folder contains debug logs used by Bluefield Avionics technical staff to analyze any issues that you might have experienced, and also includes the ADS-B raw log files, if you created any of these.");

                iMessageBox.ShowModal(this, text.ToString(), "Device Sync - Help", iMessageBox.Buttons.OK);
            }
            catch (Exception ex)
            {
                Log.ErrorLimited("InstrumentConfig.EventHandler() - exception: {0}", ex);
            }
        }

        void BtnSync_Click(iControl button, Point clickpoint)
        {
            this._DoSynch();
        }
        #endregion

        #region - performing the synch -
        /// <summary>
        /// Runs on the caller's thread. It switches the dialog into progress mode (hides Help and
        /// the action button, turns Cancel into Abort, swaps the panels), redraws, and then starts
        /// _DoSynchNow on a new thread.
        /// </summary>
        void _DoSynch()
        {
            if (this._isSynching) return;           // in this method, we disallow double-processing...
            // Stays true until SyncCompletedEvent clears it; while it is true, Cancel requests an
            // abort instead of closing.
            this._isSynching = true;

            this._btnHelp.Visible = false;
            this._btnAction.Visible = false;
            this._btnCancel.Text = "Abort";
            this.MainScrollPanel.Visible = false;
            this._pnlUpdates.Visible = true;
            DrawnPanel.Draw("SyncStarting");
            // The thread is neither kept nor joined; completion reaches the form only through
            // DeviceSynch.SyncCompletedEvent.
            Thread thr = new Thread(this._DoSynchNow);
            thr.Start();
        }

        /// <summary>
        /// Background worker: builds _paths from the checked boxes, attaches to the DeviceSynch
        /// events, runs the download or upload, stores the outcome in _isSyncSuccess, and always
        /// detaches in finally.
        /// </summary>
        void _DoSynchNow()
        {
            Log.Info("DoSyncNow() called...");

            this._isSyncSuccess = false;

            this._paths.Clear();
            foreach (iCheckBox box in this._checkBoxes)
                if (box.Checked)
                {
                    ServerPath path = (ServerPath)box.Tag;
                    this._paths.Add(path);
                    // Checking Flight Plans also adds Filed, FiledHistory and WBRecords, so
                    // checking Plans and Sketches yields five paths; none of these three gets a
                    // box of its own.
                    if (path == ServerPath.Plans)
                    {
                        this._paths.Add(ServerPath.Filed);
                        this._paths.Add(ServerPath.FiledHistory);
                        this._paths.Add(ServerPath.WBRecords);
                    }
                }

            try
            {
                // Handlers are attached before the transfer begins, so progress and completion
                // raised during it reach this form.
                DeviceSynch.SyncCompletedEvent += this.DeviceSynch_SyncCompletedEvent;
                DeviceSynch.SyncUpdateEvent += this.DeviceSynch_SyncUpdateEvent;
                if (this._isDownloading)
                {
                    // Saving stays off unless the finally block below turns it back on after a
                    // failed download. A successful download ends in RestartApplication, so settings
                    // kept in memory should not be written over the downloaded files before then.
                    Application.Settings.IsSavingDisabled = true;          // temporarily disable save and autoSave, so synching new settings won't be overwritten

                    // The boolean result becomes _isSyncSuccess, which _OnDoneSyching later
                    // captures.
                    this._isSyncSuccess = DeviceSynch.DownloadDeviceFilesFromServer(this._deviceID, false, this._paths.ToArray());
                }
                else
                {
                    // Drops any excess files left from an earlier upload; the handler attached
                    // next refills the dictionary during this call.
                    this._excessFiles.Clear();
                    // Attached only for uploads; the finally block removes it in both modes, and
                    // removing a delegate that was never added has no effect.
                    DeviceSynch.OnExcessServerFilesOnUpload += this.DeviceSynch_OnExcessServerFilesOnUpload;
                    // uploadCount is not used here; the completion code reads DeviceSynch's
                    // counters instead.
                    this._isSyncSuccess = DeviceSynch.UploadFoldersToServer(false, true, true, out int uploadCount, this._paths.ToArray());
                }
            }
            catch (Exception ex)
            {
                // An exception leaves _isSyncSuccess false, which selects the failure messages.
                Log.Error("DeviceSync() - failed: {0}", ex);
            }
            finally
            {
                // This runs in the finally block, so saving comes back on after a failed download,
                // also when DownloadDeviceFilesFromServer throws; after a successful one it stays
                // off until the restart. On an upload it was never turned off, and this line leaves
                // it as it was.
                if (!(this._isDownloading && this._isSyncSuccess))
                    Application.Settings.IsSavingDisabled = false;                //reenable save and autoSave...

                // Detaching keeps DeviceSynch's static events from holding this form after the
                // run; the completion handler may already have removed itself.
                DeviceSynch.SyncUpdateEvent -= this.DeviceSynch_SyncUpdateEvent;
                DeviceSynch.SyncCompletedEvent -= this.DeviceSynch_SyncCompletedEvent;
                DeviceSynch.OnExcessServerFilesOnUpload -= this.DeviceSynch_OnExcessServerFilesOnUpload;
            }
        }

        /// <summary>
        /// Called during an upload for each server folder that holds files missing locally; they
        /// are only acted on after the form closes.
        /// </summary>
        void DeviceSynch_OnExcessServerFilesOnUpload(ServerPath srvPath, List<UserManifest.ManifestFileEntry> extraFiles)
        {
            _excessFiles.Add(srvPath, extraFiles);
        }

        /// <summary>
        /// Detaches itself first, so it runs at most once per subscription, and returns if no sync
        /// is marked as running. The rest is handed to ExecuteOnNextTick instead of running on the
        /// raising thread.
        /// </summary>
        void DeviceSynch_SyncCompletedEvent()
        {
            DeviceSynch.SyncCompletedEvent -= this.DeviceSynch_SyncCompletedEvent;
            if (!this._isSynching) return;
            this._isSynching = false;
            Platform.Instance.ExecuteOnNextTick(this._OnDoneSyching);
        }

        /// <summary>
        /// Captures the result flags, the owner and the excess-files dictionary before Close. On a
        /// later tick it shows the excess-file prompts, then a message chosen by mode, success and
        /// DeviceSynch's counters.
        /// </summary>
        private void _OnDoneSyching()
        {
            // save these as local vars, as they'll get changed after closed...
            bool isSuccess = this._isSyncSuccess;
            bool wasAborted = this._wasAborted;
            bool wasDownloading = this._isDownloading;
            IForm parent = this.Owner;

            string result = wasAborted ? "Aborted" : "Completed";

            // Refers to the same dictionary, not a copy; it is cleared once the prompts have been
            // shown.
            var localExcessFiles = this._excessFiles;               

            // The form closes before any result dialog, so those dialogs use the captured owner or
            // null as their parent.
            this.Close();
            Platform.Instance.ExecuteOnNextTick(delegate ()
            {
                // Shows one delete prompt per folder that reported extra files.
                if (!this._isDownloading && localExcessFiles.Count > 0)
                {
                    foreach (var kvp in localExcessFiles)
                        _PromptToDeleteExtraFiles(kvp.Key, kvp.Value);
                    localExcessFiles.Clear();
                }

                if (wasDownloading)
                {
                    if (isSuccess)
                    {
                        // Applies only to a download from another device with Instruments
                        // selected: zero replaced layouts means none matched this device, so the
                        // user is told the layouts stayed the same.
                        if (!this._isLocalDeviceID && this._paths.Contains(ServerPath.Instruments) && DeviceSynch.CountInstrumentConfigsReplacedOnDownload == 0)
                        {
                            iMessageBox.ShowModal(parent, "You chose to download Instrument Layouts from another device, but the other device didn't have any instrument "
                               + "layouts that were compatible with this device, and therefore your instrument layouts have remain unchanged.", "Instrument Layouts Unchanged", iMessageBox.Buttons.OK);
                        }

                        // The restart follows as soon as this message is dismissed, whatever
                        // button text is shown.
                        iMessageBox.ShowModal(parent, "Downloading user files from the server requires iFly to Restart.   Tap 'Shutdown iFly' to shutdown the app now, and then you can manually restart iFly after it shuts down.",
                            "Sync " + result + " - Restart Required", iMessageBox.Buttons.OK, "Shutdown iFly");
                        Platform.Instance.RestartApplication();
                    }
                    else
                    {
                        // Failure messages are checked in order: any failed file count first, then
                        // files that already matched, and otherwise nothing found.
                        if (DeviceSynch.DownloadFailCount > 0)
                            iMessageBox.ShowModal(parent, "Device Sync was attempted, but " + DeviceSynch.DownloadFailCount.ToString() + " file(s) failed to download.  There might be a problem with the iFly cloud "
                                + "server, or with your internet connection.  If this persists, please send a bug report to notify us.", "Device Sync - Failed", iMessageBox.Buttons.OK);
                        else if (DeviceSynch.CountDownloadFilesAlreadySynced > 0)
                            iMessageBox.ShowModal(parent, "Device Sync is complete, but no files were changed, because all local files already matched those from the cloud server.",
                                "Device Already Synced", iMessageBox.Buttons.OK);
                        else
                            iMessageBox.ShowModal(parent, "Device Sync is complete, but no files were found to download.", "Device Synced - No Files Found", iMessageBox.Buttons.OK);
                    }
                }
                else
                {
                    if (isSuccess)
                    {
                        // optNote is appended to every successful-upload message, but it is empty
                        // when device syncing is disabled in the settings.
                        string optNote = CurrentState.Settings.IsDeviceSyncingDisabled ? "" : "\n\nNote, that your Flight Plans, Instrument Layouts, and Main Settings "
                            + "are automatically uploaded for you as edits are made, or at frequent intervals; so for these settings, it's not mandatory for you to manually "
                            + "select to 'Upload' this data.  In nearly all cases, this will already have been done for you automatically.";

                        // An aborted upload always gets the "uploaded" message with the "Some of
                        // your" wording, even when the upload count is zero.
                        if (!wasAborted && DeviceSynch.CountUploadFiles == 0)
                        {
                            if (DeviceSynch.CountUploadFilesAlreadySynced > 0)
                                iMessageBox.ShowModal(parent, "There were no local files found to be uploaded, because all selected local files already matched those on the cloud server." + optNote,
                                    "Device Already Synced", iMessageBox.Buttons.OK);
                            else
                                iMessageBox.ShowModal(parent, "There were no local files found to be uploaded to the cloud server." + optNote,
                                    "Device Already Synced", iMessageBox.Buttons.OK);
                        }
                        else
                        {
                            string reservation = wasAborted ? "Some of your" : "Your";
                            iMessageBox.ShowModal(parent, reservation + " local device files have now been uploaded to the server as a back-up.  " +
                                "You may now choose to download these files to another one of your devices using the 'Sync Devices' option." + optNote,
                                "Upload Sync " + result, iMessageBox.Buttons.OK);
                        }
                    }
                    else
                    {
                        // An unsuccessful upload with no folders selected is treated as a hint to
                        // offer turning off automatic uploads.
                        if (this._paths.Count == 0)
                        {
                            if (!CurrentState.Settings.IsDeviceSyncingDisabled)
                            {
                                iMessageBox.HighlightButtonIndex = 2;           // highlight cancel
                                if (iMessageBox.ShowModal(null, "By unchecking all of the Upload boxes, iFly infers that you might want to disable the "
                                    + "auto-upload feature.\n\nDo you want to disable Auto-Uploading of user settings, flight plans, and instrument layouts?\n\n"
                                    + "(You can change your mind later.)", "Disable Auto-Uploading?", iMessageBox.Buttons.YesNo, "Disable Auto-Upload", "Keep Enabled") == iDialogResult.Yes)
                                {
                                    // The choice is saved to the settings at once.
                                    CurrentState.Settings.IsDeviceSyncingDisabled = true;
                                    CurrentState.Settings.Save();
                                    iMessageBox.ShowModal(null, "Auto-Uploading has now been disabled.  If you want to re-enable this in the future, "
                                        + "just select 'Menu => Setup => Sync Devices => Upload' and affirm it at the user prompt.",
                                        "Auto-Uploading Disabled", iMessageBox.Buttons.OK);
                                }
                            }
                            else
                                iMessageBox.ShowModal(null, "Auto-Uploading of user settings, flight plans, and instrument layouts is already disabled.",
                                    "Auto-Uploading Already Disabled", iMessageBox.Buttons.OK);

                        }

                        // With folders selected, the failure prompt offers a bug report, which is
                        // sent on a later tick after this dialog closes.
                        if (this._paths.Count > 0)
                        {
                            iMessageBox.HighlightButtonIndex = 2;           // highlight cancel
                            string bugReportText = "iFly experienced issues uploading your user data to the server for back-up.  " +
                                "If this issue persists, please contact us or send us a bug report to explain the issue.";
                            if (iMessageBox.ShowModal(parent, bugReportText, "Upload Sync Failed",
                                iMessageBox.Buttons.YesNo, "Send Bug Report", "Close") == iDialogResult.Yes)
                            {
                                Platform.Instance.ExecuteOnNextTick(delegate () { UI.Instance.SendBugReport("Sync Upload Failed"); });
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs on whichever thread raises the event. It sets the label text directly and schedules
        /// the redraw with ExecuteOnNextTick; for an upload at 3 of 10 files the label reads
        /// "Uploading to '&lt;folder&gt;': 3 of 10".
        /// </summary>
        void DeviceSynch_SyncUpdateEvent(ServerPath srvPath, int count, int total)
        {
            string txt = this._isDownloading ? "Downloading from '" : "Uploading to '";
            this._updateText.Text = txt + srvPath.ToString() + "': " + count.ToString() + " of " + total.ToString();

            Platform.Instance.ExecuteOnNextTick(delegate () 
            { 
                this.DrawnPanel.Draw("SyncUpdated");
                this.Refresh();
            });
        }

        /// <summary>
        /// Not syncing closes the form. The first press during a sync sets _wasAborted and asks
        /// DeviceSynch to stop, with completion still arriving through the event; a second press
        /// closes the form at once.
        /// </summary>
        void BtnCancel_Click(iControl button, Point clickpoint)
        {
            if (this._isSynching)
            {
                // allow for multiple tries to break free of this form...
                if (this._wasAborted)
                {
                    this.Close();
                    return;
                }

                this._wasAborted = true;
                DeviceSynch.RequestSyncAbort = true;
            }
            else
                this.Close();
        }
        #endregion

        #region - ShowDeviceMenu -
        /// <summary>
        /// The parent saved by ShowDeviceMenu and SyncFromDevice for the menu callbacks, which
        /// receive no form; each later call overwrites it.
        /// </summary>
        static iForm s_ParentForm;

        /// <summary>
        /// Lists the folder's extra server files with their sizes and deletes them all only after
        /// two confirmations.
        /// </summary>
        static void _PromptToDeleteExtraFiles(ServerPath srvPath, List<UserManifest.ManifestFileEntry> extraFiles)
        {
            string name = GetServerPathName(srvPath);

            // Capacity estimate of 1000 characters plus 50 per file; 20 files gives 2000.
            StringBuilder text = new StringBuilder(1000 + (extraFiles.Count * 50));

            text.AppendLine("For the '" + name + "' folder, the iFly server has additional files shown for this device which do not exist on the current device.");
            text.AppendLine();
            text.AppendLine("If you do not delete these files, when you sync another device to this device, it'll receive all of these excess files.");
            text.AppendLine();
            text.AppendLine("Would you like to delete all (" + extraFiles.Count.ToString() + ") of the following additional files from the server?");
            text.AppendLine();
            text.AppendLine("Folder Name: '" + name + "'");
            foreach (UserManifest.ManifestFileEntry entry in extraFiles)
            {
                text.Append("  - ");
                text.Append(entry.Filename);
                text.AppendLine(" (" + entry.FileSize.ToString() + " bytes)");
            }

            iMessageBox.HighlightButtonIndex = 1;
            if (lorriRo.iMessageBox.ShowModal(null, text.ToString(),
                                                 "Delete Extra Files on Server?",
                                                 iMessageBox.Buttons.YesNo,
                                                 "Delete Files",
                                                 "Keep Files")
                == lorriRo.iDialogResult.Yes)
            {
                if (lorriRo.iMessageBox.ShowModal(null, "Are you sure you want to delete these '" + extraFiles.Count.ToString() + "' files from the '" + name + "' folder on the server?\n\n" +
                  "If you answer 'Yes' these files will be deleted permanently and cannot be recovered.  Make sure you really don't want these files before answering 'Yes'.", "Confirm Server File Deletions",
                   iMessageBox.Buttons.OKCancel, "Yes, Delete", "Cancel")
                    == lorriRo.iDialogResult.OK)
                {
                    // Only 30 or more files get a wait estimate: 5 seconds plus 5 for each full 15
                    // files, so 30 files and 44 files both give 15 seconds, because of integer
                    // division.
                    if (extraFiles.Count >= 30)
                    {
                        int timeInSecs = 5 + (5 * (extraFiles.Count / 15));
                        lorriRo.iMessageBox.ShowModal(null, "This operation will take approximately '" +
                            timeInSecs.ToString() + "' seconds to complete.  Please wait patiently while the deletions occur.",
                            "Please Wait for Deletions to Complete", lorriRo.iMessageBox.Buttons.OK, "Proceed");
                    }

                    // Each file is deleted in turn, in list order, on the calling thread.
                    foreach (UserManifest.ManifestFileEntry e in extraFiles)
                    {
                        DeviceSynch.DeleteFile(srvPath, e.Filename);
                    }
                }
            }
        }

        /// <summary>Shows a popup list of devices to sync from, with name, and date each was last sync'd...</summary>
        /// <param name="parentForm"></param>
        /// <param name="mouseLoc"></param>
        public static void ShowDeviceMenu(iForm parentForm, Point mouseLoc, bool showUploadOption)
        {
            // Any exception while building or showing the menu is logged, and no menu is shown.
            try
            {
                s_ParentForm = parentForm;

                // verify has a paid subscription...
                License? lic = License.Instance;
                Subscription? sub = lic?.PaidSubscription;
                // Nothing else runs without a paid subscription, including the device list
                // request.
                if (sub == null)
                {
                    iMessageBox.ShowModal(parentForm, "Device Syncing requires that this device be registered with a paid subscription.", "Paid Subscription Required", iMessageBox.Buttons.OK);
                    return;
                }

                PopupMenu menu = new PopupMenu("Sync from which Device?", Coordinate.Null, mouseLoc, parentForm);

                LRC result;
                // result separates a communication failure from other failures when no list comes
                // back.
                UserDeviceList devList = DeviceSynch.GetUserDeviceList(out result);
                // An empty device list is accepted only when the upload option is offered, since
                // an upload needs no other device.
                if (devList == null || (devList.Devices.Count == 0 && !showUploadOption))
                {
                    // prompt for login if needed...
                    if (parentForm == null && !Server.UserLogin(License.Instance.User).WasLoginSuccessful)
                    {
                        iMessageBox.HighlightButtonIndex = 2;           // highlight cancel...
                        if (iMessageBox.ShowModal(null, "To Sync Devices, you must first be logged in to your account.", "Sync Devices - Required Login",
                            iMessageBox.Buttons.OKCancel, "Login", "Cancel") == iDialogResult.OK)
                        {
                            Platform.Instance.ExecuteOnNextTick(delegate () { UI.Instance.ShowLicenseForm(true); });
                        }
                        return;
                    }

                    // Reached when a parent form was given or the login succeeded; the message
                    // then depends on whether the server could be reached.
                    Log.Error("ShowDeviceMenu()-failed, no device List: {0}", showUploadOption);

                    if (result == LRC.CommunicationsFailed)
                        iMessageBox.ShowModal(parentForm, "iFly was unable to connect to the server.  Please make sure you are connected to the Internet, and then try again.",
                            "Failed Server Connection", iMessageBox.Buttons.OK);
                    else
                        iMessageBox.ShowModal(parentForm, "Something went wrong.  Cannot sync devices right now, please try again later, or if issue persists, " +
                        "submit a bug report or contact us at Bluefield Avionics.",
                            "Sync Devices - Failed", iMessageBox.Buttons.OK);

                    return;
                }

                string devID = DeviceInfo.GetLocalDeviceID();

                // Devices listed in the paid subscription, or every device on a fleet account, go
                // in the main menu; the rest go under "Old Devices".
                List<UserDeviceList.DeviceEntry> recent = new List<UserDeviceList.DeviceEntry>(devList.Devices.Count);
                List<UserDeviceList.DeviceEntry> old = new List<UserDeviceList.DeviceEntry>(devList.Devices.Count);

                // sort into recent and old lists...
                foreach (UserDeviceList.DeviceEntry dev in devList.Devices)
                {
                    string id = dev.DeviceID;
                    if (sub.DeviceIDs.Contains(id) || lic.User.IsFleetAccount)
                        recent.Add(dev);
                    else
                        old.Add(dev);
                }

                // The arguments to Compare are swapped, so both lists sort newest sync first.
                recent.Sort(delegate (UserDeviceList.DeviceEntry x, UserDeviceList.DeviceEntry y) { return DateTime.Compare(y.LastSyncDate, x.LastSyncDate); });
                old.Sort(delegate (UserDeviceList.DeviceEntry x, UserDeviceList.DeviceEntry y) { return DateTime.Compare(y.LastSyncDate, x.LastSyncDate); });

                // display the recent ones...
                foreach (UserDeviceList.DeviceEntry dev in recent)
                    AddDeviceToMenu(menu, devID, dev);

                // display the old ones in a submenu...
                if (old.Count > 0)
                    menu.AddItem("Old Devices", menu.ForwardImgPath, old, AddOldDevicesMenu);

                // The upload item is added last and highlighted. Without it, an empty device list
                // ends with a message and no menu.
                if (showUploadOption)
                {
                    menu.AddItem("Upload files to Server", menu.ForwardImgPath, _UploadFiles);
                    menu.HighlightLastItem();
                }
                else if (devList.Devices.Count == 0)
                {
                    Log.Error("ShowDeviceMenu()- no devices to download.", new object[] { });
                    iMessageBox.ShowModal(parentForm, "Before you can download user data, it must first be uploaded.  We didn't find any uploaded user data for your account.", "No Data Available", iMessageBox.Buttons.OK);
                    return;
                }

                menu.Show();
            }
            catch (Exception ex)
            {
                Log.Error("ShowDeviceMenu() - failed, exception: {0}", ex);
            }
        }

        /// <summary>
        /// The item text is the device model plus the last sync date as MM/dd/yy, with a line break
        /// before every "(". This device is marked and highlighted, and choosing an item passes its
        /// device ID to _SyncFromDevice.
        /// </summary>
        static void AddDeviceToMenu(PopupMenu menu, string myDevID, UserDeviceList.DeviceEntry dev)
        {
            string str = null;

            bool isLocal = dev.DeviceID == myDevID;
            string txt = DeviceInfo.GetDeviceModelWithID(dev.DeviceID);
            txt += " " + dev.LastSyncDate.ToString("MM/dd/yy");
            if (isLocal)
                str = txt.Replace("(", " (this device)\n(");
            else
                str = txt.Replace("(", "\n(");

            menu.AddItem(str, menu.ForwardImgPath, dev.DeviceID, _SyncFromDevice);

            if (isLocal)
                menu.HighlightLastItem();
        }

        /// <summary>
        /// Submenu callback whose tag is the old-device list given to AddItem; an empty local ID
        /// means no entry is marked as this device.
        /// </summary>
        static void AddOldDevicesMenu(Coordinate clickCoord, Point clickPoint, object? tag)
        {
            PopupMenu menu = new PopupMenu("Sync from which Device?", Coordinate.Null, clickPoint, CurrentState.AppForm);

            foreach (UserDeviceList.DeviceEntry dev in (List<UserDeviceList.DeviceEntry>)tag)
                AddDeviceToMenu(menu, "", dev);

            menu.Show();
        }

        /// <summary>
        /// An upload always uses the local device ID and the parent saved in s_ParentForm.
        /// </summary>
        static void _UploadFiles(Coordinate coord, Point mouseLoc, object? tag)
        {
            SelectSyncFoldersForm.ShowForm(s_ParentForm, DeviceInfo.GetLocalDeviceID(), false);
        }

        static void _SyncFromDevice(Coordinate coord, Point mouseLoc, string devID)
        {
            SelectSyncFoldersForm.ShowForm(s_ParentForm, devID, true);
        }

        /// <summary>
        /// Public entry that skips the menu: it stores the parent, then opens the download form for
        /// the given device.
        /// </summary>
        public static void SyncFromDevice(iForm parentForm, string devId)
        {
            s_ParentForm = parentForm;
            _SyncFromDevice(Coordinate.Null, Point.Empty, devId);
        }
        #endregion

        #region - instance -
        /// <summary>
        /// True only while an instance exists and is visible.
        /// </summary>
        public static bool IsFormShowing
        {
            get { return Instance != null && Instance.Visible; }
        }

        public static SelectSyncFoldersForm Instance { get; private set; }

        /// <summary>
        /// If DeviceSynch is busy, waits 3 seconds on the calling thread and checks once more
        /// before giving up with a message.
        /// </summary>
        public static void ShowForm(iForm parent, string devID, bool isDownloading)
        {
            if (DeviceSynch.IsSyncingNow)
            {
                Utilities.ThreadSleep(3000);                // give it time...
                if (DeviceSynch.IsSyncingNow)
                {
                    iMessageBox.ShowModal(null, "Your device is currently in process of uploading files to the server.  Please try again shortly.",
                    "Synching Already Busy - Try Again Soon", iMessageBox.Buttons.OK);
                    return;
                }
            }

            SelectSyncFoldersForm.Instance = new SelectSyncFoldersForm(parent, devID, isDownloading);
            SelectSyncFoldersForm.Instance.ShowDialog();
        }
        #endregion
    }
}
