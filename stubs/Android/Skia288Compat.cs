// Stand-in: lets the program's SkiaSharp 2.88 calls compile against SkiaSharp 3.119 (2.88 dies on
// some CPUs when a runtime-effect shader draws), and takes the shader language 2.88 read: a child
// shader declared "in fragmentProcessor x" and read with sample(x, p), and "discard", are today's
// "uniform shader x", x.eval(p), and a transparent result.
namespace SkiaSharp
{
    public static class Skia288Compat
    {
        extension(SKRuntimeEffect)
        {
            public static SKRuntimeEffect Create(string sksl, out string errors) => SKRuntimeEffect.CreateShader(FromSkSL88(sksl), out errors);
        }

        public static SKShader ToShader(this SKRuntimeEffect e, bool isOpaque, SKRuntimeEffectUniforms u, SKRuntimeEffectChildren c) => e.ToShader(u, c);

        static string FromSkSL88(string sksl)
        {
            sksl = System.Text.RegularExpressions.Regex.Replace(sksl, @"\bin\s+fragmentProcessor\b", "uniform shader");
            sksl = System.Text.RegularExpressions.Regex.Replace(sksl, @"\bsample\(\s*(\w+)\s*,", "$1.eval(");
            return System.Text.RegularExpressions.Regex.Replace(sksl, @"\bdiscard\s*;", "return float4(0);");
        }
    }
}
