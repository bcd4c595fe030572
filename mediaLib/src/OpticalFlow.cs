using System;
using System.Collections.Generic;
using dbmng;
using OpenCvSharp;

namespace mediaLib
{
    /// <summary>
    /// Builds in-between frames of the last two images of a sequence by motion-compensated
    /// interpolation (dense optical flow, both images warped toward the timing, then blended).
    /// </summary>
    public class OpticalFlow
    {
        LoggerMod _logger;
        Mat _prevImage;
        Mat _nextImage;
        TimingGen _timingGen;
        Mat _gridX;
        Mat _gridY;

        public OpticalFlow(LoggerMod logger)
        {
            _logger = logger;
            _timingGen = new TimingGen(1, 1, logger);
        }

        public void InitVideoSequence(Mat firstImage)
        {
            _prevImage?.Dispose();
            _nextImage?.Dispose();
            _prevImage = null;
            _nextImage = firstImage;
        }

        public void AddNextVideoSequenceImage(Mat nextImage)
        {
            _prevImage?.Dispose();
            _prevImage = _nextImage;
            _nextImage = nextImage;
        }

        /// <summary>
        /// One new image per timing: 0 is the earlier image as it is, 1 the later one.
        /// </summary>
        public List<Mat> GenerateFrames(List<float> timings, bool printInfo)
        {
            List<Mat> frames = new List<Mat>();
            Mat flowForward = null, flowBackward = null;
            float difficulty = 0;
            foreach (float timing in timings)
            {
                Mat frame;
                if (timing <= 0)
                {
                    frame = _prevImage.Clone();
                }
                else
                {
                    if (flowForward == null)
                    {
                        using Mat prevGray = _prevImage.CvtColor(ColorConversionCodes.BGR2GRAY);
                        using Mat nextGray = _nextImage.CvtColor(ColorConversionCodes.BGR2GRAY);
                        flowForward = new Mat();
                        flowBackward = new Mat();
                        Cv2.CalcOpticalFlowFarneback(prevGray, nextGray, flowForward, 0.5, 3, 15, 3, 5, 1.2, 0);
                        Cv2.CalcOpticalFlowFarneback(nextGray, prevGray, flowBackward, 0.5, 3, 15, 3, 5, 1.2, 0);
                        difficulty = GetFlowDifficulty(prevGray, nextGray, flowForward);
                    }
                    float t = _timingGen.GetAdjustedTimingForDifficulty(timing, difficulty);
                    using Mat warpedPrev = Warp(_prevImage, flowBackward, t);
                    using Mat warpedNext = Warp(_nextImage, flowForward, 1 - t);
                    frame = new Mat();
                    Cv2.AddWeighted(warpedPrev, 1 - t, warpedNext, t, 0, frame);
                }
                if (printInfo)
                {
                    Cv2.PutText(frame, $"t={timing:0.000}", new Point(10, 30), HersheyFonts.HersheySimplex, 1, Scalar.Yellow, 2);
                }
                frames.Add(frame);
            }
            flowForward?.Dispose();
            flowBackward?.Dispose();
            return frames;
        }

        /// <summary>
        /// Each pixel's own x and y, made once per image size since every warp needs them.
        /// </summary>
        private void EnsureGrid(Size size)
        {
            if (_gridX != null && _gridX.Size() == size) return;
            _gridX?.Dispose();
            _gridY?.Dispose();
            float[] xs = new float[size.Width];
            for (int i = 0; i < xs.Length; i++) xs[i] = i;
            float[] ys = new float[size.Height];
            for (int i = 0; i < ys.Length; i++) ys[i] = i;
            using Mat row = Mat.FromPixelData(1, xs.Length, MatType.CV_32F, xs);
            using Mat column = Mat.FromPixelData(ys.Length, 1, MatType.CV_32F, ys);
            _gridX = Cv2.Repeat(row, ys.Length, 1);
            _gridY = Cv2.Repeat(column, 1, xs.Length);
        }

        /// <summary>
        /// Samples the image at each pixel moved by scale times the flow.
        /// </summary>
        private Mat Warp(Mat image, Mat flow, float scale)
        {
            EnsureGrid(flow.Size());
            Mat[] flowXY = flow.Split();
            using Mat mapX = new Mat();
            using Mat mapY = new Mat();
            Cv2.ScaleAdd(flowXY[0], scale, _gridX, mapX);
            Cv2.ScaleAdd(flowXY[1], scale, _gridY, mapY);
            Mat warped = new Mat();
            Cv2.Remap(image, warped, mapX, mapY, InterpolationFlags.Linear, BorderTypes.Replicate);
            foreach (Mat m in flowXY) m.Dispose();
            return warped;
        }

        /// <summary>
        /// Share (0..1) of the pixels that the flow fails to match: the later image warped back
        /// onto the earlier one differs visibly there.
        /// </summary>
        private float GetFlowDifficulty(Mat prevGray, Mat nextGray, Mat flowForward)
        {
            using Mat warpedNext = Warp(nextGray, flowForward, 1);
            using Mat diff = new Mat();
            Cv2.Absdiff(prevGray, warpedNext, diff);
            Cv2.Threshold(diff, diff, 20, 255, ThresholdTypes.Binary);
            return (float)Cv2.CountNonZero(diff) / diff.Total();
        }
    }
}
