using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

#if ES2
using OpenTK.Graphics.ES20;
using OGL = lorriRo.Vision3D.OGL;
using GL = OpenTK.Graphics.ES20.GL;
#else
using OpenTK.Graphics.OpenGL;
using OGL = lorriRo.Core.OpenGL;
#endif


namespace lorriRo.Vision3D
{
    class TextureManager
    {
        public static TextureManager Instance = new TextureManager();


        Dictionary<string, iTexture> _cache = new Dictionary<string, iTexture>();


        public iTexture Get(string name, bool useMipmaps)
        {
            iTexture tex;
            if (!_cache.TryGetValue(name, out tex))
            {
                tex = new iTexture()
                {
                    Name = name,
                    UseMipmaps = useMipmaps
                };

                _cache.Add(name, tex);
            }

            tex.EnsureLoaded();

            return tex;
        }


        public void DisposeAll()
        {
            foreach (var entry in _cache)
            {
                var tex = entry.Value;
                if (tex.ID >= 0)
                {
                    OGL.DeleteTexture(ref tex.ID);
                }
            }
        }
    }


    public class iTexture
    {
        public string Name;
        public int ID = -1;
        public bool UseMipmaps;
        public bool IsDisposed;

        public void EnsureLoaded()
        {
            if (ID < 0)
            {
                ID = OGL.LoadTexture(Name, UseMipmaps);
            }
        }

        public override string ToString()
        {
            if (IsDisposed)
            {
                return "iTexture<DISPOSED>[" + Name + " = " + ID + "]";
            }

            return "iTexture[" + Name + " = " + ID + "]";
        }
    }
}
