/*
 * Keeps six opacity presets, a day and a night one for each of three map mode groups, and picks
 * one from the mode and the night flag. Each preset packs its three opacity values and three
 * color-inversion flags into one pipe-separated Settings string. That string is the only member
 * XML serialization writes, and setting it parses the fields back.
 */
using System;
using System.Data.Common;
using static lorriRo.Utilities;

namespace lorriRo.Application
{
    public class OpacitySettings
    {
        /// <summary>
        /// VFR and Custom share the VFR pair, modes IsIfrModeType accepts get the IFR pair, and all
        /// others fall through to Vector; CurrentState.IsNightMode then picks night or day.
        /// </summary>
        public OpacitySettingsForMode GetSettings(AviationMap.ModeType mt)
        {
            if (mt == AviationMap.ModeType.VFR || mt == AviationMap.ModeType.Custom)
            {
                return CurrentState.IsNightMode ? VFR_Night : VFR_Day;
            }

            if (AviationMap.IsIfrModeType(mt))
            {
                return CurrentState.IsNightMode ? IFR_Night : IFR_Day;
            }

            return CurrentState.IsNightMode ? Vector_Night : Vector_Day;
        }

        public OpacitySettingsForMode VFR_Day = new OpacitySettingsForMode("50|100|100|False|False|False");
        /// <summary>
        /// Night differs from day only in the fourth and fifth fields, so plates and non-geo plates
        /// are inverted at night while diagrams are not.
        /// </summary>
        public OpacitySettingsForMode VFR_Night = new OpacitySettingsForMode("50|100|100|True|True|False");

        public OpacitySettingsForMode Vector_Day = new OpacitySettingsForMode("50|100|100|False|False|False");
        public OpacitySettingsForMode Vector_Night = new OpacitySettingsForMode("50|100|100|True|True|False");

        public OpacitySettingsForMode IFR_Day = new OpacitySettingsForMode("50|100|100|False|False|False");
        public OpacitySettingsForMode IFR_Night = new OpacitySettingsForMode("50|100|100|True|True|False");

        public class OpacitySettingsForMode
        {
            [System.Xml.Serialization.XmlIgnore]
            public bool NonGeoPlateColorsInverted;

            [System.Xml.Serialization.XmlIgnore]
            public int NexradOpacity = 50;

            [System.Xml.Serialization.XmlIgnore]
            public int PlateOpacity = 70;

            [System.Xml.Serialization.XmlIgnore]
            public int DiagramOpacity = 70;

            [System.Xml.Serialization.XmlIgnore]
            public bool PlateColorsInverted = true;

            [System.Xml.Serialization.XmlIgnore]
            public bool DiagramColorsInverted = true;


            /// <summary>
            /// XmlSerializer needs this constructor; the field defaults hold until Settings is set.
            /// </summary>
            public OpacitySettingsForMode() { }

            public OpacitySettingsForMode(string settings) { Settings = settings; }

            [System.Xml.Serialization.XmlAttribute]
            public string Settings
            {
                // Field order is Nexrad, plate and diagram opacity, then plate, non-geo plate and
                // diagram inversion, so "50|100|100|True|True|False" gives Nexrad 50 and inverts
                // plates only.
                get => $"{NexradOpacity}|{PlateOpacity}|{DiagramOpacity}|{PlateColorsInverted}|{NonGeoPlateColorsInverted}|{DiagramColorsInverted}";

                set
                {
                    // Bad input is logged, not thrown; fields parsed before the failing part keep
                    // their new values.
                    try
                    {
                        var parts = value.Split('|');
                        NexradOpacity = int.Parse(parts[0]);
                        PlateOpacity = int.Parse(parts[1]);
                        DiagramOpacity = int.Parse(parts[2]);
                        PlateColorsInverted = bool.Parse(parts[3]);
                        NonGeoPlateColorsInverted = bool.Parse(parts[4]);
                        DiagramColorsInverted = bool.Parse(parts[5]);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"OpacitySettings.Set() failed: {value}, {ex.Message}");
                    }
                }
            }
        }

        public static OpacitySettings CreateDefault()
        {
            return new OpacitySettings() { };
        }
    }
}
