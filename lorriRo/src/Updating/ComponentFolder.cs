using System;
using System.Collections.Generic;
using System.IO;

using lorriRo.Data;
using lorriRo.Database;
using static lorriRo.Utilities;
using Log = lorriRo.Log;
using IOPath = System.IO.Path;

#if __MOBILE__ || __CROSSPLAT__
using TextWriter = System.IO.StreamWriter;
#endif

namespace lorriRo.Updating
{
	public abstract class ComponentFolder<CType> : IComponentFolder where CType : IComponent, new()
	{
		public Manifest.VersionData Version;
		public List<CType>          Components;
		private string _oldPath;

		//============================================================================
		// interface IComponentFolder
		//============================================================================

		public abstract ComponentType ComponentType { get; }
		public virtual  StateCodes    GetStateMemberships (IComponent c) { return this.StateMemberships; }
		public virtual  StateCodes    StateMemberships { get { return StateCodes.Null; } }
		protected virtual  bool       HasStructComponents { get { return false; } }

		public abstract iCRC GetCrcLocal (IComponent c);
		public abstract void OnDownloadCompleted ();

		// path relative to group folder, w/ trailing slash
		public string Path { get; private set; }

		// full base folder path (ie "realviews/pnw/" or "charts/prcdata/")
		public string FullPath { get; private set; }

		public ComponentGroup Group { get; private set; }
		public string FileExtString { get; private set; }

		// "apt" for airport components; "sua" for state airspace, etc.
		public  string Prefix         { get; private set; }

		public  string[] FileExtensions { get; private set; }
		public  int     FilesPerComponent { get; private set; }
		public  bool    IsWildcard        { get; private set; }
		public  bool    AreComponentsZipped { get; private set; }

		// Selection is kept by the folder: a component is selected until it is set otherwise;
		// the null component stands for the whole folder.
		private bool _isFolderSelected = true;
		private readonly HashSet<string> _unselected = new HashSet<string> ();

		public bool GetIsSelected (IComponent c)
		{
			return _isFolderSelected && ((c == null) || !_unselected.Contains (c.Name));
		}

		public void SetIsSelected (IComponent c, bool isSelected)
		{
			if (c == null) _isFolderSelected = isSelected;
			else if (isSelected) _unselected.Remove (c.Name);
			else _unselected.Add (c.Name);
		}

		public IEnumerable<ComponentFile> GetFiles (IComponent c)
		{
			return (c as Components.ComponentBase)?.Files ?? new List<ComponentFile> ();
		}

		public int ComponentCount
		{
			get { return (this.Components == null) ? 0 : this.Components.Count; }
		}

		public void SetComponent (int index, IComponent c)
		{
			if (this.Components == null) return;
			this.Components [index] = (CType)c;
		}

		public IEnumerable<IComponent> GetComponents ()
		{
			if (this.Components != null)
			{
				for (int i = 0, length = this.Components.Count; i < length; ++i)
				{
					var c = this.Components [i];
					yield return c;
				}
			}
		}

		public override string ToString ()
		{
			return "Folder<" + this.ComponentType.ToString() + ">[" + this.FullPath + ", #"
				 + this.ComponentCount.ToString() + ", " + this.Prefix + " *. " + this.FileExtString
				 + ", " + this.FilesPerComponent.ToString() + "]";
		}

		public ComponentFolder (string path, ComponentGroup group)
		{
			Path		= Utilities.Paths.EnsureTrailingSlash (path);
			Group       = group;
			FullPath    = group.FolderPath + this.Path;
			_oldPath    = _GetOldPath ();
		}

		//----------------------------------------------------------------------------

		private string _GetOldPath ()
		{
			switch (Group.BaseFolder)
			{
				case "realviews/": return "aptimages/";
				case "diagrams/": return "aptdiagrams/";
				case "plates/": return "charts/";
			}
			return null;
		}

		//----------------------------------------------------------------------------

		/// <summary>
		/// Overridable call; provided here primarily for calling _DeleteOldFiles
		/// with subclasses that expire these files.
		/// </summary>
		/// <param name="c"> Component which was downloaded. </param>
		public virtual void OnComponentDownloaded (IComponent c)
		{
			if (Manifest.DeleteOldContents && (_oldPath != null))	// _oldPath may be null for "charts/"
			{
				this._DeletePrevFiles (c, _oldPath);
			}
		}

		private void _DeletePrevFiles (IComponent c, string oldPath)
		{
			// ensure that udpatable data is replaced with updated files.  Note that 
			// prior DATA files are unknown, so those prior binaries cannot reliably be 
			// cleaned up prior to opening databases.

			string searchPattern = this.Prefix + c.Name + ".*";

			DirectoryInfo di;
			if (!Manifest.OldPathsChecked.TryGetValue (oldPath, out di))
			{
				string oldDir = FullPath.Replace (Group.Folder, oldPath);
				di            = System.IO.Directory.Exists (oldDir) ? new DirectoryInfo (oldDir) : null;
				Manifest.OldPathsChecked.Add (oldPath, di);
			}

			_DeletePrevFiles (di, searchPattern);
		}

		protected void _DeletePrevFiles (DirectoryInfo oldDir, string searchPattern)
		{
			if (oldDir == null) return;
			int failCount = 0, delCount = 0;

			foreach (var oldBin in Utilities.EnumerateFiles (oldDir, searchPattern))
			{
				try
				{
					var fileRes = lorriRo.Data.FileResource.GetFileResource (Utilities.Paths.NormalizeDirectorySeparator (oldBin.FullName));
					if (fileRes != null) fileRes.DisableUsage ();

					oldBin.Delete ();
					++delCount;
				}
				catch { ++failCount; }
			}

			if (failCount > 0)
			{
				Log.Warn ("_DeletePrevFiles() - failed deletion of previous files: {0}, {1}, {2} vs {3}", oldDir, searchPattern, failCount, delCount);
			}
			else if (delCount > 0)
			{
				Log.Warn ("_DeletePrevFiles() - Deleted previous files: {0}, {1}, {2}", oldDir, searchPattern, delCount);
			}
		}

		//----------------------------------------------------------------------------

		public bool ProcessLocalFiles ()   // returns: true, if any components require download
		{
			// called once, during Startup.Init ().  Does it's best to make the
			// component status as accurate as possible prior to downloading a manifest,
			// and fine detailed local CRCs vs manifest CRCs.

			// used primarily for setting ComponentStatus states, prior to downloads

			bool hasStructComponents = this.HasStructComponents;          // striped redundant call, non-virtual override, for performance
			var _folderPath = this.FullPath; // used for break-points and other circumstances that need to reference 'this'
			bool needsDownload = false;
			bool isPreview = this.Group.Manifest.IsPreview;

			for (int i = 0, C = this.Components.Count; i < C; ++i)
			{
				var c = this.Components[i];
				bool inGroup   = true;
				bool inRelease = isPreview ? (c.ReleaseState >= ComponentReleaseState.Hidden4Live)
						                   : (c.ReleaseState != ComponentReleaseState.Removed);

				if (!inRelease)
				{
					c.Status = ComponentStatus.NotNeeded;
				}
				else
				{
					if (this.Group.ComponentType < ComponentType.StateAirspace)
					{
						// special check for sectional, TAC & UTC: all files must exist to be considered 'selected'
						foreach (var compF in GetFiles (c))
						{
							if (!compF.ExistsLocal)
							{
								needsDownload = true;
								inGroup = false;
								c.Status = ComponentStatus.NotInstalled;
								break;
							}
						}
					}
					
					if (!inGroup)
					{
						needsDownload = true;
					}
					else if (c.Size < 0)
					{
						c.Status = ComponentStatus.DoesNotExist;
					}
					else
					{
						c.OnProcessLocalFiles (this);
						iCRC crcManifest = c.CRC, crcLocal = GetCrcLocal (c);
						bool needsUpdate = Manifest.NeedsUpdate (c.Status);
						if (needsUpdate || (crcManifest != crcLocal))
						{
							needsDownload = true;
							if (!needsUpdate)
							{
								c.Status = ComponentStatus.Expired;
							}
						}
					}
				}
				if (hasStructComponents) this.Components[i] = c;
			}

			return needsDownload;
		}

		public void SetFileExtensions (string fileExtString)
		{
			// most folders are going to be * or single-file.  State-levels will be
			// either * or 2-extens (for now)

			this.FileExtString = fileExtString;
			if (this.FileExtString == "*") this.IsWildcard = true;
			else if (this.FileExtString == "zip") this.AreComponentsZipped = true;

			if (!this.IsWildcard)
			{
				var extensions = this.FileExtString.Split ('|');
				this.FilesPerComponent = extensions.Length;
				this.FileExtensions = new string[this.FilesPerComponent];
				for (int i = 0; i < this.FilesPerComponent; ++i)
				{
					var extens = extensions [i];
					this.FileExtensions [i] = "." + extens;
				}
			}
			else this.FilesPerComponent = 1;
		}

		//----------------------------------------------------------------------------

		public void Deserialize (System.IO.BinaryReader reader, bool isMainFolder)
		{
			this.SetFileExtensions (reader.ReadString());

			// used only by component groups that consists of many diverse files (at the very least, many diverse extensions)
			if (isMainFolder) this.Group.UseNameCodes = ((this.Group.Locality == Manifest.LocalityMode.State) && this.AreComponentsZipped)
													 || (this.Group.Locality == Manifest.LocalityMode.Airport);

			this.Prefix = reader.ReadString();

			if ((this.Group.Locality == Manifest.LocalityMode.Airport) && !isMainFolder)
				this.Version = Manifest.VersionData.Deserialize (reader);

			int count = reader.ReadInt32();
			if ((count < 0) || (count > 99999))
			{
				Log.Error ("ComponentGroup.Deserialize() - invalid Component Count: {0}", count);
				return;
			}

			this.Components = new List<CType> (count);

			for (int i = 0; i < count; ++i)
			{
				var component = new CType();
				ComponentReleaseState release = (ComponentReleaseState)reader.ReadByte();
				component.Deserialize (reader, release, this, Group.UseNameCodes);
				this.Components.Add (component);
			}

			this.OnDeserialize ();
		}

		protected virtual void OnDeserialize () { }

		private static string[] s_OldExtensions = new string[] { ".dat", ".fix", ".lic" };

		public void SaveToText (System.IO.StreamWriter writer, bool isSubFolder)
		{
			if (isSubFolder)
			{
				// file header info
				var path = this.Path;
				var exts = this.FileExtString;
				if (exts != "*" && exts.IndexOf ('|') < 0)
				{
					exts = "." + exts;
				}
				var header = "=====" + path + "," + exts;
				if (!string.IsNullOrEmpty (this.Prefix)) header += "," + this.Prefix;
				writer.WriteLine (header);
			}

			foreach (var c in this.GetComponents ())
			{
				c.SaveToText (writer, this);
			}
		}
	}
}
