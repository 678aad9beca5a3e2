/*
 * Provides the dialog for adding a new custom waypoint or editing an existing one. The constructor
 * lays out the controls through Construct, then fills them either from the existing location or
 * from the last-edited defaults. Each property setter copies its value into the scratch location
 * _tempLoc and onto the matching control, and user edits go through _OnEdited, which redraws the
 * panel and marks the map as changed. Saving copies the edited values onto ExistingLoc, creating
 * it first when it is new, places it in its group, saves that group and closes through
 * _SyncAndClose. The static Instance tracks the shown dialog, and showing a new one closes the
 * previous one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Controls;
using lorriRo.Application;
using lorriRo.Data;

namespace lorriRo.Forms
{
	internal class EditCustomWaypointForm : iForm
	{
		/// <summary>
		/// Set in _OnShown and cleared in _OnClosing, so it is null whenever no editor is on
		/// screen.
		/// </summary>
		public static EditCustomWaypointForm Instance { get; private set; }

		public CustomLocation TempLoc { get { return _tempLoc; } }
		/// <summary>
		/// Scratch copy that mirrors the current edits so the map can draw the waypoint before it
		/// is saved; ExistingLoc is only changed by _SaveCWP.
		/// </summary>
		private CustomLocation _tempLoc = new CustomLocation();

		#region Construction

		/// <summary>
		/// A null existingLocation means add mode, and then group must be non-null because it
		/// supplies the default name. In edit mode the group comes from the location itself.
		/// </summary>
		public EditCustomWaypointForm(IForm owner, CustomLocation.Group group, CustomLocation existingLocation)
			: base(owner)
		{
			if (owner == null)
				owner = CurrentState.AppForm;
			
			// _group remembers the group the location belonged to when the dialog opened, and
			// butDelete_Click removes the location from this group.
			_group = (existingLocation == null) ? group : existingLocation.GetGroup();
			// Must be set before Construct, which uses it to choose the title and to decide
			// whether a Delete button exists.
			ExistingLoc = existingLocation;
			
			// Controls must exist before the property setters below run, because every setter
			// writes into a label, text box or button.
			Construct();
            // Replaced after Construct so that all the values assigned below land in a fresh
            // scratch object.
            _tempLoc = new CustomLocation();
			if (existingLocation != null)
			{
				// The GeoLocation setter calls _OnEdited, so loading the values already triggers a
				// redraw.
				GeoLocation = existingLocation.Location;
				LocationName = existingLocation.Name;
				LocationDescription = existingLocation.Description;
				LocationGroup = existingLocation.GetGroup();
				LocationSize = existingLocation.Size;
				LocationColor = existingLocation.Color;
				LocationType = existingLocation.IconType;
			}
			else
			{
				LocationName = group.GetDefaultLocationName();
				// A new waypoint starts at the current map center.
				GeoLocation = AviationMap.Instance.ModifiedCenterLocation;
				LocationDescription = "";
				// Add mode takes its group from the last edited group name rather than from the
				// group argument; that argument only supplies the default name.
				LocationGroup = CustomLocation.Controller.Instance.GetOrCreateGroup(CustomLocation.Group.LastEditedGroupName);
				LocationSize = CustomLocation.Settings.LastEditedSize;
				LocationColor = CustomLocation.Settings.LastEditedColor;
				LocationType = CustomLocation.TypeOption.LastEditedType;
			}
        }

        #endregion Construction

        /// <summary>
        /// Lets callers outside the dialog move the waypoint, for example from a map pick. The
        /// setter already calls _OnEdited, so this call adds a second redraw with its own reason
        /// tag.
        /// </summary>
        public void SetCoordinate(Coordinate coord)
        {
            GeoLocation = coord;
            _OnEdited("CoordinateSet");
        }

        protected override bool _OnShowing()
        {
            // The type editors and the waypoint list cannot stay open next to this editor.
            CloseCompetingForms(CustomLocation.EditTypeForm.Instance, CustomLocation.EditTypeListForm.Instance, CustomWaypointListForm.Instance);

            // Keeps at most one editor open by closing an earlier one before this one is shown.
            if (Instance != null && Instance != this)
                Instance.Close();

            return base._OnShowing();
        }

        protected override void _OnShown()
        {
            Instance = this;
            base._OnShown();
        }

        protected override void _OnClosing()
        {
            UI.Instance.HideContextOptions();
            Instance = null;
            base._OnClosing();
            // The window position is remembered so the next editor opens in the same place.
            s_LastLoc = Location;
        }

        protected override void _OnClosed()
        {
            base._OnClosed();
            // Forces the map to redraw without the preview of the unsaved waypoint.
            AviationMap.Instance.SetMapChanged("EditingCustomWaypoints");
            if (OpenListFormOnClose)
            {
                // The list form is opened only after the next map render and is marshalled back
                // onto the UI thread, so it appears over the updated map.
                AviationMap.Instance.OnMapRenderAfterNext += () =>
                    {
                        UI.InvokeFromUI("EditingCustomWaypoints", () =>
                            UI.Instance.CustomLocationsListForm_Show(null, ExistingLoc, CustomLocation.Group.LastEditedGroupName));
                    };
            }
        }

        #region Fields

        /// <summary>
        /// Shared by all instances; it starts as (0,0), so the first dialog opens at that corner.
        /// </summary>
        static Point s_LastLoc;

        /// <summary>
        /// _ManageTypes clears this so closing the editor does not also reopen the waypoint list.
        /// </summary>
        public bool OpenListFormOnClose;
        /// <summary>
        /// Set by _SyncAndClose to the saved location, or to null after a delete.
        /// </summary>
        public CustomLocation ShowCustomWaypointWhenClosed;
        public CustomLocation ExistingLoc;

        private iTextBox TxtName;
        private iTextBox TxtGroup;
        private iTextBox TxtDesc;
        private iButton BtnSize;
        private iButton BtnColor;
        private iButton BtnType;
        private iLabel LblLat;
        private iLabel LblLat2;
        private iLabel LblLon;
        private iLabel LblLon2;
        private iButton BtnCurrentLatLon;
        private iButton BtnMapLatLon;
        private iButton BtnOthers;
        private iButton BtnSave;
        private iButton BtnLatLon;
        private iButton BtnCancel;
        private iButton BtnDelete;
        private iButton BtnManage;

        /// <summary>
        /// _group is the group at open time, used for delete; _locationGroup is the group currently
        /// chosen in the dialog and is used for save.
        /// </summary>
        private CustomLocation.Group _group;
        private string _locationName;
        private CustomLocation.Group _locationGroup;
        private string _locationDesc;
        private CustomLocation.Settings.SizeOption _locationSize;
        private CustomLocation.Settings.ColorOption _locationColor;
        private CustomLocation.TypeOption _locationType;
        static iBrush s_PanelBackgroundBrush = iBrush.Create(new iColor(iColors.Gray_Lighter3, iColors.Gray_Darker3));

        #endregion

        #region Construction Functions

        /// <summary>
        /// Places the controls with a running x/y cursor, working top to bottom: name and group,
        /// description, size/color/type, the coordinate panel and the bottom button row. The dialog
        /// height depends on the compact layout, and that height also fixes the y position of the
        /// bottom row.
        /// </summary>
        void Construct()
		{
			int height = Constants.IsCompactLayout ? 480 : 550;
			ConfigureMoveableDialog(s_LastLoc.X, s_LastLoc.Y, 480, height,
				((ExistingLoc == null) ? "Add Custom Waypoint" : "Edit Custom Waypoint"));

			const int Gap = 5;
			int x = Gap;
			// Layout starts just below the title bar.
			int y = _titleBar.Bottom;

			int ctrlHeight = iButton.StandardHeight;
			int labelHeight = Constants.IsCompactLayout ? 16 : 20;
			iFont txtFont = iFonts.Tahoma11;
			iFont txtBoldFont = iFonts.Tahoma13Bold;
			iFont btnFont = iFonts.Tahoma16Bold;

			iLabel lbl = AddControl(new iLabel("Waypoint Name:", new Rectangle(x, y, 200, labelHeight), 0, txtFont));
			y = lbl.Bottom + 1;
			TxtName = AddControl(new iTextBox("{Name}", new Rectangle(x, y, 260, ctrlHeight), 5, btnFont));
			TxtName.IsClickable = true;
			TxtName.Click += new Action<iControl,Point>(butChangeName_Click);

			x = TxtName.Right + 10;
			y = lbl.Top;
			AddControl(new iLabel("Group:", new Rectangle(x, y, 85, labelHeight), 0, txtFont));
			y = TxtName.Top;
			TxtGroup = AddControl(new iTextBox("{Group}", new Rectangle(x, y, 200, ctrlHeight), 5, btnFont));
			TxtGroup.IsClickable = true;
			TxtGroup.Click += new Action<iControl,Point>(butChangeGroup_Click);
			y = TxtGroup.Bottom + 2;

			x = Gap;
			lbl = AddControl(new iLabel("Description:", new Rectangle(x, y, 145, labelHeight), 0, txtFont));
			y = lbl.Bottom + 1;
			// The description box spans from the left gap to the right edge of the group box and
			// is two control heights tall plus 10.
			TxtDesc = AddControl(new iTextBox("{Description....}", new Rectangle(x, y, TxtGroup.Right - x, ctrlHeight * 2 + 10), 5, txtBoldFont));
			TxtDesc.IsClickable = true;
			TxtDesc.IsTextVerticallyCentered = false;
			TxtDesc.Click += new Action<iControl, Point>(butChangeDesc_Click);
			y = TxtDesc.Bottom + 2;

			x = Gap;
			lbl = AddControl(new iLabel("Size:", new Rectangle(x, y, 145, labelHeight), 0, txtFont));
			BtnSize = AddControl(new iButton("{Size}", new Rectangle(x, lbl.Bottom + 1, 105, ctrlHeight)));
			BtnSize.Click += new Action<iControl, Point>(BtnSize_Click);

			x = BtnSize.Right + 10;
			lbl = AddControl(new iLabel("Color:", new Rectangle(x, y, 145, labelHeight), 0, txtFont));
			BtnColor = AddControl(new iButton("{Color}", new Rectangle(x, lbl.Bottom + 1, 145, ctrlHeight)));
			BtnColor.Click += new Action<iControl, Point>(BtnColor_Click);

			// The Type column is aligned with the Group column above it.
			x = TxtGroup.Left;
			lbl = AddControl(new iLabel("Type:", new Rectangle(x, y, 145, labelHeight), 0, txtFont));
			BtnType = AddControl(new iButton("{Type}", new Rectangle(x, lbl.Bottom + 1, TxtGroup.Width, ctrlHeight)));
			// Placeholder indent for the icon; the LocationType setter recalculates it from the
			// real icon size.
			BtnType.TextIndent = iButton.StandardHeight;
			BtnType.IsTextCentered = false;
			BtnType.OnDrawn = BtnType_OnDrawn;
			BtnType.Click += new Action<iControl, Point>(BtnType_Click);

			SetFontDependencies(BtnSize, BtnColor, BtnType);
			y = BtnType.Bottom + 16;

			x = Gap;
			// The 140-pixel panel holds two 30-pixel rows of coordinate labels plus the row of
			// coordinate buttons under them.
			AddControl(new iPanel(new Rectangle(x, y, Width - 2 * x, 140), s_PanelBackgroundBrush)).BorderPen = iPens.Black_Width2;
			x += 10;
			y += 10;
			ctrlHeight = 30;
			int labelWidth = 180;

			x = AddControl(new iLabel("Lat:", new Rectangle(x, y, 40, ctrlHeight), 0, txtFont)).Right + 5;
			LblLat = AddControl(new iLabel("{Lat Dec}", new Rectangle(x, y, labelWidth, ctrlHeight), 0, btnFont));
			LblLat2 = AddControl(new iLabel("{Lat DMS}", new Rectangle(x, y + ctrlHeight, labelWidth, ctrlHeight), 0, btnFont));
			x = LblLat.Right + 10;
			x = AddControl(new iLabel("Lon:", new Rectangle(x, y, 40, ctrlHeight), 0, txtFont)).Right + 5;
			LblLon = AddControl(new iLabel("{Lon Dec}", new Rectangle(x, y, labelWidth, ctrlHeight), 0, btnFont));
			LblLon2 = AddControl(new iLabel("{Lon DMS}", new Rectangle(x, y + ctrlHeight, labelWidth, ctrlHeight), 0, btnFont));
			y += 2 * ctrlHeight + 10;

			// Button x positions: the first button at 10, the second at 10+151=161 with width 156
			// (ending at 317), and the third at 161+166=327 with width 141 (ending at 468).
			x = 10;
			int bw = 141;
			int step = bw + 10;
			BtnLatLon = AddButton("Enter\nLat/Lon", x, y, bw, butLatLon_Click);
			x += step;
			BtnCurrentLatLon = AddButton("Current Location", x, y, bw + 15, butCurrentLatLon_Click);
			x += step + 15;
			BtnMapLatLon = AddButton("Map Center", x, y, bw, butMapLatLon_Click);
			x += step;
			SetFontDependencies(BtnLatLon, BtnCurrentLatLon, BtnMapLatLon);

			y = height - Gap - iButton.StandardHeight;
			bool doingDelete = (ExistingLoc != null);
			x = 6;
			// When Width is 480, edit mode has four buttons of (480-30)/4=112 each, and add mode
			// has three buttons of (480-24)/3=152 each. Both rows start at 6 with 6-pixel gaps.
			bw = doingDelete ? ((Width - 30) / 4) : ((Width - 24) / 3);
			BtnManage = AddButton("Manage", x, y, bw, butManage_Click);
			x = BtnManage.Right + 6;
			if (doingDelete)
			{
				BtnDelete = AddButton("Delete", x, y, bw, butDelete_Click);
				x = BtnDelete.Right + 6;
			}
			// Cancel has no click handler and closes through its DialogResult.
			BtnCancel = AddButton("Cancel", x, y, bw, null);
			BtnCancel.DialogResult = iDialogResult.Cancel;
			x = BtnCancel.Right + 6;
			BtnSave = AddButton("Save", x, y, bw, butSave_Click);
			BtnSave.Highlighted = true;
			// BtnDelete is still null in add mode when it is passed here.
			SetFontDependencies(BtnSave, BtnCancel, BtnDelete, BtnManage);

			_OnConstruct();
		}

		#endregion

		#region Properties

		private void BtnSize_Click(iControl ctrl, Point mouseLoc)
		{
			// Lists the size table keys with the current size preselected; the chosen key comes
			// back to _SetSize.
			PopupMenu.CreateStringListSelectionMenu(this, "Select Waypoint Size", CustomLocation.Settings.SizeOptionTable.Keys,
				BtnSize.Text, Platform.Instance.MousePosition, _SetSize).Show();
		}

		private void _SetSize(Coordinate coord, Point mouseLoc, string sizeName)
		{
			// The name always comes from the same table's keys, so the lookup matches.
			LocationSize = CustomLocation.Settings.SizeOptionTable[sizeName];
			_OnEdited("SizeChanged");
		}

		private void BtnColor_Click(iControl ctrl, Point mouseLoc)
		{
			PopupMenu.CreateStringListSelectionMenu(this, "Select Waypoint Color", CustomLocation.Settings.ColorOptionTable.Keys,
				BtnColor.Text, Platform.Instance.MousePosition, _SetColor).Show();
		}

		private void _SetColor(Coordinate coord, Point mouseLoc, string colorName)
		{
			LocationColor = CustomLocation.Settings.ColorOptionTable[colorName];
			_OnEdited("ColorChanged");
		}

		/// <summary>
		/// Every user edit ends here. It tells the scratch location it changed, redraws the panel,
		/// and marks the map changed under the given reason tag so the preview updates.
		/// </summary>
		private void _OnEdited(string reason)
		{
			_tempLoc.OnEdited();
			DrawnPanel.Draw(reason);
			AviationMap.Instance.SetMapChanged(reason);
		}

		private void BtnType_Click(iControl ctrl, Point mouseLoc)
		{
			var menu = PopupMenu.CreateStringListSelectionMenu(this, "Select Waypoint Type", CustomLocation.TypeOption.Table.Keys,
				BtnType.Text, Platform.Instance.MousePosition, _SetType);
			// Icons are looked up by item text, which works only because each item so far is a key
			// of TypeOption.Table.
			foreach (var item in menu._form.PopupMenuItems)
			{
				var opt = CustomLocation.TypeOption.Table[item.Text];
				item.Icon = opt.Icon.Image;
				item.Icon.DrawWithTransparency = true;
			}
			
			// Added after the icon loop so that this entry, which is not a type key, is never
			// looked up in the table.
			menu.AddItem("Manage Types", null, _ManageTypes);
			menu.HighlightLastItem();
			menu.Show();
		}

		/// <summary>
		/// Closes without scheduling the waypoint list, then opens the type list editor, so any
		/// unsaved edits are dropped.
		/// </summary>
		private void _ManageTypes(Coordinate coord, Point mouseLoc, object tag)
		{
			OpenListFormOnClose = false;
			Close();
			CustomLocation.EditTypeListForm.ShowForm();
		}

		private void _SetType(Coordinate coord, Point mouseLoc, string typeName)
		{
			LocationType = CustomLocation.TypeOption.Table[typeName];
			_OnEdited("TypeChanged");
		}

		/// <summary>
		/// Shows latitude and longitude in decimal degrees with five places (47.123456 becomes
		/// "47.12346") and also in DMS form. Unlike the other setters, it calls _OnEdited itself,
		/// so callers do not need to.
		/// </summary>
		public Coordinate GeoLocation
		{
			get { return _tempLoc.Location; }
			set
			{
				_tempLoc.Location = value;
				LblLat.Text = value.Latitude.Degrees.ToString("#0.00000");
				LblLat2.Text = value.ToLatDmsString("00", true);
				LblLon.Text = value.Longitude.Degrees.ToString("#0.00000");
				LblLon2.Text = value.ToLonDmsString("00", true);
				_OnEdited("LocationChanged");
			}
		}

		public string LocationName
		{
			get { return _locationName; }
			set
			{
				_locationName = value; 
				_tempLoc.Name = value;
				TxtName.Text = _locationName;
			}
		}

		public CustomLocation.Group LocationGroup
		{
			get { return _locationGroup; }
			set
			{
				// The first assignment always passes, because _locationGroup starts as null.
				// Assigning the same group again skips rewriting the scratch group name.
				if (_locationGroup == value) return;
				_locationGroup = value; 
				TxtGroup.Text = _locationGroup.Name;
				_tempLoc.GroupName = _locationGroup.Name;
			}
		}

		/// <summary>
		/// Only the field and text box change here; the scratch location does not get the
		/// description.
		/// </summary>
		public string LocationDescription
		{
			get { return _locationDesc; }
			set
			{
				_locationDesc = value; 
				TxtDesc.Text = _locationDesc;
			}
		}

		/// <summary>
		/// Also stores the size as the last-edited default straight away, even if the dialog is
		/// later cancelled. This is true in edit mode too, where loading an existing waypoint
		/// overwrites the default.
		/// </summary>
		public CustomLocation.Settings.SizeOption LocationSize
		{
			get { return _locationSize; }
			set
			{
				_locationSize = value;
				_tempLoc.Size = value;
				CustomLocation.Settings.LastEditedSize = value;
				BtnSize.Text = _locationSize.Name;
			}
		}

		public CustomLocation.Settings.ColorOption LocationColor
		{
			get { return _locationColor; }
			set
			{
				CustomLocation.Settings.LastEditedColor = value;
				_locationColor = value;
				_tempLoc.Color = value;
				BtnColor.Text = _locationColor.Name;
				BtnColor.BGGradient = _locationColor.Gradient;
				BtnColor.TextColor = _locationColor.TextColor;
			}
		}

		/// <summary>
		/// Centers the icon vertically inside BtnType and uses the same margin on the left. For
		/// example, a 40-pixel button with a 24-pixel icon gives a margin of 8, so the icon sits 8
		/// pixels in from the button's corner and the text indent is 8*2+24=40.
		/// </summary>
		public CustomLocation.TypeOption LocationType
		{
			get { return _locationType; }
			set
			{
				CustomLocation.TypeOption.LastEditedType = value;
				_locationType = value;
				_tempLoc.IconType = value;
				BtnType.Text = _locationType.Name;
			    AlphaBitmap bmp = _locationType.Icon.Image;
				_iconRect.Height = bmp.Height;
				int x = (BtnType.Height - bmp.Height)/2;
				Point loc = BtnType.Location;
				loc.X += x;
				loc.Y += x;
				_iconRect = new Rectangle(loc.X, loc.Y, bmp.Width, bmp.Height);
				BtnType.TextIndent = x * 2 + bmp.Width;
			}
		}

		/// <summary>
		/// Empty until a type is assigned; while its height is zero, BtnType_OnDrawn draws no icon.
		/// </summary>
		Rectangle _iconRect = Rectangle.Empty;

		private void BtnType_OnDrawn(iControl ctrl, Graphics gpx, Bitmap b, Point loc)
		{
			if (_iconRect.Height != 0)
				gpx.DrawImage(_locationType.Icon.Image.Bitmap, _iconRect, true);
		}

		#endregion

		#region Event Handlers

		private void butLatLon_Click(iControl btn, Point mousePos)
		{
			try
			{
				// An invalid coordinate returned by the entry form leaves the current location
				// unchanged.
				Coordinate coord = EnterCoordinatesForm.GetLatLon("Enter Coordinate for '" + LocationName + "':", GeoLocation);
				if (coord.IsValid)
					GeoLocation = coord;
			}
			catch (Exception e)
			{
				Log.ErrorLimited("CustomLocation.butLatLon_Click() - exception: {0}", e);
			}
		}

		private void butCurrentLatLon_Click(iControl btn, Point mousePos)
		{
			try
			{
				// A nonzero aircraft latitude is taken as an available aircraft position.
				// Otherwise a valid GPS fix is used, and when neither exists the location stays as
				// it is.
				if (CurrentState.Aircraft.Location.Latitude.BaseUnits != 0)
					GeoLocation = CurrentState.Aircraft.Location;
				else if (CurrentState.Gps.Location.IsValid)
					GeoLocation = CurrentState.Gps.Location;
			}
			catch (Exception e)
			{
				Log.ErrorLimited("CustomLocation.butCurrentLatLon_Click() - exception: {0}", e);
			}
		}

		private void butMapLatLon_Click(iControl btn, Point mousePos)
		{
			try
			{
				// Uses the same map-center source as the defaults for a new waypoint.
				GeoLocation = CurrentState.AviationMap.ModifiedCenterLocation;
			}
			catch (Exception ex)
			{
				Log.ErrorLimited("CustomLocation.butMapLatLon_Click() - exception: {0}", ex);
			}
		}

		private void butOthers_Click(iControl btn, Point mousePos)
		{
			ShowCustomWaypointWhenClosed = null;
			Close();
			Platform.Instance.ExecuteOnNextTick(() => UI.Instance.CustomLocationsListForm_Show( CurrentState.AppForm, null, "Default"));
		}

		/// <summary>
		/// In add mode Manage discards the new waypoint. In edit mode it saves without prompting,
		/// and if the name or position is invalid it cancels. In both cases the waypoint list opens
		/// on the next tick, after this dialog has closed.
		/// </summary>
		private void butManage_Click(iControl btn, Point mousePos)
		{
			if (BtnDelete == null)
			{
				_Cancel();
			}
			else
			{
				_SaveCWP(false);
			}

			Platform.Instance.ExecuteOnNextTick(() => UI.Instance.CustomLocationsListForm_Show(CurrentState.AppForm, null, CustomLocation.Group.LastEditedGroupName));
		}

		private void butDelete_Click(iControl btn, Point mousePos)
		{
			if (ExistingLoc != null)
			{
				iMessageBox.HighlightButtonIndex = 2;
				if (iMessageBox.ShowModal(this,
					"Do you want to delete this waypoint '" + ExistingLoc.Name + "'?",
					"Delete Custom Waypoint?",
					iMessageBox.Buttons.YesNo,
					"Delete It", "Cancel") == iDialogResult.Yes)
				{
					// Removes the location from the group it had at open time and saves that
					// group. ExistingLoc is cleared so _SyncAndClose records no location to show.
					_group.Locations.Remove(ExistingLoc);
					_group.Save();
					ExistingLoc = null;
					_SyncAndClose();
				}
			}
		}

		private void butSave_Click(iControl btn, Point mousePos)
		{
            _SaveCWP(true);
        }

        /// <summary>
        /// Validates in order: the name must be non-empty, then the position must be valid. With
        /// forceSave true a failed check shows a message box and keeps the dialog open; with false
        /// it cancels. A valid save writes every edited value onto ExistingLoc, creating it first
        /// for a new waypoint.
        /// </summary>
        private void _SaveCWP(bool forceSave)
        {
            try
            {
                if (!string.IsNullOrEmpty(LocationName))
                {
                    if (GeoLocation.IsValid)
                    {
                        bool newCWP = (ExistingLoc == null);
                        if (newCWP)
                            ExistingLoc = new CustomLocation();
                        ExistingLoc.Name = LocationName;
                        ExistingLoc.Description = LocationDescription;
                        ExistingLoc.Location = GeoLocation;
                        ExistingLoc.IconType = LocationType;
                        ExistingLoc.Size = LocationSize;
                        ExistingLoc.Color = LocationColor;
                        try
                        {
                            // A new waypoint is labelled with the chosen group and appended to
                            // that group's list. An existing waypoint whose group changed is moved
                            // through SetGroup. A failure here is only logged, and the save
                            // continues.
                            if (newCWP || ExistingLoc.GroupName != LocationGroup.Name)
                            {
                                if (!newCWP) ExistingLoc.SetGroup(LocationGroup.Name, true);
                                else
                                {
                                    ExistingLoc.GroupName = LocationGroup.Name;
                                    LocationGroup.Locations.Add(ExistingLoc);
                                }
                            }
                        }
                        catch (Exception ex2)
                        {
                            Log.Warn("Changing Location Group failed: {0}, {1}", _locationGroup, ex2);
                        }
                        ExistingLoc.OnEdited();
                        // Only the chosen group is saved here.
                        LocationGroup.Save();
                        // Saved values become the defaults for the next new waypoint.
                        CustomLocation.Group.LastEditedGroupName = LocationGroup.Name;
                        CustomLocation.Settings.LastEditedColor = LocationColor;
                        CustomLocation.Settings.LastEditedSize = LocationSize;
                        CustomLocation.TypeOption.LastEditedType = LocationType;

                        // After closing, custom waypoints are switched on and the setting saved if
                        // they were hidden, so the saved waypoint is visible on the map.
                        _SyncAndClose();
                        if (!CurrentState.Settings.AreCustomLocationsShown)
                        {
                            CurrentState.Settings.AreCustomLocationsShown = true;
                            CurrentState.Settings.Save();
                        }
                    }
                    else
                    {
                        if (forceSave)
                        {
                            iMessageBox.ShowModal(this, "You must enter or select a geo-point for this location", "Geo-point required", iMessageBox.Buttons.OK);
                        }
                        else _Cancel();
                    }
                }
                else
                {
                    if (forceSave)
                    {
                        iMessageBox.ShowModal(this, "You must enter a name for this location", "Name required",
                            iMessageBox.Buttons.OK);
                    }
                    else _Cancel();
                }
            }
            catch (Exception e)
            {
                Log.ErrorLimited("CustomLocation.butSave_Click() - exception: {0}", e);
            }
        }

		/// <summary>
		/// Closes with a Cancel result and does not touch ExistingLoc.
		/// </summary>
		void _Cancel()
		{
			iDialogResult = iDialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Records the location to show, requests a sync upload, and closes with an OK result.
		/// </summary>
		private void _SyncAndClose()
		{
			ShowCustomWaypointWhenClosed = ExistingLoc;
			CurrentState.App.RequestDeviceSyncUpload(); // Sync To Cloud
			iDialogResult = iDialogResult.OK;
			Close();
		}

		private void butChangeName_Click(iControl btn, Point mousePos)
		{
			// The keyboard prompt is deferred to the next tick so it opens after the click has
			// finished.
			Platform.Instance.ExecuteOnNextTick(() =>
				{
					try
					{
						var inputResult = KeyboardForm.GetInput(this, "Name for Custom Waypoint", null, LocationName, 1, false, 25);
						// An empty result is ignored, so the name can never be cleared from here.
						if (!string.IsNullOrEmpty(inputResult))
						{
							LocationName = inputResult;
							_OnEdited("NameChanged");
						}
					}
					catch (Exception e)
					{
						Log.ErrorLimited("CustomLocation.butChangeName_Click() - exception: {0}", e);
					}
				});
		}

		private void butChangeDesc_Click(iControl btn, Point mousePos)
		{
			Platform.Instance.ExecuteOnNextTick(() =>
			{
				try
				{
					bool cancelled;
					var inputResult = KeyboardForm.GetInput(this, "Description for Waypoint", null, LocationDescription, 1, false, 200,
						lorriRo.Controls.KeyboardMode._None, out cancelled);
					// Uses the cancelled flag instead of an emptiness check, so an empty
					// description is accepted and clears the old one.
					if (!cancelled)
					{
						LocationDescription = inputResult;
						_OnEdited("DescChanged");
					}
				}
				catch (Exception e)
				{
					Log.ErrorLimited("CustomLocation.butChangeDesc_Click() - exception: {0}", e);
				}
			});
		}

		private void _SetGroup(Coordinate coord, Point mouseLoc, string groupDisplayName)
		{
			// The menu shows display names, which are mapped back to a group name;
			// GetOrCreateGroup creates the group if it does not exist yet.
			string groupName = CustomLocation.Group.GetNameFromDisplayName(groupDisplayName);
			LocationGroup = CustomLocation.Controller.Instance.GetOrCreateGroup(groupName);
			_OnEdited("GroupChanged");
		}
		static string[] s_Sizes = new string[] { };

		void _AddNewGroup(Coordinate coord, Point point, object tag)
		{
			// A null result leaves the current group unchanged.
			var result = MainMenuController.CustomLocations_AddGroup("");
			if (result != null)
				_SetGroup(coord, point, result.Name);
		}

		private void butChangeGroup_Click(iControl btn, Point mousePos)
		{
			// Lists all group display names with the current group preselected, and adds two extra
			// entries for creating a group and editing the current one.
			var menu = PopupMenu.CreateStringListSelectionMenu(this, "Select Custom Waypoint Group", CustomLocation.Controller.Instance.GetGroupDisplayNames(),
				LocationGroup.GetDisplayName(), Platform.Instance.MousePosition, _SetGroup);
			menu.AddItem("Create New Group", null, _AddNewGroup);
			menu.AddItem("Edit Current Group", null, _EditCurrentGroup);
			menu.HighlightLastItem();
			menu.Show();
		}

		private void _EditCurrentGroup(Coordinate coord, Point mouseLoc, object tag)
		{
			// The popup is closed first, and the editor stays open while the list form for the
			// current group is shown.
			PopupMenu.CloseActiveInstance();
			UI.Instance.CustomLocationsListForm_Show(CurrentState.AppForm, null, LocationGroup.Name);
		}

        #endregion Event Handlers
        public enum LabelSize : byte
        {
            Smaller = 0,
            Small = 1,
            Medium = 2,
            Large = 3,
            Larger = 4,
        }
    }
}
