/*
 * Decodes a video frame by frame with OpenCV and gives one FrameMotionVectorInfo per frame, in
 * decoding order. Each frame is converted to grayscale and compared pixel by pixel with the
 * previous grayscale frame. The share of pixels that changed by more than 12 levels is recorded,
 * and IsStatic then flags frames that barely differ from the previous one.
 */
using System;
using System.Collections.Generic;
using dbmng;
using OpenCvSharp;

namespace mediaLib
{
    public class FrameMotionVectorInfo
    {
        public int frameIndex;
        // share of the pixels that visibly changed since the frame before
        public double changedPixelRatio;

        public bool IsStatic()
        {
            // Frame 0 is never static; for 1920x1080 (2,073,600 pixels) a frame is static when at
            // most 1036 pixels changed.
            return frameIndex > 0 && changedPixelRatio < 0.0005;
        }
    }

    /// <summary>
    /// Measures how much each frame of a video changes against the one before it.
    /// </summary>
    public class MotionVectors
    {
        LoggerMod _logger;
        bool _extraLogging;

        public MotionVectors(LoggerMod logger)
        {
            _logger = logger;
        }

        public void SetExtraLogging()
        {
            _extraLogging = true;
        }

        public List<FrameMotionVectorInfo> GetFrameMotionVectorInfoFromMP4(string mp4Filename)
        {
            List<FrameMotionVectorInfo> list = new List<FrameMotionVectorInfo>();
            using VideoCapture capture = new VideoCapture(mp4Filename);
            if (!capture.IsOpened())
            {
                throw new Exception("Unable to read " + mp4Filename);
            }
            using Mat frame = new Mat();
            using Mat gray = new Mat();
            using Mat prevGray = new Mat();
            using Mat diff = new Mat();
            // Read returns false at the end of the stream; an empty frame also ends the loop.
            while (capture.Read(frame) && !frame.Empty())
            {
                Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                // The index is the list count before the add, so indices are 0-based and
                // consecutive; 1.0 marks the first frame, which has nothing to compare with.
                FrameMotionVectorInfo info = new FrameMotionVectorInfo { frameIndex = list.Count, changedPixelRatio = 1.0 };
                if (!prevGray.Empty())
                {
                    // a change below the threshold is compression noise, not a visible change
                    Cv2.Absdiff(gray, prevGray, diff);
                    // Pixels differing by more than 12 become 255 and the others become 0, so
                    // CountNonZero counts the changed pixels.
                    Cv2.Threshold(diff, diff, 12, 255, ThresholdTypes.Binary);
                    info.changedPixelRatio = (double)Cv2.CountNonZero(diff) / diff.Total();
                }
                if (_extraLogging) _logger.LogMessage(LoggerMod.Level.Detail, $"frame {info.frameIndex}: changed {info.changedPixelRatio:0.0000}");
                list.Add(info);
                // Copies the pixels because gray is overwritten by the next frame.
                gray.CopyTo(prevGray);
            }
            return list;
        }
    }
}
