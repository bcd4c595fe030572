/*
 * Runs the time reduction task end to end on the synthetic clip. It also checks that both runners
 * refuse bad requests, each with its own return code and message.
 */
using System.Globalization;
using taskLib;
using Xunit;

namespace videotask_test
{
    public class TimeReductionTests
    {
        [OpenCvFact]
        public async Task ClipBecomesShorterWithItsAudioSpedUp()
        {
            string folder = Media.NewFolder();
            string clip = Media.MakeClip(folder);
            string output = Path.Combine(folder, "short.mov");
            RecordingReporter reporter = new RecordingReporter();

            int result = await new TaskRunTimeReduction(reporter.AsReporters()).RunTask(clip, output, 0.5, new TaskRunTimeReductionOptions { videoCodec = "H.264", audioCodec = "AAC" }, new string[0], Media.Logger);

            Assert.Empty(reporter.Errors);
            Assert.Equal(0, result);
            // The ranges centre on about 87 frames and 3.5 s of audio, half a second under the 4 s
            // clip.
            Assert.InRange(Media.CountFrames(output), 85, 90);
            Assert.InRange(double.Parse(Media.Probe(output, "a:0", "stream=duration"), CultureInfo.InvariantCulture), 3.4, 3.6);
        }

        [Fact]
        public async Task RunnersRefuseATooStrongReductionAndANonMovOutput()
        {
            string folder = Media.NewFolder();
            string clip = Media.MakeClip(folder);
            // One reporter serves both runs, so Errors[0] comes from the time reduction and
            // Errors[1] from FRC.
            RecordingReporter reporter = new RecordingReporter();

            int tooStrong = await new TaskRunTimeReduction(reporter.AsReporters()).RunTask(clip, Path.Combine(folder, "a.mov"), 1.5, new TaskRunTimeReductionOptions(), new string[0], Media.Logger);
            int notMov = await new TaskRunFRC(reporter.AsReporters()).RunTask(clip, Path.Combine(folder, "a.mp4"), 50, new TaskRunFRCOptions(), new string[0], Media.Logger);

            Assert.Equal(3, tooStrong);
            Assert.Contains("Exceeds 25%", reporter.Errors[0]);
            Assert.Equal(2, notMov);
            Assert.StartsWith("Output file must have .mov extension", reporter.Errors[1]);
            // The refused reduction must leave no output file behind.
            Assert.False(File.Exists(Path.Combine(folder, "a.mov")));
        }
    }
}
