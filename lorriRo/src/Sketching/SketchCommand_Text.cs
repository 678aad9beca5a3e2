/*
 * Holds a Text string as a sketch command whose Render, Serialize, OnUndo and OnRedo bodies are
 * empty, with GetBounds returning null. IsErased is always false, so ShouldBeSerialized is always
 * true.
 */
using SkiaSharp;
using lorriRo.SKExtensions;
using System;
using System.IO;

namespace lorriRo.Sketching
{

    public class SketchCommand_Text : ISketchCommand
    {

        public String Text;
        public SketchCommandType CommandType => SketchCommandType.Text;
        public bool IsErased { get => false; set { } }
        public bool IsHighlighter => false;
        public bool UsesGraphics => true;
        public bool ShouldBeSerialized { get => !IsErased; }

        public SketchCommand_Text() { }

        void ISketchCommand.Render(SketchLayer layer, Map map, iSKCanvas canvas, uint[] highlighterMask)
        {

        }

        void ISketchCommand.Serialize(BinaryWriter writer)
        {
        }

        public void OnUndo()
        {
        }

        public void OnRedo()
        {
        }

        public GeoRectangle? GetBounds()
        {
            return null;
        }
    }
}
