using ELM.View;
using System.Collections.Generic;

namespace ELM.Model.Media.Library {

    /// <summary>
    /// How entries are grouped in the picker. The enum order is also the display order.
    /// </summary>
    public enum MediaGroup {
        /// <summary>
        /// Reordering these members changes the picker's section order and also the All list's
        /// claim that it follows enum order; the two must be kept in step.
        /// </summary>
        Files,        // "My Files" — the "Any Media File" launcher tile (tag 0)
        LiveInput,    // Cameras, NDI, Solink, GigE, RTSP, CITP (tags 1,2,6,7,9,10)
        Generated,    // Test Patterns, QR Code (tags 4,8)
        BasicEffects, // Plain, ColorChange, Pulse, Noise, Strobe, Fireworks, ...
        Effects3D,    // volumetric shaders
        /// <summary>
        /// Membership here depends on the "audio-helper" marker in the file name.
        /// </summary>
        AudioReactive,// shaders whose file name marks them as audio-reactive
        Generators,   // shaders categorised "Generator"/"Generators"
        EyeCandy,     // everything else
        MyShaders,    // files found in the user's custom-shader folder
    }

    public static class MediaGroups {
        /// <summary>
        /// Display name for a group, localized at the point of use.
        /// </summary>
        public static string displayName(MediaGroup group) {
            // Each case has an English fallback, which is used when no translation exists for the
            // key.
            switch (group) {
                case MediaGroup.Files:         return Localizer.T("Group_Files", "My Files");
                case MediaGroup.LiveInput:     return Localizer.T("Group_LiveInput", "Live Input");
                case MediaGroup.Generated:     return Localizer.T("Group_Generated", "Generated");
                case MediaGroup.BasicEffects:  return Localizer.T("Group_BasicEffects", "Basic Animations");
                case MediaGroup.Effects3D:     return Localizer.T("Group_3DEffects", "3D Effects");
                case MediaGroup.AudioReactive: return Localizer.T("Group_AudioReactive", "Audio Reactive");
                case MediaGroup.Generators:    return Localizer.T("Group_Generators", "Generators");
                case MediaGroup.EyeCandy:      return Localizer.T("Group_EyeCandy", "Eye Candy");
                case MediaGroup.MyShaders:     return Localizer.T("Group_MyShaders", "My Shaders");
                // Unknown values fall back to the enum name, so a newly added group still gets a
                // label until it gets its own case here.
                default:                       return group.ToString();
            }
        }

        /// <summary>
        /// Language-neutral name, always indexed for search so an English query still
        /// matches in other locales.
        /// </summary>
        public static string invariantName(MediaGroup group) {
            // These strings are never translated; they must stay English so that an English query
            // still matches in every locale.
            switch (group) {
                case MediaGroup.Files:         return "My Files";
                case MediaGroup.LiveInput:     return "Live Input";
                case MediaGroup.Generated:     return "Generated";
                case MediaGroup.BasicEffects:  return "Basic Animations";
                case MediaGroup.Effects3D:     return "3D Effects";
                case MediaGroup.AudioReactive: return "Audio Reactive";
                case MediaGroup.Generators:    return "Generators";
                case MediaGroup.EyeCandy:      return "Eye Candy";
                case MediaGroup.MyShaders:     return "My Shaders";
                default:                       return group.ToString();
            }
        }

        /// <summary>All groups in display (and enum) order.</summary>
        public static readonly IReadOnlyList<MediaGroup> All = new[] {
            MediaGroup.Files, MediaGroup.LiveInput, MediaGroup.Generated,
            MediaGroup.BasicEffects, MediaGroup.Effects3D, MediaGroup.AudioReactive,
            MediaGroup.Generators, MediaGroup.EyeCandy, MediaGroup.MyShaders,
        };
    }
}
