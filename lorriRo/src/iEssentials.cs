/*
 * Wraps MAUI Essentials calls for email, browser and app launching, share sheets, clipboard
 * reading, file picking and the cache directory behind static methods. The email helpers chain
 * together: a message from NewEmailMessage gets attachments made by NewEmailAttachment through
 * AddAttachment, and is then passed to EmailComposeAsync. ShareText and ShareFile both go through
 * _Share, which uses the shared flag s_IsImportExportInProgress to drop a new share while one is
 * still open. Several methods are async void or post their work to the main thread, so callers get
 * no task to await.
 */
using System;
using System.Threading.Tasks;

namespace lorriRo
{
    /// <summary>
    /// Provides an abstraction for functions that require a MAUI Essentials implementation.
    /// </summary>
    public static class iEssentials
    {
        /// <summary>
        /// Set by _Share while a share sheet is open and cleared in its finally block;
        /// ShareFile_FlightTrail neither checks nor sets it.
        /// </summary>
        static bool s_IsImportExportInProgress;

        public static Microsoft.Maui.ApplicationModel.Communication.EmailMessage NewEmailMessage(string subject, string recipient, string text)
        {
            return new Microsoft.Maui.ApplicationModel.Communication.EmailMessage
            {
                Subject = subject,
                To = { recipient },
                Body = text
            };
        }

        public static Microsoft.Maui.ApplicationModel.Communication.EmailAttachment NewEmailAttachment(string text)
        {
            return new Microsoft.Maui.ApplicationModel.Communication.EmailAttachment(text);
        }

        public static void AddAttachment(Microsoft.Maui.ApplicationModel.Communication.EmailMessage email, Microsoft.Maui.ApplicationModel.Communication.EmailAttachment attachment)
        {
            email.Attachments.Add(attachment);
        }

        public static async Task EmailComposeAsync(Microsoft.Maui.ApplicationModel.Communication.EmailMessage email)
        {
            await Microsoft.Maui.ApplicationModel.Communication.Email.ComposeAsync(email);
        }

        public static async Task BrowserOpenAsync(string uriString)
        {
            // new Uri throws on a relative or malformed string before any browser opens.
            await Microsoft.Maui.ApplicationModel.Browser.OpenAsync(new Uri(uriString), Microsoft.Maui.ApplicationModel.BrowserLaunchMode.SystemPreferred);
        }

        public static async void ShareText(string text, string title, bool isURI)
        {
            var x = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareTextRequest { Title = title };
            // Only one of Uri or Text is filled, so a URI request hands the target a link rather
            // than plain text.
            if (isURI)
            {
                x.Uri = text;
            }
            else
            {
                x.Text = text;
            }

            await _Share(x);
        }

        public static async void ShareFile(string filepath, string title, string mimeType = null)
        {
            // The request runs later on the main thread after a 10 ms delay, so this method
            // returns before any share sheet appears.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(10);

                // A null mimeType falls back to text/plain; an explicit type passes through
                // unchanged.
                if(mimeType == null)
                {
                    mimeType = "text/plain";
                }
                var s = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(filepath, mimeType);
                await _Share(new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest(title, s));
            });
        }

        static async Task _Share(Microsoft.Maui.ApplicationModel.DataTransfer.ShareRequestBase request)
        {
            // A share arriving while another is in progress is dropped, not queued.
            if (s_IsImportExportInProgress)
            {
                return;
            }
            Log.Info("_Share: User Selects where to send the data.");
            try
            {
                s_IsImportExportInProgress = true;
                // Set before the share sheet opens, since the app then waits on the user and the
                // map should not treat that wait as a lockup until the next mouse-down.
                AviationMap.Instance.DoNotDetectLockup_UntilNextMouseDown = true;

                if(request is Microsoft.Maui.ApplicationModel.DataTransfer.ShareTextRequest x)
                {
                    await Microsoft.Maui.ApplicationModel.DataTransfer.Share.RequestAsync(x);
                    return;
                }

                if(request is Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest y)
                {
                    await Microsoft.Maui.ApplicationModel.DataTransfer.Share.RequestAsync(y);
                    return;
                }

                // Reached only for a request that is neither text nor file; finally still clears
                // the flag.
                Log.CodingError("_Share: Unrecognized request type.");
            }
            catch (Exception e)
            {
                Log.Error("FlightPlan._Share: failed: {0}", e);
            }
            finally
            {
                // Clearing here means a failed or thrown share still unblocks later shares.
                s_IsImportExportInProgress = false;
            }
        }

        public static async Task Clipboard_GetText(Action<string> callback)
        {
            var text = await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.GetTextAsync();
            // With a null callback the text is read and then discarded.
            callback?.Invoke(text);
        }

        public static async Task<(System.IO.Stream fileStream, string fileName)> FilePicker_Pick(string caption)
        {
            var result = await Microsoft.Maui.Storage.FilePicker.PickAsync(new Microsoft.Maui.Storage.PickOptions() { PickerTitle = caption });

            // A cancelled pick gives a null result, returned as (null, null), so callers must
            // check fileStream before use.
            if (result == null)
                return (null,null);
            else
            {
                // The opened stream passes to the caller, who owns it and must dispose it.
                var s = await result.OpenReadAsync();
                return (s,result.FileName);
            }
        }


        public static string FileSystem_CacheDir()
        {
            return Microsoft.Maui.Storage.FileSystem.CacheDirectory;
        }

        public static async void OpenFileInAnotherApp(string filepath, string caption)
        {
            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest(caption, new Microsoft.Maui.Storage.ReadOnlyFile(filepath)));
        }

        /// <summary>
        /// Unlike ShareFile, this shares at once without the in-progress guard, uses the file's own
        /// name as the title and needs an explicit mimeType; failures are logged, not thrown.
        /// </summary>
        public static async void ShareFile_FlightTrail(string filepath, string mimeType)
        {
            try
            {
                string filename = System.IO.Path.GetFileName(filepath);
                var s = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(filepath, mimeType);
                var r = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest(filename, s);
                Log.Info("ShareFile_FlightTrail: " + filepath);

                AviationMap.Instance.DoNotDetectLockup_UntilNextMouseDown = true;

                await Microsoft.Maui.ApplicationModel.DataTransfer.Share.RequestAsync(r);
            }
            catch (Exception x)
            {
                Log.Error("ShareFile_FlightTrail() - failed: {0}", x);
            }
        }


        public static void BeginInvokeOnMainThread(Action action)
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(action);
        }

        public static void Launcher_TryOpenAsync(string url, Action<bool> resultAction = null)
        {
            BeginInvokeOnMainThread(async () =>
            {
                var r = await Microsoft.Maui.ApplicationModel.Launcher.TryOpenAsync(url);
                // resultAction, if given, receives whether the launcher reported opening the URL.
                resultAction?.Invoke(r);
            });
        }
    }
}
