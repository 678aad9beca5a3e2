/*
 * Draws river lines whose colour blends from a near colour to the usual colour with the distance
 * ahead of the camera, using the PathwayGradient shader. Its Batch plugs into Pathway3D.Batch: it
 * creates gradient pathways and looks up four extra uniform locations after the base ones. Each
 * frame it sends the camera's ground-plane forward direction, the fade stretch shared with
 * FilledShape3D.Batch, and its own fade range.
 */
using System;
using OpenTK;

namespace lorriRo.Vision3D
{
    /// <summary>
    /// A river line whose colour runs from the near colour to the far colour with the distance
    /// ahead of the camera.
    /// </summary>
    public class Pathway3DGradient : Pathway3D
    {
        public new class Batch : Pathway3D.Batch
        {
            public Vector3 NearColor = OGL.SetColor(1f, 1f, 1f);
            public Vector3 NearBorderColor = OGL.SetColor(0f, 0f, 0f);
            /// <summary>Start and end of the colour change, in the shader's tenth-distance units.</summary>
            public Vector2 ColorFadeDist = new Vector2(100f, 1000f);

            /// <summary>
            /// These stay -1 until _GetUniforms runs.
            /// </summary>
            private int _camForwardID = -1, _gradientDistAmpID = -1, _nearColorID = -1, _colorFadeDistID = -1;

            public Batch(string name, int maxVertices) : base(name, maxVertices, "PathwayGradient")
            {
            }

            protected override Pathway3D _Create()
            {
                return new Pathway3DGradient();
            }

            protected override void _GetUniforms()
            {
                base._GetUniforms();
                _camForwardID = OGL.GetUniformLocation(_shader.Id, "CamForward");
                _gradientDistAmpID = OGL.GetUniformLocation(_shader.Id, "GradientDistAmp");
                _nearColorID = OGL.GetUniformLocation(_shader.Id, "NearColor");
                _colorFadeDistID = OGL.GetUniformLocation(_shader.Id, "ColorFadeDist");
            }

            protected override void _SetUniforms(Matrix4 mvp)
            {
                var forward = FilledShape3D.Batch.CameraForward(mvp);
                OGL.Uniform3(_camForwardID, ref forward);
                OpenTK.Graphics.ES20.GL.Uniform1(_gradientDistAmpID, FilledShape3D.Batch.GradientDistAmp);
                OGL.Uniform2(_colorFadeDistID, ColorFadeDist);
            }

            protected override void _SetColor(bool isOutline)
            {
                base._SetColor(isOutline);
                var near = isOutline ? NearBorderColor : NearColor;
                // The near colour follows the same choice as the base colour: NearBorderColor for
                // outlines, NearColor otherwise.
                OGL.Uniform3(_nearColorID, ref near);
            }
        }
    }
}
