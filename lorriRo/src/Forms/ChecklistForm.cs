/*
 * Shows a full-screen checklist dialog in one of two modes: a content mode where the user ticks
 * items and sections collapse as they complete, and a template mode where sections, sub-sections
 * and items are added, renamed, reordered, transferred or deleted. The static EditChecklist sets
 * the shared Checklist.Current and opens the form. The constructor builds the title row and a
 * scroll panel, and FillPanel walks the groups recursively, recording each header and item box in
 * dictionaries so later handlers can recolor, retitle or scroll to them. Structural changes go
 * through _RedoLayout, which discards and rebuilds every panel control from the model. Switching
 * mode closes the form and reopens it on the next tick, and the list is saved on close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using lorriRo.Controls;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace lorriRo.Forms
{
	/// <summary>
	/// Only one instance is tracked at a time through ActiveInstance, which is set when the form is
	/// shown and cleared on dispose.
	/// </summary>
	internal class ChecklistForm : iForm, IVerticalProfileView
	{
		/// <summary>
		/// Set in _OnShowing and cleared in Dispose only while it still points at that instance;
		/// the static create-new menus use it as their parent and to blank its layout.
		/// </summary>
		public static ChecklistForm ActiveInstance { get; private set; }

		/// <summary>
		/// Wraps Checklist.Current so every static and instance method here reads and writes the
		/// same shared checklist; selecting, restoring, importing and cloning all replace it.
		/// </summary>
		private static Checklist CurrentChecklist
		{
			get => Checklist.Current;
			set => Checklist.Current = value;
		}

		/// <summary>
		/// Raised at the end of _OnClosing with the checklist that is current after closing, which
		/// is null when an IsNull list was dropped or the list was deleted.
		/// </summary>
		public static event Action<Checklist> OnFormClosed;


		/// <summary>
		/// The restore string is captured now, while this instance still holds it, and only when
		/// preserveRestoreString is set, so the undo snapshot taken by Clear survives the reopen;
		/// the deferral lets this form finish closing first.
		/// </summary>
		public void EditChecklist_NextTick(Checklist checklist, bool editTemplate, bool preserveRestoreString = false)
		{
			var rs = preserveRestoreString ? RestoreString : null;
			Platform.Instance.ExecuteOnNextTick("EditChecklist", () =>
			{
				EditChecklist(this.Owner, checklist, editTemplate, rs);
			});
		}

		/// <summary>
		/// Any open instance is closed before a new one opens. Without a parent, the current modal
		/// form is used. A null or IsNull checklist diverts to the select-or-create menu instead of
		/// opening the form, and ShowDialog makes the new form modal.
		/// </summary>
		public static void EditChecklist(IForm parent, Checklist checklist, bool editTemplate, string restoreString = null)
		{
			if (ActiveInstance != null) // if this is an alternate instance, then close the current, before opening a new one.
			{
				ActiveInstance.Close();
			}

			// Opening the checklist also clears the pending checklist alert flag in persistent
			// state.
			CurrentState.PersistentState2.ShouldShowCheckListAlert = false;
			if (parent == null)
			{
				if (iForm.CurrentModalForm != null)
				{
					parent = iForm.CurrentModalForm;
				}
			}

			if (checklist == null || checklist.IsNull)
			{
				_SelectOrCreateChecklist(parent, true);
				return;
			}

			CurrentChecklist = checklist;
			// A list that reports its marks as obsolete has all checks cleared before it is
			// displayed.
			if (checklist.MarksAreObsolete)
			{
				checklist.ClearAllChecks();
			}

			var form = new ChecklistForm(parent, CurrentChecklist, editTemplate);
			form.RestoreString = restoreString;
			form.ShowDialog();
		}

		/// <summary>
		/// Loads the gear and arrow bitmaps once per day/night mode; s_cachedForNight records which
		/// mode the cache belongs to, so switching night mode on or off reloads them on the next
		/// call.
		/// </summary>
		private static void _EnsureImages()
		{
			if (s_GearImg != null && s_cachedForNight == CurrentState.IsNightMode)
			{
				return;
			}

			if (CurrentState.IsNightMode)
			{
				s_GearImg = Bitmaps.LoadFromFile(ImPath.UI("FpGear-Night.png"));
				s_ExpandedArrow_Name = "ButtonIcons/DownArrow2.png";
				s_CollapsedArrow_Name = "ButtonIcons/RightClickArrow2.png";
			}
			else
			{
				s_GearImg = Bitmaps.LoadFromFile(ImPath.UI("FpGear.png"));
				s_ExpandedArrow_Name = "ButtonIcons/DownArrow2.png";
				s_CollapsedArrow_Name = "ButtonIcons/RightClickArrow2.png";
			}

			s_ExpandedArrow = Bitmaps.LoadFromFile(ImPath.UI(s_ExpandedArrow_Name));
			// If the expanded arrow fails to load, both the bitmap and its name fall back to the
			// scroll bar arrow, because ShowGroupOptions passes the name string, not the bitmap,
			// as a menu icon.
			if (s_ExpandedArrow == null)
			{
				s_ExpandedArrow_Name = "VScrollbar/DownArrow.png";
				s_ExpandedArrow = Bitmaps.LoadFromFile(ImPath.UI(s_ExpandedArrow_Name));
			}
			s_CollapsedArrow = Bitmaps.LoadFromFile(ImPath.UI(s_CollapsedArrow_Name));
			s_cachedForNight = CurrentState.IsNightMode;
		}

		/// <summary>
		/// Lists every saved checklist name; the create entry is appended and highlighted only when
		/// showNewOption is set. With no saved names the menu is never shown and the user is asked
		/// whether to create one instead.
		/// </summary>
		private static void _SelectOrCreateChecklist(IForm parent, bool showNewOption = false)
		{
			var menu = new PopupMenu("Select Checklist", Coordinate.Null, Platform.Instance.MousePosition, parent);
			_AddNameOptions(menu, _SelectChecklistByName);
			if (menu.MenuItemsCount > 0)
			{
				if (showNewOption)
				{
					menu.AddItem("<Create New Checklist>", null, (Coordinate coord, Point mp, object tag) =>
					{
						CreateNewList(null);
					});
					menu.HighlightLastItem();
				}
				menu.Show();
				return;
			}
			_PromptUserToCreateTemplate(parent);
		}

		/// <summary>
		/// The outgoing list is saved before the switch so its marks persist, and the chosen list
		/// then opens in content mode.
		/// </summary>
		private static void _SelectChecklistByName(Coordinate coord, Point mp, string name)
		{
			var checklist = Checklist.GetByName(name);
			if (checklist == null)
			{
				Log.Error("Checklist not found: {0}", name);
				return;
			}
			CurrentChecklist?.Save();
			CurrentChecklist = checklist;
			EditChecklist(null, CurrentChecklist, false, null);
		}

		private static void _PromptUserToCreateTemplate(IForm parent)
		{
			iMessageBox.HighlightButtonIndex = 2;
			var result = iMessageBox.ShowModal(parent, "You do not yet have any checklists.  Would you like to create one now?", "Create Checklist?",
									iMessageBox.Buttons.YesNo, "CREATE", "CANCEL", null);
			// Only a Yes result goes on to the create-new menu; any other answer leaves without
			// creating anything.
			if (result == iDialogResult.Yes)
			{
				CreateNewList(parent);
			}
		}

		/// <summary>
		/// Opens the create-new menu at the current mouse position.
		/// </summary>
		private static void CreateNewList(IForm parent)
		{
			_HandleCreateNewOption(Platform.Instance.MousePosition);
		}

		class ContentItem
		{
			public readonly Checklist.Group Group;
			public readonly int Index;

			public ContentItem(Checklist.Group group, int index)
			{
				Group = group;
				Index = index;
			}
		}

		/// <summary>
		/// HandleBottomButton_Clicked dispatches on a button's text, so texts given to bottom
		/// buttons must equal these constants exactly; FillPanel's literal "Select List" matches
		/// SwitchList, and _UpdateClearRestoreButton flips the center button between Clear and
		/// Restore.
		/// </summary>
		private static class BtnText
		{
			public const string Clear = "Clear";
			public const string Close = "Close";
			public const string CollapseAll = "COLLAPSE";
			public const string Done = "Done";
			public const string ExpandAll = "EXPAND";
			public const string Restore = "<< Restore";
			public const string Cancel = "Cancel";
			public const string Help = "Help?";
			public const string Options = "Options";
			public const string SaveRecord = "Save Record";
			public const string CreateNew = "Create New";
			public const string SwitchList = "Select List";
		}


		/// <summary>
		/// Null until images are first loaded; _EnsureImages compares it with the current night
		/// mode to detect a mode switch.
		/// </summary>
		private static System.Nullable<bool> s_cachedForNight = null;
		private static Bitmap s_GearImg;
		private static Bitmap s_ExpandedArrow;
		private static Bitmap s_CollapsedArrow;
		private static String s_ExpandedArrow_Name;
		private static String s_CollapsedArrow_Name;
		/// <summary>
		/// Indexed by a group's NestedLevel for the backing panel drawn behind its rows: level 0
		/// has no brush, levels 1 and 2 get progressively darker grays. MaxNestLevel of 2 keeps
		/// every index in range.
		/// </summary>
		private static iBrush[] s_PanelBrushes = new iBrush[]  { null,
															iBrush.Create(iColors.Gray_Light, iColors.Gray_Darker),
															iBrush.Create(iColors.Gray, iColors.Gray_Dark)
														  };
		private static iColor s_TextColor2 = new iColor(iColors.Blue_Dark, iColors.Blue_Lighter_Dim);
		private static iPen s_GroupBorder = new iPen(new iColor(iColors.Black, iColors.Gray_Lighter2),1);
		private static Dictionary<string, AlphaBitmap> s_Icons = new Dictionary<string, AlphaBitmap>();
		private static iFont s_LabelFont = lorriRo.iFonts.Tahoma14Bold;
		private static iFont s_ValueFont = lorriRo.iFonts.Tahoma14Bold;
		private static iFont s_MaxAdjFont = lorriRo.iFonts.Tahoma12Bold;
		private static iFont s_ValueFont_Disabled = lorriRo.iFonts.Tahoma14;

		// Button Texts
		private lorriRo.Controls.iButton BtnLeft, BtnCenter, BtnRight;
		private lorriRo.Controls.iButton _btnAddGroup;

		/// <summary>
		/// Chosen at construction; _ReOpenThisForm changes it just before closing so the reopened
		/// form starts in the other mode.
		/// </summary>
		private bool IsTemplateMode = false;
		public bool IsContentMode => !IsTemplateMode;

		/// <summary>
		/// Below 550 pixels titles and buttons are shortened; at 760 or more the initial panel
		/// height estimate uses fewer rows.
		/// </summary>
		private bool _isNarrow = (lorriRo.Constants.Width < 550);
		private bool _isWideMode = (lorriRo.Constants.Width >= 760);
		private bool _isDataChanged = false;
		/// <summary>
		/// Both dictionaries map model objects to their current controls and are overwritten during
		/// each layout; handlers look rows up here to recolor, retitle or scroll to them.
		/// </summary>
		private Dictionary<Checklist.Group, lorriRo.Controls.iControl> _groupBoxes = new Dictionary<Checklist.Group, lorriRo.Controls.iControl>();
		private Dictionary<Checklist.IItem, lorriRo.Controls.iTextBox> _itemBoxes = new Dictionary<Checklist.IItem, lorriRo.Controls.iTextBox>();
		private List<lorriRo.Controls.iControl> _bottomButtons = new List<lorriRo.Controls.iControl>();
		private List<lorriRo.Controls.iControl> _buttons = new List<lorriRo.Controls.iControl>();
		/// <summary>
		/// Picks made so far during a reorder session, in the order the user tapped them.
		/// </summary>
		private List<Checklist.IItem> _orderedItems = new List<Checklist.IItem>();
		private List<Checklist.Group> _orderedSections = new List<Checklist.Group>();
		private lorriRo.Controls.iButton _btnEditTemplate;
		private lorriRo.Controls.iButton _btnTopRowExpandCollapse, _btnTopRowSecond;
		private List<lorriRo.Controls.iControl> _linkedLabels = new List<lorriRo.Controls.iControl>();


		/// <summary>
		/// Both heights are 50 pixels scaled by the font-size factor, e.g. a factor of 1.2 gives
		/// 60.
		/// </summary>
		private int __doubleRowHeight = (int)Math.Round((50.0f * lorriRo.iFonts.FontSizeFactor));
		private int __singleRowHeight = (int)Math.Round((50.0f * lorriRo.iFonts.FontSizeFactor));
		private int _rowSpace = 10;
		private int _xMargin = (Constants.IsCompactLayout ? 10 : 12);


		/// <summary>
		/// Shown in a message box by _ShowHelp.
		/// </summary>
		private string Txt_HelpMsg = "Checklist Feature Usage:" +

"\r\n\r\n 1. Tap on the check boxes to toggle them On or Off. Or tap anywhere in that row." +

"\r\n\r\n 2. When all items in a section are checked, the section banner color toggles from Black to Green, to indicate completion. The section also \"Collapses\" (hides its items)." +

"\r\n\r\n 3. You can manually Collapse a section, using the \"V\" arrow at its left, or the \"Collapse Section\" menu item in Gear icon's popup menu." +

"\r\n\r\n 4. Similarly, you can manually Expand a collapsed section, using \">\" arrow at left, or \"Expand Section\" menu item." +

"\r\n\r\n 5. When all sections are 'Completed', the top most form banner will also turn Green, to indicate completion of the entire list." +

"\r\n\r\n 6. You can tap 'Close' at any time, even before completion, and the Checkbox states will be remembered." +

"\r\n\r\n 7. Whenever you'd like to start this process over, tap 'Clear' to clear all checkboxes.  In case you change your mind, this button will change to '<< REVERT' which will the restore the checkbox states." +

"\r\n\r\n 8. Tap 'OPTIONS' at the top, to see more options. Described next.\r\n\r\n" +
"===========================\r\nChecklist Options:\r\n===========================\r\n" +
"\r\n1. Edit. Described in next section \"Checklist Editing\"." +
"\r\n\r\n2. Create New. Creates a new checklist. Pick \"Blank\", \"From file\" (see \"Export this checklist\"), \"From sample\" (provided with iFly), \"From existing\" (that you have in iFly)." +
"\r\n\r\n3. Export this checklist. Saves to file that can be used in \"Create New / From file\"." +
"\r\n\r\n4. Help with Checklist (you are reading Help now)." +

"\r\n\r\n===========================\r\nChecklist Editing:\r\n===========================\r\n" +

"\r\n 1. Tap 'Add Section' (scroll to bottom of list) to add a new section of list items." +

"\r\n\r\n 2. Tap '... Add New Item ...' to add new items to a section's list." +

"\r\n\r\n 3. Tap the rightside 'X' to delete a section or item." +

"\r\n\r\n 4. Tap 'RE-ORDER...' to re-order the Sections or Items within a section.  Then tap the sections or items from the menu in the order that you want them to appear." +

"\r\n\r\n 5. To make a new list, Tap 'Create New' button at the bottom, and select a list to copy from as a starting point, or '<Blank List>' to start empty.\r\n  Type a name for the list, then 'Done'." +

"\r\n\r\n 6. To delete the current list, Tap 'Options', then tap 'Delete this Checklist'. You will be asked to Confirm that you want to delete it." +

"\r\n\r\n 7. Tap 'Done' to Save the changes. This returns you to the normal view, with all checkboxes unchecked." +

"\r\n\r\n===========================\r\nAdditional Notes:\r\n===========================\r\n" +

"  * The checkboxes will retain their state when the form or application is Closed. This allows you to use any other app features, or other apps, and then return to continue/review the Checklist." +

"\r\n\r\n  * Each Aircraft profile remembers the name of the Checklist that was used most recently." +

"\r\n\r\nAs always, be sure to let us know via email or forums, if you have any questions, issues, or suggestions for improvement.\r\n";



		/// <summary>
		/// Builds every control in the constructor; the form only appears once EditChecklist calls
		/// ShowDialog.
		/// </summary>
		public ChecklistForm(IForm owner, Checklist checklist, bool editTemplate) : base(owner, false)
		{
			this.IsTemplateMode = editTemplate;
			CurrentChecklist = checklist;
			OnConstruct();
		}


		/// <summary>
		/// Equal to the full form height and added to the initial panel height so there is scroll
		/// room past the last row.
		/// </summary>
		private int BlankHeightAtEnd
		{
			get => this.Height;
		}

		/// <summary>
		/// Builds the title row, then a scroll panel from just below the title bar that stops short
		/// of the bottom button row (25 plus a standard button height), then the inner content
		/// panel, and fills it without recreating the title row that was just made.
		/// </summary>
		private void OnConstruct()
		{
			// Title Bar
			SetFullSizeFrame();
			_noTitleBarCloseButton = true;
			CreateTopRow(false);
			int panelTop = _titleBar.Bottom + 2;

			// Scroll panel
			bool scrollable = true;
			this.MainScrollPanel = new lorriRo.Controls.ScrollablePanel(this, 2, panelTop, this.Width - 4,
				this.Height - panelTop - (25 + iButton.StandardHeight), scrollable, true);

			this.MainScrollPanel.BackColor = (CurrentState.IsNightMode ? iColors.Gray_Darker3 : iColors.Gray_Lighter2);
			// Item texts whose measured width reaches this limit, the scroll panel width minus
			// 120, are split onto two lines when they contain a colon part.
			this._maxItemTextWidth_SingleLine = (MainScrollPanel.Width - 120);

			// panel:
			int rowCount = 15;
			if (_isWideMode) rowCount -= 5;

			// Initial height estimate only, e.g. 15 rows of 60 pixels plus a gap of 10 plus the
			// form height; FillPanel later sets the height from the real last row.
			int contentHeight = _rowHeightWithSpace * rowCount + GroupLineGap + BlankHeightAtEnd;
			_panel = this.MainScrollPanel.AddControl(new lorriRo.Controls.iPanel(new Rectangle(0, 0, this.MainScrollPanel.Width, contentHeight)));
			FillPanel(false);
			_OnConstruct();
		}

		/// <summary>
		/// Lays the two title bar buttons right to left from the form's right edge; removeOld
		/// removes the previous pair so a rebuild on every layout does not stack buttons. E.g. with
		/// a width of 800 the expand button sits at 666 and OPTIONS at 446.
		/// </summary>
		private void CreateTopRow(bool removeOld)
		{
			if (removeOld)
			{
				DrawnPanel.RemoveControl(_btnTopRowExpandCollapse);
				DrawnPanel.RemoveControl(_btnTopRowSecond);
			}
			var currentListName = CurrentChecklist.Name;
			var headerText = "Checklist";
			if (IsTemplateMode)
			{
				TitleBarBackground = iBrushes.Red_Darker;
				var listNameSuffix = (_isNarrow ? "" : ": \"" + currentListName + "\"");
				TitlebarText = "EDITING" + listNameSuffix;
			}
			else
			{
				TitleBarBackground = iBrushes.Black;
				TitlebarText = headerText + ": \"" + currentListName + "\"";
			}

			const int btnWidth = 130;

			int btnX = this.Width - 4;
			// The label and action are fixed when the button is made: EXPAND only when every group
			// is collapsed. The lambda captures buttonExpands, so the row has to be rebuilt after
			// group states change, which FillPanel does through CreateTopRow.
			var buttonExpands = CurrentChecklist.AreAllGroupsCollapsed();
			string expandCollapseText = (buttonExpands ? "EXPAND" : "COLLAPSE");

			// 'Expand/Collapse' button
			iButton btnExpandCollapseAll = AddButton(expandCollapseText, btnX -= btnWidth, _titleBar.Top + 2, btnWidth, (iControl ctrl, Point pt) =>
			{

				if (buttonExpands)
				{
					CurrentChecklist.ExpandAllGroups();
				}
				else
				{
					CurrentChecklist.CollapseAllGroups();
				}
				_RedoLayout();

				// After expanding or collapsing everything the view returns to the top.
				this.MainScrollPanel.ScrollY = 0;

			});
			btnExpandCollapseAll.Height = TitlebarHeight - 4; // just make button a little simaller than its normal title row height.

			int buttonSpace = (_isNarrow ? GroupLineGap : 20);
			iButton btnSecond;
			if (IsTemplateMode)
			{
				int btnReorderWid = (_isNarrow ? 130 : 250);
				string btnText = _isNarrow ? "RE-ORDER" : "RE-ORDER SECTIONS";
				btnSecond = AddButton(btnText, btnExpandCollapseAll.Left - btnReorderWid - buttonSpace, _titleBar.Top + 2, btnReorderWid, _ReorderGroups);
			}
			else
			{
				int btnOptionWid = (_isNarrow ? 110 : 200);
				string btnText = "OPTIONS";
				btnSecond = AddButton(btnText, btnExpandCollapseAll.Left - btnOptionWid - buttonSpace, _titleBar.Top + 2, btnOptionWid, ((iControl ctrl, Point pt) =>
				{
					_Options1Menu(pt);
				}));

				this._btnEditTemplate = btnSecond;
				// OPTIONS is highlighted when the list has no valid groups, drawing the user
				// toward Edit.
				this._btnEditTemplate.Highlighted = (CurrentChecklist.ValidGroupCount() == 0);
			}

			btnSecond.Height = TitlebarHeight - 4; // just make button a little simaller than its normal title row height.
			iControl.SetFontDependencies(btnExpandCollapseAll, btnSecond);
			_btnTopRowExpandCollapse = btnExpandCollapseAll;
			_btnTopRowSecond = btnSecond;
		}

		private void _Options1Menu(Point pt)
		{
			PopupMenu gearMenu = new PopupMenu("Checklist Options", Coordinate.Null, pt, this);
			// Edit reopens this same form in template mode.
			gearMenu.AddItem("Edit", null, (Coordinate _, Point __, object tag) => {
				this._ReOpenThisForm(true);
			});
			gearMenu.AddItem("Create New", null, (Coordinate coord, Point pt2, object tag) =>
			{
				ChecklistForm._HandleCreateNewOption(pt2);
			});
			gearMenu.AddItem("Export this Checklist", null, _ExportChecklist);
			gearMenu.AddItem("Help with Checklist", ImPath.UI("Information.png"), _ShowHelp);

			gearMenu.Show();
		}

		private void _EditChecklist(Coordinate clickCoord, Point clickPoint, object tag)
		{
		}



		#region Content
		/// <summary>
		/// Lays rows top to bottom with a running y: each group's header, items and nested groups,
		/// then ADD SECTION in template mode, then the panel height, then the bottom buttons on the
		/// form itself. It only adds controls, so reuse must follow RemoveOldControls.
		/// </summary>
		private void FillPanel(bool recreateTitleBar = true)
		{
			if (recreateTitleBar)
			{
				CreateTopRow(true);
			}

			int y = 2;
			var isWide = _isWideMode;


			Rectangle firstGroupRectEx = new Rectangle(1, y, _panel.Width - 57, _groupRowHeight);


			bool anyGroupsCollapsed = CurrentChecklist.AreAllGroupsCollapsed();

			iControl lastGroupHeader = null;

			if (_hideGroupsOneTime) // Special case - at create new dialog, don't show groups, but empty space for them, to avoid flicker of groups around.
			{
				_hideGroupsOneTime = false;
			}
			else
			{
				foreach (var group in CurrentChecklist.Groups)
				{
					lastGroupHeader = _AddGroupControls(ref y, group, null, firstGroupRectEx);
				}

				if (IsTemplateMode)
				{
					y += 20;
					this._btnAddGroup = _panel.AddButton(new iButton("ADD SECTION", new Rectangle(GroupLineGap, y, 200, lorriRo.Controls.iButton.StandardHeight)));
					_btnAddGroup.Click += _btnAddGroup_Click;
					_btnAddGroup.Highlighted = true;

					// LastDataLine tracks the last row-like control added and later decides the
					// panel height.
					LastDataLine = _btnAddGroup;
				}

				// The title turns green only in content mode and only when every item is checked.
				if (!IsTemplateMode && CurrentChecklist.AreAllItemsChecked())
				{
					_titleLabel.BackgroundBrush = iBrushes.Green_Dark;
				}

				iControl.SetFontDependencies(_linkedLabels.ToArray());
			}

			if (LastDataLine != null)
			{
				// The panel ends one gap below the last row.
				_panel.Height = LastDataLine.Bottom + GroupLineGap;
			}
			if (lastGroupHeader != null)
			{
				// Give some extra lines at end (allows fingertip to do the scrolling)
				int minScrollableHeightOfLastGroupItem = lastGroupHeader.Top + MainScrollPanel.Height - lastGroupHeader.Height - 5;
				if (_panel.Height < minScrollableHeightOfLastGroupItem)
				{
					_panel.Height = minScrollableHeightOfLastGroupItem;
				}
			}

			// Done/Close buttons
			y = MainScrollPanel.Bottom + GroupLineGap;
			// Three equal buttons with 10-pixel gaps; with a width of 800 each is 253 wide, at x =
			// 10, 273 and 536.
			var btnW = (Width - 40) / 3;
			var xSpc = GroupLineGap;

			if (this.IsContentMode)
			{
				// Counting stops at 3 because only none-or-one, exactly two, and more than two are
				// distinguished.
				const int maxFileCountOfInterest = 3;
				var filesCount = Checklist.SaveMgr.GetFileCountUpToN(maxFileCountOfInterest);

				if (filesCount > 1)
				{
					var btnLeft_Txt = "Select List";
					// With exactly two lists the left button shows the other list's name, and
					// SpecialSwitchListText stores it so the dispatcher can still route the click;
					// with more lists the generic picker text is used.
					if (filesCount == 2)
					{
						SpecialSwitchListText = _GetOtherChecklistName(CurrentChecklist.Name);
						btnLeft_Txt = SpecialSwitchListText;
					}
					else
					{
						SpecialSwitchListText = null;
					}
					BtnLeft = this._AddBottomButton(btnLeft_Txt, ref xSpc, y, btnW, GroupLineGap);
				}
				else
				{
					// With one or no saved list the left slot offers Help instead of switching.
					BtnLeft = this._AddBottomButton("Help?", ref xSpc, y, btnW, GroupLineGap);
				}

				string btnCenter_Txt = "Clear";


				BtnCenter = this._AddBottomButton(btnCenter_Txt, ref xSpc, y, btnW, GroupLineGap, true);
				BtnRight = this._AddBottomButton("Close", ref xSpc, y, btnW, GroupLineGap);
			}
			else // TEMPLATE Mode
			{
				var btnLeft_Txt = "Options";
				BtnLeft = this._AddBottomButton(btnLeft_Txt, ref xSpc, y, btnW, GroupLineGap);
				// Template mode leaves the center slot empty so Done stays on the right.
				this._SkipButtonArea(ref xSpc, btnW, GroupLineGap);
				var btnRight_Txt = "Done";
				BtnRight = this._AddBottomButton(btnRight_Txt, ref xSpc, y, btnW, GroupLineGap, true);
			}


			iControl.SetFontDependencies(_bottomButtons);
			iControl.SetFontDependencies(_buttons);
		}

		/// <summary>
		/// Adds the header, its overlay buttons and, when expanded, each child in order, recursing
		/// for sub-groups with a rectangle indented 40 from the group's left edge. y advances by
		/// reference; the header itself is returned and used by FillPanel for the minimum scroll
		/// height.
		/// </summary>
		private iControl _AddGroupControls(ref int y, Checklist.Group group, Checklist.Group parentGroup, Rectangle firstGroupRect)
		{
			// GroupLineRightMargin is -20, so this right edge lies 20 pixels beyond the first
			// rectangle's right edge.
			int lineRightX = firstGroupRect.Right - GroupLineRightMargin;

			// Right-hand icon column 55 pixels in from the panel edge, holding the gear or X
			// buttons.
			int rightIconX = _panel.Width - 40 - 15;
			int reorderBtnW = 140;
			int remainingW = (rightIconX - reorderBtnW - 5);

			int x = firstGroupRect.X;

			int wid = firstGroupRect.Width;
			Rectangle groupRect = new Rectangle(x, y, wid, firstGroupRect.Height);

			var groupHeader = this.AddGroupHeader(group, groupRect);
			_groupBoxes[group] = groupHeader;
			_panel.AddControl(groupHeader);

			LastDataLine = groupHeader;

			int rcdHeader_Left = x;



			iControl lastItemOfHeader = groupHeader;

			// Expand/Collapse, R.M. buttons
			{
				_AddOverlaidGroupButtons(rcdHeader_Left, y, rightIconX, reorderBtnW, group, parentGroup, groupHeader);

				y = groupHeader.Bottom + _groupRowSpaceBelow;
			}



			if (group.IsCollapsed)
			{
				// A collapsed nested group gets 15 extra pixels below it to separate it from the
				// following rows.
				if (group.IsNested)
				{
					y += 15;
				}
			}
			else
			{
				int indent0 = firstGroupRect.X;
				int maxExpCollBtnW = 27;
				// Item text starts after the checkbox column at indent + 27 + 12, e.g. 40 for an
				// indent of 1, while nested groups start at indent + 40.
				int itemX = (indent0 + maxExpCollBtnW + 12);
				int nestedItemX = (indent0 + 40);

				Rectangle nestGrpRect = new Rectangle(nestedItemX, y, firstGroupRect.Right - nestedItemX, firstGroupRect.Height);

				foreach (var item in group.EnumerateItems())
				{
					var grp = item as Checklist.Group;
					if (grp != null)
					{
						_AddGroupControls(ref y, grp, group, nestGrpRect);
						continue;
					}

					var citem = item as Checklist.Item;

					_AddItem(ref y, rightIconX, group, indent0, maxExpCollBtnW, itemX, citem, lineRightX, false);
				}   // end: foreach items in group

				if (IsTemplateMode)
				{
					int btnCount = 3;

					int xTmp = itemX - 30;
					// Three buttons share the width from itemX - 30 to the icon column, each
					// capped at 250; e.g. itemX 40 and rightIconX 745 give (745 - 10) / 3 - 5 =
					// 240.
					int wTmp = ((rightIconX - xTmp - 5 + 5) / btnCount) - 5;
					int useWid = Math.Min(wTmp, 250);

					iButton _btnAddItem = this._AddButtonAtGroupEnd("New Item", AddNewItem_Click, group, ref xTmp, ref y, useWid, 5);
					iButton _btnAddSubGroup = null;
					iButton _btnTransferItem = null;

					if (group.NestedLevel < MaxNestLevel)   // only up to level 2 can have child groups/sections.
					{
						_btnAddSubGroup = this._AddButtonAtGroupEnd("New\nSub-Section", AddNewSubGroup_Click, group, ref xTmp, ref y, useWid, 5);
					}
					if (group.IsNested)
					{
						_btnTransferItem = this._AddButtonAtGroupEnd("Transfer\nItems", TransferItems_Click, group, ref xTmp, ref y, useWid, 5);
					}
					iControl.SetFontDependencies(_btnAddItem, _btnAddSubGroup, _btnTransferItem);

					// The next group starts 20 pixels below the button row.
					y = this.LastDataLine.Bottom + 20;
				}

				// nested 'backing panel'
				if (IsTemplateMode || group.IsNested)
				{
					// In content mode s_GearImg is already loaded, because _AddOptButton ran for
					// this header.
					int panelRight = rightIconX + (IsTemplateMode ? 40 : s_GearImg.Width);
					Rectangle panelRect = new Rectangle(rcdHeader_Left, lastItemOfHeader.Bottom - 2, panelRight - rcdHeader_Left, (LastDataLine.Bottom - lastItemOfHeader.Bottom) + 7);
					lorriRo.Controls.iPanel nestedBackingPanel = _panel.InsertControl(0, new lorriRo.Controls.iPanel(panelRect, s_PanelBrushes[group.NestedLevel]));
					nestedBackingPanel.BorderPen = (CurrentState.IsNightMode ? iPens.Lighter2Gray : iPens.DarkGray);
				}

			}

			return lastItemOfHeader;
		}

		/// <summary>
		/// itemX is the checkbox column and x2 the text start. The text box is added first,
		/// advancing y, and the checkbox is then placed at the saved row top and centered on the
		/// box. Template mode wires editing and a delete X; content mode wires toggling and takes
		/// the checked state from the model, overriding the isChecked argument.
		/// </summary>
		private void _AddItem(ref int y, int rightIconX, Checklist.Group group, int itemX, int w1, int x2, Checklist.Item item, int lineRightX, bool isChecked)
		{
			System.Action<iCheckBox> changeHandler = null;
			int checkBoxY = y;
			int tbRightMargin = lineRightX;
			System.Action<lorriRo.Controls.iControl, System.Boolean> textChangedHandler = null;

			if (IsTemplateMode)
			{
				textChangedHandler = (iControl, doneEditing) => ChangeHandlerItemTextBox_TemplateMode(iControl, doneEditing, group, item);
				tbRightMargin = rightIconX - 5;

				_AddSmallXIconButton(rightIconX, y, () => DeleteItemWithConfirm(group, item)).Height = _rowHeight;
			}
			else
			{
				changeHandler = (iCheckBox) => CheckboxChanged(iCheckBox, group, item);
				isChecked = (!IsTemplateMode && item.IsChecked);
			}

			int w2 = tbRightMargin - x2;

			const bool blankAtEnd = true;


			iTextBox textBox = _AddDataBox("List Item", item.Text, textChangedHandler, ref y, x2, w2, true, newline: blankAtEnd);
			textBox.Tag = item;
			_itemBoxes[item] = textBox;
			_SetItemBGColor(item);

			_ApplyTextToItemTextBox(item.Text, textBox);

			iCheckBox checkbox = _AddCheckbox(this._panel, "", itemX, checkBoxY, w1, changeHandler, isChecked);
			int cbHeight = checkbox.Height;

			// Centers the checkbox on the row, e.g. a 50-pixel box and a 30-pixel checkbox put it
			// 10 pixels below the row top.
			int cbY = checkBoxY + (textBox.Height - cbHeight) / 2;

			checkbox.Top = cbY;
			// Enlarges the checkbox's tap area beyond its drawn box.
			checkbox.ExpandClickArea(0, 20, 40, 20);


			if (!this.IsTemplateMode)
			{
				// make the text box also toggle the checkbox:
				textBox.IsClickable = true;
				// Tapping the text flips the checkbox, which raises CheckedChanged and runs
				// CheckboxChanged.
				textBox.Click += (iControl tb, Point mouseLoc) => ItemClicked_ContentMode(checkbox, group, item);
			}
		}

		bool _DoesItemTextRequireTwoLines(string text)
		{
			// Measures with the size-adjusted value font against the limit computed in
			// OnConstruct.
			var txtWidth = lorriRo.iFonts.GetSizedFont(s_ValueFont).MeasureText(text).Width;
			return (txtWidth >= this._maxItemTextWidth_SingleLine);
		}

		/// <summary>
		/// Text with a colon followed by non-whitespace is shown as two child labels; otherwise the
		/// plain text is used and any child labels from an earlier dual display are cleared.
		/// </summary>
		private void _ApplyTextToItemTextBox(string text, iTextBox tb)
		{
			var (text1, text2) = _ParseForDualTextsSplitAtColon(text);
			if (string.IsNullOrEmpty(text2))
			{
				if (tb.HasChildren) tb.DrawnControls.Clear();
				tb.Text = text;
				return;
			}
			bool isTwoLines = _DoesItemTextRequireTwoLines(text);
			_ApplyDualTextsToTextBox(text1, text2, tb, isTwoLines);
		}

		/// <summary>
		/// The box's own text is blanked and two child labels are created once, then reused by
		/// index 0 and 1. Two-line layout puts the first part on the top half and the second
		/// right-aligned on the bottom half; one-line layout sizes the first label to its text and
		/// puts the second flush right when narrow, otherwise right after the first.
		/// </summary>
		private void _ApplyDualTextsToTextBox(string text1, string text2, iTextBox tb, bool isTwoLines)
		{
			tb.Text = "";
			if (!tb.HasChildren)
			{
				iLabel clickToDisplayDecodes = tb.AddLabel(new iLabel(text1, new Rectangle(0, 0, tb.Width, tb.Height), ContentAlignment.MiddleLeft, tb.Font, null, tb.TextColor));
				iLabel txtLabel = tb.AddLabel(new iLabel(text2, new Rectangle(0, 0, tb.Width, tb.Height), ContentAlignment.MiddleLeft, tb.Font, null, s_TextColor2));
			}

			iLabel clickToDisplayDecodesEx = tb.DrawnControls[0] as iLabel;
			iLabel txtLabelEx = tb.DrawnControls[1] as iLabel;

			clickToDisplayDecodesEx.Text = text1;
			txtLabelEx.Text = text2;
			txtLabelEx.IsTextRightAligned = false;


			Rectangle cRc = tb.Frame;
			if (isTwoLines)
			{
				int lineH = tb.Height / 2;
				clickToDisplayDecodesEx.Frame = new Rectangle(5, 0, (tb.Width - 5), lineH);

				// Capped at the first label's width minus 5 so a long second part never overhangs
				// the left edge.
				int txtW = Math.Min(GroupLineGap + tb.ScaledFont.MeasureText(text2).Width, clickToDisplayDecodesEx.Width - 5);

				txtLabelEx.Frame = new Rectangle(tb.Width - txtW, lineH, txtW, lineH);
				txtLabelEx.IsTextRightAligned = true;
				return;
			}

			int line1W = GroupLineGap + tb.ScaledFont.MeasureText(text1).Width;
			clickToDisplayDecodesEx.Frame = new Rectangle(5, 0, line1W, tb.Height);

			if (_isNarrow)
			{
				// align at right edge of textbox:
				int text2W = GroupLineGap + tb.ScaledFont.MeasureText(text2).Width;
				txtLabelEx.Frame = new Rectangle(tb.Width - text2W, 0, text2W, tb.Height);
				return;
			}

			int line2X = clickToDisplayDecodesEx.Right + GroupLineGap;
			txtLabelEx.Frame = new Rectangle(line2X, 0, tb.Width - line2X, tb.Height);
		}

		/// <summary>
		/// Splits just after the first colon and skips the whitespace following it, e.g. "Fuel:
		/// Full" gives ("Fuel:", "Full"). No colon, a trailing colon, or only whitespace after it
		/// gives (text, null).
		/// </summary>
		private (string text1, string text2) _ParseForDualTextsSplitAtColon(string text)
		{
			if (!String.IsNullOrEmpty(text))
			{
				int colonPos = text.IndexOf(':');
				if (colonPos >= 0 && colonPos < (text.Length - 1))
				{
					for (int i = colonPos + 1; i < text.Length; i++)
					{
						if (char.IsWhiteSpace(text[i])) continue;
						string split1 = text.Substring(0, colonPos + 1);
						string split2 = text.Substring(i);
						return (split1, split2);
					}
				}
			}
			return (text1: text, text2: null);
		}

		/// <summary>
		/// Template mode gets an editable text box, content mode a clickable label.
		/// </summary>
		private iControl AddGroupHeader(Checklist.Group group, Rectangle groupRect)
		{
			iControl control;
			if (IsTemplateMode)
			{
				control = _AddEditableGroupHeader(group, groupRect);
			}
			else
			{
				control = _AddReadOnlyGroupHeader(group, groupRect);
			}
			return control;
		}

		iControl _AddEditableGroupHeader(Checklist.Group group, Rectangle groupRect)
		{
			System.Action<lorriRo.Controls.iControl, System.Boolean> textChangedHandler = (iControl, doneEditing) => ChangeHandlerGroupHeaderTextBox(iControl, doneEditing, group);
			return _AddEditableHeader(
							group.Name, textChangedHandler, groupRect, GroupLabelIndentX);
		}

		/// <summary>
		/// The label shows the completion status after the name, and tapping it toggles
		/// expand/collapse through the group stored in Tag.
		/// </summary>
		iControl _AddReadOnlyGroupHeader(Checklist.Group group, Rectangle groupRect)
		{
			string name = GroupHeaderText(group);

			iBrush bg = GetIItemBackground(group);
			lorriRo.Controls.iLabel label = new lorriRo.Controls.iLabel(name, groupRect, (ContentAlignment.BottomLeft | ContentAlignment.MiddleLeft), lorriRo.iFonts.Tahoma16Bold,
																	bg, iColors.UI.FormTitleBarText);
			label.Tag = group;
			label.BorderPen = s_GroupBorder;
			label.IsClickable = true;
			label.Click += new System.Action<iControl, Point>(GroupHeader_ContentMode_Click);
			return label;
		}


		/// <summary>
		/// The arrow always sits at the header's left. Template mode adds a delete X in the icon
		/// column and a RE-ORDER button only when the group has at least two children; content mode
		/// adds the gear options button.
		/// </summary>
		private void _AddOverlaidGroupButtons(int x, int y, int rightIconX, int reorderBtnW, Checklist.Group group, Checklist.Group parentGroup, iControl groupHeader)
		{
			var collapsed = group.IsCollapsed;
			_AddExpandCollapseButton(group, collapsed, x, y);

			if (IsTemplateMode)
			{
				iButton _btnDeleteGroup = _AddSmallXIconButton(rightIconX, y, () => this.DeleteGroupWithConfirm(group, parentGroup));
				_btnDeleteGroup.Height = _groupRowHeight;

				if (group.ChildrenCount >= 2)
				{
					this._AddSmallButton(new iButton("RE-ORDER", new Rectangle(_btnDeleteGroup.Location.X - reorderBtnW - 5, groupHeader.Top + 3, reorderBtnW, groupHeader.Height - 7)),
					(btn, mouseLoc) =>
					{
						this._ReorderOneGroup(group);
					});
				}
			}
			else
			{
				this._AddOptButton(group, rightIconX, y);
			}
		}

		/// <summary>
		/// These buttons are 20 pixels taller than standard and tagged with their group so the
		/// click handler can find it; x moves on for the next button.
		/// </summary>
		private iButton _AddButtonAtGroupEnd(string txt, System.Action<iControl, Point> clickAction, Checklist.Group group, ref int x, ref int y, int buttonWidth, int buttonSpacing)
		{
			var btn = _panel.AddControl(new lorriRo.Controls.iButton(txt, x, y, buttonWidth, clickAction));
			btn.Height += 20;
			btn.TextColor = iColors.Green_Dark;
			btn.Tag = group;
			LastDataLine = btn;

			x += (buttonWidth + buttonSpacing);
			return btn;
		}

		private void GroupHeader_ContentMode_Click(iControl ctrl, Point a)
		{
			var grp = ctrl.Tag as Checklist.Group;
			if (grp != null)
			{
				this._ExpandOrCollapseGroup(grp);
			}
		}

		/// <summary>
		/// Clears all panel rows, the bottom buttons (which sit on the form, not the panel) and the
		/// button lists. The dictionaries that map groups and items to controls are overwritten
		/// rather than cleared, so entries for deleted items can remain.
		/// </summary>
		private void RemoveOldControls()
		{
			_panel.DrawnControls?.Clear();
			_buttons.Clear();
			_bottomButtons.ForEach(DrawnPanel.RemoveControl);
			_bottomButtons.Clear();
		}

		/// <summary>
		/// N/A takes precedence over counts. No direct children shows "(0 Items)", all recursive
		/// items checked shows "(Done)", otherwise e.g. 3 of 5 checked shows "Preflight (3 of 5)".
		/// </summary>
		private static string GroupHeaderText(Checklist.Group group)
		{
			string stateTxt;

			if (group.IsNotApplicable)
			{
				stateTxt = $"(N/A)";
			}
			else
			{

				int cnt = group.CheckedItemCount();

				if (group.ChildrenCount == 0)
				{
					stateTxt = $"(0 Items)";
				}
				else if (cnt == group.RecursiveItemsCount)
				{
					stateTxt = $"(Done)";
				}
				else
				{
					stateTxt = $"({cnt} of {group.RecursiveItemsCount})";
				}
			}
			return group.Name + " " + stateTxt;
		}

		private void ItemClicked_ContentMode(iCheckBox iCheckBox, Checklist.Group group, Checklist.IItem item)
		{
			iCheckBox.Checked = !iCheckBox.Checked; // will toggled checkbox & execute CheckboxChanged(), which will update status of the related other objects.
		}

		/// <summary>
		/// Updates the model, the row color and the header color and count. Any new check discards
		/// the Clear snapshot, turning the center button back to Clear. A completed top-level
		/// section, or a nested one whose top section is now complete, moves on to the next
		/// incomplete section; otherwise a newly checked item near the bottom of the view scrolls
		/// the list down.
		/// </summary>
		private void CheckboxChanged(iCheckBox cb, Checklist.Group group, Checklist.Item item)
		{
			var wasAllChkd = group.IsAllChecked();
			item.IsChecked = cb.Checked;
			_SetItemBGColor(item);

			// Update Header with Completion item cnt :
			_SetHeaderBGColor(group);
			_SetHeaderText(group);

			this.RestoreString = null;
			this._UpdateClearRestoreButton();

			bool justNowAllChkd = group.IsAllChecked() && !group.IsNested;

			var topGroup = group.TopAncestorOrSelf;
			if (group.IsNested)
			{
				if (topGroup.IsAllChecked())
				{
					topGroup.IsCollapsed = true;
					justNowAllChkd = true;
				}
				if (!justNowAllChkd)
				{
					// While the top section is still incomplete, every ancestor's count is
					// refreshed because parent counts include nested items.
					for (var gi = group; gi != null; gi = gi.ParentGroup)
					{
						_SetHeaderText(gi);
					}
				}
			}
			if (justNowAllChkd)
			{
				// Expanding the next incomplete section starts the animated relayout, whose final
				// step collapses all other sections; with none left the layout is simply rebuilt.
				Checklist.Group nextGroup = FindNextGroupToExpand(topGroup);
				if (nextGroup != null)
				{
					nextGroup.IsCollapsed = false;
				}
				this._RedoLayout(nextGroup);
			}
			else if (item.IsChecked)
			{
				// Space left below the checkbox in the view; less than two rows, e.g. 120 pixels,
				// triggers scrolling ahead.
				int resumeBottomDist = cb.Bottom - MainScrollPanel.ScrollY;
				int resumeRemaining = MainScrollPanel.Height - resumeBottomDist;
				int rowHeight = _rowHeightWithSpace * 2;
				if (resumeRemaining < rowHeight)
				{
					_ScrollDownToControlBottom(item, group);
				}
			}
		}

		/// <summary>
		/// Scrolls just far enough for ctrl's bottom to sit 3 pixels above the view's bottom, but
		/// not past 3 pixels above groupRow's top, and never scrolls up. E.g. a bottom of 900 in a
		/// 600-high view gives 303, reduced to 247 by a group row at 250.
		/// </summary>
		void _ScrollDownToControlBottom(lorriRo.Controls.iControl ctrl, lorriRo.Controls.iControl groupRow = null, int btmGap = 0)
		{
			// btmGap is because a group may be partially visible at screen bottom...we still need to scroll down to see the group separation.
			int maxScrollY = 3 + ctrl.Bottom - MainScrollPanel.Height + btmGap;
			if (groupRow != null)
			{
				maxScrollY = Math.Min(maxScrollY, groupRow.Top - 3);
			}
			if (maxScrollY > this.MainScrollPanel.ScrollY)
			{
				this.MainScrollPanel.SetTargetScrollY(maxScrollY);
			}
		}

		/// <summary>
		/// Scans up to two layers for the next visible row and scrolls to its item box or group
		/// header. When no control was found, or the scan ended with layers left, it then aims at
		/// the next top-level group's header, and with none of those it moves down one row.
		/// </summary>
		private void _ScrollDownToControlBottom(Checklist.IItem item, Checklist.Group group)
		{
			lorriRo.Controls.iTextBox iTextBox;
			lorriRo.Controls.iControl groupRow;

			int layersScannable = 2;
			var next = group.GetNextVisibleItem(item, ref layersScannable);
			bool continueScanning = (layersScannable == 0);

			bool successfulScroll = false;

			if (next != null && this._itemBoxes.TryGetValue(next, out iTextBox))
			{
				successfulScroll = true;
				_ScrollDownToControlBottom(iTextBox);
			}
			else
			{
				var nextGroup = next as Checklist.Group;
				if (nextGroup != null && this._groupBoxes.TryGetValue(nextGroup, out groupRow))
				{
					successfulScroll = true;
					_ScrollDownToControlBottom(groupRow);
				}
			}
			if (!successfulScroll || !continueScanning)
			{
				var nextGroup = CurrentChecklist.FindNextGroup(group.TopAncestorOrSelf);
				if (nextGroup != null && this._groupBoxes.TryGetValue(nextGroup, out groupRow))
				{
					successfulScroll = true;
					_ScrollDownToControlBottom(groupRow);
				}
				else
				{
					this.MainScrollPanel.SetTargetScrollY(this.MainScrollPanel.ScrollY + _rowHeightWithSpace);
				}
			}
		}

		/// <summary>
		/// Leaves one group row of space above the header so the previous row stays visible, except
		/// for the first group. finalAction runs after the scroll animation, or immediately when
		/// the group has no header control.
		/// </summary>
		private void AnimateSuchThatGroupHeaderIsAtTopOfPanel(Checklist.Group topGroup, Action finalAction)
		{
			if (this._groupBoxes.TryGetValue(topGroup, out var groupControl))
			{
				// for the first/top group no offset is applied, so its header itself lands at the top of the panel.
				int adj = (topGroup == CurrentChecklist.Groups[0] ? 0 : _groupRowHeightWithSpace);

				this.MainScrollPanel.SetTargetScrollY(groupControl.Top - adj, finalAction);
			}
			else if (finalAction != null)
			{
				finalAction();
			}
		}


		/// <summary>
		/// Only rows that currently have a box are repainted, using QuickDraw on that control
		/// alone.
		/// </summary>
		void _SetItemBGColor(Checklist.IItem item)
		{
			lorriRo.Controls.iTextBox box;
			if (this._itemBoxes.TryGetValue(item, out box))
			{
				iBrush bg = GetIItemBackground(item);
				box.BackgroundBrush = bg;
				this.DrawnPanel.QuickDraw(box);

				Refresh();
			}
		}

		/// <summary>
		/// Also recomputes the title bar's green completion color, but only when the header's brush
		/// actually changed.
		/// </summary>
		void _SetHeaderBGColor(Checklist.Group group)
		{
			iControl iHeader;
			if (this._groupBoxes.TryGetValue(group, out iHeader))
			{
				iBrush bg = GetIItemBackground(group);
				if (iHeader.BackgroundBrush != bg)
				{
					iHeader.BackgroundBrush = bg;
					_titleBar.BackgroundBrush = CurrentChecklist.AreAllItemsChecked() ? iBrushes.Green_Dark : TitleBarBackground;
					this.DrawnPanel.QuickDraw(_titleBar);
					Refresh();
				}
			}
		}

		/// <summary>
		/// Groups: gray when N/A, the title bar brush when incomplete, untouched and collapsed,
		/// dark blue when incomplete otherwise, green (dimmed at night) when complete. Items are
		/// green when checked, except in template mode where every item uses the normal brush.
		/// </summary>
		private iBrush GetIItemBackground(Checklist.IItem iitem)
		{
			var group = iitem as Checklist.Group;
			if (group != null)
			{
				if (group.IsNotApplicable)
				{
					return iBrushes.Gray_Dark;
				}
				if (!group.IsAllChecked())
				{
					return (!group.IsAnyChecked() && group.IsCollapsed) ? TitleBarBackground : iBrushes.Blue_Darker;
				}
				return (CurrentState.IsNightMode ? iBrushes.Green_DarkDim : iBrushes.Green_Dark);
			}

			var itm = iitem as Checklist.Item;
			if (itm != null)
			{
				if (!itm.IsChecked || IsTemplateMode)
				{
					return s_EnabledBrush;
				}
				return (CurrentState.IsNightMode ? iBrushes.Green_DarkDim : iBrushes.Green_LighterPale);
			}

			return s_EnabledBrush;
		}

		void _SetHeaderText(Checklist.Group group)
		{
			iControl iHeader;
			if (this._groupBoxes.TryGetValue(group, out iHeader))
			{
				iHeader.Text = GroupHeaderText(group);
				this.DrawnPanel.QuickDraw(iHeader);
			}
		}

		/// <summary>
		/// The target group comes from the button's Tag; cancelled or empty input adds nothing.
		/// After the rebuild the view scrolls down one row toward the new item.
		/// </summary>
		private void AddNewItem_Click(iControl tb, Point a)
		{
			var grp = tb.Tag as Checklist.Group;
			var text = UI.Instance.GetKeyboardStringInput(this, "Enter new Item Text", "Done", "", 1, 70);
			if (!String.IsNullOrEmpty(text))
			{
				var newItem = new Checklist.Item(text, false);
				grp.AddItem(newItem);
				
				_RedoLayout();
				this.MainScrollPanel.SetTargetScrollY(this.MainScrollPanel.ScrollY + _rowHeightWithSpace);
			}
		}

		private void AddNewSubGroup_Click(iControl tb, Point a)
		{
			var subgrpText = UI.Instance.GetKeyboardStringInput(this, "Enter new Sub-Section Name", "Done", "", 1, 70);
			if (!String.IsNullOrEmpty(subgrpText))
			{
				var grp = tb.Tag as Checklist.Group;
				// A sub-group is one level deeper than its parent, points back to it and starts
				// empty.
				var subgrp = new Checklist.Group(subgrpText, grp.NestedLevel + 1, grp, new Checklist.IItem[0]);

				grp.AddItem(subgrp);
				_RedoLayout();

				this.MainScrollPanel.SetTargetScrollY(this.MainScrollPanel.ScrollY + _rowHeightWithSpace + _groupRowHeightWithSpace);
			}
		}

		private void TransferItems_Click(iControl tb, Point a)
		{
			var grp = tb.Tag as Checklist.Group;
			if (grp != null)
			{
				// The Yes button reads Export Items and No reads Import Items, so No imports from
				// the parent into this sub-section and any other answer exports to the parent.
				var choice = iMessageBox.ShowModal(this, "Would you like to" +
					" IMPORT Items into this Sub-Section '" + grp.Name + "'" +
					" from the parent section '" + grp.ParentGroup.Name + "'," +
					" or EXPORT Items from this Sub-Section to the parent section?",
					"Select Transfer Option", iMessageBox.Buttons.YesNo, "Export Items", "Import Items", null);

				var items = new List<Checklist.IItem>();
				var mp = Platform.Instance.MousePosition;
				if (choice == iDialogResult.No)
				{
					_ShowImportExportMenuItems(grp.ParentGroup, grp, mp, true, items);
				}
				else
				{
					_ShowImportExportMenuItems(grp, grp.ParentGroup, mp, false, items);
				}
			}
		}

		/// <summary>
		/// The menu reopens after each pick with check marks on the picks, which accumulate in the
		/// shared items list. The target is left out since a sub-section is itself one of its
		/// parent's items. Moving removes each item from the source and adds it to the target's
		/// end.
		/// </summary>
		private void _ShowImportExportMenuItems(Checklist.Group src, Checklist.Group targ, Point mp, bool isImport, List<Checklist.IItem> items)
		{
			void OnDoneSelected(Coordinate loc, Point mousePos, object tag)
			{
				MoveSelectedItems();
			}

			void AddItemToSelection(Coordinate coord, Point mp2, Checklist.IItem item)
			{
				// Picking an already-selected item deselects it.
				if (!items.Remove(item)) items.Add(item);
				this._ShowImportExportMenuItems(src, targ, mp, isImport, items);
			}

			void MoveSelectedItems()
			{
				foreach (var i in items)
				{
					src.RemoveItem(i);
					targ.AddItem(i);
				}
				items.Clear();
				this._RedoLayout();
			}

			var menu = new PopupMenu("Select Items to " + (isImport ? "Import into" : "Export from") + " Subsection", Coordinate.Null, mp, this);
			foreach (var itm in src.Items)
			{
				if (itm != targ)
				{
					var chk = items.Contains(itm);
					menu.AddItem<Checklist.IItem>(itm.Text, menu.CheckImage(chk), itm, AddItemToSelection);
				}
			}

			// Nothing is shown when the source has no other items to offer.
			if (menu.MenuItemsCount > 0)
			{
				menu.AddItem("<DONE - " + (isImport ? "IMPORT" : "EXPORT") + " NOW>", null, OnDoneSelected);
				menu.HighlightLastItem();
				menu.Show();
			}
		}

		private void _btnAddGroup_Click(iControl a, Point _)
		{
			var text = UI.Instance.GetKeyboardStringInput(this, "Enter new Section Name", "Done", "", 1, 70);
			if (!String.IsNullOrEmpty(text))
			{
				// A new section is top-level, level 0 with no parent, and is appended after the
				// existing sections.
				var grp = new Checklist.Group(text, 0, null, new Checklist.IItem[0]);
				CurrentChecklist.AddGroup(grp);
				_RedoLayout();
				this.MainScrollPanel.SetTargetScrollY(this.MainScrollPanel.ScrollY + _rowHeightWithSpace + _groupRowHeightWithSpace);
			}
		}

		/// <summary>
		/// Groups with no recursive items are deleted without asking. Nested groups are removed
		/// from their parent, top-level ones from the checklist.
		/// </summary>
		private void DeleteGroupWithConfirm(Checklist.Group group, Checklist.Group parentGroup)
		{
			var result = iDialogResult.Yes;

			if (group.RecursiveItemsCount > 0)
			{
				iMessageBox.HighlightButtonIndex = 2;
				result = iMessageBox.ShowModal(
										null, "Delete this group along with '" + group.RecursiveItemsCount.ToString() + "' items?", "",
										iMessageBox.Buttons.YesNo, "Yes", "No");
			}
			if (result == iDialogResult.Yes)
			{
				if (parentGroup != null)
				{
					parentGroup.RemoveItem(group);
				}
				else
				{
					CurrentChecklist.RemoveGroup(group);
				}
				_RedoLayout();
			}
		}

		private void DeleteItemWithConfirm(Checklist.Group group, Checklist.IItem item)
		{
			iMessageBox.HighlightButtonIndex = 2;
			var result = iMessageBox.ShowModal(
									null, "Delete this item?", "",
									iMessageBox.Buttons.YesNo, "Yes", "No");


			if (result == iDialogResult.Yes)
			{
				group.RemoveItem(item);
				_RedoLayout();
			}
		}

		/// <summary>
		/// The name only changes when editing is finished.
		/// </summary>
		private void ChangeHandlerGroupHeaderTextBox(iControl iControl, bool doneEditing, Checklist.Group group)
		{
			var tb = iControl as iTextBox;
			if (tb != null && doneEditing)
			{
				group.Name = tb.Text;
			}
		}

		/// <summary>
		/// Guards against re-entry while the handler itself resets the box text below.
		/// </summary>
		bool _inHandler1;
		private void ChangeHandlerItemTextBox_TemplateMode(iControl iControl, bool doneEditing, Checklist.Group group, Checklist.Item item)
		{
			if (_inHandler1) return;
			var tb = iControl as iTextBox;
			if (tb != null && doneEditing)
			{
				// Emptying an item's text is treated as a delete request: the old text is put back
				// first, so a declined confirmation leaves the item unchanged.
				if (string.IsNullOrEmpty(tb.Text))
				{
					_inHandler1 = true;
					try
					{
						tb.Text = item.Text;
					}
					finally
					{
						_inHandler1 = false;
					}
					DeleteItemWithConfirm(group, item);
					return;
				}
				item.Text = tb.Text;
				_RedoLayout();
			}
		}

		/// <summary>
		/// Centers the gear on the 48-pixel group row, e.g. a 32-pixel gear sits 8 pixels down.
		/// </summary>
		lorriRo.Controls.iPictureBox _AddOptButton(object tag, int x, int y)
		{
			_EnsureImages();
			int yOfset = (int)Math.Round(0.5 * (_groupRowHeight - s_GearImg.Height));
			var optBtn = _AddButton(tag, x, y + yOfset, s_GearImg, ButtonOptions_Click);
			optBtn.BorderPen = s_GroupBorder;
			optBtn.ExpandClickArea(20, 0, 12, 0);
			return optBtn;
		}

		/// <summary>
		/// Exceptions from building the section menu are logged through the limited logger rather
		/// than propagated out of the click.
		/// </summary>
		private void ButtonOptions_Click(iControl button, Point point)
		{
			try
			{
				var grp = button.Tag as Checklist.Group;
				if (grp != null)
				{
					this.ShowGroupOptions(grp, point);
				}
			}
			catch (Exception exx)
			{
				Log.ErrorLimited("{0}() - exception: {1}", nameof(ChecklistForm) + "." + nameof(ButtonOptions_Click), exx);
			}
		}

		/// <summary>
		/// Expand/collapse, CLEAR All and CHECK All are offered only for applicable sections. The
		/// N/A toggle appears only while collapsed: un-marking works at any level, marking only for
		/// nested sections. The arrow icon shows the state the section will switch to.
		/// </summary>
		void ShowGroupOptions(Checklist.Group group, Point mouseLoc)
		{
			var menu = new PopupMenu("Section Options", Coordinate.Null, mouseLoc, this);

			if (!group.IsNotApplicable)
			{
				string exColTxt = group.IsCollapsed ? "EXPAND Section" : "COLLAPSE Section";
				string exColImg_Name = group.IsCollapsed ? s_ExpandedArrow_Name : s_CollapsedArrow_Name;

				menu.AddItem<Checklist.Group>(exColTxt, exColImg_Name, group, (_, __, group1) => this._ExpandOrCollapseGroup(group1));
				menu.HighlightLastItem();

				if (group.IsAnyChecked())
				{
					menu.AddItem<Checklist.Group>("CLEAR All", null, group, _ClearAllItemsInGroup);
				}
				if (!group.IsAllChecked())
				{
					menu.AddItem<Checklist.Group>("CHECK All", null, group, _CheckAllItemsInGroup);
				}
			}
			// The following are visible only when section is collapsed:
			if (group.IsCollapsed)
			{
				if (group.IsNotApplicable)
				{
					menu.AddItem< Checklist.Group>("Mark Section 'Applicable'", "Check.png", group, _ToggleSubSectionNA);
				}
				else if (group.IsNested)
				{
					menu.AddItem<Checklist.Group>("Mark Section 'NOT Applicable'", "Close.png", group, _ToggleSubSectionNA);
				}
				menu.HighlightLastItem();
			}

			menu.Show();
		}

		/// <summary>
		/// A nested group is simply rebuilt; a top-level section is reopened and animated to the
		/// top of the view.
		/// </summary>
		void _ClearAllItemsInGroup(Coordinate coord, Point mouseLoc, Checklist.Group group)
		{
			group.ClearAllChecks();
			if (group.IsNested)
			{
				_RedoLayout();
			}
			else
			{
				group.IsCollapsed = false;
				_RedoLayout(group);
			}
		}

		/// <summary>
		/// N/A sections are kept collapsed, and making one applicable again expands it.
		/// </summary>
		private void _ToggleSubSectionNA(Coordinate coord, Point mouseLoc, Checklist.Group group)
		{
			group.IsNotApplicable = !group.IsNotApplicable;
			group.IsCollapsed = group.IsNotApplicable;
			_SetHeaderBGColor(group);
			_SetHeaderText(group);
			this._RedoLayout();
		}

		/// <summary>
		/// Checks every direct child recursively. A nested group that completes its open top
		/// section collapses it through the toggle, which also moves on to the next section; a
		/// top-level section collapses and hands over to the next incomplete one.
		/// </summary>
		void _CheckAllItemsInGroup(Coordinate coord, Point mouseLoc, Checklist.Group group)
		{
			foreach (var item in group.Items)
			{
				item.CheckAll(true);
			}
			if (group.IsNested)
			{
				var topGroup = group.TopAncestorOrSelf;
				if (topGroup.IsAllChecked() && !topGroup.IsCollapsed)
				{
					_ExpandOrCollapseGroup(topGroup);   // collapse entire top section, show next section.
					return;
				}
				_RedoLayout();
			}
			else
			{
				group.IsCollapsed = true;
				var nextGroup = FindNextGroupToExpand(group);
				this._RedoLayout(nextGroup);
			}
		}

		/// <summary>
		/// Ignored during the 1.2-second window after an animated relayout. N/A sections stay
		/// collapsed and open their options menu on the next tick instead. Otherwise the state
		/// flips and is saved: nested groups relayout in place, while top-level sections move on to
		/// the next incomplete section when collapsing or bring themselves to the top when
		/// expanding.
		/// </summary>
		private void _ExpandOrCollapseGroup(Checklist.Group toggleGroup)
		{
			if (Time.ApplicationTime < this._timeToAllowGroupToggling) return;

			// Handle the 'N/A' case first
			if (toggleGroup.IsNotApplicable)
			{
				toggleGroup.IsCollapsed = true;
				Platform.Instance.ExecuteOnNextTick(
									() => this.ShowGroupOptions(toggleGroup, Platform.Instance.MousePosition));
				return;
			}

			toggleGroup.IsCollapsed = !toggleGroup.IsCollapsed;
			_SaveCurrent();
			if (toggleGroup.IsNested)
			{
				_RedoLayout();

				lorriRo.Controls.iControl groupCtrl;
				if (toggleGroup.IsExpanded && _groupBoxes.TryGetValue(toggleGroup, out groupCtrl))
				{
					// The visible bottom minus two rows, e.g. ScrollY 300, height 600 and 60-pixel
					// rows give 780.
					int bottomLimit = this.MainScrollPanel.ScrollY + this.MainScrollPanel.Height - 2 * this._rowHeightWithSpace;
					if (groupCtrl.Bottom > bottomLimit)
					{
						_ScrollDownToControlBottom(toggleGroup, toggleGroup);
					}
				}
				return;
			}

			var groupExpandCollapse = (toggleGroup.IsCollapsed ? FindNextGroupToExpand(toggleGroup) : toggleGroup);
			_RedoLayout(groupExpandCollapse);
		}

		/// <summary>
		/// Works only for top-level sections; nested groups return null. Walks forward through the
		/// sections, skipping completed ones, and returns null when none remain.
		/// </summary>
		Checklist.Group FindNextGroupToExpand(Checklist.Group group)
		{
			if (group.NestedLevel > 0)     // currently, only 'section' level (not nested groups within a section, but can occur between sections.
			{
				return null;
			}

			do
			{
				group = CurrentChecklist.FindNextGroup(group);
				if (group == null)
				{
					return null;
				}
			}
			while (group == null || group.IsAllChecked());
			return group;
		}

		/// <summary>
		/// Collapses every top-level section except the given one and reports whether any was open,
		/// which tells the caller a relayout is needed.
		/// </summary>
		bool _CollapseAllOtherGroups(Checklist.Group thisGroup)
		{
			bool otherGroupWasOpen = false;
			foreach (var grp in CurrentChecklist.Groups)
			{
				if (grp != thisGroup && !grp.IsCollapsed)
				{
					otherGroupWasOpen = true;
					grp.IsCollapsed = true;
				}
			}
			return otherGroupWasOpen;
		}


		lorriRo.Controls.iPictureBox _AddExpandCollapseButton(object tag, bool isCollapsed, int x, int y)
		{
			_EnsureImages();
			// The arrow shows the group's current state, and the tap area is widened beyond the
			// image.
			var bitMap = (isCollapsed ? s_CollapsedArrow : s_ExpandedArrow);
			var btn = _AddButton(tag, x, y, bitMap, ButtonExpandCollapse_Click);

			btn.BorderPen = s_GroupBorder;
			btn.ExpandClickArea(0, 0, 40, 0);
			return btn;
		}

		/// <summary>
		/// The picture box is sized to its image and tagged so click handlers can recover the
		/// group.
		/// </summary>
		private lorriRo.Controls.iPictureBox _AddButton(object tag, int x, int y, Bitmap image, Action<iControl, Point> clickAction)
		{
			Rectangle rc = new Rectangle(x, y, image.Width, image.Height);
			lorriRo.Controls.iPictureBox btn = this._panel.AddControl(new lorriRo.Controls.iPictureBox(rc));
			btn.Image = image;
			btn.IsClickable = true;
			btn.Click += clickAction;
			btn.Tag = tag;
			return btn;
		}

		private void ButtonExpandCollapse_Click(iControl button, Point point)
		{
			var group = button.Tag as Checklist.Group;
			if (group != null)
			{
				this._ExpandOrCollapseGroup(group);
			}
		}

		/// <summary>
		/// The X button is 40 pixels wide; its icon is loaded once and shared by every X button.
		/// </summary>
		iButton _AddSmallXIconButton(int x, int y, Action action)
		{
			iButton _btnDeleteGroup = new iButton("", x, y, 40);
			_btnDeleteGroup.Click += (ctrl, loc) => action();

			if (s_smallXIcon == null)
			{
				s_smallXIcon = AlphaBitmap.CreateWithMask(ImPath.UI("Close.png"), false);
			}

			_btnDeleteGroup.Bitmap = s_smallXIcon;
			_btnDeleteGroup.BorderPen = s_GroupBorder;
			_btnDeleteGroup.UseFullOutline = true;

			_panel.AddButton(_btnDeleteGroup);
			return _btnDeleteGroup;
		}

		/// <summary>
		/// x advances even for a null text, leaving an empty slot. Each button is also kept in
		/// _bottomButtons so RemoveOldControls can take it off the form.
		/// </summary>
		private iButton _AddBottomButton(string text, ref int x, int y, int btnWidth, int xSpc, bool isHighlighted = false)
		{
			iButton btn = null;
			if (text != null)
			{
				btn = (text == null ? null : this.AddButton(text, x, y, btnWidth, HandleBottomButton_Clicked));
				btn.Highlighted = isHighlighted;
				_bottomButtons.Add(btn);
			}
			x += (btnWidth + xSpc);
			return btn;
		}

		private void _SkipButtonArea(ref int x, int btnWidth, int xSpc)
		{
			x += (btnWidth + xSpc);
		}

		/// <summary>
		/// Small buttons are tracked in _buttons for font linking and cleared at each relayout.
		/// </summary>
		private iButton _AddSmallButton(iButton btn, Action<iControl, Point> clickMethod)
		{
			btn.Click += clickMethod;
			btn.NormalRichBackground = iContainerControl.NormalRichBackground_Discolored;
			_panel.AddButton(btn);
			_buttons.Add(btn);
			return btn;
		}

		private void _BindResultsAndRefreshForm()
		{
			_RefreshForm();
		}

		private void _ReorderOneGroup(Checklist.Group group)
		{
			// Each session starts with no picks.
			_orderedItems.Clear();
			_ReorderOneGroup_Step(group);
		}

		/// <summary>
		/// Rebuilt after every pick: picked items come first with check marks in pick order, then
		/// unpicked ones in current order, and DONE appears once at least one is picked.
		/// </summary>
		private void _ReorderOneGroup_Step(Checklist.Group group)
		{
			PopupMenu menu = new PopupMenu("Select Items in Order", Coordinate.Null, Point.Empty, this);
			foreach (var item in _orderedItems)
			{
				menu.AddItem<Checklist.IItem>(item.Text, menu.CheckImage(true), item, (coord, pos, tag) => _SelectItemOrder(group, item));
			}
			foreach (var item in group.Items)
			{
				if (!_orderedItems.Contains(item))
				{
					menu.AddItem<Checklist.IItem>(item.Text, menu.CheckImage(false), item, (coord, pos, tag) => _SelectItemOrder(group, item));
				}
			}
			if (_orderedItems.Count > 0)
			{
				menu.AddItem("DONE!", null, (coord, pos, tag) => _ApplyOneGroupReorder(group));
				menu.HighlightLastItem();
			}
			menu.CancelButtonText = "Cancel";
			menu.Show();
		}

		/// <summary>
		/// Moves the picked items to the front in pick order, with unpicked ones keeping their
		/// order after them, e.g. A,B,C,D with picks C,A gives C,A,B,D.
		/// </summary>
		private void _ApplyOneGroupReorder(Checklist.Group group)
		{
			foreach (var item in _orderedItems)
			{
				group.Items.Remove(item);
			}
			group.Items.InsertRange(0, _orderedItems);
			_orderedItems.Clear();
			this._RedoLayout();
		}

		/// <summary>
		/// Tapping a picked item unpicks it; picking the last remaining child applies the order at
		/// once without DONE.
		/// </summary>
		private void _SelectItemOrder(Checklist.Group group, Checklist.IItem item)
		{
			if (_orderedItems.Contains(item))
			{
				_orderedItems.Remove(item);
			}
			else
			{
				_orderedItems.Add(item);
				if (_orderedItems.Count >= group.ChildrenCount)
				{
					_ApplyOneGroupReorder(group);
					return;
				}
			}
			_ReorderOneGroup_Step(group);
		}

		/// <summary>
		/// A non-null ctrl means the session was started from the button, so earlier picks are
		/// reset; re-entry from _SelectSectionOrder passes null to keep them and reuses the saved
		/// menu location.
		/// </summary>
		private void _ReorderGroups(iControl ctrl, Point mouseLoc)
		{
			if (ctrl != null)
			{
				_orderedSections.Clear();
			}
			this._orderStationsLoc = mouseLoc;
			PopupMenu menu = new PopupMenu("Select Sections in Order", Coordinate.Null, mouseLoc, this);
			foreach (var section in _orderedSections)
			{
				menu.AddItem<Checklist.Group>(_GetSectionDispTxt(section), menu.CheckImage(true), section, _SelectSectionOrder);
			}
			foreach (var section in CurrentChecklist.Groups)
			{
				if (!_orderedSections.Contains(section))
				{
					menu.AddItem<Checklist.Group>(_GetSectionDispTxt(section), menu.CheckImage(false), section, _SelectSectionOrder);
				}
			}
			if (_orderedSections.Count > 0)
			{
				menu.AddItem("DONE!", null, (coord, pos, tag) => _ApplyGroupsReorder());
				menu.HighlightLastItem();
			}
			menu.CancelButtonText = "Cancel";
			menu.Show();
		}

		/// <summary>
		/// Tapping a picked section unpicks it; picking the last remaining section applies the
		/// order immediately.
		/// </summary>
		private void _SelectSectionOrder(Coordinate coord, Point mouseLoc, Checklist.Group section)
		{
			if (_orderedSections.Contains(section))
			{
				_orderedSections.Remove(section);
			}
			else
			{
				_orderedSections.Add(section);
				if (_orderedSections.Count >= CurrentChecklist.Groups.Count)
				{
					_ApplyGroupsReorder();
					return;
				}
			}
			_ReorderGroups(null, this._orderStationsLoc);
		}

		/// <summary>
		/// Picked sections move to the front in pick order and the rest follow in their previous
		/// order.
		/// </summary>
		private void _ApplyGroupsReorder()
		{
			foreach (var section in _orderedSections)
			{
				CurrentChecklist.Groups.Remove(section);
			}
			CurrentChecklist.Groups.InsertRange(0, _orderedSections);
			_orderedSections.Clear();
			this._RedoLayout();
		}

		private string _GetSectionDispTxt(Checklist.Group group)
		{
			return group.ShortDesc;
		}


		/// <summary>
		/// Sets the mode before closing so the reopened form uses it, and flags the close so
		/// _OnClosing skips its final-close cleanup.
		/// </summary>
		private void _ReOpenThisForm(bool isTemplateMode, bool preserveRestoreString = false)
		{
			this.IsTemplateMode = isTemplateMode;
			this._isReOpeningForm = true;
			base.Close();
			this.EditChecklist_NextTick(CurrentChecklist, this.IsTemplateMode, preserveRestoreString: preserveRestoreString);
		}
		#endregion

		#region Layout and Drawing

		/// <summary>
		/// Rebuilds at once. With a group given, toggling is blocked for 1.2 seconds; after 70 ms
		/// the view scrolls to its header, then the other sections are collapsed, the group is kept
		/// open, the layout is rebuilt and the header snapped to the top, and the list saved.
		/// Toggling is allowed again afterwards.
		/// </summary>
		private void _RedoLayout(Checklist.Group expandedGroup)
		{
			_RedoLayout();
			if (expandedGroup != null)
			{
				this._timeToAllowGroupToggling = Time.ApplicationTime + Time.FromMilliseconds(1200L);// 1.2 sec wait

				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(70L), () => AnimateSuchThatGroupHeaderIsAtTopOfPanel(expandedGroup, () =>
				{
					bool otherExpGrpRemoved = _CollapseAllOtherGroups(expandedGroup);
					if (expandedGroup.IsCollapsed || otherExpGrpRemoved)
					{
						expandedGroup.IsCollapsed = false;
						_RedoLayout();
						lorriRo.Controls.iControl secndGroupHeader;
						if (expandedGroup != null && _groupBoxes.TryGetValue(expandedGroup, out secndGroupHeader))
						{
							// for the first/top group no offset is applied, so its header itself lands at the top of the panel.
							int adj2 = (expandedGroup == CurrentChecklist.Groups[0] ? 0 : _groupRowHeightWithSpace);
							MainScrollPanel.ScrollY = secndGroupHeader.Top - adj2;
						}
						_SaveCurrent();
					}
					_timeToAllowGroupToggling = Time.Zero;
				}));
			}
		}
		
		/// <summary>
		/// Order matters: old controls go first so FillPanel does not stack duplicates, then the
		/// panel is redrawn.
		/// </summary>
		private void _RedoLayout()
		{
			RemoveOldControls();
			FillPanel();
			_RedrawScrollPanel("ContentRefreshed");
		}

		/// <summary>
		/// Dispatch is by label because the center button changes between Clear and Restore and the
		/// left button's label varies.
		/// </summary>
		private void HandleBottomButton_Clicked(iControl ctrl, Point mouseLoc)
		{
			var btn = ctrl as iButton;
			if (btn == null) return;


			string btnText = btn.Text;
			var action = this._GetActionForBottomButtonText(btnText);
			action?.Invoke(btn, mouseLoc);
		}

		Action<iButton, Point> _GetActionForBottomButtonText(string text)
		{
			switch (text)
			{
				case BtnText.Clear: return _HandleButton_Clear;
				case BtnText.Close: return _HandleButton_Close;
				case BtnText.Done: return _HandleButton_DoneEditing;
				case BtnText.Restore: return _HandleButton_Restore;
				case BtnText.Cancel: return _HandleButton_Cancel;
				case BtnText.Help: return _HandleButton_Help;
				case BtnText.SwitchList: return _HandleButton_SwitchList;
				case BtnText.CreateNew: return _HandleButton_CreateNew;
				case BtnText.Options: return _HandleButton_EditOptions;
			}
			if (text == this.SpecialSwitchListText)
			{
				return _HandleButton_SwitchList;
			}
			return null;
		}

		/// <summary>
		/// The list is serialized before clearing so Restore can rebuild it. All checks are
		/// cleared, all sections collapsed except the first, and the form reopens keeping the
		/// snapshot.
		/// </summary>
		private void _HandleButton_Clear(iButton btn, Point mouseLoc)
		{
			var savedListString = CurrentChecklist.SerializeToString();

			CurrentChecklist.ClearAllChecks();
			CurrentChecklist.CollapseAllGroups();
			if (CurrentChecklist.Groups.Count > 0)
			{
				CurrentChecklist.Groups[0].IsCollapsed = false;
			}

			this.RestoreString = savedListString;
			this._UpdateClearRestoreButton();
			_ReOpenThisForm(false, preserveRestoreString: true);
		}

		/// <summary>
		/// Replaces the current checklist with one rebuilt from the snapshot taken by Clear.
		/// </summary>
		private void _RestoreList()
		{
			StringReader onStringReader = new StringReader(RestoreString);
			CurrentChecklist = Checklist.Deserialize(null, 1024, onStringReader);
			_RedoLayout();
		}

		/// <summary>
		/// Shows Restore while a snapshot exists; otherwise Clear, enabled only when some item is
		/// checked. The button is redrawn only when its text or enabled state changes.
		/// </summary>
		void _UpdateClearRestoreButton()
		{
			if (this.IsContentMode)
			{
				string btnText;
				bool btnEnabled;
				if (this.RestoreString != null)
				{
					btnText = BtnText.Restore;
					btnEnabled = true;
				}
				else
				{
					btnText = BtnText.Clear;
					btnEnabled = CurrentChecklist.IsAnyItemChecked();
				}

				var cntrBtn = this.BtnCenter;
				if (cntrBtn.Text != btnText || cntrBtn.Enabled != btnEnabled)
				{
					this.BtnCenter.Text = btnText;
					this.BtnCenter.Enabled = btnEnabled;
					this.DrawnPanel.QuickDraw(this.BtnCenter);
				}
			}
		}

		/// <summary>
		/// Saves when data changed or in template mode before closing.
		/// </summary>
		private void _HandleButton_Close(iButton btn, Point mouseLoc)
		{
			if (this._isDataChanged || this.IsTemplateMode)
			{
				_SaveCurrent();
			}
			this.Close();
		}

		private void _HandleButton_DoneEditing(iButton btn, Point mouseLoc)
		{
			this._SaveCurrent();
			this._ReOpenThisForm(false);
		}

		void _SaveCurrent()
		{
			CurrentChecklist.Save();
		}


		private void _HandleButton_Restore(iButton btn, Point mouseLoc)
		{
			_RestoreList();
		}

		private void _HandleButton_Cancel(iButton btn, Point mouseLoc)
		{
			this.Close();
		}

		/// <summary>
		/// With exactly two saved lists this switches straight to the other one without showing the
		/// menu; index is the current list's position among the names.
		/// </summary>
		void _HandleButton_SwitchList(iButton btn, Point mouseLoc)
		{
			PopupMenu menu = new PopupMenu("Select List", Coordinate.Null, mouseLoc, this);
			int index = _AddNameOptions(menu, _SelectChecklistByName, CurrentChecklist.Name, true);
			if (menu.MenuItemsCount == 2)
			{
				int switchTo = index == 0 ? 1 : 0;
				_SelectChecklistByName(Coordinate.Null, mouseLoc, menu.GetItemText(switchTo));
			}
			else
			{
				menu.Show();
			}
		}

		/// <summary>
		/// Returns the first saved name that differs from currentName, or null when there is none.
		/// </summary>
		static string _GetOtherChecklistName(string currentName)
		{
			foreach (string otherName in Checklist.SaveMgr.GetAllNames())
			{
				if (otherName != currentName)
				{
					return otherName;
				}
			}
			return null;
		}

		/// <summary>
		/// Adds one entry per saved name, each tagged with that name, and returns the index of
		/// currentName, 0 when it is absent.
		/// </summary>
		static int _AddNameOptions(PopupMenu menu, System.Action<Coordinate, Point, string> selectAction, string currentName = null, bool asRadioButtons = false)
		{
			int index = 0;
			int indexOfCurrentName = 0;
			foreach (string name in Checklist.SaveMgr.GetAllNames())
			{
				bool selected = false;
				if (name == currentName)
				{
					indexOfCurrentName = index;
					selected = true;
				}

				string radioImgName = (asRadioButtons ? menu.RadioImage(selected) : null);
				menu.AddItem(name, radioImgName, name, selectAction);
				index++;
			}
			return indexOfCurrentName;
		}

		private void _HandleButton_Help(iButton btn, Point mouseLoc)
		{
			this._ShowHelp(Coordinate.Null, mouseLoc, null);
		}

		private void _HandleButton_EditOptions(iButton btn, Point mouseLoc)
		{
			PopupMenu gearMenu = new PopupMenu("Select Checklist Option", Coordinate.Null, mouseLoc, this);
			gearMenu.AddItem("Rename Checklist", null, _RenameChecklist);
			gearMenu.AddItem("Delete this Checklist", lorriRo.Constants.ImagesDir + "Close.png", _DeleteThisChecklist);
			gearMenu.AddItem("Help with Checklist", ImPath.UI("Information.png"), _ShowHelp);
			gearMenu.Show();
		}

		/// <summary>
		/// Prompts with the current name prefilled and only accepts a name not already saved;
		/// cancelling keeps the old name.
		/// </summary>
		private void _RenameChecklist(Coordinate coord, Point mouseLoc, object tag)
		{
			var oldName = CurrentChecklist.Name;
			var newName = GetUniqueChecklistName(CurrentChecklist.Name);
			if (string.IsNullOrEmpty(newName)) {
				return;
			}

			CurrentChecklist.Name = newName;
			_RedoLayout();
		}
		
		/// <summary>
		/// The form closes first, saving the list through _OnClosing, then the file is deleted and
		/// the current list cleared; the next tick reopens with no list, which shows the
		/// select-or-create menu.
		/// </summary>
		private void _DeleteThisChecklist(Coordinate coord, Point mouseLoc, object tag)
		{
			var result = iMessageBox.ShowModal(this, 
									"Do you want to delete this Current Checklist '" + CurrentChecklist.Name  + "'?\n\n" +
									"This action cannot be undone.", "Confirm - Delete Checklist", 
									iMessageBox.Buttons.OKCancel, "DELETE", "Cancel");

			if (result == iDialogResult.OK)
			{
				this.Close();

				Checklist.SaveMgr.DeleteFileByName(CurrentChecklist.Name);
				CurrentChecklist = null;

				Platform.Instance.ExecuteOnNextTick(() => EditChecklist(Owner, null, false, null));
			}
		}

		/// <summary>
		/// Turns the name into a file base name, writes a temporary text file and hands it to the
		/// platform share sheet as text/plain; a failed write shows a message and stops.
		/// </summary>
		private void _ExportChecklist(Coordinate coord, Point mouseLoc, object tag)
		{
			var basename = ValidFileBaseName(CurrentChecklist.Name);
			var filePath = PrepTempChecklistFilePath(basename);

			if (!CurrentChecklist.ExportToFile(filePath))
			{
				iMessageBox.ShowModal(this, "Failed to save checklist to temporary file", "Unable to export checklist.");
				return;
			}

			lorriRo.iEssentials.ShareFile(filePath, "Checklist " + CurrentChecklist.Name, "text/plain");
		}

		static string TempChecklistBaseName = "temp_checklist";
		static string TempChecklistDotExtension = ".txt";

		/// <summary>
		/// An empty base name falls back to temp_checklist.txt.
		/// </summary>
		static string PrepTempChecklistFilePath(string basename)
		{
			if (string.IsNullOrEmpty(basename))
				basename = TempChecklistBaseName;

			return FlightPlanForm.PrepTempPath(FlightPlan.ImportExportDir, basename + TempChecklistDotExtension, false);
		}

		static string ValidFileBaseName(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return "";
			}
			return ReplaceNonAlphaNumeric(name.Trim());
		}

		/// <summary>
		/// Letters and digits are kept, each run of whitespace becomes one space, and each run of
		/// other characters becomes one replacement, e.g. "My List!!" becomes "My List-".
		/// </summary>
		private static string ReplaceNonAlphaNumeric(string str, char replacement = '-')
		{
			var sb = new StringBuilder();

			ReplaceMode last = ReplaceMode.AlphaNumeric;
			foreach (char c in str)
			{
				if (char.IsLetterOrDigit(c))
				{
					sb.Append(c);
					last = ReplaceMode.AlphaNumeric;
					continue;
				}
				if (Char.IsWhiteSpace(c))
				{
					if (last != ReplaceMode.WhiteSpace)
					{
						sb.Append(' ');
						last = ReplaceMode.WhiteSpace;
					}
					continue;
				}

				if (last != ReplaceMode.Other)
				{
					sb.Append(replacement);
					last = ReplaceMode.Other;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Regex form of the same rule; note that \w also keeps underscores, which
		/// char.IsLetterOrDigit does not.
		/// </summary>
		private static string ReplaceNonAlphaNumericB(string str, char replacement = '-')
		{
			str = Regex.Replace(str, "\\s+", " ");
			return Regex.Replace(str, @"[^\w ]+", $"{replacement}");
		}

		/// <summary>
		/// Kind of the last character appended, so runs collapse to one character.
		/// </summary>
		enum ReplaceMode
		{
			AlphaNumeric,
			WhiteSpace,
			Other
		}

		/// <summary>
		/// The layout is rebuilt only when the import produced a checklist.
		/// </summary>
		private async void _ImportChecklist(Coordinate coord, Point mouseLoc, object tag)
		{
			if (await _2ImportChecklist())
			{
				this._RedoLayout();
			}
		}

		/// <summary>
		/// A null stream means the picker was cancelled and a message is shown. The file's base
		/// name becomes the default name; an empty name leads to prompts until a unique non-empty
		/// one is entered. A successful import becomes the current checklist.
		/// </summary>
		private static async Task<bool> _2ImportChecklist()
		{
			var (fStream, fileName) = await lorriRo.iEssentials.FilePicker_Pick("Select Flight Plan to Import");
			if (fStream == null)
			{
				lorriRo.iMessageBox.ShowModal(ActiveInstance, "Import cancelled.", "");
				return false;
			}

			using (var reader1 = new StreamReader(fStream))
			{
				var baseFileName = lorriRo.Utilities.Paths.GetBaseFileNameFromPath(fileName);

				var cl = Checklist.Import(reader1, baseFileName);
				if (cl != null)
				{
					while (string.IsNullOrEmpty(cl.Name))
					{
						cl.Name = GetUniqueChecklistName(cl.Name);
					}

					CurrentChecklist = cl;
					return true;
				}
			}
			return false;
		}

		private void _ShowHelp(Coordinate coord, Point mouseLoc, object tag)
		{
			iMessageBox.ShowModal(this, Txt_HelpMsg, "Checklist - Help & Hints");
		}

		private const bool PreserveChecklistBetweenUses = true;
		private void _AddSection(Coordinate coord, Point mouseLoc, object tag)
		{
			this._btnAddGroup_Click(null, Point.Empty);
		}

		private void _HandleButton_CreateNew(iButton btn, Point mouseLoc)
		{
			ChecklistForm._HandleCreateNewOption(mouseLoc);
		}


		/// <summary>
		/// An open form hides its groups for one layout so only empty space shows behind the menu.
		/// The tags _BLANK_ and _IMPORT_ let one handler tell those options apart.
		/// </summary>
		private static void _HandleCreateNewOption(Point mouseLoc)
		{
			if (ChecklistForm.ActiveInstance != null)
			{
				ChecklistForm.ActiveInstance._hideGroupsOneTime = true;
				ChecklistForm.ActiveInstance._RedoLayout();
			}
			var menu = new PopupMenu("Create Checklist From", Coordinate.Null, mouseLoc, ChecklistForm.ActiveInstance);
			menu.AddItem<string>("<Blank List>", null, "_BLANK_", SelectOption_CreateFromTemplateOrFile);
			menu.AddItem<string>("From file", null, "_IMPORT_", SelectOption_CreateFromTemplateOrFile);
			menu.AddItem("From sample", null, _MenuCreateNewFromSample);
			menu.AddItem("From existing", null, _MenuCreateNewFromExisting);
			menu.Show();
		}

		private static void _RedoLayout2(ChecklistForm form)
		{
			if (form != null)
			{
				Platform.Instance.ExecuteOnNextTick(() => form._RefreshForm());
			}
		}

		private static void _MenuCreateNewFromSample(Coordinate clickCoord, Point mouseLoc, object tag)
		{
			PopupMenu menu2 = new PopupMenu("Create From sample", clickCoord, mouseLoc, ActiveInstance);
			menu2.AddItem<string>("<Sample>: Cessna 172", null, ("C172"), SelectOption_CreateFromTemplateOrFile);
			menu2.AddItem<string>("<Sample>: Emergency", null, ("Emergency"), SelectOption_CreateFromTemplateOrFile);
			menu2.Show();
		}

		private static void _MenuCreateNewFromExisting(Coordinate clickCoord, Point mouseLoc, object tag)
		{
			PopupMenu menu2 = new PopupMenu("Create From existing", clickCoord, mouseLoc, ActiveInstance);
			ChecklistForm._AddNameOptions(menu2, SelectOption_CloneFromExisting);
			menu2.Show();
		}

		/// <summary>
		/// _IMPORT_ imports from a file. Otherwise a unique name is requested, prefilled with the
		/// template name except for a blank list; cancelling stops here. The new list is built from
		/// the template and opened for editing.
		/// </summary>
		async static void SelectOption_CreateFromTemplateOrFile(Coordinate a, Point __, string templateName)
		{
			if (templateName == "_IMPORT_")
			{
				if (await _2ImportChecklist())
				{
					_OnNewChecklistCreated();
				}
				return;
			}

			var checklistName = GetUniqueChecklistName(templateName == "_BLANK_" ? "" : templateName);
			if (string.IsNullOrEmpty(checklistName))
			{
				return;
			}

			CurrentChecklist = Checklist.Templates.CreateNamedTemplate(templateName, checklistName);
			_OnNewChecklistCreated();
		}

		/// <summary>
		/// Loops until the user enters a name not already saved, prefilling the previous entry on
		/// retry; empty input or cancelling returns null.
		/// </summary>
		private static string GetUniqueChecklistName(string defaultName)
		{
			var checklistName = defaultName;
			while (true)
			{
				checklistName = UI.Instance.GetKeyboardStringInput(null, "Enter Checklist Name", "Done", checklistName, 1, 70);
				if (string.IsNullOrEmpty(checklistName))
				{
					return null;
				}

				if (!Checklist.SaveMgr.DoesNameExist(checklistName))
				{
					return checklistName;
				}

				iMessageBox.ShowModal(null, "Checklist with that name already exists. Please try again.", "Checklist name must be unique.");
			}
		}

		private static void SelectOption_CloneFromExisting(Coordinate coord, Point point, string checklistName)
		{
			var newName = GetUniqueChecklistName(checklistName);
			if (string.IsNullOrEmpty(newName)) {
				return;
			}

			CurrentChecklist = _Clone(checklistName, newName, clearAllMarks: true);
			_OnNewChecklistCreated();
		}

		/// <summary>
		/// Makes a deep copy by serializing the source to a string and deserializing it under the
		/// new name, with marks cleared by default. A missing source is logged and gives null.
		/// </summary>
		private static Checklist _Clone(string srcName, string newName, bool clearAllMarks = true)
		{
			var chkl = Checklist.GetByName(srcName);
			if (chkl == null)
			{
				Log.Error("ChecklistForm.SelectCloneSource() - not found: {0}", srcName);
				return null;
			}

			var sb = new StringBuilder();
			var sw = new StringWriter(sb);
			Checklist.Serialize(chkl, sw);
			var sr = new StringReader(sb.ToString());
			var newChkl = Checklist.Deserialize(newName, 1024, sr, true);

			if (clearAllMarks)
			{
				newChkl.ClearAllChecks();
			}

			return newChkl;
		}

		/// <summary>
		/// Saves the new list so it exists in the store, then opens it in template mode on the next
		/// tick.
		/// </summary>
		private static void _OnNewChecklistCreated()
		{
			CurrentChecklist.Save();
			Platform.Instance.ExecuteOnNextTick(() => EditChecklist(null, CurrentChecklist, editTemplate: true));
		}

		#endregion

		#region UI

		/// <summary>
		/// Both double and single rows use the same scaled height; item rows use the double height
		/// plus _rowSpace.
		/// </summary>
		int _rowHeight => this.__doubleRowHeight;
		int __doubleRowHeightWithSpace => (this.__doubleRowHeight + _rowSpace);
		int __singleRowHeightWithSpace => (this.__singleRowHeight + _rowSpace);
		int _rowHeightWithSpace => this.__doubleRowHeightWithSpace;

		/// <summary>
		/// Group rows are a fixed 48 pixels, not scaled by the font factor.
		/// </summary>
		int _groupRowHeight => 48;
		int _groupRowSpaceBelow => 5;
		int _groupRowHeightWithSpace => this._groupRowHeight + this._groupRowSpaceBelow;

		/// <summary>
		/// Checkboxes are disabled in template mode and then get no change handler, so marks cannot
		/// change while editing.
		/// </summary>
		iCheckBox _AddCheckbox(lorriRo.Controls.iPanel pnl, string text, int x, int y, int width, Action<iCheckBox> changeHandler, bool isChecked)
		{
			iCheckBox check = pnl.AddControl(new iCheckBox(text, lorriRo.iFonts.Tahoma14Bold, new Rectangle(x, y, width, 30), "Small"));
			check.Checked = isChecked;
			check.Enabled = !IsTemplateMode;
			check.TextIndentOffset = 0;
			if (check.Enabled)
			{
				check.CheckedChanged += changeHandler;
			}
			return check;
		}

		/// <summary>
		/// Editable headers are red. Tapping one clears any hint text before the keyboard editor
		/// opens with the given change handler.
		/// </summary>
		lorriRo.Controls.iTextBox _AddEditableHeader(string name, System.Action<iControl, bool> changeHandler, Rectangle bounds, int groupLabelIndentX)
		{
			var tb = _panel.AddControl(new lorriRo.Controls.iTextBox(name, bounds, 6 + groupLabelIndentX, s_ValueFont));
			SetTextBoxFields(tb, true);
			tb.BackgroundBrush = iBrushes.Red_Dark;
			tb.BackgroundBrush_Focused = iBrushes.Red_Dark;
			tb.TextColor = iColors.White;
			tb.OutlinePen = s_GroupBorder;

			System.Action<iControl, bool> clickHandler = (ctrl, isComplete) => _EditTextBox(ctrl, "Group Name", changeHandler);

			tb.Click += (ctrl, mouseLoc) =>
			{
				var textBox = ctrl as iTextBox;
				if (textBox != null && textBox.IsHintText)
				{
					textBox.Text = "";
				}
				_OnFieldClicked(ctrl, clickHandler);
			};
			return tb;
		}

		/// <summary>
		/// Links each new box to the previous one through NextTextBox in creation order, advances y
		/// by one row when newline is set, and becomes LastDataLine. A click handler is attached
		/// only when a change handler exists, so content-mode item boxes get theirs separately in
		/// _AddItem.
		/// </summary>
		lorriRo.Controls.iTextBox _AddDataBox(string dataDesc, string initText, System.Action<iControl, bool> changeHandler, ref int y, int x1, int w1, bool editEnabled, bool newline = true)
		{
			iFont font = (editEnabled ? s_ValueFont : s_ValueFont_Disabled);
			iTextBox tb = this._panel.AddControl(new iTextBox(initText, new Rectangle(x1, y, w1, this._rowHeight), 3, font));
			SetTextBoxFields(tb, editEnabled);

			System.Action<iControl, bool> clickHandler = changeHandler;
			if (editEnabled)
			{
				clickHandler = (ctrl, isComplete) => _EditTextBox(ctrl, dataDesc, changeHandler);
			}

			if (changeHandler != null)
			{
				tb.Click += (ctrl, mouseLoc) => _OnFieldClicked(ctrl, clickHandler);
			}

			if (this._firstTextBox == null)
			{
				this._firstTextBox = tb;
			}
			if (this._prevTextBox != null)
			{
				this._prevTextBox.NextTextBox = tb;
			}
			this._prevTextBox = tb;

			if (newline)
			{
				y += this._rowHeightWithSpace;
			}

			LastDataLine = tb;
			return tb;
		}


		static iBrush s_EnabledBrush = iBrush.Create(new iColor(iColors.White, iColors.Gray_Darkest));
		static iBrush s_EnabledFocusedBrush = iBrush.Create(new iColor(iColors.Yellow_VeryPale, iColors.Black));
		static iBrush s_DisabledNightBrush = iBrush.Create(iColors.Gray_Darker2);
		/// <summary>
		/// Applies day or night colors, a 120-character limit and a keyboard with a Done key;
		/// disabled boxes get a plain outline and, at night, a dark background.
		/// </summary>
		private static void SetTextBoxFields(lorriRo.Controls.iTextBox tb, bool editEnabled)
		{
			tb.Enabled = editEnabled;
			tb.IsClickable = editEnabled;

			tb.MaxCharacters = 120;

			tb.SuffixOnFocused = '|';
			tb.KeyboardMode = lorriRo.Controls.KeyboardMode.Normal;
			tb.KeyboardMode.Flags |= lorriRo.Controls.KeyboardMode.ModeFlags.ShowDoneKey;
			tb.DisplayTextForDoneKey = "Done";


			bool isDay = !CurrentState.IsNightMode;
			tb.TextColor = (isDay ? iColors.Black : iColors.Gray_Lighter2);
			tb.ForeColor_Disabled = tb.TextColor;

			if (!editEnabled)
			{
				if (!isDay)
				{
					tb.BackgroundBrush = s_DisabledNightBrush;
				}
				tb.OutlinePen = (isDay ? iPens.DarkGray : iPens.Lighter2Gray);
			}
			else
			{
				tb.OutlinePen = (isDay ? iPens.Black_Width3 : iPens.Lighter2Gray_Width2);
				tb.BackgroundBrush = s_EnabledBrush;
				tb.BackgroundBrush_Focused = s_EnabledFocusedBrush;
				tb.OutlinePen_Focused = (isDay ? iPens.Red_Darker_Width4 : iPens.LightGrayBlue_Width4);

			}
			tb.AllowLowercase = true;
		}


		private iControl LastDataLine
		{
			get => this._lastDataLine;
			set => this._lastDataLine = value;
		}

		/// <summary>
		/// A box showing dual labels has an empty text of its own, so the item's full text is put
		/// back before editing; the form is refreshed after the keyboard dialog returns.
		/// </summary>
		private void _EditTextBox(iControl ctrl, string labelText, Action<iControl, bool> textChangedHandler)
		{
			var iTextBox = ctrl as iTextBox;
			if (iTextBox != null)
			{
				if (iTextBox.HasChildren)
				{
					var citm = iTextBox.Tag as Checklist.Item;
					if (citm != null)
					{
						iTextBox.Text = citm.Text;
					}
				}
				EditTextBoxKeyboard.ShowDialog(this, labelText, iTextBox, textChangedHandler);

				this._RefreshForm();
			}
		}





		/// <summary>
		/// Only one box carries focus at a time; the previous one is unfocused first.
		/// </summary>
		void _ChangeFocusBox(lorriRo.Controls.iTextBox tb)
		{
			if (this._lastFocusTextBox != null)
			{
				this._lastFocusTextBox.IsFocused = false;
			}
			tb.IsFocused = true;
			this._lastFocusTextBox = tb;
		}

		/// <summary>
		/// Focuses the box, then runs the action with doneEditing false, which opens the editor.
		/// </summary>
		void _OnFieldClicked(iControl ctrl, Action<iControl, bool> action)
		{
			iTextBox tb = ctrl as iTextBox;
			if (tb == null)
			{
				return;
			}

			this._ChangeFocusBox(tb);
			action(tb, false);
		}
		#endregion

		#region iForm Overrides
		/// <summary>
		/// On a final close, not a reopen, an IsNull list is dropped and template mode discards the
		/// restore snapshot. A remaining list is saved in every case before OnFormClosed is raised.
		/// </summary>
		protected override void _OnClosing()
		{
			base._OnClosing();
			if (!this._isReOpeningForm)
			{
				if (CurrentChecklist.IsNull)
				{
					CurrentChecklist = null;
				}
				if (this.IsTemplateMode)
				{
					this.RestoreString = null;
				}
			}
			if (CurrentChecklist != null)
			{
				CurrentChecklist.Save();
			}
			if (OnFormClosed != null)
			{
				OnFormClosed(CurrentChecklist);
			}
		}

		protected override bool _OnShowing()
		{
			// ActiveInstance is set before binding, so static menus opened from this form find it.
			ChecklistForm.ActiveInstance = this;
			this.BindFormData();
			return base._OnShowing();
		}

		protected override void Dispose(bool disposing)
		{
			// Cleared only while it still refers to this form; a newer instance may already have
			// replaced it.
			if (ActiveInstance == this)
			{
				ActiveInstance = null;
			}
			base.Dispose(disposing);
		}

		protected override void _OnShown()
		{
			base._OnShown();
			this._BindResultsAndRefreshForm();
			this._UpdateClearRestoreButton();
		}

		/// <summary>
		/// Every Windows paint pass rebinds and redraws the whole form first.
		/// </summary>
		protected override void _OnWindowsPainting()
		{
			this._RefreshForm();
			base._OnWindowsPainting();
		}

		protected void _RefreshForm()
		{
			this.BindFormData();
			this.DrawnPanel.Draw("_DrawForm");
			_RedrawScrollPanel("RefreshForm");
			Refresh();
		}

		void _RedrawScrollPanel(string reason)
		{
			this.MainScrollPanel.Draw(reason);
		}
		#endregion

		private static AlphaBitmap s_smallXIcon;
		const int GroupLabelIndentX = 40;
		private int _maxItemTextWidth_SingleLine;
		private const int SmallXIconButtonWidth = 40;



		const int StartX = 2;
		bool _hideGroupsOneTime;
		const int CollapseExpandIconWidth = 40;
		const int MaxNestLevel = 2; // Group, SubGroup, Sub-Group  (allow up to 3 levels)
		/// <summary>
		/// Negative, so the line's right edge extends 20 pixels beyond the group rectangle.
		/// </summary>
		const int GroupLineRightMargin = -20;
		const int GroupLineGap = 10;

		private iTextBox _firstTextBox;
		private iTextBox _prevTextBox;


		Point _orderStationsLoc;
		/// <summary>
		/// Group toggles are ignored until this time; Time.Zero allows them at once.
		/// </summary>
		Time _timeToAllowGroupToggling;
		bool _isReOpeningForm = false;

		const int HeaderLeftMargin = 6;

		private iControl _lastDataLine;
		private iTextBox _lastFocusTextBox;
		/// <summary>
		/// Label on the left button when exactly two lists exist; the dispatcher matches it to the
		/// switch action.
		/// </summary>
		string SpecialSwitchListText;


		/// <summary>
		/// Serialized snapshot taken by Clear. While non-null the center button offers Restore, and
		/// any checkbox change clears it.
		/// </summary>
		private string RestoreString;

		private const bool COLLAPSABLE_GROUPS = true;

		private lorriRo.Controls.iPanel _panel;
	}
}
