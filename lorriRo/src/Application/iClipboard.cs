/*
 * Reads the clipboard text on the next platform tick and hands it to the callback.
 */
using System;

using Android.Content;
using Android.Text;

using ClipboardManager = Android.Content.ClipboardManager;

namespace lorriRo.Application
{
  public class iClipboard
    {
    public static void GetText(Action<string> callback)
    {
      try
      {
        // The catch covers only the scheduling; a failure inside the deferred read is not caught
        // here.
        Platform.Instance.ExecuteOnNextTick(async () =>
        {
          await iEssentials.Clipboard_GetText(callback);
        });
      }
      catch (Exception ex)
      {
        Log.Error("GetText ex: {0}", ex);
        iMessageBox.ShowModal(null, "Failed to access device's clipboard.", "Paste from clipboard");
      }
    }
  }
}
