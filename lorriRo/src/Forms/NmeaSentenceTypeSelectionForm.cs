/*
 * Lets the user pick a baud rate and a set of NMEA sentence types for one output port, editing
 * working copies that are written back to NmeaOutputPortSettings only on OK. The constructor
 * copies port values into fields, OnConstruct builds radio sets and a grid of sentence checkboxes,
 * and BindControls turns the current radio selections into _mode and _baudRate and refreshes the
 * checkboxes. On prop devices the baud rate is also saved to application settings when the radio
 * changes and again on closing, whichever button closed the form. The Bluetooth port gets no baud
 * controls, and UDP mode reuses them as an Off/On switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using lorriRo.Controls;
using lorriRo.Forms;

using lorriRo.SerialDevices;


namespace lorriRo.Forms
{
    class NmeaSentenceTypeSelectionForm : iForm
    {
        /// <summary>
        /// In UDP mode the baud radios act as Off/On; "On" is the 4800 radio, so enabling stores
        /// 4800.
        /// </summary>
        bool _udpMode;
        readonly NmeaOutputPortSettings _portSettings;

        int _baudRate;
        NmeaOutputMode _mode;
        /// <summary>
        /// Holds the port's own CustomSentenceTypes list until OK replaces it with a new list.
        /// </summary>
        List<NmeaSentenceType> _sentenceTypes;

        /// <summary>
        /// Stays null for the Bluetooth port, where no baud controls are built; later code checks
        /// for that.
        /// </summary>
        iRadioButton.ButtonSet _rsBaudRate;
        iRadioButton.ButtonSet _rsSentenceType;

        iRadioButton _rdoBaudOff;
        iRadioButton _rdoBaud4800;
        iRadioButton _rdoBaud9600;
        iRadioButton _rdoBaud19200;

        iRadioButton _rdoSentenceStandard;
        iRadioButton _rdoSentenceExtended;
        iRadioButton _rdoSentenceCustom;

        // standard :
        //
        iCheckBox _cbGPRMB, _cbGPRMC, _cbPGRMZ;

        // non-standard, Pocket FMS incompatible :
        //
        iCheckBox _cbGPAPB, _cbGPRTE, _cbGPGGA, _cbGPGSA, _cbGPGSV, _cbGPBOD, _cbGPXTE, _cbGPWPL, _cbGPBWC, _cbPGRMM, _cbPGRME, _cbGPGLL, _cbGPVTG;

        bool _isBlueTooth;

        public NmeaSentenceTypeSelectionForm(IForm owner, NmeaOutputPortSettings portSettings, bool udpMode) 
            : base (false)      // sub-dialog parentless exception (temporarily still OwnerManagedLifetime = false)
        {
            _udpMode = udpMode;

            // The check runs after _udpMode is assigned but before portSettings is read.
            Utilities.CheckArgumentNotNull("portSettings", portSettings);

            _portSettings = portSettings;
            _baudRate = _portSettings.BaudRate;

            // Prop devices take their starting baud rate from application settings instead of the
            // port.
            if (NmeaOutputController.IsPropDevice)
            {
                _baudRate = CurrentState.Settings.PropDeviceNmeaOutBaudRate;
            }

            _mode = _portSettings.Mode;
            _sentenceTypes = _portSettings.CustomSentenceTypes;

            // Hack the blue tooth port name headers to remain constant... in old NMEAOutputSettings code
            //
            _isBlueTooth = portSettings.PortName == "NmeaOut-BlueTooth";

            Owner = owner;
            CurrentState.AppForm.CenterChildForm(this);

            OnConstruct();
        }

        private void OnConstruct()
        {
            ConfigureMoveableDialog(0, 0, 480, 460, "Customize NMEA Output Settings");
            CenterDialog();

            int x = 10, left = x;
            int y = _titleBar.Bottom + 5;

            iFont titleFont = iFonts.Tahoma14Bold;

            if (!_isBlueTooth)
            {
                var label = AddControl(new iLabel("Select Baud Rate:", new Rectangle(left, y, 300, 35), 0, titleFont));
                _rsBaudRate = iRadioButton.CreateSet("BaudRateRadios");

                y = label.Bottom;
                left = x + 10;
                _rdoBaudOff = _AddRadio(_rsBaudRate, "Off", 0, ref left, y);
                _rdoBaud4800 = _AddRadio(_rsBaudRate, "4800", 4800, ref left, y);
                _rdoBaud9600 = _AddRadio(_rsBaudRate, "9600", 9600, ref left, y);
                _rdoBaud19200 = _AddRadio(_rsBaudRate, "19200", 19200, ref left, y);
                y += 50;

                if (this._udpMode)
                {
                    label.Text = "Enabled:";

                    _rdoBaud4800.Text = "On";
                    _rdoBaud9600.Visible = false;
                    _rdoBaud19200.Visible = false;
                }
            }

            y = AddControl(new iLabel("Select NMEA Sentence Types:", new Rectangle(x, y, 450, 35), 0, titleFont)).Bottom;

            _rsSentenceType = iRadioButton.CreateSet("SentenceTypeRadios");

            left = x + 10;
            _rdoSentenceStandard = _AddRadio(_rsSentenceType, "Standard", null, ref left, y);
            _rdoSentenceExtended = _AddRadio(_rsSentenceType, "Extended", null, ref left, y);
            _rdoSentenceCustom = _AddRadio(_rsSentenceType, "Custom", null, ref left, y);

            left = x + 10;
            y += 50;
            int column = 0;

            // standard :
            //
            _cbGPRMB = _AddCheckbox("GPRMB", ref column, ref y);
            _cbGPRMC = _AddCheckbox("GPRMC", ref column, ref y);
            _cbPGRMZ = _AddCheckbox("PGRMZ", ref column, ref y);

            // non-standard :
            //
            _cbGPAPB = _AddCheckbox("GPAPB", ref column, ref y);
            _cbGPRTE = _AddCheckbox("GPRTE", ref column, ref y);
            _cbGPGGA = _AddCheckbox("GPGGA", ref column, ref y);
            _cbGPGSA = _AddCheckbox("GPGSA", ref column, ref y);
            _cbGPGSV = _AddCheckbox("GPGSV", ref column, ref y);
            _cbGPBOD = _AddCheckbox("GPBOD", ref column, ref y);
            _cbGPXTE = _AddCheckbox("GPXTE", ref column, ref y);
            _cbGPWPL = _AddCheckbox("GPWPL", ref column, ref y);
            _cbGPBWC = _AddCheckbox("GPBWC", ref column, ref y);
            _cbPGRMM = _AddCheckbox("PGRMM", ref column, ref y);
            _cbPGRME = _AddCheckbox("PGRME", ref column, ref y);
            _cbGPGLL = _AddCheckbox("GPGLL", ref column, ref y);
            _cbGPVTG = _AddCheckbox("GPVTG", ref column, ref y);

            y = Height - 60;
            x = Width - 260;
            AddButton("Cancel", x, y, 120, _CancelClicked);

            x += 130;
            AddButton("OK", x, y, 120, _OKClicked);

            // Initial selections are set before the handlers are attached, so no handler here runs
            // for them. BindControls then syncs state explicitly.
            _rsSentenceType.SelectedButton = _GetSelectedSentenceTypeRadio();
            _rsSentenceType.SelectionChanged += _rsSentenceType_SelectionChanged;

            if (_rsBaudRate != null)
            {
                _rsBaudRate.SelectedButton = _GetSelectedBaudRadio();
                _rsBaudRate.SelectionChanged += _rsBaudRate_SelectionChanged;
            }

            BindControls();

            _OnConstruct();
        }

        /// <summary>
        /// Places one checkbox at the current column and advances the column. After the fourth
        /// column it wraps to column 0 and moves y down 40, so the fifth box lands at x 10 on the
        /// next row.
        /// </summary>
        private iCheckBox _AddCheckbox(string text, ref int column, ref int y)
        {
            int x = 10 + (column * 115);
            iCheckBox cb = new iCheckBox(text, iFonts.Tahoma12, new Rectangle(x, y, 115, 30), "Small");
            AddControl(cb);

            column++;

            if (column >= 4)
            {
                column = 0;
                y += 40;
            }

            return cb;
        }

        /// <summary>
        /// Width is 42 pixels of radio glyph and padding plus the measured text, and x advances by
        /// that width plus 20. The tag carries the baud value read back by the baud handler.
        /// </summary>
        private iRadioButton _AddRadio(iRadioButton.ButtonSet bs, string text, object tag, ref int x, int y)
        {
            iFont font = iFonts.Tahoma12Bold;

            int w = 42 + font.MeasureText(text).Width;
            iRadioButton rdb = new iRadioButton(bs, text, new Rectangle(x, y, w, 30), iFonts.Tahoma11Bold);
            x += (w + 20);

            rdb.Tag = tag;

            AddControl(rdb);

            return rdb;
        }

        private iRadioButton _GetSelectedBaudRadio()
        {
            // Mode Off wins over any stored rate.
            if (_portSettings.Mode == NmeaOutputMode.Off)
            {
                return _rdoBaudOff;
            }

            switch (_baudRate)
            {
                case 0:
                    return _rdoBaudOff;
                case 4800:
                    return _rdoBaud4800;
                case 9600:
                    return _rdoBaud9600;
                case 19200:
                    return _rdoBaud19200;
                // Rates not offered here show as 4800.
                default:
                    return _rdoBaud4800;
            }
        }

        private iRadioButton _GetSelectedSentenceTypeRadio()
        {
            switch (_mode)
            {
                case NmeaOutputMode.Normal:
                    return _rdoSentenceStandard;
                case NmeaOutputMode.Extended:
                    return _rdoSentenceExtended;
                default:
                    return _rdoSentenceCustom;
            }
        }


        // *** CLICK EVENTS ***
        //
        private void _CancelClicked(iControl btn, Point mousePos)
        {
            iDialogResult = iDialogResult.Cancel;

            Close();
        }

        private void _OKClicked(iControl btn, Point mousePos)
        {
            // Only Custom reads the checkboxes; Standard and Extended keep the stored custom list.
            if (_rdoSentenceCustom.IsSelected)
            {
                _sentenceTypes = GetCheckedSentenceTypes();
                _portSettings.CustomSentenceTypes = _sentenceTypes;
            }

            // Values already derived by BindControls are written back.
            _portSettings.BaudRate = _baudRate;
            _portSettings.Mode = _mode;

            iDialogResult = iDialogResult.OK;

            Close();				// close the form
        }

        private void _rsSentenceType_SelectionChanged(iRadioButton rb)
        {
            BindControls();
        }

        private void _rsBaudRate_SelectionChanged(iRadioButton rb)
        {
            if (NmeaOutputController.IsPropDevice)
            {
                // Saved immediately on each change, so a later Cancel does not undo it.
                CurrentState.Settings.PropDeviceNmeaOutBaudRate = (rb == _rdoBaudOff) ? 0 : (int)rb.Tag;
                CurrentState.Settings.Save();
            }

            BindControls();
        }

        private void BindControls()
        {
            // Runs after every radio change and once at construction. The sentence radios decide
            // _mode first, then the baud section may override it with Off, so this order matters.
            if (_rdoSentenceCustom.IsSelected)
            {
                _mode = NmeaOutputMode.Custom;
                // The checkboxes are reloaded from the stored custom list on each pass, so ticks
                // made earlier in this session are replaced by the saved list.
                _sentenceTypes = _portSettings.CustomSentenceTypes;

                SetCheckboxProperties(_sentenceTypes, true);
            }
            else if (_rdoSentenceStandard.IsSelected)
            {
                _mode = NmeaOutputMode.Normal;
                SetCheckboxProperties(NmeaOutputController.NormalSentenceTypes, false);
            }
            else if (_rdoSentenceExtended.IsSelected)
            {
                _mode = NmeaOutputMode.Extended;
                
                SetCheckboxProperties(NmeaOutputController.ExtendedSentenceTypes, false);
            }


            // Without baud radios (Bluetooth) the rate is fixed at 9600 and Off is never forced.
            if (_rsBaudRate == null)
            {
                _baudRate = 9600;
                return;
            }

            if (_rdoBaud9600.IsSelected)
            {
                _baudRate = 9600;
            }
            else if (_rdoBaud19200.IsSelected)
            {
                _baudRate = 19200;
            }
            else if (_rdoBaudOff.IsSelected)
            {
                _baudRate = 0;
                _mode = NmeaOutputMode.Off;
            }
            else
            {
                _baudRate = 4800;
            }
        }

        /// <summary>
        /// Checkbox captions must match NmeaSentenceType member names (case-insensitive), or
        /// Enum.Parse throws.
        /// </summary>
        static NmeaSentenceType GetSentenceType(iCheckBox checkBox)
        {
            return (NmeaSentenceType)Enum.Parse(typeof(NmeaSentenceType), checkBox.Text, true);
        }

        private void SetCheckboxProperties(IEnumerable<NmeaSentenceType> sentences, bool enabled)
        {
            foreach (iCheckBox cbx in DrawnPanel.DrawnControls.OfType<iCheckBox>())
            {
                // Substring match, but every caption is five characters with no spaces, so it
                // matches only the five listed names exactly. Those boxes are hidden on every pass
                // and their Checked state is not set here.
                bool specialExclusion = "PGRME PGRMM GPBWC GPGLL GPVTG".Contains(cbx.Text);

                if (specialExclusion)
                {
                    cbx.Visible = false;
                }
                else
                {
                    // Standard and Extended show their fixed sets read-only; only Custom enables
                    // editing.
                    cbx.Checked = sentences.Contains(GetSentenceType(cbx));
                    cbx.Enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Collects every checked checkbox on the panel, hidden ones included, in panel order.
        /// </summary>
        private List<NmeaSentenceType> GetCheckedSentenceTypes()
        {
            return DrawnPanel.DrawnControls.OfType<iCheckBox>().Where<iCheckBox>(delegate(iCheckBox checkBox) 
            { 
                return checkBox.Checked; 
            }).Select<iCheckBox, NmeaSentenceType>(x => GetSentenceType(x)).ToList<NmeaSentenceType>();
        }

        protected override void _OnClosing()
        {
            // Writes the final working baud rate on every close, both OK and Cancel.
            if (NmeaOutputController.IsPropDevice)
            {
                CurrentState.Settings.PropDeviceNmeaOutBaudRate = _baudRate;
                CurrentState.Settings.Save();
            }

            base._OnClosing();
        }

    }	// class NmeaSentenceTypeSelectionForm
}
