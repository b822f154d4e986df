/*
 * Checks that VideoTranscoder makes a thumbnail by starting an external ffmpeg executable. The
 * first test passes an explicit path and the second relies on the default under LOCALAPPDATA. The
 * third uses a path that does not exist, and that failure is reported as a warning in the
 * WorkProgress. The tests write small /bin/sh scripts and mark them executable with
 * File.SetUnixFileMode, so they need a Unix-like system.
 */
using System.IO;
using ELM.Model;
using ELM.Model.Media;
using Xunit;

namespace ELM.Tests.Media
{
    /// <summary>
    /// The video thumbnail a media slot asks the transcoder for, made by the ffmpeg the transcoder is pointed at.
    /// </summary>
    public class VideoThumbnailTests
    {
        [Fact]
        public void ThumbnailRunsFfmpegOnTheVideoIntoTheThumbFile()
        {
            // Each test gets its own temporary folder, so the executables, videos and argument
            // files of tests run in parallel do not collide.
            string dir = Directory.CreateTempSubdirectory("elm-thumb").FullName;
            string args = Path.Combine(dir, "args.txt");
            string ffmpeg = Path.Combine(dir, "ffmpeg");
            // A stand-in executable that records its arguments and writes the output file it is given last;
            // it lives a moment, as ffmpeg does, since the transcoder sets its priority once it has started.
            File.WriteAllText(ffmpeg, "#!/bin/sh\nsleep 1\nprintf '%s\\n' \"$@\" > '" + args + "'\nfor a; do out=$a; done\necho png > \"$out\"\n");
            // Without the user execute bit the process could not be started, and the test would
            // only see a warning.
            File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string video = Path.Combine(dir, "clip.mp4");
            File.WriteAllText(video, "");
            var transcoder = new VideoTranscoder { FfmpegExePath = ffmpeg };
            var progress = new WorkProgress();

            // Gives the thumbnail path that createThumbnail then passes to ffmpeg; the later
            // asserts compare the last ffmpeg argument with it.
            Assert.True(transcoder.needToCreateVideoThumbnail(video, out string thumb));
            transcoder.createThumbnail(video, progress);

            Assert.Empty(progress.Warnings);
            string[] line = File.ReadAllLines(args);
            // Slicing from the index of -ss to two past -i checks the seek to 00:00:00 and the
            // input path as one run, without fixing their position in the argument list.
            Assert.Equal(new[] { "-ss", "00:00:00", "-i", video }, line[System.Array.IndexOf(line, "-ss")..(System.Array.IndexOf(line, "-i") + 2)]);
            // The last seven arguments ask for one frame at quality 5 with -update 1, and the
            // thumbnail path comes last; the script took that path as its output file.
            Assert.Equal(new[] { "-vframes", "1", "-q:v", "5", "-update", "1", thumb }, line[^7..]);
            // The thumbnail sits next to the video, named as the full video file name plus
            // .thumb.png.
            Assert.Equal(Path.Combine(dir, "clip.mp4.thumb.png"), thumb);
            Assert.True(File.Exists(thumb));
        }

        [Fact]
        public void WithoutAPathTheFfmpegInTheProgramsLocalAppDataFolderIsRun()
        {
            string dir = Directory.CreateTempSubdirectory("elm-thumb").FullName;
            // The default executable is looked up as ELM/bin64/ELM.ffmpeg.exe under LOCALAPPDATA.
            // On Unix the .exe ending is just part of the name, and the script still runs.
            string ffmpeg = Path.Combine(dir, "ELM", "bin64", "ELM.ffmpeg.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(ffmpeg));
            File.WriteAllText(ffmpeg, "#!/bin/sh\nsleep 1\nfor a; do out=$a; done\necho png > \"$out\"\n");
            File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string video = Path.Combine(dir, "clip.mp4");
            File.WriteAllText(video, "");
            var progress = new WorkProgress();
            // LOCALAPPDATA is process-wide, so the old value is saved and restored in finally even
            // if createThumbnail throws.
            string old = System.Environment.GetEnvironmentVariable("LOCALAPPDATA");
            System.Environment.SetEnvironmentVariable("LOCALAPPDATA", dir);
            try
            {
                // As the media sources do: no FfmpegExePath is set.
                new VideoTranscoder().createThumbnail(video, progress);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("LOCALAPPDATA", old);
            }

            Assert.Empty(progress.Warnings);
            Assert.True(File.Exists(Path.Combine(dir, "clip.mp4.thumb.png")));
        }

        [Fact]
        public void MissingFfmpegIsReportedAsAWarning()
        {
            // The folder in this path is never created, so starting the process must fail.
            string missing = Path.Combine(Path.GetTempPath(), "elm-no-such-dir", "ffmpeg");
            var transcoder = new VideoTranscoder { FfmpegExePath = missing };
            var progress = new WorkProgress();

            transcoder.createThumbnail(Path.Combine(Path.GetTempPath(), "clip.mp4"), progress);

            // The warning has to name the executable path that could not be run.
            Assert.Contains(progress.Warnings, w => w.Contains(missing));
        }
    }
}
