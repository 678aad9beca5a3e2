using System;
using System.IO;

using static lorriRo.Utilities;
using Log       = lorriRo.Log;
using IOPath    = System.IO.Path;

#if __MOBILE__ || __CROSSPLAT__
using TextWriter = System.IO.StreamWriter;
#endif

namespace lorriRo.Updating
{
	public abstract class ComponentFolder_Normal<CType> : ComponentFolder<CType> where CType : IComponent, new()
	{
		public Manifest.VersionsIndex LocalVersions;
		private		  bool			  _noLocalVersions;

		//----------------------------------------------------------------------------

		protected ComponentFolder_Normal (string path, ComponentGroup group)
			: base (path, group)
		{
			// nada.
		}

		//----------------------------------------------------------------------------

		public override iCRC GetCrcLocal (IComponent c)
		{
			if (null == this.FullPath) return iCRC.Null;
			Manifest.VersionsIndex.FileEntry local;

			if (null == this.LocalVersions)
			{
				if (this._noLocalVersions || !this._InitLocalVersions())
				{
					// as a fallback, check individual .DAT files.  That should never happen, because _InitLocalVersions() really shouldn't fail!
					string filePath = this.FullPath + this.Prefix + c.Name + ".dat";
					if (!System.IO.File.Exists (filePath)) return iCRC.Null;
					iCRC localCRC = iCRC.GetFileCRC (filePath);
					if (localCRC.IsNull) Log.ErrorLimited ("SearchableCondo.GetVersionLocal() - failed to parse DAT: {0}", filePath);
					return localCRC;
				}
			}
			
			local = this.LocalVersions.GetEntry (c.NameHash);
			if (local.IsNull) Log.WarnLimited ("ComponentFolder.GetVersionLocal() - entry not found: {0}, {1}", this.FullPath, c.Name);
			return local.CRC;
		}

		/// <summary>
		/// Overridden by subclasses to properly update whatever they need to.
		/// </summary>
		/// <param name="c"> Component which was downloaded (Note that "downloaded" includes replaced existing files) </param>
		public override void OnComponentDownloaded (IComponent c)
		{
			base.OnComponentDownloaded (c);

			if (null == this.LocalVersions)
			{
				if (this._noLocalVersions) return;
				if (!this._InitLocalVersions()) return;
			}

			int index;
			var cfe = this.LocalVersions.GetEntry (c.NameHash, out index);
			if (cfe.IsNull)
			{
				this.LocalVersions.AddNewEntry (c.NameHash, c.CRC);
			}
			else 
			{
				cfe.CRC  = c.CRC;
				this.LocalVersions.Entries [index] = cfe;
				this.LocalVersions.IsDirty = true;
			}
		}

		/// <summary>
		/// Called to complete local .CRC index file, after a download is completed (prior to reloading condo database).
		/// </summary>
		public override void OnDownloadCompleted ()
		{
			if ((null == this.LocalVersions) || this._noLocalVersions) this._InitLocalVersions(); else this.LocalVersions.Update ();
			this._noLocalVersions = false;

			if (this.LocalVersions == null)
			{
				Log.Error ("SearchableCondo.Folder.OnDownloadCompleted() - failed to create Versions: {0}", this.FullPath);
			}
			else if (this.LocalVersions.IsDirty)
			{
				this.LocalVersions.Save();
			}

			// last after versions, so plates still sees DATs before deleted
			if (this.Group.ID == "plates")
			{
				DirectoryInfo di = new DirectoryInfo (Constants.Old_PlatesDir);
				var searchPattern = this.Path.Substring (0, this.Path.Length - 1) + ".*";
				this._DeletePrevFiles (di, searchPattern);
			}
		}

		//----------------------------------------------------------------------------

		private bool _InitLocalVersions ()
		{
			var fileExt = this.FileExtString;
			string[] alternateFileExts = null;
			if (this.FileExtensions != null)
			{
				fileExt = this.FileExtensions [0];
				int afeCount = this.FileExtensions.Length - 1;
				if (afeCount > 0)
				{
					alternateFileExts = new string[afeCount];
					Array.Copy (this.FileExtensions, 1, alternateFileExts, 0, afeCount);
				}
			}

			this.LocalVersions = Manifest.VersionsIndex.LoadFromFile (FullPath, this.Prefix, fileExt, this.Group.UseNameCodes, alternateFileExts);
			if (this.LocalVersions == null)
			{
				// assumes we need manually generated list (some old releases)
				int badCount = 0;
				this.LocalVersions = Manifest.VersionsIndex.Build (FullPath, this.Prefix, fileExt, this.Group.UseNameCodes, alternateFileExts, ref badCount);
				if (this.LocalVersions == null)
				{
					_noLocalVersions = true;
					return false;
				}
				this.LocalVersions.Save();
			}
			else this.LocalVersions.Update ();

			if (this.LocalVersions.Entries.Count > 0)
				return true;

			this.LocalVersions = null;
			_noLocalVersions = true;
			return false;
		}
	}
}
