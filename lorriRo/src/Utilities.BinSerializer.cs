/*
 * Writes optional objects, object lists, strings and nullable ints, bools and dates to a
 * BinaryWriter, and reads nullable ints, dates and bools back. Each optional value is written as a
 * one-byte bool flag, followed by the value only when the flag is true. Lists instead start with
 * an Int32 count. A reader must call the Read methods in the same order and with the same types
 * the writer used, since nothing in the stream marks where one value ends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using lorriRo.Data;
using System.Collections;
using static lorriRo.NavDB;

namespace lorriRo
{
  public partial class Utilities
  {
    public static class BinSerializer
    {
      public static System.Text.ASCIIEncoding asciiEncoder = new System.Text.ASCIIEncoding();

      ////////////////////////////////////////////////////////////////////
      public static void AddObject(IBinSerializable o, System.IO.BinaryWriter writer)
      {
        // A null object is stored as the false flag alone; otherwise the true flag is followed by
        // whatever the object's own BinSerialize writes.
        if (o == null)
        {
          writer.Write(false);
        }
        else
        {
          writer.Write(true);
          o.BinSerialize(writer);
        }
      }

      ////////////////////////////////////////////////////////////////////
      public static void AddObjectList(IList<IBinSerializable> list, System.IO.BinaryWriter writer)
      {
        // -1 marks a null list, 0 an empty one; a null item in the list throws.
        if (list == null)
        {
          writer.Write(-1);
        }
        else
        {
          writer.Write(list.Count);
          foreach (var o in list)
          {
            // Items carry no presence flag of their own, so a reader must read exactly Count
            // objects back to back.
            o.BinSerialize(writer);
          }
        }
      }

      /// <summary>
      /// BinaryWriter.Write(string) puts a length prefix before the characters, so the empty string
      /// costs one byte.
      /// </summary>
      public static void AddString(string s, System.IO.BinaryWriter writer)
      {
        // Null is written as an empty string, so a reader gets "" back, not null.
        if (s == null)
          writer.Write("");
        else
          writer.Write(s);
      }

      /// <summary>
      /// Null takes one byte and a value takes five: the flag, then the four-byte Int32.
      /// </summary>
      public static void AddNullableInt(Int32? i, System.IO.BinaryWriter writer)
      {
        if (i == null)
        {
          writer.Write(false);
        }
        else
        {
          writer.Write(true);
          writer.Write(i.Value);
        }
      }

      ////////////////////////////////////////////////////////////////////
      public static void AddNullableBool(bool? i, System.IO.BinaryWriter writer)
      {
        if (i == null)
        {
          writer.Write(false);
        }
        else
        {
          writer.Write(true);
          writer.Write(i.Value);
        }
      }

      ////////////////////////////////////////////////////////////////////
      public static void AddNullableDate(System.DateTime? i, System.IO.BinaryWriter writer)
      {
        if (i == null)
        {
          writer.Write(false);
        }
        else
        {
          writer.Write(true);
          // Stored as an OLE automation date, which keeps about millisecond precision and drops
          // DateTime.Kind.
          writer.Write(((DateTime)i).ToOADate());
        }
      }

      ////////////////////////////////////////////////////////////////////
      public static int ReadNullableInt(System.IO.BinaryReader reader, int nullValue)
      {
        // The caller's nullValue stands in for a missing value, so a stored int equal to nullValue
        // cannot be told apart from null on reading.
        var boolExists = reader.ReadBoolean();
        var exists = boolExists;
        if (exists)
        {
          return reader.ReadInt32();
        }
        else
        {
          return nullValue;
        }
      }

      ////////////////////////////////////////////////////////////////////
      public static DateTime? ReadNullableDate(System.IO.BinaryReader reader)
      {
        var boolExists = reader.ReadBoolean();
        var exists = boolExists;
        if (exists)
        {
          // FromOADate reverses the ToOADate double written by AddNullableDate.
          return DateTime.FromOADate(reader.ReadDouble());
        }
        else
        {
          return null;
        }
      }

      ////////////////////////////////////////////////////////////////////
      public static bool? ReadNullableBool(System.IO.BinaryReader reader)
      {
        var boolExists = reader.ReadBoolean();
        var exists = boolExists;
        if (exists)
        {
          // The second bool is the stored value, not another flag.
          return reader.ReadBoolean();
        }
        else
        {
          return null;
        }
      }

      ////////////////////////////////////////////////////////////////////
    }
  }
}
