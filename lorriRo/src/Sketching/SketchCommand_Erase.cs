/*
 * Makes an erase undoable by remembering the commands it hid. OnUndo sets IsErased false on each
 * stored command and OnRedo sets it true again. The erase command itself always reports IsErased
 * true, draws nothing, and throws if Serialize is called.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Sketching
{
    public class SketchCommand_Erase : ISketchCommand
    {
        // Data
        public List<ISketchCommand> ErasedCommands = new List<ISketchCommand>( );

        public SketchCommandType CommandType { get { return SketchCommandType.Erase; } }
        void ISketchCommand.Serialize( BinaryWriter writer ) { throw new Exception( "Erase Command should never be serialized." ); }

        public bool IsErased
        {
            get { return true; }
            set { }
        }
        public bool IsHighlighter { get { return false; } }
        public bool UsesGraphics { get { return false; } }
        public bool ShouldBeSerialized { get { return false; } }

        /// <summary>
        /// Only records the command; it does not change that command's IsErased flag.
        /// </summary>
        public void AddEraseCommand( ISketchCommand eraseCmd )
        {
            ErasedCommands.Add( eraseCmd );
        }

        public void OnUndo( )
        {
            foreach( var cmd in ErasedCommands )
                cmd.IsErased = false;
        }

        public void OnRedo( )
        {
            foreach( var cmd in ErasedCommands )
                cmd.IsErased = true;
        }

        public void OnCommandCompleted( ) { }

        public void Render( SketchLayer layer, Map map, iSKCanvas canvas, uint[] highlighterMask ) { }

        public GeoRectangle? GetBounds( ) { return null; }
    }
}
