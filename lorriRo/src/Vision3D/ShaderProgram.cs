/*
 * Builds, caches and tears down OpenGL ES 2.0 shader programs keyed by shader name. GetOrCreate
 * looks the name up in the static Cache and, on a miss, fetches the ShaderSource, runs Init to get
 * a GL program id, and runs Compile to compile, bind attributes, attach, link and validate. Init
 * also records every program in s_AllPrograms. When GL hands out an id lower than the one before,
 * Init rebuilds each tracked program and moves the new id into the existing object, so code
 * holding that object keeps working. The static Dispose overloads remove a program from Cache and
 * delete its GL program.
 */
using System;
using System.Collections.Generic;

using OpenTK.Graphics.ES20;

namespace lorriRo.Vision3D
{
    public partial class ShaderProgram : IDisposable
    {
        /// <summary>
        /// Returns at once when the caller's reference is already set, so a field passed by ref is
        /// filled only once. A caller whose field is still null, asking for a name that is already
        /// cached, gets the same cached instance.
        /// </summary>
        public static void GetOrCreate(string shaderName, ref ShaderProgram shader)
        {
            if (shader != null) return;

            if(!Cache.TryGetValue(shaderName, out shader))
            {
                ShaderSource src = ShaderSource.GetShaderSource(shaderName);
                shader = new ShaderProgram(src);
                shader.Init();
                shader.Compile();

                // The program is added whatever Compile returned, so a later call with this name
                // returns this same object.
                Cache.Add(shaderName, shader);
            }
        }
        /// <summary>
        /// Also clears the caller's variable after releasing, which the by-value overload cannot do
        /// for the caller.
        /// </summary>
        public static void Dispose(ref ShaderProgram shader)
        {
            Dispose(shader);
            shader = null;
        }

        public static void Dispose(ShaderProgram shader)
        {
            if (shader != null)
            {
                // Removes by name, so the Cache entry for this shader name is dropped whichever
                // instance it holds.
                Cache.Remove(shader.Name);
                GL.DeleteProgram(shader.Id);
                shader = null;
            }
        }

        /// <summary>
        /// Keyed by ShaderSource name. GetOrCreate fills it and Dispose removes single entries.
        /// </summary>
        public static Dictionary<string, ShaderProgram> Cache = new Dictionary<string, ShaderProgram>();
        /// <summary>
        /// Every object that has run Init, used to rebuild all programs when GL ids go backwards.
        /// </summary>
        private static List<ShaderProgram> s_AllPrograms = new List<ShaderProgram>();
        private static bool s_IsFirstCompile = true;
        /// <summary>
        /// Id from the most recent GL.CreateProgram in Init. A new id below it triggers the
        /// rebuild.
        /// </summary>
        private static int s_LastProgramNum;

        public string Name { get { return _shaderSource.Name; } }

        /// <summary>
        /// Can change after construction when the rebuild in Init gives this object a new program
        /// id, so read it at the point of use rather than keeping a copy.
        /// </summary>
        public int Id { get { return _program; } }

        private readonly ShaderSource _shaderSource;
        private int _program;
        private List<int> _shaders = new List<int>();


        public ShaderProgram(ShaderSource shaderSource)
        {
            _shaderSource = shaderSource;
        }

        // May have problems if GL Context is not yours
        public void Init()
        {
            // Only the first Init in the process makes the shared context current before creating
            // a program.
            if(s_IsFirstCompile)
            {
                s_IsFirstCompile = false;
                Context3D.Instance.MakeContextCurrent(); // Make sure id is valid
            }
            _program = GL.CreateProgram();
            
            // reset all shader programs if one was created at location that is lower than the last one created
            if (_program <= 0 || _program < s_LastProgramNum)
            {
                // A non-positive id means creation failed. One retry is made after making the
                // context current, and a second failure is only logged.
                if(_program <= 0) {
                    Context3D.Instance.MakeContextCurrent();
                    _program = GL.CreateProgram();
                    if (_program <= 0)
                    {
                        Log.ErrorLimited("OGL.ShaderProgram() - failed to create program: {0}, {1}", _program, _shaderSource.Name);
                    }
                }
                
                // Snapshot and clear first, because each newone.Init below appends to
                // s_AllPrograms.
                ShaderProgram[] list = s_AllPrograms.ToArray();
                s_AllPrograms.Clear();
                foreach (ShaderProgram item in list)
                {
                    ShaderProgram newone = new ShaderProgram(item._shaderSource);

                    newone.Init();
                    // Only programs that had been compiled are recompiled, so an object that ran
                    // Init without Compile gets a fresh id but no shaders.
                    if (item.IsCompiled) newone.Compile();

                    // The old object takes the new id so callers holding it keep working, and it
                    // replaces the temporary object in s_AllPrograms.
                    item._program = newone._program;
                    // Drops the entry that newone.Init appended at the end of its own run.
                    s_AllPrograms.Remove(newone);
                    s_AllPrograms.Add(item);
                }
            }
            // Registers this object for any later rebuild and records its id as the comparison
            // point for the next Init.
            s_AllPrograms.Add(this);
            s_LastProgramNum = _program;
        }
        public override string ToString()
        {
            return "Shader[" + Name + "]";
        }
        public void SetPixelShaderParams(params string[] shaderParams)
        {
            // In fragment shader we pass in colors and samplers, not just simple float positions like in vertex shader
        }
        /// <summary>
        /// Binds attribute names to locations by array position, e.g. Parameters {"a","b"} puts a
        /// at 0 and b at 1. GL applies these bindings at the next link, which is why Compile calls
        /// this before LinkProgram.
        /// </summary>
        public void SetVertexShaderParams(string[] shaderParams)
        {
            for (int i = 0; i < shaderParams.Length; i++)
            {
                string parameterName = shaderParams[i];
                GL.BindAttribLocation(_program, i, parameterName);
            }
        }


        #region Compile
        public bool IsCompiled { get; private set;} = false;
        public bool Compile()
        {
            IsCompiled = true; // Must be "true" or attach and link fail

            // Compiles the vertex shader, then the fragment shader. A false result from either
            // returns before anything is attached or linked.
            if (!_CompileShaderSource(OGL.ShaderType.VertexShader, _shaderSource.Vertex)) return false;

            if (!_CompileShaderSource(OGL.ShaderType.FragmentShader, _shaderSource.Pixel)) return false;

            SetVertexShaderParams(_shaderSource.Parameters);

            // Attaches every shader id held in _shaders, then links the program.
            foreach(int shader in _shaders) {
                GL.AttachShader(_program, shader);
            }
            GL.LinkProgram(_program);
            if (!_CheckStatus("Link")) return false;

            GL.ValidateProgram(_program);
            if (!_CheckStatus("Validate")) return false;

            return true;
        }
        /// <summary>
        /// A reason of "Link" queries LinkStatus and any other string queries ValidateStatus. A
        /// status of 0 logs the info log and returns false. A success with a non-empty info log is
        /// logged as info.
        /// </summary>
        private bool _CheckStatus(string reason)
        {
            int status;
            GL.GetProgram(_program, reason == "Link" ? GetProgramParameterName.LinkStatus : GetProgramParameterName.ValidateStatus, out status);
            string shaderInfoLog = GL.GetProgramInfoLog(_program);
            if (status == 0)
            {
                Log.ErrorLimited("Shader.Link() - failed: {0}, {1}, {2}", Name, reason, shaderInfoLog);
                return false;
            }
            if (!string.IsNullOrWhiteSpace(shaderInfoLog))
            {
                Log.Info("Shader.Link() - success2: {0}, {1}, {2}", Name, reason, shaderInfoLog);
            }
            return true;
        }
        private bool _CompileShaderSource(OGL.ShaderType type, string src)
        {
            // The compiled shader id and the extra string output are discarded here.
            int unusedShader;
            string unused;
            return __CompileShaderSource(type, out unusedShader, src, out unused);
        }
        #endregion Compile

        
        
        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path calls the static Dispose, so a call with false makes no GL call.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Dispose(this);
            }
        }
        #endregion IDisposable
    }
}
