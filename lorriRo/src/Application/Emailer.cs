/*
 * Describes the Android device and sends email through the platform's email composer. SendEmail
 * moves onto the UI thread, which starts _SendEmail without awaiting it. Callers therefore return
 * before the composer opens and learn of a failure only through the callback.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Microsoft.Maui.ApplicationModel.Communication;
using Environment = Android.OS.Environment;

namespace lorriRo.Application
{
  public class Emailer
	{
		public static string GetDeviceInfo()
		{
			// The result has the shape "Brand - Model (Device-Display, Mfr=..., Prod=...,
			// OS=release)".
			return Build.Brand	+ " - " + Build.Model +
					" ("+ Build.Device + "-" + Build.Display +
					", Mfr=" + Build.Manufacturer +
					", Prod=" + Build.Product +
					", OS=" + Build.VERSION.Release + ")";
		}

	
		public static void SendEmail(string subject, string recipient, string text, System.Collections.Generic.List<string> logfilesToAttach, Action<string> failedCallback)
		{
			// The string labels this work item for UI.InvokeFromUI.
			UI.InvokeFromUI("BugReport.SendMail", () => _2SendEmail(subject, recipient, text, logfilesToAttach, failedCallback));
		}

		private static void _2SendEmail(string subject, string recipient, string text, System.Collections.Generic.List<string> logfilesToAttach, Action<string> failedCallback)
    {
      // The returned Task is not awaited, so exceptions must be caught inside _SendEmail.
      _SendEmail(subject, recipient, text, logfilesToAttach, failedCallback);
		}

		public static async Task _SendEmail(string subject, string recipient, string text, System.Collections.Generic.List<string> logfilesToAttach, Action<string> failedCallback)
		{
			try
			{
				EmailMessage email = iEssentials.NewEmailMessage(subject, recipient, text);
				if (logfilesToAttach != null)
				{
					foreach (string logfileName in logfilesToAttach)
					{
						var emailAttachment = iEssentials.NewEmailAttachment(logfileName);
            iEssentials.AddAttachment(email, emailAttachment);
					}
				}

				// Both map flags are set before the composer takes over; they depend on the next
				// mouse-down, with the tag "EmailLaunched".
				AviationMap.Instance.DoNotDetectLockup_UntilNextMouseDown = true;
				AviationMap.Instance.EnableRenderingOnNextMouseDown = "EmailLaunched";
				await iEssentials.EmailComposeAsync(email);
			}
			catch (Exception ex)
			{
				Log.Error("SendEmail() - failed with exception: {0}", ex);
				// A null callback is allowed, and the failure is then only logged.
				failedCallback?.Invoke("Email send failed");
			}
		}
	}
}
