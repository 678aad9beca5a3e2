using System;

using OpenTK.Graphics.ES20;

namespace lorriRo.Vision3D
{
    public partial class ShaderProgram
    {
        /// <summary>
        /// Compiles one stage and keeps its id for the attach before linking; a failed stage is
        /// deleted and its info log returned.
        /// </summary>
        private bool __CompileShaderSource(OGL.ShaderType type, out int shader, string src, out string infoLog)
        {
            shader = GL.CreateShader((ShaderType)type);
            GL.ShaderSource(shader, src);
            GL.CompileShader(shader);

            GL.GetShader(shader, ShaderParameter.CompileStatus, out int status);
            infoLog = GL.GetShaderInfoLog(shader);
            if (status == 0)
            {
                Log.ErrorLimited("OGL.ShaderProgram.Compile() - {0} {1} failed: {2}", Name, type, infoLog);
                GL.DeleteShader(shader);
                shader = -1;
                return false;
            }

            _shaders.Add(shader);
            return true;
        }
    }
}
