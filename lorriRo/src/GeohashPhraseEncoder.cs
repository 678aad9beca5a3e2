/*
 * Turns a latitude and longitude into a geohash, the Base32 string of interleaved longitude and
 * latitude bisection bits. That hash is rendered as a phrase by replacing fixed-length chunks with
 * words. The word tables come from the tab-separated file in DictionaryPath whose name sorts last,
 * loaded on first use of any lookup property; table i serves word position i. Decoding maps the
 * words back to chunks, rebuilds the hash, and bisects again to recover the cell's corners and
 * center.
 */
#region Imports

using System;
using System.Text;
using System.Collections.Generic;
using static lorriRo.NavDB;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

#endregion

// ReSharper disable once CheckNamespace
namespace lorriRo
{
  ////////////////////////////////////////////////////////////////////////////
  public partial class Utilities
  {
    public class GeohashPhraseEncoder
    {
      #region Constants

      public static string DictionaryPath = Constants.StaticDataDir + "GeoHashPhrases/";

      /// <summary>
      /// The standard geohash alphabet; a character's index is its 5-bit value.
      /// </summary>
      public const string Base32 = "0123456789bcdefghjkmnpqrstuvwxyz";

      #endregion Constants

      #region Private Static Fields

      /// <summary>
      /// Parallel lists. Entry i of the forward list maps a hash chunk to a word, entry i of the
      /// reverse list maps the word back, and _lookupCharLen[i] is that table's chunk length.
      /// _LoadDatabase always appends to all three together.
      /// </summary>
      private static List<Dictionary<string, string>> _geohashphraseLookups = null;

      /// <summary>
      /// Every access runs PrimeDatabaseIfNeeded, so once any of these properties has been read,
      /// callers never see null.
      /// </summary>
      private static List<Dictionary<string, string>> GeohashphraseLookups
      {
        get
        {
          PrimeDatabaseIfNeeded(GeohashPhraseEncoder.DictionaryPath);
          return GeohashPhraseEncoder._geohashphraseLookups;
        }
      }

      private static List<Dictionary<string, string>> _geohashphraseReverseLookups = null;

      private static List<Dictionary<string, string>> GeohashphraseReverseLookups
      {
        get
        {
          PrimeDatabaseIfNeeded(GeohashPhraseEncoder.DictionaryPath);
          return GeohashPhraseEncoder._geohashphraseReverseLookups;
        }
      }

      private static List<int> _lookupCharLen = null;

      private static List<int> LookupCharLen
      {
        get
        {
          PrimeDatabaseIfNeeded(GeohashPhraseEncoder.DictionaryPath);
          return GeohashPhraseEncoder._lookupCharLen;
        }
      }

      #endregion

      #region Static Methods
      private static void PrimeDatabaseIfNeeded(string path)
      {
        // The lists are created before the load is tried, so this body runs once per process, and
        // later calls do not retry a failed load. When the directory holds no .tsv file, the
        // default file from the resources folder is copied in and loaded.
        if (GeohashPhraseEncoder._geohashphraseLookups == null)
        {
          _geohashphraseLookups = new List<Dictionary<string, string>>();
          _geohashphraseReverseLookups = new List<Dictionary<string, string>>();
          _lookupCharLen = new List<int>();
          if (!_LoadDatabase(path))
          {
            string filename = "GeohashPhrase Dictionary RC.2018.05.20.tsv";
            string source = Constants.ResourcesDir + filename;
            string dest = path + filename;
            try
            {
              // File.Copy throws if the destination already exists. That exception, like one for a
              // missing source, is caught and logged.
              File.Copy(source, dest);

              if (!_LoadDatabase(path))
              {
                Log.Error("GeoHashPhrase default dictionary failed to copy: {0}, {1}", source, dest);
              }
            }
            catch (Exception ex)
            {
              Log.Error("Can't find GeohashPhrase source file: {0}, {1}, {2}", source, dest, ex);
            }
          }
        }
      }

      // Loads the newest dictionary file found in the directory
      private static bool _LoadDatabase(string path)
      {
        // Only the file whose name sorts last is read, and its first line is a header. Each row
        // holds a chunk, its word (upper-cased) and a table key. A change of key starts a new
        // table, so the rows of one table must be contiguous, and the table's chunk length is
        // taken from its first row. A duplicate chunk or word within a table makes Dictionary.Add
        // throw out of this method.
        Utilities.Paths.EnsureDirectoryExists(path);
        string[] fileNames = Directory.GetFiles(path, "*.tsv");
        if (fileNames == null || fileNames.Length == 0)
          return false;

        Array.Sort(fileNames);
        string dictFile = fileNames[fileNames.GetUpperBound(0)];
        Dictionary<string, string> dict = new Dictionary<string, string>();
        Dictionary<string, string> dict2 = new Dictionary<string, string>();
        var lines = Utilities.Streams.ReadAllLines(dictFile);
        int lineNum = 0;
        // First line is a header
        string dictKey = "";
        foreach (var lineText in lines)
        {
          lineNum++;
          if (lineNum > 1)
          {
            string[] splits = lineText.Split('\t');
            string subPath = splits[0];
            string geo = splits[1].ToUpper();
            string key = splits[2];
            if (key != dictKey)
            {
              dict = new Dictionary<string, string>();
              dict2 = new Dictionary<string, string>();
              _geohashphraseLookups.Add(dict);
              _geohashphraseReverseLookups.Add(dict2);
              _lookupCharLen.Add(subPath.Length);
              dictKey = key;
            }
            dict.Add(subPath, geo);
            dict2.Add(geo, subPath);
          }
        }
        return true;
      }


      #endregion Static Methods

      ////////////////////////////////////////////////////////////////////
      public static GeohashPhraseInfo Encode(Coordinate point, int precision)
      {
        return GeohashPhraseEncoder.Encode(point.Latitude.Degrees, point.Longitude.Degrees, precision);
      }

      ////////////////////////////////////////////////////////////////////
      public static GeohashPhraseInfo Decode(string geohashPhrase)
      {
        // Returns null when any word cannot be mapped. Otherwise it returns the cell from the
        // rebuilt hash, with the phrase kept as given.
        string geoHash = DecodeGeohashPhrase(geohashPhrase);
        if (string.IsNullOrEmpty(geoHash))
          return null;
        var phrase = DecodeGeohash(geoHash);
        phrase.GeohashPhrase = geohashPhrase;
        return phrase;
      }


      ////////////////////////////////////////////////////////////////////
      // Converts geohashphrase (base32 string) to Geohash.
      private static string DecodeGeohashPhrase(string geohashPhrase)
      {
        // Words are upper-cased to match the stored words and split on single spaces. Word i is
        // looked up in reverse table i, and the chunks are joined in order. Example: two known
        // words followed by "7Q" yield chunk1 + chunk2 + "7q". A double space gives an empty word,
        // which fails.
        string[] splits = geohashPhrase.ToUpper().Split(' ');
        string[] subPaths = new string[splits.Length];

        for (int i = 0; i < splits.Length; i++)
        {
          var s = splits[i];
          string subPath;
          if (i < GeohashphraseReverseLookups.Count && GeohashphraseReverseLookups[i].TryGetValue(s, out subPath))
          {
            subPaths[i] = subPath;
          }
          else
          {
            // Only the last word after a phrase word may be bare leftover geohash characters, and
            // only if they are all Base32 characters.
            if (i == 0 || i < splits.Length - 1 || s.Length == 0)
              return null; // error: split not found, only support if last char. 
            // Input was uppercased but Base32 is lowercase, so the leftover is lowered before the
            // check.
            string raw = s.ToLowerInvariant();
            if (!raw.All(c => Base32.IndexOf(c) >= 0))
              return null; // error: last subpath is raw characters. Validate whether they are contained in Base32 chars.
            subPaths[i] = raw;
          }
        }
        StringBuilder sb = new StringBuilder(100);
        foreach (var dp in subPaths)
        {
          if (!string.IsNullOrEmpty(dp))
            sb.Append(dp);
        }
        return sb.ToString();
      }

      ////////////////////////////////////////////////////////////////////
      private static string DetermineGeohashPhrase(string hashCode)
      {
        // Walks the hash in chunks of each table's length, appending that table's word for each
        // chunk, separated by spaces. When the tables run out, or fewer characters remain than the
        // next table needs, a space and the raw remaining characters are appended. Example: with
        // two tables of length 3, "9q8yyk8" gives word("9q8"), word("yyk") and " 8". A chunk
        // missing from its table throws KeyNotFoundException.
        StringBuilder sb = new StringBuilder(100);
        int i = 0;
        int lookupNum = 0;
        while (i < hashCode.Length)
        {
          if (lookupNum >= LookupCharLen.Count)
          {
            sb.Append(' ');
            sb.Append(hashCode.Substring(i));
            break;
          }
          var len = LookupCharLen[lookupNum];
          if (hashCode.Length < i + len)
          {
            sb.Append(' ');
            sb.Append(hashCode.Substring(i));
            break;
          }
          var subPath = hashCode.Substring(i, len);
          var sp = GeohashphraseLookups[lookupNum][subPath];
          if (lookupNum > 0)
            sb.Append(' ');
          sb.Append(sp);
          i += len;
          lookupNum++;
        }
        return sb.ToString();
      }

      ////////////////////////////////////////////////////////////////////
      private static readonly int[] Bits = { 16, 8, 4, 2, 1 };

      ////////////////////////////////////////////////////////////////////
      private static void RefineInterval(ref double[] interval, int cd, int mask)
      {
        // A set bit keeps the upper half of the interval and a clear bit the lower half. Encode's
        // > test sends a value exactly on the midpoint to the lower half, matching a clear bit.
        if ((cd & mask) != 0)
          interval[0] = (interval[0] + interval[1]) / 2;
        else
          interval[1] = (interval[0] + interval[1]) / 2;
      }

      ////////////////////////////////////////////////////////////////////
      /// <summary>
      /// Decodes the string geohash
      /// </summary>
      private static GeohashPhraseInfo DecodeGeohash(string geoHash)
      {
        // Bits alternate starting with longitude, five per character from the high bit down. A
        // character outside Base32 gives index -1, whose bits are all set, so it decodes like 'z'.
        bool isEven = true;

        double[] lat = { -90, 90 };
        double[] lon = { -180, 180 };
        GeohashPhraseInfo phrase;


        foreach (char c in geoHash)
        {
          int cd = Base32.IndexOf(c);
          for (int j = 0; j < 5; j++)
          {
            int mask = Bits[j];
            if (isEven)
              RefineInterval(ref lon, cd, mask);
            else
              RefineInterval(ref lat, cd, mask);

            isEven = !isEven;
          }
        }

        phrase = new GeohashPhraseInfo();
        phrase.GeohashCode = geoHash;
        phrase.BottomLeft = Coordinate.FromDegrees(lat[0], lon[0]);
        phrase.BottomRight = Coordinate.FromDegrees(lat[0], lon[1]);
        phrase.TopLeft = Coordinate.FromDegrees(lat[1], lon[0]);
        phrase.TopRight = Coordinate.FromDegrees(lat[1], lon[1]);
        phrase.Center = Coordinate.FromDegrees((phrase.TopLeft.Latitude.Degrees + phrase.BottomRight.Latitude.Degrees) / 2,
            (phrase.TopLeft.Longitude.Degrees + phrase.BottomRight.Longitude.Degrees) / 2);
        return phrase;
      }

      // reused every Encode
      private static StringBuilder SB = new System.Text.StringBuilder(100);

      ////////////////////////////////////////////////////////////////////
      /// <summary>
      /// Encodes Latitude and Longitude to the Geohash
      /// </summary>
      public static GeohashPhraseInfo Encode(double latitude, double longitude, int precision)
      {
        // Precision is clamped to 1 to 9 characters. Each pass halves one interval and records a
        // bit, and every five bits emit a character. Example: precision 1 uses 3 longitude bits
        // and 2 latitude bits, giving a 45-degree by 45-degree cell. The final intervals are the
        // cell's corners, and the center is their midpoint.
        GeohashPhraseInfo p = new GeohashPhraseInfo();

        bool isEven = true;

        int bit = 0;
        int ch = 0;
        // The shared builder is cleared here, and the hash is copied out with ToString before the
        // next call reuses it.
        StringBuilder sb = SB;
        sb.Length = 0;

        double[] lat = { -90, 90 };
        double[] lon = { -180, 180 };
        precision = MathUtil.Clamp(precision, 1, 9);
        while (sb.Length < precision)
        {
          double mid;
          if (isEven)
          {
            mid = (lon[0] + lon[1]) / 2;
            if (longitude > mid)
            {
              ch |= Bits[bit];
              lon[0] = mid;
            }
            else
              lon[1] = mid;
          }
          else
          {
            mid = (lat[0] + lat[1]) / 2;
            if (latitude > mid)
            {
              ch |= Bits[bit];
              lat[0] = mid;
            }
            else
              lat[1] = mid;
          }

          isEven = !isEven;

          if (bit < 4)
            bit++;
          else
          {
            sb.Append(Base32[ch]);
            bit = 0;
            ch = 0;
          }

        }
        p.GeohashCode = sb.ToString();
        p.GeohashPhrase = DetermineGeohashPhrase(p.GeohashCode);
        p.BottomLeft = Coordinate.FromDegrees(lat[0], lon[0]);
        p.BottomRight = Coordinate.FromDegrees(lat[0], lon[1]);
        p.TopLeft = Coordinate.FromDegrees(lat[1], lon[0]);
        p.TopRight = Coordinate.FromDegrees(lat[1], lon[1]);
        p.Center = Coordinate.FromDegrees((p.TopLeft.Latitude.Degrees + p.BottomRight.Latitude.Degrees) / 2,
            (p.TopLeft.Longitude.Degrees + p.BottomRight.Longitude.Degrees) / 2);
        return p;
      }

      ////////////////////////////////////////////////////////////////////
      public class GeohashPhraseInfo : GeoSearchable
      {
        #region Members
        public string GeohashCode;
        public string GeohashPhrase;
        public Coordinate TopLeft;
        public Coordinate TopRight;
        public Coordinate BottomLeft;
        public Coordinate BottomRight;
        public Coordinate Center;
        #endregion Members

        public override string ObjectCode => GeohashCode;
        public override string ObjectName => GeohashPhrase;
        public override string ObjectType => "GHP";
        /// <summary>
        /// Reports the cell's height, the flat distance from its bottom-left to its top-left
        /// corner, in the city column.
        /// </summary>
        public override string ObjectCity => Utilities.Geo.FindDistance(BottomLeft, TopLeft, false).ToString();
        public override string ObjectState => "n/a";
        public override string ObjectCityState => ObjectCity;
        public override Coordinate ObjectLocation => Center;
        public override bool ObjectCodeMatches(string name)
        {
          return name == GeohashCode;
        }

        public override bool ObjectNameMatches(string name)
        {
          return name == GeohashPhrase;
        }
      }
    }
  }
}
