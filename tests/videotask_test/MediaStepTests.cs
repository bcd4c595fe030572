/*
 * Exercises the media steps directly on the synthetic clip: frame and audio extraction, scene
 * change detection, motion vectors and optical-flow interpolation. The first test chains them.
 * Detection reads the extracted JPEG frames and writes scd.mp4, and that file's motion vectors are
 * then checked against the clip's frozen section.
 */
using System.Globalization;
using mediaLib;
using OpenCvSharp;
using Xunit;

namespace videotask_test
{
    public class MediaStepTests
    {
        [OpenCvFact]
        public void ExtractionSpeedsUpEveryAudioTrackAndTheCutAndFrozenFramesAreFound()
        {
            string folder = Media.NewFolder();
            string clip = Media.MakeClip(folder, audioTracks: 2);
            List<string> audio = new List<string> { Path.Combine(folder, "audio 0.wav"), Path.Combine(folder, "audio 1.wav") };

            // With range 0 to -1, all 100 frames are written. Audio sped up by 1.25 runs 4 / 1.25
            // = 3.2 s, which the 3.1 to 3.3 range checks for each track.
            new VideoFrameExtractor(Media.Logger, null, false).ExtractFramesAndAudioTracks("ffmpeg", clip, false, out bool isVFR, 0, -1, folder, audio, 1.25, 100, 0, 10);

            Assert.False(isVFR);
            Assert.Equal(100, Directory.GetFiles(folder, "frame*.jpg").Length);
            foreach (string track in audio)
            {
                Assert.InRange(double.Parse(Media.Probe(track, "a:0", "stream=duration"), CultureInfo.InvariantCulture), 3.1, 3.3);
            }

            string mp4 = Path.Combine(folder, "scd.mp4");
            List<uint> cuts = new SceneChangeDetection(Media.Logger, null, false).GetFirstFrameOfScenes("ffmpeg", Path.Combine(folder, "frame%05d.jpg"), mp4, 100, 10, 15);
            // The colour-bar cut at frame 75 is the only scene start found.
            Assert.Equal(new List<uint> { 75 }, cuts);

            List<FrameMotionVectorInfo> motion = new MotionVectors(Media.Logger).GetFrameMotionVectorInfoFromMP4(mp4);
            Assert.Equal(100, motion.Count);
            List<int> staticFrames = motion.Where(m => m.IsStatic()).Select(m => m.frameIndex).ToList();
            // Frames 50 to 74 repeat frame 49, so exactly those come out static.
            Assert.Equal(Enumerable.Range(50, 25).ToList(), staticFrames);
        }

        [Fact]
        public void AnInterlacedRangeCountsSourceFramesAndGivesTwoFramesForEach()
        {
            string folder = Media.NewFolder();
            string clip = Media.MakeClip(folder);

            // Interlaced input with range 10 to 19 covers ten source frames, and each yields two
            // output frames, which gives 20.
            new VideoFrameExtractor(Media.Logger, null, false).ExtractFramesAndAudioTracks("ffmpeg", clip, true, out bool isVFR, 10, 19, folder, new List<string>(), 1, 100, 0, 10);

            Assert.Equal(20, Directory.GetFiles(folder, "frame*.jpg").Length);
        }

        [OpenCvFact]
        public void OpticalFlowMovesContentToTheTimingAndKeepsTimingZeroAsItIs()
        {
            using Mat noise = new Mat(26, 36, MatType.CV_8UC3);
            // Upscaling coarse random noise gives a smooth texture. Crops shifted left by 3 px at
            // each step make halfway the true midpoint between first and second.
            Cv2.Randu(noise, Scalar.All(0), Scalar.All(255));
            using Mat texture = noise.Resize(new Size(360, 260), 0, 0, InterpolationFlags.Cubic);
            using Mat first = new Mat(texture, new Rect(20, 10, 320, 240)).Clone();
            using Mat halfway = new Mat(texture, new Rect(17, 10, 320, 240)).Clone();
            using Mat second = new Mat(texture, new Rect(14, 10, 320, 240)).Clone();
            OpticalFlow flow = new OpticalFlow(Media.Logger);
            // Clones are handed over, so the flow's images are separate from the ones disposed
            // here.
            flow.InitVideoSequence(first.Clone());
            flow.AddNextVideoSequenceImage(second.Clone());

            List<Mat> frames = flow.GenerateFrames(new List<float> { 0, 0.5f }, false);

            // Timing zero must reproduce the first image exactly.
            Assert.Equal(0, Cv2.Norm(frames[0], first, NormTypes.L1));
            // the content sits halfway, far closer to the true halfway image than a plain blend
            using Mat blend = new Mat();
            Cv2.AddWeighted(first, 0.5, second, 0.5, 0, blend);
            // The comparison leaves out a 40 px border on every side, so edge effects don't count.
            Rect inner = new Rect(40, 40, 240, 160);
            double interpolatedError = Cv2.Norm(new Mat(frames[1], inner), new Mat(halfway, inner), NormTypes.L1);
            double blendError = Cv2.Norm(new Mat(blend, inner), new Mat(halfway, inner), NormTypes.L1);
            Assert.True(interpolatedError < blendError / 3, $"{interpolatedError} vs {blendError}");
        }
    }
}
