/*
 * Holds the text of one vertex and fragment shader pair, with its name and its ordered attribute
 * names, and maps a shader name to the matching source object. GetShaderSource is the lookup that
 * ShaderProgram.GetOrCreate depends on. The string constants are GLSL fragments available to the
 * subclasses.
 */
using lorriRo.Vision3D.Shaders;

namespace lorriRo.Vision3D
{
    public class ShaderSource
    {
        /// <summary>
        /// GLSL ES 1.00 version directive, which must come first in a shader's text.
        /// </summary>
        public const string PREFIX = "#version 100\n";
        /// <summary>
        /// GLSL ES fragment shaders have no default float precision, so this line declares one.
        /// </summary>
        public const string PREFIX2 = "precision mediump float;\n";

        /// <summary>
        /// Writes finalColor's rgb to the output with alpha fixed at 1.0.
        /// </summary>
        public const string FINALCHANNELS = "gl_FragColor = vec4 (finalColor.xyz, 1.0);";
        public const string TEXCHANNELS_TL = "rgba"; // First is overall alpha, second is interior color used for non-critical lines
        public const string TEXCHANNELS_A = "rgba"; // First is overall alpha, second is interior color used for non-critical lines
        public const string TEXCHANNELS = "rgb";

        

        public readonly string Name;
        /// <summary>
        /// Order matters: ShaderProgram binds Parameters[i] to attribute location i before linking.
        /// </summary>
        public readonly string[] Parameters;
        public readonly string Vertex;
        public readonly string Pixel;


        /// <summary>
        /// "Terrain" comes from a factory method, while the other names construct a subclass
        /// directly. An unrecognized name logs an error and returns null, which the caller receives
        /// as the source.
        /// </summary>
        public static ShaderSource GetShaderSource(string name)
        {
            switch (name)
            {
                case "Terrain": return TerrainShader.Create();
                case "Sprite": return new SpriteShader();
                case "Runway": return new RunwayShader();
                case "Realview": return new RealviewShader();
                case "TextLabel": return new TextLabelShader();
                case "Pathway": return new PathwayShader();
                case "PathwayGradient": return new PathwayGradientShader();
                case "FilledShape": return new FilledShapeShader();
                case "Shape": return new ShapeShader();
                case "LineShape": return new LineShapeShader();
                case "Efis": return new EfisComponentShader();
                case "EfisYaw": return new EfisComponentYawShader();
                case "Font": return new FontShader();
                case "ShadedArea": return new ShadedAreaShader();
                case "Route": return new RouteShader();

                default:
                    Log.Error("Unrecognized Shader Name: {0}", name);
                    return null;
            }
        }

        /// <summary>
        /// Protected, so instances come only from subclasses such as those listed in
        /// GetShaderSource.
        /// </summary>
        protected ShaderSource(string name, string[] parameters, string vertex, string pixel)
        {
            Name = name;
            Parameters = parameters;
            Vertex = vertex;
            Pixel = pixel;
        }
        public override string ToString()
        {
            return "ShaderSrc["+Name+"]";
        }
    }
}
