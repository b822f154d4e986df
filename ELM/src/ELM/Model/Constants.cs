/*
 * Gathers the program's shared constants (file and dialog filter strings, animation labels, DMX
 * channel counts and value ranges) together with small static helpers for clamping, range scaling,
 * size limits, angles, exception text and parsing. Every scale function except scaleNoRestrain
 * clamps its input through restrainValue first. The activation pair also relies on MIN_ACTIVATION,
 * MAX_ACTIVATION and SPAN_ACTIVATION agreeing with one another. The nested RGB struct does
 * per-channel byte arithmetic in place, and multRet returns changed copies. HSL is a plain holder
 * of three floats, and WorkerSignal is a monitor-based gate that a worker thread blocks on.
 */
using System;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;

namespace ELM.Model
{
    public class Constants
    {
        public const string PROJECT_FILE_EXT = ".elm";

        public const string APP_NAME = "ELM";
        public const string PRODUCT_LABEL = "ELM";
        /// <summary>Folder under LocalApplicationData that holds the program's own files.</summary>
        public const string APP_FOLDER = "ELM";
        /// <summary>Appended to the window title; this build names no edition.</summary>
        public const string EDITION_LABEL = "";
        public const bool IS_PREVIEW = false;
        public const bool IS_SERVER = false;
        public const string WHATS_NEW_MARKER_FILE = "whats-new";
        /// <summary>The lock file Velopack keeps in its packages folder.</summary>
        public const string VELOPACK_LOCK = ".velopack_lock";
        public const string comma = ",";
        /// <summary>Separates a strip's two group names in StripViewModel.GroupTotal.</summary>
        public const string myVeryOwnSecretTag_01 = ";";
        /// <summary>Joins a stage name or group names into the name of a stage made from strips.</summary>
        public const string myVeryOwnSecretTag_02 = "_";
        /// <summary>The image file types an open-file filter offers after its label.</summary>
        public const string myVeryOwnSecretTag_03 = "|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
        /// <summary>Merge tags that let repeated flips and offsets of the same strips undo as one step.</summary>
        public const string myVeryOwnSecretTag_04 = "flipVertical";
        public const string myVeryOwnSecretTag_05 = "flipHorizontal";
        public const string myVeryOwnSecretTag_06 = "offsetStrips";
        public const string myVeryOwnSecretTag_07 = "Art-Net partial frames turned on";
        public const string myVeryOwnSecretTag_08 = "A stage view shows one stage only";

        public const string ANIMATION_NODE_NAME = "Animation";
        public const string ANIMATION_TYPE_ATTR_NAME = "type";
        public const string REMOTE_NODE_NAME = "Remote";

        /// <summary>File names of the shaders the default media slots load.</summary>
        public const string SHADERS_ABERRATION = "Aberration.glsl";
        public const string SHADERS_GRID = "Grid.glsl";
        public const string SHADERS_BIG_X = "Big X.glsl";
        public const string SHADERS_PIX_CROSS = "Pix Cross.glsl";
        public const string SHADERS_RED_CROSS = "Red Cross.glsl";
        public const string SHADERS_RED_GRID = "Red Grid.glsl";
        public const string SHADERS_WHITE_LINES = "White Lines.glsl";
        public const string SHADERS_WHEEL = "Wheel.glsl";

        public const string AnimationCircleTitle = "Circle";
        public const string AnimationHollowCircleTitle = "Hollow circle";
        public const string AnimationHollowRectangleTitle = "Hollow rectangle";
        public const string AnimationFlash2Title = "Flash 2";
        public const string AnimationFlash4Title = "Flash 4";
        public const string AnimationFireworksTitle = "Fireworks";
        public const string AnimationColorStepsTitle = "Color steps";
        public const string AnimationColorScrollTitle = "Color scroll";
        public const string AnimationBouncingSquaresTitle = "Bouncing squares";
        public const string AnimationColorForegroundTitle = "Foreground color";
        public const string AnimationColorForegroundTooltip = "Foreground color";
        public const string AnimationColorFlashTitle = "Flash color";
        public const string AnimationColorFlashTooltip = "Flash color";
        public const string AnimationHollowBorderWidthLabel = "Border width";
        public const string AnimationHollowBorderWidthTooltip = "Border width";
        public const string AnimationFlashFrequencyLabel = "Frequency";
        public const string AnimationFlashFrequencyTooltip = "Frequency";
        public const string AnimationFireworksParticlesLabel = "Particles";
        public const string AnimationFireworksParticlesTooltip = "Particles";
        public const string AnimationCommonSizeLabel = "Size";
        public const string AnimationCommonSizeTooltip = "Size";
        public const string AnimationColorStepsSplitLabel = "Split";
        public const string AnimationColorStepsSplitTooltip = "Split";
        public const string AnimationColorStepsSpeedLabel = "Speed";
        public const string AnimationColorStepsSpeedTooltip = "Speed";
        public const string AnimationColorScrollSpeedLabel = "Speed";
        public const string AnimationColorScrollSpeedTooltip = "Speed";
        public const string AnimationColorScrollNumberLabel = "Number";
        public const string AnimationColorScrollNumberTooltip = "Number";
        public const string AnimationBouncySizeLabel = "Size";
        public const string AnimationBouncySizeTooltip = "Size";
        public const string AnimationBouncyItemCountLabel = "Item count";
        public const string AnimationBouncyItemCountTooltip = "Item count";

        /// <summary>
        /// Each dialog filter is one or more pairs of a label and its semicolon-separated patterns,
        /// all joined by '|'. OPEN_FILE_FILTERS chains the all-media, video and image pairs, so a
        /// dialog using it offers three choices, with the all-media entry listed first.
        /// </summary>
        public const string OPEN_VIDEO_FILTER = "Videos (*.mov, *.wmv, *.mpg, *.mp4, *.avi, *.mkv, *.webm, *.ogv, *.ogg, *.mp2, *.mpeg)|*.mov;*.wmv;*.mp4;*.avi; *.mkv; *.webm; *.ogv; *.ogg; *.mp2; *.mpeg";
        public const string OPEN_IMAGE_FILTER = "Images (*.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg;*.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif";

        public const string OPEN_ALL_FILTER = "All (*.mov, *.wmv, *.mpg, *.mp4, *.avi, *.mkv, *.webm, *.ogv, *.ogg, *.mp2, *.mpeg, *.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg; *.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif;*.mov;*.wmv;*.mp4;*.avi; *.mkv; *.webm; *.ogv; *.ogg; *.mp2; *.mpeg";
        public const string OPEN_FILE_FILTERS = "All (*.mov, *.wmv, *.mpg, *.mp4, *.avi, *.mkv, *.webm, *.ogv, *.ogg, *.mp2, *.mpeg, *.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg; *.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif;*.mov;*.wmv;*.mp4;*.avi; *.mkv; *.webm; *.ogv; *.ogg; *.mp2; *.mpeg|Videos (*.mov, *.wmv, *.mpg, *.mp4, *.avi, *.mkv, *.webm, *.ogv, *.ogg, *.mp2, *.mpeg)|*.mov;*.wmv;*.mp4;*.avi; *.mkv; *.webm; *.ogv; *.ogg; *.mp2; *.mpeg|Images (*.bmp, *.jpg, *.png, *.gif, *.tiff)|*.bmp;*.jpg;*.jpeg; *.jpe; *.jif; *.jfif; *.jfi;*.png;*.gif;*.tiff;*.tif";

        public const int NB_SOURCE_COLORS = 5;
        public const string SYSTEMINFO_NA = "N/A";

        /// <summary>
        /// The address an adapter reports while IPv4 is disabled on it; such entries are no usable
        /// card.
        /// </summary>
        public const string IPv4DisabledValue = "0.0.0.0";
        public const int WAIT_THREAD_TIMEOUT = 5000;

        /// <summary>
        /// Channels in one DMX universe; every universe buffer holds this many after its header.
        /// </summary>
        public const int NB_CHANNELS_PER_UNIVERSE = 512;

        public const int OSC_UNIVERSE_ID = 33;
        public const int MIDI_FIRST_UNIVERSE_ID = 66;

        public const double MIN_VOLUME = 0;
        public const double MAX_VOLUME = 100;

        /// <summary>
        /// An empty string has no non-letter, so it counts as all letters and gives true.
        /// Char.IsLetter accepts letters of any script, not just A to Z.
        /// </summary>
        public static bool isAllLetters(string word)
        {
            foreach (char c in word)
            {
                if (!Char.IsLetter(c)) return false;
            }
            return true;
        }

        public const double MIN_PERCENT = 0;
        public const double MAX_PERCENT = 100;
        public const double SPAN_PERCENT = 100;

        public const double MAX_PLAYBACK_SPEED = 10;

        /// <summary>
        /// double.MinValue is the most negative double, so every real value compares above it.
        /// </summary>
        public const double NOT_ACTIVATED_SQUARE = double.MinValue;

        /// <summary>
        /// Activations span -100 to 100. SPAN_ACTIVATION must stay equal to MAX_ACTIVATION minus
        /// MIN_ACTIVATION, because scaleFromActivationRange and scaleToActivationRange divide and
        /// multiply by it.
        /// </summary>
        public const int MIN_ACTIVATION = -100;
        public const int NEUTRAL_ACTIVATION = -100;
        public const int MAX_ACTIVATION = 100;
        public const double SPAN_ACTIVATION = 200;

        public const double MIN_NORMALIZED_ACTIVATION = 0;
        public const double MAX_NORMALIZED_ACTIVATION = 1;

        public const int FORMULA_HISTORY_SIZE = 2000;

        public const double MIN_FADE_TIME = 0;
        public const double MAX_FADE_TIME = 100;

        public const double MIN_WEBJAMS_VALUE = 0;
        public const double MAX_WEBJAMS_VALUE = 1000;


        public const double MIN_SOUND_VOLUME = 0.002;
        public const double MAX_SOUND_VOLUME = 2;

        public const int MIN_SLIDER_FADE_SPEED = 1;
        public const int MAX_SLIDER_FADE_SPEED = 10;

        public const double MIN_TIMEMULTIPLIER = 0;
        public const double MAX_TIMEMULTIPLIER = 5;

        public const double MIN_SOUND = 0;
        public const double MAX_SOUND = 100;

        public const int MIN_POSITION = 0;
        public const int GRID_WIDTH = 25;
        public const int GRID_HEIGHT = 20;

        public const int MAX_GRID_WIDTH = 50000;
        public const int MAX_GRID_HEIGHT = 50000;

        public const int MIN_MIDI_VALUE = 0;
        public const int MAX_MIDI_VALUE = 127;

        public const byte MIN_PRIORITY = 0;
        public const byte MAX_PRIORITY = 99;

        public const double OPACITY_MIN_THRESHOLD = .0001;
        public const double OPACITY_BELOW_THRESHOLD = .00001;

        /// <summary>
        /// A mutable value type. Its methods other than multRet and clamp change only the variable
        /// they are called on, so calling one on a copy, such as a property getter's result, leaves
        /// the source colour unchanged.
        /// </summary>
        public struct RGB
        {
            public byte R, G, B;

            public RGB(byte r, byte g, byte b)
            {
                R = r;
                G = g;
                B = b;
            }

            /// <summary>
            /// Copies that leave this colour as it is, so products can be chained in one
            /// expression.
            /// </summary>
            public RGB multRet(double factor)
            {
                RGB result = this;
                result.mult(factor, factor, factor);
                return result;
            }

            public RGB multRet(RGB other)
            {
                RGB result = this;
                result.mult(other);
                return result;
            }

            /// <summary>
            /// Adding .5 before the truncating byte cast rounds to the nearest value. For example,
            /// R 3 times 0.5 gives 1.5, plus .5 is 2.0, so R becomes 2. The product is not clamped.
            /// </summary>
            public void mult(double r, double g, double b)
            {
                R = (byte)(R * r + .5);
                G = (byte)(G * g + .5);
                B = (byte)(B * b + .5);
            }

            public void mult(double factor)
            {
                mult(factor, factor, factor);
            }

            /// <summary>
            /// Sum of three weighted component colours, clamped per channel, as the previews
            /// build one LED's colour from its channels.
            /// </summary>
            public void setAdd(RGB a, RGB b, RGB c)
            {
                R = clamp(a.R + b.R + c.R);
                G = clamp(a.G + b.G + c.G);
                B = clamp(a.B + b.B + c.B);
            }

            /// <summary>
            /// Inverts the colour, so a highlighted LED stands out from any test colour.
            /// </summary>
            public void highlight()
            {
                R = (byte)(255 - R);
                G = (byte)(255 - G);
                B = (byte)(255 - B);
            }

            /// <summary>
            /// Uses the other colour's channel as a fraction of 255, so the result never exceeds
            /// this channel. For example, 200 with 128 gives 200 × 0.502 ≈ 100.4, plus .5 truncates
            /// to 100; a channel of 255 leaves the value as it is.
            /// </summary>
            public void mult(RGB other)
            {
                R = (byte)(R * (other.R / 255.0f) + .5);
                G = (byte)(G * (other.G / 255.0f) + .5);
                B = (byte)(B * (other.B / 255.0f) + .5);
            }

            /// <summary>
            /// Screen blend: the inverses are multiplied and the result inverted, so the result is
            /// never darker than either input. For example, 128 with 128 gives 255 − 127×127/255 ≈
            /// 191.75, which clamps to 191.
            /// </summary>
            public void screen(RGB other)
            {
                R = clamp(255 - ((255 - R) * (255 - other.R)) / 255.0f);
                G = clamp(255 - ((255 - G) * (255 - other.G)) / 255.0f);
                B = clamp(255 - ((255 - B) * (255 - other.B)) / 255.0f);
            }

            public void overlay(RGB other)
            {
                // This channel picks the branch. Below 127 the two channels are multiplied and
                // doubled, otherwise screened and doubled. For example, R 100 with 200 gives
                // 2×100×200/255 ≈ 156.9, which clamps to 156; R 200 with 100 gives 255 −
                // 2×55×155/255 ≈ 188.1, so 188.
                R = clamp(R < MAX_MIDI_VALUE ? (2 * R * other.R) / 255.0f : 255 - (2 * (255 - R) * ((255 - other.R)) / 255.0f));
                G = clamp(G < MAX_MIDI_VALUE ? (2 * G * other.G) / 255.0f : 255 - (2 * (255 - G) * ((255 - other.G)) / 255.0f));
                B = clamp(B < MAX_MIDI_VALUE ? (2 * B * other.B) / 255.0f : 255 - (2 * (255 - B) * ((255 - other.B)) / 255.0f));
            }

            /// <summary>
            /// The sums are computed as int, so they can pass 255 before clamp caps them. For
            /// example, 200 plus 100 gives 255.
            /// </summary>
            public void add(RGB other)
            {
                R = clamp(R + other.R);
                G = clamp(G + other.G);
                B = clamp(B + other.B);
            }

            /// <summary>
            /// Floors at zero instead of wrapping. For example, 50 minus 80 gives 0, and an equal
            /// channel also gives 0.
            /// </summary>
            public void substract(RGB other)
            {
                R = other.R < R ? (byte)(R - other.R) : (byte)0;
                G = other.G < G ? (byte)(G - other.G) : (byte)0;
                B = other.B < B ? (byte)(B - other.B) : (byte)0;
            }

            public void difference(RGB other)
            {
                // The absolute difference of two bytes is at most 255, so the cast cannot
                // overflow. For example, 10 and 200 give 190.
                R = (byte)Math.Abs(R - other.R);
                G = (byte)Math.Abs(G - other.G);
                B = (byte)Math.Abs(B - other.B);
            }

            public void max(RGB other)
            {
                R = other.R < R ? R : other.R;
                G = other.G < G ? G : other.G;
                B = other.B < B ? B : other.B;
            }

            public void min(RGB other)
            {
                R = other.R < R ? other.R : R;
                G = other.G < G ? other.G : G;
                B = other.B < B ? other.B : B;
            }

            public void blend(double opacity, RGB other)
            {
                // This channel is scaled by opacity and the other channel is added at full
                // strength, then the sum is rounded and clamped. For example, R 200 at opacity .5
                // with other 50 gives 100 + 50 + .5 = 150.5, which becomes 150.
                R = clamp(R * opacity + other.R + .5);
                G = clamp(G * opacity + other.G + .5);
                B = clamp(B * opacity + other.B + .5);
            }

            /// <summary>
            /// The cast truncates, so 254.9 becomes 254. The callers that want rounding add .5
            /// before calling.
            /// </summary>
            public static byte clamp(float v)
            {
                return v < 0 ? (byte)0 : (v > 255 ? (byte)255 : (byte)v);
            }

            public static byte clamp(double v)
            {
                return v < 0 ? (byte)0 : (v > 255 ? (byte)255 : (byte)v);
            }

            public static byte clamp(int v)
            {
                return v < 0 ? (byte)0 : (v > 255 ? (byte)255 : (byte)v);
            }
        }

        public class HSL
        {
            public float Hue;
            public float Saturation;
            public float Luminance;

            public HSL()
            {
            }

            public HSL(HSL hsl)
            {
                Hue = hsl.Hue;
                Saturation = hsl.Saturation;
                Luminance = hsl.Luminance;
            }

            public HSL(float hue, float saturation, float luminance)
            {
                Hue = hue;
                Saturation = saturation;
                Luminance = luminance;
            }

            /// <summary>
            /// Compares the floats exactly. This overload does not override Object.Equals, so
            /// collections and calls using default equality still compare references.
            /// </summary>
            public bool Equals(HSL v)
            {
                return Hue == v.Hue && Saturation == v.Saturation && Luminance == v.Luminance;
            }
        }

        /// <summary>
        /// Brings an angle into (-180, 180]: 190 gives -170 and -180 gives 180.
        /// </summary>
        public static double angleDegreesWrap(double angle)
        {
            // In C#, % keeps the sign of the left operand. For example, -540 % 360 is -180, which
            // then gets 360 added to become 180; 190 stays 190 after %, then loses 360 to become
            // -170.
            angle %= 360;
            if (angle <= -180) angle += 360;
            else if (angle > 180) angle -= 360;
            return angle;
        }

        /// <summary>
        /// The min check runs first. A NaN value fails both comparisons and is returned unchanged.
        /// </summary>
        public static double restrainValue(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Walks the InnerException chain from outermost to innermost, putting the separator only
        /// between messages. For example, an outer "A" wrapping an inner "B" gives "A\r\nB". Null
        /// gives an empty string.
        /// </summary>
        public static string formatException(Exception e, string exceptionSeparator = "\r\n")
        {
            string s = "";
            while (e != null)
            {
                s += e.Message;
                e = e.InnerException;
                if (e != null) s += exceptionSeparator;
            }
            return s;
        }

        /// <summary>
        /// Same walk as formatException, but with stack traces. A trace that is null, as on an
        /// exception never thrown, adds nothing because concatenating null yields the other string.
        /// </summary>
        public static string formatStackTrace(Exception e, string exceptionSeparator = "\r\n")
        {
            string s = "";
            while (e != null)
            {
                s += e.StackTrace;
                e = e.InnerException;
                if (e != null) s += exceptionSeparator;
            }
            return s;
        }

        /// <summary>
        /// The activation is clamped to -100..100, then its position in that span is mapped onto
        /// min..max. For example, 0 with min 0 and max 10 gives (0+100)/200×10 = 5, and 150 clamps
        /// to 100, giving 10.
        /// </summary>
        public static double scaleFromActivationRange(double activation, double min, double max)
        {
            activation = restrainValue(activation, MIN_ACTIVATION, MAX_ACTIVATION);
            return (activation - MIN_ACTIVATION) / SPAN_ACTIVATION * (max - min) + min;
        }

        /// <summary>
        /// The percent is clamped to 0..100 and mapped linearly. For example, 50 in 0..10 gives 5,
        /// and -20 gives min.
        /// </summary>
        public static double scaleFromPercentRange(double percent, double min, double max)
        {
            percent = restrainValue(percent, 0, 100);
            return percent / 100 * (max - min) + min;
        }

        /// <summary>
        /// The inverse of scaleFromActivationRange. For example, 5 in 0..10 gives 0.5×200−100 = 0.
        /// Min and max must differ, or the division yields NaN.
        /// </summary>
        public static double scaleToActivationRange(double value, double min, double max)
        {
            value = restrainValue(value, min, max);
            return ((value - min) / (max - min)) * SPAN_ACTIVATION + MIN_ACTIVATION;
        }

        /// <summary>
        /// For example, 25 in 0..50 gives 50, and values beyond max give 100.
        /// </summary>
        public static double scaleToPercentRange(double value, double min, double max)
        {
            return ((restrainValue(value, min, max) - min) / (max - min)) * 100;
        }

        /// <summary>
        /// The value is clamped to min..max and then mapped onto toMin..toMax. A reversed target
        /// range inverts the mapping: 2 in 0..10 mapped to 1..0 gives 0.8.
        /// </summary>
        public static double scale(double value, double min, double max, double toMin, double toMax)
        {
            return ((restrainValue(value, min, max) - min) / (max - min)) * (toMax - toMin) + toMin;
        }

        /// <summary>
        /// Without clamping, values outside min..max extrapolate. For example, 15 in 0..10 mapped
        /// to 0..100 gives 150.
        /// </summary>
        public static double scaleNoRestrain(double value, double min, double max, double toMin, double toMax)
        {
            return ((value - min) / (max - min)) * (toMax - toMin) + toMin;
        }

        public static void restrainSize(ref int width, ref int height, int maxSize)
        {
            // The ratio is taken once, before either side changes, so both steps keep the original
            // proportion. For example, 4000×1000 with maxSize 2000 becomes 2000×500, and 1000×4000
            // becomes 500×2000.
            double ratio = (double)width / height;

            if (width > maxSize)
            {
                width = maxSize;
                // Math.Max keeps very flat shapes at least one pixel tall. For example, 10000×1
                // with maxSize 100 computes a height of 0.01 and gets 1.
                height = (int)Math.Max(1, width / ratio);
            }

            if (height > maxSize)
            {
                height = maxSize;
                width = (int)Math.Max(1, height * ratio);
            }
        }

        /// <summary>
        /// Like restrainSize, then also keeps width times height at or under maxPixels, still with
        /// the aspect ratio and each side at least 1.
        /// </summary>
        public static void restrainSizeAndPixels(ref int width, ref int height, int maxSize, int maxPixels)
        {
            restrainSize(ref width, ref height, maxSize);
            // The product is taken as long because a pair like 50000×50000 is over int.MaxValue. A
            // square-root factor shrinks both sides evenly. For example, 2000×500 with maxPixels
            // 250000 gives factor 0.5, so 1000×250.
            if ((long)width * height > maxPixels)
            {
                double factor = Math.Sqrt((double)maxPixels / ((long)width * height));
                width = (int)Math.Max(1, width * factor);
                height = (int)Math.Max(1, height * factor);
            }
        }

        public static void swap<T>(ref T a, ref T b)
        {
            T tmp = a;
            a = b;
            b = tmp;
        }

        public static double distanceBetweenTwoPoints(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        }

        /// <summary>
        /// Direction from the first point to the second in degrees, counter-clockwise from the x
        /// axis: (0,0) to (0,1) gives 90.
        /// </summary>
        public static double angleBetweenTwoPoints(double x1, double y1, double x2, double y2)
        {
            return Math.Atan2(y2 - y1, x2 - x1) * 180.0 / Math.PI;
        }

        /// <summary>
        /// "1, 2,,3" gives 1, 2, 3: blanks are skipped, numbers are read invariantly.
        /// </summary>
        public static System.Collections.Generic.List<int> parseComaSeparatedIntegers(string text)
        {
            var values = new System.Collections.Generic.List<int>();
            // A null text is treated as empty and gives an empty list.
            foreach (string part in (text ?? "").Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0)
                    values.Add(int.Parse(trimmed, CultureInfo.InvariantCulture));
            }
            return values;
        }

        public static string doubleToString(double n)
        {
            // Invariant formatting always uses a dot, so 1.5 becomes "1.5" even where the current
            // culture writes a decimal comma.
            return n.ToString(CultureInfo.InvariantCulture);
        }

        public static BitmapSource loadFromResource(string name)
        {
            // A pack URI names a resource built into the application, here under its Assets
            // folder.
            var uri = new Uri("pack://application:,,,/Assets/" + name, UriKind.Absolute);
            var src = new BitmapImage(uri);
            // Freezing makes the bitmap read-only, so WPF lets other threads use it.
            src.Freeze();
            return src;
        }

        /// <summary>
        /// A zoom step of 1 doubles the scale, so zoom 0 is scale 1 and -1 halves it.
        /// </summary>
        public static double zoomToScale(double zoom)
        {
            return Math.Pow(2, zoom);
        }

        /// <summary>
        /// Lets a worker thread run while CanWork is set and stops its loop once end is called.
        /// </summary>
        public class WorkerSignal
        {
            /// <summary>
            /// Guards both flags and serves as the monitor that wait blocks on.
            /// </summary>
            private readonly object m_lock = new object();
            private bool m_canWork;
            private bool m_ended;

            public bool CanWork
            {
                // The getter takes the lock too, so a reader on another thread sees the latest
                // value set.
                get { lock (m_lock) return m_canWork; }
                set
                {
                    lock (m_lock)
                    {
                        m_canWork = value;
                        // Wakes every blocked wait so it can recheck the flags. After setting
                        // false the waiters simply loop back to waiting, and a thread already past
                        // wait keeps running until its next call.
                        Monitor.PulseAll(m_lock);
                    }
                }
            }

            /// <summary>Blocks until work may go on; false once the signal has ended.</summary>
            public bool wait()
            {
                // The loop rechecks both flags after each wake-up, so only an actual change lets a
                // waiter through.
                lock (m_lock)
                {
                    while (!m_canWork && !m_ended) Monitor.Wait(m_lock);
                    // Ending takes precedence: once end has been called, wait returns false even
                    // while CanWork is true, and later calls return at once.
                    return !m_ended;
                }
            }

            public void end()
            {
                lock (m_lock)
                {
                    // Wakes all waiters so each sees the ended state and returns false.
                    m_ended = true;
                    Monitor.PulseAll(m_lock);
                }
            }
        }

        public static string capitalize(string word)
        {
            // Only words longer than one character change, so "a" stays "a" while "ab" becomes
            // "Ab". ToUpper uses the current culture, and a null word throws.
            if (word.Length > 1)
            {
                word = word.Substring(0, 1).ToUpper() + (word.Substring(1));
            }
            return word;
        }
    }
}
