/*
 * Collects small numeric, list and string helpers. The two-or-three-string LimitLengthWithDots
 * uses the private StringWithIndex type to sort the pieces by length and trim the longest with
 * ".." markers. It then puts the pieces back in their original order before a final cap.
 */
using System;
using System.Collections.Generic;
using static lorriRo.NavDB;
using lorriRo.Data;

namespace lorriRo
{
  ////////////////////////////////////////////////////////////////////////////
  public partial class Utilities
  {
    public static double Min3(double a, double b, double c)
    {
      return Math.Min(Math.Min(a, b), c);
    }

    public static int Min3(int a, int b, int c)
    {
      return Math.Min(Math.Min(a, b), c);
    }

    /// <summary>
    /// Maps into [0, Count) for values from -Count upward: Wrap(-1, 5) is 4 and Wrap(7, 5) is 2. A
    /// value below -Count, such as -7, still comes out negative (-2).
    /// </summary>
    public static int Wrap(int value, int Count)
    {
      if (value < 0)
      {
        return (value + Count) % Count;
      }
      else
        return (value % Count);
    }

    public static int DivCeiling(int total, int divisor)
    {
      // Example: 7 over 2 gives 4, and -7 over 2 gives -3.
      return (int)Math.Ceiling((double)total / divisor);
    }

    public static int DivFloor(int total, int divisor)
    {
      // Integer division truncates toward zero, so -7 over 2 gives -3, not -4.
      return total / divisor;
    }

    public static T LastElement<T>(IList<T> list)
    {
      if (list.Count == 0)
      {
        return default(T);
      }
      else
      {
        int lastIndex = list.Count - 1;
        return list[lastIndex];
      }
    }

    public static String RepeatChar(char ch, int count)
    {
      return new String(ch, count);
    }

    public static string RepeatString(string s, int count)
    {
      return string.Concat(System.Linq.Enumerable.Repeat(s, count));
    }

    public static List<string> SplitAtIndexes(string s, IEnumerable<int> indexes)
    {
      // Indexes must be ascending, and n indexes give n + 1 pieces. Example: "abcdef" with [2, 4]
      // gives "ab", "cd" and "ef".
      List<string> pieces = new List<string>();
      int prevIndex = 0;
      foreach (int i in indexes)
      {
        pieces.Add(s.Substring(prevIndex, i - prevIndex));
        prevIndex = i;
      }
      pieces.Add(s.Substring(prevIndex));
      return pieces;
    }

    /// <summary>
    /// Reads fixed-width fields separated by one skipped character. Example: "AB CDE" with [2, 3]
    /// gives "AB" and "CDE". Fields that start past the end come back empty. A field that runs past
    /// the end is logged and returns false, leaving results with only the fields before it.
    /// </summary>
    public static bool SplitByLengths(string s, IEnumerable<int> lengths, out List<string> results)
    {
      results = new List<string>();
      int start = 0;
      int sLen = s.Length;
      foreach (int len in lengths)
      {
        try
        {
          string split = start >= sLen ? "" : s.Substring(start, len);
          results.Add(split);
        }
        catch (Exception)
        {
          Log.ErrorLimited("Util.SplitByLengths() - invalid length spec for string: {0}", s);
          return false;
        }
        start += (len + 1);
      }
      return true;
    }

    public static string SafeSubString(string s, int startIndex, int length = 0)
    {
      // A length of 0 or less means "to the end". When the string is null or shorter than
      // startIndex + length, an error is logged and the whole string (or "") is returned.
      if (s == null || s.Length < (startIndex + length))
      {
        Log.CodingError("SafeSubString() - failed: {0}, {1}, {2}", startIndex, length, s);
        return s ?? "";
      }
      if (length <= 0)
        return s.Substring(startIndex);
      return s.Substring(startIndex, length);
    }

    public static string EndN(string s, int count, char pad = '0')
    {
      // Left-pads to count, then keeps the last count characters: ("7", 3) gives "007" and
      // ("12345", 3) gives "345".
      var padCount = count - s.Length;
      if (padCount > 0)
        s = new string(pad, padCount) + s;
      return s.Substring(s.Length - count);
    }

    public static string KeepUntil(string s, string match, bool includeMatch = false, bool lastMatch = false)
    {
      // For "a.b.c" and ".", the result is "a" by default, "a.b" with lastMatch, and "a." with
      // includeMatch. No match returns s.
      if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(match))
        return s;
      int i = lastMatch ? s.LastIndexOf(match) : s.IndexOf(match);
      if (i < 0)
        return s;
      if (includeMatch)
        i += match.Length;
      return s.Substring(0, i);
    }
    ////////////////////////////////////////////////////////////////////
    public static bool OnlyAlphanumeric(string s)
    {
      if (string.IsNullOrEmpty(s))
        return false;
      foreach (var ch in s)
      {
        // Accepts ASCII letters and digits only; other Unicode letters fail.
        if (ch <= 127 && Char.IsLetterOrDigit(ch))
          continue;
        return false;
      }
      return true;
    }

    ////////////////////////////////////////////////////////////////////
    public static string LimitLength(string s, int maxLength)
    {
      if (s.Length > maxLength)
        s = s.Substring(0, maxLength);
      return s;
    }

    ////////////////////////////////////////////////////////////////////
    public static string LimitLengthWithDots(this string s, int maxLength)
    {
      var dots = "..";
      // A longer string is cut so that the result, dots included, is exactly maxLength.
      if (s.Length > maxLength)
        s = s.Substring(0, maxLength - dots.Length) + dots;
      return s;
    }

    ////////////////////////////////////////////////////////////////////
    public static string LimitLengthWithDots(string s1, string s2, string separator, int maxLength, bool hasExtra, string s3 = null)
    {
      // Joins s1, s2 and the optional s3 with separator and fits the result into maxLength; when
      // hasExtra is set, separator plus ".." is appended. If the text is too long, the longest
      // piece is cut to the second longest's length plus dots. With three pieces still over
      // budget, the two longest are each cut to half of what the shortest leaves. Example:
      // "ABCDEFGH" and "XY" with a space and maxLength 8 give "AB.. XY".
      var truncateDots = "..";
      var truncateDotsLen = truncateDots.Length;

      var allText = s1 + separator + s2;
      var has3 = !string.IsNullOrEmpty(s3);
      if (has3)
        allText = allText + separator + s3;

      var extraText = hasExtra ? separator + truncateDots : "";
      var allWithExtraLen = allText + extraText;

      if (allWithExtraLen.Length <= maxLength)
        return allWithExtraLen;

      // Budget for the text alone, after removing the extra marker and the one or two separators.
      var textMaxLength = maxLength - extraText.Length - (has3 ? 2 : 1) * separator.Length;

      List<string> sList = new List<string>();
      List<StringWithIndex> swiList = new List<StringWithIndex>();

      sList.Add(s1);
      swiList.Add(new StringWithIndex(s1, 0));

      sList.Add(s2);
      swiList.Add(new StringWithIndex(s2, 1));

      if (has3)
      {
        sList.Add(s3);
        swiList.Add(new StringWithIndex(s3, 2));
      }

      swiList.Sort((a, b) => -a.S.Length.CompareTo(b.S.Length));

      swiList[0].ShortenToMatch(swiList[1], truncateDots);
      int totText = StringWithIndex.TotalTextLength(swiList);
      if (has3 && totText > textMaxLength)
      {
        int oneThird = (textMaxLength - swiList[2].Len) / 2;
        swiList[0].ShortenWithDots(oneThird, truncateDots);
        swiList[1].ShortenWithDots(oneThird, truncateDots);
      }

      sList = StringWithIndex.ReorderByIndices(swiList);
      string result = StringWithIndex.AsString(sList, separator);
      // A final hard cap applies in every case, because the trims above do not guarantee the
      // budget.
      var limitLengthWithDots = LimitLengthWithDots(result, maxLength - extraText.Length);
      return limitLengthWithDots + extraText;
    }

    ////////////////////////////////////////////////////////////////////
    public static void StartOrAppend(System.Text.StringBuilder sb, string s, string separator)
    {
      if (string.IsNullOrEmpty(s))
        return;
      if (sb.Length > 0)
        sb.Append(separator);
      sb.Append(s);
    }

    ////////////////////////////////////////////////////////////////////
    public static bool IsValidDate(DateTime date)
    {
      return date.Year > 1;
    }

    ////////////////////////////////////////////////////////////////////
    public static void IncrementCount<T>(Dictionary<T, int> countPerKey, T key)
    {
      int count;
      if (!countPerKey.TryGetValue(key, out count))
        countPerKey[key] = 1;
      else
        countPerKey[key] = count + 1;
    }

    ////////////////////////////////////////////////////////////////////
    public static int GetCount<T>(Dictionary<T, int> countPerKey, T key)
    {
      int count;
      if (!countPerKey.TryGetValue(key, out count))
        return 0;
      return count;
    }

    /// <summary>
    /// Pairs a piece with its original position, so the pieces can be sorted by length and restored
    /// to order afterwards.
    /// </summary>
    class StringWithIndex
    {
      public string S;
      public int Index;
      public int Len { get { return S.Length; } }

      public static int TotalTextLength(List<StringWithIndex> list)
      {
        int tot = 0;
        foreach (var swi in list)
        {
          tot += swi.Len;
        }
        return tot;
      }

      public static List<string> ReorderByIndices(List<StringWithIndex> srcList)
      {
        List<StringWithIndex> swiList = System.Linq.Enumerable.ToList(srcList);
        swiList.Sort((a, b) => a.Index.CompareTo(b.Index));
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(swiList, s => s.S));
      }

      public static string AsString(List<string> list, string separator)
      {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (var s in list)
        {
          if (sb.Length > 0)
            sb.Append(separator);
          sb.Append(s);
        }
        return sb.ToString();
      }

      public StringWithIndex(string s, int index)
      {
        this.S = s;
        this.Index = index;
      }

      public void ShortenWithDots(int maxTextLen, string dots)
      {
        // Existing dots are removed first so they are not doubled. The result is maxTextLen long,
        // dots included.
        if (Len > maxTextLen)
        {
          if (S.EndsWith(dots))
            S = S.Substring(0, Len - dots.Length);
          int shorter = maxTextLen - dots.Length;
          if (Len > shorter)
            S = S.Substring(0, shorter);
          S += dots;
        }
      }

      public void ShortenToMatch(StringWithIndex b, string dots)
      {
        // Cuts to b's length plus dots only when that actually shortens this piece.
        if (Len >= b.Len + dots.Length)
          S = S.Substring(0, b.Len) + dots;
      }
    }
  }
}
