using System.IO;

namespace lorriRo.Sketching
{
	/// <summary>
	/// One step of a sketch: drawn, saved, and undone or redone as a unit.
	/// </summary>
	public interface ISketchCommand
	{
		/// <summary>Written as a byte before the command's own data.</summary>
		SketchCommandType CommandType { get; }

		/// <summary>Hidden by an erase step; undo of the erase shows it again.</summary>
		bool IsErased { get; set; }

		bool IsHighlighter { get; }

		/// <summary>Drawn through the canvas rather than as plain pen lines.</summary>
		bool UsesGraphics { get; }

		bool ShouldBeSerialized { get; }

		void Render(SketchLayer layer, Map map, iSKCanvas canvas, uint[] highlighterMask);

		void Serialize(BinaryWriter writer);

		void OnUndo();

		void OnRedo();

		GeoRectangle? GetBounds();
	}
}
