// Stand-in: lets the program's SkiaSharp 2.88 calls compile against SkiaSharp 3.119 (2.88 dies on
// some CPUs when a runtime-effect shader draws).
namespace SkiaSharp
{
    public static class Skia288Compat
    {
        extension(SKRuntimeEffect)
        {
            public static SKRuntimeEffect Create(string sksl, out string errors) => SKRuntimeEffect.CreateShader(sksl, out errors);
        }

        public static SKShader ToShader(this SKRuntimeEffect e, bool isOpaque, SKRuntimeEffectUniforms u, SKRuntimeEffectChildren c) => e.ToShader(u, c);
    }
}
