/*
 * Shows a modal list of the obstructions found at a tapped map coordinate, with the tallest first,
 * as header and detail rows inside a scrollable panel. ShowObstructionInfo creates the form, sets
 * QueryLocation and shows it; if the dialog comes back Yes, it opens the context options for the
 * same point. OnConstruct lays out the title label, the scroll panel and a Close button
 * differently for landscape, portrait and compact portrait screens. BuildPresentationData queries
 * the obstruction layer, measures each hit's distance from the current GPS position, orders the
 * hits by height and writes rows through AddHeaderRow and AddDataRow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

using lorriRo.Controls;

namespace lorriRo.Forms
{
	internal class ObstructionInfoDisplay : BaseInfoForm
	{
        /// <summary>
        /// Shows an ObstructionInfoDisplay for the coordinate specified.
        /// If the user select the [Options] button, the Tap/Hold menu is displayed for the location.
        /// </summary>
        /// <param name="clickPoint">The click point.</param>
        public static void ShowObstructionInfo(IForm parent, Coordinate clickPoint)
        {
            // A new form is created on every call, and the static field is overwritten with it.
            s_Instance = new ObstructionInfoDisplay(parent);
            s_Instance.QueryLocation = clickPoint;
            iDialogResult buttonClicked = s_Instance.ShowDialog();
            // Yes is the result that BtnOptions_Click sets before closing the form.
            if (buttonClicked == iDialogResult.Yes)
            {
                UI.Instance.ShowContextOptions(clickPoint, null, false);
            }
        }

        // =============================================================

		public ObstructionInfoDisplay(IForm owner) : base( owner, false )
		{
            OnConstruct();
		}

        #region - - - - - - Properties - - - - - -

        public Coordinate QueryLocation { get; private set; }

        #endregion Properties

        #region - - - - - - Construction - - - - - -

        /// <summary>
        /// Leaves the layout unbuilt, because OnConstruct is not called here.
        /// </summary>
        protected ObstructionInfoDisplay()
        {
        } // For designer

        // =====================================================================
        // Form constructed and position relative to parent!
        protected override void OnConstruct()
        {
            // Compact portrait layouts later get a 20 px taller scroll panel and buttons 160 px
            // wide starting at x = 10.
            bool isVertCompactLayout = (Constants.IsCompactLayout && Constants.IsPortraitMode);
            SetFullSizeFrame(0);

            if (Constants.IsCompactLayout) _btnHeight = 42;

            bool isLandscape = Constants.IsLandscapeMode;
            // In landscape, this width and the button width set from it are both replaced below.
            // With a screen Width of 1024, the button is 120 wide and the panel is 1024 - 130 =
            // 894 wide.
            int scrollPanelWidth = isLandscape ?
                (768 + Constants.ExtraWidth) : Constants.Width;
            _btnWidth = isLandscape ? (Constants.Width - scrollPanelWidth - 50) : 150;

            if (isLandscape)
            {
                _btnWidth = 120;
                _btnHeight = 65;
                scrollPanelWidth = Constants.Width - (_btnWidth + 10);
            }

            int y = 1; // Padding
            LblName = AddControl(new iLabel(
                "{Name}",
                new Rectangle(0, y, Width, 46), 5,
                iFonts.Tahoma16Bold, iBrushes.White, iColors.Black));
            
            // The label ends at 1 + 46 = 47, so in landscape the panel height is Height - 52,
            // while portrait keeps 129 px free below for the buttons.
            int scrollPanelHeight = Height - (
                isLandscape ? LblName.Bottom + 5 : 129);

            if (isVertCompactLayout) scrollPanelHeight += 20;

            MainScrollPanel = new ScrollablePanel(
                this,
                0, 50,
                scrollPanelWidth,
                scrollPanelHeight,
                false, true);

            // Draw buttons
            int x = isLandscape ?
                scrollPanelWidth + 5 : 45;
            // In landscape, the first button sits _btnHeight + 20 above the bottom edge, which is
            // Height - 85 with 65 px buttons.
            y = isLandscape ? Height - 10 - (_btnHeight + 10) : MainScrollPanel.Bottom + 8;
            int index = 0;

            if (isVertCompactLayout)
            {
                x = 10;
                _btnWidth = 160;
                _btnHeight += 2;
            }

            BtnClose = AddTallButton("Close", ref x, ref y, ref index, BtnClose_Click);
            BtnClose.Highlighted = true;

            SetFontDependencies(BtnOptions, BtnClose);

            base.OnConstruct();
        }

        /// <summary>
        /// Steps to the next button slot: landscape buttons stack down 75 px apart with 65 px
        /// heights, while portrait buttons move right with a 10 px gap, or a 25 px gap once they
        /// are at least 120 wide (150 + 25 = 175 per step).
        /// </summary>
        protected override void _GetNextButtonLocation(ref int x, ref int y, ref int btnIndex)
        {
            if (Constants.IsLandscapeMode)
                y += _btnHeight + 10; // Moves down every time
            else if (_btnWidth < 120)
                x += _btnWidth + 10; // Moves right each time
            else 
                x += _btnWidth + 25; // Moves right each time
        }
        #endregion Construction

        protected iButton BtnOptions;
        protected iButton BtnShowOnMap;
        private static ObstructionInfoDisplay s_Instance;

        private DateTime _nowUTC;

        #region - - - - - - Events - - - - - -

        protected void BtnOptions_Click(iControl button, Point clickPoint)
        {
            // Setting Yes and closing ends ShowDialog, so the caller then shows the context
            // options.
            iDialogResult = iDialogResult.Yes;
            Close();
        }
        protected void BtnShowOnMap_MouseDown(iControl control, Point clickPoint)
        {
        }
        #endregion Events

        // ====================================================

        protected override void BuildPresentationData()
        {
            _nowUTC = Time.UtcNow;
            // Distances are measured from the current GPS position, not from the tapped
            // QueryLocation.
            Coordinate loc = CurrentState.AviationMap._map.MapInfo.GpsLocation;
            var obsInfo = Obstruction.Layer.FindObstructionsAtMapLocation(QueryLocation);
            LblName.Text = "Local Obstructions (" + obsInfo.Count + " found)";

            // When nothing is found, one header row with the query point in DMS form is the only
            // content.
            if (obsInfo.Count == 0)
            {
                AddHeaderRow("No obstructions found in area. (" + QueryLocation.ToDmsString() + ")");
                return; // -----------------------------
            }

            // SortedList enumerates keys in ascending order, and the key is 40000 minus MSL_Max
            // feet, so taller obstructions come first: 1200 ft gives 38800, which sorts ahead of
            // 500 ft at 39500. Equal keys are bumped upward to the next free value, so a second
            // 1200 ft entry gets 38801.
            SortedList<int, ObstructionEntry> obsEntrys = new SortedList<int, ObstructionEntry>(obsInfo.Count);
            // Topmost at front
            foreach (Obstruction obs in obsInfo)
            {
                Distance obsDist = Coordinate.FindDistanceTo(loc, obs.Location);

                // Sort descending by MSL_Max to be safe, assuming near miss....
                int index = 40000 - obs.MSL_Max._Feet;
                while (obsEntrys.ContainsKey(index)) index++;
                ObstructionEntry obsEntry = new ObstructionEntry()
                {
                    Obstruction = obs,
                    Distance = obsDist,
                };
                obsEntrys.Add(index, obsEntry);
            }
            // All rows are added while the panel surface obtained here is held by the using block.
            using ( MainScrollPanel.GetSurface())
            {
                int OSB_cnt = 0;
                foreach (ObstructionEntry obsEntry in obsEntrys.Values)
                {
                    OSB_cnt++;
                    Obstruction obs = obsEntry.Obstruction;

                    bool hasAltError = obs.HasAltitudeError;
                    // With an altitude error, the header reports the maximum AGL as the value.
                    Altitude agl = hasAltError ? obs.AGL_Max : obs.AGL;

                    Distance obsDist = obsEntry.Distance;
                    double difInNm = obsDist.InNauticalMiles;
                    // The decimals shown shrink with distance: under 2 nm, 1.256 shows as 1.26;
                    // under 20 nm, 5.37 shows as 5.4; and 23.6 shows as 24.
                    string distFormat = "#0.##";
                    if (difInNm >= 2)
                    {
                        if (difInNm >= 20) distFormat = "#"; else distFormat = "#.#";
                    }

                    // Numbering is added only when several obstructions are listed.
                    string prefix = obsInfo.Count > 1 ? $"[{OSB_cnt}] " : "";
                    string headerText = prefix
                        + obs.Type.DisplayName + ", " + obs.MSL_Max.Feet + "(MSL), "
                        + agl.Feet + "(AGL), " + difInNm.ToString(distFormat) + " nm(Dist)";

                    AddHeaderRow(headerText);
                    AddDataRow("Type", obs.Type.DisplayName);

                    bool isUnknown = obs.IsAltitudeErrorUknown;
                    if (hasAltError)
                    {
                        // A "~" before the AGL range marks an altitude error flagged as unknown;
                        // the MSL range never gets it.
                        string preFix = isUnknown ? "~" : "";
                        AddDataRow("AGL", obs.AGL.ToString()
                                    + "  [" + preFix + "Range: " + obs.AGL_Min.Feet + " ... " + obs.AGL_Max + "]");
                        AddDataRow("MSL", obs.MSL.ToString()
                                    + "  [Range: " + obs.MSL_Min.Feet + " ... " + obs.MSL_Max + "]");
                    }
                    else
                    {
                        AddDataRow("AGL", agl.ToString());
                        AddDataRow("MSL", obs.MSL_Max.ToString());
                    }

                    AddDataRow("Location", difInNm.ToString(distFormat) + " nm, " + obs.Location.ToDmsString());
                    AddDataRow("Lighting", obs.Lighting.DisplayName);
                    AddDataRow("Marking", obs.Marking.DisplayName);
                    // The quantity row is omitted for single obstructions.
                    if (obs.Quantity > 1) AddDataRow("Quantity", obs.Quantity.ToString());
                }
                return;
            }
        }

        #region ObstructionEntry
        // ObstructionEntry
        struct ObstructionEntry
        {
            public Obstruction Obstruction;
            public Distance Distance;
        }
        #endregion ObstructionEntry

        #region - - - - - - ListBox rows for NOTAM - - - - - -

        public void AddHeaderRow(string headerText)
        {
            AddHeaderRow(headerText, HeaderBackgroundBrush, HeaderTextColor);
        }
        public void AddHeaderRow(string headerText, iBrush backgroundBrush)
        {
            AddHeaderRow(headerText, backgroundBrush, HeaderTextColor);
        }
        public void AddHeaderRow(string headerText, iBrush backgroundBrush, iColor textColor)
        {
            // The text is measured with the scaled header font, wrapped at the panel width, and
            // the row is never shorter than StandardRowHeight.
            Size sizeText = _scaledHeaderFont.MeasureText(headerText, MainScrollPanel.Width);
            // Maximized one line to a minumum of a standard height
            int rowHeight = Math.Max(sizeText.Height, StandardRowHeight);

            // Each header is placed 1 px below the last control constructed, so the order of the
            // calls sets the order of the rows in the panel.
            Rectangle headerRect = new Rectangle(0, iControl.BottomOfLastControlConstructed + 1, MainScrollPanel.Width, rowHeight);
            AddScrollCtrl(new iLabel(headerText, headerRect, 0,
                _baseHeaderFont, backgroundBrush, textColor));
        }
        #endregion
    }
}
