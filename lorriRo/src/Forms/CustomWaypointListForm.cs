/*
 * Shows a movable dialog that lists one group's custom waypoints in sorted order, with each row
 * styled in the waypoint's colours and its icon drawn at the left. Selecting a row recentres the
 * map so the waypoint appears beside the dialog, and it expands the row to show the description.
 * Confirming a row or pressing Edit closes the list and opens the edit form on the next tick. The
 * Options button opens popup menus to change the group's display mode, switch groups, or run a
 * bulk operation on checked waypoints. For a bulk operation, each menu handler stores the
 * operation in _opMethod and its target in _opTarget, then the operation runs over _multiCwpList,
 * every group is saved and the list is rebound.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Controls;
using lorriRo.Data;
using static lorriRo.Data.CustomLocation;

namespace lorriRo.Forms;

internal class CustomWaypointListForm : iForm {
	/// <summary>
	/// Resolved from the name passed to the constructor, falling back to Group.Default when no
	/// group has that name.
	/// </summary>
	public Group Group;

	/// <summary>
	/// Row to select and scroll into view when the form is shown; when null, the first row is
	/// selected instead.
	/// </summary>
	public CustomLocation LstSelectionOnOpen;

	private ScrollableListBox<CustomLocation> LstWaypoints;

	private iButton BtnAdd;

	private iButton BtnEdit;

	private iButton BtnManage;

	/// <summary>
	/// True when the group had no locations at the last bind; the list then holds one placeholder
	/// row whose value is null.
	/// </summary>
	private bool _isEmpty;

	/// <summary>
	/// Mouse position of the last Options click, reused to reopen that menu after a display mode is
	/// picked.
	/// </summary>
	private Point _lastManageClick;

	/// <summary>
	/// Pending bulk operation: menu handlers set the name and the per-waypoint method, and the
	/// target chosen from a list fills _opTarget, which the method reads for each waypoint.
	/// </summary>
	private string _opName;

	private string _opPhrase;

	private string _opTarget;

	private Action<CustomLocation> _opMethod;

	/// <summary>
	/// Kept while the checkbox dialog is open so the select-by-type handler can tick its boxes.
	/// </summary>
	private CheckBoxListForm _selectionFrm;

	/// <summary>
	/// Index of the row currently expanded to show its description, or -1; it is collapsed again
	/// when another row is selected.
	/// </summary>
	private int _lastSelectedIndex = -1;

	/// <summary>
	/// Waypoints chosen for a bulk operation; kept between openings of the checkbox dialog so the
	/// previous choice is pre-ticked.
	/// </summary>
	private List<CustomLocation> _multiCwpList = new List<CustomLocation>();

	/// <summary>
	/// Set on closing and read by the next instance's Construct, so the list reopens where it was
	/// left.
	/// </summary>
	private static Point s_LastLoc = default(Point);

	private static iPen SelectionPen = new iPen(new iColor(iColors.Orange, iColors.Orange_Dark), 7f, false);

	/// <summary>
	/// Separate projection refreshed from the map in _SetMapPosition and used only there to convert
	/// a screen point to a coordinate.
	/// </summary>
	private static MapProjection _proj = new MapProjection("CWP_Form");

	/// <summary>
	/// Set when shown and cleared on close only if it still refers to this form, so an older form
	/// closing leaves a newer one registered.
	/// </summary>
	public static CustomWaypointListForm Instance { get; private set; }

	/// <summary>
	/// Null when nothing is selected or when the placeholder row of an empty group is selected.
	/// </summary>
	public CustomLocation SelectedWaypoint => LstWaypoints.SelectedItemValue;

	public CustomWaypointListForm(IForm owner, string groupName)
		: base(owner) {
		Group = Controller.Instance.GetGroupByName(groupName);
		if (Group == null) {
			Group = Group.Default;
		}
		Construct();
	}

	private string _GetTitleBarText() {
		return "Custom Waypts: " + Group.GetDisplayName();
	}

	private void Construct() {
		int x = s_LastLoc.X;
		int y = s_LastLoc.Y;
		TitlebarHeight += 10;
		ConfigureMoveableDialog(x, y, 480, 480, _GetTitleBarText());
		// Two button rows sit at the bottom, each taking StandardHeight plus a 6 pixel gap.
		int buttonTop = base.Height - 2 * (lorriRo.Controls.iButton.StandardHeight + 6);
		int listBottom = buttonTop - 5;
		int buttonLeft = 10;
		int buttonGap = 9;
		// Half the width after three gaps: (480 - 27) / 2 = 226 pixels per button.
		int width = (480 - buttonGap * 3) / 2;
		BtnAdd = AddButton("Add", buttonLeft, buttonTop, width, BtnAdd_Click);
		buttonLeft = BtnAdd.Right + buttonGap;
		BtnEdit = AddButton("Edit", buttonLeft, buttonTop, width, BtnEdit_Click);
		// The second row starts under the first at the same left edge.
		buttonLeft = BtnAdd.Left;
		buttonTop = BtnAdd.Bottom + 6;
		BtnManage = AddButton("Options", buttonLeft, buttonTop, width, BtnManage_Click);
		buttonLeft = BtnManage.Right + buttonGap;
		iButton btnClose = AddButton("Close", buttonLeft, buttonTop, width, BtnClose_Click);
		btnClose.Highlighted = true;
		iControl.SetFontDependencies(btnClose, BtnManage, BtnAdd, BtnEdit);
		// The list fills the space between the title bar and the buttons, with a 5 pixel side
		// margin.
		LstWaypoints = new ScrollableListBox<CustomLocation>(this, 5, _titleBar.Bottom + 2, base.Width - 10, listBottom - _titleBar.Bottom - 2);
		LstWaypoints.HighlightOutline = SelectionPen;
		LstWaypoints.SelectedIndexChanged += LstWaypoints_SelectedIndexChanged;
		LstWaypoints.SelectedItemConfirmed += LstWaypoints_SelectedItemConfirmed;
		base.MainScrollPanel = LstWaypoints;
		_OnConstruct();
	}

	protected override void _OnShown() {
		Instance = this;
		base._OnShown();
		if (LstSelectionOnOpen != null) {
			// Scrolling to the row's top puts the preselected waypoint at the top of the view.
			LstWaypoints.SelectedIndex = LstWaypoints.IndexOf(LstSelectionOnOpen);
			if (LstWaypoints.SelectedItem != null) {
				LstWaypoints.Scrollbar.Value = LstWaypoints.SelectedItem.Control.Top;
			}
		} else {
			// In an empty group this selects the placeholder row.
			LstWaypoints.SelectedIndex = 0;
		}
	}

	protected override void _OnClosed() {
		if (Instance == this) {
			Instance = null;
		}
		base._OnClosed();
		// Clears the location of interest set by _SetMapPosition and asks the map to redraw.
		CurrentState.App.LocationOfInterest.SetCoordinate(Coordinate.Null, "CWPList-Closed");
		AviationMap.Instance.SetMapChanged("CloseCWPListForm");
	}

	/// <summary>
	/// The list closes first; on the next tick, the add form opens at the map centre for this
	/// group.
	/// </summary>
	private void BtnAdd_Click(iControl ctrl, Point mouseLoc) {
		Close();
		Platform.Instance.ExecuteOnNextTick(delegate {
			UI.Instance.CustomLocationForm_Show(null, AviationMap.Instance.CenterLocation, null, Group.Name, true);
		});
	}

	private void BtnEdit_Click(iControl ctrl, Point mouseLoc) {
		_HandleEdit();
	}

	private void BtnClose_Click(iControl ctrl, Point mouseLoc) {
		iDialogResult = iDialogResult.Cancel;
		Close();
	}

	protected override void _OnClosing() {
		// Remembered so the next instance opens at the same place.
		s_LastLoc = base.Location;
		base._OnClosing();
	}

	protected override bool _OnShowing() {
		// Competing edit forms are closed before binding. Then the group and custom locations are
		// made visible on the map so a selected waypoint can be seen; the setting is saved only
		// when it changes.
		CloseCompetingForms(EditTypeForm.Instance, EditTypeListForm.Instance, EditCustomWaypointForm.Instance);
		try {
			CurrentState.AppForm.CenterChildForm(this);
			BindList();
		} catch (Exception ex) {
			Log.ErrorLimited("SelectInstrument.EventHandler() - exception: {0}", ex);
		}
		if (!Group.IsVisible) {
			Controller.Instance.ShowGroup(Group.Name);
		}
		if (!CurrentState.Settings.AreCustomLocationsShown) {
			CurrentState.Settings.AreCustomLocationsShown = true;
			CurrentState.Settings.Save();
		}
		return base._OnShowing();
	}

	private void BindList() {
		LstWaypoints.ClearControls();
		// Sorting a copy leaves the order of Group.Locations untouched.
		List<CustomLocation> sortedLocations = new List<CustomLocation>(Group.Locations);
		sortedLocations.Sort();
		foreach (CustomLocation location in sortedLocations) {
			ScrollableListBox<CustomLocation>.ListItem listItem = LstWaypoints.AddItem(location.GetDisplayText(), location);
			listItem.Style = new StyleModifier {
				BackgroundBrush = location.Color.BackgroundBrush,
				TextColor = location.Color.TextColor,
				BorderPen = location.Color.OutlinePen
			};
			// Indenting the text by the row height leaves a square at the left for the icon drawn
			// in LstBoxControl_OnDrawn.
			listItem.TextIndent = listItem.Height;
			listItem.OnDrawn = LstBoxControl_OnDrawn;
		}
		_isEmpty = sortedLocations.Count == 0;
		if (_isEmpty) {
			// Placeholder row with a null value, so SelectedWaypoint stays null and Edit is not
			// highlighted.
			LstWaypoints.AddItem("(none added)", null);
		}
		LstWaypoints.RefreshControls();
		_SetButtonEnables();
	}

	private void LstBoxControl_OnDrawn(iControl ctrl, Graphics g, Bitmap targetBitmap, Point loc) {
		Bitmap bitmap = (ctrl.Tag as ScrollableListBox<CustomLocation>.ListItem).Value.IconType.Icon.Image.Bitmap;
		// Centres the icon vertically, and the same inset is used horizontally: a 30 pixel row
		// with a 20 pixel icon gives (30 - 20) >> 1 = 5.
		int inset = ctrl.Height - bitmap.Height >> 1;
		int x = ctrl.Left + loc.X + inset;
		int y = ctrl.Top + loc.Y + inset;
		Rectangle destRect = new Rectangle(x, y, bitmap.Width, bitmap.Height);
		g.DrawImage(bitmap, destRect, true);
	}

	private void _SetButtonEnables() {
		bool hasSelection = SelectedWaypoint != null;
		// Redraws only when a highlight actually changes: Edit marks a real selection and Add
		// marks an empty group.
		if (hasSelection != BtnEdit.Highlighted || BtnAdd.Highlighted != _isEmpty) {
			BtnEdit.Highlighted = hasSelection;
			BtnAdd.Highlighted = _isEmpty;
			DrawnPanel.Draw("Button Enables Toggled");
		}
	}

	private void LstWaypoints_SelectedItemConfirmed(ScrollableListBox<CustomLocation> listbox) {
		_HandleEdit();
	}

	private void LstWaypoints_SelectedIndexChanged(ScrollableListBox<CustomLocation> listbox) {
		try {
			if (SelectedWaypoint != null && 0 < LstWaypoints.Items.Count) {
				// The bounds check guards against an index left from a list that has since been
				// rebound with fewer rows.
				if (0 <= _lastSelectedIndex && _lastSelectedIndex < LstWaypoints.Items.Count) {
					// Restores the previously expanded row to its single-line text and standard
					// row height.
					ScrollableListBox<CustomLocation>.ListItem listItem = LstWaypoints.Items[_lastSelectedIndex];
					listItem.Height = 0;
					listItem.Control.Text = listItem.Value.GetDisplayText();
					listItem.Control.Height = LstWaypoints.RowHeight;
					listItem.Control.ResetTextBox();
				}
				CustomLocation selectedWaypoint = SelectedWaypoint;
				if (selectedWaypoint != null) {
					_SetMapPosition(selectedWaypoint);
					_lastSelectedIndex = LstWaypoints.SelectedIndex;
					// The description, if any, goes on a second line indented by two spaces.
					string descriptionLine = (string.IsNullOrEmpty(selectedWaypoint.Description) ? null : ("\n  " + selectedWaypoint.Description));
					string displayText = selectedWaypoint.GetDisplayText() + descriptionLine;
					LstWaypoints.SelectedItem.Text = displayText;
					Size size = LstWaypoints.SelectedControl.Font.MeasureText(displayText, LstWaypoints.SelectedControl.Width);
					// Row height is the measured text plus 10, kept between RowHeight and 300; a
					// measured height of 50 gives 60.
					int rowHeight = MathUtil.Clamp(size.Height + 10, LstWaypoints.RowHeight, 300);
					LstWaypoints.SelectedItem.Height = rowHeight;
					LstWaypoints.RefreshLayout();
					// Scrolls up only when the row's top has moved above the visible area, so the
					// expanded row starts in view.
					if (LstWaypoints.Scrollbar.Value > LstWaypoints.SelectedItem.Control.Top) {
						LstWaypoints.Scrollbar.Value = LstWaypoints.SelectedItem.Control.Top;
					}
					LstWaypoints.Draw("ExpandFlightPlan");
				}
			}
		} catch (Exception ex) {
			Log.ErrorLimited("LoadFlightPlanForm.EventHandler() - exception: {0}", ex);
		}
		// Runs even when the handler above threw, keeping the buttons in step with the selection.
		_SetButtonEnables();
	}

	private void BtnManage_Click(iControl button, Point mousePos) {
		// Nothing to offer when there are no waypoints and no other group.
		if (_isEmpty && Controller.Instance.AllGroups.Count <= 1) {
			return;
		}
		_lastManageClick = mousePos;
		PopupMenu popupMenu = new PopupMenu("Select Option", Coordinate.Null, mousePos, this);
		if (!_isEmpty) {
			popupMenu.AddItem("Edit Multiple Waypoints", null, _ChangeMultipleWaypoints);
			popupMenu.AddItem("Map Display: " + Group.DisplayModeDesc(), null, _SelectDisplayMode);
		}
		if (Controller.Instance.AllGroups.Count > 1) {
			popupMenu.AddItem("Edit another Group", null, _SelectAnotherGroup);
		}
		popupMenu.Show();
	}

	/// <summary>
	/// Lists every group except this one and shows the menu only if at least one is listed.
	/// </summary>
	private void _SelectAnotherGroup(Coordinate coord, Point mouseLoc, object tag) {
		PopupMenu popupMenu = new PopupMenu("Select Group to Edit", Coordinate.Null, mouseLoc, this);
		foreach (Group allGroup in Controller.Instance.AllGroups) {
			if (allGroup != Group) {
				popupMenu.AddItem(allGroup.GetDisplayName(), null, allGroup.Name, _EditAnotherGroup);
			}
		}
		if (popupMenu.MenuItemsCount > 0) {
			popupMenu.Show();
		}
	}

	private void _EditAnotherGroup(Coordinate coord, Point mouseLoc, string groupName) {
		PopupMenu.CloseActiveInstance();
		UI.Instance.CustomLocationsListForm_Show(null, null, groupName);
	}

	private void _SelectDisplayMode(Coordinate coord, Point mouseLoc, object tag) {
		PopupMenu popupMenu = new PopupMenu("Select Group Display Mode", Coordinate.Null, mouseLoc, this);
		char displayMode = Group.DisplayMode;
		// Each item passes its mode character to _SetDisplayMode, and the radio mark shows the
		// current mode.
		popupMenu.AddItem("Icon & Text", popupMenu.RadioImage(displayMode == 'B'), 'B', _SetDisplayMode);
		popupMenu.AddItem("Icon Only", popupMenu.RadioImage(displayMode == 'I'), 'I', _SetDisplayMode);
		popupMenu.AddItem("Text Only", popupMenu.RadioImage(displayMode == 'T'), 'T', _SetDisplayMode);
		popupMenu.Show();
	}

	private void _SetDisplayMode(Coordinate coord, Point mouseLoc, char mode) {
		// Every label is marked dirty so it is re-rendered in the new mode; the group is saved and
		// the map redrawn.
		if (Group.DisplayMode != mode) {
			Group.DisplayMode = mode;
			foreach (CustomLocation location in Group.Locations) {
				location.IsRenderedLabelDirty = true;
			}
			Group.Save();
			AviationMap.Instance.SetMapChanged("CwpDisplayModeToggled");
		}
		// Reopens the Options menu at the last click position whether or not the mode changed.
		BtnManage_Click(BtnManage, _lastManageClick);
	}

	private void _ChangeMultipleWaypoints(Coordinate coord, Point mouseLoc, object tag) {
		string[] captions = new string[LstWaypoints.Items.Count];
		bool[] selected = new bool[LstWaypoints.Items.Count];
		int index = 0;
		// Captions and check states come from the current rows, pre-ticking waypoints from the
		// previous bulk selection.
		foreach (ScrollableListBox<CustomLocation>.ListItem item in LstWaypoints.Items) {
			captions[index] = item.Text;
			if (_multiCwpList.Contains(item.Value)) {
				selected[index] = true;
			}
			index++;
		}
		_selectionFrm = new CheckBoxListForm(this, "Select Waypoints to Modify", "Next", allowSelectAll: true, captions, selected, "Select Type", _SelectWaypointsByType);
		_selectionFrm.ShowDialog();
		// The choice is read back from the selected array after the modal dialog returns and
		// replaces the previous selection.
		_multiCwpList.Clear();
		for (int i = 0; i < selected.Length; i++) {
			if (selected[i]) {
				_multiCwpList.Add(LstWaypoints.Items[i].Value);
			}
		}
		// The operation menu appears only when at least one waypoint is checked.
		if (0 < _multiCwpList.Count) {
			PopupMenu popupMenu = new PopupMenu("Select Operation for '" + _multiCwpList.Count.ToString() + "' Waypoints", Coordinate.Null, Platform.Instance.MousePosition, this);
			popupMenu.AddItem("Move to another Group", null, _SelectGroup);
			popupMenu.AddItem("Set Type", null, _SelectType);
			popupMenu.AddItem("Change Color", null, _SelectColor);
			popupMenu.AddItem("Change Size", null, _SelectSize);
			popupMenu.AddItem("Delete these Waypoints", null, "Delete", _SelectDelete);
			popupMenu.Show();
		}
	}

	private void _OnSelectMultipleWaypointOperation() {
		foreach (CustomLocation multiCwp in _multiCwpList) {
			_opMethod(multiCwp);
			multiCwp.IsRenderedLabelDirty = true;
		}
		// Every group is saved, since moving waypoints changes groups other than this one.
		foreach (Group allGroup in Controller.Instance.AllGroups) {
			allGroup.Save();
		}
		// Clearing the selection before rebinding drops any reference to a moved or deleted
		// waypoint.
		LstWaypoints.SelectedItemValue = null;
		BindList();
		LstWaypoints.PresentationNeedsRefreshed = true;
		LstWaypoints.Draw("Items Changed");
	}

	private void _SelectDelete(Coordinate coord, Point mouseLoc, object tag) {
		iMessageBox.HighlightButtonIndex = 2;
		// The Delete button is highlighted; on Yes, removal runs through the shared bulk path.
		if (iMessageBox.ShowModal(null, "Are you sure you want to delete these '" + _multiCwpList.Count.ToString() + "' waypoints?", "Confirm Deletion", iMessageBox.Buttons.YesNo, "Delete", "Cancel", null) == iDialogResult.Yes) {
			_opName = "Delete";
			_opPhrase = "Delete";
			_opMethod = _SetDelete;
			_ExecuteOperation(_opName, _SetDelete);
		}
	}

	private void _SetDelete(CustomLocation cl) {
		// Removes the waypoint from the list of the group it belongs to.
		cl.GetGroup().Locations.Remove(cl);
	}

	private void _SelectColor(Coordinate coord, Point mouseLoc, object tag) {
		_opName = "Color";
		_opMethod = _SetColor;
		PopupMenu.CreateStringListSelectionMenu(this, "Select Target Color", Settings.ColorOptionTable.Keys, "", Platform.Instance.MousePosition, _OnSelectTargetName).Show();
	}

	private void _SetColor(CustomLocation cl) {
		// An unknown key leaves the colour unchanged; the type and size setters below behave the
		// same way.
		if (Settings.ColorOptionTable.TryGetValue(_opTarget, out var color)) {
			cl.Color = color;
		}
	}

	private void _SelectType(Coordinate coord, Point mouseLoc, object tag) {
		_opName = "Type";
		_opMethod = _SetType;
		PopupMenu.CreateStringListSelectionMenu(this, "Select Target Type", TypeOption.GetListNames(), "", Platform.Instance.MousePosition, _OnSelectTargetName).Show();
	}

	private void _SetType(CustomLocation cl) {
		if (TypeOption.Table.TryGetValue(_opTarget, out var iconType)) {
			cl.IconType = iconType;
		}
	}

	private void _SelectSize(Coordinate coord, Point mouseLoc, object tag) {
		_opMethod = _SetSize;
		PopupMenu.CreateStringListSelectionMenu(this, "Select Target Size", Settings.SizeOptionTable.Keys, "", Platform.Instance.MousePosition, _OnSelectTargetName).Show();
	}

	private void _SetSize(CustomLocation cl) {
		if (Settings.SizeOptionTable.TryGetValue(_opTarget, out var size)) {
			cl.Size = size;
		}
	}

	private void _SelectGroup(Coordinate coord, Point mouseLoc, object tag) {
		_opMethod = _SetGroup;
		// The preselected entry is the selected waypoint's group, or this group when nothing is
		// selected.
		PopupMenu popupMenu = PopupMenu.CreateStringListSelectionMenu(this, "Select Target Group", Controller.Instance.GetGroupDisplayNames(), (SelectedWaypoint?.GetGroup() ?? Group).GetDisplayName(), Platform.Instance.MousePosition, _OnSelectTargetName, useFormWidthToFit: true);
		// Appended and then highlighted as the last item.
		popupMenu.AddItem("Create New Group", null, _AddNewGroup);
		popupMenu.HighlightLastItem();
		popupMenu.Show();
	}

	private void _SetGroup(CustomLocation cl) {
		// Menu entries are display names, so the target is converted back to a group name.
		string name = Group.GetNameFromDisplayName(_opTarget);
		cl.SetGroup(name, true);
	}

	private void _AddNewGroup(Coordinate coord, Point point, object tag) {
		// When a group is created, its display name is used as the target, as if it had been
		// picked from the menu.
		Group group = lorriRo.Application.MainMenuController.CustomLocations_AddGroup("");
		if (group != null) {
			_OnSelectTargetName(coord, point, group.GetDisplayName());
		}
	}

	private void _OnSelectTargetName(Coordinate coord, Point mouseLoc, string name) {
		_opTarget = name;
		// For example "Change Color to '<target>'".
		_opPhrase = "Change " + _opName + " to '" + _opTarget + "'";
		_ExecuteOperation(_opName, _opMethod);
	}

	private void _SelectWaypointsByType(iControl btn, Point mouseLoc) {
		PopupMenu.CreateStringListSelectionMenu(this, "Select Waypoints of Type", TypeOption.GetListNames(), "", Platform.Instance.MousePosition, _OnSelectWaypointsByType).Show();
	}

	private void _OnSelectWaypointsByType(Coordinate coord, Point mouseLoc, string typeName) {
		int index = 0;
		foreach (ScrollableListBox<CustomLocation>.ListItem item in LstWaypoints.Items) {
			// Ticks every row whose icon type name matches, in both the selection array and the
			// checkbox; existing ticks are kept.
			if (item.Value.IconType.Name == typeName) {
				_selectionFrm.SelectionList[index] = true;
				_selectionFrm.CheckBoxes[index].Checked = true;
			}
			index++;
		}
		_selectionFrm.MainScrollPanel.Draw("SelectionChanged");
	}

	private void _ExecuteOperation(string opName, Action<CustomLocation> opMethod) {
		// The operation runs from the _opMethod field set by the menu handler.
		_OnSelectMultipleWaypointOperation();
	}

	private bool _OnAllWaypointsDeleted() {
		// Asks only when the group is empty and is not the default group; it returns true once the
		// question is asked, whatever the answer.
		if (Group.Locations.Count == 0 && Group != Group.Default) {
			iMessageBox.HighlightButtonIndex = 2;
			if (iMessageBox.ShowModal(this, "Do you also want to delete this group '" + Group.Name + "'?", "Delete Group '" + Group.Name + "'?", iMessageBox.Buttons.YesNo, "Delete", "Cancel", null) == iDialogResult.Yes) {
				Controller.Instance.RemoveGroup(Group.Name);
				Close();
			}
			return true;
		}
		return false;
	}

	private void _HandleEdit() {
		try {
			_ = LstWaypoints.SelectedIndex;
			// The waypoint is captured before Close so it can be used for centring and editing
			// afterwards.
			CustomLocation cl = LstWaypoints.SelectedItemValue;
			Close();
			_SetMapPosition(cl);
			Platform.Instance.ExecuteOnNextTick(delegate {
				// The edit form opens on the next tick and is set to reopen the list when it
				// closes.
				new EditCustomWaypointForm(null, Group, cl) {
					ShowCustomWaypointWhenClosed = SelectedWaypoint,
					OpenListFormOnClose = true
				}.Show();
			});
		} catch (Exception ex) {
			Log.ErrorLimited("CustomLocationsLisForm.EventHandler() - exception: {0}", ex);
		}
	}

	private void BtnOptions_Click(iControl button, Point mousePos) {
		Close();
		// The group visibility settings open on the next tick, at the click position.
		Platform.Instance.ExecuteOnNextTick(delegate {
			lorriRo.Application.MainMenuController.SetCustomLocationGroupVisibilities(mousePos);
		});
	}

	private void BtnViewMap_Click(iControl button, Point mousePos) {
		CustomLocation customLocation = LstWaypoints.SelectedItemValue;
		Close();
		// Shows the context options for the selected waypoint's location after the list closes.
		UI.Instance.ShowContextOptions(customLocation.Location, customLocation, false);
	}

	private void _SetMapPosition(CustomLocation cl) {
		AviationMap instance = AviationMap.Instance;
		Coordinate location = cl.Location;
		// Target screen point: the centre shifted by half the dialog, down by (Height - 40) / 2 in
		// portrait or right by Width / 2 in landscape.
		Point p = new Point(Constants.Width / 2, Constants.Height / 2);
		if (Constants.IsPortraitMode) {
			p.Y += (base.Height - 40) / 2;
		} else {
			p.X += base.Width / 2;
		}
		Coordinate centerLocation = instance.CenterLocation;
		instance.GetUpdatedProjection(_proj);
		Coordinate t = _proj.ScreenXYToCoord(p.X, p.Y);
		// Offset from the coordinate under the target point to the current centre.
		Coordinate lhsCoord = Coordinate.FromBaseUnits(centerLocation.Latitude.BaseUnits - t.Latitude.BaseUnits, centerLocation.Longitude.BaseUnits - t.Longitude.BaseUnits);
		// Adding that offset to the waypoint makes it land on the target point, beside the dialog
		// rather than under it.
		Coordinate centerLocation2 = location + lhsCoord;
		// Aircraft tracking is switched off before the map is recentred.
		instance.TrackingAirplane = false;
		instance.CenterLocation = centerLocation2;
		CurrentState.App.LocationOfInterest.SetCoordinate(cl.Location, "CWP-SetMapPos");
	}
}
