/*
 * Opens a URL in the device browser through iEssentials, logging any failure and showing the user
 * a modal error box.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace lorriRo.Application
{
  public class iBrowser
  {
    public static async Task OpenBrowser(string uriString)
    {
      try
      {
        await iEssentials.BrowserOpenAsync(uriString);
      }
      catch (Exception ex)
      {
        Log.Error("OpenBrowser ex: {0}", ex);
        iMessageBox.ShowModal(null, "Failed to open URL in browser.", "Browser Error");
      }
    }
  }
}
