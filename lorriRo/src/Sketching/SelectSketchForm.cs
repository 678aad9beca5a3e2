/*
 * Lists stored map and pad sketches as rendered thumbnails and lets the user open, create, rename,
 * delete or re-order them. ShowForm builds a fresh instance, and its constructor lays out the
 * bottom buttons and calls _PopulateForm. That method fills the scroll panel with create buttons
 * (outside edit mode) and one icon per sketch found by _GetSketches. Each thumbnail is drawn on
 * demand by _DrawIcon through a lazily created static Map, projection and SketchLayer shared by
 * all icons. Every change to the set of sketches or to IsEditMode goes through _RefreshContent,
 * which rebuilds the panel from disk, and opening or creating a sketch ends in _StartSketch, which
 * closes the form and records the choice in the static LastSketchName and LastSketchMode.
 */
using lorriRo.Controls;
using lorriRo.Forms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace lorriRo.Sketching
{
	/**********************************************************************************************/
	// This form is in charge of listing existing sketches, allowing a user to edit any sketch, and
	// also for creating a new sketch - either on a blank sheet of paper or a template.
	/**********************************************************************************************/
	class SelectSketchForm : iForm
	{
		/// <summary>
		/// Holds the form created by the latest ShowForm call; ShowForm closes it before replacing
		/// it.
		/// </summary>
		public static SelectSketchForm Instance;
		private static AlphaBitmap	s_AddImage;
		public static string		LastSketchName = null;		// The last sketch name opened or created during this session
		/// <summary>
		/// Paired with LastSketchName; both are set in _StartSketch, and a rename updates
		/// LastSketchName only when this mode also matches.
		/// </summary>
		public static SketchMode	LastSketchMode = SketchMode.Off;
		private iButton				_btnClose;
		private iButton				_btnEdit;
		private iButton				_btnImport;
		/// <summary>
		/// Toggled by the Manage button. When true, the create panel is left out, icon taps show
		/// options or delete, name taps rename, and icons get a red border and a corner delete box.
		/// </summary>
		public bool					IsEditMode;

		/// <summary>
		/// Prefix for the create-button bitmaps; _AddCreateButton appends a template name and
		/// ".png", and also loads "_mask.png" from the same prefix.
		/// </summary>
		private static string		_baseImagePath = $@"{Constants.ImagesDir}SketchTemplates/SketchTemplate-";
		/// <summary>
		/// Side length in pixels of each thumbnail; also the Close button width and the width of
		/// each icon's labels.
		/// </summary>
		private const int			IconDim = 120;
		private static iColor		s_mapSketchTextColor = iColor.Create("MapSketchTextColor", iColors.Gray_Dark, iColors.Gray_Lighter);
		/// <summary>
		/// Names are cut to this many characters on create and rename; the same value also sizes
		/// the edit-mode delete box and the date label height.
		/// </summary>
		private const int			MaxNameLength = 24;
		/// <summary>
		/// Map scale used for thumbnails before fitting to a sketch's bounds; __DrawIcon divides it
		/// by the fit ratio.
		/// </summary>
		private const int			IconScale = 4000000;

		/**********************************************************************************************/
		static SelectSketchForm()
		{
			s_AddImage			= new AlphaBitmap($@"{Constants.ImagesDir}SketchPadAdd.png");
			s_AddImage.UsesNightModeBitmap = true;
		}

		/**********************************************************************************************/
		public static void ShowForm()
		{
			// Other forms and any earlier instance are closed first, so the new instance does not
			// open over an older one.
			IForm.CloseActiveForms();
			if (Instance != null)
			{
				Instance.Close();
			}
			Instance		= new SelectSketchForm();
			Instance.Show();
		}

		#region Getting Sketches

		/**********************************************************************************************/
		private SelectSketchForm() : base(null, true)
		{
			// The finally block re-enables font scaling even when construction throws.
			try
			{
				OnConstruct();
			}
			finally
			{
				iFonts.EnableFontScaling();
			}
		}

		/**********************************************************************************************/
		protected void OnConstruct()
		{
			SketchModeManager sm		= SketchModeManager.Instance;
			SetFullSizeFrame();
			TitlebarText	= "Select Sketch";
			int buttonHeight		= iButton.StandardHeight;
			// Margin in pixels kept above and below the bottom button row; screens under 500 px
			// tall get a margin of 2 and buttons 8 px shorter.
			int kbHeight			= 3;
			if (Constants.Height < 500)
			{
				buttonHeight		-= 8;
				kbHeight			= 2;
			}

			// The scroll panel fills the space between the title bar and the bottom button row:
			// its height subtracts the title bar, a 2 px top gap, 1 px, both margins and one
			// button height.
			MainScrollPanel			= new ScrollablePanel(this, 0, TitlebarHeight + 2, Width, Height - TitlebarHeight - 1 - 2 * kbHeight - buttonHeight, true, true);
			MainScrollPanel.BackColor = iColors.Map.Land_Uncolored;

			int x					= 4;
			// Buttons sit one margin above the bottom edge; with a height of 600, a margin of 3
			// and a 50 px button, y = 600 + 1 - 3 - 50 = 548.
			int y					= Height + 1 - kbHeight - buttonHeight;

			_btnClose				= AddControl(new iButton("Close", new Rectangle(x, y, IconDim, buttonHeight)));
			_btnClose.Click			+= CloseBtn_Click;
			_btnClose.Highlighted	= true;

			x						= _btnClose.Right + 10;
			_btnEdit				= AddControl(new iButton("Manage Sketches", new Rectangle(x, y, 230, buttonHeight)));
			_btnEdit.Click			+= ManageBtn_Click;

			iButton btnHelp			= AddControl(new iButton("Help?", new Rectangle(Width - 105, y, 100, buttonHeight)));
			btnHelp.Click			+= HelpBtn_Click;

			iControl.SetFontDependencies(new iControl[] { _btnClose, _btnEdit, _btnImport, btnHelp });
			// Content is built after the bottom buttons exist, because _PopulateForm and
			// _AddSketchIcons set the text, highlight and enabled state of _btnEdit and _btnClose.
			_PopulateForm();

			base._OnConstruct();
		}

		/**********************************************************************************************/
		private void HelpBtn_Click(iControl arg1, Point arg2)
		{
			iMessageBox.ShowModal(this, "iFly EFB provides you with three separate modes of sketching:\n\n1. Sketch Pads - these allow you to draw to a predefined template or to a blank sheet of paper.\n\n2. Map Sketch - allows you to draw directly onto main map anywhere, accessed via the 'MapMode -> Sketch' buttons.\n\n3. Plate Sketch - allows you to draw directly onto any Plate/Diagram, accessed via the 'Plates -> Plate Sketch' buttons.  However sketch option is only available when in 'Fullscreen Mode' for the Plate (toggled via option from the 'Plates' button.\n\nAll sketches are saved instantly as you edit them.   Plate/Diagram sketches are saved with each plate/diagram automatically.  To create more than one Map Sketch, just 'Create New' and give it a name, so that you can load it by name later.", "Sketching Feature - HELP", iMessageBox.Buttons.OK);
		}

		/**********************************************************************************************/
		private void ManageBtn_Click(iControl arg1, Point arg2)
		{
			// Flipping the mode rebuilds the whole panel, since both the layout and the icon
			// decorations depend on it.
			IsEditMode				= !IsEditMode;
			_RefreshContent();
		}

		/**********************************************************************************************/
		private void CloseBtn_Click(iControl arg1, Point arg2)
		{
			Close();
		}

		/**********************************************************************************************/
		private void _PopulateForm()
		{
			// Called during construction and from every _RefreshContent; it discards all panel
			// controls and rebuilds them, so no control on the panel survives a refresh.
			_btnEdit.Highlighted	= IsEditMode;
			_btnEdit.Text			= IsEditMode ? "Done Managing" : "Manage Sketches";
			TitlebarText			= IsEditMode ? "Manage Existing Sketches" : "Create or Select Sketch";
			// Exactly one of Close and Manage is highlighted at a time.
			_btnClose.Highlighted	= !_btnEdit.Highlighted;

			MainScrollPanel.ClearControls();

			int y					= 5;
			if (!IsEditMode)
			{
				iPanel panel		= MainScrollPanel
										.AddControl(new iPanel(new Rectangle(5, y, MainScrollPanel.Width - 2 * 5, IconDim), iBrushes.Green_LightestPale));
				panel.BorderPen		= iPens.Black_Width2;

				panel.AddControl(new iLabel("Create New Sketch...", new Rectangle(5, 5, 400, 40), 0, iFonts.Tahoma18Bold, backgroundBrush: null, textColor: iColors.Black));

				int x				= 6;
				// Buttons start below the "Create New Sketch..." label, whose rectangle ends at
				// 45.
				y					= 46;

				// Each call places one button and advances x (and y on wrap) through the ref
				// parameters. Only "Map" starts a map sketch; the other tags name a pad template
				// handled by _SelectTemplate.
				_AddCreateButton(panel, "Map", "  On\n Map", 140, ref y, ref x);
				_AddCreateButton(panel, "Blank", "Blank\nPaper", 140, ref y, ref x);
				_AddCreateButton(panel, "Grid", "Graph\nPaper", 140, ref y, ref x);
				iButton lastBtn		= _AddCreateButton(panel, "CRAFT", "CRAFT", 140, ref y, ref x);

				// The panel is sized to the last button so a wrapped second row is enclosed, and
				// the sketch icons start 10 px below it.
				panel.Height		= lastBtn.Bottom + 6;
				y					= panel.Bottom + 10;
			}

			// In edit mode y is still 5, so icons start at the top of the panel.
			_AddSketchIcons(10, y);
		}

		/**********************************************************************************************/
		private iButton _AddCreateButton(iPanel panel, string name, string text, int btnWidth, ref int y, ref int x)
		{
			// Both the template image and the shared mask are loaded from the prefix; name "Grid"
			// loads "...SketchTemplate-Grid.png".
			AlphaBitmap bm			= new AlphaBitmap($@"{_baseImagePath}{name}.png", $@"{_baseImagePath}_mask.png");

			int h					= 65;
			// Centers the bitmap vertically in the 65 px button; a 45 px image gives dy = 10, and
			// with no bitmap dy is 0.
			int dy					= (h - (bm?.Height ?? h)) / 2;
			iButton btn				= panel.AddControl(new iButton(text, new Rectangle(x, y, btnWidth, h)));
			btn.Bitmap				= bm;
			btn.BitmapOffset		= new Point(2, dy);
			btn.RenderText			= true;
			// Text starts just right of the 65 px image area.
			btn.TextIndent			= 65 + 1;
			btn.IsTextCentered		= false;
			// The tag carries the template name that _SelectTemplate reads back.
			btn.Tag					= name;
			// Two-line labels are packed tightly, while one-line labels get extra spacing.
			btn.TextLineSpacing		= text.Contains('\n') ? 0.77f : 3.0f;

			if (name == "Map")
			{
				btn.Click		   += _CreateMapSketch;
			}
			else
			{
				btn.Click		   += _SelectTemplate;
			}

			// A button that reaches within 4 px of the panel's right edge moves to the start of a
			// new row. With a 500 px panel and 140 px buttons, the fourth button placed at x = 444
			// ends at 584, so it moves to (6, 46 + 65 + 6 = 117) and x becomes 152.
			if (btn.Right >= panel.Width - 4)
			{
				x					= 6;
				y					= btn.Bottom + 6;
				btn.Top				= y;
				btn.Left			= x;
			}
			x						= x + btn.Width + 6;

			return btn;
		}

		/**********************************************************************************************/
		private void _AddSketchIcons(int x, int y)
		{
			// Sketches come back with the three most recently written first, then the rest by file
			// name.
			List<Sketch> sketches	= new List<Sketch>();
			_GetSketches(sketches, SketchMode.Map, SketchMode.SketchPad);

			// In edit mode the button stays enabled, so the user can leave the mode even after
			// deleting the last sketch.
			_btnEdit.Enabled		= IsEditMode || sketches.Count > 0; // hide "Manage" btn if user hasn't created any sketches yet...

			foreach (Sketch sketch in sketches)
			{
				// Wraps to a new row when the next icon would reach the panel's right edge; rows
				// are 180 px apart, which leaves room for the 120 px icon and the 46 px name label
				// below it.
				if (x + IconDim >= MainScrollPanel.Width)
				{
					x				= 10;
					y				+= 180;
				}

				// The image box draws through _DrawIcon whenever it paints, and the tag lets every
				// handler recover the sketch.
				iDynamicImageBox img = MainScrollPanel.AddControl(new iDynamicImageBox(new Rectangle(x, y, IconDim, IconDim), null, _DrawIcon));
				img.IsClickable		= true;
				img.Click			+= Icon_Click;
				img.HeldDown		+= Icon_HeldDown;
				img.Tag				= sketch;

				string nameText		= sketch.Name;
				string displayName	= nameText;
				// The name label sits just below the icon and is clickable too, so in edit mode a
				// tap on the name renames instead of showing the menu.
				iLabel lbl			= MainScrollPanel.AddControl(new iLabel(displayName, new Rectangle(x, y + IconDim + 2, IconDim, 46), 0, iFonts.Tahoma13Bold));
				lbl.Tag				= sketch;
				lbl.IsClickable		= true;
				lbl.Click			+= IconName_Click;
				lbl.IsTextCentered	= true;
				lbl.IsTextVerticallyCentered = false;
				lbl.TextLineSpacing	= 0.9f;

				try
				{
					// The date label is drawn over the bottom of the icon, 25 px above its lower
					// edge. A file modified in the current year shows the month abbreviation and
					// day, such as "(Mar 05)"; any other year shows "(03/05/21)".
					FileInfo file	= new FileInfo(sketch.Filepath);
					DateTime fileDt	= file.LastWriteTime;
					string s;
					if (Time.Now.Year == fileDt.Year)
					{
						s			= $@"({fileDt.ToString("MMM")} {fileDt.Day.ToString("00")})";
					}
					else
					{
						s			= $@"({fileDt.Month.ToString("00")}/{fileDt.Day.ToString("00")}/{(fileDt.Year % 100).ToString("00")})";
					}

					iBrush brush	= CurrentState.IsNightMode ? iBrushes.Gray : iBrushes.Gray_Lighter;
					MainScrollPanel.AddControl(new iLabel(s, new Rectangle(x, y + IconDim - 25, IconDim, MaxNameLength), 0, iFonts.Tahoma12, brush)).IsTextCentered = true;
				}
				catch (Exception ex)
				{
					// A failure to read the file time only skips the date label; the icon and name
					// are still shown.
					Log.ErrorLimited($@"AddSketchIcon() - failed: {sketch.Filepath}, {ex}");
				}

				// Map sketches get an outlined "MAP SKETCH" caption laid over the thumbnail.
				if (sketch.Mode == SketchMode.Map)
				{
					iLabel lblMap	= MainScrollPanel.AddControl(new iLabel("MAP\nSKETCH", new Rectangle(x + 10, y + 25, 100, 70), 0, iFonts.Tahoma32Underlined, backgroundBrush: null, textColor: s_mapSketchTextColor));
					lblMap.TextOutlineColor	= iColors.Black;
					lblMap.IsTextCentered = true;
				}

				// Advances by the icon width plus a 10 px gap.
				x					+= IconDim + 10;
			}
		}

		/**********************************************************************************************/
		private void IconName_Click(iControl lbl, Point mouseLoc)
		{
			// In edit mode a tap on the name opens the rename keyboard directly; otherwise it acts
			// like a tap on the icon.
			if (IsEditMode)
			{
				Sketch sketch		= lbl.Tag as Sketch;
				_SelectRename(Coordinate.Null, mouseLoc, sketch);
			}
			else
			{
				Icon_Click(lbl, mouseLoc);
			}
		}

		/**********************************************************************************************/
		private void Icon_HeldDown(iControl ctrl, int _)
		{
			// A long press shows the same option menu in either mode.
			Sketch sketch			= ctrl.Tag as Sketch;
			_ShowOptions(sketch);
		}

		/**********************************************************************************************/
		private void _ShowOptions(Sketch sketch)
		{
			string name				= sketch.Name;
			// The menu opens at the current pointer position; each item hands the sketch to a
			// handler with the same (coordinate, point, sketch) signature.
			PopupMenu pm			= new PopupMenu($@"Sketch Option: {name}", Coordinate.Null, Platform.Instance.MousePosition, this);
			pm.AddItem("Edit", null, sketch, _SelectOpen);
			pm.AddItem("Rename", null, sketch, _SelectRename);
			pm.AddItem("Delete", null, sketch, _SelectDelete);
			pm.AddItem("Sort to Top", null, sketch, _SelectSortToTop);

			pm.Show();
		}

		/**********************************************************************************************/
		public static string GetSketchPath(string name, SketchMode mode)
		{
			// Builds DataFolder + name + the mode's extension; rename and Sort to Top use it to
			// locate the file on disk.
			string ext				= SketchLayer.GetSketchModeFileExtension(mode);
			return $@"{SketchModeManager.DataFolder}{name}{ext}";
		}

		#endregion

		#region Icon Actions

		/**********************************************************************************************/
		private void _SelectOpen(Coordinate coord, Point mouseLoc, Sketch sketch)
		{
			_OpenSketch(sketch);
		}

		/**********************************************************************************************/
		private void _SelectRename(Coordinate coord, Point mouseLoc, Sketch sketch)
		{
			// The keyboard is prefilled with the current name. Input longer than MaxNameLength is
			// truncated, and null, empty or unchanged input leaves everything as is.
			string strNewName		= UI.Instance.Keyboard_GetInput(this, "Rename Sketch", "Done", sketch.Name);
			if (strNewName != null && strNewName.Length > MaxNameLength)
				strNewName			= strNewName.Substring(0, MaxNameLength);
			if (!String.IsNullOrEmpty(strNewName) && strNewName != sketch.Name)
			{
				string fname		= GetSketchPath(strNewName, sketch.Mode);
				// If File.Move throws, for example because a file with the new name already
				// exists, none of the later updates run and the error is shown instead.
				try
				{
					//	Rename current sketch
					File.Move(GetSketchPath(sketch.Name, sketch.Mode), fname);
					// The panel is rebuilt from disk right after the move, so it lists the new
					// file name.
					_RefreshContent();

					//	Rename same sketch in list
					int index		= CurrentState.App.HistoryItems.IndexOf(sketch);
					// History is searched for this sketch object; a matching entry takes the new
					// name before the history is trimmed.
					if (index >= 0)
					{
						(CurrentState.App.HistoryItems[index] as Sketch).Name = strNewName;
						CurrentState.App.TrimHistory();
					}

					// The session's last sketch follows the rename only when both its name and its
					// mode match.
					if (LastSketchName == sketch.Name && sketch.Mode == LastSketchMode)
					{
						LastSketchName	= strNewName;
					}

					// A saved map-sketch setting that points at the old name is updated and saved,
					// so it still finds the file.
					if (sketch.Mode == SketchMode.Map && CurrentState.Settings.MapSketchName == sketch.Name)
					{
						CurrentState.Settings.MapSketchName = strNewName;
						CurrentState.Settings.Save();
					}

					// The sketch loaded in the map layer is matched by name alone, without
					// checking mode.
					if (SketchLayer.MapLayer.CurrentSketch != null && SketchLayer.MapLayer.CurrentSketch.Name == sketch.Name)
					{
						SketchLayer.MapLayer.CurrentSketch.Name = strNewName;
					}

					// Renamed last because every check above compares against the old name.
					sketch.Name		= strNewName;
				}
				catch (Exception ex)
				{
					// sketch.Name still holds the old name here, because the assignment above is
					// skipped on failure.
					iMessageBox.ShowModal(this, $"Failed to rename sketch from\n  '{sketch.Name}'\nto\n  '{strNewName}'.\n\nError: {ex.Message}", "Rename Sketch - FAILED", iMessageBox.Buttons.OK);
				}
			}
		}

		/**********************************************************************************************/
		private void _SelectDelete(Coordinate coord, Point mouseLoc, Sketch sketch)
		{
			string name				= sketch.Name;
			// Sets which button the prompt highlights; "Delete" and "Cancel" label the Yes and No
			// buttons.
			iMessageBox.HighlightButtonIndex = 2;
			iDialogResult res		= iMessageBox.ShowModal(this, $"Do you want to delete this Sketch?\n\n   {name}", "Delete Sketch?", iMessageBox.Buttons.YesNo, "Delete", "Cancel");
			if (res == iDialogResult.Yes)
			{
				// Nothing is deleted unless the user picks "Delete".
				SketchLayer.DeleteSketch(sketch);
				_RefreshContent();
			}
		}

		/**********************************************************************************************/
		private void _SelectSortToTop(Coordinate coord, Point mouseLoc, Sketch sketch)
		{
			// Marking the file as just modified makes _GetSketches place it among the three most
			// recent at the front of the list.
			FileInfo file			= new FileInfo(GetSketchPath(sketch.Name, sketch.Mode));

			if (file != null && file.Exists)
			{
				file.LastWriteTime = Time.Now;
				_RefreshContent();
			}
		}

		/**********************************************************************************************/
		private void _RefreshContent()
		{
			// Rebuilds all panel controls, then invalidates and redraws the panel at once.
			_PopulateForm();
			MainScrollPanel.Invalidate();
			MainScrollPanel.Draw("SketchSortedToTop");
		}

		#endregion

		/**********************************************************************************************/
		private void Icon_Click(iControl ctrl, Point mouseLoc)
		{
			Sketch sketch			= ctrl.Tag as Sketch;

			// In edit mode, a tap within 40 px of the icon's top-right corner (where __DrawIcon
			// paints the red delete box) asks to delete; any other tap in edit mode shows the
			// option menu.
			if (IsEditMode && mouseLoc.Y < ctrl.Top + 40 && mouseLoc.X > ctrl.Right - 40)
			{
				_SelectDelete(Coordinate.Null, mouseLoc, sketch);
			}
			else if (IsEditMode)
			{
				_ShowOptions(sketch);
			}
			else
			{
				// Outside edit mode a tap opens the sketch.
				_OpenSketch(sketch);
			}
		}

		/**********************************************************************************************/
		private void _OpenSketch(Sketch sketch)
		{
			// Opens by name and mode; _StartSketch also closes this form.
			_StartSketch(sketch.Name, false, sketch.Mode);
		}

		/**********************************************************************************************/
		private string _GetSketchName(string filepath)
		{
			string name				= Utilities.Paths.GetFileNameFromPath(filepath);
			// Drops the last four characters, so the extension with its dot must be four
			// characters long; "Trip.abc" becomes "Trip".
			name					= name.Remove(name.Length - 4, 4);
			return name;
		}

		/**********************************************************************************************/
		private void _GetSketches(List<Sketch> sketches, params SketchMode[] modes)
		{
			// Number of most recently written files kept at the front, ahead of the alphabetical
			// remainder.
			const int				MaxRecent = 3;
			List<FileInfo> all		= new List<FileInfo>();

			foreach (SketchMode mode in modes)
			{
				string ext			= SketchLayer.GetSketchModeFileExtension(mode);
				// The folder is created if needed, so GetFiles is not called on a missing
				// directory.
				Utilities.Paths.EnsureDirectoryExists(SketchModeManager.DataFolder);

				foreach (string file in Directory.GetFiles(SketchModeManager.DataFolder, $@"*{ext}"))
				{
					FileInfo fi		= new FileInfo(file);
					all.Add(fi);
				}
			}

			// Ordering example: files A (Jan), B (Mar), C (Feb), D (May) and E (Apr) give D, E, B
			// as the recent group and A, C alphabetically, so the final order is D, E, B, A, C.
			all.Sort(_SortFilesByModDate);
			List<FileInfo> recent			= new List<FileInfo>();
			while (all.Count > 0 && recent.Count < MaxRecent)
			{
				recent.Add(all[0]);
				all.RemoveAt(0);
			}

			all.Sort(_SortFilesAlphabetically);
			all.InsertRange(0, recent);

			foreach (FileInfo fi in all)
			{
				// The layer that loads each file is chosen from its extension, so map and pad
				// files in the same folder each load through their own layer. Files whose load
				// returns null are left out.
				SketchLayer layer	= SketchLayer.GetLayerForMode(SketchLayer.GetSketchModeFromFileExtension(fi.Extension));
				string name			= _GetSketchName(fi.FullName);
				Sketch sketch		= layer.LoadSketch(name, false);
				if (sketch != null)
					sketches.Add(sketch);
			}
		}

		/**********************************************************************************************/
		private int _SortFilesByModDate(FileInfo fi1, FileInfo fi2)
		{
			// Newest first.
			return fi2.LastWriteTime.CompareTo(fi1.LastWriteTime); // REVERSED so that order is DESCENDING
		}

		/**********************************************************************************************/
		private int _SortFilesAlphabetically(FileInfo fi1, FileInfo fi2)
		{
			// Compares full file names, extension included, with string.CompareTo, which is
			// culture-sensitive.
			return fi1.Name.CompareTo(fi2.Name);
		}

		/**********************************************************************************************/
		private void _CreateMapSketch(iControl ctrl, Point mouseLoc)
		{
			//	Suggest a name
			bool _;
			string pattern;
			// GetDefaultName returns a suggested name and, through its boolean out value, whether
			// to skip the name prompt; when that value is true the suggestion is used as is.
			string strDefaultName	= SketchLayer.MapLayer.GetDefaultName("Map", out pattern, out _);

			//	Ask user to confirm/set name
			string strName			= strDefaultName;
			if (!_)
			{
				strName				= UI.Instance.Keyboard_GetInput(null, "Enter Map Sketch Name", "Create", strDefaultName);
			}
			// A cancelled or empty prompt aborts without creating anything.
			if (String.IsNullOrEmpty(strName))
			{
				return;
			}
			if (strName.Length > MaxNameLength)
			{
				strName				= strName.Substring(0, MaxNameLength);
			}

			// No file is created here; only the name and mode go to _StartSketch.
			_StartSketch(strName, false, SketchMode.Map);
		}

		/**********************************************************************************************/
		private void _SelectTemplate(iControl ctrl, Point mouseLoc)
		{
			//	Suggest a template type
			string templateType		= ctrl.Tag as string;
			// The button's tag selects the template; new pads always use the pad layer.
			SketchLayer layer		= SketchLayer.PadLayer;

			//	Suggest a name
			bool _;
			string pattern;
			string strDefaultName	= layer.GetDefaultName(templateType, out pattern, out _);

			//	Ask user to confirm/set name
			string strName			= strDefaultName;
			if (!_)
			{
				strName				= UI.Instance.Keyboard_GetInput(null, "Enter Sketch Pad Name", "Create", strDefaultName);
			}
			if (String.IsNullOrEmpty(strName))
			{
				return;
			}
			if (strName.Length > MaxNameLength)
			{
				strName				= strName.Substring(0, MaxNameLength);
			}

			//	Create template w/ name
			string path				= layer.GetPathForName(strName);
			// A template is written only when no file with that name exists, so picking an
			// existing pad name reopens that pad without overwriting it.
			if (!Utilities.Paths.FileExists(path))
			{
				_CreateTemplate(templateType, strName, path);
			}

			_StartSketch(strName, true, SketchMode.SketchPad);
		}

		/**********************************************************************************************/
		private void _CreateTemplate(string templateType, string name, string path)
		{
			// The new sketch is configured for this device before the template content is built
			// from it.
			Sketch sketch			= new Sketch(name, SketchMode.SketchPad);
			sketch.ConfigureForThisDevice();
			// _templates[1] is "CRAFT" and _templates[2] is "Grid"; "Blank" matches neither branch
			// and produces an empty pad.
			if (templateType == _templates[1])
			{
				// Scaled against a 930 px reference height. With a view height of 930 the step is
				// 180 px, so the five letters land at y = 20, 200, 380, 560 and 740, all at x =
				// 20.
				float scale			= SketchModeManager.ViewSize.Height / 930F;
				int dx				= (int)Math.Round(180 * scale);
				_AddStackedImgCommands(sketch, 20, scale, dx, 20, "C", "R", "A", "F", "T");
			}
			else if (templateType == _templates[2])
			{
				Coordinate1 minLon	= sketch.GeoArea.MinCoordinate.Longitude;
				Coordinate1 maxLon	= sketch.GeoArea.MaxCoordinate.Longitude;
				Coordinate1 minLat	= sketch.GeoArea.MinCoordinate.Latitude;
				Coordinate1 maxLat	= sketch.GeoArea.MaxCoordinate.Latitude;

				// Integer tenths of the area's width. Lines start one interval in and stop before
				// the maximum, so a width of 1000 base units gives nine vertical lines, at 100
				// through 900.
				int interval		= (maxLon.BaseUnits - minLon.BaseUnits) / 10;
				Coordinate1 lon		= sketch.GeoArea.MinCoordinate.Longitude;
				Coordinate1 maxLon2	= sketch.GeoArea.MaxCoordinate.Longitude;
				lon.BaseUnits		+= interval;

				// All grid lines go into one cluster, created with the manager's base scale and
				// center.
				SketchCommandCluster cluster = new SketchCommandCluster(SketchModeManager.BaseMapScale, SketchModeManager.CenterCoord);
				while (lon.BaseUnits < maxLon2.BaseUnits)
				{
					SketchCommand_Lines cmd		= new SketchCommand_Lines();
					cmd.PenWidth		= 0;
					cmd.PenColorIndex	= 8;
					cmd.AddPathPoint(new Coordinate(minLat, lon));
					cmd.AddPathPoint(new Coordinate(maxLat, lon));
					// Each line is a two-point path from the minimum to the maximum latitude at
					// this longitude.
					cmd.OnCommandCompleted();
					cluster.Commands.Add(cmd);

					lon.BaseUnits	+= interval;
				}

				// Horizontal lines are stepped the same way across the latitude range.
				interval			= (maxLat.BaseUnits - minLat.BaseUnits) / 10;
				Coordinate1 lat		= sketch.GeoArea.MinCoordinate.Latitude;
				Coordinate1 maxLat2	= sketch.GeoArea.MaxCoordinate.Latitude;
				lat.BaseUnits		+= interval;
				while (lat.BaseUnits < maxLat2.BaseUnits)
				{
					SketchCommand_Lines cmd		= new SketchCommand_Lines();
					cmd.PenWidth		= 0;
					cmd.PenColorIndex	= 8;
					cmd.AddPathPoint(new Coordinate(lat, minLon));
					cmd.AddPathPoint(new Coordinate(lat, maxLon));
					cmd.OnCommandCompleted();
					cluster.Commands.Add(cmd);

					lat.BaseUnits	+= interval;
				}
				sketch.CommandClusters.Add(cluster);
			}
			// True for CRAFT and Grid pads, which add content, and false for a blank pad.
			sketch.HasTemplate		= sketch.CommandClusters.Count > 0;
			// The file is written to the path the caller checked, so _StartSketch can find it by
			// name.
			sketch.Serialize(path);
		}

		/**********************************************************************************************/
		private void _AddStackedImgCommands(Sketch sketch, int x, float scale, int yIncr, int y, params string[] imgNames)
		{
			// Draws each named image at the same x, moving y down by yIncr after each one.
			foreach (string name in imgNames)
			{
				_AddImgCmd(sketch, name, x, y, scale);
				y				+= yIncr;
			}
		}

		/**********************************************************************************************/
		private void _AddImgCmd(Sketch sketch, string imgName, int x, int y, float scale)
		{
			SketchCommand_Image cmd	= new SketchCommand_Image(imgName, new Point(x, y), scale);
			sketch.AddCommand(cmd);
		}

		/**********************************************************************************************/
		private void _StartSketch(string sketchName, bool isCreateNew, SketchMode mode)
		{
			// Choosing a map sketch turns on sketch display on the map and saves this name as the
			// map's sketch in the settings.
			if (mode == SketchMode.Map)
			{
				CurrentState.Settings.ShowSketchesOnMap = true;
				CurrentState.Settings.MapSketchName = sketchName;
				CurrentState.Settings.Save();
			}

			// The form closes before sketch mode starts, and the last-used name and mode are
			// recorded for the session.
			Close();

			LastSketchName		= sketchName;
			LastSketchMode		= mode;

			SketchModeManager.Instance.StartSketchMode(mode, sketchName, true);
		}

		#region Icon Drawing

		/// <summary>
		/// Order matters: _CreateTemplate compares against indexes 1 and 2.
		/// </summary>
		private static string[] _templates = new string[] { "Blank", "CRAFT", "Grid" };

		private static Map		s_MapSingleton;
		private static int		_iconDim = IconDim;
		/// <summary>
		/// Created on first use and shared by every icon: a 120 x 120 map without GL, centred on
		/// the sketch manager's center.
		/// </summary>
		private static Map MapSingleton
		{
			get
			{
				if (s_MapSingleton == null)
				{
					s_MapSingleton	= new Map("SketchForm", _iconDim, _iconDim, null, false, false, null, false);
					s_MapSingleton.UseGL	= false;
					s_MapSingleton.MapInfo.CenterLocation = SketchModeManager.CenterCoord;
					s_MapSingleton.MapInfo.Scale	= SketchModeManager.BaseMapScale;
					s_MapSingleton.Projection.PreCompute(17, SketchModeManager.CenterCoord, 4000000, Angle.Zero);
				}
				return s_MapSingleton;
			}
		}

		/// <summary>
		/// One projection shared by all icons; __DrawIcon recomputes it for each sketch before
		/// rendering.
		/// </summary>
		private static MapProjection s_RequestProj	= new MapProjection("Sketches", IconDim, IconDim);
		/// <summary>
		/// Created on the first icon draw and reused afterwards; it only holds the sketch being
		/// rendered.
		/// </summary>
		private static SketchLayer	_sketchLayer;

		/**********************************************************************************************/
		private void _DrawIcon(iControl ctrl, Graphics gpx, Bitmap bm, Point pt)
		{
			// Each icon is rendered twice. The first pass sets SkipIconRender, clears the sketch's
			// last-group indices and renders without painting. The second pass clears the flag,
			// computes bounds again, renders and paints, so any state the first render leaves on
			// the sketch is in place when the second pass measures it.
			SketchLayer.SkipIconRender = true;
			__DrawIcon(ctrl, gpx, bm, pt, false);

			SketchLayer.SkipIconRender = false;
			__DrawIcon(ctrl, gpx, bm, pt, true);
		}

		/**********************************************************************************************/
		private void __DrawIcon(iControl ctrl, Graphics gpx, Bitmap bm, Point pt, bool realRender)
		{
			// The map, projection and layer are static and shared, so each call resets the center,
			// the scale and the layer's sketch before rendering.
			Sketch sketch			= ctrl.Tag as Sketch;
			Map map					= MapSingleton;
			map.MapInfo.CenterLocation = SketchModeManager.CenterCoord;
			map.MapInfo.Scale		= IconScale;

			MapProjection proj		= s_RequestProj;
			proj.PreCompute(17, SketchModeManager.CenterCoord, IconScale, Angle.Zero);

			//	Set the sketch layer to draw the icon's sketch
			//	This sketch layer is never actually to be drawn - it's just a container
			if (_sketchLayer == null)
			{
				_sketchLayer		= new SketchLayer(Map.VectorLayer.Type.SketchPad);
				_sketchLayer.IsIconRenderer	= true;
				_sketchLayer.IsGLEnabled = false;
			}
			_sketchLayer.Enabled = true;
			_sketchLayer.CurrentSketch	= sketch;
			// Line widths are marked for recalculation, since the layer may have drawn a different
			// sketch last.
			_sketchLayer.IsLineWidthDirty	= true;

			//	Figure out sketch's bounds and center to fit those bounds
			GeoRectangle sketchArea	= GeoRectangle.Null;
			// Map sketches with content are fitted to their last group only; pads and empty map
			// sketches use their full bounds.
			if (sketch.CommandClusters.Count > 0 && sketch.Mode == SketchMode.Map)
			{
				sketchArea			= sketch.FindLastGroupArea();
			}
			else
			{
				sketchArea			= sketch.GetBounds();
			}

			Coordinate center		= map.MapInfo.CenterLocation;
			int mapScale			= map.MapInfo.Scale;
			// A null area keeps the default center and IconScale.
			if (!sketchArea.IsNull)
			{
				//	Figure out scale to fit the bounds
				Coordinate NW		= proj.ScreenXYToCoord(2, 2);

				// The two points are 2 px inside the top-left and bottom-right corners, so their
				// difference is the geographic span visible at IconScale.
				Coordinate SW		= proj.ScreenXYToCoord(IconDim - 2, IconDim - 2);
				Coordinate1 delLat	= Coordinate1.FromBaseUnits(NW.Latitude.BaseUnits - SW.Latitude.BaseUnits);
				Coordinate1 delLon	= Coordinate1.FromBaseUnits(SW.Longitude.BaseUnits - NW.Longitude.BaseUnits);

				// Ratio of visible span to sketch span on each axis; the smaller ratio fits both
				// axes. If the view spans 3x the sketch's height and 2x its width, minScale is 2
				// and mapScale becomes 4000000 / 2 = 2000000, a 2x zoom-in. Ratios above 3 are
				// capped at 3.
				float miniBoundsLat	= (float)delLat.BaseUnits / (float)sketchArea.GetHeight().BaseUnits;
				float miniBoundsLon	= (float)delLon.BaseUnits / (float)sketchArea.GetWidth().BaseUnits;
				float minScale		= miniBoundsLat < miniBoundsLon ? miniBoundsLat : miniBoundsLon;
				if (minScale > 3) // don't zoom in more than this!
					minScale		= 3;
				mapScale			= (int)(mapScale / minScale);

				proj.PreCompute(17, center, mapScale, Angle.Zero);
				NW					= proj.ScreenXYToCoord(2, 2);
				// After zooming, the sketch's north-west corner (max latitude, min longitude) is
				// compared with the coordinate at pixel (2, 2). The center is shifted by that
				// difference so the corner lands there, and the projection is then recomputed for
				// the new center.
				Coordinate err		= new Coordinate(sketchArea.MaxCoordinate.Latitude, sketchArea.MinCoordinate.Longitude) - NW;
				center				+= (err);
				map.MapInfo.CenterLocation = center;
				proj.PreCompute(17, center, mapScale, Angle.Zero);
			}

			//	Render Icon
			Map.RenderRequest rr	= new Map.RenderRequest(proj);
			rr.Reason				= "BuildSketchThumbnail";
			rr.CenterOnGpsLocation	= false;
			rr.Orientation			= Map.OrientationMode.NorthUp;
			rr.ProjectionType		= Map.ProjectionType.Mercator;
			rr.QuickDrawMode		= false;
			rr.RasterLayer			= null;
			// Only the sketch layer is rendered, with no raster layer, north up in Mercator at the
			// fitted center and scale.
			rr.AutoZoomToRectMarginFactor = 0.6;
			rr.CenterLocation		= center;
			rr.Scale				= mapScale;
			rr.BackgroundColor		= iColors.Map.Land_Uncolored;
			rr.VectorLayers			= new Map.VectorLayer[] { _sketchLayer };
			// The background colour differs for map sketches and pads; it fills several palette
			// entries and clears the base image before rendering.
			iColor blank			= sketch.Mode == SketchMode.Map ? new iColor(Color.FromArgb(222, 212, 255), Color.FromArgb(10, 10, 50)) : new iColor(Color.FromArgb(242, 239, 233), Color.FromArgb(10, 10, 10));
			rr.Palette				= new Map.Palette(blank, blank, iColors.Map.AirportText, iColors.Map.AirportTextOutline, (iColor)Color.White, (iColor)Color.DarkBlue, blank);
			map.TransOverlay.Visible = false;

			// Only the first pass clears the indices, before its render.
			if (!realRender)
			{
				if (sketch.LastGroupIndices != null)
				{
					sketch.LastGroupIndices.Clear();
				}
			}

			map.ImageManager.BaseImageG.Clear(blank.CurrentColor);
			Map.RenderResults rs	= map.Render(rr);

			// The first pass stops after rendering; only the second pass paints.
			if (!realRender)
				return;

			gpx.DrawImage(rs._Image, pt.X, pt.Y);

			Rectangle rect			= new Rectangle(pt.X - 2, pt.Y - 2, IconDim + 4, IconDim + 4);
			// Border colour: red in edit mode, blue for map sketches, gray for pads.
			iPen pen				= IsEditMode ? iPens.Red_Dark_Width2 : sketch.Mode == SketchMode.Map ? iPens.Blue_Width2 : iPens.Gray;
			gpx.DrawRectangle(pen, rect);

			if (IsEditMode)
			{
				// The delete box is 24 px square, 2 px inside the icon's top-right corner, with an
				// X drawn 4 px in from its edges; Icon_Click accepts taps in a larger 40 px area
				// around it.
				int dim					= MaxNameLength;
				int x					= pt.X + IconDim - 2;
				int minx				= x - dim;
				int y					= pt.Y + 2;
				int maxy				= y + dim;
				Rectangle rect2			= new Rectangle(minx, y, dim, dim);
				gpx.FillRectangle(iBrushes.Red, rect2);
				gpx.DrawRectangle(iPens.DarkGray_Width2, rect2);
				int sz					= 4;
				gpx.DrawLine(iPens.Black_Width2, minx + sz, y + sz, x - sz, maxy - sz);
				gpx.DrawLine(iPens.Black_Width2, minx + sz, maxy - sz, x - sz, y + sz);
			}
		}
		#endregion
	}
}
