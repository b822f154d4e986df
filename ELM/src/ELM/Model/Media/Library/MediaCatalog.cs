using ELM.Model.Media.Anim;
using ELM.Model.Media.GLSL;
using ELM.View;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ELM.Model.Media.Library {
    /// <summary>
    /// Builds the display-ready media catalog from the built-in sources.
    ///
    /// All the naming and classification work happens here exactly once, when the
    /// catalog is built. Afterwards the catalog is pure data and search is cheap.
    /// </summary>
    public static class MediaCatalog {

        /// <summary>
        /// Build the catalog, ordered for display by group. Within a group the entries
        /// keep the order they were built in.
        ///
        /// <paramref name="shaderSource"/> is injectable so the classification and search
        /// logic can be driven without the process-wide GLSLMediaSource singleton.
        /// </summary>
        public static IReadOnlyList<MediaCatalogEntry> build(IShaderCatalogSource shaderSource = null) {
            // The list is only a capacity hint; the shader count decides the real size.
            var entries = new List<MediaCatalogEntry>(256);
            entries.AddRange(buildLaunchers());
            entries.AddRange(buildBasicAnimations());
            // Sources are added in this order, and since the final sort only reorders by group,
            // this order decides placement inside Files, LiveInput and Generated.
            entries.AddRange(buildShaders(shaderSource ?? new BuiltInShaderCatalogSource()));

            // OrderBy is stable, so entries keep their built order within a group.
            return entries.OrderBy(a => (int)a.Group).ToList();
        }

        /// <summary>
        /// Map shader metadata onto a catalog group. Kept separate from the assembly
        /// loop and pure, so the classification rules can be tested directly.
        /// </summary>
        public static MediaGroup classifyShader(bool isCustom, bool isVolumetric, bool isAudioReactive,
                                                IEnumerable<string> categories) {
            // The order of the checks is the priority: a custom volumetric shader lands in
            // MyShaders, and a volumetric audio shader lands in Effects3D.
            if (isCustom) return MediaGroup.MyShaders;
            if (isVolumetric) return MediaGroup.Effects3D;
            if (isAudioReactive) return MediaGroup.AudioReactive;
            // Only the exact words "Generator" or "Generators" count, in any case; "Generative" or
            // "Generator FX" fall through to EyeCandy.
            if (isGeneratorCategory(categories)) return MediaGroup.Generators;
            return MediaGroup.EyeCandy;
        }

        private static bool isGeneratorCategory(IEnumerable<string> categories) {
            // Null categories are treated like an empty list, so such a shader goes to EyeCandy
            // unless a flag above already placed it.
            if (categories == null) return false;
            foreach (var category in categories) {
                if (string.Equals(category, "Generator", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(category, "Generators", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // =========================================================================
        //  Launchers
        // =========================================================================

        private static IEnumerable<MediaCatalogEntry> buildLaunchers() {
            // The tag is the launcher's key (MediaLibraryControl.selectMedia translates it to a media
            // type code) and also becomes its Id, so it must stay stable and must match the cases in
            // MediaSearchSynonyms.forLauncher. Tags 3 and 5 are not used here.
            yield return launcher(0, MediaGroup.Files, MediaEntryKind.FileDialog,
                "Any Media File", Localizer.T("Media_AnyFile", "Any Media File"));
            yield return launcher(1, MediaGroup.LiveInput, MediaEntryKind.Launcher,
                "Camera", Localizer.T("Media_Camera", "Camera"));
            yield return launcher(2, MediaGroup.LiveInput, MediaEntryKind.Launcher,
                "Solink Streaming", Localizer.T("Media_Solink", "Solink Streaming"));
            // These two labels are not passed through the Localizer, so they show in English in
            // every locale.
            yield return launcher(6, MediaGroup.LiveInput, MediaEntryKind.Launcher,
                "IP Camera (GigE Vision)", "IP Camera (GigE Vision)");
            yield return launcher(7, MediaGroup.LiveInput, MediaEntryKind.Launcher,
                "IP Camera (RTSP Stream)", "IP Camera (RTSP Stream)");
            yield return launcher(9, MediaGroup.LiveInput, MediaEntryKind.Launcher,
                "CITP/PINF", Localizer.T("Media_CITP", "CITP/PINF"));
            yield return launcher(10, MediaGroup.LiveInput, MediaEntryKind.Launcher,
                "NDI Stream (Network AV)", Localizer.T("Media_NDI", "NDI Stream (Network AV)"));
            // Launchers are yielded in display order, so Test Patterns (tag 4) appears after NDI
            // (tag 10) because it belongs to a later group, not because of its tag.
            yield return launcher(4, MediaGroup.Generated, MediaEntryKind.Launcher,
                "Test Patterns", Localizer.T("Media_TestPatterns", "Test Patterns"));
            yield return launcher(8, MediaGroup.Generated, MediaEntryKind.Launcher,
                "QR Code", Localizer.T("Media_QRCode", "QR Code"));
        }

        /// <summary>
        /// Both the localized name and the English name are indexed, together with the group names
        /// and aliases, so a query in either language finds the tile.
        /// </summary>
        private static MediaCatalogEntry launcher(int tag, MediaGroup group, MediaEntryKind kind,
                                                  string invariant, string display) {
            var groupName = MediaGroups.displayName(group);
            return new MediaCatalogEntry {
                Kind = kind,
                Id = tag.ToString(CultureInfo.InvariantCulture),
                LauncherTag = tag,
                DisplayName = display,
                InvariantName = invariant,
                Group = group,
                GroupDisplayName = groupName,
                NeedsDialog = true, // launchers always open a child dialog
                SearchText = MediaSearchCorpus.build(new[] {
                    display, invariant, groupName, MediaGroups.invariantName(group),
                    MediaSearchSynonyms.forGroup(group), MediaSearchSynonyms.forLauncher(tag),
                }),
            };
        }

        // =========================================================================
        //  Basic animations
        // =========================================================================

        /// <summary>
        /// The animations offered as picker tiles.
        /// </summary>
        public static readonly IReadOnlyList<AnimationMediaSource.EAnimation> BasicAnimations =
            new[] {
                AnimationMediaSource.EAnimation.plain,
                AnimationMediaSource.EAnimation.colorChange,
                AnimationMediaSource.EAnimation.colorScroll,
                AnimationMediaSource.EAnimation.hline,
                AnimationMediaSource.EAnimation.vline,
                AnimationMediaSource.EAnimation.circle,
                AnimationMediaSource.EAnimation.hollowCircle,
                AnimationMediaSource.EAnimation.rectangle,
                AnimationMediaSource.EAnimation.hollowRectangle,
                AnimationMediaSource.EAnimation.pulse,
                AnimationMediaSource.EAnimation.hvlines,
                AnimationMediaSource.EAnimation.rotatingLine,
                AnimationMediaSource.EAnimation.pie,
                AnimationMediaSource.EAnimation.noise,
                AnimationMediaSource.EAnimation.bouncingSquares,
                AnimationMediaSource.EAnimation.raindrops,
                AnimationMediaSource.EAnimation.movingRainbow,
                AnimationMediaSource.EAnimation.fireworks,
                AnimationMediaSource.EAnimation.snake,
                AnimationMediaSource.EAnimation.flash2,
                AnimationMediaSource.EAnimation.strobe,
            };

        private static IEnumerable<MediaCatalogEntry> buildBasicAnimations() {
            var group = MediaGroup.BasicEffects;
            var groupName = MediaGroups.displayName(group);

            foreach (var type in BasicAnimations) {
                string invariant;
                try {
                    // Any exception while resolving the pretty name falls back to the enum name,
                    // so one broken animation cannot abort the whole catalog build.
                    invariant = AnimationMediaSource.animationFromType(type).PrettyName;
                } catch {
                    invariant = type.ToString();
                }

                // The localization key is built from the enum name. Renaming an enum member
                // changes the key and silently reverts that tile to its English name.
                var display = Localizer.T("Anim_Basic_" + type.ToString(), invariant);

                yield return new MediaCatalogEntry {
                    Kind = MediaEntryKind.BasicAnimation,
                    Id = type.ToString(),
                    AnimationType = type,
                    DisplayName = display,
                    InvariantName = invariant,
                    Group = group,
                    GroupDisplayName = groupName,
                    NeedsDialog = false,
                    SearchText = MediaSearchCorpus.build(new[] {
                        display, invariant, type.ToString(), groupName,
                        MediaGroups.invariantName(group), MediaSearchSynonyms.forGroup(group),
                        MediaSearchSynonyms.forAnimation(type),
                    }),
                };
            }
        }

        // =========================================================================
        //  Shaders
        // =========================================================================

        private static IEnumerable<MediaCatalogEntry> buildShaders(IShaderCatalogSource source) {
            // A null list from the source is treated as empty, so the shader groups simply end up
            // with no entries.
            var shaders = source.shaders() ?? Array.Empty<ShaderCatalogInfo>();
            var result = new List<MediaCatalogEntry>(shaders.Count);

            foreach (var shader in shaders) {
                // Entries without a file name are skipped, because the file name is the shader's
                // Id and the key used to apply it.
                if (shader == null || string.IsNullOrEmpty(shader.FileName)) continue;

                var fileName = shader.FileName;
                // Audio reactivity comes only from the file name, not from the metadata. For
                // example, "Waves-Audio-Helper.glsl" matches, since the comparison ignores case.
                var isAudioReactive = fileName.Contains("audio-helper", StringComparison.OrdinalIgnoreCase);
                var group = classifyShader(shader.IsCustom, shader.IsVolumetric, isAudioReactive, shader.Categories);
                var groupName = MediaGroups.displayName(group);

                // Resolved once here: the invariant name is the capitalized file name,
                // the display name comes from the shader source.
                var baseName = Path.GetFileNameWithoutExtension(fileName).Replace("audio-helper", "", StringComparison.OrdinalIgnoreCase);
                // For "waves-audio-helper.glsl", the base name becomes "waves-", and capitalize is
                // then applied to that.
                var invariantName = Constants.capitalize(baseName);
                var displayName = GLSLMediaSource.shaderNameFromPath(fileName);

                result.Add(new MediaCatalogEntry {
                    Kind = MediaEntryKind.Shader,
                    Id = fileName,
                    DisplayName = displayName,
                    InvariantName = invariantName,
                    Group = group,
                    GroupDisplayName = groupName,
                    Is3D = shader.IsVolumetric,
                    IsAudioReactive = isAudioReactive,
                    IsCustom = shader.IsCustom,
                    NeedsDialog = false,
                    SearchText = MediaSearchCorpus.build(new[] {
                        displayName,
                        invariantName,
                        fileName,
                        baseName,
                        shader.Categories == null ? "" : string.Join(" ", shader.Categories),
                        shader.Credit,
                        // Descriptions are valuable search data, but they can contain
                        // work-item ids (see MediaSearchCorpus.stripWorkItemTokens).
                        MediaSearchCorpus.stripWorkItemTokens(shader.Description),
                        groupName,
                        MediaGroups.invariantName(group),
                        MediaSearchSynonyms.forGroup(group),
                        badgeTerms(shader.IsVolumetric, isAudioReactive, shader.IsCustom),
                    }),
                });
            }

            // Sorted by display name, case-insensitively in the current culture.
            return result.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The tags a shader's on-screen badges carry, added to its corpus so typing
        /// "3d" or "audio" finds the shaders showing that badge.
        /// </summary>
        private static string badgeTerms(bool isVolumetric, bool isAudioReactive, bool isCustom) {
            // Returns "" when no flag is set; the corpus builder drops blank parts, so this adds
            // nothing.
            var terms = new List<string>(3);
            if (isVolumetric) terms.Add("3D");
            if (isAudioReactive) terms.Add("audio-reactive");
            if (isCustom) terms.Add("custom");
            return string.Join(" ", terms);
        }
    }
}
