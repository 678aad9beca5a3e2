using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace lorriRo
{
  /// <summary>
  /// Extensions methods for working with Paths, to maintain compatibility between
  /// Desktop .NET and .NET Compact Framework (i.e. Windows CE/Mobile) applications
  /// </summary>
  public partial class Utilities
  {
    public class Paths
    {
      public const char Wildcard = '*';
      public const string WildcardString = "*";
      /// <summary>
      /// Uses a Windows separator, while the rest of this class favors '/'.
      /// </summary>
      public const string ParentDirectoryIndicator = "..\\";

      public static bool RelativeToSDCardByDefault = false;

      public static char[] DirectorySeparatorChars = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

      // I probably won't be able to find absolute paths unless I escape the / with a +

      // ReSharper disable once InconsistentNaming
      public static bool EscapeSpaceInUrlAsPlusSign = false;

      public static bool PreserveNonDrivePathsOnPC = false;

      // ReSharper disable once InconsistentNaming
      public static char Delimiter = '/';

      /// <summary>
      /// 14 digits in the form yyyyMMddHHmmss; FileNameToTimeStamp reads the same layout.
      /// </summary>
      public static string TimeStampToFileName(DateTime timeStamp)
      {
        return timeStamp.ToString("yyyyMMddHHmmss", lorriRo.CurrentState.DateTimeFormatter);
      }


      public static bool FileNameToTimeStamp(string filename, int startIndex, out DateTime dt)
      {
        try
        {
          int year, month, day, hour, minute, second;
          // Needs 14 digits from startIndex; too short a name throws inside, is logged and returns
          // false.
          if (
            Char.IsDigit(filename[startIndex]) &&
            _TryParseInt(filename, ref startIndex, 4, out year) &&
            _TryParseInt(filename, ref startIndex, 2, out month) &&
            _TryParseInt(filename, ref startIndex, 2, out day) &&
            _TryParseInt(filename, ref startIndex, 2, out hour) &&
            _TryParseInt(filename, ref startIndex, 2, out minute) &&
            _TryParseInt(filename, ref startIndex, 2, out second)
            )
          {
            dt = new DateTime(year, month, day, hour, minute, second);
            return true;
          }
          Log.Warn("FileNameToDateStamp() - failed: {0}", filename);
        }
        catch (Exception ex)
        {
          Log.Error("FileNameToDateStamp() - exception: {0}, {1}", filename, ex);
        }
        dt = new DateTime();
        return false;
      }

      /// <summary>
      /// startIndex moves forward even when parsing fails.
      /// </summary>
      private static bool _TryParseInt(string text, ref int startIndex, int length, out int value)
      {
        string number = text.Substring(startIndex, length);
        startIndex += length;
        return int.TryParse(number, out value);
      }

      public static bool FileExists(string path)
      {
        return File.Exists(path);
      }

      /// <summary>
      /// Path.Combine is .NET 4 only, so here's a helper
      /// </summary>
      /// <returns>item1 combined with item2</returns>
      public static string PathCombine(string item1, string item2)
      {
        return FixPath(Path.Combine(item1, item2));
      }

      public static string PathCombine(string item1, string item2, string item3)
      {
        return FixPath(Path.Combine(Path.Combine(item1, item2), item3));
      }

      public static string PathCombine(string item1, string item2, string item3, string item4)
      {
        return FixPath(Path.Combine(Path.Combine(item1, item2, item3), item4));
      }

      public static string PathCombine(string item1, string item2, string item3, string item4, string item5)
      {
        return FixPath(Path.Combine(Path.Combine(item1, item2, item3, item4), item5));
      }

      /// <summary>
      /// Only rewrites paths containing a backslash; then every run of slashes collapses to one, so
      /// a leading "//" is lost.
      /// </summary>
      public static string FixPath(string path)
      {
        if (path.IndexOf('\\') < 0)
          return path;
        string p = path.Replace('\\', '/');
        int i = p.IndexOf("//");
        while (i >= 0)
        {
          p = p.Replace("//", "/");
          i = p.IndexOf("//");
        }
        return p;
      }

      public static void FixPath(ref string path)
      {
        // A backslash in the first position is not rewritten, since the test is greater than 0.
        if (path.IndexOf('\\') > 0)
          path = FixPath(path);
      }

      /// <summary>
      /// This method enumerates the removable storage device letters available on the system
      /// and serves as a replacement for the Path.GetRemovableDrives extension mehtod which is
      /// .NET 4 only and not available on CE
      /// </summary>
      /// <returns>A list of drive letters</returns>
      public static IEnumerable<string> GetRemovableDrives()
      {
        return
          from di in DriveInfo.GetDrives()
          where di.DriveType == DriveType.Removable
          select di.Name;
      }

      public static string GetDriveLetter(string path)
      {
        DirectoryInfo di = new DirectoryInfo(path);
        return di.Root.Name;
      }

      public static bool IsPathOnRemovableDrive(string path)
      {
        try
        {
          DirectoryInfo mD = new DirectoryInfo(path);
          DriveInfo dI = new DriveInfo(mD.Root.Name);
          if (dI.DriveType == DriveType.Removable)
            return true;
          return false;
        }
        catch (Exception)
        {
          return false;
        }
      }

      ////////////////////////////////////////////////////////////////////

      public static string EncodeUrlFromPath(string path)
      {
        if (string.IsNullOrEmpty(path))
        {
          return string.Empty;
        }
        // The separator becomes '/' before escaping, and escaped slashes are restored so the path
        // keeps its structure.
        path = path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Because + signs are allowed in URLs, it seems that %2B combo, or blank (as opposed to a + or %20) 
        // is the only way for this method to serve our needs.
        var urlPath = EscapeSpaceInUrlAsPlusSign ? Uri.EscapeUriString(path) : Uri.EscapeDataString(path);
        urlPath = urlPath.Replace("%2F", "/");
        return urlPath;
      }

      /// <summary>
      /// Returns the name of the folder that holds the file, followed by a slash
      /// </summary>
      /// <param name="file">File that we want the directory name for</param>
      /// <returns><c>dir/</c></returns>
      public static string GetDirectoryNameForFile(FileInfo file)
      {
        var path = file.DirectoryName;

        var index = -1;
        // Both separators are searched; a path with neither logs an error and returns "".
        index = path.LastIndexOfAny(DirectorySeparatorChars);
        if (index < 0)
        {
          Log.ErrorLimited("GetDirectoryNameForFile(): {0}", path);
          return "";
        }

        return path.Substring(index + 1) + "/";
      }

      public static string GetDirectoryForFilePath(string filePath)
      {
        if (string.IsNullOrEmpty(filePath))
        {
          return string.Empty;
        }
        int index = filePath.LastIndexOfAny(DirectorySeparatorChars);
        if (index < 0)
        {
          return string.Empty;
        }
        // A separator at position 0 is not treated as one, so "/file" comes back whole.
        if (index > 0)
        {
          return filePath.Substring(0, index + 1);
        }
        return filePath;
      }

      public static string GetFileNameFromPath(string filepath)
      {
        GetDirectoryForFilePath(filepath, out var fileName);
        return fileName;
      }

      /// <summary>
      /// Given a File Path like C:\A\B\C\MyFile.mp3 Return MyFile
      /// </summary>
      public static string GetBaseFileNameFromPath(string filepath)
      {
        string baseName = GetFileNameFromPath(filepath);
        if (baseName != null)
        {
          // A leading dot, as in ".hidden", is not taken as an extension.
          int ponIndex = baseName.LastIndexOf('.');
          if (ponIndex > 0)
            baseName = baseName.Substring(0, ponIndex);
        }
        return baseName;
      }

      public static string GetDirectoryForFilePath(string filePath, out string filename)
      {
        if (string.IsNullOrEmpty(filePath))
        {
          filename = string.Empty;
          return string.Empty;
        }
        int index = filePath.LastIndexOfAny(DirectorySeparatorChars);
        if (index > 0)
        {
          filename = filePath.Substring(index + 1);
          return filePath.Substring(0, index + 1);
        }
        filename = filePath;
        return "";
      }

      public static string GetFileNameFromStream(Stream stream)
      {
        if (stream == null)
          return "{null}";
        FileStream fs = stream as FileStream;
        if (fs != null)
        {
          return fs.Name ?? "{unnamed file stream}";
        }
        return "{" + stream.GetType().Name + "}";
      }

      /// <summary>
      /// Given a source and destation paths, do the two files at those paths have the same contents? 
      /// Checked by comparing file lengths.
      /// </summary>
      /// <param name="tempSourceFilePath">File 1 to compare.</param>
      /// <param name="targetFile">File 2 to compare.</param>
      /// <returns>`true` if the file lengths match; `false` if they differ or either file length can not be determined.</returns>
      public static bool FileHasSameContentByLength(string tempSourceFilePath, string targetFile)
      {
        try
        {
          FileInfo srcFile = new FileInfo(tempSourceFilePath);
          FileInfo dstFile = new FileInfo(targetFile);
          if (srcFile.Length == dstFile.Length)
            return true;
        }
        catch (Exception)
        {
        }
        return false;
      }

      public static string GetStringFromAscii(byte[] bytes)
      {
        return System.Text.Encoding.ASCII.GetString(bytes, 0, bytes.Length);
      }


      public static string GetDirectoryForAssembly(Assembly assembly)
      {
        return Paths.GetAbsoluteFolderPathForFile(Paths.GetPathForAssembly(assembly));
      }

      public static string GetPathForAssembly(Assembly assembly)
      {
        var path = assembly.GetName().CodeBase;
        if (path.StartsWith("file:///"))
        {
          path = path.Remove(0, "file:///".Length);
        }
        return path;
      }

      public static bool EnsureDirectoryExistsForFilePath(string filePath)
      {
        return Paths.EnsureDirectoryExistsForFilePath(filePath, true);
      }

      public static bool EnsureDirectoryExistsForFilePath(string filePath, bool mayContainUserFiles)
      {
        return Paths.EnsureDirectoryExists(Paths.GetDirectoryForFilePath(filePath), mayContainUserFiles);
      }

      public static void EnsureCleanDirectory(string directoryPath, bool cleanSubFoldersToo)
      {
        EnsureDirectoryExists(directoryPath);
        // deletes files and sub folders
        TryDeleteDirectoryContents(directoryPath, cleanSubFoldersToo);
      }

      public static bool EnsureDirectoryExists(string directoryPath)
      {
        return EnsureDirectoryExists(directoryPath, true);
      }

      public static bool EnsureDirectoryExists(string directoryPath, bool mayContainUserFiles)
      {
        // mayContainUserFiles is not used; the folder is created if missing, with failure reported
        // as false.
        if (!Directory.Exists(directoryPath))
        {
          try
          {
            Directory.CreateDirectory(directoryPath);
            return true;
          }
          catch (Exception)
          {
            return false;
          }
        }
        else
        {
          return true;
        }
      }

      /// <summary>
      /// Delete all of the files in a directory that could have been 
      /// created by the app. Leave other files alone. 
      /// </summary>
      public static bool TryDeleteDirectoryContents(string directoryPath)
      {
        return TryDeleteDirectoryContents(directoryPath, true);
      }

      public static bool TryDeleteDirectoryContents(string directoryPath, bool deleteSubfolders)
      {
        // Paths of nine characters or fewer are refused, as a guard against clearing a root or a
        // near-root folder.
        if (directoryPath.Length <= 9)
        {
          Log.Error("TryDeleteDirectoryContents() - rejected, path too short: {0}", directoryPath);
          return false;
        }

        bool allDeleted = true;
        if (Directory.Exists(directoryPath))
        {
          var fileNames = Directory.GetFiles(directoryPath);
          foreach (var fileName in fileNames)
          {
            allDeleted &= TryDeleteFile(fileName, false);
          }

          //
          // if the deleteSubfolders parameter is set then delete the contents of each of
          // the subfolders and then the subfolders themselves
          //
          if (deleteSubfolders)
          {
            var subPaths = Directory.GetDirectories(directoryPath);
            foreach (var subPath in subPaths)
            {
              // Subfolders are emptied without their own subfolders; Directory.Delete with
              // recursive true then removes what is left.
              allDeleted &= TryDeleteDirectoryContents(subPath, false);
              allDeleted &= TryDeleteDirectory(subPath, false);
            }
          }
        }
        return allDeleted;
      }

      public static string RemoveDirectoryEnding(string directoryPath)
      {
        if (string.IsNullOrEmpty(directoryPath))
          return directoryPath;
        char ending = directoryPath[directoryPath.Length - 1];
        if (ending == Path.DirectorySeparatorChar || ending == Path.AltDirectorySeparatorChar)
          directoryPath = directoryPath.Substring(0, directoryPath.Length - 1);
        return directoryPath;
      }

      /// <summary>
      /// Moves a specified file to a new location, providing the option to specify a new
      /// file name. Will overwrite existing.
      /// </summary>
      /// <param name="filePath"></param>
      /// <param name="newFilePath">The new path and name for the file.</param>
      public static bool TryMoveFile(string filePath, string newFilePath)
      {
        try
        {
          if (!File.Exists(filePath))
            return false;
          // An existing target is deleted first; File.Move would otherwise throw.
          if (File.Exists(newFilePath) && !Utilities.Paths.TryDeleteFile(newFilePath))
          {
            Log.Warn("MoveFile() - failed to remove old file: {0} => {1}", filePath, newFilePath);
            return false;
          }
          File.Move(filePath, newFilePath);
          return true;
        }
        catch (Exception ex)
        {
          Log.Error("MoveFile() - failed: {0} => {1}, {2}", filePath, newFilePath, ex);
          return false;
        }
      }

      public static bool TryDeleteFile(string filePath)
      {
        return TryDeleteFile(filePath, true);
      }

      public static bool TryDeleteFile(string filePath, bool verifyExists)
      {
        return TryDeleteFile(filePath, verifyExists, false);
      }

      /// <summary>
      /// Attempt to delete the file.
      /// </summary>
      /// <param name="filePath"></param>
      /// <param name="throwException">If an exception is thrown, this is passed through, causing the method to no longer be "Safe"</param>
      public static bool TryDeleteFile(string filePath, bool verifyExists, bool throwException)
      {
        if (string.IsNullOrEmpty(filePath))
          return true;
        try
        {
          // A missing folder or file counts as done, not as failure.
          if (verifyExists && (!Directory.Exists(Path.GetDirectoryName(filePath)) || !File.Exists(filePath)))
          {
            // nothing to delete:
            return true;
          }

          File.Delete(filePath);
        }
        catch (Exception ex)
        {
          try
          {
            FileInfo fileInfo = new FileInfo(filePath);
            // On failure, read-only or other attributes are cleared and the delete tried once
            // more.
            fileInfo.Attributes = FileAttributes.Normal;
            fileInfo.Delete();
          }
          catch (Exception ex2)
          {
            if (throwException)
              throw ex2;

            Log.Info("Failed to delete file '{0}' due to exception: {1}", filePath, ex);
            return false;
          }
        }
        return true;
      }

      public static bool TryDeleteDirectory(string directoryPath)
      {
        return TryDeleteDirectory(directoryPath, true);
      }

      public static bool TryDeleteDirectory(string directoryPath, bool verifyExists)
      {
        if (string.IsNullOrEmpty(directoryPath))
          return true;

        try
        {
          if (verifyExists && !Directory.Exists(directoryPath))
            return true;

          Directory.Delete(directoryPath, true);
        }
        catch (Exception ex)
        {
          Log.Info("Failed to delete folder '{0}' due to exception: {1}", directoryPath, ex);
          return false;
        }
        return true;
      }

      public static string GetFirstExistingDirectory(params string[] possibleDirectoryPaths)
      {
        foreach (var path in possibleDirectoryPaths)
        {
          if (path != null)
          {
            if (Directory.Exists(path))
            {
              return path;
            }
          }
        }
        return null;
      }

      public static string GetFirstExistingDirectoryContaining(string subDirectoryOrFile, params string[] possibleDirectoryPaths)
      {
        return GetFirstExistingDirectoryContaining(subDirectoryOrFile, (IEnumerable<string>)possibleDirectoryPaths);
      }

      public static string GetFirstExistingDirectoryContaining(string subDirectoryOrFile, IEnumerable<string> possibleDirectoryPaths)
      {
        if (subDirectoryOrFile == null)
          subDirectoryOrFile = string.Empty;
        foreach (var path in possibleDirectoryPaths)
        {
          var subPath = PathCombine(path, subDirectoryOrFile);
          if (File.Exists(subPath) || Directory.Exists(subPath))
          {
            return path;
          }
        }
        return null;
      }

      public static string GetAbsolutePathWithDriveLetter(string path)
      {
        if (path == null)
          path = string.Empty;
        return Path.GetFullPath(path);
      }

      public static string GetAbsoluteFilePath(string path)
      {
        return GetAbsolutePath(path, Utilities.PathType.File);
      }

      public static string GetAbsoluteFolderPath(string path)
      {
        return GetAbsolutePath(path, Utilities.PathType.Directory);
      }

      public static string GetAbsoluteFolderPathForFile(string path)
      {
        return GetAbsolutePath(path, Utilities.PathType.DirectoryOfFilePath);
      }

      public static string GetAbsolutePath(string path)
      {
        return GetAbsolutePath(path, Utilities.PathType.DirectoryIfNoExtension);
      }
      
      public static string GetAbsolutePath(string path, Utilities.PathType type)
      {
        if (string.IsNullOrEmpty(path))
        {
          return string.Empty;
        }

        bool endsInSlash;

        try
        {
          // Paths starting with "private/" or "Users/" are taken as rooted paths missing their
          // leading slash.
          var isNonDrivePath = path.StartsWith("private/") || path.StartsWith("Users/");
          if (isNonDrivePath)
            path = "/" + path;
          if (isNonDrivePath || (PreserveNonDrivePathsOnPC && Utilities.Paths.IsNonDrivePath(path)))
          {
            // This does path normalization, removing '*/'
            path = Utilities.Paths.NormalizeDirectorySeparator(path);
          }
          else
            // this gets the whole path including the drive letter/UNC name
            path = System.IO.Path.GetFullPath(path);

          // An empty result from GetFullPath throws here, and the catch returns the path
          // unchanged.
          endsInSlash = path[path.Length - 1] == Path.DirectorySeparatorChar;
          switch (type)
          {
            case PathType.File:
              break;

            case PathType.DirectoryIfNoExtension:
              if (!endsInSlash)
              {
                if (!HasExtension(path))
                  path += Path.DirectorySeparatorChar;
              }
              break;

            case PathType.DontAssumeFileOrDirectory:
              break;

            case PathType.Directory:
              if (!endsInSlash)
                path += Path.DirectorySeparatorChar;
              break;

            case PathType.DirectoryOrParentIfHasExtension:
              if (!endsInSlash)
              {
                if (HasExtension(path))
                {
                  int index = path.LastIndexOf(Path.DirectorySeparatorChar);
                  path = (index > 0 ? path.Substring(0, index + 1) : String.Empty);
                }
                else
                  path += Path.DirectorySeparatorChar;
              }
              break;

            case PathType.DirectoryOfFilePath:
              if (!endsInSlash)
              {
                int index = path.LastIndexOf(Path.DirectorySeparatorChar);
                // strip off the file name, leaving only the directory path:
                path = (index > 0 ? path.Substring(0, index + 1) : String.Empty);
              }

              break;

            default:
              // Also caught below, so an unknown type returns the path as normalized so far.
              throw new NotImplementedException("GetAbsolutePath() for PathType." + type.ToString());
          }
        }
        catch (Exception)
        {
        }
        return path;
      }

      public static bool IsNonDrivePath(string path)
      {
        if (string.IsNullOrEmpty(path))
          return false;
        // On linux and presumably Mac OS, paths that begin with '/'
        // refer to files relative to the root of the disk.
        // i.e. "/path/to/my/file.ext".GetAbsolutePath() == "/path/to/my/file.ext";
        // unlike on Windows and other file systems where the drive letter must be specified "C:\path\to\my\file.ext"
        if (path[0] == Path.DirectorySeparatorChar || path[0] == Path.AltDirectorySeparatorChar)
          return true;
        return false;
      }

      public static string NormalizeDirectorySeparator(string path)
      {
        if (path.Contains(@"\"))
          return path.Replace(@"\", "/");
        return path;
      }

      public static bool HasExtension(string path)
      {
        // True when a dot follows the last separator; with no separator, any dot counts.
        return path == null ? false : path.LastIndexOf(Path.DirectorySeparatorChar) < path.LastIndexOf('.');
      }

      public static string EnsureTrailingSlash(string path)
      {
        return EnsureTrailingSlash(path, true);
      }

      public static string EnsureTrailingSlash(string path, bool ensureHasTrailingSlash)
      {
        if (string.IsNullOrEmpty(path))
        {
          return string.Empty;
        }

        bool endsInSlash = path[path.Length - 1] == '/';

        if (endsInSlash != ensureHasTrailingSlash)
        {
          // Either "has slash" and needs to be removed, or no slash and needs a path add:
          if (endsInSlash)
            path = path.Substring(0, path.Length - 1);
          else
            path += '/';
        }

        return path;
      }

      public static string RenameFolder(string oldPath, string newPath)
      {
        return RenameFolder(oldPath, newPath, true);
      }

      public static string RenameFolder(string oldPath, string newPath, bool logErrorIfNewPathExists)
      {
        try
        {
          if (Directory.Exists(oldPath))
          {
            if (Directory.Exists(newPath))
            {
              if (logErrorIfNewPathExists)
                Log.Error("Trying to move folder to new path, but new path already exists: {0} => {1}", oldPath, newPath);
            }
            else
            {
              Directory.Move(oldPath, newPath);
            }
          }
        }
        catch (Exception ex)
        {
          Log.Error("Attempt to move folder failed: {0} => {1}, {2}", oldPath, newPath, ex);
        }

        try
        {
          // Returns whichever path exists after the move, so callers get the current folder even
          // if the move failed.
          return Directory.Exists(newPath) ? newPath : oldPath;
        }
        catch
        {
          return oldPath;
        }
      }
    }
  }
}
