/*
 * Shows a movable dialog that steps through a list of checkpoints one at a time and centres the
 * aviation map on each. Callers fill the list with AddCheckPoint before the form is shown. Showing
 * resets to the first item and calls ShowAirspace, which moves the map, writes the name and
 * altitude range into the label, updates Prev/Next and the title count, and raises ItemChanged.
 * The first ShowAirspace that finds a map saves its centre and zoom, and Close puts them back.
 * Info writes the airspace metadata into a modal message box and then raises MoreInfoClicked.
 */
using System.Collections.Generic;
using System.Drawing;
using lorriRo.Controls;
using System.Text;

namespace lorriRo.Forms
{
    internal class AirspaceCheckForm : iForm, IAirspaceCheckForm
    {
        /// <summary>
        /// Set only when the base _OnShowing succeeds. It is cleared on close only if it still
        /// refers to this form, so an older instance closing leaves a newer one in place.
        /// </summary>
        public static AirspaceCheckForm ActiveInstance { get; private set; }

        public event MoreInfoClickedEventHandler MoreInfoClicked;
        public delegate void MoreInfoClickedEventHandler(CheckPoint checkPoint);

        public event ItemChangedEventHandler ItemChanged;
        public delegate void ItemChangedEventHandler(CheckPoint newItem);

        /// <summary>
        /// Airspace stays null for checkpoints added by name and location; those show just the
        /// name, and Info reports no information for them.
        /// </summary>
        public class CheckPoint
        {
            public string Name;
            public AirspaceCheckEntry Airspace;
            public Coordinate Location;
            public object OtherInfo;
        }

        // Fields:
        iLabel LblName;
        iButton BtnInfo;
        iButton BtnNext;
        iButton BtnPrev;
        iButton BtnClose;

        /// <summary>
        /// Items are browsed in the order they were added, and CurrentIndex indexes into this list.
        /// Nothing here removes items.
        /// </summary>
        readonly List<CheckPoint> _checkPoints = new List<CheckPoint>();

        /// <summary>
        /// Coordinate.Null means the map state has not been saved yet. btnClose_Click resets it to
        /// Null, so the next session saves the map state again.
        /// </summary>
        Coordinate _initialMapLocation = Coordinate.Null;
        int _initialMapZoomLevel = -1;

        // Constructors:
        public AirspaceCheckForm(IForm owner)
            : base(owner, false)
        {
            OnConstruct();
        }

        void OnConstruct()
        {
            int DlgHeight = iFonts.IsLayoutEnlarged ? 200 : 160;
            ConfigureMoveableDialog(0, 0, 480, DlgHeight, "Flight Plan - Airspace Check");

            int x = 5;
            const int BtnWidth = 110;
            int y = _titleBar.Bottom + 5;

            const int BtnHeight = iButton.StandardHeight;
            // Buttons are spaced by their width plus a 10px gap: starting at x=5, the fourth
            // button ends at 5+3*120+110=475, inside the 480-wide dialog.
            const int dw = BtnWidth + 10;

            BtnInfo = AddButton("Info", x, y, BtnWidth, btnInfo_Click);
            x += dw;

            BtnPrev = AddButton("<< Prev", x, y, BtnWidth, btnPrev_Click);
            x += dw;

            BtnNext = AddButton("Next >>", x, y, BtnWidth, btnNext_Click);
            x += dw;

            BtnClose = AddButton("Close", x, y, BtnWidth, btnClose_Click);

            iControl.SetFontDependencies(BtnInfo, BtnPrev, BtnNext, BtnClose);

            //------------------------------------------------------------------------
            x = 5;
            y = BtnClose.Bottom + 2;

            var labelFont = Constants.IsCompactLayout ? iFonts.Tahoma13Bold : iFonts.Tahoma14Bold;

            // The label spans the width minus 5px on each side and reaches down to 5px above the
            // dialog's bottom.
            LblName = AddControl(new iLabel("{Name}", new Rectangle(x, y, Width - 2 * x, Height - 5 - y),
                horzAlignment: 0, font: labelFont));

            //------------------------------------------------------------------------
            _OnConstruct();
        }

        /// <summary>
        /// Info is deliberately left enabled, so a second Info tap can close the open message box.
        /// </summary>
        void ToggleButtonEnables(bool areEnabled)
        {
            BtnPrev.Enabled = areEnabled;
            BtnNext.Enabled = areEnabled;
            BtnClose.Enabled = areEnabled;
        }

        // Properties:
        public int CurrentIndex { get; set; }
        /// <summary>
        /// Returns null for an out-of-range index, which includes an empty list.
        /// </summary>
        public CheckPoint CurrentCheckpoint => CurrentIndex >= 0 && CurrentIndex < _checkPoints.Count ? _checkPoints[CurrentIndex] : null;
        public bool HasCurrentCheckpoint => CurrentCheckpoint != null;

        bool _isInfoShowing;

        // Overrides:
        protected override bool _OnShowing()
        {
            var result = base._OnShowing();

            if (result)
                ActiveInstance = this;

            // The index is reset and ShowAirspace runs even when the base showing returned false.
            CurrentIndex = 0;
            ShowAirspace();
            return result;
        }

        protected override void _OnShown()
        {
            base._OnShown();

            CurrentIndex = 0;
            // Centres the form horizontally on the screen; on iOS the form sits 20px from the top.
            Left = (Constants.Width - Width) / 2;
            Top = Constants.IsIOS ? 20 : 0;
        }

        protected override void _OnClosed()
        {
            if (ActiveInstance == this)
                ActiveInstance = null;

            base._OnClosed();
        }

        public void AddCheckPoint(string name, Coordinate location, object otherInfo)
        {
            var checkPoint = new CheckPoint
            {
                Name = name,
                Location = location,
                OtherInfo = otherInfo,
            };

            _checkPoints.Add(checkPoint);
        }

        public void AddCheckPoint(AirspaceCheckEntry airspace)
        {
            // The map centres on the intersection point of the entry's first metadata.
            Coordinate location = airspace.FirstMetaData.IntersectionPoint;
            var checkPoint = new CheckPoint
            {
                Name = airspace.Name,
                Airspace = airspace,
                Location = location,
            };
            _checkPoints.Add(checkPoint);
        }

        public void ShowAirspace()
        {
            // With an empty list the map is left alone and the label keeps its "{Name}"
            // placeholder.
            if (_checkPoints.Count == 0)
                return;

            // Saves the map state only once per session, and only when a map exists.
            if (_initialMapLocation.IsNull && CurrentState.AviationMap != null)
            {
                EFIS.Instance.EnsureNotActive();
                _initialMapLocation = CurrentState.AviationMap.CenterLocation;
                _initialMapZoomLevel = CurrentState.AviationMap.ZoomLevel;
            }

            // Clamps the index because CurrentIndex has a public setter and may have been set out
            // of range.
            CurrentIndex = MathUtil.Clamp(CurrentIndex, 0, _checkPoints.Count - 1);

            var checkPoint = _checkPoints[CurrentIndex];

            // Stops the map from tracking the airplane so the new centre stays put, and shows the
            // centre scope marker.
            CurrentState.AviationMap.TrackingAirplane = false;
            CurrentState.App._centerScope.Visible = true;
            CurrentState.AviationMap.CenterLocation = checkPoint.Location;
            CurrentState.AviationMap.SetMapChanged("ShowAirspace");

            if (checkPoint.Airspace != null)
            {
                string altText = "";

                // Only the first metadata's shape decides the altitude text. For an SUA the text
                // comes from a lookup by ID, and a missing record or empty text gives no suffix.
                var shape = checkPoint.Airspace.MetaDatas[0].Shape;
                if (shape is Airspace.SUA)
                {
                    NavDB.SuaInfo element = NavDB.Find.SuaById((shape as Airspace.SUA).ID);
                    if (element != null && !string.IsNullOrEmpty(element.AltitudeText))
                        altText = " (" + element.AltitudeText + ")";
                }
                else
                {
                    if (checkPoint.Airspace.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetMSL && checkPoint.Airspace.HighAltitude.Feet == 0)
                    {
                        // A single-layer stadium TFR with 0 ft MSL for both limits is rewritten to
                        // AGL with a 3000 ft top. This changes the shared entry itself, so the
                        // change persists on later visits.
                        if (checkPoint.Airspace.LowAltitude.Feet == 0 && checkPoint.Airspace.MetaDatas.Count == 1 && checkPoint.Airspace.MetaDatas[0].Layer == AviationMap.Instance.TFRStadiumLayer)
                        {
                            checkPoint.Airspace.LowAltitudeType = Airspace.AltitudeType.SpecifiedInFeetAGL;
                            checkPoint.Airspace.HighAltitudeType = Airspace.AltitudeType.SpecifiedInFeetAGL;
                            checkPoint.Airspace.HighAltitude = Altitude.FromFeet(3000);
                        }
                    }

                    // Example: a Surface lower limit with an AGL upper limit gives " (Surface to "
                    // + HighAltitude.ToString() + " AGL)".
                    string loAlt = (checkPoint.Airspace.LowAltitudeType != Airspace.AltitudeType.Surface ? checkPoint.Airspace.LowAltitude._Feet.ToString() : "Surface");
                    string agl = (checkPoint.Airspace.HighAltitudeType == Airspace.AltitudeType.SpecifiedInFeetAGL ? " AGL" : "");
                    altText = " (" + loAlt + " to " + checkPoint.Airspace.HighAltitude.ToString() + agl + ")";
                }

                LblName.Text = _checkPoints[CurrentIndex].Name + altText;
            }
            else
            {
                LblName.Text = _checkPoints[CurrentIndex].Name;
            }
            // Long text is cut to 180 characters plus "...", 183 in all, before the font is
            // rescaled to fit.
            if (LblName.Text.Length > 180)
                LblName.Text = LblName.Text.Substring(0, 180) + "...";
            LblName.SetScaledFont();

            // At the last item Next is hidden, and at the first item Prev is hidden; with one
            // checkpoint both are hidden.
            BtnNext.Visible = CurrentIndex < _checkPoints.Count - 1;
            BtnPrev.Visible = CurrentIndex > 0;

            // The position shown is 1-based: index 2 of 5 items displays "[3 of 5]".
            _titleBar.Text = "Flight Plan - Airspace Check    " +
                "[" + (CurrentIndex + 1) + " of " + _checkPoints.Count + "]";

            // Raised on every ShowAirspace, both at show time and on each Prev or Next.
            ItemChanged?.Invoke(_checkPoints[CurrentIndex]);
            DrawnPanel.Draw("ShowAirspace()");
        }

        void btnClose_Click(iControl ctrl, Point mousePos)
        {
            try
            {
                // The zoom is restored and redisplayed only when it has changed. Any exception in
                // restoring the map is swallowed, so Close still runs.
                if (CurrentState.AviationMap != null)
                {
                    CurrentState.AviationMap.CenterLocation = _initialMapLocation;

                    if (CurrentState.AviationMap.ZoomLevel != _initialMapZoomLevel)
                    {
                        CurrentState.AviationMap.ZoomLevel = _initialMapZoomLevel;
                        CurrentState.AviationMap.ShowZoomLevel();
                    }

                    CurrentState.App._centerScope.Visible = false;
                    CurrentState.AviationMap.SetMapChanged("CloseForm");
                    _initialMapLocation = Coordinate.Null;
                }
            }
            catch
            {
            }

            Close();
        }

        void btnNext_Click(iControl ctrl, Point mousePos)
        {
            // Keeps the index at or below the last item; ShowAirspace clamps it again anyway.
            CurrentIndex++;
            if (CurrentIndex > _checkPoints.Count - 1)
                CurrentIndex = _checkPoints.Count - 1;

            ShowAirspace();
        }

        void btnPrev_Click(iControl ctrl, Point mousePos)
        {
            CurrentIndex--;
            if (CurrentIndex < 0)
                CurrentIndex = 0;

            ShowAirspace();
        }


        void btnInfo_Click(iControl ctrl, Point mousePos)
        {
            // A repeat tap while the box is open closes that modal message box and returns without
            // raising MoreInfoClicked.
            if (_isInfoShowing)
            {
                if (iForm.CurrentModalForm != null && iForm.CurrentModalForm is MessageBox)
                {
                    iForm.CurrentModalForm.Close();
                }
                return;
            }

            var checkPoint = CurrentCheckpoint;
            if (checkPoint == null)
                return;

            var sb = new StringBuilder(1000);
            if (checkPoint.Airspace != null && checkPoint.Airspace.MetaDatas.Count > 0)
            {
                // Sorts and filters the metadata list in place. The first entry is appended with
                // the flag set to true and the rest with false.
                Airspace.Processing.SortAndFilterAltitudes(checkPoint.Airspace.MetaDatas);
                Airspace.Processing.AppendText(checkPoint.Airspace.MetaDatas[0], sb, true);

                for (int i = 1; i < checkPoint.Airspace.MetaDatas.Count; ++i)
                {
                    Airspace.Processing.AppendText(checkPoint.Airspace.MetaDatas[i], sb, false);
                }


                // The flag and the disabled buttons cover the whole ShowModal call. The finally
                // block restores them even if showing the box throws.
                try
                {
                    _isInfoShowing = true;
                    ToggleButtonEnables(false);
                    DrawnPanel.Draw("RefreshBeforeShowDialog-Child");

                    iMessageBox.ShowModal(CurrentState.AppForm, sb.ToString(), "Airspace Information", iMessageBox.Buttons.OK);
                }
                finally
                {
                    _isInfoShowing = false;
                    ToggleButtonEnables(true);
                }
            }
            else
            {
                // When there is no airspace or it has no metadata, a plain box is shown, without
                // setting the flag or disabling the buttons.
                iMessageBox.ShowModal(CurrentState.AppForm, "No information available.", "Airspace Information - MISSING", iMessageBox.Buttons.OK);
            }

            // Raised after either message box, but not when there is no current checkpoint.
            MoreInfoClicked?.Invoke(checkPoint);
        }
    }
}
