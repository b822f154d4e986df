using ELM.Model.Media.Anim;
using System;
using System.Drawing;

namespace ELM.Model.Media.GLSL
{
    /// <summary>
    /// The animation configuration folded into the shader-facing scene values,
    /// plus the ISF `$value` decoders. Pure C# (no GL).
    /// </summary>
    public readonly struct SceneConfig
    {
        private SceneConfig(
          float scale,
          float tx,
          float ty,
          double rotDeg,
          float hueRad,
          int tileX,
          int tileY,
          bool gray,
          bool invert,
          Color color)
        {
            Scale = scale;
            TranslateX = tx;
            TranslateY = ty;
            RotateDeg = rotDeg;
            HueRad = hueRad;
            TileX = tileX;
            TileY = tileY;
            GrayScale = gray;
            InvertColor = invert;
            ColorFilter = color;
        }

        /// <summary>Overall zoom.</summary>
        public float Scale { get; }

        /// <summary>Horizontal position.</summary>
        public float TranslateX { get; }

        /// <summary>Vertical position.</summary>
        public float TranslateY { get; }

        /// <summary>Rotation in degrees.</summary>
        public double RotateDeg { get; }

        /// <summary>Hue in radians: the configured hue when enabled, else the base hue.</summary>
        public float HueRad { get; }

        /// <summary>Horizontal tile mode.</summary>
        public int TileX { get; }

        /// <summary>Vertical tile mode.</summary>
        public int TileY { get; }

        public bool GrayScale { get; }

        public bool InvertColor { get; }

        /// <summary>The colour filter.</summary>
        public Color ColorFilter { get; }

        /// <summary>Fold the configuration into the runtime scene values.</summary>
        public static SceneConfig map(Configuration configuration, float baseHueRad)
        {
            // Degrees are converted to radians: 180 gives π. When the hue setting is disabled, the
            // caller's base hue is used.
            float hue = configuration.Size7.IsEnabled
                ? (float)(configuration.Size7.Value / 360.0 * 2.0 * Math.PI)
                : baseHueRad;
            double jrScale = Constants.zoomToScale(ConfigurationNeutrals.effective(configuration.Size3, 0d));
            // Both translation axes use the zoom scale, so an offset grows with the zoom.
            double jaScale = jrScale;
            double dx = ConfigurationNeutrals.effective(configuration.Size4, 0d);
            double dy = ConfigurationNeutrals.effective(configuration.Size5, 0d);
            var color = ConfigurationNeutrals.effective(configuration.ColorMode, Configuration.EColorMode.normal);
            // X is negated and Y is not. With a scale of 2 and dx = dy = 0.1, the result is (-0.2,
            // 0.2).
            return new SceneConfig(
              (float)jrScale,
              (float)(-dx * jaScale),
              (float)(dy * jaScale),
              ConfigurationNeutrals.effective(configuration.Size6, 0d),
              hue,
              (int)ConfigurationNeutrals.effective(configuration.TileX, Configuration.ETileMode.none),
              (int)ConfigurationNeutrals.effective(configuration.TileY, Configuration.ETileMode.none),
              color == Configuration.EColorMode.grayscale,
              color == Configuration.EColorMode.invert,
              ConfigurationNeutrals.effectiveFilterColor(configuration.Colors));
        }

        /// <summary>A scene value as an ISF `$value` double.</summary>
        public static double isfValue(Configuration.DoubleProperty p)
            => ConfigurationNeutrals.effectiveOrDefault(p);

        /// <summary>A scene integer as an ISF `$value` integer.</summary>
        public static int isfValue(Configuration.IntProperty p)
            => ConfigurationNeutrals.effectiveOrDefault(p);
    }
}
