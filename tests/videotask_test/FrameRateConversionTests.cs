/*
 * Converts a generated clip with TaskRunFRC at two rates and two codec pairs, then examines the
 * output with stream probes and frame reads. The checks cover codecs, frame count, audio duration
 * and final progress, and that the output frame at a scene cut copies a source frame rather than
 * blending the two frames around it.
 */
using System.Globalization;
using taskLib;
using Xunit;

namespace videotask_test
{
    public class FrameRateConversionTests
    {
        [OpenCvTheory]
        [InlineData(50.0, "ProRes", "AAC", "prores", "aac")]
        [InlineData(29.97, "H.264", "PCM", "h264", "pcm_s16le")]
        public async Task ClipBecomesMovAtTheAskedRate(double rate, string videoCodec, string audioCodec, string expectedVideo, string expectedAudio)
        {
            string folder = Media.NewFolder();
            string clip = Media.MakeClip(folder);
            string output = Path.Combine(folder, "out.mov");
            RecordingReporter reporter = new RecordingReporter();
            TaskRunFRC runner = new TaskRunFRC(reporter.AsReporters());

            int result = await runner.RunTask(clip, output, rate, new TaskRunFRCOptions { videoCodec = videoCodec, audioCodec = audioCodec }, new string[0], Media.Logger);

            Assert.Empty(reporter.Errors);
            Assert.Equal(0, result);
            Assert.Equal(expectedVideo, Media.Probe(output, "v:0", "stream=codec_name"));
            Assert.Equal(expectedAudio, Media.Probe(output, "a:0", "stream=codec_name"));
            // The bounds assume a 4 second clip. At 29.97 fps that is 119.88 frames, so 116.88 to
            // 122.88 is accepted.
            Assert.InRange(Media.CountFrames(output), 4 * rate - 3, 4 * rate + 3);
            Assert.InRange(double.Parse(Media.Probe(output, "a:0", "stream=duration"), CultureInfo.InvariantCulture), 3.9, 4.1);
            Assert.Equal(100, reporter.Progress.Last());

            // the output frame between source frames 74 and 75 (the cut) is frame 74, not a blend
            int betweenCut = (int)Math.Ceiling(74.1 / 25 * rate);
            using var before = Media.ReadFrame(clip, 74);
            using var after = Media.ReadFrame(clip, 75);
            using var generated = Media.ReadFrame(output, betweenCut);
            // A mean difference under 4 from frame 74 and over 20 from frame 75 shows the frame
            // was taken from before the cut and not mixed with the frame after it.
            Assert.True(Media.MeanDifference(generated, before) < 4, "blended at the cut");
            Assert.True(Media.MeanDifference(generated, after) > 20);
        }
    }
}
