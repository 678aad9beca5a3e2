/*
 * Describes one downloadable file of a component: its name, its size and checksum in the release,
 * and its size on disk, measured when the four-argument constructor runs. Size and LocalSize carry
 * sentinel values (-1 for missing locally, -2 for not supported in this release), and the boolean
 * properties and ToString read those values. A separate static helper reads the expiration and
 * version lines of a text file and formats them into a short info string.
 */
using System;
using System.IO;

namespace lorriRo.Updating
{
  public class ComponentFile
  {
    public String FileName;
    public iCRC CRC;
    public Int32 Size;
    public Int32 LocalSize;

    public Boolean IsZipFile
    {
      // The suffix match is case-sensitive, so a name ending in ".ZIP" is not treated as a zip
      // file.
      get { return FileName.EndsWith( ".zip" ); }
    }

    public bool HasCurrent
    {
      // Only the -2 sentinel in Size means there is no current copy.
      get { return Size != -2; }
    }

    public bool ExistsLocal
    {
      // Both -1 (missing) and -2 (unsupported) fail this test.
      get { return LocalSize >= 0; }
    }

    public override string ToString()
    {
      if( ExistsLocal )
      {
        // Sizes above 100 KB are shown in whole KB, truncated, so 204,900 bytes becomes "200 KB".
        // Smaller sizes are shown in bytes.
        String localSizeStr = LocalSize > 100 * 1024 ? ( LocalSize >> 10 ) + " KB" : LocalSize + " Bytes";
        if( Size == LocalSize )
        {
          return "File[" + FileName + " = " + localSizeStr + "]";
        }
        // The release size is always printed in raw bytes, while the local size may be shown in
        // KB.
        return "File[" + FileName + " = " + localSizeStr + " vs. " + Size + "]";
      }
      return "File[" + FileName + " - MISSING, " + Size + "]";
    }

    public ComponentFile()
    {
    }

    public ComponentFile( String fileName, Int32 size, iCRC crc, IComponentFolder folder )
    {
      FileName = fileName;
      Size = size;
      CRC = crc;
      // The folder path and file name are joined without a separator, so FullPath must already end
      // with one.
      FileInfo fileInfo = new FileInfo( folder.FullPath + FileName );
      if( Size >= 0 )
      {
        // A value of -1 records a file that the release expects but that is not on disk.
        LocalSize = fileInfo.Exists ? ( Int32 )fileInfo.Length : -1;
      }
      else // negative indicated not supported on this release
      {
        LocalSize = -2;
      }
    }

    #region GTJ Version Info
    /// <summary>
    /// Takes the twelfth line read as the expiration date and the thirteenth as the version number,
    /// both lowercased. An open or read failure is logged, and whatever was captured so far is
    /// still formatted.
    /// </summary>
    public static string GetGtjVersion( string gtjFilePath )
    {
      string expDateStr = "";
      string pubDateStr = "";
      string verNumStr = "";

      try
      {
        TextReader reader = File.OpenText( gtjFilePath );
        int i = 0; // itterator
        do
        {
          string line = reader.ReadLine().ToLower();
          ++i;

          if( i == 12 )
          {
            expDateStr = line;
          }
          else if( i == 13 )
          {
            verNumStr = line;
            // The loop ends after the version line, even if that line is blank.
            break;
          }
        }
        while( verNumStr.Trim() == "" );
        reader.Close();
      }
      catch( Exception e )
      {
        Log.Warn( "Exception reading file " + e );
      }

      return GetExpDateText( expDateStr, verNumStr, pubDateStr );
    }

    /// <summary>
    /// Builds "version / Exp MM-dd-yyyy". If the date does not parse, it uses the raw date text,
    /// then a publication date if one is given. With a version but no date, the result ends in " /
    /// ".
    /// </summary>
    private static string GetExpDateText( string expDateStr, string verNum, string pubDateStr )
    {
      DateTime expDate = DateTime.MinValue;
      string info = "";

      if( expDateStr.Trim() != "" )
      {
        try
        {
          // A parse failure is swallowed and leaves expDate at MinValue, which sends the code into
          // the raw-text branch below.
          expDate = Utilities.ParseDate( expDateStr, null );
        }
        catch { }
      }

      // 1.2.1.5 October 4, 2008 / Pub 08-49 / Exp 11-(update to mm-dd-yy)
      if( !String.IsNullOrEmpty( verNum ) )
      {
        info = verNum + " / ";
      }

      if( expDate > DateTime.MinValue )
      {
        info += "Exp " + expDate.ToString( "MM-dd-yyyy", CurrentState.DateTimeFormatter );
      }
      else if( !String.IsNullOrEmpty( expDateStr ) )
      {
        info += "Exp " + expDateStr;
      }      
      else if( !String.IsNullOrEmpty( pubDateStr ) )
      {
        info += "Pub " + pubDateStr;
      }

      return info;
    }
    #endregion
  }
}
