/*
 * Describes one updatable component's identity, release state, sizes, checksum and status, with
 * hooks that each receive the owning folder.
 */
namespace lorriRo.Updating
{
	using System.IO;

	public interface IComponent
	{
		NameHash NameHash { get; }
		string Name { get; }
		ComponentType ComponentType { get; }
		ComponentReleaseState ReleaseState { get; set; }
		bool NeedsUpdate { get; }
		ComponentStatus Status { get; set; }
		int Size { get; }
		/// <summary>
		/// Settable, unlike Size, so a local size is tracked apart from Size.
		/// </summary>
		int SizeLocal { get; set; }
		iCRC CRC { get; }
		bool IsStruct { get; }

		void OnDownLoadCompleted(IComponentFolder folder);
		void SaveToText(StreamWriter writer, IComponentFolder folder);
		void Deserialize(System.IO.BinaryReader reader, ComponentReleaseState rs, IComponentFolder folder, bool useNameCodes);
		void OnProcessLocalFiles(IComponentFolder folder);
	}
}
