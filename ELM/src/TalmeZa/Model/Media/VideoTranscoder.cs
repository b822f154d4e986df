using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace TalmeZa.Model.Media
{
    public class VideoTranscoder
    {
        /// <summary>
        /// Returns true when the thumbnail is missing and the folder accepts a new file, or when it
        /// exists but was written before the video; any I/O failure gives false.
        /// </summary>
        public bool needToCreateVideoThumbnail(string videoPath, out string thumbnailPath)
        {
            string thumb = generateThumbnailPath(videoPath);
            thumbnailPath = thumb;
            if (File.Exists(thumb))
            {
                //see if the thumbnail is older than the video
                try
                {
                    return DateTime.Compare(File.GetLastWriteTime(thumb), File.GetLastWriteTime(videoPath)) < 0;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                //see if we can create the thumbnail
                try
                {
                    // Append mode creates an empty file if that is allowed; deleting it at once
                    // means the probe leaves nothing behind.
                    using (var dummy = File.Open(thumb, FileMode.Append)){}
                    File.Delete(thumb);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        class ThumbnailCreationInfo
        {
            public string videoPath;
            public WorkProgress progress;
           
        }
        private static Queue<ThumbnailCreationInfo> m_thumbnailQueue = new Queue<ThumbnailCreationInfo>();
        public void createThumbnailAsync(string videoPath, WorkProgress progress)
        {
            lock (m_thumbnailQueue)
            {
                var work = new ThumbnailCreationInfo{videoPath = videoPath,progress = progress};
                m_thumbnailQueue.Enqueue(work);
                // A worker starts only when the queue goes from empty to one entry. The worker
                // peeks and dequeues only after finishing, so the count stays at least 1 while it
                // runs and later calls never start a second worker.
                if(m_thumbnailQueue.Count == 1)
                {
                    new Thread(() => { createThumbnailsInQueue(); }) { Name = "createThumbnails", IsBackground = true }.Start();
                }
            }
        }
        private void createThumbnailsInQueue()
        {
            bool done = false;
            while (done == false)
            {
                ThumbnailCreationInfo info;
                lock (m_thumbnailQueue)
                {
                    info = m_thumbnailQueue.Count > 0 ? m_thumbnailQueue.Peek() : null;
                }

                if (info != null)
                {
                    createThumbnail(info);
                    lock (m_thumbnailQueue)
                    {
                        m_thumbnailQueue.Dequeue();
                        // done is decided under the same lock as the dequeue. An enqueue arriving
                        // after the worker sees an empty queue therefore finds Count 1 and starts
                        // a fresh worker.
                        done = m_thumbnailQueue.Count == 0;
                    }
                }
                else
                {
                    done = true;
                }
            }
        }
        private void createThumbnail(ThumbnailCreationInfo info)
        {
            string videoPath = info.videoPath;
            WorkProgress progress = info.progress;

            // The thumbnail filter picks a representative frame, scale=128:-1 makes it 128 pixels
            // wide keeping the aspect ratio, and exactly one frame is written.
            string ffmpegArgTemplate = "-i \"{0}\" -vf  \"thumbnail,scale=128:-1\" -frames:v 1 \"{1}\"";
            string thumb = generateThumbnailPath(videoPath);
            string ffmpegArg = string.Format(ffmpegArgTemplate, videoPath, thumb);


            try
            {
                // This command has no -y flag, so an older thumbnail is removed first and ffmpeg
                // never meets an existing output file.
                if (File.Exists(thumb))
                {
                    File.Delete(thumb);
                }
                // Runs at below-normal priority with a 120 s limit. Hitting the limit sets
                // IsCancelled, so a timeout takes the cancelled branch below and the partial file
                // is deleted.
                executeFFMPEGNoProgress(ffmpegArg, progress, ProcessPriorityClass.BelowNormal, 120000);
                if (progress.IsCancelled)
                {
                    try
                    {
                        File.Delete(thumb);
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        File.SetAttributes(thumb, FileAttributes.Hidden);
                    }
                    catch { }
                }

            }
            catch (Exception e)
            {
                progress.logWarning(e.Message);
            }
            finally
            {
                // end runs whether ffmpeg succeeded, was cancelled or threw.
                progress.end();
            }
        }
        /// <summary>
        /// Builds the command and returns at once. The work runs on a new background thread, which
        /// deletes destPath if cancelled, logs any exception and then calls progress.end.
        /// </summary>
        public void transcode(string videoPath, string destPath, int width, int height, double contrast, double brightness, bool removeAudio, WorkProgress progress)
        {
            string ffmpegArgTemplate = "-y -i \"{0}\" -vf \"scale={2}:{3}";

            if(contrast != 0 || brightness != 0)
            {
                // Maps the inputs to ffmpeg eq values: contrast 50 becomes 2, 100 becomes 3, −50
                // becomes 0.5 and −100 becomes 0; brightness 50 becomes 0.5. The filter is added
                // only when either input is nonzero.
                contrast = contrast >= 0 ? contrast/50 + 1: 1 + contrast / 100d;
                brightness = brightness / 100d;
                // These numbers are formatted into the template now, so only {0} to {3} remain as
                // placeholders for the final Format call.
                ffmpegArgTemplate += string.Format(", eq=contrast={0}:brightness={1}", Constants.doubleToString(contrast), Constants.doubleToString(brightness));
            }

            ffmpegArgTemplate += "\"";
            if (removeAudio)
            {
                ffmpegArgTemplate += " -an ";
            }
            // The -y at the start of the template lets this write over an existing destPath
            // without prompting.
            ffmpegArgTemplate += " -vcodec mpeg4 -q:v 0 \"{1}\"";
            
            string ffmpegArg = string.Format(ffmpegArgTemplate, new object[] { videoPath, destPath, width, height });

            progress.Title = "Video Transcoding";
            progress.SubTitle = string.Format("Processing {0} to improve playback performance...", Path.GetFileName(videoPath));
            new Thread(() =>
                           {
                               try
                               {
                                   executeFFMPEG(ffmpegArg, progress);
                                   if (progress.IsCancelled)
                                   {
                                       try
                                       {
                                           File.Delete(destPath);
                                       }
                                       catch { }
                                   }
                               }
                               catch (Exception e)
                               {
                                   progress.logWarning(e.Message);
                               }
                               // The catch swallows every exception, so end is reached on every
                               // path.
                               progress.end();
                           }) { Name = "FFMPEG transcoder", IsBackground = true }.Start();
        }
        /// <summary>
        /// Runs ffmpeg without reading its output and polls every 200 ms until it exits or progress
        /// is cancelled. Exceeding timeoutMs is turned into cancellation, so callers see a timeout
        /// as IsCancelled; the process is then killed if it is still running.
        /// </summary>
        private void executeFFMPEGNoProgress(string arguments, WorkProgress progress, ProcessPriorityClass priority, int timeoutMs)
        {
            if(progress.IsCancelled)
            {
                return;
            }

            string exePath = getFFMPEGExe();

            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = false;
            proc.StartInfo.FileName = exePath;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardError = false;
            proc.StartInfo.UseShellExecute = false;

            if (!proc.Start())
            {
                throw new Exception("Unable to start ffmpeg process.");
            }
            // Set after Start because a priority can only be applied to a running process.
            proc.PriorityClass = priority;

            Stopwatch  timeElapsed = new Stopwatch();
            timeElapsed.Start();
            do
            {
                if(proc.WaitForExit(200))
                {
                    break;
                }
                if (timeElapsed.ElapsedMilliseconds > timeoutMs)
                {
                    progress.IsCancelled = true;
                }
            }while (progress.IsCancelled == false);

            if (!proc.HasExited)
            {
                try
                {
                    proc.Kill();
                }
                catch
                { }
            }
        }
        /// <summary>
        /// Reads ffmpeg's stderr line by line; ffmpeg prints the input duration there, followed by
        /// running "time=" updates. StreamReader.ReadLine also splits on a bare carriage return, so
        /// each update arrives as its own line.
        /// </summary>
        private void executeFFMPEG(string arguments, WorkProgress progress)
        {
            string exePath = getFFMPEGExe();

            Regex regexTime = new Regex(@"time=\s*(?<hh>.{2})\:(?<mm>.{2})\:(?<ss>.{2})\.(?<nn>.{2})", RegexOptions.Compiled | RegexOptions.ExplicitCapture);
            Regex regexDuration = new Regex(@"Duration:\s*(?<hh>.{2})\:(?<mm>.{2})\:(?<ss>.{2})\.(?<nn>.{2}),", RegexOptions.Compiled | RegexOptions.ExplicitCapture);
            
            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = false;
            proc.StartInfo.FileName = exePath;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.UseShellExecute = false;

            if (!proc.Start())
            {
                throw new Exception("Unable to start ffmpeg process.");
            }
            StreamReader errorReader = proc.StandardError;
            string line;

            string wholeOutput = "";
            bool hasDoneSomething = false;
            int duration = -1;
            while ((line = errorReader.ReadLine()) != null)
            {
                if (progress.IsCancelled)
                {
                    break;
                }

                Match match;
                bool show = false;
                // Until a "Duration: hh:mm:ss.nn," line is seen, only that pattern is tried; after
                // that, each "time=" line sets the percentage. Example: Duration 00:02:00.00 gives
                // 120 s, and time=00:00:30.00 gives 30 / 120 = 25%.
                if (duration == -1)
                {//duration
                    match = regexDuration.Match(line);
                    if (match.Success)
                    {
                        show = true;
                        duration = convertTimeCaptureToSeconds(match.Groups);
                    }
                }
                else
                {//progress
                    match = regexTime.Match(line);
                    if (match.Success)
                    {
                        show = true;
                        hasDoneSomething = true;
                        int time = convertTimeCaptureToSeconds(match.Groups);
                        int progressPercent = (int)(((double)time / duration) * 100);

                        progress.Percent = progressPercent;
                    }
                }
                if(show == false)
                {
                    // Lines that matched nothing are kept, joined by carriage returns, as the
                    // message for the exception thrown below.
                    wholeOutput += line + "\r";
                }
            }


            // On cancel, reading has stopped early; the process is killed and given up to 300 ms
            // to exit before it is closed.
            if (progress.IsCancelled)
            {
                try
                {
                    proc.Kill();
                    proc.WaitForExit(300);
                }
                catch { }
            }
            proc.Close();

            // Success means at least one time= line was seen. If none appeared and the job was not
            // cancelled, ffmpeg's unmatched output is raised as the error.
            if (!hasDoneSomething && !progress.IsCancelled)
            {
                throw new Exception(wholeOutput);
            }
        }
        private string getFFMPEGExe()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        }
        /// <summary>
        /// With ExplicitCapture only named groups are captured, numbered after group 0 in pattern
        /// order, so groups 1, 2 and 3 are hh, mm and ss and the hundredths in nn are dropped.
        /// Example: 01:02:03 gives 3600 + 120 + 3 = 3723 seconds.
        /// </summary>
        private int convertTimeCaptureToSeconds(GroupCollection groups)
        {
            string hh = groups[1].Captures[0].Value;
            string mm = groups[2].Captures[0].Value;
            string ss = groups[3].Captures[0].Value;

            try
            {
                return Convert.ToInt32(hh) * 3600 + Convert.ToInt32(mm) * 60 + Convert.ToInt32(ss);
            }
            catch (Exception e)
            {
                throw new Exception("Error parsing the duration", e);
            }
        }
        private string generateThumbnailPath(string videoPath)
        {
            // The full file name, extension included, is kept: clip.mp4 gives clip.mp4.thumb.jpg
            // in the same folder.
            return Path.Combine(Path.GetDirectoryName(videoPath), Path.GetFileName(videoPath) + ".thumb.jpg");
        }

    }
}
