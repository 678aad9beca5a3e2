/*
 * Parses enum names, logging failures and falling back to the default value, and lists an enum's
 * values through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo
{
  ////////////////////////////////////////////////////////////////////////////
  public partial class Utilities
  {
    public class Enums
    {
      ////////////////////////////////////////////////////////////////////
      public static TEnum Parse<TEnum>(string text) 
      {
        // Enum.Parse is case-sensitive. An unknown name or null text is logged, and default(TEnum)
        // is returned.
        try
        {
          return (TEnum)Enums.Parse(typeof(TEnum), text);
        }
        catch (Exception ex)
        {
          Log.Error("Enums.Parse<{0}>() - failed: {1}, {2}", typeof(TEnum).Name, text, ex);
          return default(TEnum);
        }
      }

      ////////////////////////////////////////////////////////////////////

      public static object Parse(Type t, string text)
      {
        return Enum.Parse(t, text);
      }

      ////////////////////////////////////////////////////////////////////
      public static IEnumerable<TEnum> GetValues<TEnum>(Enum enumeration)
      {
        // Only the type of enumeration matters: its public static fields are the enum members,
        // read and cast to TEnum.
        System.Collections.Generic.List<Enum> enumValList = new System.Collections.Generic.List<Enum>();

        foreach (System.Reflection.FieldInfo fi in enumeration.GetType().GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
        {
          enumValList.Add((Enum)fi.GetValue(enumeration));
        }
        return enumValList.Cast<TEnum>();
      }
      ////////////////////////////////////////////////////////////////////
    }
  }
  ////////////////////////////////////////////////////////////////////////////
}
