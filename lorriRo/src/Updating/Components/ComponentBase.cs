using System.Collections.Generic;
using System.IO;

namespace lorriRo.Updating.Components
{
	/// <summary>
	/// What the components of every kind share (each kind's Component gives its ComponentType).
	/// In the manifest a component is its name (a String5 name code when the group uses name
	/// codes), its CRC, then the size and CRC of each of its files (one per file extension of the
	/// folder, or a file name, size and CRC each for wildcard folders).
	/// </summary>
	public abstract class ComponentBase : IComponent
	{
		public NameHash NameHash { get; set; }
		public string Name { get; set; }
		public abstract ComponentType ComponentType { get; }
		public ComponentReleaseState ReleaseState { get; set; }
		public bool NeedsUpdate { get { return Manifest.NeedsUpdate(Status); } }
		public ComponentStatus Status { get; set; }
		public int Size { get; set; }
		public int SizeLocal { get; set; }
		public iCRC CRC { get; set; }
		public bool IsStruct { get { return false; } }

		/// <summary>
		/// True for zipped components: the zip itself is not kept, the component is installed when
		/// the folder it unpacks into holds files.
		/// </summary>
		protected virtual bool IsZipped { get { return false; } }

		/// <summary>The files of this component, as the manifest lists them.</summary>
		public List<ComponentFile> Files = new List<ComponentFile>(1);

		public override string ToString()
		{
			return "Component[" + Name + ", " + Status + ", " + Size + "]";
		}

		public void Deserialize(BinaryReader reader, ComponentReleaseState rs, IComponentFolder folder, bool useNameCodes)
		{
			ReleaseState = rs;
			if (useNameCodes)
			{
				NameHash = new NameHash(reader.ReadUInt32());
				Name = NameHash.Name;
			}
			else
			{
				Name = reader.ReadString();
				NameHash = new NameHash(Name);
			}
			CRC = iCRC.FromDeserialization(reader);

			int fileCount = folder.IsWildcard ? reader.ReadInt32() : folder.FilesPerComponent;
			Files = new List<ComponentFile>(fileCount);
			Size = 0;
			for (int i = 0; i < fileCount; i++)
			{
				string fileName = folder.IsWildcard ? reader.ReadString() : folder.Prefix + Name + folder.FileExtensions[i];
				int size = reader.ReadInt32();
				iCRC crc = iCRC.FromDeserialization(reader);
				Files.Add(new ComponentFile(fileName, size, crc, folder));
				if (size > 0)
					Size += size;
			}
			if (fileCount > 0 && Files[0].Size < 0)
				Size = -1;
		}

		public void OnProcessLocalFiles(IComponentFolder folder)
		{
			if (IsZipped)
			{
				_ProcessUnzippedFolder(folder);
				return;
			}
			int sizeLocal = 0;
			bool allThere = Files.Count > 0;
			foreach (ComponentFile file in Files)
			{
				file.LocalSize = _GetLocalSize(folder.FullPath + file.FileName);
				if (file.ExistsLocal)
					sizeLocal += file.LocalSize;
				else
					allThere = false;
			}
			SizeLocal = sizeLocal;
			Status = allThere ? ComponentStatus.Current : ComponentStatus.NotInstalled;
		}

		private void _ProcessUnzippedFolder(IComponentFolder folder)
		{
			var dir = new DirectoryInfo(folder.FullPath + Name + "/");
			int sizeLocal = 0, count = 0;
			if (dir.Exists)
			{
				foreach (FileInfo fi in dir.EnumerateFiles())
				{
					sizeLocal += (int)fi.Length;
					count++;
				}
			}
			SizeLocal = count > 0 ? sizeLocal : -1;
			Status = count > 0 ? ComponentStatus.Current : ComponentStatus.NotInstalled;
		}

		public void OnDownLoadCompleted(IComponentFolder folder)
		{
			if (!IsZipped)
			{
				foreach (ComponentFile file in Files)
					file.LocalSize = _GetLocalSize(folder.FullPath + file.FileName);
			}
			SizeLocal = Size;
			Status = ComponentStatus.Current;
		}

		public void SaveToText(StreamWriter writer, IComponentFolder folder)
		{
			foreach (ComponentFile file in Files)
				Manifest.SaveToTextForSingleFileComponent(writer, this, file, folder);
		}

		private static int _GetLocalSize(string path)
		{
			var fi = new FileInfo(path);
			return fi.Exists ? (int)fi.Length : -1;
		}
	}
}
