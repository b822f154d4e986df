using ELM.Model.Media;
using ELM.Model.Media.Anim;
using ELM.Model.Media.GLSL;
using ELM.Model.Media.Library;

namespace ELM.Model.Diagnostics.Analytics
{
    // EffectTelemetry: derives the name/group pair reported when a user applies an effect/shader.
    public static class EffectTelemetry
    {
        // Name reported for a shader that is not one of the built-in ones.
        public const string Custom = "custom";

        // The file-name marker of an audio-reactive shader, as the media catalog reads it.
        private const string AudioHelperHint = "audio-helper";

        /// <summary>
        /// Derives the shader_name + group pair from any media source that can carry an effect:
        /// a GLSL shader (built-in or user) or an animation. Any other source yields no name.
        /// A telemetry failure must never disturb the apply path that called this.
        /// </summary>
        public static (string? name, string? group) Describe(MediaSource source)
        {
            // A bare catch keeps any failure (including one thrown by the shader lookups) from
            // reaching the caller's apply path; the result is then just "no name".
            try
            {
                if (source is GLSLMediaSource shaderSource)
                {
                    string fileName = shaderSource.ShaderFileName;
                    if (string.IsNullOrEmpty(fileName))
                        return (null, null);
                    // Only built-in file names get a real slug; anything else is reported as
                    // "custom" so user file names never leave the machine.
                    if (BuiltInShaders.Contains(fileName))
                        return ForShader(fileName, true,
                            GLSLMediaSource.shaderIsVolume(fileName),
                            GLSLMediaSource.categoriesForShader(fileName));
                    return ForShader(fileName, false, false, null);
                }
                if (source is AnimationMediaSource animationSource)
                    return ForAnimation(animationSource.AnimationType);
                return (null, null);
            }
            catch
            {
                return (null, null);
            }
        }

        // A user shader -> "custom" + My Shaders; a built-in shader -> its slugged base name
        // (audio-helper marker removed) + the group the catalog classifier assigns to it.
        public static (string? name, string? group) ForShader(
            string fileName,
            bool builtIn,
            bool isVolume,
            IEnumerable<string>? categories)
        {
            if (!builtIn)
                return (Custom, GroupToken(MediaGroup.MyShaders));

            // The marker is detected before it is stripped from the base name, so the classifier
            // still sees it even though the slug no longer carries it.
            bool isAudio = fileName.Contains(AudioHelperHint, StringComparison.OrdinalIgnoreCase);
            string baseName = System.IO.Path.GetFileNameWithoutExtension(fileName)
                .Replace(AudioHelperHint, "", StringComparison.OrdinalIgnoreCase);
            // A built-in shader is not custom; the group comes from volume/audio/categories. A
            // null categories list becomes empty rather than failing.
            MediaGroup group = MediaCatalog.classifyShader(
                isCustom: false, isVolumetric: isVolume, isAudioReactive: isAudio,
                categories: categories ?? Array.Empty<string>());
            return (TelemetrySlug.From(baseName), GroupToken(group));
        }

        // Maps an animation type to its slugged name and the Basic Effects group. invalid (the
        // placeholder) carries no determinate type - no fabricated name.
        public static (string? name, string? group) ForAnimation(
            AnimationMediaSource.EAnimation type)
        {
            // invalid yields (null, null) rather than a name like "invalid".
            if (type == AnimationMediaSource.EAnimation.invalid)
                return (null, null);
            // Example: "ColorShift" -> SplitCamel "Color Shift" -> slug "color_shift".
            return (TelemetrySlug.From(SplitCamel(type.ToString())),
                    GroupToken(MediaGroup.BasicEffects));
        }

        /// <summary>
        /// snake_case token reported for each MediaGroup.
        /// </summary>
        public static string GroupToken(MediaGroup group) => group switch
        {
            MediaGroup.Files => "files",
            MediaGroup.LiveInput => "live_input",
            MediaGroup.Generated => "generated",
            MediaGroup.BasicEffects => "basic_effects",
            MediaGroup.Effects3D => "effects_3d",
            MediaGroup.AudioReactive => "audio_reactive",
            MediaGroup.Generators => "generators",
            MediaGroup.EyeCandy => "eye_candy",
            MediaGroup.MyShaders => "my_shaders",
            _ => "my_shaders",
        };

        // Splits a camelCase/PascalCase name into space-separated words; the slug helper then
        // turns the spaces into underscores.
        private static string SplitCamel(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length + 4);
            for (int i = 0; i < s.Length; i++)
            {
                // A space is inserted only at a lower-to-upper transition, so runs of capitals
                // stay together: "RGBSplit" -> "RGBSplit", "FadeIn" -> "Fade In".
                if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1])) sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
