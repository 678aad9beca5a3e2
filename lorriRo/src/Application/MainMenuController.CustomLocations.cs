/*
 * Drives the chain of popup menus for custom waypoints: the main options menu, the
 * display-quantity picker, the group-management menus (create, delete, rename, merge) and the
 * group-visibility menu. Each menu item's callback receives only a coordinate, a click point and a
 * tag, so the static fields _customLocPos, _prevClickPoint, _groupOperation and _groupName carry
 * state from one menu to the next. The field must be set before the follow-up menu's callback
 * reads it. For example, CustomLocations_ModifyGroupSelect stores the operation that
 * CustomLocations_ModifyGroup switches on. Most handlers finish by rebuilding a menu at the stored
 * point, so the user stays in the same menu flow after each change.
 */
using System;
using System.Drawing;
using lorriRo.Controls;
using lorriRo.MapControls;
using lorriRo.Data;
using lorriRo.MapLayers;

namespace lorriRo.Application
{
	public partial class MainMenuController
	{
		public MainMenuController()
		{
		}
		
		/// <summary>
		/// Nested class that gives code inside MainMenuController a Control.MousePosition property,
		/// which reads the position from Platform.Instance.
		/// </summary>
		internal class Control
		{
			public static System.Drawing.Point MousePosition {
				get {
					return Platform.Instance.MousePosition;
				}
			}
		}
		
		/// <summary>
		/// Pairs an alerting BaselineMode with an IsMainMenu flag.
		/// </summary>
		private struct CollisionAlertArgs
		{
			public lorriRo.Alerting.BaselineMode Mode;
			public bool IsMainMenu;
			
			public CollisionAlertArgs( lorriRo.Alerting.BaselineMode mode, bool isMainMenu )
			{
				this.Mode = mode;
				this.IsMainMenu = isMainMenu;
			}
		}

		/// <summary>
		/// Adapts the Terrain2D layer's opacity to IHasOpacity so that an opacity form can adjust
		/// it. Colour inversion is reported as unsupported, and its method does nothing.
		/// </summary>
		private class TerrainLayerOpacitySetter : IHasOpacity
		{
			public bool CanInvertColors { get { return false; } }
			public bool AreColorsInverted { get { return false; } }
			public void InvertColors() { }
			
			public static int GetOpacity()
			{
				return MapLayers.Terrain2D.Opacity;
			}
			
			/// <summary>
			/// While the form is open, any value from 0 to 100 is applied. On close, the value is
			/// pulled into 30..80, so 95 becomes 80 and 10 becomes 30.
			/// </summary>
			public void OnOpacityFormClosed()
			{
				this.SetOpacity( MathUtil.Clamp( this.Opacity, 30, 80 ) );
			}
			
			public bool IsActive { get { return true; } }
			
			public int Opacity { get { return GetOpacity(); } }
			
			public string GetCaption()
			{
				return "Terrain Opacity";
			}
			
			public int MinOpacity { get { return 00; } }
			public int MaxOpacity { get { return 100; } }
			
			/// <summary>
			/// Writes the value straight to the layer and flags the map as changed so the new
			/// opacity gets painted.
			/// </summary>
			public void SetOpacity( int opacity )
			{
				MapLayers.Terrain2D.Opacity = opacity;
				CurrentState.AviationMap.SetMapChanged( "TerrainLayerOpacityChanged" );
			}
		}

		private static void ShowHtmlForm( string filepath )
		{
			lorriRo.Forms.HTMLForm.ShowHTMLForm( null, filepath );
		}
		
		private static void SetupMenu_Timers( Coordinate coord, System.Drawing.Point clickPoint, object tag )
		{
			iTimer.ShowListForm();
		}

		private static void _ManageCustomLocationTypes( Coordinate coord, System.Drawing.Point clickPoint, object tag )
		{
			lorriRo.Data.CustomLocation.EditTypeListForm.ShowForm();
		}
		
		private static void EditCustomLocations( Coordinate coord, System.Drawing.Point clickPoint, object tag )
		{
			EditCustomLocations( clickPoint );
		}
		
		/// <summary>
		/// Remembers the click point so _SetDispQuant can reopen this same menu where it was first
		/// shown.
		/// </summary>
		public static void EditCustomLocations( System.Drawing.Point clickPoint )
		{
			_customLocPos = clickPoint;
			
			var menu = new PopupMenu( "Custom Waypoint Options", Coordinate.Null, clickPoint, CurrentState.AppForm );
			menu.AddItem( "Create Custom Waypoint", Constants.ImagesDir + "CustomWaypointAdd.png", CustomLocations_CreateNew );
			// Group options appear only when at least one waypoint exists. With several groups the
			// user gets the group manager. With a single group, the item opens that group's list
			// directly, tagged with the last edited group name.
			if ( CustomLocation.Controller.Instance.AllCount() > 0 )
			{
				if ( CustomLocation.Controller.Instance.AllGroups.Count > 1 )
				{
					menu.AddItem( "Manage Groups", Constants.ImagesDir + "CustomWaypointEdit.png", CustomLocations_ManageGroups );
				}
				else
				{
					menu.AddItem( "Edit Waypoints", Constants.ImagesDir + "CustomWaypointEdit.png", CustomLocation.Group.LastEditedGroupName, CustomLocations_EditGroup );
				}
			}
			menu.AddItem( "Manage Types", Constants.ImagesDir + "CustomWaypointEdit.png", _ManageCustomLocationTypes );
			menu.AddItem( "Import from KML", null, CustomLocations_ImportKML );
			
			menu.AddItem( "Display Quantity: " + CustomLocation.DisplayQuantity, null, CustomLocations_SetDispQuant );
			
			// The Show overload that takes a Point callback, here
			// SetCustomLocationGroupVisibilities, is used only when there is more than one group.
			if ( CustomLocation.Controller.Instance.AllGroups.Count <= 1 )
			{
				menu.Show();
			}
			else
			{
				menu.Show( SetCustomLocationGroupVisibilities );
			}
		}
		
		private static void CustomLocations_SetDispQuant( Coordinate coord, System.Drawing.Point mouseLoc, object tag )
		{
			var cwpMenu = new PopupMenu( "Set Waypoint Display Quantity", Coordinate.Null, mouseLoc, CurrentState.AppForm );
			
			_AddDispQuantToMenu( cwpMenu, CustomLocation.DispQuant.Less, CustomLocation.DispQuant.Moderate, CustomLocation.DispQuant.More, CustomLocation.DispQuant.Most );
			
			cwpMenu.Show();
		}
		
		/// <summary>
		/// Adds one radio item per value and highlights the one that matches the saved setting, so
		/// the current choice is marked on open.
		/// </summary>
		private static void _AddDispQuantToMenu( PopupMenu menu, params CustomLocation.DispQuant[] dqList )
		{
			foreach ( var dq in dqList )
			{
				bool isSelected = dq == CurrentState.Settings.CustomLocDispQnty;
				menu.AddItem( dq.ToString(), menu.RadioImage( isSelected ), dq, _SetDispQuant );
				if ( isSelected )
				{
					menu.HighlightLastItem();
				}
			}
		}
		
		/// <summary>
		/// The setting is saved and the map repainted only when the choice actually changes. Either
		/// way the main custom-waypoint menu is reopened at the remembered point.
		/// </summary>
		private static void _SetDispQuant( Coordinate coord, System.Drawing.Point mouseLoc, CustomLocation.DispQuant dq )
		{
			if ( CurrentState.Settings.CustomLocDispQnty != dq )
			{
				CurrentState.Settings.CustomLocDispQnty = dq;
				CurrentState.Settings.Save();
				AviationMap.Instance.SetMapChanged( "CwpDispQuantChanged" ); // repaint needed
			}
			EditCustomLocations( _customLocPos );
		}
		
		private static void CustomLocations_ImportKML( Coordinate coord, System.Drawing.Point mouseLoc, object tag )
		{
			var importer = new CustomLocation.KmlImporter();
			importer.SelectImport( mouseLoc );
		}
		
		/// <summary>
		/// The new waypoint form starts at the current location, not at the clicked coordinate.
		/// </summary>
		private static void CustomLocations_CreateNew( Coordinate coord, System.Drawing.Point point, object tag )
		{
			UI.Instance.CustomLocationForm_Show( CurrentState.AppForm, CurrentState.PersistentState.CurrentLocation, null, null );
		}
		
		private static void CustomLocations_ManageGroups( Coordinate coord, System.Drawing.Point point, object tag )
		{
			CustomLocations_ManageGroups( point );
		}
		
		/// <summary>
		/// With exactly one group there is nothing to manage, so this falls back to the main menu.
		/// Otherwise the point is stored so that delete, rename and merge can return here.
		/// </summary>
		private static void CustomLocations_ManageGroups( System.Drawing.Point point )
		{
			if ( CustomLocation.Controller.Instance.AllGroups.Count == 1 )
			{
				EditCustomLocations( point );
				return;
			}
			
			_prevClickPoint = point;
			var cwpGroupMenu = new PopupMenu( "Custom Waypoint Group Options", Coordinate.Null, point );
			
			// The tags "Delete", "Rename" and "Merge" become the operation string. They must match
			// the case labels in CustomLocations_ModifyGroup, or that method only logs an error.
			cwpGroupMenu.AddItem( "Create New Group", null, "", CustomLocations_AddGroup );
			cwpGroupMenu.AddItem( "Delete Group", null, "Delete", CustomLocations_ModifyGroupSelect );
			cwpGroupMenu.AddItem( "Rename Group", null, "Rename", CustomLocations_ModifyGroupSelect );
			cwpGroupMenu.AddItem( "Merge Groups", null, "Merge", CustomLocations_ModifyGroupSelect );
			
			cwpGroupMenu.Show( EditCustomLocations );
		}

		/// <summary>
		/// After a group is created or found, the create-waypoint form opens immediately.
		/// </summary>
		private static void CustomLocations_AddGroup( Coordinate coord, System.Drawing.Point point, string defaultGroupName )
		{
			if ( CustomLocations_AddGroup( defaultGroupName ) != null )
			{
				CustomLocations_CreateNew( coord, point, null );
			}
		}

		/// <summary>
		/// Prompts for a name and returns null when the name fails IsValidName (after a warning) or
		/// when no group comes back. GetOrCreateGroup is handed the name, so an existing group with
		/// that name can be returned rather than a new one. A successful result becomes the last
		/// edited group.
		/// </summary>
		public static CustomLocation.Group CustomLocations_AddGroup( string defaultGroupName )
		{
			string groupName = UI.Instance.Keyboard_GetInput( null, "Enter New Group Name", "Done", defaultGroupName );
			if ( !CustomLocation.Group.IsValidName( groupName ) )
			{
				CustomLocation.Group.ShowBadGroupNameWarning( groupName );
				return null;
			}
			
			var grp = CustomLocation.Controller.Instance.GetOrCreateGroup( groupName );
			if ( grp == null )
			{
				return null;
			}
			
			CustomLocation.Group.LastEditedGroupName = grp.Name;
			return grp;
		}

		/// <summary>
		/// Lists every group except Default, highlights the last edited one, and stores the
		/// operation for the selection callback to read.
		/// </summary>
		private static void CustomLocations_ModifyGroupSelect( Coordinate coord, System.Drawing.Point point, string operation )
		{
			var cwgrSelectMenu = new PopupMenu( "Select Group to " + operation, coord, point );
			foreach ( var group in CustomLocation.Controller.Instance.AllGroups )
			{
				if ( group == CustomLocation.Group.Default )
				{
					continue;
				}
				
				cwgrSelectMenu.AddItem( group.GetDisplayName(), null, group, CustomLocations_ModifyGroup );
				if ( group.Name == CustomLocation.Group.LastEditedGroupName )
				{
					cwgrSelectMenu.HighlightLastItem();
				}
			}
			
			_groupOperation = operation;
			cwgrSelectMenu.Show( CustomLocations_ManageGroups );
		}
		
		private static void CustomLocations_ModifyGroup( Coordinate coord, System.Drawing.Point point, CustomLocation.Group group )
		{
			// The operation comes from the static field set in CustomLocations_ModifyGroupSelect,
			// not from the menu item's tag.
			switch ( _groupOperation )
			{
				case "Delete":
				{
					iMessageBox.HighlightButtonIndex = 2;
					if ( iMessageBox.ShowModal( null, "Delete Custom Waypoint Group '" + group.GetDisplayName() + "'?", "Confirm Deletion of Custom Waypoints", iMessageBox.Buttons.YesNo, "Delete It", "Keep It" ) == iDialogResult.Yes )
					{
						CustomLocation.Controller.Instance.RemoveGroup( group.Name );
					}
					// The group menu is reopened whether or not the user confirmed the deletion.
					CustomLocations_ManageGroups( _prevClickPoint );
					break;
				}
				case "Rename":
				{
					// Default is rejected both by reference and by the literal name "Default".
					if ( group == CustomLocation.Group.Default || group.Name == "Default" )
					{
						iMessageBox.ShowModal( null, "iFly does not permit you to rename the 'Default' group.", "Default Group - Not Changeable", iMessageBox.Buttons.OK );
						return;
					}
					string newName = UI.Instance.Keyboard_GetInput( null, "Enter New Group Name", "Done", group.Name );
					if ( !CustomLocation.Group.IsValidName( newName ) )
					{
						CustomLocation.Group.ShowBadGroupNameWarning( newName );
						return;
					}
					// An empty name does nothing further and does not reopen the group menu.
					if ( !String.IsNullOrEmpty( newName ) )
					{
						if ( CustomLocation.Controller.Instance.DoesGroupExist( newName ) )
						{
							iMessageBox.ShowModal( null, "There is already a group with name '" + newName + "'.", "Name Conflict", iMessageBox.Buttons.OK );
						}
						else
						{
							// Each location's GroupName is updated to match the new group name
							// before the group is saved.
							group.Name = newName;
							foreach ( var item in group.Locations )
							{
								item.GroupName = newName;
							}
							group.Save();
							CustomLocation.Group.LastEditedGroupName = group.Name;
						}
						CustomLocations_ManageGroups( _prevClickPoint );
					}
					break;
				}
				case "Merge":
				{
					// The target list excludes the source group. The source is remembered by name
					// because the merge callback only receives the chosen target.
					var cwgrMergeMenu = new PopupMenu( "Select Merge Group Target", coord, point );
					foreach( var grp in CustomLocation.Controller.Instance.AllGroups )
					{
						if ( grp != group )
						{
							cwgrMergeMenu.AddItem( grp.GetDisplayName(), null, grp, CustomLocations_MergeGroup );
						}
					}
					_groupName = group.Name;
					cwgrMergeMenu.Show();
					
					break;
				}
				default:
				{
					Log.Error( "CustomLocations_ModifyGroup() - unknown op: {0}", _groupOperation );
					break;
				}
			}
		}
		
		/// <summary>
		/// Looks up the source group again by its stored name and logs an error and stops if it no
		/// longer exists.
		/// </summary>
		private static void CustomLocations_MergeGroup( Coordinate coord, System.Drawing.Point point, CustomLocation.Group targetGroup )
		{
			var cwgrSourceGrp = CustomLocation.Controller.Instance.GetGroupByName( _groupName );
			if ( cwgrSourceGrp == null )
			{
				Log.Error( "CWP.Merge() - source group not found: {0}", _groupName );
				return;
			}
			
			iMessageBox.HighlightButtonIndex = 2;
			if ( iMessageBox.ShowModal( null, "Merge Waypoint from group '" + _groupName + "' into group '" + targetGroup.Name + "'?", "Merge Groups?", iMessageBox.Buttons.YesNo, "Merge", "Cancel" ) == iDialogResult.Yes )
			{
				// Locations are moved by reference and retagged with the target's name. The source
				// list is then emptied and the group removed, and only the target is saved.
				foreach ( var item in cwgrSourceGrp.Locations )
				{
					item.GroupName = targetGroup.Name;
					targetGroup.Locations.Add( item );
				}
				
				cwgrSourceGrp.Locations.Clear();
				CustomLocation.Controller.Instance.RemoveGroup( cwgrSourceGrp.Name );
				targetGroup.Save();
				CustomLocation.Group.LastEditedGroupName = targetGroup.Name;
				CustomLocations_ManageGroups( _prevClickPoint );
			}
		}
		
		private static void CustomLocations_EditGroup( Coordinate coord, System.Drawing.Point point, string groupName )
		{
			// The list form is opened on the next platform tick rather than inside the menu
			// callback itself.
			Platform.Instance.ExecuteOnNextTick( () =>
			{
				UI.Instance.CustomLocationsListForm_Show( CurrentState.AppForm, null, groupName );
			} );
		}
		
		/// <summary>
		/// Stores the point so that toggling a group can rebuild this menu in place. With one group
		/// or none, it falls back to the main menu instead.
		/// </summary>
		public static void SetCustomLocationGroupVisibilities( Point clickPoint )
		{
			_prevClickPoint = clickPoint;
			
			if ( CustomLocation.Controller.Instance.AllGroups.Count <= 1 )
			{
				EditCustomLocations( clickPoint );
				return;
			}
			
			var menu = new PopupMenu( "Select Visible Groups", Coordinate.Null, clickPoint );
			foreach ( var grp in CustomLocation.Controller.Instance.AllGroups )
			{
				// Each row shows the name and waypoint count, for example "Home [12]". Its check
				// image reflects visibility, and an Edit button tagged with the group is attached.
				// The button is 90 wide and 10 pixels shorter than the row.
				menu.AddItem( grp.Name + " [" + grp.Locations.Count + "]", menu.CheckImage( grp.IsVisible ), grp, CustomLocations_SelectVisibleGroup );
				if ( grp.Name == CustomLocation.Group.LastEditedGroupName )
				{
					menu.HighlightLastItem();
				}
				
				var btnGroupEdit = new iButton( "Edit", new Rectangle( 0, 0, 90, menu.RowHeight - 10 ) );
				btnGroupEdit.Tag = grp;
				btnGroupEdit.Click += new Action<iControl, Point>( _EditGroup );
				menu.AddControlToLastItem( btnGroupEdit );
			}
			
			menu.AddItem( "More Options", null, EditCustomLocations );
			menu.Show();
		}
		
		/// <summary>
		/// Closes the open popup first. For an empty group other than Default, it offers deletion.
		/// A confirmed delete returns without opening the list, and otherwise the group's waypoint
		/// list form is shown.
		/// </summary>
		private static void _EditGroup( iControl btn, Point mouseLoc )
		{
			PopupMenu.CloseActiveInstance();
			
			var grp = btn.Tag as CustomLocation.Group;
			if ( grp != null )
			{
				if ( grp.Locations.Count == 0 && grp != CustomLocation.Group.Default )
				{
					iMessageBox.HighlightButtonIndex = 2;
					if ( iMessageBox.ShowModal( null, "Custom Waypoint group '" + grp.Name + "' has no waypoints.  Would you like to delete this group?", "Delete Empty Group?", iMessageBox.Buttons.YesNo, "Delete It", "Keep It" ) == iDialogResult.Yes )
					{
						CustomLocation.Controller.Instance.RemoveGroup( grp.Name );
						return;
					}
				}
				UI.Instance.CustomLocationsListForm_Show( CurrentState.AppForm, null, grp.Name );
			}
		}
		
		private static void CustomLocations_SelectVisibleGroup( Coordinate coord, System.Drawing.Point point, CustomLocation.Group group )
		{
			if ( group.IsVisible )
			{
				CustomLocation.Group.LastEditedGroupName = group.Name;    // remember which group the user last manipulated.
				CustomLocation.Controller.Instance.HideGroup( group.Name );
			}
			else
			{
				CustomLocation.Controller.Instance.ShowGroup( group.Name );
			}
			
			// Rebuilds the menu at the stored point so the check marks and counts reflect the
			// change.
			SetCustomLocationGroupVisibilities( _prevClickPoint );
		}
	}
}
