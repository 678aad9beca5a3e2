/*
 * A position-only 2D vertex. Stride is its byte size (one Vector2, 8), which LineShape3D uses to
 * size and advance its shared vertex block.
 */
using System.Runtime.CompilerServices;
using lorriRo.Vision3D;
using OpenTK;
using OpenTK.Graphics.ES20;
using Platform = lorriRo.Platform;
using BufferTarget = OpenTK.Graphics.ES20.BufferTarget;
using PrimitiveType = OpenTK.Graphics.ES20.BeginMode;
using EnableCap = lorriRo.Vision3D.OGL.EnableCap;

namespace lorriRo.Vision3D
{
    public struct Vertex
    {
        public const int Stride = 8;

        public Vector2   PositionXY;
        
	    public Vertex(Vector2 posXY)    {PositionXY = posXY;}
	    public override string ToString() {return $"Vert[{PositionXY}]";}
    }
}
