/*
 * Receives video frames from a Spout sender and exposes them as a live capture media source. The
 * constructor connects to the sender named after the path prefix and records any failure in the
 * status instead of throwing, so the source can still be loaded and configured. Each play call
 * maps the receiver's current image buffer and wraps it in a Bitmap only when the buffer pointer
 * changes. It then signals new data, unmaps the buffer and asks the receiver for the next frame.
 * Dispose disconnects the receiver, and the static Senders property lists the senders that are
 * currently available.
 */
using BriroRex;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ELM.Model.Media;

public sealed class SpoutMediaSource : MediaSource, IDisposable
{
    public event MediaSourceThumbnailChangeHandler? ThumbnailChange;
    public event MediaSourceDimensionsChangeHandler? DimensionsChange;
    public event MediaSourceRestartedHandler? Restarted;
    public event EventHandler? ConfigurationChanged;
    public const string SPOUT_PREFIX = "@spout";
    /// <summary>
    /// Thrown as an exception message by the constructor and matched by text in its catch block.
    /// </summary>
    private const string SENDER_NOT_FOUND = "ERROR_SENDER_NOT_FOUND";

    public class SenderInfo
    {
        public string Name { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
        public override string ToString()
        {
            // An empty Name marks the placeholder entry that Senders always puts first, which
            // shows a localized hint instead of a resolution.
            if (Name != "")
            {
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}  ({1}x{2})", Name, Width, Height);
            }

            return ELM.View.Localizer.T("double-click-to-select-a-spout-sende", "Double-click to select a Spout sender");
        }
    }

    private string m_path;

    private BitmapTransformSource? m_bitmapTransformSource = null;

    private bool m_isPlaying = false;
    private string? m_lastReceiveError;

    private LightjamsSpoutReceiver? m_receiver = null;

    private SubsystemStatus m_status = new SubsystemStatus();

    private BitmapData? m_bitmapData = null;

    private int m_width = 0;
    private int m_height = 0;
    private string m_name = "";

    // As an optimization Spout returns the same bitmap buffer every frame with new data in it.
    // We'll extract a bitmap from that buffer once and just update the bitmap data every frame.
    System.Drawing.Bitmap? m_bitmap = null;
    long m_bitmapBuffer = 0;

    /// <summary>
    /// A shared 1x1 placeholder that m_bitmapData holds until play maps the first real frame
    /// buffer.
    /// </summary>
    private static readonly Bitmap m_defaultBitmap = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

    public SpoutMediaSource(string path, XmlNode config)
    {
        m_path = path;
        // This slice runs before the try block, so a path shorter than the prefix throws out of
        // the constructor instead of being recorded in the status.
        string senderName = path[SpoutMediaSource.SPOUT_PREFIX.Length..];
        try
        {
            m_bitmapTransformSource = new BitmapTransformSource(config, false);
            // Creates the receiver through COM activation from its class ID; if this throws,
            // m_receiver stays null, IsErrorRecoverable is false and play does nothing.
            m_receiver = (LightjamsSpoutReceiver)Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("{05F054E3-E69E-4D9A-A0B8-1712FCBB9EB9}"))!)!;
            // An empty name skips the presence check and lets Connect pick a sender; since the
            // check ignores case, requesting "cam" can connect to "Cam" and be named "cam (=>
            // Cam)".
            if (senderName != "" && !isSenderPresent(senderName))
            {
                throw new Exception(SpoutMediaSource.SENDER_NOT_FOUND);
            }
            string connectedSenderName = m_receiver.Connect(senderName, out m_width, out m_height);
            m_name = senderName;
            if(connectedSenderName != senderName)
            {
                if(m_name != "")
                {
                    m_name += " (=> " + connectedSenderName + ")";
                }
                else
                {
                    m_name = connectedSenderName;
                }
            }
            // Set only after a successful connect, so play returns early for a source whose
            // constructor failed.
            m_bitmapData = new BitmapData(m_defaultBitmap);
            ELM.Model.Diagnostics.Log.Info($"Loaded Spout input source '{m_name}' with resolution {m_width}x{m_height}");
        }
        catch (Exception error)
        {
            if (error.Message == SpoutMediaSource.SENDER_NOT_FOUND)
            {
                if (senderName != "")
                {
                    m_name = senderName + " (not running)";
                }
                else
                {
                    m_name = "(none)";
                }
                ELM.Model.Diagnostics.Log.Info("Spout input source '" + senderName + "' is not running.");
            }
            else
            {
                ELM.Model.Diagnostics.Log.Error("Unable to open spout input source '" + senderName + "':", error);
            }
            // Regardless of the error, we don't want to propagate it to the caller,
            // because we want this to be loadable so the user can configure it against a nonexistent source.
            m_status.Error = new SubsystemStatus.Event(
                SubsystemStatus.EventClass.VIDEO_INPUT,
                "Unable to open Spout input source '" + senderName,
                formatSpoutException(error)
            );
        }
    }

    public System.Xml.XmlNode? ConfigurationData { get => m_bitmapTransformSource?.ConfigurationData; }

    public BitmapTransform? Transform { get => m_bitmapTransformSource?.Transform; }

    public RemotelyControllable? RemotelyControllable { get => m_bitmapTransformSource?.RemotelyControllable; }

    // Generate the path to use for media source settings given the name of the sender
    public static string PathForSettings(string senderName)
    {
        return SpoutMediaSource.SPOUT_PREFIX + senderName;
    }

    /// <summary>
    /// Scans every sender with a case-insensitive match; any receiver exception counts as absent,
    /// which the constructor reports as a sender that is not running.
    /// </summary>
    private bool isSenderPresent(string name)
    {
        try
        {
            int nbSenders = m_receiver!.NbSenders();
            for (int i = 0; i < nbSenders; i++)
            {
                m_receiver.GetSenderInfo(i, out string senderName, out _, out _);
                if(string.Equals(name, senderName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates a fresh receiver on every read; the leading blank entry is always present, and on a
    /// failure the senders collected so far are still returned.
    /// </summary>
    public static List<SpoutMediaSource.SenderInfo> Senders
    {
        get
        {
            var result = new List<SenderInfo>();

            result.Add(new SenderInfo() { Name = "", Width = 0, Height = 0 });

            try
            {
                LightjamsSpoutReceiver receiver = (LightjamsSpoutReceiver)Activator.CreateInstance(System.Type.GetTypeFromCLSID(new Guid("{05F054E3-E69E-4D9A-A0B8-1712FCBB9EB9}"))!)!;
                int nbSenders = receiver.NbSenders();
                for (int i = 0; i < nbSenders; i++)
                {
                    receiver.GetSenderInfo(i, out string name, out int width, out int height);
                    result.Add(new SenderInfo() { Name = name, Width = width, Height = height });
                }
                return result;
            }
            catch
            {
                return result;
            }
        }
    }

    public string Name { get => m_name; }

    public string FilePath { get => m_path; }

    public MediaSourceType Type { get => MediaSourceType.spout; }

    public MediaSourceSubType SubType { get => MediaSourceSubType.capture; }

    public bool CanConfigure { get => false; }

    public void configure() { }

    public BitmapSource? Thumbnail
    {
        get => null;
    }

    public double PlayActivation { get; set; } = 0;

    public bool HasAudio { get => false; }

    public bool AudioMuted { get; set; } = false;

    /// <summary>
    /// The rate is fixed at 1.0 and assignments are ignored, since a live feed cannot be sped up.
    /// </summary>
    public double RequestedPlayRate { get => 1.0; set { } }
    public double EffectivePlayRate { get => RequestedPlayRate; }
    public void syncTimeWith(MediaSource other) { }

    public System.Drawing.Size Dimensions { get => new Size(m_width, m_height); }
    /// <summary>
    /// A live feed has no length or seek position, so both read as zero and writes are ignored.
    /// </summary>
    public int DurationMs { get => 0; }
    public int PositionMs { get => 0; set { } }

    public SubsystemStatus Status { get => m_status; }

    /// <summary>
    /// True whenever the receiver object exists, even if its sender was missing, so later play
    /// calls keep retrying the connection.
    /// </summary>
    public bool IsErrorRecoverable { get => m_receiver != null; }

    public void play()
    {
        if(m_receiver == null || m_bitmapData == null)
        {
            return;
        }
        try
        {
            // The transform is evaluated on every frame before the buffer is read.
            m_bitmapTransformSource?.evaluate();

            m_receiver.MapImageBufferPtr(out long buffer);
            {
                // A Bitmap built over a raw pointer wraps that memory without copying it, so it is
                // rebuilt only when the receiver hands back a different buffer; a zero pointer
                // keeps the previous bitmap.
                if (buffer != m_bitmapBuffer && buffer != 0)
                {
                    m_bitmap?.Dispose();
                    m_bitmap = new Bitmap(m_width, m_height, BitmapHelpers.Stride(m_width, System.Drawing.Imaging.PixelFormat.Format24bppRgb), System.Drawing.Imaging.PixelFormat.Format24bppRgb, (IntPtr)buffer);
                    m_bitmapBuffer = buffer;
                    m_bitmapData.BitmapDataPtr = (System.IntPtr)buffer;
                    m_bitmapData.Bitmap = m_bitmap;
                }
                // Fired on every frame, because the receiver rewrites the same buffer in place
                // even when the pointer is unchanged.
                m_bitmapData.fireDataChange();
            }
            // The data-change handlers above run while the buffer is still mapped, so they see the
            // frame before it is released.
            m_receiver.UnmapImageBufferPtr();

            // The request is asynchronous, so each play call shows the frame requested by the
            // previous call; BGR matches the memory byte order of Format24bppRgb.
            m_receiver.ReceiveImageBufferAsync(EPixelFormat.BGR);
            m_isPlaying = true;
            m_lastReceiveError = null;
        }
        catch (Exception error)
        {
            string formatted = formatSpoutException(error);
            // Each distinct message is logged only once until a successful frame resets it, while
            // the status error is refreshed on every failure.
            if(formatted != m_lastReceiveError)
            {
                m_lastReceiveError = formatted;
                ELM.Model.Diagnostics.Log.Warn("Failed to receive Spout input '" + m_name + "':" + formatted);
            }
            m_status.Error = new SubsystemStatus.Event(
                SubsystemStatus.EventClass.VIDEO_INPUT,
                ELM.View.Localizer.T("unable-to-receive-spout-input", "Unable to receive Spout input"),
                formatSpoutException(error)
            );
        }
    }

    /// <summary>
    /// Restart only clears the playing flag and re-evaluates the transform; it does not reconnect
    /// to the sender.
    /// </summary>
    public void restart()
    {
        m_isPlaying = false;
        m_bitmapTransformSource?.evaluate();
    }
    public void stop() { m_isPlaying = false; }
    public bool IsPlaying { get => m_isPlaying; }
    public void setFrameRateLimiter(FrameRateLimiter limiter) { }

    public BitmapData? Output { get => m_bitmapData; }
    /// <summary>
    /// The requested size is ignored, and the single output at the sender's resolution is returned.
    /// </summary>
    public BitmapData? acquireOutput(int width, int height) { return this.Output; }

    public void releaseNotNeededOutputs(List<Size> remainingOutputSizes) { }

    public void Dispose()
    {
        // Exceptions from disconnecting are swallowed so that the status is always cleared
        // afterwards.
        try
        {
            if(m_receiver != null)
            {
                m_receiver.Disconnect();
                m_receiver = null;
            }
            m_bitmap?.Dispose();
            m_bitmap = null;
        }
        catch { }
        m_status.clear();
    }

    /// <summary>
    /// Turns known receiver error codes into short readable text; any other message is returned
    /// unchanged.
    /// </summary>
    private string formatSpoutException(Exception exception)
    {
        var msg = exception.Message;
        if(msg == "ERROR_SENDER_NAME_NOT_FOUND")
        {
            return "Spout sender is not running";
        }
        else if (msg == "ERROR_RECEIVE_TIMEOUT")
        {
            return "Timed out";
        }
        else if (msg == "ERROR_DISCONNECTED_BEFORE_CONNECTED")
        {
            return "Spout sender restarted";
        }
        return msg;
    }
}
