/*
 * Holds shared helpers of the Utilities class: the fixed en-US culture used by parsing, date text
 * and quarter-hour rounding, conversion of database values, tracked byte allocation, and substring
 * matching. Conversions signal failure with MinValue sentinels instead of exceptions. The two
 * IsPartialTextMatch overloads scan the record for the search text at each allowed offset and
 * report Exact only when the lengths are equal. MatchText keeps the highest result over several
 * records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using static lorriRo.NavDB;
using lorriRo.Data;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Core;
using System.Runtime.CompilerServices;

namespace lorriRo
{
  public static partial class Utilities
  {
    #region Constants

    /// <summary>
    /// useUserOverride is false, so user regional settings never change how numbers and dates are
    /// read.
    /// </summary>
    private static CultureInfo s_Culture = new CultureInfo("en-US", false);
    private static CultureInfo s_InvariantCulture = CultureInfo.InvariantCulture;

    private static long s_QuarterHourTicks = TimeSpan.FromMinutes(15).Ticks;
    private static long s_HalfQuarterHourTicks = 1 + TimeSpan.FromMinutes(7.5).Ticks; // round up a microsec so that we can do it with longs

    private static Time s_TimeOfLastUISleep = Time.FromSeconds(-100);
    private static Time s_TimeOfFirstUISleep = Time.FromSeconds(-100);
    private static int s_UISleepCount = 0;
    private static long s_UISleepMsecTotal = 0;

    #endregion

    #region Text and Data translation Routines
    ////////////////////////////////////////////////////////////////////////////

    public static string AsStringOrEmpty(this object ob)
    {
      return ob as string ?? "";
    }

    ////////////////////////////////////////////////////////////////////////////

    public static string GetDateTimeText(DateTime dateTime, bool includeDate = true)
    {
      // Produces 12-hour clock text, where hour 0 shows as 12am and hour 12 as 12pm. Example:
      // 13:05 on 4 March gives "1:05pm (Mar-04)", with the month name taken from the current
      // culture.
      int h = dateTime.Hour;
      string ampm = "am";
      string date = includeDate ? dateTime.ToString(" (MMM-dd)") : "";
      if (h >= 12)
      {
        if (h > 12)
          h -= 12;
        ampm = "pm";
      }
      else if (h == 0)
        h = 12;

      int m = dateTime.Minute;
      return h.ToString() + ":" + m.ToString("00") + ampm + date;
    }

    ////////////////////////////////////////////////////////////////////////////

    public static DateTime NoRoundDateTimeTo15Min(string reason, DateTime dt)
    {
      return dt;
    }

    // Round datetime to the nearest multiple of 15 minutes.
    public static DateTime RoundDateTimeTo15Min(string reason, DateTime dt)
    {
      // Adds half a quarter hour plus one tick, then divides. Example: 10:07:30 becomes 10:15 and
      // 10:07:29 becomes 10:00; because of the extra tick, the instant one tick before 10:07:30
      // also rounds up.
      long ticks15 = (dt.Ticks + s_HalfQuarterHourTicks) / s_QuarterHourTicks;
      long nticks = ticks15 * s_QuarterHourTicks;
      return new DateTime(nticks);
    }

    ////////////////////////////////////////////////////////////////////////////

    public static DateTime ParseDate(string str, CultureInfo culture = null)
    {
      if (culture == null)
        culture = s_Culture;
      try
      {
        // DateTime.MinValue marks failure. If ErrorLimited returns false, the failure is logged as
        // a warning instead.
        return DateTime.Parse(str, culture);
      }
      catch (Exception ex)
      {
        if (!Log.ErrorLimited("ParseDate() - failed: {0}, {1}", str, ex))
          Log.Warn("ParseDate() - failed: {0}, {1}", str, ex.Message);
        return DateTime.MinValue;
      }
    }

    ////////////////////////////////////////////////////////////////////////////

    public static DateTime ParseDateDB(object ob)
    {
      // Strings are parsed with the invariant culture and DateTime values pass through. Anything
      // else gives DateTime.MinValue.
      string s = ob as string;
      if (s != null)
        return Utilities.ParseDate(s, s_InvariantCulture);
      else if (ob is DateTime)
        return (DateTime)ob;
      return DateTime.MinValue;
    }

    ////////////////////////////////////////////////////////////////////////////

    public static int AsIntDB(this object ob)
    {
      // Int64 values are cast unchecked, keeping only the low 32 bits. Strings go through
      // int.TryParse. Other types, or text that does not parse, give int.MinValue.
      if (ob is Int32)
        return (Int32)ob;
      else if (ob is Int64)
        return (int)(Int64)ob;
      string s = ob as string;
      if (s == null)
        return int.MinValue;
      int i;
      if (!int.TryParse(s, out i))
      {
        if (!Log.ErrorLimited("ParseIntDB() - failed: {0}", s))
          Log.Warn("ParseIntDB() - failed: {0}, {1}", s);
        return int.MinValue;
      }
      return i;
    }

    ////////////////////////////////////////////////////////////////////////////

    public static void ThreadSleep(string reason, int delayMsec)
    {
      ThreadSleep(delayMsec);
    }

    ////////////////////////////////////////////////////////////////////////////

    public static void ThreadSleep(int delayMsec)
    {
      Thread.Sleep(delayMsec);
    }

    ////////////////////////////////////////////////////////////////////////////

    public static IntPtr AddToIntPtr(IntPtr ptr, int offset)
    {
      // Goes through Int64, so the sum is formed at 64-bit width.
      return (IntPtr)(ptr.ToInt64() + offset);
    }

    ////////////////////////////////////////////////////////////////////////////

    public static void SetCulture()
    {
      SetCulture(Thread.CurrentThread);
    }

    ////////////////////////////////////////////////////////////////////////////

    public static void SetCulture(Thread t)
    {
      // Sets both the formatting culture and the UI culture of t to s_Culture.
      t.CurrentCulture = s_Culture;
      t.CurrentUICulture = s_Culture;
    }

    #region ByteAllocations
    ////////////////////////////////////////////////////////////////////////////

    public static long TotalBytesAllocated;
    public static Dictionary<string, long> ByteAllocationsTable = new Dictionary<string, long>();

    /// <summary>
    /// byteCount is added to the total before allocating, so failed requests are counted too. A
    /// first failure is logged, a full garbage collection is forced and the allocation is tried
    /// once more. A second failure returns null, which callers must check.
    /// </summary>
    public static byte[] AllocateBytes(string reason, long byteCount)
    {
      TotalBytesAllocated += byteCount;

      byte[] buffer = null;
      try
      {
        buffer = new byte[byteCount];
      }
      catch (Exception ex)
      {
        Log.Warn("_AllocateBytes() - exception: {0}, {1}, {2}", byteCount, reason, ex);

        try
        {
          System.GC.Collect();
          buffer = new byte[byteCount];
        }
        catch (Exception ex2)
        {
          Log.ErrorLimited("_AllocateBytes() - 2nd try failed!: {0}", ex2);
          buffer = null;
        }
      }
      return buffer;
    }
    #endregion ByteAllocations

    #endregion

    #region Search
    ////////////////////////////////////////////////////////////////////////////

    public static Data.ResultMatchType MatchText(byte[] searchText, bool mustMatchBeginning, params StaticString[] recordTexts)
    {
      // Keeps the best result over all records, relying on ResultMatchType ordering None below
      // Partial below Exact. An Exact hit does not stop the loop.
      lorriRo.Data.ResultMatchType matchType = lorriRo.Data.ResultMatchType.None;
      foreach (var recordText in recordTexts)
      {
        // Find if the tag matches with this ndb
        lorriRo.Data.ResultMatchType t = Utilities.IsPartialTextMatch(searchText, recordText, mustMatchBeginning);
        if (t > matchType)
          matchType = t;
      }
      return matchType;
    }

    ////////////////////////////////////////////////////////////////////////////

    public static unsafe Data.ResultMatchType IsPartialTextMatch(byte[] searchText, StaticString recordText, bool mustMatchBeginning)
    {
      // Slides searchText along the record's bytes in the shared StaticString.CharBuffer, starting
      // at recordText.StartIndex and comparing bytes case-sensitively. The first offset that
      // matches decides the result: Exact if the lengths are equal, otherwise Partial.
      int lenDif = recordText.Length - searchText.Length;
      if (lenDif < 0)
        return lorriRo.Data.ResultMatchType.None; // can't be a match

      // When the match must be at the beginning, only offset 0 is tried.
      if (mustMatchBeginning)
        lenDif = 0;

      bool matched = false;

      byte* buffer = StaticString.CharBuffer;
      for (int s = 0; s <= lenDif; s++)
      {
        matched = true;
        int k = recordText.StartIndex + s;
        foreach (byte ch in searchText)
        {
          if (ch != buffer[k++])
          {
            matched = false;
            break;
          }
        }
        if (matched)
        {
          if (searchText.Length == recordText.Length)
            return lorriRo.Data.ResultMatchType.Exact;
          else
            return lorriRo.Data.ResultMatchType.Partial;
        }

      }
      return lorriRo.Data.ResultMatchType.None;
    }

    ////////////////////////////////////////////////////////////////////////////

    public static Data.ResultMatchType MatchText(string searchText, bool mustMatchBeginning, params string[] recordTexts)
    {
      lorriRo.Data.ResultMatchType matchType = lorriRo.Data.ResultMatchType.None;
      foreach (var recordText in recordTexts)
      {
        // Find if the tag matches with this ndb
        lorriRo.Data.ResultMatchType t = Utilities.IsPartialTextMatch(searchText, recordText, mustMatchBeginning);
        if (t > matchType)
          matchType = t;
      }
      return matchType;
    }

    ////////////////////////////////////////////////////////////////////////////

    public static Data.ResultMatchType IsPartialTextMatch(string searchText, string recordText, bool mustMatchBeginning)
    {
      // Same scan over the chars of a string. An empty searchText matches at offset 0, giving
      // Exact for an empty record and Partial otherwise.
      int lenDif = recordText.Length - searchText.Length;
      if (lenDif < 0)
        return lorriRo.Data.ResultMatchType.None; // can't be a match

      if (mustMatchBeginning)
        lenDif = 0;

      bool matched = false;

      for (int s = 0; s <= lenDif; s++)
      {
        int end = s + searchText.Length;
        matched = true;
        for (int i = s; i < end; i++)
        {
          char ch1 = searchText[i - s];
          char ch2 = recordText[i];
          if (ch1 != ch2)
          {
            matched = false;
            break;
          }
        }
        if (matched)
        {
          if (searchText.Length == recordText.Length)
            return lorriRo.Data.ResultMatchType.Exact;
          else
            return lorriRo.Data.ResultMatchType.Partial;
        }

      }
      return lorriRo.Data.ResultMatchType.None;
    }
    #endregion Search

    #region Misc
    ////////////////////////////////////////////////////////////////////////////

    public static void CheckArgumentNotNull(string argumentName, object arg)
    {
      if (arg == null)
      {
        throw new ArgumentNullException(argumentName);
      }
    }

    ////////////////////////////////////////////////////////////////////////////

    public static void DisposeOf(IDisposable obj)
    {
      if (obj != null)
        obj.Dispose();
    }

    ////////////////////////////////////////////////////////////////////////////

    public static void DeleteFile(string filename)
    {
      // A missing file is not an error. Exceptions from the check or the delete are logged and
      // swallowed.
      try
      {
        if (File.Exists(filename))
          File.Delete(filename);
      }
      catch (Exception ex)
      {
        Log.Exceptions.Log("MiscUtils:DeleteFile", ex);
      }
    }

    ////////////////////////////////////////////////////////////////////////////

    public static string ReadTextFile(string filename)
    {
      return File.ReadAllText(filename);
    }

    ////////////////////////////////////////////////////////////////////////////

    [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
    public static int SetFlag(int flags, int flag, bool value)
    {
      // Example: flags 0b0101 with flag 0b0100 and value false gives 0b0001.
      if (value)
        flags |= flag;
      else
        flags &= ~flag;
      return flags;
    }
    #endregion Misc
  }
}
