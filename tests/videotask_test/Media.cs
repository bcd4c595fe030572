/*
 * Runs ffmpeg and ffprobe as child processes to build a synthetic clip in a fresh temporary folder
 * and to query files, reads and compares frames through OpenCvSharp, and records what task runners
 * report. MakeClip, Probe and CountFrames all go through Run, so a failing tool surfaces as an
 * exception carrying its error output. Two attributes skip the OpenCV tests when the process is
 * not x64.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using dbmng;
using dbMngLib;
using Xunit;

namespace videotask_test
{
    /// <summary>
    /// Test clips made with ffmpeg's lavfi sources, ffprobe look-ups and a recording reporter.
    /// </summary>
    public static class Media
    {
        public static readonly LoggerMod Logger = new LoggerMod(new string[0]);

        public static string Run(string program, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true };
            using Process p = Process.Start(psi);
            // Standard error drains in the background while standard output is read, so neither
            // pipe can fill up and stall the child.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(program + " " + args + ": " + err.Result);
            return output.Trim();
        }

        public static string NewFolder()
        {
            // A random name gives each test its own directory, and nothing here deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "videotask_test", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// 4 s at 25 fps with a tone: frames 0-49 move, 50-74 repeat frame 49, and a hard cut to
        /// colour bars at frame 75.
        /// </summary>
        public static string MakeClip(string folder, int audioTracks = 1)
        {
            string clip = Path.Combine(folder, "clip.mp4");
            string audioIn = "", audioMap = "";
            for (int i = 0; i < audioTracks; i++)
            {
                // Audio inputs come after the two video inputs, so track i is input i + 2 in its
                // map.
                audioIn += $"-f lavfi -i sine=frequency={440 * (i + 1)}:duration=4 ";
                audioMap += $"-map {i + 2}:a ";
            }
            // Input 0 gives 50 frames, and input 1 is cut to 25 by -t 1. The filter keeps only
            // frame 49 of input 0 and loops it into 25 identical frames. It then concatenates 50 +
            // 25 + 25 = 100 frames, and -shortest ends the file with its shortest stream.
            Run("ffmpeg", "-v error -y -f lavfi -i testsrc2=size=320x240:rate=25:duration=2 -t 1 -f lavfi -i mandelbrot=size=320x240:rate=25 " + audioIn +
                "-filter_complex \"[0:v]split[a][b];[b]trim=start_frame=49:end_frame=50,setpts=PTS-STARTPTS,loop=loop=24:size=1[f];[a][f][1:v]concat=n=3:v=1:a=0[v]\" " +
                "-map \"[v]\" " + audioMap + "-c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"" + clip + "\"");
            return clip;
        }

        public static string Probe(string file, string stream, string entry)
        {
            return Run("ffprobe", $"-v error -select_streams {stream} -show_entries {entry} -of default=nw=1:nk=1 \"{file}\"");
        }

        public static OpenCvSharp.Mat ReadFrame(string file, int index)
        {
            using OpenCvSharp.VideoCapture capture = new OpenCvSharp.VideoCapture(file);
            OpenCvSharp.Mat frame = new OpenCvSharp.Mat();
            // Frames are decoded in order into one Mat, so index 3 takes four reads.
            for (int i = 0; i <= index; i++) capture.Read(frame);
            return frame;
        }

        public static double MeanDifference(OpenCvSharp.Mat a, OpenCvSharp.Mat b)
        {
            // This gives the mean absolute difference per channel value. For example, two 320x240
            // three-channel images that differ by 2 everywhere give 230400 * 2 / 230400 = 2.
            return OpenCvSharp.Cv2.Norm(a, b, OpenCvSharp.NormTypes.L1) / (a.Total() * a.Channels());
        }

        public static int CountFrames(string file)
        {
            return int.Parse(Probe(file, "v:0", "stream=nb_frames"));
        }
    }

    public class RecordingReporter : IProgressReport, IErrorReport
    {
        public List<double> Progress = new List<double>();
        public List<string> Errors = new List<string>();
        public void SetProgressPct(double pct) { lock (Progress) Progress.Add(pct); }
        public void SetErrorMessage(string message) { Errors.Add(message); }
        /// <summary>
        /// One object serves as both reporters, so it collects everything a runner reports.
        /// </summary>
        public Reporters AsReporters() { return new Reporters { progReporter = this, errorReporter = this }; }
    }

    /// <summary>
    /// A test that loads OpenCV: skipped off x64, where no native OpenCvSharp runtime is served.
    /// </summary>
    public class OpenCvFactAttribute : FactAttribute
    {
        public const string NoRuntime = "OpenCvSharp's native runtime is served for linux-x64 only";

        public OpenCvFactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64) Skip = NoRuntime;
        }
    }

    public class OpenCvTheoryAttribute : TheoryAttribute
    {
        public OpenCvTheoryAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64) Skip = OpenCvFactAttribute.NoRuntime;
        }
    }
}
