/*
 * Stores named text files of one type in a single folder, where a name maps to folder + name +
 * extension. Each saved file starts with a format-version line, and the caller's writer delegate
 * writes the rest. Loading reads that version first and passes it and the reader to the caller's
 * read delegate, or to HandleNewerFormat when the file is newer than the app. The other members
 * list, count, rename and delete files by name in the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

using static lorriRo.Utilities;

namespace lorriRo.Application
{
    public class SaveManager<T>
    {
        public readonly string SaveFolder;
        public readonly string FileExtension;
        public readonly string SearchPattern;
        public readonly int CurrentFormatVersion;
        /// <summary>
        /// Called with the name and file version when a file's version is above
        /// CurrentFormatVersion; its result is what Load returns.
        /// </summary>
        public readonly Func<string, int, T> HandleNewerFormat;

        DirectoryInfo _dir;

        public SaveManager(string folderPath, string fileExt, int formatVer, Func<string, int, T> handleNewerFormat)
        {
            SaveFolder = folderPath;
            FileExtension = fileExt;
            SearchPattern = $"*{fileExt}";
            CurrentFormatVersion = formatVer;
            HandleNewerFormat = handleNewerFormat;

            // The folder is created here, so later enumerations can assume it exists.
            Paths.EnsureDirectoryExists(SaveFolder);
            _dir = new DirectoryInfo(SaveFolder);
        }

        // subsequences of the name, like "Favorites" when you type "F" or "Recent" when you type "R"
        public IEnumerable<string> FindNameStartMatches(string nameStart)
        {
            var dir = new DirectoryInfo(SaveFolder);

            foreach (var item in dir.EnumerateFiles($"{nameStart}*"))
            {
                // Only files whose extension exactly equals FileExtension are returned; the
                // wildcard alone would also match other extensions.
                if (item.Extension == FileExtension)
                    yield return Paths.GetBaseFileNameFromPath(item.FullName);
            }
        }

        public bool DoesNameExist(string name)
        {
            return DoesNameExist(name, out var path);
        }

        public bool DoesNameExist(string name, out string path)
        {            
            // The path is set before the empty check so the out value is always assigned; an empty
            // name gives false and a null path.
            path = GetPathForName(name);

            if (string.IsNullOrEmpty(name)) return false;

            return Paths.FileExists(path);
        }
        
        /// <summary>
        /// Returns the first name in the order the file system enumerates, or null when the folder
        /// holds no matching files.
        /// </summary>
        public string GetFirstName()
        {
            foreach (var name in GetAllNames())
            {
                return name;
            }
            return null;
        }

        /// <summary>
        /// False means the rename was refused or failed; a missing source file still returns true.
        /// The target is checked before the source so an existing file is never overwritten.
        /// </summary>
        public bool ChangeFileName(string oldName, string newName)
        {
            if (oldName == newName) return true;        // No change
            if (string.IsNullOrEmpty(oldName)) return true;   // No where to change from
            if (string.IsNullOrEmpty(newName))
            {
                Log.CodingError($"SaveMgr.ChangeFileName() - to Null/Empty not allowed: {oldName}");
                return false;
            }

            if (DoesNameExist(newName, out var newPath))
            {
                Log.CodingError($"SaveMgr.ChangeFileName - to file that already exists.  Not allowed: {oldName} => {newPath}");
                return false;
            }

            if (!DoesNameExist(oldName, out var oldPath))
            {
                Log.Warn($"SaveMgr.ChangeFileName - from file that does NOT exist: {oldPath} => {newName}");
                return true;
            }

            if (!Paths.TryMoveFile(oldPath, newPath))
            {
                Log.CodingError($"SaveMgr.ChangeFileName - failed to Move File: {oldPath} => {newPath}");
                return false;
            }

            return true;
        }

        public IEnumerable<string> GetAllNames()
        {
            foreach (var fi in _dir.EnumerateFiles(SearchPattern))
            {
                var baseName = Paths.GetBaseFileNameFromPath(fi.FullName);
                if (!string.IsNullOrEmpty(baseName))
                {
                    yield return baseName;
                }
                else
                {
                    Log.CodingError($"SaveMgr.GetFileList() - file path failed parsing: {fi.FullName}");
                }
            }
        }

        public int GetFileCount()
        {
            var dir = new DirectoryInfo(SaveFolder);
            var count = 0;

            foreach (var item in dir.EnumerateFiles(SearchPattern))
            {
                count++;
            }

            return count;
        }
        
        public bool HasExactlyOne()
        {
            var dir = new DirectoryInfo(SaveFolder);
            var retv = 0;

            foreach (var item in dir.EnumerateFiles(SearchPattern))
            {
                // Stops at the second match instead of listing the whole folder.
                if (retv >= 1) return false;

                retv++;
            }

            return retv == 1;
        }

        /// <summary>
        /// Stops enumerating once maxCount files are seen; with maxCount 0 it returns 0 even when
        /// files exist.
        /// </summary>
        public int GetFileCountUpToN(int maxCount)
        {
            var dir = new DirectoryInfo(SaveFolder);
            var retv = 0;

            foreach (var item in dir.EnumerateFiles(SearchPattern))
            {
                if (retv >= maxCount) return maxCount;

                retv++;
            }
            
            return retv;
        }

        public bool HasAtLeastOne()
        {
            return GetFileCountUpToN(1) > 0;
        }

        public bool SaveAsName(string name, Action<StreamWriter> saveMethod)
        {
            if (string.IsNullOrEmpty(name)) return false;

            var path = GetPathForName(name);
            return SaveToPath(path, saveMethod);
        }

        /// <summary>
        /// StreamWriter creates or overwrites the file. The version line goes first because
        /// LoadFromPath reads it before handing the reader on.
        /// </summary>
        public bool SaveToPath(string path, Action<StreamWriter> saveMethod)
        {
            StreamWriter? sw = null;
            try
            {
                sw = new StreamWriter(path);

                sw.WriteLine($"{CurrentFormatVersion}");
                saveMethod(sw);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"SaveMgr.SaveAs() - failed: {path}, {ex}");
                return false;
            }
            finally
            {
                // Runs even when saveMethod throws, so whatever was written before the exception
                // stays in the file.
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                    sw.Dispose();
                }
            }
        }

        public T Load(string name, Func<string, int, StreamReader, T> readMethod)
        {
            var path = GetPathForName(name);
            return LoadFromPath(name, path, readMethod);
        }

        public T LoadFromPath(string name, string? path, Func<string, int, StreamReader, T> readMethod)
        {
            // Returns default for a null path, a missing file or a wrong extension; only an
            // existing file rejected by the extension check is logged.
            if (path == null || !Paths.FileExists(path) || !path.ToLower().EndsWith(FileExtension))
            {
                if (Paths.FileExists(path))
                {
                    Log.CodingError($"SaveMgr.LoadFromPath() - failed: {path}");
                }
                return default(T);
            }

            StreamReader? sr = null;
            try
            {
                sr = new StreamReader(path);

                // The version starts at -1 before the first line is parsed.
                var fileVer = -1;
                Utilities.TryParse(sr.ReadLine(), ref fileVer);

                if (fileVer > CurrentFormatVersion)
                {
                    Log.Error($"SaveMgr.LoadFromPath() - failed.  File is newer than app: {path}, {fileVer} > {CurrentFormatVersion}");
                    return HandleNewerFormat(name, fileVer);
                }
                // The reader is already past the version line, so readMethod sees only the
                // payload.
                return readMethod(name, fileVer, sr);
            }
            catch (Exception ex)
            {
                Log.Error($"SaveMgr.SaveAs() - failed: {path}, {ex}");
                return default(T);
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                }
            }
        }

        public bool DeleteFileByName(string name)
        {
            return Paths.TryDeleteFile(GetPathForName(name), true);
        }

        /// <summary>
        /// No separator is inserted, so SaveFolder must end with one; with SaveFolder "Saves/" and
        /// extension ".rte", "Home" gives "Saves/Home.rte". A name that already begins with
        /// SaveFolder is returned unchanged as a full path.
        /// </summary>
        public string GetPathForName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            if (name != null && name.StartsWith(SaveFolder))
            {
                // It's already a full path
                return name;
            }

            return $"{SaveFolder}{name}{FileExtension}";
        }

    }

}
