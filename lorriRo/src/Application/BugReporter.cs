/*
 * Builds a bug report email from the in-memory log, device details and an optional reason, can
 * attach an earlier log file, and passes everything to Emailer. _PrepBugReport assembles the
 * subject, recipient and body. When logs are requested, it first calls _PrepAttachments, which
 * picks a default log file by creation time and may let the user choose another. An error during
 * attachment selection becomes a text prefix at the top of the body instead of stopping the
 * report. A failed email launch is shown to the user in a modal box.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Application
{
  public class BugReporter
	{
		#region Static Methods: SendBugReport

		/// <summary>
		/// Send a Bug Report via EMail.
		/// </summary>
		/// <param name="includeLogs">Should the Bug report include the iFly logs?</param>
		/// <param name="reason">Text to prefix the bug report with</param>
		public static void SendBugReport(bool includeLogs, string reason)
		{
			try
			{
				// _TellUser_EmailFailed is passed as the callback that runs if the email cannot be
				// composed.
				_PrepBugReport(includeLogs, reason, out var BugReportSubject, out var recipient, out var BugReportText, out var logfilesToAttach);
				Emailer.SendEmail(BugReportSubject, recipient, BugReportText, logfilesToAttach, _TellUser_EmailFailed);
			}
			catch (Exception ex)
			{
				Log.Error("SendBugReport() - failed with exception: {0}", ex);
			}
		}

		/// <summary>
		/// The reason text from Emailer is appended directly to the fixed message.
		/// </summary>
		private static void _TellUser_EmailFailed(string reasonStr)
		{
			iMessageBox.ShowModal(null, "iFly failed to send via email." + reasonStr, "Email of Bug Report failed", iMessageBox.Buttons.OK);
		}

		/// <summary>
		/// Compose the logfiles and any other Bug Report informtion
		/// </summary>
		private static void _PrepBugReport(bool includeLogs, string reason, out string subject, out string recipient, out string text, out List<string> logfilesToAttach )
		{
			subject = "Bug Report: iFly EFB (" + Licensing.DeviceInfo.LocalPlatform.DisplayID + ")";
			recipient = "log@bugreports.example";
			var deviceInfo = Emailer.GetDeviceInfo();
			var screenSize = Constants.ActualScreenWidth + " x " + Constants.ActualScreenHeight;
			string prefix = "";
			string nextMostRecentLogfileName = "";

			// Stays null when logs are not requested, and Emailer then adds no attachments.
			logfilesToAttach = null;
			if (includeLogs)
				_PrepAttachments(ref prefix, ref nextMostRecentLogfileName, out logfilesToAttach);

			text = "_noText_";
			try
			{
				string logStr = Log.LogBuffer.ToString();
				text =
					prefix +
					"Current Log:\n" +
					logStr + "\n\n" +
					"================================================================================================================\n\n" +
					(!string.IsNullOrEmpty(reason) ? "Reason = " + reason + "\n" :"") +
					"Device = " + deviceInfo + "\n" +
					"Screen Size = " + screenSize + "\n\n" +
					"Please describe the problem and how to reproduce it:\n\n";


			}
			catch (Exception ex)
			{
				// The fallback body keeps any attachment-error prefix, so both failures reach the
				// report.
				text = prefix + "Failed to read Current Log for Bug Report: " + ex + "\r\n\r\n";
			}
		}


		/// <summary>
		/// Die Log Files anhaengen
		/// </summary>
		static void _PrepAttachments(ref string prefix, ref string nextMostRecentLogfileName, out List<string> logfilesToAttach)
		{
			logfilesToAttach = new List<string>(3);
			try
			{
				var logfiles = System.IO.Directory.GetFiles(Log.LogFolderPath, "log_*");
				// At least two files are needed, because the newest is treated as the current run
				// and skipped.
				if (logfiles.Length >= 2)
				{
					var list = new List<string>(logfiles);
					list.Sort();

					// find the most recent, skipping over the first one because that's the current run
					for (var i = 0; i < 1; i++)
					{
						System.IO.FileInfo FI = null;
						var fileToIgnore = "";
						// must have at least two to have at least one to ignore
						if (list.Count < 2)
							break;

            // Each file with a later creation time pushes the previous front-runner into
            // nextMostRecentLogfileName. Example: files created at times 1, 2, 3 in list order end
            // with the time-3 file as newest and the time-2 file chosen. If the newest file comes
            // first in the sorted list, the name stays empty and nothing is attached.
            foreach (var fileName in list)
						{
							var FI2 = new System.IO.FileInfo(fileName);
							if (FI == null || FI2.CreationTime > FI.CreationTime)
							{
								nextMostRecentLogfileName = fileToIgnore;
								FI = FI2;
								fileToIgnore = fileName;
							}
						}

						if (string.IsNullOrEmpty(nextMostRecentLogfileName))
							break;

						list.Remove(nextMostRecentLogfileName);
						logfilesToAttach.Add(nextMostRecentLogfileName);
					}
				}

				// The choice dialog appears only when a default file was found.
				if (logfilesToAttach.Count > 0)
				{
					iMessageBox.HighlightButtonIndex = 1;
					if (iMessageBox.ShowModal(null, "Do you want to select which log file to send along with this bug report?  Else tap 'Use Default' to send us the logfile for the previous run of iFly will be attached to the email.", "Bug Report - Select Log File", iMessageBox.Buttons.YesNo, "Select Log", "Use Default") == iDialogResult.Yes)
					{
						// The picker receives the default file name. An empty result returns with
						// the default still in the list, so cancelling sends the default.
						var fileNameSelected = UI.Instance.SelectLogFileForBugReport(nextMostRecentLogfileName);
						if (string.IsNullOrEmpty(fileNameSelected))
							return; // cancelled logfile selection
            if (!string.IsNullOrEmpty(fileNameSelected))
            {
              logfilesToAttach.Clear();
              logfilesToAttach.Add(fileNameSelected);
            }
					}
				}
			}
			catch (Exception ex)
			{
				// Files already added stay in the list, and this error text becomes the body
				// prefix.
				prefix = "Failed to attach Logs to BugReport: " + ex + "\r\n\r\n";
			}
		}
		#endregion
	}
}
