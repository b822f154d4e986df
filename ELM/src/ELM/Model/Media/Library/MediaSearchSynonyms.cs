using ELM.Model.Media.Anim;
using System.Collections.Generic;

namespace ELM.Model.Media.Library {
    /// <summary>
    /// Search aliases and typo expansion for the media picker.
    ///
    /// Group, launcher and animation aliases add words a user might type that the
    /// names themselves don't contain. <see cref="spellingAliasesFor"/> appends
    /// hand-maintained alternative spellings; only aliases missing from the corpus are added.
    /// </summary>
    internal static class MediaSearchSynonyms {
        /// <summary>
        /// Build strings listing the other spellings/aliases a query might use to reach
        /// this group. Called when the catalog is built; the result is folded into the
        /// corpus and is never translated — these are *search* terms, not UI labels.
        /// </summary>
        public static string forGroup(MediaGroup group) {
            // These aliases are appended to every entry in the group, so a group word such as
            // "video" matches whole sections.
            switch (group) {
                case MediaGroup.Files:         return "file media video picture";
                case MediaGroup.LiveInput:     return "live input video camera stream";
                case MediaGroup.Generated:     return "generated synthetic test pattern";
                case MediaGroup.BasicEffects:  return "basic animation simple";
                case MediaGroup.Effects3D:     return "3d three dimensional volumetric";
                case MediaGroup.AudioReactive: return "audio reactive sound music";
                case MediaGroup.Generators:    return "generators generate";
                case MediaGroup.EyeCandy:      return "eye candy fancy decorative";
                case MediaGroup.MyShaders:     return "my shaders custom local";
                default:                       return "";
            }
        }

        /// <summary>
        /// Search aliases for a launcher, by tag: the other words someone would type
        /// that the launcher's names don't contain.
        /// </summary>
        public static string forLauncher(int tag) {
            // The tags here must match the tags passed to launcher in MediaCatalog; an unknown tag
            // adds no aliases.
            switch (tag) {
                case 0: return "any file browse open choose media";
                case 1: return "camera capture webcam";
                case 2: return "solink streaming relay";
                case 4: return "test pattern checkerboard grid";
                case 6: return "gige vision ip camera aravis ndr";
                case 7: return "rtsp h264 h265 ip camera stream";
                case 8: return "qr barcode scan code";
                case 9: return "citp pinf visualize";
                case 10: return "ndi network audio video av";
                default: return "";
            }
        }

        /// <summary>
        /// Other names an animation is commonly searched by, beyond its own name.
        /// </summary>
        public static string forAnimation(AnimationMediaSource.EAnimation type) {
            // Animations not listed here get no extra aliases beyond their names.
            switch (type) {
                case AnimationMediaSource.EAnimation.plain:           return "plain solid blank clear";
                case AnimationMediaSource.EAnimation.colorChange:     return "colour color change cycle";
                case AnimationMediaSource.EAnimation.colorScroll:     return "colour color scroll gradient";
                case AnimationMediaSource.EAnimation.hline:           return "horizontal line";
                case AnimationMediaSource.EAnimation.vline:           return "vertical line";
                case AnimationMediaSource.EAnimation.hvlines:         return "cross horizontal vertical lines";
                case AnimationMediaSource.EAnimation.circle:          return "circ disc solid";
                case AnimationMediaSource.EAnimation.hollowCircle:    return "ring hollow circ outline";
                case AnimationMediaSource.EAnimation.rectangle:       return "square box filled";
                case AnimationMediaSource.EAnimation.hollowRectangle: return "square box frame outline";
                case AnimationMediaSource.EAnimation.pulse:           return "beat throb";
                case AnimationMediaSource.EAnimation.rotatingLine:    return "clock hand";
                case AnimationMediaSource.EAnimation.pie:             return "wedge slice";
                case AnimationMediaSource.EAnimation.noise:           return "static snow tv";
                case AnimationMediaSource.EAnimation.bouncingSquares: return "bounce squares dvd";
                case AnimationMediaSource.EAnimation.raindrops:       return "rain drops water";
                case AnimationMediaSource.EAnimation.movingRainbow:   return "rainbow colours colors";
                case AnimationMediaSource.EAnimation.fireworks:       return "fireworks sparks exploding particles";
                case AnimationMediaSource.EAnimation.snake:           return "snake classic game worm";
                case AnimationMediaSource.EAnimation.flash2:          return "flash blink visae visual";
                case AnimationMediaSource.EAnimation.strobe:          return "strobe flicker rapid";
                default:                                              return "";
            }
        }

        /// <summary>
        /// For each pattern present in the corpus, append its missing alias(es)
        /// so typos find the tile. Called from <see cref="MediaSearchCorpus.build"/>.
        /// </summary>
        public static string spellingAliasesFor(string corpus) {
            // Matching is by substring, so an alias fires when the word appears anywhere inside
            // another word; "effect" also matches "effects".
            if (string.IsNullOrEmpty(corpus)) return "";
            List<string> extras = null;
            foreach (var pair in s_spellingAliases) {
                var have = pair.Item1;
                var typo = pair.Item2;
                // An alias is added only when it is not already present, so running the function
                // twice does not duplicate it.
                if (corpus.IndexOf(have, System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    corpus.IndexOf(typo, System.StringComparison.OrdinalIgnoreCase) < 0) {
                    (extras ??= new List<string>()).Add(typo);
                }
            }
            return extras == null ? "" : string.Join(" ", extras);
        }

        // Pairs of (word present in the corpus, alias appended when missing).
        private static readonly (string have, string typo)[] s_spellingAliases =
        {
            ("3d", "3dd"),
            ("effect", "efect"),
            ("animation", "animaton"),
            ("animaton", "animation"),
            ("media", "meida"),
            ("meida", "media"),
            ("shutter", "shuter"),
            ("filter", "filtering"),
        };
    }
}
