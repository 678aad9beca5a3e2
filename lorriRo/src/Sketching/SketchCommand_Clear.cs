/*
 * Undo-history record for clearing a sketch. It holds a copy of the cleared clusters and a
 * template count, and it is never rendered or serialized: Render and Serialize throw
 * NotSupportedException, and ShouldBeSerialized and UsesGraphics are false. OnUndo and OnRedo are
 * empty, so the command restores nothing itself; the data just sits in CommandsCleared and
 * TemplateCount.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Sketching
{
    public class SketchCommand_Clear : ISketchCommand
    {
        // Data
        public List<SketchCommandCluster> CommandsCleared;
        public int TemplateCount;

        public SketchCommandType CommandType { get { return SketchCommandType.Clear; } }
        public bool IsErased { get { return false; } set { } }
        public bool IsHighlighter { get { return false; } }
        public bool UsesGraphics { get { return false; } }
        public bool ShouldBeSerialized { get { return false; } }

        public SketchCommand_Clear( List<SketchCommandCluster> clusters, int templateCount )
        {
            TemplateCount = templateCount;
            // A new list, so later changes to the caller's list do not alter the record; the
            // cluster objects themselves are shared.
            CommandsCleared = new List<SketchCommandCluster>( clusters );
        }

        void ISketchCommand.Render( SketchLayer layer, Map map, iSKCanvas canvas, uint[] highlighterMask )
        {
            throw new NotSupportedException( );
        }

        void ISketchCommand.Serialize( BinaryWriter writer )
        {
            throw new NotSupportedException( );
        }

        public void OnUndo( ) { }

        public void OnRedo( ) { }

        public GeoRectangle? GetBounds( ) { return null; }
    }
}
