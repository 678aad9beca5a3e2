using Server = lorriRo.Licensing.Server;
using global::System;
using global::System.IO;
using global::System.Globalization;

namespace lorriRo.Licensing
{
    /// <summary>
    /// Returns the current date and time used for licensing.
    /// </summary>
    internal class LicenseDate
    {
        /// <summary>
        /// The parsed value is cleared and set here, but GetNow and IsDateCustomized never read it,
        /// so changing it has no effect on the returned date.
        /// </summary>
        private static DateTime? s_CustomDate = null;  // Local date/time variable set only by simulator for testing.
        public static string UserDirectory = "./";

        public static Boolean IsDateCustomized
        {
            get
            {
                return false ;
            }
        }

        /// <summary>
        /// Always returns UTC time; the custom date is not applied.
        /// </summary>
        public static DateTime GetNow() { return (DateTime) Time.UtcNow; }

        private static string CustomDateFilePath { get { return lorriRo.Licensing.LicenseDate.UserDirectory + "license.date.txt"; } }

        /// <summary>
        /// Only Server simulator should call EVER!
        /// </summary>
        public static void ClearCustomDate()
        {
            // Only a non-server process keeps the custom date in a file, so only it deletes one.
            if (Server.IsThisTheServer == false)
            {
                if (File.Exists(CustomDateFilePath) == true) File.Delete(CustomDateFilePath);
            }

            s_CustomDate = null;
        }

        /// <summary>
        /// Only Server simulator should call EVER!
        /// </summary>
        public static void SetCustomDate(String datetext)
        {
            try
            {
                // The file is written only when the user directory exists, and the parse below
                // runs either way.
                if (Server.IsThisTheServer == false)
                {
                    if (Directory.Exists(lorriRo.Licensing.LicenseDate.UserDirectory))
                    {
                        Utilities.Streams.WriteAllText(CustomDateFilePath, datetext);
                    }
                }

                // A parse failure is swallowed and leaves the previous custom date in place, but a
                // failed file write skips the parse as well.
                s_CustomDate = DateTime.ParseExact(
                    datetext,
                    Subscription.DateFormatString,
                    CurrentState.DateTimeFormatter,
                    DateTimeStyles.None);
            }
            catch (Exception) { }
        }
    }
}
