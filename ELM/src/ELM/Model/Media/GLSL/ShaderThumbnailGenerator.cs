using ELM.Model.Media.GLSL.Isf;
using SharpGL;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ELM.Model.Media.GLSL;

// Renders a shader thumbnail straight to a JPEG byte array inside an OpenGL
// context that is fully disposed on the way out.
public static class ShaderThumbnailGenerator
{
    public const int THUMB_SIZE = 256;
    public const double THUMB_TIME = 2.5;

    // GL constants for the readback:
    const uint GL_COLOR_ATTACHMENT0_EXT = 0x8CE0;
    const uint GL_BGR = 0x80E0;
    const uint GL_UNSIGNED_BYTE = 0x1401;

    public static byte[] RenderThumbnailJpeg(string shaderName, int size = THUMB_SIZE,
        double timeSeconds = THUMB_TIME)
    {
        GLSLOpenGL gl = null;
        ShaderScene scene = null;
        try
        {
            try
            {
                // Each thumbnail gets its own context, so it never touches a renderer's context or
                // thread.
                gl = new GLSLOpenGL();
                gl.Create(size, size, false);
            }
            catch
            {
                return null;
            }

            try
            {
                scene = new ShaderScene(shaderName, size, size, gl);
            }
            catch
            {
                return null;
            }

            // Thumbnail inputs come from the file defaults of the shader's
            // own ISF header - not from any running source's configuration.
            string thumbSrc = BuiltInShaders.GetSource(shaderName);
            if (!string.IsNullOrEmpty(thumbSrc) && IsfShaderParser.TryGetHeader(thumbSrc, out var thumbHeader))
                scene.SetIsfInputs(IsfParameterFactory.Build(thumbHeader));
            scene.Scale = 1f;
            scene.Translate = new PointF(0, 0);
            scene.RotateDeg = 0;
            scene.ColorFilter = Color.White;
            scene.HueRad = scene.BaseHueRad;
            scene.VolumeZ = 0.5f;

            // Timer at a fixed timeSeconds with a matching stable tick (60 fps
            // virtual clock) so TIME settles and noise animations are frozen at
            // that instant.
            int tick = (int)(timeSeconds / 0.016);
            scene.MakeCurrent(gl);
            scene.Draw(timeSeconds, tick, gl);

            // Finish makes sure drawing is complete before the synchronous ReadPixels; a failure
            // here is ignored and the read still runs.
            try { gl.Finish(); } catch { }

            // Rows are packed with no padding: size 256 gives 196,608 bytes; GL's default 4-byte
            // pack alignment holds since 256*3 is a multiple of 4.
            var pixels = new byte[size * size * 3];
            gl.ReadBuffer(GL_COLOR_ATTACHMENT0_EXT);
            gl.ReadPixels(0, 0, size, size, GL_BGR, GL_UNSIGNED_BYTE, pixels);

            return EncodeJpeg(pixels, size);
        }
        catch
        {
            return null;
        }
        finally
        {
            // Dispose the scene while its context still exists, then the context.
            try { scene?.Dispose(); } catch { }
            try { gl?.Destroy(); } catch { }
        }
    }

    // Renders JPEG thumbnails for the built-in shaders (only the 3D ones if
    // asked) into shaderSrcDir on a background thread and waits for it.
    // Returns the shader names written.
    public static List<string> GenerateToSource(string shaderSrcDir, bool only3D)
    {
        var written = new List<string>();
        if (string.IsNullOrEmpty(shaderSrcDir) || !Directory.Exists(shaderSrcDir))
            return written;

        var names = BuiltInShaders.Names
            .Where(s => !only3D || BuiltInShaders.GetSource(s) is var src &&
                (ShaderScene.UsesVolume(src) || IsfShaderParser.Is3D(src)))
            .ToList();

        // Rendering runs on a fresh thread because the GL context is bound to the thread that
        // creates it; Join makes the call synchronous.
        var thread = new Thread(() =>
        {
            foreach (var name in names)
            {
                var jpeg = RenderThumbnailJpeg(name, THUMB_SIZE, THUMB_TIME);
                // Shaders that fail to compile or render are skipped and left out of the returned
                // list.
                if (jpeg == null) continue;
                try { File.WriteAllBytes(Path.Combine(shaderSrcDir, name + ".jpg"), jpeg); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                written.Add(name);
            }
        });
        thread.IsBackground = true;
        thread.Name = "GLSLThumbGenerator";
        thread.Start();
        thread.Join();
        return written;
    }

    private static byte[] EncodeJpeg(byte[] bgrBottomUp, int size)
    {
        int stride = size * 3;
        // GDI Bitmap rows run top-down; GL pixels run bottom-up.
        using var bmp = new Bitmap(size, size, PixelFormat.Format24bppRgb);
        var rect = new Rectangle(0, 0, size, size);
        var data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            for (int y = 0; y < size; y++)
            {
                // Row y of the bitmap comes from GL row size-1-y, flipping the image upright.
                int glRow = (size - 1 - y) * stride;
                IntPtr dest = data.Scan0 + y * data.Stride;
                System.Runtime.InteropServices.Marshal.Copy(bgrBottomUp, glRow, dest, stride);
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }

        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
    }
}
