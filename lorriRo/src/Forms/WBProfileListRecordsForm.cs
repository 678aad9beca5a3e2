/*
 * Lists the saved weight/balance record files so the user can view one, delete one, or delete a
 * run of them. Showing the form registers it as Instance and fills the list from
 * WBProfile.RecordsFolder. If no rows result, showing is refused and a message and Close are
 * queued on later ticks. Changing the selection toggles the action buttons. Viewing loads the file
 * through WBProfile.LoadRecord and passes it to WBProfileForm.ViewRecord, or offers deletion when
 * loading fails. Every delete rebuilds the list and clears the selection, and closing reopens
 * profile editing for AircraftProfile.Current.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;

using lorriRo.Controls;
using static lorriRo.Utilities;

namespace lorriRo.Forms
{
   class WBProfileListRecordsForm : iForm
   {
      /// <summary>
      /// Set in _OnShowing and cleared in _OnClosing only while it still refers to the closing
      /// form, so an older form closing cannot null out a newer one.
      /// </summary>
      public static WBProfileListRecordsForm Instance { get; private set; }

      public ListItem SelectedItem
      {
         // Null when no row is selected; _SetButtonEnables relies on that to disable the record
         // actions.
         get { return LstItems.SelectedItemValue; }
      }

      public WBProfileListRecordsForm (IForm owner) : base (owner)
      {
         Construct();
      }

      private ScrollableListBox<ListItem> LstItems;
      private iButton BtnStopShowing, BtnClose, BtnView;
      private iButton BtnDelete, BtnDeleteAllOlder, BtnExport;

      private void Construct ()
      {
         SetFullSizeFrame();
         TitlebarText = "Select Weight/Balance Record";

         int y = _titleBar.Bottom + 7;
         // Side margin is 5 px in compact layout and 10 px otherwise; specX keeps it for aligning
         // the right-hand buttons.
         int x = Constants.IsCompactLayout ? 5 : 10;
         int specX = x;

         var lstWidth = Width - 2 * x;
         // The height leaves 63 px under the list for the button row, which is placed 7 px below
         // the list.
         LstItems = new ScrollableListBox<ListItem> (this, specX, y, lstWidth, Height - y - 63);
         LstItems.AllowReConfirmation = true;
         LstItems.SelectedIndexChanged += new Action<ScrollableListBox<ListItem>> (LstItems_SelectedIndexChanged);
         LstItems.SelectedItemConfirmed += new Action<ScrollableListBox<ListItem>> (LstItems_SelectedItemConfirmed);
         this.MainScrollPanel = LstItems;

         var listFrame = (RectangleF)LstItems.Frame;
         // The border rectangle sits one pixel outside the list on every side: a list at (10,40)
         // and 300 wide gives a border at (9,39) that is 302 wide.
         System.Drawing.Rectangle borderFrame = new System.Drawing.Rectangle ((int)listFrame.X, (int)listFrame.Y, (int)listFrame.Width, (int)listFrame.Height);
         borderFrame.X -= 1;
         borderFrame.Y -= 1;
         borderFrame.Width = lstWidth + 2;
         borderFrame.Height += 2;
         var panelBorder = this.AddControl (new iPanel (borderFrame, null));
         panelBorder.BorderPen = iPens.Black;

         // Screens narrower than 550 shrink "Delete to End" from 160 to 100 px and Close/View from
         // 90 to 80 px.
         bool useSmallFonts = Constants.Width < 550;

         y = MainScrollPanel.Bottom + 7;
         x = specX;

         int xPad = 10;
         int btnWidth = 110, btnWidth2 = 160;

         // Left-side buttons run left to right, each xPad after the previous one's right edge.
         BtnDelete = AddButton ("Delete", x, y, 80, BtnDelete_Click);

         x = BtnDelete.Right + xPad;
         if (useSmallFonts) btnWidth2 = 100;
         BtnDeleteAllOlder = AddButton ("Delete to End", x, y, btnWidth2, BtnDeleteToEnd_Click);

         x = BtnDeleteAllOlder.Right + xPad;
         BtnExport = AddButton ("Export", x, y, 80, BtnExport_Click);
         BtnExport.Visible = false;

         btnWidth = useSmallFonts ? 80 : 90;
         // Close is right-aligned to the list margin and View sits xPad to its left; with Width
         // 600, margin 10 and 90-px buttons, Close starts at 500 and View at 400.
         x = Width - specX - btnWidth;
         BtnClose = AddButton ("Close", x, y, btnWidth, BtnClose_Click);
         BtnClose.Highlighted = true;

         x = BtnClose.Left - xPad - btnWidth;
         BtnView = AddButton ("View", x, y, btnWidth, BtnView_Click);

         SetFontDependencies (BtnDelete, BtnDeleteAllOlder, BtnExport, BtnClose, BtnView);
         _OnConstruct ();
      }

      private void LstItems_SelectedItemConfirmed (ScrollableListBox<ListItem> lstBox)
      {
         _HandleShowRecord ();
      }

      private void BtnView_Click (iControl ctrl, Point mouseLoc)
      {
         _HandleShowRecord ();
      }

      private void BtnClose_Click (iControl ctrl, Point mouseLoc)
      {
         iDialogResult = iDialogResult.Cancel;
         this.Close ();
      }

      protected override void _OnClosing ()
      {
         if (Instance == this)
            Instance = null;
         base._OnClosing ();
      }

      protected override void _OnClosed ()
      {
         base._OnClosed ();
         // Returning from the record list reopens the profile editor on the current aircraft
         // profile.
         WBProfileForm.EditProfile (null, AircraftProfile.Current, false, null);
      }


      protected override bool _OnShowing ()
      {
         try
         {
            Instance = this;
            CurrentState.AppForm.CenterChildForm (this);
            this.BindList ();

            // With nothing to list, returning false stops the form from showing; the message box
            // is queued for the next tick and the close for the tick after that.
            if (LstItems.Items.Count == 0)
            {
               Platform.Instance.ExecuteOnNextTick(() =>
               {
                  iMessageBox.ShowModal(CurrentState.AppForm, "There are no existing Past Flights to load.", "No Past Flight Found", iMessageBox.Buttons.OK);
                  this.iDialogResult = iDialogResult.Cancel;
                  Platform.Instance.ExecuteOnNextTick(Close);
               });
               return false;               
            }

            MainScrollPanel.Draw ("OnShowing");
         }
         catch (Exception ex)
         {
            // After a logged exception the form still falls through to the base showing logic.
            Log.ErrorLimited ("WBProfileListRecordsForm._OnShowing() - exception: {0}", ex);
         }
         return base._OnShowing ();
      }



      private void BindList ()
      {
         LstItems.ClearControls ();

         if (Directory.Exists (WBProfile.RecordsFolder))
         {
            var dirFilesList = WBProfile.GetSortedRecordsFileList();

            // Walks the list from GetSortedRecordsFileList backwards, so rows appear in reverse of
            // that order.
            for (int i = dirFilesList.Count - 1; i >= 0; i--)
            {
               var logFilepath = dirFilesList[i];
               try
               {
                  var fileTitle = "WBRecords";
                  // The shown name is whatever follows "WBRecords" plus one separator character;
                  // for ".../WBRecords/abc.wb" that is "abc.wb". Paths without that marker use the
                  // plain file name.
                  var j = logFilepath.IndexOf(fileTitle);
                  string logFilename;
                  if (j >= 0)
                     logFilename = logFilepath.Substring(j + 1 + fileTitle.Length);
                  else
                     logFilename = Paths.GetFileNameFromPath(logFilepath);

                  FileInfo finfo = new FileInfo(logFilepath);
                  string sizeStr = "";
                  // Sizes under 1024 bytes are shown in bytes; larger ones are shifted right by 10
                  // into whole KB, so 5000 bytes shows as 4 KB.
                  if (finfo.Length < 1024)
                     sizeStr = "  (" + finfo.Length.ToString() + " bytes)";
                  else
                  {
                     int sizeInKb = (int)(finfo.Length >> 10);
                     sizeStr = "  (" + sizeInKb.ToString() + " KB)";
                  }

                  var text = logFilename;
                  string desc = "";
                  // Any failure while formatting keeps whatever text was set so far and leaves the
                  // notes empty, so the row is still added.
                  try
                  {
                     DateTime time;
                     if (Paths.FileNameToTimeStamp (logFilename, 0, out time))
                     {
                        // Below 580 px width the year is dropped for records at most 300 days old
                        // to keep the row short.
                        if (Constants.Width < 580)
                        {
                           if ((Time.UtcNow - time).TotalDays > 300)
                              text = time.ToString ("MMM dd, yyyy", CurrentState.DateTimeFormatter) + ", " + time.ToShortTimeString () + sizeStr;
                           else
                              text = time.ToString ("MMM dd", CurrentState.DateTimeFormatter) + ", " + time.ToShortTimeString () + sizeStr;
                        }
                        else
                           text = time.ToString ("MMM dd, yyyy", CurrentState.DateTimeFormatter) + ", " + time.ToShortTimeString () + sizeStr;

                        // A '-' at index 14 marks notes after the 14-character stamp. They run
                        // from index 15 up to the last four characters, which are taken to be the
                        // extension.
                        if (logFilename.IndexOf ('-') == 14)
                        {
                           string rptNotes = logFilename.Substring (15, logFilename.Length - 15 - 4);
                           // The notes are capped at the panel width minus 30, divided by 14 px
                           // per character: a 450-px panel allows 30 characters, and longer notes
                           // are cut to 28 plus "..".
                           int maxLen = MainScrollPanel.Width - 30;
                           maxLen /= 14;    // max chars per line
                           if (rptNotes.Length > maxLen)
                              rptNotes = rptNotes.Substring (0, maxLen - 2) + "..";
                           desc = "\n  \"" + rptNotes + "\"";
                        }
                     }
                     else
                        text += sizeStr;
                  }
                  catch
                  { }

                  // Item holds the full file path, which the view and delete actions read back.
                  // The notes go on a second line of the label.
                  var newItem = new ListItem (logFilepath, text);
                  if (desc != "")
                     newItem.Text += desc;
                  LstItems.AddItem (newItem.ToString (), newItem);
               }
               catch (Exception ex)
               {
                  // A file that throws is logged and skipped, so the remaining files are still
                  // listed.
                  Log.Exceptions.Log ("BindList Exception", ex);
               }
            }            
         }

         _SetButtonEnables ();
      }



      private void _SetButtonEnables ()
      {
         bool setTo = (SelectedItem != null);
         // Acts only when the state flips, using View's Enabled as the reference, so all five
         // buttons must always be set together. This avoids a redraw on every selection change.
         if (setTo != BtnView.Enabled)
         {
            BtnDelete.Enabled = setTo;
            BtnDeleteAllOlder.Enabled = setTo;
            BtnExport.Enabled = setTo;
            BtnView.Enabled = setTo;
            BtnView.Highlighted = setTo;
            // Exactly one of View and Close is highlighted: View when a record is selected, Close
            // otherwise.
            BtnClose.Highlighted = !BtnView.Highlighted;
            DrawnPanel.Draw ("Button Enables Toggled");
         }
      }

      private void LstItems_SelectedIndexChanged (ScrollableListBox<ListItem> listbox)
      {
         _SetButtonEnables ();
      }

      private void BtnExport_Click (iControl button, Point mousePos)
      {
      }

      /// <summary>
      /// Reads a 14-digit stamp as year (4 digits) then month, day, hour, minute and second (2
      /// each). On any parse or DateTime range failure it logs and returns the current UTC time.
      /// </summary>
      DateTime _ParseTime (string filename)
      {
         try
         {
            int i = 0;
            var year = _ParseTime (filename, ref i, 4);
            var month = _ParseTime (filename, ref i, 2);
            var day = _ParseTime (filename, ref i, 2);
            var hour = _ParseTime (filename, ref i, 2);
            var min = _ParseTime (filename, ref i, 2);
            var sec = _ParseTime (filename, ref i, 2);
            return new DateTime (year, month, day, hour, min, sec);
         }
         catch (Exception)
         {
            Log.Error ("ExportFlightPlan() - filename time parsing failed: {0}", filename);
            return Time.UtcNow;
         }
      }

      /// <summary>
      /// Takes length characters at startIndex and advances the index past them. A value still
      /// below zero after TryParse throws, which the overload above catches.
      /// </summary>
      private int _ParseTime (string filename, ref int startIndex, int length)
      {
         var numStr = filename.Substring (startIndex, length);
         int number = -1;
         Utilities.TryParse (numStr, ref number);
         if (number < 0)
            throw new Exception ("ExportFlightPlan() - file date stamp parsing failed: " + startIndex + ", " + filename);
         startIndex += length;
         return number;
      }

      /// <summary>
      /// Builds the same file name, with ".log" replaced by ".gpx", inside the platform cache
      /// directory.
      /// </summary>
      string _GetExportFilepath (string srcFilepath)
      {
         var rawFilepath = Paths.GetFileNameFromPath (srcFilepath);
         rawFilepath = rawFilepath.Replace (".log", ".gpx");
         return System.IO.Path.Combine (iEssentials.FileSystem_CacheDir(), rawFilepath);
      }

      private void BtnDeleteToEnd_Click (iControl button, Point mousePos)
      {
         try
         {
            if (LstItems.SelectedIndex < 0)
               return;

            // The count includes the selected row: with 10 rows and row 7 selected, 3 records are
            // deleted.
            var diff = LstItems.Items.Count - LstItems.SelectedIndex;
            iMessageBox.HighlightButtonIndex = 2;
            if (iMessageBox.ShowModal (this, "Delete all Weight/Balance Records from the Selected Record to bottom of this list, which is a total of " +
                                       diff.ToString () + " records.   This operation cannot be undone.\n\nAre you sure?", "Delete To Bottom?", iMessageBox.Buttons.YesNo,
                                        "Delete To End", "Cancel") == iDialogResult.Yes)
            {
               // The list is not rebuilt until the loop ends, so the indexes stay valid while
               // files are removed.
               for (int i = LstItems.SelectedIndex; i < LstItems.Items.Count; i++)
               {
                  string filepath = LstItems.Items[i].Value.Item.ToString();
                  _DeleteRecord (filepath);
               }

               // re-bind list after delete complete.
               BindList ();

               // The rebuilt list has no selection, and the forced refresh redraws it with the
               // deleted rows gone.
               LstItems.SelectedItemValue = null;
               LstItems.PresentationNeedsRefreshed = true;
               LstItems.Draw ("Item Deleted From List");
            }
         }
         catch (Exception ex)
         {
            Log.ErrorLimited ("WBProfileListRecordsForm.EventHandler() - exception: {0}", ex);
         }
      }

      private void BtnDelete_Click (iControl button, Point mousePos)
      {
         _DeleteSingleRecord ("", "Delete Record?");
      }

      private void _DeleteSingleRecord (string prefix, string caption)
      {
         try
         {
            iMessageBox.HighlightButtonIndex = 2;
            // The prompt quotes the selected row's label, notes included. The prefix lets
            // _HandleShowRecord put a load-failure explanation in front.
            if (iMessageBox.ShowModal (this, prefix + "Would you like to DELETE this Weight/Balance Record?\n\n  " + LstItems.SelectedItem.Text + "\n\nThis operation cannot be undone.", 
                                       caption, iMessageBox.Buttons.YesNo, "DELETE", "KEEP") == iDialogResult.Yes)
            {
               _DeleteRecord (LstItems.SelectedItemValue.Item.ToString());

               BindList ();
               LstItems.SelectedItemValue = null;
               LstItems.PresentationNeedsRefreshed = true;
               LstItems.Draw ("Item Deleted From List");
            }
         }
         catch (Exception ex)
         {
            Log.ErrorLimited ("WBProfileListRecordsForm.EventHandler() - exception: {0}", ex);
         }
      }

      void _DeleteRecord(string filepath)
      {
         // A path that no longer exists is skipped, and the result of TryDeleteFile is ignored.
         if (Paths.FileExists (filepath))
            Paths.TryDeleteFile (filepath);
      }

      private void _HandleShowRecord()
      {
         if (LstItems.SelectedItem == null) return;
         try
         {
            WBProfile wbProfile = WBProfile.LoadRecord(LstItems.SelectedItemValue.Item.ToString());
            // A null load is treated as a corrupt file, and the user is asked whether to delete
            // it.
            if (wbProfile != null)
               WBProfileForm.ViewRecord(this, wbProfile, LstItems.SelectedItem.Text);
            else
               _DeleteSingleRecord("Failed to load this Weight/Balance Record.  It may be corrupted.\n\n",  "FAILED to Load - DELETE?");
         }
         catch (Exception ex)
         {
            Log.ErrorLimited("WBProfileRecordsListForm.EventHandler() - exception: {0}", ex);
         }
      }

      /// <summary>
      /// Pairs a value, here a file path, with the label text; ToString returns the text, which is
      /// what BindList passes as the row label.
      /// </summary>
      public class ListItem
      {
         public object Item;
         public string Text;

         public ListItem(object o, string text)
         {
            this.Item = o;
            this.Text = text;
         }

         public override string ToString ()
         {
            return Text;
         }
      } 
   }
}
