using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Diagnostics.CodeAnalysis;

using Utilities = lorriRo.Utilities;

#if MOBILE
using SkiaSharp;
#else
using System.Web;
#endif

namespace lorriRo.Updating
{
    //==========================================================
    internal class TextUtility
    {
        public const string NewLine = "\r\n";

        /// <summary>
        /// Read first line only
        /// </summary>
        /// <returns></returns>
        public static string ReadFirstLine(string filePath)
        {
            using (StreamReader sr = File.OpenText(filePath))
            {
                return sr.ReadLine();                
            }
        }

        //
        //==============================================================================================
        public static string DateStringForMetadata(DateTime date)
        {
            return date.ToString(DefaultDateInFileFormat, CurrentState.DateTimeFormatter);
        }
        //
        public static string[]  StartDateMetadataLabels     = new string[] { "StartDate", "start" };
        //
        public static bool ParseStartDateFromMetadataFile(string filePath, out DateTime date)
        {
            return ParseFromMetadataFile(filePath, ParseDate, out date, StartDateMetadataLabels);
        }

        //
        public static string[] ExpireDateMetadataLabels     = new string[] { "ExpireDate", "end" };
        //
        public static bool ParseExpireDateFromMetadataFile(string filePath, out DateTime date)
        {
            return ParseFromMetadataFile(filePath, ParseDate, out date, ExpireDateMetadataLabels);
        }

        //
        public static bool ParseFromMetadataFile<T>(string filePath, Func<string, T> parser, out T value, params string[] labelOptions)
        {
            string  content = ReadTextFile(filePath);

            //
            int     index   = -1;
            string  foundLabel   = String.Empty;

            //
            foreach (string label in labelOptions)
            {
                index   = content.IndexOf(label, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    foundLabel  = label;
                    break;
                }
            }

            //
            if (index >= 0)
            {
                int     vIndex              = content.IndexOf(NewLine, index + 1);
                if (vIndex > 0)
                {
                    int     labelCount      = foundLabel.Length;
                    if (foundLabel[labelCount - 1] != LabelValueDelimiter)
                        ++labelCount;

                    string      valueString     = content.Substring(
                                                    index + labelCount,
                                                    vIndex - index - labelCount);
                    //
                    try
                    {
                        value       = parser(valueString);
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            //
            value   = default(T);
            return false;
        }
        //
        public static char      LabelValueDelimiter     = ':';
        public static string    DefaultDateInFileFormat = "M/d/yy";

        //
        //==============================================================================================
        public static string ReadTextFile(string filename)
        {
            string retValue = null;

            FileInfo fileInfo = new FileInfo(filename);
            FileStream file = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            try
            {
                int length = Convert.ToInt32(file.Length);
                byte[] text = new byte[length + 1];
                file.Read(text, 0, length);
                retValue = System.Text.Encoding.ASCII.GetString(text, 0, length);
            }
            finally
            {
                file.Close();
            }
            return retValue;
        }

        //
        //==============================================================================================
        public static string[] ReadTextFileLines(string filename)
        {
            string textAll = ReadTextFile(filename);
            //
            if (textAll.IndexOf(NewLine, 0) > 0)
            {return textAll.Replace("\n", "").Split("\r".ToCharArray());}
            if (textAll.IndexOf("\n", 0) > 0)
            {return textAll.Split("\n".ToCharArray());}
            //
            return textAll.Split("\r".ToCharArray());
        }

        #region Parse - specific types
        //
        // Parse - specific types
        //
        public static DateTime ParseDate(string value)
        {
            return DateTime.Parse(value, CurrentState.Culture);
        }

        #endregion
    }

    //
    //============================================================================================
    // Update Manager..
    //
    internal class UpdateManager
    {
        //
        public readonly     string          Name;
        internal            Updater         Updater;
        public readonly static UpdateManager            Instance = new UpdateManager("Data");
        private             Thread                      _thread = null;
        public              bool                        IsDownloadingNow { get; private set; }
        private             bool                        _isDone = true;
        public              List<UpdateRequest>         NextRequests = new List<UpdateRequest>();
    
        //
        public class   UpdateRequest
        {
            public int                      Retries;
            public bool                     IncludePreview;
            public bool?                    IsRegional;
            public Manifest.OptionMode?     Mode;

            //
            public UpdateRequest(int retries, bool includePreview, bool? isRegional, Manifest.OptionMode?  mode)
            {
               Retries          = retries;
               IncludePreview   = includePreview;
               IsRegional       = isRegional;
               Mode             = mode;
            }
        }

        //
        private UpdateManager(string name)
        {
            Name = name;
            Updater = new Updater(Name, this);
        }

        //
        public void OnDoneUpdating()
        {
            IsDownloadingNow = false;
            _isDone = true;

            //
            CurrentState.App.Banner.DownloadMsg = null;
        }

        //
        private void _ThreadLoop()
        {
            // Loop thru each request...
            try
            {
                while (!_isDone)
                {
                    if (NextRequests.Count == 0)
                    {
                        Utilities.ThreadSleep(200);
                        
                        //
                        if (CurrentState.App.IsShuttingDown)
                            return;

                        //
                        continue;
                    }

                    //
                    IsDownloadingNow = true;
                
                    //
                    UpdateRequest   request = null;
                    lock (NextRequests)
                    {
                        request = NextRequests[0];
                        NextRequests.RemoveAt(0);
                    }

                    //
                    Updater.UpdateFromInternet(request.Retries, request.IncludePreview, request.IsRegional, request.Mode);
                    IsDownloadingNow = false;
                    if (request.Mode == Manifest.OptionMode.Mandatory)
                    { 
                        Updater.IsDownloadingMandatoryDataNow    = false;
                        //
                        if (CurrentState.App.IsFirstWeatherUpdate)
                        {
                            CurrentState.App.ConductWeatherUpdate_Now("MandatoryDLDone");
                        }
                    }
                }
            }
            catch (Exception e)
            { 
                _isDone = true;
                Log.Error("UpdateMgr.ThreadLoop() - exception: {0}", e);
            }
            finally
            { IsDownloadingNow = false; }
        }

        //
        public void SubmitDownloadRequest(int retries, bool includePreview, bool? isRegional, Manifest.OptionMode?  mode)
        {
            UpdateRequest   request = new UpdateRequest(
                retries, 
                includePreview,
                isRegional,
                mode
            );
        
            //
            lock (NextRequests)
                NextRequests.Add(request);

            //
            if (_isDone)
            {
                _isDone         = false;
                // create a thread to run.
                _thread  = new Thread(_ThreadLoop);
                _thread.Start();
            }
        }
    }
}
