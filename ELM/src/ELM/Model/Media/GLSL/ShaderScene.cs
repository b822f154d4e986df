/*
 * Turns a shader file into a compiled OpenGL program and draws it as a full-screen quad, feeding
 * uniforms each frame from the scene's properties, ISF input values and audio snapshot. The
 * constructor loads the text (a built-in source by file name, else the file under the data
 * directory) and passes it through EffectSource.Assemble. Assemble turns an ISF header into
 * uniform declarations, renames some texture calls and appends a colour-mode tail. Initialise then
 * compiles the program, creates four textures and the quad's vertex arrays, and fills a per-scene
 * cache of uniform locations that Draw reads. Callers set properties, call MakeCurrent, then Draw,
 * and call Dispose on the same context.
 */
namespace ELM.Model.Media.GLSL
{
    using ELM.Model.Diagnostics;
    using SharpGL;
    using SharpGL.Shaders;
    using SharpGL.VertexBuffers;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Owns one program, two vertex arrays and four texture names, all on the context given to the
    /// constructor; Dispose frees them through that stored context.
    /// </summary>
    public class ShaderScene : IDisposable
    {
        /// <summary>
        /// Positions go to attribute 0; CreateVerticesForSquare puts texture coordinates at
        /// attribute 1.
        /// </summary>
        const uint attributeIndexPosition = 0;

        VertexBufferArray vertexBufferArray;
        VertexBufferArray texCoordsBufferArray;
        ShaderProgram shaderProgram;
        /// <summary>
        /// Index equals texture unit: 0 and 1 hold images from UpdateTextureBitmap (0 starts as
        /// noise), 2 holds FFT bytes and 3 holds waveform bytes.
        /// </summary>
        uint[] glTextureArray = new uint[4];
        /// <summary>
        /// Only the constructor sets the size; Draw sends it as the resolution on every frame.
        /// </summary>
        float m_width;
        float m_height;
        OpenGL gl;

        // Location of the ISF FFT texture uniform; -1 when the shader does not use audio FFT.
        int m_iAudioFFTLoc = -1;
        // Location of the ISF audio-samples (waveform) texture uniform; -1 when the
        // shader does not read the audio waveform.
        int m_iAudioSamplesLoc = -1;
        const string BaseHueVarName = "iBaseHueRad";
        /// <summary>
        /// Holds -1 for names the program lacks, so a missing uniform is queried only once; valid
        /// because shaderProgram is not replaced after Initialise.
        /// </summary>
        readonly Dictionary<string, int> m_loc = new Dictionary<string, int>();
        IReadOnlyList<ELM.Model.Media.GLSL.Isf.IIsfParameter> m_isfInputs = Array.Empty<ELM.Model.Media.GLSL.Isf.IIsfParameter>();

        /// <summary>
        /// Sets the live ISF inputs. A null list clears.
        /// </summary>
        public void SetIsfInputs(IReadOnlyList<ELM.Model.Media.GLSL.Isf.IIsfParameter> inputs) =>
            m_isfInputs = inputs ?? Array.Empty<ELM.Model.Media.GLSL.Isf.IIsfParameter>();

        /// <summary>uniform location for the named uniform, cached per program</summary>
        int Loc(OpenGL g, ShaderProgram p, string name)
        {
            // A miss queries GL and stores the result, -1 included; later calls for the same name
            // return the stored value without touching GL.
            if (!m_loc.TryGetValue(name, out int l)) return m_loc[name] = g.GetUniformLocation(p.ShaderProgramObject, name);
            return l;
        }

        /// <summary>
        /// Needs a current GL context; a missing source file or a failed compile throws out of the
        /// constructor.
        /// </summary>
        public ShaderScene(string path, int width, int height, OpenGL gl)
        {
            this.gl = gl;
            m_width = width;
            m_height = height;
            this.FilePath = path;
            Initialise(path, gl);
        }
        /// <summary>
        /// The ISF uniform-name -> GLSL-type declarations, in source order.
        /// </summary>
        readonly List<IsfDecl> m_isfDecls = new List<IsfDecl>();

        /// <summary>
        /// Capture group 1 of this pattern is the number TempoPeriod parses.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex s_tempoPeriod = new System.Text.RegularExpressions.Regex(awe.jlw(257090),
            System.Text.RegularExpressions.RegexOptions.Compiled);
        public static double? ParseBaseHueRad(string shaderSource) => parseBaseHue(shaderSource);

        /// <summary>
        /// Returns 1.0 for null or empty text, no match, an unparsable number or a value that is
        /// not above zero; "0.5" gives 0.5 and "0" gives 1.0, always read with the invariant
        /// culture so "0,5" fails.
        /// </summary>
        public static double TempoPeriod(string shaderSource)
        {
            if (string.IsNullOrEmpty(shaderSource)) { return 1.0; }
            var sm = s_tempoPeriod.Match(shaderSource);
            if (!sm.Success) { return 1.0; }
            return double.TryParse(sm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double tp) && tp > 0 ? tp : 1.0;
        }

        /// <summary>True if the shader body actually uses audio.</summary>
        public static bool UsesAudio(string shaderSource) => !string.IsNullOrEmpty(shaderSource) &&
            (shaderSource.Contains(awe.jlw(185679), StringComparison.Ordinal) || shaderSource.Contains(awe.jlw(185609), StringComparison.Ordinal) ||
             shaderSource.Contains(awe.jlw(185823), StringComparison.Ordinal) || shaderSource.Contains(awe.jlw(187991), StringComparison.Ordinal) ||
             shaderSource.Contains(awe.jlw(187941), StringComparison.Ordinal) || shaderSource.Contains(awe.jlw(187951), StringComparison.Ordinal) ||
             shaderSource.Contains(awe.jlw(187953), StringComparison.Ordinal));

        /// <summary>True if the shader body takes a volume.</summary>
        public static bool UsesVolume(string shaderSource) => !string.IsNullOrEmpty(shaderSource) && shaderSource.Contains(awe.jlw(187962), StringComparison.Ordinal);

        /// <summary>True if the shader declares a 3D depth input.</summary>
        public static bool Is3D(string shaderSource) => ELM.Model.Media.GLSL.Isf.IsfShaderParser.Is3D(shaderSource);
        /// <summary>
        /// True when either test holds, so a 3D-only shader also counts as volumetric.
        /// </summary>
        public static bool IsVolumetric(string shaderSource) => UsesVolume(shaderSource) || Is3D(shaderSource);

        /// <summary>Parses the base hue from the shader source. Returns
        /// null when none is found.</summary>
        private static double? parseBaseHue(string source)
        {
            // Takes the text between the first start marker and the next end marker after it. If
            // the start sits at index 10 with length 5, parsing starts at 15 and stops at the end
            // marker; a missing marker or a non-number returns null.
            int i = source.IndexOf(awe.jlw(188131), StringComparison.Ordinal);
            if (i == -1) { return null; }
            int j = i + awe.jlw(188131).Length;
            int k = source.IndexOf(awe.jlw(188183), j, StringComparison.Ordinal);
            return k == -1 ? null
                : double.TryParse(source.Substring(j, k - j), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null;
        }

        /// <summary>
        /// Order matters: compile, bind, set samplers, build vertex arrays, then cache locations,
        /// because each Uniform call targets the bound program.
        /// </summary>
        void Initialise(string path, OpenGL gl)
        {
            // Passed to Create as the vertex stage text.
            string vertexShaderName = awe.jlw(187604);
            string fragSource;
            //open, and read the entire source file.
            // Built-in source first, else the file under the data directory.
            string file = Path.GetFileName(path);
            // Lookup uses only the file name, so a built-in source with the same name wins over
            // any file on disk and the path's directory is ignored.
            string builtin = BuiltInShaders.GetSource(file);
            // readFile throws when the file is missing; the exception leaves the constructor
            // uncaught.
            if (builtin != null) { fragSource = builtin; } else { fragSource = readFile(Path.Combine(SystemInfo.getDataDirectory(), awe.jlw(187198), file)); }
            shaderProgram = new ShaderProgram();
            // Gl dialect with all fixes and the colour-mode tail appended; the text is parsed once
            // here and the flags below come from this result.
            var reduced = EffectSource.Assemble(fragSource, EffectDialect.Gl, file, EffectFixes.All, true);
            IsVolume = reduced.IsVolume; IsThreeD = reduced.IsThreeD;
            m_isfDecls.Clear();
            foreach (var nt in reduced.Inputs) { var name = nt.Item1; var typePart = nt.Item2; m_isfDecls.Add(new IsfDecl { Name = name, Type = typePart }); }
            // Zero when the source has no base hue, since Assemble maps a null parse to 0.
            BaseHueRad = reduced.BaseHueRad;
            string fragSourceNew = reduced.Text;

            try
            {
                shaderProgram.Create(gl, vertexShaderName, fragSourceNew, null);
            }
            catch (ShaderCompilationException e)
            {
                // Logs the path and compiler output, then throws a plain Exception carrying that
                // output; the ShaderCompilationException is not attached as its inner exception.
                Log.Error(awe.jlw(187129) + FilePath + awe.jlw(187044) + e.CompilerOutput);
                throw new Exception(awe.jlw(182023) + e.CompilerOutput);
            }
            shaderProgram.AssertValid(gl);

            // Must precede the Uniform calls below, which apply to whichever program is bound.
            shaderProgram.Bind(gl);
            // Initialise Texture0
            int location = shaderProgram.GetUniformLocation(gl, awe.jlw(182264));
            int texLocation = shaderProgram.GetUniformLocation(gl, awe.jlw(181237));
            // All four names are generated whatever the shader uses, so Dispose can delete all
            // four.
            gl.GenTextures(4, glTextureArray);
            // Noise is uploaded only when the first sampler exists; its size is sent as a vec3
            // with depth 1, read from textureWidth[0] and textureHeight[0], which
            // UpdateTextureBitmap has just set.
            if (location != -1)
            {
                UpdateTextureBitmap(gl, 0, ProtectedNoise.NoiseBitmap(PixelFormat.Format32bppArgb));
                gl.Uniform3(shaderProgram.GetUniformLocation(gl, awe.jlw(181247)), textureWidth[0], textureHeight[0], 1);
                gl.ActiveTexture(OpenGL.GL_TEXTURE0);
                gl.BindTexture(OpenGL.GL_TEXTURE_2D, glTextureArray[0]);
                gl.Uniform1(location, 0);
            }

            // Initialise Texture1
            if (texLocation != -1)
            {
                // No image or filter settings yet; unit 1 stays empty until UpdateTextureBitmap is
                // called with index 1.
                gl.ActiveTexture(OpenGL.GL_TEXTURE1);
                gl.BindTexture(OpenGL.GL_TEXTURE_2D, glTextureArray[1]);
                gl.Uniform1(texLocation, 1);
            }

            // ISF audio FFT texture, bound to unit 2.
            m_iAudioFFTLoc = Loc(gl, shaderProgram, awe.jlw(181195));
            // Filter and wrap settings live on the texture object, so the per-frame TexImage2D
            // uploads in UpdateAudioFFTTexture keep linear filtering and mirrored wrapping.
            if (m_iAudioFFTLoc != -1)
            {
                gl.ActiveTexture(OpenGL.GL_TEXTURE2);
                gl.BindTexture(OpenGL.GL_TEXTURE_2D, glTextureArray[2]);
                gl.Uniform1(m_iAudioFFTLoc, 2);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MAG_FILTER, OpenGL.GL_LINEAR);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MIN_FILTER, OpenGL.GL_LINEAR);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_S, OpenGL.GL_MIRRORED_REPEAT);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_T, OpenGL.GL_MIRRORED_REPEAT);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_R, OpenGL.GL_MIRRORED_REPEAT);
            }

            // ISF audio waveform texture, bound to unit 3.
            m_iAudioSamplesLoc = Loc(gl, shaderProgram, awe.jlw(181213));
            // Plain repeat wrapping, so sampling past either end of the waveform wraps to the
            // other end.
            if (m_iAudioSamplesLoc != -1)
            {
                gl.ActiveTexture(OpenGL.GL_TEXTURE3);
                gl.BindTexture(OpenGL.GL_TEXTURE_2D, glTextureArray[3]);
                gl.Uniform1(m_iAudioSamplesLoc, 3);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MAG_FILTER, OpenGL.GL_LINEAR);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MIN_FILTER, OpenGL.GL_LINEAR);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_S, OpenGL.GL_REPEAT);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_T, OpenGL.GL_REPEAT);
                gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_R, OpenGL.GL_REPEAT);
            }

            // Creates both vertex arrays and uploads positions and coordinates.
            CreateVerticesForSquare(gl);

            //  Map the position attribute and tex coords.
            vertexBufferArray.Bind(gl);
            // Binding a vertex array replaces the previous one, so the array bound last is the one
            // in effect for DrawArrays.
            texCoordsBufferArray.Bind(gl);
            // Cache every uniform location once so Draw reads them from the cache.
            foreach (string u in new[] { awe.jlw(181155), awe.jlw(181175), awe.jlw(181181), awe.jlw(181149), awe.jlw(180833), awe.jlw(184312), awe.jlw(184040), awe.jlw(184004), awe.jlw(183974), awe.jlw(183986), awe.jlw(183956), awe.jlw(183674), awe.jlw(183626), awe.jlw(183009), awe.jlw(177934), awe.jlw(177560), awe.jlw(176706), awe.jlw(178685) })
            {
                // Fills the cache so Draw's lookups normally hit it; names the shader lacks are
                // cached as -1.
                Loc(gl, shaderProgram, u);
            }
            // ISF input names are cached as well, the same names Draw walks each frame.
            foreach (var d in m_isfDecls)
            {
                Loc(gl, shaderProgram, d.Name);
            }
        }



        /// <summary>
        /// Rebinds arrays, program and units 1 then 0, leaving unit 0 active; units 2 and 3 are
        /// rebound by Draw's audio uploads only when a snapshot carries data.
        /// </summary>
        public void MakeCurrent(OpenGL gl)
        {
            vertexBufferArray.Bind(gl);
            texCoordsBufferArray.Bind(gl);
            shaderProgram.Bind(gl);
            gl.ActiveTexture(OpenGL.GL_TEXTURE1);
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, glTextureArray[1]);
            gl.ActiveTexture(OpenGL.GL_TEXTURE0);
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, glTextureArray[0]);
        }
        /// <summary>Builds the color-mode tail appended to a shader source.</summary>
        internal static string BuildColorModeTail(bool overlay) =>
            awe.jlw(178320) +
            (overlay ? awe.jlw(173913) : awe.jlw(188560)) +
            awe.jlw(174016) +
            (overlay ? awe.jlw(173777) : awe.jlw(173801));

        /// <summary>
        /// Set from Assemble's result at construction.
        /// </summary>
        public bool IsVolume { get; private set; }
        public bool IsThreeD { get; private set; }
        public float VolumeZ { get; set; }
        public float BaseHueRad { get; private set; }
        /// <summary>
        /// Sent by Draw each frame; BaseHueRad is only read from the source and Draw does not send
        /// it.
        /// </summary>
        public float HueRad { get; set; }
        /// <summary>
        /// Keys are ISF input names; a value here overrides the live parameter of the same name and
        /// must convert with Convert.ToInt32 or Convert.ToSingle.
        /// </summary>
        private readonly Dictionary<string, object> inputValues = new Dictionary<string, object>();
        public Dictionary<string, object> InputValues
        {
            get { return inputValues; }
        }
        public int TileX { get; set; }
        public int TileY { get; set; }
        /// <summary>
        /// Draw sends this as cosine and sine: 90 gives (0, 1).
        /// </summary>
        public double RotateDeg { get; set; }
        public bool GrayScale { get; set; }
        /// <summary>
        /// Checked after GrayScale, so with both set the colour mode is 2.
        /// </summary>
        public bool InvertColor { get; set; }
        /// <summary>
        /// Draw sends the same value for both axes.
        /// </summary>
        public float Scale { get; set; } = 1.0f;
        public PointF Translate { get; set; } = new PointF(0.0f, 0.0f);
        public Color ColorFilter { get; set; } = System.Drawing.Color.White;

        /// <summary>
        /// The default is taken when the scene is created and Draw never refreshes it, so callers
        /// must set it to move the date uniform.
        /// </summary>
        public DateTime DateTime { get; set; } = System.DateTime.Now;
        /// <summary>
        /// When null, Draw skips the level uniforms and the FFT and waveform textures keep their
        /// last upload.
        /// </summary>
        public ELM.Model.Audio.ShaderAudioSnapshot AudioSnapshot { get; set; }
        /// <summary>
        /// Two slots only, so UpdateTextureBitmap's texIndex must be 0 or 1.
        /// </summary>
        int[] textureWidth = new int[2];
        int[] textureHeight = new int[2];

        /// <summary>
        /// Expects the program and arrays bound (constructor or MakeCurrent); clears, sets
        /// uniforms, then draws six vertices.
        /// </summary>
        public void Draw(double time, int tick, OpenGL gl)
        {
            gl.Clear(OpenGL.GL_COLOR_BUFFER_BIT | OpenGL.GL_DEPTH_BUFFER_BIT);

            int location;
            if ((location = Loc(gl, shaderProgram, awe.jlw(173478))) != -1)
                gl.Uniform1(location, (float)(time));

            if ((location = Loc(gl, shaderProgram, awe.jlw(173499))) != -1)
                gl.Uniform3(location, m_width, m_height, 0);

            if ((location = Loc(gl, shaderProgram, awe.jlw(173468))) != -1)
                gl.Uniform1(location, tick);

            // Sends year, month, day of week (Sunday is 0) and seconds since midnight; 13:30:00
            // gives 48600.
            if ((location = Loc(gl, shaderProgram, awe.jlw(173158))) != -1)
                gl.Uniform4(location, DateTime.Year, DateTime.Month, (int)DateTime.DayOfWeek, (float)DateTime.TimeOfDay.TotalSeconds);

            // ISF inputs: a set value wins; otherwise the matching live parameter applies itself.
            foreach (var din in m_isfDecls)
            {
                int loc = Loc(gl, shaderProgram, din.Name);
                if (loc == -1) continue;
                // A set value wins; declarations whose type equals the given string get an int
                // upload, all other types a float, and a value Convert cannot turn into a number
                // throws here.
                if (InputValues.TryGetValue(din.Name, out var value))
                {
                    if (din.Type == awe.jlw(173166)) gl.Uniform1(loc, Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture));
                    else gl.Uniform1(loc, Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture));
                    continue;
                }
                {
                    ELM.Model.Media.GLSL.Isf.IIsfParameter live = null;
                    // Linear search by name; the first matching live parameter is used.
                    foreach (var p in m_isfInputs) if (p.Name == din.Name) { live = p; break; }
                    // With neither a value nor a live parameter nothing is sent, so the uniform
                    // keeps whatever the program last held.
                    if (live != null) { live.Apply(gl, loc); continue; }
                }
            }

            if ((location = Loc(gl, shaderProgram, awe.jlw(220860))) != -1)
                gl.Uniform1(location, HueRad);

            if ((location = Loc(gl, shaderProgram, awe.jlw(212547))) != -1)
                gl.Uniform1(location, TileX);
            if ((location = Loc(gl, shaderProgram, awe.jlw(212568))) != -1)
                gl.Uniform1(location, TileY);
            if ((location = Loc(gl, shaderProgram, awe.jlw(205978))) != -1)
                gl.Uniform1(location, VolumeZ);

            // Audio analysis as 0-1 floats; absent uniforms are skipped (location -1).
            var au = AudioSnapshot;
            // Textures are refreshed before the scalar levels; each update returns early when the
            // snapshot or its bytes are null.
            if (m_iAudioFFTLoc != -1) UpdateAudioFFTTexture(gl, au);
            if (m_iAudioSamplesLoc != -1) UpdateAudioSamplesTexture(gl, au);
            if (au != null)
            {
                // The division maps a 0-100 level to 0-1: Rms 42 becomes 0.42.
                if ((location = Loc(gl, shaderProgram, awe.jlw(205667))) != -1) gl.Uniform1(location, au.Rms / 100f);
                if ((location = Loc(gl, shaderProgram, awe.jlw(205681))) != -1) gl.Uniform1(location, au.RmsBeat / 100f);
                if ((location = Loc(gl, shaderProgram, awe.jlw(205643))) != -1) gl.Uniform1(location, au.Low / 100f);
                if ((location = Loc(gl, shaderProgram, awe.jlw(205630))) != -1) gl.Uniform1(location, au.Mid / 100f);
                if ((location = Loc(gl, shaderProgram, awe.jlw(205568))) != -1) gl.Uniform1(location, au.Hi / 100f);
            }

            // These calls pass the cached location unchecked; GL ignores a location of -1, so
            // shaders without these uniforms are unaffected.
            gl.Uniform2(Loc(gl, shaderProgram, awe.jlw(205577)), Scale, Scale);

            // Translate "video input" (translation)
            gl.Uniform2(Loc(gl, shaderProgram, awe.jlw(205584)), Translate.X, Translate.Y);


            // Rotate "video input" (rotation)
            gl.Uniform2(Loc(gl, shaderProgram, awe.jlw(205595)), (float)Math.Cos((RotateDeg / 360.0) * 2.0 * Math.PI), (float)Math.Sin((RotateDeg / 360.0) * 2.0 * Math.PI));

            // 0 = Color
            // 1 = Gray
            // 2 = Invert
            int colorModeInt = 0;
            // 0 colour, 1 gray, 2 invert.
            if (GrayScale) colorModeInt = 1;
            if (InvertColor) colorModeInt = 2;
            gl.Uniform1(Loc(gl, shaderProgram, awe.jlw(205747)), colorModeInt);

            // Color filter
            gl.Uniform4(Loc(gl, shaderProgram, awe.jlw(205702)), (float)ColorFilter.R / 255f, (float)ColorFilter.G / 255f, (float)ColorFilter.B / 255f, 1.0f);

            // Two triangles, six vertices, from the bound vertex array.
            gl.DrawArrays(OpenGL.GL_TRIANGLES, 0, 6);
        }
        /// <summary>
        /// Update texture's Bitmap
        /// </summary>
        /// <param name="gl"> device context </param>
        /// <param name="texIndex"> texture object unit index </param>
        /// <param name="image"> renderder taget image </param>
        public void UpdateTextureBitmap(OpenGL gl, int texIndex, Bitmap image)
        {
            // Queried before the null check, so a null image still costs this query and then
            // changes nothing.
            int[] maxTextureSize = new int[1];
            gl.GetInteger(OpenGL.GL_MAX_TEXTURE_SIZE, maxTextureSize);

            if (image == null)
                return;

            int powerOfTwoWidth = maxTextureSize[0];
            int powerOfTwoHeight = maxTextureSize[0];

            // Finds the largest power of two not above the width. Width 1000 stops at i = 1024 and
            // gives 512; width 1024 gives 1024. A width past the maximum never breaks and keeps
            // the maximum.
            for (int i = 1; i <= maxTextureSize[0]; i *= 2)
            {
                if (image.Width < i)
                {
                    powerOfTwoWidth = i / 2;
                    break;
                }
                else if (image.Width == i)
                {
                    powerOfTwoWidth = i;
                }
            }

            // Same search for the height, with the same cap.
            for (int i = 1; i <= maxTextureSize[0]; i *= 2)
            {
                if (image.Height < i)
                {
                    powerOfTwoHeight = i / 2;
                    break;
                }
                else if (image.Height == i)
                {
                    powerOfTwoHeight = i;
                }
            }

            // Resamples to the power-of-two size; the caller's bitmap is disposed here or at the
            // end, so callers must not use it after the call.
            if (image.Width != powerOfTwoWidth || image.Height != powerOfTwoHeight)
            {
                var thumbImg = image.GetThumbnailImage(powerOfTwoWidth, powerOfTwoHeight, null, IntPtr.Zero);
                image.Dispose();
                image = (Bitmap)thumbImg;
            }

            // Locked as 32-bit ARGB, which on little-endian hosts lies in memory as B, G, R, A,
            // matching the GL_BGRA upload; rows are whole 4-byte pixels, so no padding is needed.
            BitmapData texFilename = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // (re)create the whole 2-D level from the BGRA Bitmap.
            textureWidth[texIndex] = image.Width;
            textureHeight[texIndex] = image.Height;
            // Every index other than 0 selects unit 1.
            if (texIndex == 0) { gl.ActiveTexture(OpenGL.GL_TEXTURE0); } else { gl.ActiveTexture(OpenGL.GL_TEXTURE1); }
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, glTextureArray[texIndex]);
            // Recreates level 0 at the new size, replacing any earlier image in this texture.
            gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0, OpenGL.GL_RGBA, textureWidth[texIndex], textureHeight[texIndex], 0, OpenGL.GL_BGRA, OpenGL.GL_UNSIGNED_BYTE, texFilename.Scan0);
            image.UnlockBits(texFilename);
            image.Dispose();

            // Set after the upload on the bound texture; linear filtering without mipmaps needs
            // only level 0.
            gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MAG_FILTER, OpenGL.GL_LINEAR);
            gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MIN_FILTER, OpenGL.GL_LINEAR);
            gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_S, OpenGL.GL_REPEAT);
            gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_T, OpenGL.GL_REPEAT);
            gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_R, OpenGL.GL_REPEAT);
        }

        /// <summary>
        /// Upload this frame's FFT bytes as a w×1 texture bound to unit 2.
        /// </summary>
        public void UpdateAudioFFTTexture(OpenGL gl, ELM.Model.Audio.ShaderAudioSnapshot audio)
        {
            // With no snapshot or no FFT bytes the texture keeps its last contents.
            if (audio == null || audio.FftBytes == null) return;
            gl.ActiveTexture(OpenGL.GL_TEXTURE2);
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, glTextureArray[2]);
            // Width is the byte count and height 1; each byte fills the red channel, so green and
            // blue read 0 and alpha 1.
            gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0, OpenGL.GL_RGBA, audio.FftBytes.Length, 1, 0, OpenGL.GL_RED, OpenGL.GL_UNSIGNED_BYTE, audio.FftBytes);
        }

        /// <summary>
        /// Upload the current samples (waveform) bytes as a w×1 texture bound to unit 3.
        /// </summary>
        public void UpdateAudioSamplesTexture(OpenGL gl, ELM.Model.Audio.ShaderAudioSnapshot audio)
        {
            // With no snapshot or no sample bytes the texture keeps its last contents.
            if (audio == null || audio.SampleBytes == null) return;
            gl.ActiveTexture(OpenGL.GL_TEXTURE3);
            gl.BindTexture(OpenGL.GL_TEXTURE_2D, glTextureArray[3]);
            // One texel per byte, red channel only, same layout as the FFT texture.
            gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0, OpenGL.GL_RGBA, audio.SampleBytes.Length, 1, 0, OpenGL.GL_RED, OpenGL.GL_UNSIGNED_BYTE, audio.SampleBytes);
        }

        /// <summary>
        /// Two triangles, ABC and DAC, cover clip space from -1 to 1; the texture coordinates
        /// repeat those -1 to 1 corner values.
        /// </summary>
        private void CreateVerticesForSquare(OpenGL gl)
        {
            var vertices = new float[6 * 3]
            {
                // face # 1

                //A
                -1.0f, -1.0f, 0.0f,
                //B
                -1.0f, 1.0f, 0.0f,
                //C
                1.0f, 1.0f, 0.0f,

                //D
                1.0f, -1.0f, 0.0f,
                //A
                -1.0f, -1.0f, 0.0f,
                //C
                1.0f, 1.0f, 0.0f,
            };
            var texcords = new float[6 * 2]
            {
                -1.0f, -1.0f,
                -1.0f, 1.0f,
                1.0f, 1.0f,

                1.0f, -1.0f,
                -1.0f, -1.0f,
                1.0f, 1.0f
            };

            vertexBufferArray = new VertexBufferArray();
            vertexBufferArray.Create(gl);
            vertexBufferArray.Bind(gl);

            // Bound after vertexBufferArray, so this is the bound array while both attribute
            // pointers below are set.
            texCoordsBufferArray = new VertexBufferArray();
            texCoordsBufferArray.Create(gl);
            texCoordsBufferArray.Bind(gl);

            var vertexDataBuffer = new VertexBuffer();
            vertexDataBuffer.Create(gl);
            vertexDataBuffer.Bind(gl);
            // Three floats per vertex at attribute 0.
            vertexDataBuffer.SetData(gl, (uint)ShaderScene.attributeIndexPosition, vertices, false, 3);

            var texDataBuffer = new VertexBuffer();

            texDataBuffer.Create(gl);
            texDataBuffer.Bind(gl);
            // Two floats per vertex at attribute 1.
            texDataBuffer.SetData(gl, (uint)1, texcords, false, 2);
            // Leaves no array bound; Initialise and MakeCurrent rebind both afterwards.
            vertexBufferArray.Unbind(gl);
            texCoordsBufferArray.Unbind(gl);
        }

        /// <summary>
        /// Uses the context stored at construction, which must be current; all four texture names
        /// are deleted whether or not they were filled.
        /// </summary>
        public void Dispose()
        {
            shaderProgram?.Delete(gl);
            vertexBufferArray?.Delete(gl);
            texCoordsBufferArray?.Delete(gl);
            gl.DeleteTextures(4, glTextureArray);
        }

        public string FilePath { get; private set; }

        /// <summary>
        /// helper function to read a file from disk into a string
        /// </summary>
        /// <param name="path">the file path to read from</param>
        /// <returns>the string containing the entire text in the file specified by the path.</returns>
        private static string readFile(string path)
        {
            // StreamReader detects a byte-order mark and otherwise reads UTF-8; a missing file
            // throws.
            using (var stream = new StreamReader(path))
            {
                return stream.ReadToEnd();
            }
        }
        /// <summary>One parsed ISF input declaration (source order).</summary>
        struct IsfDecl { public string Name, Type; }
    }

    /// <summary>
    /// Turns a shader file's text into the fragment source a scene compiles, and reads from it what
    /// the scene needs (volume, 3D, base hue, ISF inputs), so the scene parses the text once.
    /// </summary>
    internal static class EffectSource
    {
        /// <summary>The compiled text and what the scene reads from the shader.</summary>
        internal sealed class Assembled
        {
            /// <summary>
            /// Header uniform declarations, then the renamed body, then the colour-mode tail when
            /// requested.
            /// </summary>
            public string Text;
            public bool IsVolume;
            public bool IsThreeD;
            public float BaseHueRad;
            /// <summary>
            /// Name and GLSL type pairs in header order, only for inputs whose type GlslType maps.
            /// </summary>
            public List<Tuple<string, string>> Inputs = new List<Tuple<string, string>>();
        }

        /// <summary>Each fix's renames for a dialect, applied in order (the sources are written for GL).</summary>
        static readonly (EffectDialect Dialect, EffectFixes Fix, string From, string To)[] s_renames =
        {
            (EffectDialect.Gl, EffectFixes.LodFetch, "texture2DLod(", "textureLod("),
            (EffectDialect.Gl, EffectFixes.IntrinsicRenames, "texture2D(", "texture("),
        };

        /// <summary>
        /// The ISF header becomes uniform declarations ahead of the body; a source without a header
        /// compiles as it is. The colour-mode tail applies the scene's colour mode and filter.
        /// </summary>
        internal static Assembled Assemble(string source, EffectDialect dialect, string fileName, EffectFixes fixes, bool colorModeTail)
        {
            // Null becomes empty, so every detection below yields false or 0.
            source ??= string.Empty;
            var result = new Assembled
            {
                IsVolume = ShaderScene.UsesVolume(source),
                IsThreeD = ELM.Model.Media.GLSL.Isf.IsfShaderParser.Is3D(source),
                BaseHueRad = (float)(ShaderScene.ParseBaseHueRad(source) ?? 0.0),
            };
            var text = new System.Text.StringBuilder();
            // Inputs GlslType cannot map are left out of Inputs, but BuildUniformDecls receives
            // the whole header.
            if (ELM.Model.Media.GLSL.Isf.IsfShaderParser.TryGetHeader(source, out ELM.Model.Media.GLSL.Isf.IsfParameters isf))
            {
                foreach (var input in isf.INPUTS)
                {
                    string glsl = ELM.Model.Media.GLSL.Isf.IsfShaderParser.GlslType(input.TYPE);
                    if (glsl != null) result.Inputs.Add(Tuple.Create(input.NAME, glsl));
                }
                text.Append(ELM.Model.Media.GLSL.Isf.IsfShaderParser.BuildUniformDecls(isf));
            }
            else if (source.Contains(ELM.Model.Media.GLSL.Isf.IsfConstants.IsfHeaderOpen, StringComparison.Ordinal))
            {
                // The opener is present but the header did not parse; the body is still stripped
                // and compiled without declarations.
                Log.Warn(fileName + ": the ISF header is not read; the shader compiles without its inputs.");
            }
            var body = new System.Text.StringBuilder(ELM.Model.Media.GLSL.Isf.IsfShaderParser.StripHeader(source));
            // Each rename applies when its dialect matches and its flag is set in fixes; Gl with
            // All applies both.
            foreach (var r in s_renames)
            {
                // Plain text replacement, so any longer name ending in the pattern also changes:
                // "mytexture2D(" becomes "mytexture(".
                if (r.Dialect == dialect && (fixes & r.Fix) != 0) body.Replace(r.From, r.To);
            }
            text.Append(body);
            // Always the non-overlay tail here.
            if (colorModeTail) text.Append(ShaderScene.BuildColorModeTail(false));
            result.Text = text.ToString();
            return result;
        }
    }
}
