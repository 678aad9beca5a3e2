/*
 * Opens a web browser on http or https addresses, with an optional limit on how often it opens. It
 * also formats bytes as hex text and lazily enumerates the files or subfolders of a DirectoryInfo.
 * The enumerators yield nothing for a null or missing folder instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using static lorriRo.NavDB;
using lorriRo.Data;
using System.Linq;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using System.Runtime.CompilerServices;
using System.Text;


namespace lorriRo
{
  /// <summary>
  /// Utilities.Numeric
  /// </summary>
  public partial class Utilities
  {
    public static bool OpenWebBrowser(string url, bool limitFrequency = false)
    {
      // When limited, the browser opens at most once every 10 seconds; every call resets the
      // window.
      if (limitFrequency)
      {
        if (lorriRo.Time.ApplicationTime < s_EarliestTimeToOpenWebBrowser)
          return false;
      }
      // The next allowed time is stamped before the URL is checked, so a call whose URL is then
      // rejected still holds back the next limited call.
      s_EarliestTimeToOpenWebBrowser = lorriRo.Time.ApplicationTime + lorriRo.Time.FromSeconds(10);
      url = SanitizeURL(url);
      if (url == null)
        return false;
      // The browser program is started by name, with the cleaned URL passed as its argument.
      System.Diagnostics.Process.Start("iExplore.exe", url);
      return true;
    }
    /// <summary>
    /// Starts at zero, so the first limited call always gets through.
    /// </summary>
    private static Time s_EarliestTimeToOpenWebBrowser = Time.Zero;

    static string SanitizeURL(string urlString)
    {
      // Relative or malformed URLs throw UriFormatException, which is not caught.
      Uri uri = new Uri(urlString, UriKind.Absolute);

      // Only http and https go through; other schemes return null.
      if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
      {
        // AbsoluteUri gives the escaped, canonical form of the address passed to the browser.
        return uri.AbsoluteUri;
      }
      return null;
    }

    #region Binary, Hex Utility Functions
    ////////////////////////////////////////////////////////////////////////////

    public static string BytesToHexString(byte[] bytes)
    {
      // Each byte becomes two hex digits and a space, so the result ends with a space.
      StringBuilder sb = new StringBuilder(bytes.Length * 2);
      foreach (byte b in bytes)
      {
        // Lowercase with a leading zero: byte 10 becomes "0a".
        sb.AppendFormat("{0:x2}", b);
        sb.Append(" ");
      }
      return sb.ToString();
    }

    #endregion
    ////////////////////////////////////////////////////////////////////////////

    public static System.Collections.Generic.IEnumerable<System.IO.FileInfo> EnumerateFiles(System.IO.DirectoryInfo di, string pattern)
    {
      if (di != null && di.Exists)
      {
        // These enumerators are iterators, so the Exists check and GetFiles run only when
        // enumeration starts, not at the call. The whole array is then read at once.
        var files = di.GetFiles(pattern);
        foreach (var file in files)
          yield return file;
      }
    }

    ////////////////////////////////////////////////////////////////////////////

    public static System.Collections.Generic.IEnumerable<System.IO.FileInfo> EnumerateFiles(System.IO.DirectoryInfo di)
    {
      if (di != null && di.Exists)
      {
        var files = di.GetFiles();
        foreach (var file in files)
          yield return file;
      }
    }

    ////////////////////////////////////////////////////////////////////////////

    public static System.Collections.Generic.IEnumerable<System.IO.DirectoryInfo> EnumerateDirectories(System.IO.DirectoryInfo di)
    {
      if (di != null && di.Exists)
      {
        var dirs = di.GetDirectories();
        foreach (var dir in dirs)
          yield return dir;
      }
    }

    ////////////////////////////////////////////////////////////////////////////
  }
}
