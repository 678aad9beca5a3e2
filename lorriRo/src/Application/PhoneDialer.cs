/*
 * Opens the device dialer with the given number filled in, using a tel: URI and an ActionDial
 * intent. The intent is started on the UI thread, and only when a UI instance exists. Any
 * exception is logged rather than thrown.
 */
using System;
using Android.Content;
using Android.Net;

namespace lorriRo.Application
{
  public class PhoneDialer
  {
    public static void DialPhone(string phoneNumber)
    {
      try 
      {
        var uri = Android.Net.Uri.Parse("tel:" + phoneNumber);
        var dial = new Intent(Intent.ActionDial, uri);
        if (UI.Instance != null)
          UI.InvokeFromUI("DialPhone", () => ((Context)CurrentState.App.MainContext).StartActivity(dial));
      }
      catch (Exception ex) {
        Log.Error("DialPhone() - failed with exception: {0}, {1}", phoneNumber, ex);
      }
    }
  }

}
