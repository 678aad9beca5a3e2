// Stand-in: lets the program's SkiaSharp 2.88 calls compile against SkiaSharp 3.119 (2.88 dies on
// some CPUs when a runtime-effect shader draws).
using System.Text.RegularExpressions;

namespace SkiaSharp
{
    public static class Skia288Compat
    {
        extension(SKRuntimeEffect)
        {
            // The program's shaders are in 2.88's SkSL: child shaders declared "in fragmentProcessor X;" and read
            // with "sample(X, p)", their own smoothstep(float, float, float), and "discard" for a transparent
            // pixel; 3.x declares children "uniform shader X;", reads them with "X.eval(p)", has smoothstep
            // built in (the same function) and no discard (main returns the transparent colour instead).
            public static SKRuntimeEffect Create(string sksl, out string errors) => SKRuntimeEffect.CreateShader(_FromSkSL288(sksl), out errors);
        }

        private static string _FromSkSL288(string sksl)
        {
            sksl = Regex.Replace(sksl, @"\bin\s+fragmentProcessor\s+(\w+)\s*;", "uniform shader $1;");
            sksl = Regex.Replace(sksl, @"\bsample\s*\(\s*(\w+)\s*,", "$1.eval(");
            sksl = Regex.Replace(sksl, @"\bfloat\s+smoothstep\s*\(\s*float\s+\w+\s*,\s*float\s+\w+\s*,\s*float\s+\w+\s*\)\s*\{[^}]*\}", "");
            return Regex.Replace(sksl, @"\bdiscard\s*;", "return float4(0);");
        }

        public static SKShader ToShader(this SKRuntimeEffect e, bool isOpaque, SKRuntimeEffectUniforms u, SKRuntimeEffectChildren c) => e.ToShader(u, c);
    }
}
