/*
 * Contract for a folder of components: its paths, prefix, file extensions and group, reading from
 * binary data and exporting to text. It also answers per-component queries for selection, state
 * memberships, files and local checksum. Download notifications arrive for each component and once
 * for the whole folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using lorriRo.Database;

namespace lorriRo.Updating
{
	public interface IComponentFolder
	{
		StateCodes StateMemberships { get; }
		bool AreComponentsZipped { get; }
		int ComponentCount { get; }
		string[] FileExtensions { get; }
		string FileExtString { get; }
		int FilesPerComponent { get; }
		string FullPath { get; }
		ComponentGroup Group { get; }
		bool IsWildcard { get; }
		string Path { get; }
		string Prefix { get; }

		iCRC GetCrcLocal(IComponent c);
		/// <summary>
		/// isMainFolder flags the top-level folder when reading, while SaveToText takes isSubFolder
		/// instead.
		/// </summary>
		void Deserialize(BinaryReader reader, bool isMainFolder);
		IEnumerable<IComponent> GetComponents();
		void SetComponent(int index, IComponent c);
		void SaveToText(StreamWriter writer, bool isSubFolder);
		string ToString();
		bool ProcessLocalFiles();
		bool GetIsSelected(IComponent c);
		void SetIsSelected(IComponent c, bool isSelected);
		StateCodes GetStateMemberships(IComponent c);
		IEnumerable<ComponentFile> GetFiles(IComponent c);
		void OnDownloadCompleted();
		void OnComponentDownloaded(IComponent c);
	}
}
