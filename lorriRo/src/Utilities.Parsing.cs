/*
 * Provides lenient parsers that report success as a bool and write the value through ref, plus
 * lookups of name or name=value switches on the command line. Number and date text is read with
 * the en-US culture field s_Culture, while ParseDoubleDB uses the invariant culture. TryParse with
 * decimals and the decimal overload both delegate to the double parser.
 */
using System;
using System.Globalization;
using static lorriRo.NavDB;
using ICSharpCode.SharpZipLib.Core;

namespace lorriRo
{
  public partial class Utilities
  {
    ////////////////////////////////////////////////////////////////////////
    public static bool TryParse(string value, ref bool result)
    {
      if (string.IsNullOrEmpty(value))
      {
        result = false;
        return false;
      }
      try
      {
        // Only four- or five-character text reaches bool.Parse, which accepts true or false in any
        // case. Other lengths return false and leave result as it was.
        if (value.Length > 5 || value.Length < 4)
          return false;
        result = bool.Parse(value);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
    ////////////////////////////////////////////////////////////////////////
    /// <summary> Data.TryParse() looks for a range of data in an int using Metar supported criteria.</summary>
    public static bool TryParse(string value, ref int result)
    {
      // Works for values from "1000" to "123 
      if (string.IsNullOrEmpty(value))
      {
        result = 0;
        return false;
      }
      try
      {
        // Text is cut at the first space, or if there is none, at the first apostrophe: "123 ft"
        // gives 123 and "12'" gives 12. If nothing precedes the cut, true is returned with result
        // unchanged.
        int d = value.IndexOf(' ');
        if (d < 0)
          d = value.IndexOf('\'');
        if (d >= 0)
          value = value.Substring(0, d);
        if (value.Length > 0)
          result = int.Parse(value);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    ////////////////////////////////////////////////////////////////////////
    /// <summary> Data.TryParse() looks for a range of data in an int using Metar supported criteria.</summary>
    public static bool TryParse(string value, ref long result)
    {
      // Works for values from "1000" to "123 
      if (string.IsNullOrEmpty(value))
      {
        result = 0;
        return false;
      }
      try
      {
        // Same cutting rules as the int overload.
        int d = value.IndexOf(' ');
        if (d < 0)
          d = value.IndexOf('\'');
        if (d >= 0)
          value = value.Substring(0, d);
        if (value.Length > 0)
          result = long.Parse(value);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    ////////////////////////////////////////////////////////////////////
    public static string GetArgValue(string argName, string defaultValue)
    {
      string value;
      if (GetArgIndex(argName, out value) >= 0)
        return value;
      return defaultValue;
    }

    ////////////////////////////////////////////////////////////////////
    public static string GetArgValue(string argName)
    {
      return GetArgValue(argName, null);
    }

    ////////////////////////////////////////////////////////////////////
    public static int GetArgIndex(string argName)
    {
      string value;
      return GetArgIndex(Environment.GetCommandLineArgs(), argName, out value);
    }

    ////////////////////////////////////////////////////////////////////
    public static int GetArgIndex(string argName, out string value)
    {
      return GetArgIndex(Environment.GetCommandLineArgs(), argName, out value);
    }

    ////////////////////////////////////////////////////////////////////
    public static int GetArgIndex(string[] args, string argName, out string value)
    {
      // Matching ignores case and surrounding spaces. A bare name gives value "true", and
      // name=value gives the text after the first '=' in its original case. The returned index is
      // the position in args, and the first match wins. No match gives -1 and an empty value.
      int index = -1;
      value = "";
      argName = argName.ToLower();
      if (args.Length >= 0)
      {
        string prefix = argName + "=";
        foreach (string fullArg in args)
        {
          index++;
          string argValue = fullArg.ToLower().Trim();
          if (argValue == argName)
          {
            value = "true";
            return index;
          }
          else if (argValue.StartsWith(prefix))
          {
            value = fullArg.Substring(fullArg.IndexOf("=") + 1);
            return index;
          }
        }
      }
      return -1;
    }
    ////////////////////////////////////////////////////////////////////////

    public static bool TryParse(string value, int decimals, ref double result)
    {
      if (TryParse(value, ref result))
      {
        // Math.Round uses midpoint-to-even rounding by default.
        result = Math.Round(result, decimals);
        return true;
      }
      return false;
    }

    ////////////////////////////////////////////////////////////////////////
    /// <summary> Data.TryParse() looks for a range of data in a double using Metar supported criteria.</summary>
    public static bool TryParse(string value, ref decimal result)
    {
      // Goes through double, so only double's precision survives.
      double dresult = (double)result;
      if (!TryParse(value, ref dresult))
        return false;
      result = (decimal)dresult;
      return true;
    }

    ////////////////////////////////////////////////////////////////////////
    /// <summary> Data.TryParse() looks for a range of data in a double using Metar supported criteria.</summary>
    public static bool TryParse(string value, ref double result)
    {
      if (string.IsNullOrEmpty(value))
      {
        result = 0;
        return false;
      }
      try
      {
        char ch = value[0];
        // Only text starting with a digit, '.', ',', '-' or whitespace is parsed. Anything else,
        // such as "N" or "+5", gives 0 and false without logging. Under en-US, ',' is a group
        // separator, so "1,234" gives 1234.
        if (Char.IsDigit(ch) || ch == '.' || ch == ',' || ch == '-' || char.IsWhiteSpace(ch))
        {
          result = double.Parse(value, s_Culture);
          return true;
        }
        // a lot of these are north or other bogus stuff
        result = 0;
        return false;
      }
      catch (Exception ex)
      {
        Log.WarnLimited("TryParse(double) - failed: {0}, {1}", value, ex.Message);
        return false;
      }
    }
    ////////////////////////////////////////////////////////////////////////
    /// <summary> Data.TryParse() looks for a range of data in a datetime using Metar supported criteria.</summary>
    public static bool TryParse(string value, ref DateTime result)
    {
      if (string.IsNullOrEmpty(value))
      {
        result = DateTime.MinValue;
        return false;
      }
      try
      {
        // On failure, result is left unchanged and false is returned.
        result = DateTime.Parse(value, s_Culture);
        return true;
      }
      catch (Exception ex)
      {
        if (!Log.ErrorLimited("ParseDate() - failed: {0}, {1}", value, ex))
          Log.Warn("ParseDate() - failed: {0}, {1}", value, ex.Message);
        return false;
      }
    }
    ////////////////////////////////////////////////////////////////////
    public static double ParseDouble(string str, CultureInfo culture = null)
    {
      // Double.MinValue marks failure, so callers must test for it.
      if (culture == null)
        culture = s_Culture;
      try
      {
        return double.Parse(str, culture);
      }
      catch (Exception ex)
      {
        if (!Log.ErrorLimited("ParseDouble() - failed: {0}, {1}", str, ex))
          Log.Warn("ParseDouble() - failed: {0}, {1}", str, ex.Message);
        return Double.MinValue;
      }
    }

    ////////////////////////////////////////////////////////////////////

    public static double AsDouble(object ob)
    {
      // Only a boxed double converts; a boxed int gives Double.MinValue.
      if (!(ob is Double))
        return Double.MinValue;
      return (double)ob;
    }

    ////////////////////////////////////////////////////////////////////

    public static double ParseDoubleDB(object ob)
    {
      // Strings from the database are parsed with the invariant culture.
      string s = ob as string;
      if (s == null)
        return Double.MinValue;
      return Utilities.ParseDouble(s, s_InvariantCulture);
    }
  }
}
