namespace ELM.Model.Media.Anim
{
    /// <summary>
    /// Parameter values at which a render pass behaves exactly as if it had never
    /// received the parameter.
    /// </summary>
    public static class ConfigurationNeutrals
    {
        /// <summary>
        /// Zoom, position, rotation and time offset are neutral at 0, and speed at 1 since it
        /// multiplies.
        /// </summary>
        public const double NeutralZoom = 0;
        public const double NeutralPosition = 0;
        public const double NeutralRotateDegrees = 0;
        public const double NeutralSpeed = 1;
        public const double NeutralTimeOffset = 0;

        /// <summary>
        /// Disabled properties return the given neutral and ignore whatever value is stored.
        /// </summary>
        public static double effective(this Configuration.DoubleProperty p, double neutral) => p.IsEnabled ? p.Value : neutral;
        public static int effective(this Configuration.IntProperty p, int neutral) => p.IsEnabled ? p.Value : neutral;
        public static bool effective(this Configuration.NumberProperty<bool> p, bool neutral) => p.IsEnabled ? p.Value : neutral;
        /// <summary>
        /// Uses RawValue, not Value, for enum choices.
        /// </summary>
        public static T effective<T>(this Configuration.ChoiceProperty<T> p, T neutral) where T : struct => p.IsEnabled ? p.RawValue : neutral;

        /// <summary>Size-style parameters fall back to their default value when disabled.</summary>
        public static double effectiveOrDefault(this Configuration.DoubleProperty p) => p.IsEnabled ? p.Value : p.DefaultValue;
        /// <summary>
        /// Like the double version: a disabled count falls back to its default.
        /// </summary>
        public static int effectiveOrDefault(this Configuration.IntProperty p) => p.IsEnabled ? p.Value : p.DefaultValue;

        /// <summary>The first color when the colors are enabled and not empty, white otherwise.</summary>
        public static System.Drawing.Color effectiveFilterColor(this Configuration.ListProperty<Configuration.AnimationColor> colors)
            => colors.IsEnabled && colors.Count > 0 ? colors.ValueAt(0).GDIColor : System.Drawing.Color.White;
    }
}
