/*
 * Models a named group of update components read from a binary manifest record. The group has a
 * main folder and optional subfolders, and their concrete folder type is chosen from the group's
 * locality. Deserialize must run first, because it sets Manifest, the folder paths and the folders
 * that Components, the size totals and SaveToText walk through. Component lists and sizes are
 * recomputed by enumeration on every access rather than stored. The local version is loaded lazily
 * from FolderPath and written back there, and SaveToText writes the group out as a header line
 * followed by each folder's own text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Updating
{
  public class ComponentGroup
  {
    public Boolean AreUpdatesAvailable;
    public Boolean IsAlwaysDownloaded;

    public class GroupPaths
    {
      public String LocalPath;
      public String ReleasePath;
    }

    public Manifest Manifest;

    public String Name;
    public String ID;
    public String Folder; // State/City
    public String BaseFolder; // State/City
    public Manifest.OptionMode OptionMode;
    public Manifest.LocalityMode Locality;
    public LicenseRequirements LicenseReq;
    public Manifest.VersionData Version;
    /// <summary>
    /// Lazily filled cache behind VersionLocal.
    /// </summary>
    Manifest.VersionData _versionLocal;
    public Boolean UseNameCodes;
    public Boolean AreComponentsZipped;
    public IComponentFolder MainFolder;
    public List<IComponentFolder> SubFolders;

    public String DisplayPrefix = ""; // for preview components.  By default not prefixed.

    public ComponentGroup()
    {
    }

    public ComponentGroup( String name )
    {
      Name = name;
    }

    private Boolean _isSelected = true;
    public Boolean IsSelected
    {
      get
      {
        // Non-optional groups always read as selected, whatever was assigned, so clearing the flag
        // only affects optional groups.
        return _isSelected || IsAlwaysSelected;
      }
      set
      {
        _isSelected = value;
      }
    }

    public Boolean IsAlwaysSelected { get { return OptionMode != Manifest.OptionMode.Optional; } }

    public Boolean AreComponentsVersionedSeparately { get { return HasStateAssociations; } }

    public Boolean HasStateAssociations
    {
      get
      {
        // Relies on the enum order: any locality declared after Regional counts as
        // state-associated.
        return Locality > Manifest.LocalityMode.Regional;
      }
    }

    public override string ToString()
    {
      // Rounds up to whole KB: 1 byte shows as 1 KB, 1024 bytes as 1 KB, and 1025 bytes as 2 KB.
      return "Group[" + Name + ", " + ( ( Size + 1023 ) >> 10 ) + " KB]";
    }

    public ComponentType ComponentType { get; private set; }

    public Boolean IsIFR
    {
      get
      {
        // Tests a single flag, so other license bits set alongside IFR do not change the result.
        return (LicenseReq & LicenseRequirements.IFR) == LicenseRequirements.IFR;
      }
    }

    public GroupPaths GetPaths( IComponentFolder folder )
    {
      // Example: BaseFolder "X/R" with folder path "/sub" gives the release path "X/R/sub". A
      // preview manifest puts the preview folder name between the two parts for the local path
      // only. The release path never includes the preview name and is prefixed with
      // ReleaseSubFolder.
      String releasePath = BaseFolder + folder.Path;
      String localPath;
      if( Manifest.IsPreview )
      {
        localPath = BaseFolder + Manifest.PreviewFolderName + folder.Path;
      }
      else
      {
        localPath = releasePath;
      }
      return new GroupPaths()
      {
        LocalPath = localPath,
        ReleasePath = Manifest.ReleaseSubFolder + releasePath,
      };
    }

    public static String BasePath
    {
      get { return Constants.BaseDataDir; }
    }

    public Manifest.VersionData VersionLocal
    {
      get { return _GetVersion( FolderPath, ref _versionLocal ); }
      // Replaces the cache with whatever SerializeToText returns for FolderPath, then also
      // persists the value through SerializeToPath.
      set { _versionLocal = value.SerializeToText( FolderPath ); value.SerializeToPath( FolderPath ); }
    }
    /// <summary>
    /// Separately versioned groups get the null version without any disk read. Otherwise the text
    /// file is read only while the cached value is null, and the ref parameter stores the result
    /// back into the caller's field.
    /// </summary>
    Manifest.VersionData _GetVersion( String path, ref Manifest.VersionData vd )
    {
      if( AreComponentsVersionedSeparately )
      {
        return Manifest.VersionData.Null;
      }

      if( vd.IsNull )
      {
        vd = Manifest.VersionData.DeserializeFromText( path );
      }
      return vd;
    }

    public void OnGlobalGroupDownloadCompleted()
    {
      // State-associated groups are skipped.
      if( HasStateAssociations )
        return;

      // Goes through the VersionLocal setter, so the release version is written to disk as the
      // local version.
      VersionLocal = Version;
    }

    public String FolderPath
    {
      get { return Constants.BaseDataDir + Folder; }
    }

    public IEnumerable<IComponentFolder> AllFolders()
    {
      if( MainFolder != null )
        yield return MainFolder;

      if( SubFolders != null )
      {
        foreach( IComponentFolder folder in SubFolders )
          yield return folder;
      }
    }

    public Boolean IsCurrentDownloadPossible( IComponent c )
    {
      // The null-conditional makes a missing form instance count as not forced.
      if( Manifest.NeedsUpdate( c.Status ) || ( lorriRo.Forms.DataUpdateForm.Instance?.IsDatabaseDownloadForced ?? false ) )
        return true;

      return false;
    }

    internal IComponentFolder CreateFolder( String path )
    {
      // There is one folder class per component type, and each receives this group as its owner.
      switch( this.ComponentType )
      {
        case ComponentType.BinCondo:
          return new lorriRo.Updating.Components.BinCondo.Folder( path, this );

        case ComponentType.SearchableCondo:
          return new lorriRo.Updating.Components.SearchableCondo.Folder( path, this );

        case ComponentType.Regional:
          return new lorriRo.Updating.Components.Regional.Folder( path, this );

        case ComponentType.ZippedState:
          return new lorriRo.Updating.Components.ZippedState.Folder( path, this );

        case ComponentType.ZippedRegion:
          return new lorriRo.Updating.Components.ZippedRegion.Folder( path, this );
      }
      // An unknown type is logged and falls back to a BinCondo folder rather than failing.
      Log.Error( "CreateFolder - unknown type: {0}", this.ComponentType );
      return new lorriRo.Updating.Components.BinCondo.Folder( path, this );
    }

    /// <summary>
    /// Maps locality to component type. Any locality not listed here is logged and treated as
    /// Regional.
    /// </summary>
    private ComponentType _DetermineComponentType()
    {
      if( Locality == Manifest.LocalityMode.ZippedRegion )
        return ComponentType.ZippedRegion;

      if( Locality == Manifest.LocalityMode.Airport )
        return ComponentType.SearchableCondo;
      if( Locality == Manifest.LocalityMode.Mapped )
        return ComponentType.BinCondo;
      if( Locality == Manifest.LocalityMode.Regional )
        return ComponentType.Regional;
      if( Locality == Manifest.LocalityMode.State )
        return ComponentType.ZippedState;

      Log.Error( "Undetermined Component Type for Group" );
      return ComponentType.Regional;
    }

    public void Deserialize( BinaryReader reader, Manifest manifest )
    {
      Manifest = manifest;
      // Fields are read in a fixed order that must match the order in which the manifest record
      // was written.
      Name = reader.ReadString();
      DisplayPrefix = reader.ReadString();
      ID = reader.ReadString();
      // Folder and BaseFolder start out equal, and only Folder gets the preview suffix below.
      // SaveToText relies on BaseFolder ending in RegionFolder.
      Folder = ID + "/" + manifest.RegionFolder;
      BaseFolder = Folder;
      OptionMode = ( Manifest.OptionMode )reader.ReadByte();
      Locality = ( Manifest.LocalityMode )reader.ReadByte();
      LicenseReq = ( LicenseRequirements )reader.ReadUInt16();
      Version = Manifest.VersionData.Deserialize( reader );
      if( manifest.IsPreview )
      {
        Folder += Manifest.PreviewFolderName;
      }

      // Must come after Locality is read, since CreateFolder switches on the type derived from it.
      ComponentType = _DetermineComponentType();
      MainFolder = CreateFolder( "" );
      // A true marker must precede the main folder. On false, the group keeps an undeserialized
      // main folder and reads nothing further.
      Boolean next = reader.ReadBoolean();
      if( !next )
      {
        Log.Error( "ComponentGroup.Deserialize() - bad value, expected 'true': {0}", next );
        return;
      }
      MainFolder.Deserialize( reader, isMainFolder: true );     
      // Each subfolder is announced by a true flag, and a false flag ends the list. SubFolders
      // stays null when there are none.
      while( reader.ReadBoolean() )
      {
        if( SubFolders == null )
        {
          SubFolders = new List<IComponentFolder>();
        }
        String folderRelPath = reader.ReadString();
        IComponentFolder subFolder = CreateFolder( folderRelPath );
        subFolder.Deserialize( reader, isMainFolder: false );
        SubFolders.Add( subFolder );
      }
    }

    private void _DeserializeFolderContents( List<IComponent> components )
    {
    }

    public int ComponentCount
    {
      get 
      {
        // Assumes Deserialize has already set MainFolder.
        int count = MainFolder.ComponentCount;
        if( SubFolders != null )
        {
          foreach( IComponentFolder folder in SubFolders )
          {
            count += folder.ComponentCount;
          }
        }
        return count;
      }
    }

    public IComponent GetFirstComponent()
    {
      // Returns the main folder's first component if it has one, otherwise the first one from the
      // subfolders, or null when every folder is empty.
      foreach( IComponent component in this.Components )
        return component;
      return null;
    }

    public IEnumerable<IComponent> Components
    {
      get
      {
        // Lazy iterator: the main folder comes first, then subfolders in list order, and the
        // folders are re-enumerated on every access.
        foreach( IComponent c in MainFolder.GetComponents() )
          yield return c;

        if( SubFolders != null )
        {
          foreach( IComponentFolder subFolder in SubFolders )
          {
            foreach( IComponent c in subFolder.GetComponents() )
              yield return c;
          }
        }
      }
    }

    public String DisplayName
    {
      get
      {
        return Name;
      }
    }

    public long Size
    {
      get
      {
        long size = 0;
        // Summed as a long, so the total of many components does not overflow an int.
        foreach( IComponent c in this.Components )
          size += c.Size;
        return size;
      }
    }

    public long LocalSize
    {
      get
      {
        long size = 0;
        foreach( IComponent c in this.Components )
          size += c.SizeLocal;
        return size;
      }
    }

    public IComponent GetOrCreateComponent( String componentName, String componentDir )
    {
      // Returns only an existing component whose Name matches, and throws when none does.
      foreach( IComponent c in this.Components )
      {
        if( c.Name == componentName )
        {
          return c;
        }
      }
      throw new Exception( "ComponentGroup.GetOrCreateComponent() - failed to find match" );
    }

    public IComponent GetComponent( String componentName, String componentDir )
    {
      // Same search as GetOrCreateComponent, but returns null when nothing matches.
      foreach( IComponent c in this.Components )
      {
        if( c.Name == componentName )
        {
          return c;
        }
      }
      return null;
    }

    public void SaveToText( StreamWriter writer )
    {
      String ext = MainFolder.FileExtString;
      // "*" and extension lists joined by '|' are kept as they are. A single extension such as
      // "bin" becomes ".bin".
      if( ext != "*" && ext.IndexOf( '|' ) < 0 )
      {
        ext = "." + ext;
      }
      String prefix = String.IsNullOrEmpty( this.MainFolder.Prefix ) ? "" : ( "," + this.MainFolder.Prefix );
      // Cuts RegionFolder off the end of BaseFolder: with ID "X" and RegionFolder "R", BaseFolder
      // "X/R" gives "X/".
      String basePath = this.BaseFolder.Substring( 0, this.BaseFolder.Length - this.Manifest.RegionFolder.Length );
      String vfrIfr = this.IsIFR ? "IFR" : "VFR";
      // Header line: five '#' characters, then base path, name, option code, locality code, VFR or
      // IFR, version in parentheses, and extension with an optional prefix, all comma-separated.
      String line = "#####" + basePath + "," + this.Name + "," +
        Manifest.OptionModeCodes[( int )this.OptionMode] + "," +
        Manifest.LocalityModeCodes[( int )this.Locality] + "," +
        vfrIfr + ",(" + this.Version + ")," + ext + prefix;
      writer.WriteLine( line );
      // The main folder is written first and subfolders after it, each flagged so the folder can
      // format itself.
      MainFolder.SaveToText( writer, isSubFolder: false );
      if( SubFolders != null )
      {
        foreach( IComponentFolder c in SubFolders )
        {
          c.SaveToText( writer, isSubFolder: true );
        }
      }
    }
  }
}
