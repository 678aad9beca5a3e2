/*
 * Mirrors data folders from an attached drive into the local data directories, in two stages
 * across an application restart. SelectSync checks that the sync path holds folders, confirms with
 * the user, writes a trigger file and restarts. On the next start, DoSyncNowIfSelected finds that
 * file, deletes it and runs the copy. Each mapped source folder is synced recursively: destination
 * files absent from the source are deleted, new or changed files are copied, and counts, bytes and
 * elapsed time accumulate in static fields that NotifyUserOfSyncCompleted later shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace lorriRo.Updating
{
  internal static class DriveSync
  {
    /// <summary>
    /// These static counters are shared between DoSync and the completion message. DoSync resets
    /// the folder, added, deleted and matched counts at its start.
    /// </summary>
    public static int FoldersSynced = 0;
    public static int FilesAddedOnSync = 0;
    public static int FilesUpdatedOnSync = 0;
    public static int FilesDeletedOnSync = 0;
    public static int FilesMatchedOnSync = 0;
    public static long TotalBytesCopied = 0;
    public static Time SyncTime = Time.ApplicationTime;

    /// <summary>
    /// Filled lazily from the disk mount manager and then kept for the life of the process.
    /// </summary>
    private static string _triggerPath;
    private static Dictionary<string, string> _paths;
    private static string _syncPath;

    private static String TriggerPath
    {
      get 
      { 
        if( _triggerPath == null )
          _triggerPath = lorriRo.Application.DiskMountManager.DriveSyncTriggerPath;
        return _triggerPath; 
      }
    }

    public static String SyncPath
    {
      get 
      {
        if( _syncPath == null )
        {
          try
          {
            // Uses the mount manager's path when it is set, otherwise a fixed fallback. On an
            // exception the cache stays null, so the lookup runs again on the next read.
            if (lorriRo.Application.DiskMountManager.SyncPath != null)
            {
              _syncPath = lorriRo.Application.DiskMountManager.SyncPath;
            }
            else
            {
              _syncPath = "/mnt/usbotg/iFlyData/sync/";
            }
          }
          catch( Exception ex )
          {
            Log.Error( "DriveSync._FindSyncPath() - failed: {0}", ex );
            _syncPath = null;
          }
        }
        return _syncPath; 
      }
    }

    /// <summary>
    /// if true, pops up an alert after startup if the sync was completed.
    /// </summary>
    public static Boolean WasSyncCompletedOnStartup { private set; get; }

    /// <summary>
    /// Returns true if notification is pending, soon to be finished.
    /// </summary>
    /// <returns></returns>
    public static Boolean NotifyUserOfSyncCompleted()
    {
      if( WasSyncCompletedOnStartup )
      {
        // The dialog is queued for the next tick, so this method returns true before the user sees
        // it.
        Platform.Instance.ExecuteOnNextTick( () =>
        {
          // Shifting the byte total right by 10 gives whole KB, which is printed with thousands
          // separators.
          long totalKBCopied = TotalBytesCopied >> 10;
          iMessageBox.ShowModal( null, 
            "iFly Data Drive Sync was completed at startup.\n\n" +
            "  Folders Synced: " + FoldersSynced + "\n" +
            "  Files Added: " + FilesAddedOnSync + "\n" +
            "  Files Updated: " + FilesUpdatedOnSync + "\n" +
            "  Files Deleted: " + FilesDeletedOnSync + "\n" +
            "  Files Matched: " + FilesMatchedOnSync + "\n" +
            "  Total KB Copied: " + totalKBCopied.ToString( "#,###,##0" ) + "\n" +
            "  Total Sync Time: " + SyncTime, 
            "Drive Sync Completed", iMessageBox.Buttons.OK );
        } );
        return true;
      }
      return false;
    }

    /// <summary>
    /// IsDriveSyncing = true when sync takes place, until the iFly app starts up.
    /// </summary>
    public static Boolean IsDriveSyncing { private set; get; }

    public static Boolean SelectSync()
    {
      // The prompt is offered only when the sync path exists and holds at least one folder.
      if( !CanSync() )
      {
        return false;
      }

      // Set before each dialog, because the two prompts are shown separately.
      iMessageBox.HighlightButtonIndex = 2;
      iDialogResult dialogRes = iMessageBox.ShowModal( null, "Would you like to Sync Data from the attached data drive?\n\n" +
        "(Path: " + DriveSync.SyncPath + ")", "Sync to Data Drive", iMessageBox.Buttons.YesNo, "Drive Sync", "Web Sync" );
      if( dialogRes != iDialogResult.Yes )
        return false;

      iMessageBox.HighlightButtonIndex = 2;
      if( iMessageBox.ShowModal( null, "Doing a Drive Sync requires iFly to restart, and the files will then be synced upon next startup.\n\n" +
          "This process often takes 2 minutes to 30 minutes depending upon the amount of data to be copied, and the speed of the data transfer.\n\n" +
          "Tap 'OK' to shutdown iFly and begin this sync upon restart, or 'Cancel' to keep your data unchanged.",
          "Restart iFly for Data Sync - Confirmation", iMessageBox.Buttons.OKCancel ) == iDialogResult.OK )
      {
        try
        {
          // On the next start, ShouldSyncNow checks only that the trigger file exists, not what it
          // contains.
          StreamWriter writer = new StreamWriter( new FileStream( TriggerPath, FileMode.Create ) );
          writer.WriteLine( "DataSync!" );
          writer.Close();

          Log.Info( "Created DriveSync Trigger file: {0}, {1}", File.Exists( TriggerPath ), TriggerPath );

          // next time running, this path will sync the data...
          Platform.Instance.RestartApplication();

          // This is the only path that returns true: both prompts accepted and the trigger
          // written.
          return true;
        }
        catch( Exception ex )
        {
          // A write failure is logged, and the app keeps running with no sync pending.
          Log.Error( "DriveSync.Prompt() - failed: {0}", ex );
        }
      }

      return false;
    }

    public static Boolean ShouldSyncNow()
    {
      return File.Exists( TriggerPath );
    }

    public static Boolean DoSyncNowIfSelected()
    {
      try
      {
        if( ShouldSyncNow() )
        {
          Log.Warn( "##########################################################################################" );
          Log.Warn( "DriveSync - Triggered: {0} ###############################################################", TriggerPath );
          Log.Warn( "##########################################################################################" );
          // The trigger is deleted before syncing, so each trigger starts at most one sync even if
          // the copy fails or is interrupted.
          File.Delete( TriggerPath );
          // Cleared again in the finally block of _DoSyncNow.
          IsDriveSyncing = true;
          _DoSyncNow();
          // True means a sync was attempted, not that it succeeded, because _DoSyncNow handles its
          // own errors.
          return true;
        }
        return false;
      }
      catch( Exception ex )
      {
        Log.Error( "DoSyncNowIfSelected() - exception: {0}, {1}", TriggerPath, ex );
        return false;
      }
    }

    private static void _DoSyncNow()
    {
      try
      {
        Log.Warn( "DriveSync - Started: {0} ###############################################################", TriggerPath );

        // Checked again at startup, since the drive may have changed after the user chose to sync.
        if( CanSync() )
        {
          DoSync();

          // DoSync catches its own errors, so this flag is set whenever CanSync passed.
          WasSyncCompletedOnStartup = true;
        }
        else
        {
          Log.Warn( "DriveSync - Nothing to Sync!: {0}", SyncPath );
        }
      }
      catch( Exception ex )
      {
        Log.Error( "DriveSync.DoSyncNowIfSelected() - failed: {0}, {1}, {2}", TriggerPath, SyncPath, ex );
      }
      finally
      {
        IsDriveSyncing = false;
      }
    }

    public static Boolean CanSync()
    {
      // Builds the folder map first, so DoSync can rely on it once CanSync has run.
      _Initialize();
      String syncPath = SyncPath;
      if( syncPath == null )
        return false;
      try
      {
        if( Directory.Exists( syncPath ) )
        {
          // check for valid folders...
          String[] dirs = Directory.GetDirectories( syncPath );
          // An existing but empty sync folder counts as nothing to sync.
          return ( dirs.Length > 0 );
        }
      }
      catch( Exception ex )
      {
        Log.Error( "DriveSync.CanSync() - failed: {0}", ex );
      }
      return false;
    }

    private static void _Initialize()
    {
      // The map is built once, and later calls return at once.
      if( _paths != null )
        return;

      // Keys are subfolder names under the sync path; values are the local directories they
      // mirror.
      _paths = new Dictionary<string, string>();

      // Always
      _paths.Add( "_meta", Constants.MetaDir );
      _paths.Add( "diagrams", Constants.AptDiagramsDir );
      _paths.Add( "realviews", Constants.AptImagesDir );
      _paths.Add( "plates", Constants.PlatesDir );
      // L & K
      _paths.Add( "data", Constants.DataDir );
      _paths.Add( "enrhigh", Constants.HighEnrouteDir );
      _paths.Add( "enrlow", Constants.LowEnrouteDir );
      _paths.Add( "staticdata", Constants.StaticDataDir );
      // K
      _paths.Add( "vfrsec", Constants.SectionalsDir );
      _paths.Add( "vfrtac", Constants.TacDir );
      _paths.Add( "vfrwac", Constants.WacDir );
      _paths.Add( "helo", Constants.HeloDir );
      _paths.Add( "custom", Constants.CustomDir );
      // L
      _paths.Add( "User/#CustomWaypoints", lorriRo.Application.DiskMountManager.CustomWaypointsPath );
    }

    private static String _GetFolderPath( String folderName )
    {
      return SyncPath + folderName;
    }

    private static void DoSync()
    {
      // Application time is refreshed at both ends, so SyncTime covers the whole run.
      Time.UpdateApplicationTime();
      Time syncStartTime = Time.ApplicationTime;
      FoldersSynced = 0;
      FilesAddedOnSync = 0;
      FilesDeletedOnSync = 0;
      FilesMatchedOnSync = 0;

      Log.Warn( "DriveSync.DoSync() - started...: {0}", SyncPath );
      try
      {
        // Source folders missing from the drive are skipped, and their local counterparts are left
        // untouched.
        foreach( KeyValuePair<String, String> kvp in _paths )
        {
          String syncFolder = SyncPath + kvp.Key;
          bool requireUnderscorPrefixForDeletion = kvp.Key.Contains( "/#" ); // custom waypoints

          if( Directory.Exists( syncFolder ) )
          {
            _SyncFolder( syncFolder, kvp.Value, requireUnderscorPrefixForDeletion );
          }
        }
        Log.Info( "DriveSync.DoSync() - completed." );
      }
      catch( Exception ex )
      {
        Log.Error( "DriveSync.DoSync() - failed: {0}, {1}", SyncPath, ex );
      }
      finally
      {
        Time.UpdateApplicationTime();
        // Set in finally, so the elapsed time is recorded even after an error.
        SyncTime = Time.ApplicationTime - syncStartTime;
      }
    }

    /// <summary>
    /// Exceptions are caught per folder. A failure stops that folder and its remaining subfolders,
    /// but the caller goes on with the next map entry.
    /// </summary>
    private static void _SyncFolder( String sourceFolder, String destFolder, bool requireUnderscorePrefixToDelete )
    {
      ++FoldersSynced;
      try
      {
        Dictionary<String, String> syncFiles = _GetFolderFiles( sourceFolder );
        // The folder is created so that first-time copies have a target.
        if( !Directory.Exists( destFolder ) ) // first time startup on new GPS unit!!!
        {
          Log.Warn( "DriveSync.SyncFolder() - Dest Folder not found, creating it: {0}", destFolder );
          Directory.CreateDirectory( destFolder );
        }

        Dictionary<String, String> dataFiles = _GetFolderFiles( destFolder );
        Int32 filesDeleted = 0;
        // Deletion runs before copying. A destination file is removed when no source file has the
        // same name, compared case-sensitively by the dictionary. Under the underscore rule, only
        // names beginning with "_" can be removed, so other local files survive.
        foreach( KeyValuePair<String, String> kvp in dataFiles )
        {
          String fileName = kvp.Key;
          if( requireUnderscorePrefixToDelete && !fileName.StartsWith( "_" ) )
            continue;
          if( !syncFiles.ContainsKey( fileName ) )
          {
            ++filesDeleted;
            ++FilesDeletedOnSync;
            File.Delete( kvp.Value );
          }
        }
        Int32 filesCopied = 0;
        foreach( KeyValuePair<String, String> kvp in syncFiles )
        {
          String syncFilePath = kvp.Value;
          String dataFilePath;
          Boolean isCopyRequired = false;
          FileInfo syncInfo = new FileInfo( syncFilePath );

          // New files are copied to destFolder plus "/" plus the name. Existing files are copied
          // again when the UTC write time or the length differs, for example same length but a
          // newer source time.
          if( !dataFiles.TryGetValue( kvp.Key, out dataFilePath ) )
          {
            ++FilesAddedOnSync;
            isCopyRequired = true;
            dataFilePath = destFolder + "/" + kvp.Key;
          }
          else
          {
            FileInfo dataInfo = new FileInfo( dataFilePath );
            if( syncInfo.LastWriteTimeUtc != dataInfo.LastWriteTimeUtc || syncInfo.Length != dataInfo.Length )
            {
              ++FilesUpdatedOnSync;
              isCopyRequired = true;
            }
          }

          if( isCopyRequired )
          {
            TotalBytesCopied += syncInfo.Length;
            ++filesCopied;
            // Overwrite is allowed because changed files already exist at the target.
            File.Copy( syncFilePath, dataFilePath, true );
          }
          else
          {
            ++FilesMatchedOnSync;
          }
        }

        Log.Info( "DriveSync.SyncFolder(): {0}, Copied: {1} of {2}, Deleted: {3}", destFolder, filesCopied, syncFiles.Count, filesDeleted );

        // Only files are ever deleted; destination subfolders with no source counterpart are left
        // in place.
        foreach( String subSourceFolder in Directory.GetDirectories( sourceFolder ) ) // sync subfolders recursively
        {
          String subFolderName = Utilities.Paths.GetFileNameFromPath( subSourceFolder );
          // destFolder is joined to the name directly, so it must end with a separator. The source
          // path is normalised to forward slashes with a trailing "/".
          String subDestFolder = destFolder + subFolderName + "/";
          _SyncFolder( subSourceFolder.Replace( '\\', '/' ) + "/", subDestFolder, requireUnderscorePrefixToDelete );
        }
      }
      catch( Exception ex )
      {
        Log.Error( "DriveSync.SyncFolder() - failed: {0}, {1}, {2}", sourceFolder, destFolder, ex );
      }
    }

    private static Dictionary<String, String> _GetFolderFiles( String folder )
    {
      // Lists only the folder's own files, not those in subfolders, keyed by bare file name.
      String[] filePaths = Directory.GetFiles( folder, "*" );
      Dictionary<String, String> files = new Dictionary<String, String>( filePaths.Length );
      foreach( String filePath in filePaths )
      {
        String name = Utilities.Paths.GetFileNameFromPath( filePath );
        files.Add( name, filePath );
      }
      return files;
    }
  }
}
