/*
 * Loads the bitmaps that show an alert's status and keeps the form's buttons in step with night
 * mode. Initialize fills the new and acknowledged icon arrays through _LoadStatusIcons and also
 * loads the stale icon. The static constructor subscribes to night-mode changes, which re-run
 * _UpdateButtons on the open instance.
 */
using System;
using System.Drawing;
using lorriRo.Adsb.Messages;
using lorriRo.Alerting;
using lorriRo.Controls;

namespace lorriRo.Forms
{
    partial class AlertsForm
    {
        private static Bitmap[] _newIcons;
        private static Bitmap[] _acknowledgedIcons;
        private static Bitmap _staleIcon;
        private static string[] _statusColorCodes = new string[] { "Blue", "Yellow", "Orange", "Red", "Purple" };

        private static void CurrentState_IsNightModeChanged()
        {
            if (ActiveInstance != null)
                ActiveInstance._UpdateButtons();
        }

        static AlertsForm()
        {
            CurrentState.IsNightModeChanged += CurrentState_IsNightModeChanged;
        }
        /// <summary>
        /// Returns the status icons, indexed by alert severity.
        /// </summary>
        private static Bitmap[] _LoadStatusIcons(bool isAcknowledged)
        {
            // _UpdateButtons indexes this array by (byte)Severity, alongside its five background
            // colors, so slots 0 and 1 share the Info image and slots 3 and 4 share the Urgent
            // image.
            return new Bitmap[]
            {
                _LoadImage(AlertSeverity.Info, isAcknowledged),
                _LoadImage(AlertSeverity.Info, isAcknowledged),
                _LoadImage(AlertSeverity.Warning, isAcknowledged),
                _LoadImage(AlertSeverity.Urgent, isAcknowledged),
                _LoadImage(AlertSeverity.Urgent, isAcknowledged)
            };
        }

        private static Bitmap _LoadImage(AlertSeverity severity, bool isAcknowledged)
        {
            string group = (isAcknowledged) ? "Ack" : "New";

            return _LoadImage(severity.ToString() + "-" + group);
        }

        private static Bitmap _LoadImage(string name)
        {
            // For example, Warning and unacknowledged gives ImagesDir + "AlertWarning-New.png".
            string path = Constants.ImagesDir + "Alert" + name + ".png";
            try
            {
                return Bitmaps.LoadFromFile(path);
            }
            catch(Exception ex)
            {
                Log.Error("AlertsForm._LoadImage({0}) - failed with exception: {1}, {2}", name, path, ex);

                // A failed load is logged and replaced with a 42x42 bitmap built from the name
                // rather than throwing.
                return Bitmaps.Create(name, 42, 42);
            }
        }
    }
}
