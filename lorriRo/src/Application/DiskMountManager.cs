using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;
using Android.App;
using Android.Widget;
using Android.OS;
using Android.OS.Storage;
using Android.Content.PM;

namespace lorriRo.Application
{
    //============================================================================
    /// <summary>
    /// This class manages all the logic for choosing file paths for our persistent
    /// data across SD container mounts and the internal mount.  It also
    /// handles transferring or erasing user data when changing mounts.
    /// </summary>
    public static class DiskMountManager
    {
        //============================================================================
        /// <summary>
        /// This is the list of our iFly data file paths across container mounts,
        /// for finding our user data in current and in older versions.
        /// </summary>
        public static readonly List<DiskMount> AvailableMounts = new List<DiskMount>();

        // Local State
        //
        static bool s_WasInitialized = false;

        /// <summary>
        /// Stays null until a sync folder is found during the SD card search.
        /// </summary>
        public static string SyncPath = null;
        /// <summary>
        /// Stays null until a custom folder is found during the SD card search.
        /// </summary>
        public static string Custom2Path = null;

        //----------------------------------------------------------------------------
        /// <summary>
        /// This is the mount that we use for all our iFly data files, both
        /// persistent and cache.
        /// </summary>
        public static DiskMount CurrentDataMount { get; private set; }

        /// <summary>
        /// This message is a notice provided by DiskMountManager to warn the user 
        /// about known issues with their external SD card that may impact 
        /// their user experience.
        /// </summary>
        public static string SDCardIssue { get; private set; }

        /// <summary>
        /// This is the Internal mount
        /// </summary>
        public static DiskMount InternalMount { get; private set; }

        /// <summary>
        /// This is the Shared mount
        /// </summary>
        public static DiskMount SharedMount { get; private set; }

        /// <summary>
        /// This is the external SD Card mount, or null if not available.
        /// </summary>
        public static DiskMount SDCardMount { get; private set; }
        //----------------------------------------------------------------------------
        /// <summary>
        /// This is the user folder inside the internal application folder.
        /// </summary>
        public static string UserFolderPath { get; private set; }

        /// <summary>
        /// This is the resources folder inside the internal application folder.
        /// </summary>
        public static string ResourcesFolderPath { get; private set; }

        /// <summary>
        /// This is the core Application folder path on the internal mount.
        /// </summary>
        public static string ApplicationFolderPath { get; private set; }

        /// <summary>
        /// This is the folder path of all our log files.
        /// </summary>
        public static string LogFolderPath { get; private set; }

        /// <summary>
        /// This is where we store our saved flight plans.
        /// </summary>
        public static string SavedPlansPath { get; private set; }

        /// <summary>
        /// This is where we store flight log history.
        /// </summary>
        public static string FlightLogsPath { get; private set; }

        /// <summary>
        /// This is where we store documents.
        /// </summary>
        public static string DocsPath { get; private set; }

        /// <summary>
        /// This is where we store user custom waypoints.
        /// </summary>
        public static string CustomWaypointsPath { get; private set; }

        /// <summary>
        /// This is the root of all user pub file area.  It's the parent folder
        /// containing all of our iFly data folders.
        /// </summary>
        public static string PublicUserFolderPath { get; private set; }

        /// <summary>
        /// This is the fully qualified file path which stores the configuration
        /// of the disk mount currently being used.
        /// </summary>
        private static string CurrentMountFilePath => ( InternalMount.BasePath + "DiskMount.txt" );
        /// <summary>
        /// This is the fully qualified file path which stores the intent of a change 
        /// in Mounts.  We want to trigger data transfer on the next launch of app.
        /// </summary>
        private static string MoveMountPath => ( InternalMount.BasePath + "DiskMount_MOVED.txt" );
        /// <summary>
        /// This is the file path to drop a trigger for the other platforms to sync their
        /// data drive with ours.  Note: file doesn't exist, presence is just dirty flag.
        /// </summary>
        public static string DriveSyncTriggerPath => ( InternalMount.BasePath + "SyncDrive.txt" );

        /// <summary>
        /// This flag will return true if we are in the middle of transferring
        /// our data files from one mountpoint to another (e.g. to/from an SDCard)
        /// </summary>
        public static bool IsMountChanging
        {
            get
            {
                // The move file is present only between MoveMount and the next Initialize, which
                // deletes it.
                return System.IO.File.Exists( MoveMountPath );
            }
        }
        //====================================================================
        /// <summary>
        /// Simple object to sort out the mount locations of SD cards,
        /// providing information about each mount we've found.
        /// </summary>
        public class DiskMount
        {
            public string MountPath;					// full path to mount location
            public string MountFolder;			        // third segment of mount path
            public string BasePath;						// persistent user data
            public string DataPath;						// current version data
            public DiskMountType Type;					// Internal, Shared or SD
            public bool IsRemovable;					// e.g. SDCard is removable
            public bool IsWriteable;					// mounted writeable
            public long FreeSpaceMB;
            public long FreeSpaceBytes;
            public long TotalSpaceMB;

            public string BriefDescription
            {
                get
                {
                    if ( Type == DiskMountType.Internal )
                    {
                        return "in Internal memory";
                    }
                    else
                    {
                        return "on the removable SD Card";
                    }
                }
            }


            /// <summary>
            /// This is true if the persistent user data folder already exists.
            /// </summary>
            public bool DoesBasePathExist
            {
                get
                {
                    return Directory.Exists( BasePath );
                }
            }

            /// <summary>
            /// This is true if the current version data folder already exists.
            /// </summary>
            public bool DoesDataPathExist
            {
                get
                {
                    return Directory.Exists( DataPath );
                }
            }


            public long GetFreeSpaceMB()
            {
                FreeSpaceMB = _FindFreeSpaceMB();
                return FreeSpaceMB;
            }


            //----------------------------------------------------------------
            /// <summary>
            /// This factory method will create a new DiskMount only if the
            /// path exists.  We need not register non-existent paths.
            /// </summary>
            /// <returns>DiskMount object or null if folder doesn't exist</returns>
            public static DiskMount Create( DiskMountType type, string mountPath, bool isRemovable )
            {
                if ( !Directory.Exists( mountPath ) )
                {
                    Log.Info( "DiskMount - path not found: {0}, {1}, {2}", type, isRemovable, mountPath );
                    return null;
                }

                return new DiskMount( type, mountPath, isRemovable );
            }

            private DiskMount( DiskMountType type, string mountPath, bool isRemovable )
            {
                // A trailing slash is ensured so that BasePath and DataPath can be built by plain
                // string concatenation.
                if ( !mountPath.EndsWith( "/" ) )
                {
                    mountPath += "/";
                }

                // "/storage/7A2B-1701/Android/data/iFly.GPS/files/" splits into "", "storage",
                // "7A2B-1701", ..., so token 2 is the volume folder name that the SD card mount ID
                // uses.
                var tokens = mountPath.Split( '/' );
                if ( tokens.Length > 2 )
                {
                    MountFolder = tokens[ 2 ];
                }
                else
                {
                    MountFolder = MountPath;
                }

                MountPath = mountPath;
                BasePath = mountPath + "iFly/";
                DataPath = BasePath + "Data/";
                Type = type;
                IsRemovable = isRemovable;
                IsWriteable = _IsWriteable();
                FreeSpaceMB = _FindFreeSpaceMB();
                Log.Info( "DiskMount.Construct(): {0}, {1}, {2}MB, {3}, {4}", IsRemovable, IsWriteable, FreeSpaceMB, Type, this );
            }

            public override string ToString()
            {
                string writeable = IsWriteable ? "" : ",(READONLY)";
                string removable = IsRemovable ? ",<REMOVABLE>" : "";
                return "'" + MountPath + "' [" + Type.ToString() + ", " + FreeSpaceMB + " MB" + 
                    writeable + removable + "]";
            }
            /// <summary>
            /// This display string is used for showing in the setup user interface
            /// </summary>
            public string DisplayName
            {
                get
                {
                    // The result looks like "SDCard [7A2B-1701/]". MoveMount compares this text to
                    // decide whether the new mount differs from the current one.
                    return Type.ToString() + " [" + MountFolder + "/]";
                }
            }
            /// <summary>
            /// This display string shows the free and total space of the mount.
            /// </summary>
            public string DisplaySize
            {
                get
                {
                    return "("  + _GetMBDisplay( FreeSpaceMB ) + " free of " +
                        _GetMBDisplay( TotalSpaceMB ) + ")";
                }
            }

            private string _GetMBDisplay( long mb )
            {
                if ( mb < 2048 )
                {
                    return mb + " MB";   // whole MB if less than 2GB
                }
                else
                {
                    // At 2048 MB and above the size is shown in GB with one decimal, e.g. 3584 MB
                    // gives "3.5 GB".
                    return Math.Round( mb / 1024.0, 1 ) + " GB";
                }
            }

            public bool EnsureDataFolderExists()
            {
                try
                {
                    // A read-only mount is refused before any folder is created.
                    if ( !IsWriteable )
                    {
                        Log.Warn( "EnsureDataFolderExists() - failed, path is not writable: {0}", this );
                        return false;
                    }
                    if ( EnsureBaseFolderExists() )
                    {
                        if ( !DoesDataPathExist )
                        {
                            Log.Info( "EnsureDataFolderExists() - creating data folder: {0}", DataPath );
                            Directory.CreateDirectory( DataPath );
                        }
                    }
                    // Returns whether the Data folder exists at the end, so a folder made by an
                    // earlier run also counts as success.
                    return DoesDataPathExist;
                }
                catch ( Exception ex )
                {
                    Log.Info( "EnsureDataFolderExists() - failed with exception: {0}, {1}",
                        DataPath, ex );
                    return false;
                }
            }

            public bool EnsureBaseFolderExists()
            {
                try
                {
                    if ( !IsWriteable )
                    {
                        Log.Warn( "EnsureBaseFolderExists() - failed, path is not writable: {0}", this );
                        return false;
                    }
                    if ( !DoesBasePathExist )
                    {
                        Directory.CreateDirectory( BasePath );
                    }
                    // Returns whether the folder exists after the attempt; exceptions give false.
                    return DoesBasePathExist;
                }
                catch ( Exception ex )
                {
                    Log.Info( "EnsureBaseFolderExists() - failed with exception: {0}, {1}",
                        BasePath, ex );
                    return false;
                }
            }

            public void DeleteData()
            {
                try
                {
                    if ( DoesDataPathExist && IsWriteable )
                    {
                        // Deletion is limited to folders whose path contains "/iFly/Data/", so a
                        // wrong DataPath cannot remove anything outside an iFly data folder.
                        if ( DataPath.Contains( "/iFly/Data/" ) )
                        {
                            // Any failure here is swallowed, so a partly deleted folder is left as
                            // it is and is not reported.
                            Directory.Delete( DataPath, recursive: true );
                        }
                    }
                }
                catch
                {
                }
            }

            private long _FindFreeSpaceMB()
            {
                var stat = new StatFs( MountPath );
                long blockSize = stat.BlockSize;
                long bytesFree = stat.AvailableBlocks * blockSize;
                FreeSpaceBytes = bytesFree;
                long bytesTotal = stat.BlockCount * blockSize;
                // Shifting right by 20 divides by 1,048,576, so 5,368,709,120 bytes gives 5120 MB.
                TotalSpaceMB = bytesTotal >> 20;
                return bytesFree >> 20;
            }

            private bool _IsWriteable()
            {
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo( MountPath );
                    if ( dirInfo == null )
                        return false;

                    bool isRootReadOnly = ( ( dirInfo.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly );
                    string mountID = MountPath.ToLower();
                    bool isSDCard = mountID.Contains( "sdcard" ) ||
                        mountID.Contains( "external_sd" ) ||
                        mountID.Contains( "extsd" );
                    // Read-only roots and SD-like paths without an iFly folder are probed by
                    // really creating a folder, so this check can leave BasePath or DataPath
                    // behind on the card.
                    if ( isRootReadOnly || ( isSDCard && !Directory.Exists( BasePath ) ) )
                    {
                        if ( isSDCard )
                        {
                            string path = BasePath;
                            // If BasePath already exists, the probe moves on to DataPath; an
                            // existing DataPath counts as writeable without creating anything.
                            if ( Directory.Exists( path ) )
                            {
                                path = DataPath;
                                if ( Directory.Exists( path ) )
                                {
                                    Log.Info( "DiskMount.IsWriteable() - Data Folder already exists: {0}", path );
                                    return true;     // we already passed this earlier, assume good
                                }
                            }
                            try
                            {
                                Directory.CreateDirectory( path );
                                bool success = Directory.Exists( path );
                                Log.Info( "DiskMount.IsWriteable() - Test Folder created: {0}, {1}", success, path );
                                return success;
                            }
                            catch ( Exception ex )
                            {
                                // On KitKat, a failure to create the test folder is recorded as
                                // the known SD card access problem.
                                if ( MainActivity.IsKitKat )
                                {
                                    Log.Info( "Android KitKat SdCard Access Issue detected: {0}", path );
                                    MainActivity.HasKitKatIssue = true;
                                }
                                Log.Info( "DiskMount._IsWriteable() - failed to create directory: {0}, {1}", path, ex.Message );
                            }
                        }
                        Log.Info( "DiskMount - Not Writeable: {0}", MountPath );
                        return false;
                    }
                    Log.Info( "Found writable Mount: {0}", MountPath );

                    return true;

                }
                catch ( Exception ex )
                {
                    Log.Warn( "DiskMount._IsWriteable() - exception: {0}, {1}", MountPath, ex );
                    return false;
                }
            }
        }

        public enum DiskMountType
        {
            Internal,
            Shared,
            SDCard
        }
        //============================================================================



        //----------------------------------------------------------------------------
        /// <summary>
        /// This configures our file paths to support persistent data across
        /// application versions, and to support moving user data to/from SD card.
        /// It works both with Android KitKat (4.4.2), which requires API calls
        /// for data on the external storage, and Android Lollipop (5), which still
        /// allows direct path file IO.
        /// </summary>
        static DiskMountManager()
        {
            try
            {
                // KitKat is detected from the release string prefix "4.4".
                MainActivity.IsKitKat = Build.VERSION.Release.StartsWith( "4.4" );
                if ( MainActivity.IsKitKat )
                {
                    Log.Info( "Android KitKat detected." );
                }
                var rootState = System.Environment.GetFolderPath( System.Environment.SpecialFolder.LocalApplicationData );
                InternalMount = DiskMount.Create( DiskMountType.Internal, rootState, false );
                // Forced, so the internal mount is listed without the duplicate check whenever it
                // is writeable.
                _AddAvailableMount( InternalMount, forced: true );

                ApplicationFolderPath = InternalMount.BasePath;

                UserFolderPath = ApplicationFolderPath + "Assets/User/";
                if ( !Directory.Exists( ApplicationFolderPath + "Assets/" ) )
                {
                    Directory.CreateDirectory( ApplicationFolderPath + "Assets/" );
                }
                if ( !Directory.Exists( UserFolderPath ) )
                {
                    Directory.CreateDirectory( UserFolderPath );
                }
                ResourcesFolderPath = ApplicationFolderPath + "Assets/Resources/";
                if ( !Directory.Exists( ResourcesFolderPath ) )
                {
                    Directory.CreateDirectory( ResourcesFolderPath );
                }
                /// The first external files dir is the shared storage, the second one the SD card
                Java.IO.File[] externalMounts = MainActivity.Instance.GetExternalFilesDirs( null );
                // The index starts at -1 and is increased before the null check, so it still
                // counts skipped null entries: a null at index 0 means no Shared mount, and index
                // 1 is still taken as the SD card.
                int mountIdx = -1;
                foreach ( var mount in externalMounts )
                {
                    mountIdx++;
                    if ( mount == null )
                        continue;

                    var mountPath = mount.AbsolutePath;
                    // This flag describes the primary external storage. It is kept for index 0,
                    // and index 1 always counts as removable.
                    bool isRemovable = Android.OS.Environment.IsExternalStorageRemovable;
                    Log.Info( "Android ExternalFilesDir#{0} of {1}: {2}, {3}", mountIdx, externalMounts.Length, mountPath, mount );
                    if ( mountIdx == 0 )
                    {
                        SharedMount = DiskMount.Create( DiskMountType.Shared, mountPath, isRemovable );
                        _AddAvailableMount( SharedMount, forced: true );
                    }
                    else if ( mountIdx == 1 )
                    {
                        isRemovable = true;
                        SDCardMount = DiskMount.Create( DiskMountType.SDCard, mountPath, isRemovable );
                        _AddAvailableMount( SDCardMount, forced: true );
                    }
                }

                //----------------------------------------------------------------------
                /// Look through the known storage folders for further external cards.
                FindExternalSDCards();

                bool configured = false;
                // The public folders prefer SDCard, then Shared, then Internal. They are set here
                // from the mounts that exist, before Initialize reads the saved choice, so they
                // need not match CurrentDataMount.
                if ( SDCardMount != null )
                {
                    configured = _ConfigurePaths( "SDCard", SDCardMount );
                }
                else if ( SharedMount != null )
                {
                    configured = _ConfigurePaths( "Shared", SharedMount );
                }
                if ( !configured )
                {
                    configured = _ConfigurePaths( "Internal", InternalMount );
                }
            }
            catch ( Exception ex )
            {
                Log.Error( "DiskMountManager() static constructor failed: {0}", ex );
            }

            // If the constructor failed part way, the data mount still falls back to the internal
            // mount.
            if ( CurrentDataMount == null )
            {
                CurrentDataMount = InternalMount;
            }
        }

        /// <summary>
        /// Points all public user folders below the given mount's BasePath. Returns false only when
        /// mount is null or an exception occurs.
        /// </summary>
        static bool _ConfigurePaths( string pathType, DiskMount mount )
        {
            try
            {
                if ( mount != null )
                {
                    Log.Info( "User Data Folder Path Set to: {0}, {1}", pathType, mount );
                    /// for public sharing
                    LogFolderPath = mount.BasePath + "#Logs/";
                    SavedPlansPath = mount.BasePath + "#FlightPlans/";
                    FlightLogsPath = mount.BasePath + "#FlightTrails/";
                    CustomWaypointsPath = mount.BasePath + "#CustomWaypoints/";
                    DocsPath = mount.BasePath + "Documents/";
                    PublicUserFolderPath = mount.BasePath;
                    return true;
                }
            }
            catch ( Exception ex )
            {
                Log.Error( "_ConfigurePaths() - exception: {0}, {1}", mount, ex );
            }
            return false;
        }


        //----------------------------------------------------------------------------
        /// <summary>
        /// This calls on startup to determine the current persistent user 
        /// data folder path, and to handle changes in mounts, involving transferring
        /// data from filesystem to filesystem.
        /// </summary>
        public static void Initialize()
        {
            // Only the first call does any work; later calls return at once.
            if ( s_WasInitialized )
                return;
            s_WasInitialized = true;

            try
            {
                /// Swap the mount according to saved file conditions
                bool hadMountChange = _HandleChangedMount();

                // This must run after _HandleChangedMount, because a move that succeeds has
                // already saved the new mount type, and this step reads that type back from
                // DiskMount.txt.
                _DetermineCurrentMount();

                /// Wipe off user data if we've changed mounts
                if ( hadMountChange )
                {
                    _ClearDataFromUnusedMounts( CurrentDataMount, InternalMount, SharedMount, SDCardMount );
                }
            }
            catch ( Exception ex )
            {
                Log.Error( "DiskMountManager.Initialize() failed: {0}", ex );
            }

            ///--------------------------------------------------
            /// Ensure that the current data mount is still valid:
            try
            {
                // If the earlier steps threw, the internal mount is used, and its Data folder is
                // created below.
                if ( CurrentDataMount == null )
                {
                    CurrentDataMount = InternalMount;
                }
                if ( CurrentDataMount != null )
                {
                    CurrentDataMount.EnsureDataFolderExists();
                }

                Log.Info( "DiskMountManager.Initialize() - set current mount: {0}", CurrentDataMount );

            }
            catch ( Exception ex2 )
            {
                Log.Error( "DiskMountManager.Initialize2() failed: {0}", ex2 );
            }
        }

        /// <summary>
        /// Adds a writeable mount to AvailableMounts and returns whether it was added.
        /// </summary>
        static bool _AddAvailableMount( DiskMount mount, bool forced )
        {
            // Missing or read-only mounts are never listed, even when the mount is forced.
            if ( ( mount == null ) || !mount.IsWriteable ) 
                return false;

            // Free space is read again so that the duplicate check compares current byte counts.
            mount.GetFreeSpaceMB();
            // Forced mounts, which are the internal mount and those from GetExternalFilesDirs,
            // skip the duplicate check and are always added.
            if ( !forced )
            {
                foreach ( var entry in AvailableMounts )
                {
                    entry.GetFreeSpaceMB();
                    // Two mounts count as the same volume only when their free byte counts match
                    // exactly; a second path to the same storage reports the same number and is
                    // rejected here.
                    if ( entry.FreeSpaceBytes == mount.FreeSpaceBytes )
                    {
                        Log.Info( "Reject Mount, same as existing: {0} == {1}", mount, entry );
                        return false;
                    }
                }
            }
            Log.Info( "Adding Unique Mount: {0}, {1}", forced, mount );
            AvailableMounts.Add( mount );
            return true;
        }

        static string _GetMountID( DiskMount mount )
        {
            string mountID = mount.Type.ToString();
            if ( mount.Type == DiskMountType.SDCard )
            {
                // The ID looks like "SDCard:7A2B-1701". GetMount splits it on ':' and matches the
                // second part against MountFolder, which tells apart several SD cards of the same
                // type.
                mountID += ":" + mount.MountFolder;   /// just the mount folder
            }
            return mountID;
        }


        /// <summary>
        /// This method records the intent to move all user files from the current
        /// mount to the new mount.  The transfer is done on the next launch.
        /// </summary>
        /// <param name="newMount"></param>
        public static bool MoveMount( DiskMount newMount )
        {
            try
            {
                var newMountType = newMount.Type;

                // A move is recorded only to a writeable mount whose display name differs from the
                // current mount.
                if ( newMount != null && newMount.IsWriteable &&
                    newMount.DisplayName != CurrentDataMount.DisplayName )
                {
                    string statePath = MoveMountPath;
                    // The old file is removed first, because FileMode.CreateNew throws when the
                    // file already exists.
                    if ( File.Exists( statePath ) )
                    {
                        File.Delete( statePath );
                    }
                    // just write the current state out for success file transfer
                    StreamWriter writer = new StreamWriter( new FileStream( statePath, FileMode.CreateNew ) );
                    // The move file has two lines: the source mount ID first, then the destination
                    // mount ID. _HandleChangedMount reads them in that order.
                    writer.WriteLine( _GetMountID( CurrentDataMount ) );
                    writer.WriteLine( _GetMountID( newMount ) );
                    writer.Close();

                    Log.Info( "Created MoveMount file: {0}, {1}", File.Exists( statePath ), statePath );
                    return true;
                }
                Log.Error( "MoveMount failed: {0}, {1}, {2}", 
                    newMount.IsWriteable, newMount.DisplayName, CurrentDataMount.DisplayName );

            }
            catch ( Exception ex )
            {
                Log.Error( "DiskMountManager.MoveMount() failed: {0}, {1}", newMount, ex );
            }
            return false;
        }


        /// <summary>
        /// Deletes the Data folder on every given mount except currentMount; null entries are
        /// skipped.
        /// </summary>
        static void _ClearDataFromUnusedMounts( DiskMount currentMount, params DiskMount[] allMounts )
        {
            foreach ( var mount in allMounts )
            {
                // Mounts are compared by reference; only the exact current object is spared.
                if ( ( mount != null ) && ( mount != currentMount ) )
                {
                    mount.DeleteData();
                }
            }
        }


        /// <summary>
        /// This method peeks at MoveMount indicator file, indicating to transfer user files from one
        /// cards file system to another.
        /// </summary>
        static bool _HandleChangedMount()
        {
            try
            {
                string statePath = MoveMountPath;
                if ( File.Exists( statePath ) )
                {
                    StreamReader reader = new StreamReader( new FileStream( statePath, FileMode.Open ) );
                    var s = reader.ReadLine();
                    var srcMount = GetMount( s, out var srcType );
                    s = reader.ReadLine();
                    var destMount = GetMount( s, out var destType );
                    reader.Close();

                    // The move file is deleted before any data is copied, so a copy that fails or
                    // is cut short is not tried again on the next launch.
                    File.Delete( statePath );

                    Log.Warn( "Mount Changed!  Data Transfer started....: {0} => {1}", srcMount, destMount );
                    if ( ( srcMount != null ) && ( destMount != null ) && ( srcMount != destMount ) )
                    {
                        // On a failed copy, CurrentDataMount is left alone, and
                        // _DetermineCurrentMount later takes it from the saved DiskMount.txt.
                        if ( _MoveData( srcMount, destMount ) )
                        {
                            CurrentDataMount = destMount;
                            _SaveCurrentMount();

                            if ( srcMount != null )
                            {
                                // The source data is deleted only after every file was copied
                                // without an exception.
                                srcMount.DeleteData();
                            }
                        }
                    }
                    // True means a move file was found, whether or not the data was copied, so
                    // Initialize then deletes the Data folder on every mount except the current
                    // one.
                    return true;
                }
                return false;
            }
            catch ( Exception ex )
            {
                Log.Error( "_HandleChangeMount() - failed with exception: {0}", ex );
                // An exception also reports a mount change, so Initialize still clears the Data
                // folders on the mounts that are not current.
                return true;
            }
        }

        /// <summary>
        /// This static method copies our iFly data folder from one mount
        /// to another, replacing files with the same name.
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        static bool _MoveData( DiskMount src, DiskMount dest )
        {
            try
            {
                // The destination Data folder must exist and be writeable before any copy starts.
                if ( dest.EnsureDataFolderExists() )
                {
                    // With no Data folder on the source there is nothing to copy, so this returns
                    // false and the mount is not switched.
                    if ( src.DoesDataPathExist )
                    {
                        string srcPath = src.DataPath;
                        string destPath = dest.DataPath;

                        //Now Create all of the directories
                        foreach ( string dirPath in Directory.GetDirectories( srcPath, "*",
                            SearchOption.AllDirectories ) )
                        {
                            // Each source path is mapped to the destination by replacing the
                            // srcPath prefix with destPath, which keeps the folder tree the same
                            // below Data/.
                            Directory.CreateDirectory( dirPath.Replace( srcPath, destPath ) );
                        }

                        //Copy all the files & Replaces any files with the same name
                        string[] files = Directory.GetFiles( srcPath, "*.*", SearchOption.AllDirectories );
                        Log.Info( "Moving Data to new Mount, #Files = {0}", files.Length );
                        foreach ( string newPath in files )
                        {
                            string destFilePath = newPath.Replace( srcPath, destPath );
                            // Files that already exist at the destination are overwritten, so
                            // repeating a move gives the same result.
                            File.Copy( newPath, destFilePath, overwrite: true );
                        }
                        Log.Info( "DiskMountManager.MoveData() - succeeded: {0} => {1}", src, dest );

                        return true;
                    }
                    else
                    {
                        Log.Info( "Move Data - nothing to move!" );
                    }
                }
                else
                {
                    Log.Info( "New Mount is broken, can't move the data!" );

                }
            }
            catch ( Exception ex )
            {
                Log.Error( "DiskMountManager._MoveData() failed: {0}", ex );
            }
            Log.Warn( "DiskMountManager.MoveData() - Failed: {0} => {1}", src, dest );
            return false;
        }

        /// <summary>
        /// This method determines from our persistent state which disk mount
        /// has been chosen, or if that is not found, uses the mount with the most free space.
        /// </summary>
        static void _DetermineCurrentMount()
        {
            string statePath = CurrentMountFilePath;
            if ( File.Exists( statePath ) )
            {
                using ( FileStream fstream = new FileStream( statePath, FileMode.Open ) )
                {
                    StreamReader reader = new StreamReader( fstream );
                    var mountType = reader.ReadLine();

                    // Because GetMount falls back to InternalMount, a saved SD card that is no
                    // longer present is turned back into a missing SD card here.
                    var mount = GetMount( mountType, out var type );
                    if ( ( mountType != null ) && mountType.StartsWith( DiskMountType.SDCard.ToString() ) &&
                        ( ( mount == null ) || ( mount.Type != DiskMountType.SDCard ) ) )
                    {
                        type = DiskMountType.SDCard;
                        mount = null;
                    }
                    string error = null;
                    if ( mount != null )
                    {
                        if ( mount.EnsureDataFolderExists() )
                        {
                            CurrentDataMount = mount;
                            return;        /// yay, we're done!
                        }
                        else
                        {
                            error = "Data Folder not found: '" + mount.BasePath + "'";
                        }
                    }
                    else
                    {
                        error = "Mount not found: " + mountType;
                    }
                    // SDCardIssue is set only when the saved choice was an SD card, so the user is
                    // warned about card problems and not about other mounts.
                    if ( type == DiskMountType.SDCard )
                    {
                        SDCardIssue = error;
                    }
                    CurrentDataMount = InternalMount;
                }
            }
            else
            {
                //----------------------------------------------
                /// Look for the mount with the most free space
                DiskMount biggestMount = InternalMount;
                foreach ( var mount in AvailableMounts )
                {
                    // The comparison is strict, so on a tie the internal mount or the earlier
                    // entry in the list is kept.
                    if ( mount.FreeSpaceBytes > biggestMount.FreeSpaceBytes )
                    {
                        biggestMount = mount;
                    }
                }
                CurrentDataMount = biggestMount;
            }
            // DiskMount.txt is written only when it did not exist, so on first launch the mount
            // with most free space becomes the saved choice.
            if ( !File.Exists( statePath ) )
            {
                _SaveCurrentMount();
            }
        }

        /// <summary>
        /// Saves the current mount type, using the internal mount when none is set.
        /// </summary>
        static void _SaveCurrentMount()
        {
            if ( CurrentDataMount == null )
            {
                CurrentDataMount = InternalMount;
            }
            SaveCurrentMount( CurrentDataMount.Type );
        }
        //----------------------------------------------------------------------------

        /// <summary>
        /// This method saves the current mountType chosen by the user, for
        /// persistent retrieval between app executions.
        /// </summary>
        public static void SaveCurrentMount( DiskMountType mountType )
        {
            try
            {
                string statePath = CurrentMountFilePath;

                if ( File.Exists( statePath ) )
                {
                    // The old file is removed first, because FileMode.CreateNew throws when the
                    // file already exists.
                    File.Delete( statePath );
                }
                // just write the current state out for success file transfer
                StreamWriter writer = new StreamWriter( new FileStream( statePath, FileMode.CreateNew ) );
                // When the type matches the current mount, its full mount ID is written, so a
                // chosen SD card keeps its folder and GetMount finds that same card.
                string mountID = ( ( CurrentDataMount != null ) && ( CurrentDataMount.Type == mountType ) ) ?
                    _GetMountID( CurrentDataMount ) : mountType.ToString();
                writer.WriteLine( mountID );
                writer.Close();

            }
            catch ( Exception ex )
            {
                Log.Error( "DiskMountManager.SaveCurrentMount() failed: {0}", ex );
            }
        }
        //============================================================================
        private static DiskMount GetMount( string mountTypeStr, out DiskMountType mountType )
        {
            try
            {
                string mountPath = null;
                if ( mountTypeStr.Contains( ":" ) )
                {
                    var tokens = mountTypeStr.Split( ':' );
                    mountTypeStr = tokens[ 0 ];
                    mountPath = tokens[ 1 ];
                }
                // Text that is not an enum name throws and lands in the catch below.
                mountType = (DiskMountType)Enum.Parse( typeof( DiskMountType ), mountTypeStr );

                foreach ( var mount in AvailableMounts )
                {
                    if ( mount.Type == mountType )
                    {
                        if ( mountPath != null )
                        {
                            if ( mount.MountFolder != mountPath )
                                continue;
                        }
                        return mount;
                    }
                }
            }
            catch ( Exception ex )
            {
                Log.Error( "GetMount() - exception: {0}, {1}", mountTypeStr, ex );
            }
            Log.Error( "GetMount() - failed: {0}", mountTypeStr );
            // On any failure, including unknown text that makes Enum.Parse throw, the result falls
            // back to InternalMount and reports the type as Internal.
            mountType = DiskMountType.Internal;
            return InternalMount;
        }

        public static DiskMount GetMount( DiskMountType mountType )
        {
            if ( mountType == DiskMountType.Internal )
                return InternalMount;
            if ( mountType == DiskMountType.SDCard )
                return SDCardMount;
            else
                return SharedMount;
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// This method remembers the first iFlyData sync folder found
        /// below the given storage path.
        /// </summary>
        private static void _QueryForSyncPath( string basePath )
        {
            // The first sync folder found wins; later storage paths are not checked.
            if ( SyncPath == null )
            {
                try
                {
                    // basePath has no trailing slash, e.g. "/storage/7A2B-1701" gives
                    // "/storage/7A2B-1701/iFlyData/sync/".
                    string syncPath = basePath + "/iFlyData/sync/";
                    if ( Directory.Exists( syncPath ) )
                    {
                        SyncPath = syncPath;
                        Log.Info( "Found Data Sync folder: {0}", syncPath );
                    }
                    else
                    {
                        Log.Info( "Sync Path not found here: {0}", syncPath );
                    }
                }
                catch ( Exception ex )
                {
                    Log.Error( "QueryForSyncPath() - failed: {0}, {1}", basePath, ex );
                }
            }
        }
        //----------------------------------------------------------------------------
        /// <summary>
        /// This method remembers the first iFlyData custom folder found
        /// below the given storage path.
        /// </summary>
        private static void _QueryForCustom2Path( string basePath )
        {
            // The first custom folder found wins; later storage paths are not checked.
            if ( Custom2Path == null )
            {
                try
                {
                    string custom2Path = basePath + "/iFlyData/custom/";
                    if ( Directory.Exists( custom2Path ) )
                    {
                        Custom2Path = custom2Path;
                        Log.Info( "Found Custom2Path: {0}", custom2Path );
                    }
                    else
                    {
                        Log.Info( "Custom2Path not found here: {0}", custom2Path );
                    }
                }
                catch ( Exception ex )
                {
                    Log.Error( "_QueryForCustom2Path() - failed: {0}, {1}", basePath, ex );
                }
            }
        }
        //------------------------------------------------------------------------

        //=============================================================================
        /// <summary>
        /// This method looks through the known storage folders to find removable
        /// SD cards, as well as any sync and custom data folders on them.
        /// </summary>
        private static void FindExternalSDCards()
        {
            Log.Info( "Finding External SD Card Path..." );

            // Each folder listed here is searched for subfolders with SD card names.
            var paths = new[] {
                "/storage/",
                "/storage/external/",
                "/Removable/",
                "/mnt/",
                "/mnt/sdcard/",
                "/mnt/sdcard/extStorages/"
                  };
            foreach ( var path in paths )
            {
                _FindExternalSDCards( path );
            }
            //----------------------------------------------
            /// Then look at the volume folders directly below /storage/.

            try
            {
                // Volume folders directly under /storage/ are checked by their name pattern and
                // not by the SD card names.
                string storageBasePath = "/storage/";

                if ( Directory.Exists( storageBasePath ) )
                {
                    var storageFolders = Directory.GetDirectories( storageBasePath );

                    ///--------------------------------------------
                    /// This handles the Android8 new style of directories:
                    //      e.g. /storage/7A2B-1701
                    if ( storageFolders != null )
                    {
                        foreach ( var baseFolder in storageFolders )
                        {
                            var folder = Path.GetFileName( baseFolder );

                            // Matches volume folder names such as "7A2B-1701": at least 6
                            // characters, the first '-' at index 4 or later, and characters 0 to 3
                            // hex.
                            if ( ( folder.Length >= 6 ) && ( folder.IndexOf( '-' ) >= 4 ) &&
                                _IsHexDigit( folder, 0, 3 ) )
                            {
                                Log.Info( "Found Android8-style External Card: {0}, {1}", folder, baseFolder );
                                _FindValidMount( baseFolder );
                                _QueryForSyncPath( baseFolder );
                                _QueryForCustom2Path( baseFolder );
                            }
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                Log.Error( "DiskMountMgr.FindExternalSDCards() - failed looking through storage: {0}", ex );
            }
        }

        /// <summary>
        /// Returns true only when every character from indexStart to indexEnd, both included, is a
        /// hex digit; an indexEnd past the end of the string returns false.
        /// </summary>
        static bool _IsHexDigit( string path, int indexStart, int indexEnd )
        {
            if ( indexEnd >= path.Length )
                return false;

            for ( int i = indexStart; i <= indexEnd; i++ )
            {
                char c = path[ i ];

                // Only digits and the uppercase letters A to F pass, because any character above
                // 'F' is rejected, so a folder like "7a2b-1701" does not match.
                if ( !char.IsLetterOrDigit( c ) || ( c > 'F' ) )
                {
                    return false;
                }
            }
            return true;
        }

        static void _FindExternalSDCards( string basePath )
        {
            _FindExternalSDCards( basePath, false );
        }

        static void _FindExternalSDCards( string basePath, bool queryOnly )
        {
            try
            {
                if ( !Directory.Exists( basePath ) )
                    return;     /// nothing to find here, basePath doesn't exist

                ///--------------------------------------------
                /// Find applicable external SD Card here... 
                var extSDCards = Directory.GetDirectories( basePath );

                var folderNames = new string[ extSDCards.Length ];

                var sb = new StringBuilder( 500 );
                int idx = 0;
                foreach ( var path in extSDCards )
                {
                    var folder = Path.GetFileName( path );
                    folderNames[ idx++ ] = folder;
                    sb.Append( folder +", " );
                }
                // Every folder found is logged, matching or not.
                Log.Info( "_FindExternalSDCard(): {0}, {1} [{2}]", basePath, extSDCards.Length, sb.ToString() );

                // In query-only mode the folders are only logged, and no mount is added.
                if ( queryOnly )
                    return;

                foreach ( var folderName in folderNames )
                {
                    string folder = folderName.ToLower();
                    // Folders are matched by name, with no regard to case, against common SD card
                    // folder names.
                    if ( folder.Contains( "sdcard" ) ||
                        folder.Contains( "external_sd" ) ||
                        folder.Contains( "extsd" ) ||
                        folder.Contains( "external" ) ||
                        folder.Contains( "microsd" ) )
                    {
                        // basePath ends with '/', so this gives e.g. "/storage/extSdCard" with no
                        // trailing slash.
                        string path = basePath + folderName;
                        _FindValidMount( path );
                        _QueryForSyncPath( path );
                        _QueryForCustom2Path( path );
                    }
                }
            }
            catch ( Exception ex )
            {
                Log.Error( "DiskMountManager._FindExternalSDCards() failed: {0}, {1}", basePath, ex.Message );
            }
        }




        /// <summary>
        /// This method tentatively accepts a new mount, if we can verify
        /// we can create our application paths at that location.
        /// </summary>
        /// <param name="folder"></param>
        private static void _FindValidMount( string folder )
        {
            // Returns null when the app folder cannot be made, and then no mount is created.
            string goodMountPath = _EnsureMountPathExists( folder );
            if ( goodMountPath != null )
            {
                DiskMount mount = DiskMount.Create( DiskMountType.SDCard, goodMountPath, true );
                // Only writeable card folders are considered further.
                if ( mount.IsWriteable )
                {
                    if ( _AddAvailableMount( mount, forced: false ) )
                    {
                        // Among all SD card candidates, the one with most free MB wins, even over
                        // the mount found through GetExternalFilesDirs.
                        if ( ( SDCardMount == null ) || ( mount.FreeSpaceMB > SDCardMount.FreeSpaceMB ) )
                        {
                            SDCardMount = mount;
                            Log.Info( "Setting SDCardMount to: {0}", mount );
                        }
                    }
                }
            }
        }

        //----------------------------------------------------------------------------
        /// <summary>
        /// This method returns the application files path on the SD drive,
        /// creating it if needed, or null if it can't be created.
        /// </summary>
        /// <param name="extSDPath"></param>
        /// <returns></returns>
        private static string _EnsureMountPathExists( string extSDPath )
        {
            // These segments are appended in order to build the app folder path on the card.
            string[] checkFolders = { "/Android", "/data", "/iFly.GPS", "/files" };
            try
            {
                /// look for regular 
                string direct = extSDPath + "/Android/data/iFly.GPS/files";
                // If the app folder already exists on the card, it is used without creating
                // anything.
                if ( Directory.Exists( direct ) )
                {
                    return direct;
                }

                // If not found, we'll create the path
                foreach ( var checkFolder in checkFolders )
                {
                    // Each segment is added to extSDPath in turn, so "/storage/extSdCard" grows to
                    // "/storage/extSdCard/Android/data/iFly.GPS/files".
                    extSDPath += checkFolder;
                    if ( !Directory.Exists( extSDPath ) )
                    {
                        Directory.CreateDirectory( extSDPath );
                    }
                }
                return Directory.Exists( direct ) ? direct : null;
            }
            catch ( Exception ex )
            {
                string msg = ex.Message;
                Log.Warn( "DiskMountManager._EnsureMountPathExists() failed: {0}, {1}", extSDPath, msg );
                // On KitKat, a "denied" error marks the known SD card access problem for
                // MainActivity.
                if ( MainActivity.IsKitKat && msg.Contains( "denied" ) )
                {
                    Log.Info( "KitKat SdCard Access Denied, detected: {0}", extSDPath );
                    MainActivity.HasKitKatIssue = true;
                }
            }
            return null;
        }
    }//class

}//namespace
