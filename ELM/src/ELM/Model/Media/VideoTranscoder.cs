/*
 * Runs an external ffmpeg executable to make hidden thumbnail images beside video files, and to
 * transcode videos with optional scaling, contrast, brightness, grayscale, frame interpolation and
 * audio removal. Both public operations build an ffmpeg argument string and hand it to one of two
 * runners. executeFFMPEGNoProgress polls the process against a timeout. executeFFMPEG parses
 * ffmpeg's error stream into a percentage on the shared WorkProgress. The WorkProgress carries
 * cancellation both ways: callers set it to stop a run, the timeout sets it too, and partial
 * output files are then deleted. The executable comes from FfmpegExePath or a default location and
 * must exist before any run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ELM.Model.Diagnostics;
using ELM.View;
namespace ELM.Model.Media;

public class VideoTranscoder
{
    // PUBLIC

    // We want to create the thumbnail only if the it has never been created before
    // in the current version of the app, or if the video file is modified after the
    // thumbnail has been created
    public bool needToCreateVideoThumbnail(string videoPath, out string thumbnailPath)
    {
        // The thumbnail path is returned through the out parameter even when the method answers
        // false.
        var thumbPath = generateThumbnailPath(videoPath);
        thumbnailPath = thumbPath;
        if (File.Exists(thumbPath))
        {
            try
            {
                // DateTime.Compare(t1,t2) return value < 0 if t1 is earlier than t2.
                return (DateTime.Compare(File.GetLastWriteTime(thumbPath), File.GetLastWriteTime(videoPath)) < 0);
            }
            catch
            {
                // If either file's timestamp can't be read, the thumbnail is treated as current
                // and is not rebuilt.
                return false;
            }
        }
        else
        {
            // We need to test if we have permission to create the thumbnail file
            // if we have not permissions, we won't create the thumbnail
            try
            {
                // Opening in Append mode creates the file if it is missing, which proves the
                // directory is writable; the probe file is then deleted so it does not pass for a
                // thumbnail.
                using (File.Open(thumbPath, FileMode.Append)) {}
                File.Delete(thumbPath);
                return true;
            }
            catch
            {
                // Any failure of the create-or-delete probe, such as missing permission, means no
                // thumbnail is attempted.
                return false;
            }
        }
    }

    public void createThumbnail(string videoPath, WorkProgress progress)
    {
        // {0} is the video and {1} the output. The filter caps the width at 320 and keeps the
        // height proportional and even (-2), then pads to exactly 320 wide with an even height,
        // centring the picture; -vframes 1 writes a single frame. Example: 1920x1080 scales to
        // 320x180 with no padding, while 200x150 stays 200x150 and is padded to 320x150 with 60 px
        // on each side.
        string commandLine = @" -loglevel warning -y -ss 00:00:{2} -i ""{0}"" -vf ""scale='if(gt(iw,320),320,iw)':-2,pad=320:ceil(ih/2)*2:(ow-iw)/2:(oh-ih)/2"" -vframes 1 -q:v 5 -update 1 ""{1}""";

        // Save the thumbnail near the video file with the same name of the video
        // plus .thumb.png as extension
        string jpegPath = generateThumbnailPath(videoPath);
        // {2} is the seek second: 00, the start, which every video has.
        commandLine = String.Format(CultureInfo.InvariantCulture, commandLine, videoPath, jpegPath, "00");

        try
        {
            if (File.Exists(jpegPath))
            {
                File.Delete(jpegPath);
            }
            // Runs at below-normal priority with a 120-second limit; hitting the limit marks
            // progress as cancelled, which sends control to the deletion branch below.
            executeFFMPEGNoProgress(commandLine, progress, ProcessPriorityClass.BelowNormal, 120 * 1000);
            if (progress.IsCancelled)
            {
                try
                {
                    // Removes whatever partial image ffmpeg wrote before it was stopped; deletion
                    // failures are ignored.
                    File.Delete(jpegPath);
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    // Make the file hidden after the creation to avoid presenting it as a file
                    File.SetAttributes(jpegPath, FileAttributes.Hidden);
                }
                catch
                {
                    // No worries
                }
            }
        }
        catch (Exception e)
        {
            // Errors, including a missing ffmpeg executable, are reported as warnings rather than
            // thrown, and the finally block calls end() whatever happened.
            progress.logWarning(e.Message);
        }
        finally
        {
            progress.end();
        }
    }

    /// <summary>
    /// Settings for one transcode call: a Width or Height of -1 means that side is not set, and
    /// Contrast and Brightness both at 0 leave the eq filter out.
    /// </summary>
    public class TranscodeOptions
    {
        public string VideoPath { get; set; } = "";
        public string DestPath { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public double Contrast { get; set; }
        public double Brightness { get; set; }
        public bool Grayscale { get; set; }
        public bool RemoveAudio { get; set; } = true;
        /// <summary>
        /// Zero or less skips motion interpolation; a positive value is the target frame rate.
        /// </summary>
        public int InterpolateFPS { get; set; }
        /// <summary>
        /// Must be set before transcode is called, because it is dereferenced there without a null
        /// check.
        /// </summary>
        public WorkProgress? Progress { get; set; }
    }

    /// <summary>
    /// Builds the ffmpeg arguments on the calling thread, then runs ffmpeg on a started background
    /// thread and returns that thread so the caller can wait on it; results arrive only through
    /// Progress.
    /// </summary>
    public Thread transcode(TranscodeOptions o)
    {
        string commandLine = "-loglevel info -y -i \"{0}\"";

        // VIDEO FILTERS
        var filters = new List<string>();
        // A scale filter is added unless both sides are -1, and a missing width becomes -4, which
        // keeps the aspect ratio with a width divisible by 4. Example: Width -1 and Height 480
        // give scale=-4:480.
        if ((o.Width != -1) || (o.Height != -1))
        {
            var width = o.Width != -1 ? o.Width : -4;
            filters.Add(String.Format(CultureInfo.InvariantCulture, "scale={0}:{1}", width, o.Height));
        }
        if ((o.Contrast != 0) || (o.Brightness != 0))
        {
            // FFMPEG values
            // -2.0 to 2.0  Differences between -3 and 3 are ugly and hard to see
            var contrast = (o.Contrast >= 0) ? (o.Contrast / (100 / 2)) + 1 : 1 + o.Contrast / 100;
            var brightness = o.Brightness / 100;
            filters.Add(String.Format(CultureInfo.InvariantCulture, "eq=contrast={0}:brightness={1}", Constants.doubleToString(contrast), Constants.doubleToString(brightness)));
        }
        if (o.Grayscale)
        {
            filters.Add("eq=saturation=0");
        }
        if (o.InterpolateFPS > 0)
        {
            filters.Add(String.Format(CultureInfo.InvariantCulture, "minterpolate='mi_mode=mci:mc_mode=obmc:me_mode=bidir:vsbmc=1:fps={0}'", o.InterpolateFPS));
        }
        // The filters are joined with commas into one chain and applied in the order they were
        // added: scale, eq, saturation, interpolation.
        if (filters.Any())
        {
            commandLine += " -vf " + string.Join(",", filters);
        }
        if (o.Grayscale)
        {
            // Besides the colour being removed by the filter, the output is written with a single
            // gray channel.
            commandLine += " -pix_fmt gray";
        }
        if (o.RemoveAudio)
        {
            commandLine += " -an";
        }
        commandLine += " \"{1}\"";
        commandLine = String.Format(CultureInfo.InvariantCulture, commandLine, o.VideoPath, o.DestPath);
        o.Progress!.Title = Localizer.T("MESSAGE-PROCESSING-VIDEO", "Processing video...");
        o.Progress!.SubTitle = String.Format(CultureInfo.CurrentCulture, "Processing: {0}", Path.GetFileName(o.VideoPath));
        var thread = new Thread(() =>
        {
            try
            {
                // A .png input is run without progress parsing, so it does not depend on
                // executeFFMPEG finding duration and time lines, and it gets the same 120-second
                // limit as thumbnails.
                if (Path.GetExtension(o.VideoPath).ToLowerInvariant() == ".png")
                {
                    executeFFMPEGNoProgress(commandLine, o.Progress, ProcessPriorityClass.Normal, 120 * 1000);
                }
                else
                {
                    executeFFMPEG(commandLine, o.Progress);
                }
                // On cancellation the incomplete output file is deleted; deletion errors are
                // ignored.
                if (o.Progress.IsCancelled)
                {
                    try
                    {
                        File.Delete(o.DestPath);
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                o.Progress.logWarning(e.Message);
            }
            // Reached after success, cancellation or a caught exception, so the progress is closed
            // in each case.
            o.Progress.end();
        });
        thread.Name = "VideoTranscoder";
        // A background thread, so a running transcode does not keep the process alive at exit.
        thread.IsBackground = true;
        thread.Start();
        return thread;
    }

    // Runs ffmpeg without reading its output; the run is cancelled when it exceeds the timeout
    private void executeFFMPEGNoProgress(string commandLine, WorkProgress progress, ProcessPriorityClass priority, int timeoutMs)
    {
        // A run that is already cancelled never starts ffmpeg.
        if (progress.IsCancelled)
        {
            return;
        }
        string ffmpegExe = getFFMPEGExe();
        var process = new Process();
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = false;
        process.StartInfo.FileName = ffmpegExe;
        process.StartInfo.Arguments = commandLine;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardError = false;
        if (!process.Start())
        {
            throw new Exception("Unable to start ffmpeg");
        }
        // The priority is set after Start because it needs a running process.
        process.PriorityClass = priority;
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        do
        {
            // Polls every 200 ms so cancellation is noticed promptly; a normal exit returns
            // without touching progress.
            if (process.WaitForExit(200))
            {
                return;
            }
            if (stopwatch.ElapsedMilliseconds > timeoutMs)
            {
                // The timeout is reported by setting the shared cancellation flag, which ends the
                // loop and tells the caller that the run did not finish.
                progress.IsCancelled = true;
            }
        } while (!progress.IsCancelled);
        if (!process.HasExited)
        {
            try
            {
                process.Kill();
            }
            catch
            {
            }
        }
    }

    // Runs ffmpeg reading its error stream to report the progress percentage
    private void executeFFMPEG(string commandLine, WorkProgress progress)
    {
        string ffmpegExe = getFFMPEGExe();
        // Under ExplicitCapture the named groups are the only groups, numbered 1 to 3 as hh, mm
        // and ss, which is how convertTimeCaptureToSeconds reads them by index; fractional seconds
        // are ignored.
        var timeRegex = new Regex(@"time=(?<hh>\d+):(?<mm>\d{2}):(?<ss>\d{2})", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        var durationRegex = new Regex(@"Duration: (?<hh>\d+):(?<mm>\d{2}):(?<ss>\d{2})", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        var process = new Process();
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = false;
        process.StartInfo.FileName = ffmpegExe;
        process.StartInfo.Arguments = commandLine;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardError = true;
        if (!process.Start())
        {
            throw new Exception("Unable to start ffmpeg");
        }
        StreamReader reader = process.StandardError;
        string output = "";
        bool progressFound = false;
        int duration = -1;
        string? line;
        // Reads until ffmpeg closes its error stream; this path has no timeout.
        while ((line = reader.ReadLine()) != null)
        {
            if (progress.IsCancelled)
            {
                break;
            }
            bool matched = false;
            // Time lines are examined only after a Duration line has been parsed, so any time line
            // before it counts as unmatched output.
            if (duration == -1)
            {
                Match match = durationRegex.Match(line);
                if (match.Success)
                {
                    matched = true;
                    duration = convertTimeCaptureToSeconds(match.Groups);
                }
            }
            else
            {
                Match match = timeRegex.Match(line);
                if (match.Success)
                {
                    matched = true;
                    progressFound = true;
                    // Example: a duration of 00:02:00 (120 s) and time=00:01:00 (60 s) give 50
                    // percent.
                    int percent = (int)((double)convertTimeCaptureToSeconds(match.Groups) / (double)duration * 100);
                    progress.Percent = percent;
                }
            }
            if (!matched)
            {
                // Every line that is neither a duration nor a time line is kept to serve as the
                // error message.
                output = output + line + "\n";
            }
        }
        if (progress.IsCancelled)
        {
            try
            {
                // Kills ffmpeg when the loop stopped because of cancellation, then waits up to 300
                // ms for it to exit.
                process.Kill();
                process.WaitForExit(300);
            }
            catch
            {
            }
        }
        process.Close();
        // A run that never reported a time counts as failed unless it was cancelled, and ffmpeg's
        // collected messages become the exception text.
        if (!progressFound && !progress.IsCancelled)
        {
            throw new Exception(output);
        }
    }

    // The ffmpeg executable to use; when empty, the default one is used
    public string FfmpegExePath { get; set; }

    // transcode's arguments name no container, so ffmpeg takes it from the output's extension;
    // the transcode window saves .mp4 as well
    public const string OutputExtension = "mp4";

    /// <summary>
    /// Looks under the app folder in LOCALAPPDATA first, and falls back to bin64 next to the
    /// running application when that variable is blank.
    /// </summary>
    internal static string ResolveDefaultFfmpegExePath()
    {
        string localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            return Path.Combine(localAppData, Constants.APP_FOLDER, "bin64", "ELM.ffmpeg.exe");
        }
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin64", "ELM.ffmpeg.exe");
    }

    /// <summary>
    /// Whether the default ffmpeg executable is on disk.
    /// </summary>
    public static bool IsFfmpegAvailable()
    {
        // Checks only the default location, not FfmpegExePath; any exception while resolving or
        // testing the path counts as unavailable.
        try
        {
            return File.Exists(ResolveDefaultFfmpegExePath());
        }
        catch
        {
            return false;
        }
    }

    private string getFFMPEGExe()
    {
        // A non-blank FfmpegExePath takes precedence over the default location, and a missing file
        // throws before any process is created.
        string ffmpegExe = !string.IsNullOrWhiteSpace(FfmpegExePath)
            ? FfmpegExePath
            : ResolveDefaultFfmpegExePath();

        if (!File.Exists(ffmpegExe))
        {
            throw new FileNotFoundException(
                "ffmpeg was not found at '" + ffmpegExe + "'.", ffmpegExe);
        }
        return ffmpegExe;
    }

    private int convertTimeCaptureToSeconds(GroupCollection groups)
    {
        // Group containing hh
        var hh = groups[1].Captures[0].Value;
        // Group containing mm
        var mm = groups[2].Captures[0].Value;
        // Group containing ss
        var ss = groups[3].Captures[0].Value;
        try
        {
            // Example: 01:02:03 gives 3600 + 120 + 3 = 3723 seconds; a value that fails to convert
            // is rethrown with the expected format in the message.
            return Convert.ToInt32(hh, CultureInfo.InvariantCulture) * 3600 +
                   Convert.ToInt32(mm, CultureInfo.InvariantCulture) * 60 +
                   Convert.ToInt32(ss, CultureInfo.InvariantCulture);
        }
        catch (Exception e)
        {
            throw new Exception("Wrong time capture, it needs to be a hh:mm:ss.x string", e);
        }
    }

    private string generateThumbnailPath(string videoPath)
    {
        // Example: C:\v\clip.mp4 becomes C:\v\clip.mp4.thumb.png, keeping the video's full name,
        // extension included.
        return Path.Combine(Path.GetDirectoryName(videoPath)!, Path.GetFileName(videoPath) + ".thumb.png");
    }
}
