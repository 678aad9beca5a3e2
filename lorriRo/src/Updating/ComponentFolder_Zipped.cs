using static lorriRo.Utilities;
using IOPath = System.IO.Path;
using Log    = lorriRo.Log;

#if __MOBILE__ || __CROSSPLAT__
using TextWriter = System.IO.StreamWriter;
#endif

namespace lorriRo.Updating
{
	/// <summary>
	/// Zipped components currently used by State Airspace only.  In that case, GetCRC gets the local
	/// CRC from a .CRC file, which was sent down with the original download.
	/// </summary>
	public abstract class ComponentFolder_Zipped<CType> : ComponentFolder<CType> where CType : IComponent, new()
	{
		//----------------------------------------------------------------------------

		protected ComponentFolder_Zipped (string path, ComponentGroup group)
			: base (path, group)
		{
			// nada.
		}

		//----------------------------------------------------------------------------

		public override iCRC GetCrcLocal (IComponent c)
		{
			return iCRC.DeserializeFromPath (this.FullPath + c.Name + "/");
		}

		public override void OnComponentDownloaded (IComponent c)
		{
			// state-level zipped files unzip over ready made folders, which include the .CRC.crc files
			// make sure that the .CRC file exists, and rewrite both CRC files with proper version, if possible

			string componentPath = this.FullPath + c.Name + "/";
			c.CRC.SerializeToPath (componentPath);
			c.CRC.SerializeToText (componentPath);
			base.OnComponentDownloaded (c);
		}

		public override void OnDownloadCompleted ()
		{
		}
	}
}
