/*
 * Keeps a static registry with one shared record per normalized file path, plus the objects that
 * use that file, and switches those users on and off as a group. GetOrCreateFileResource
 * normalizes the path and returns the registered instance, or builds a new one, which registers
 * itself in its constructor. DisableUsage and EnableUsage walk the users under UsersLock.
 * EnableUsage also raises DataSourceVersion, clears the file's corruption mark, and calls
 * OnResourceUpdated on each user before Enable. Corrupted resource files are tracked in a static
 * list keyed by filename rather than full path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo.Data {
    public class FileResource {
        private string _filePath;
        //--Instance Variables--

        public string Filename { get; private set; }

        /// <summary>
        /// Setting the path also derives Filename, so the two always change together; corruption
        /// lookups key on Filename, not on this path.
        /// </summary>
        public string Filepath {
            //NOTE: the NAME must always match the filename here, as MANY things depend on it...
            get { return _filePath; } 
            set { 
                _filePath = value;
                this.Filename = Utilities.Paths.GetFileNameFromPath(value);
            }
        }

        /// <summary>
        /// AddUser, RemoveUser, DisableUsage, EnableUsage and IsEnabled all take UsersLock before
        /// touching this list.
        /// </summary>
        public List<IFileResourceUser> Users = new List<IFileResourceUser>();

        public readonly object UsersLock = new object();

        public string DataVersion;

        /// <summary>
        /// Starts at 1 and rises by one on each EnableUsage call, so after two enables it reads 3.
        /// </summary>
        public int DataSourceVersion { get; private set; } = 1;

        /// <summary>
        /// Private, so instances come from GetOrCreateFileResource; a null user leaves the users
        /// list empty.
        /// </summary>
        private FileResource(string filepath, IFileResourceUser user) {

            

            // Normalized before storing, so the registry key matches lookups, which normalize the
            // same way.
            filepath = _FormatPath(filepath);

            //--Set--
            this.Filepath = filepath;

            //--Initial User--
            if (user != null) {
                Users.Add(user);
            }

            //--Register--
            if (RegisteredFileResources.ContainsKey(filepath)) { 
                // A second instance for the same path replaces the earlier one in the registry;
                // the earlier object is only dropped from the dictionary.
                Log.Warn("Duplicate FileResources for filepath: {0}", filepath);
                RegisteredFileResources.Remove(filepath);
            }

            RegisteredFileResources.Add(filepath, this);
        }

        public override string ToString() {
            // Gives, for example, FileResource[a/b.dat, #2, firstUser], or FileResource[a/b.dat,
            // #0] when there are no users.
            return "FileResource["+this.Filepath +", #"+this.Users.Count+ (Users.Count==0 ? "" : ", "+Users[0])+"]";
        }

        //--Interface--

        public void AddUser(IFileResourceUser user) {
            lock (this.UsersLock) { 
                // A user already in the list is rejected with a warning, so this path adds each
                // user at most once.
                if (this.Users.Contains(user)) {
                    Log.Warn("FileResource.AddUsers() - already contained: {0}", user);
                    return;
                }

                this.Users.Add(user);

                //--User-count debugging---
                if (this.Users.Count == 10) {
                    // Fires only when the count reaches exactly 10, so it warns once as the list
                    // grows past that mark.
                    Log.Warn("FileResource with TEN users!  This is not normal, and might indicate a bug: {0}, {1}", this, user);
                }
            }
        }//------------------------

        public void RemoveUser(IFileResourceUser user) {
            lock (this.UsersLock) { 
                // Removing a user that is not in the list does nothing.
                if (this.Users.Contains(user)) {
                    this.Users.Remove(user);
                }
            }
        }//----------------------

        public void DisableUsage() { 
            lock(this.UsersLock) { 
                 //NOTE: Count can change within this loop
                for(int i = this.Users.Count - 1; i >= 0; i--) { 
                    // The loop walks from the end, so if a Disable call shrinks the list, the
                    // lower indices still point at users not yet visited; an exception from one
                    // user is logged and the rest still run.
                    var u = this.Users[i];
                    try {
                        u.Disable();
                    } catch (Exception ex) {
                        Log.Error("FileResource.DisableUsage() - failed with exception: {0}, {1}", u, ex);
                    }
                }
            }
        }//--------------

        /// <summary>
        /// True if at least one user reports enabled; false when there are no users.
        /// </summary>
        public bool IsEnabled {
            get {
                lock(this.UsersLock) { 
                    foreach(var u in this.Users) {
                        if (u.IsEnabled) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }//-------------

        public void EnableUsage() {
            // Raised before any user is notified, so users see the new version inside
            // OnResourceUpdated.
            this.DataSourceVersion++; 
            // The corruption mark is cleared by filename, so every path sharing this filename
            // loses its mark too.
            if (CorruptedResourceFiles.Contains(this.Filename)) 
                CorruptedResourceFiles.Remove(this.Filename); //NOTE: we remove upon (re-)enabling...

            lock(this.UsersLock) {
                for (int i = this.Users.Count - 1; i >= 0; i--) { 
                    // The same backward walk and per-user error handling as DisableUsage; if
                    // OnResourceUpdated throws, that user's Enable is skipped.
                    var u = this.Users[i];
                    try {

                        //--NOTIFY First!  Some users (eg, VectorLayer,etc) will update their data format here...
                        u.OnResourceUpdated();

                        u.Enable();
                    } catch (Exception ex) {
                        Log.Error("FileResource.EnableUsage() - failed with exception: {0}, {1}", u, ex);
                    }
                }
            }
        }//--------------

        public bool FileExists() {
            return Utilities.Paths.FileExists(this.Filepath);
        }//-------------





        //==============================================================================================
        //  STATICS
        //==============================================================================================

        public static Dictionary<string, FileResource> RegisteredFileResources = new Dictionary<string, FileResource>();

        /// <summary>
        /// Holds bare filenames, matched against Filename, with no duplicates.
        /// </summary>
        public static List<string> CorruptedResourceFiles = new List<string>();

        /// <summary>
        /// Kept apart from CorruptedResourceFiles, so EnableUsage never clears entries here; it
        /// holds whatever path strings callers pass, without duplicates.
        /// </summary>
        public static List<string> OtherCorruptedDataFiles = new List<string>();

        public static void RegisterOtherCorruptedFile(string filepath) {
            if (!OtherCorruptedDataFiles.Contains(filepath)) { 
                OtherCorruptedDataFiles.Add(filepath);
            }
        }//------

        /// <summary>
        /// A null resource is ignored.
        /// </summary>
        public static void RegisterCorruptedResourceFile(FileResource rf) {
            if (rf != null) { 
                RegisterCorruptedResourceFile(rf.Filename);
            }
        }


        public static void RegisterCorruptedResourceFile(string filename) {

            //NOTE: we search by filename (not filepath)...
            if (!CorruptedResourceFiles.Contains(filename)) { 
                CorruptedResourceFiles.Add(filename);
            }
        }//-----------

        public static FileResource GetOrCreateFileResource(string filepath) {
            return GetOrCreateFileResource(filepath, null);
        }//------------------

        public static FileResource GetOrCreateFileResource(string filepath, IFileResourceUser user) {
            FileResource rf;
            // On a hit, a non-null user is added if it is not already present. On a miss, the raw
            // path goes to the constructor, which normalizes it again.
            if (!RegisteredFileResources.TryGetValue(_FormatPath(filepath), out rf)) {
                rf = new FileResource(filepath, user);
            } else { 
                if (user != null) { 
                    if (!rf.Users.Contains(user)) {
                        Log.Info("Adding FileResource User: {0}, {1}, {2}", rf.Users.Count, user, filepath);
                        rf.AddUser(user);
                    } else { 
                        Log.Warn("Adding FileResource User-DUPLICATE: {0}, {1}, {2}", rf.Users.Count, user, filepath);
                    }
                }
            }

            return rf;
        }//------------------

        public static FileResource GetFileResource(string filepath) {
            // Null or empty paths return null without a lookup; other misses also return null.
            if (string.IsNullOrEmpty(filepath)) return null;
            FileResource rf;
            RegisteredFileResources.TryGetValue(_FormatPath(filepath), out rf);
            return rf;
        }//------------

        /// <summary>
        /// Converts backslashes to forward slashes. A doubled pair is replaced first, so a path
        /// with two backslash characters between a and b becomes a/b rather than a//b, and a single
        /// backslash also becomes one slash. A null path throws here.
        /// </summary>
        private static string _FormatPath(string filepath) { 
            if (filepath.Contains("\\\\")) { 
                filepath = filepath.Replace("\\\\","/");
            }
            if (filepath.Contains("\\")) { 
                filepath = filepath.Replace("\\","/");
            }
            return filepath;
        }

    }//---------------------
}
