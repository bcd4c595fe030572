/*
 * Produces, for each consecutive pair of source frames, the fractional positions between them at
 * which output frames fall when converting between two frame rates, and can reshape those
 * positions by a difficulty value. Both rates are kept as integer numerator/denominator pairs.
 * GetTimingsForNextFramePair advances two counters, so it must be called once per source frame
 * pair, in order.
 */
using System;
using System.Collections.Generic;
using dbmng;

namespace mediaLib
{
    public class TimingGen
    {
        long srcFrameRateNum;
        long srcFrameRateDen;
        long dstFrameRateNum;
        long dstFrameRateDen;
        LoggerMod _logger;

        long lastSrcFrameUsed;
        /// <summary>
        /// Counts output time in units of 1/dstFrameRateNum seconds; each output frame adds
        /// dstFrameRateDen, so at 30000/1001 the k-th output falls at k*1001/30000 s.
        /// </summary>
        long lastGenDstTiming;

        public TimingGen(double srcFrameRate, double tgtFrameRate, LoggerMod logger)
        {
            _logger = logger;
            SetupFrameRateNumDen(srcFrameRate, out srcFrameRateNum, out srcFrameRateDen);
            SetupFrameRateNumDen(tgtFrameRate, out dstFrameRateNum, out dstFrameRateDen);
        }

        public List<float> GetTimingsForNextFramePair()
        {
            List<float> retTimings = new List<float>();
            double frameTimeStart = (double)lastSrcFrameUsed * srcFrameRateDen / srcFrameRateNum;
            double frameTimeEnd = (double)(lastSrcFrameUsed + 1) * srcFrameRateDen / srcFrameRateNum;
            while (true)
            {
                double genDstTimingSecs = (double)lastGenDstTiming / dstFrameRateNum;
                // From 24 to 48 fps the first call returns about [0.00001, 0.5, 1.0] and the
                // second [0.5, 1.0]: an output time equal to a pair's end is taken by that pair
                // and not repeated as 0 by the next.
                if (genDstTimingSecs > frameTimeEnd) break;

                double curTimingInFrame = (genDstTimingSecs - frameTimeStart) / (frameTimeEnd - frameTimeStart);
                // Values below 1e-6 become 1e-5, so a position of exactly 0 is never returned.
                if (curTimingInFrame < 0.000001) curTimingInFrame = 0.00001; // numerical artifact

                retTimings.Add((float)curTimingInFrame);
                lastGenDstTiming += dstFrameRateDen;
            }

            lastSrcFrameUsed += 1;
            return retTimings;
        }

        /// <summary>
        /// Within 0.01, 23.98, 29.97 and 59.94 map to the /1001 rates and whole rates to n/1;
        /// anything else becomes a truncated value over 10000, e.g. 25 gives 25/1 and 12.5 gives
        /// 125000/10000.
        /// </summary>
        public void SetupFrameRateNumDen(double frameRate, out long frameRateNum, out long frameRateDen)
        {
            // prepare and setup numerator and denominator
            frameRateNum = 1;
            frameRateDen = 1;
            // special cases
            if (isApprox(frameRate, 23.98))
            {
                frameRateNum = 24000;
                frameRateDen = 1001;
                return;
            }
            if (isApprox(frameRate, 29.97))
            {
                frameRateNum = 30000;
                frameRateDen = 1001;
                return;
            }
            if (isApprox(frameRate, 59.94))
            {
                frameRateNum = 60000;
                frameRateDen = 1001;
                return;
            }

            // integer case
            if (isApprox((int)frameRate, frameRate))
            {
                frameRateNum = (int)frameRate;
                frameRateDen = 1;
                return;
            }

            frameRateDen = 10000;
            frameRateNum = (int)(frameRateDen * frameRate); // most generic
        }

        private bool isApprox(double val1, double val2)
        {
            const double epsilon = 0.01;
            if (Math.Abs(val1 - val2) < epsilon) return true;
            return false;
        }

        /// <summary>
        /// At difficulty 0.3 the deadzone is 0.6, the bounds are 0.2 and 0.8 and the push is 0.4,
        /// so timing 0.5 snaps to 0.2, 0.1 becomes 0.07 and 0.9 becomes 0.93. With a zero deadzone
        /// both branches return the timing unchanged.
        /// </summary>
        public float GetAdjustedTimingForDifficulty(float timing, float flowDifficulty)
        {
            // Deadzone for shifting timing towards middle
            float deadzone = GetDeadzoneSize(flowDifficulty);
            if (deadzone > 0.99f) deadzone = 0.99f;

            // Calculate deadzone range in [0,1] - centered at 0.5
            float lowerBound = 0.5f - deadzone / 2;
            float upperBound = 0.5f + deadzone / 2;

            // Calculate max push distance for actual 0/1 values
            float pushDistanceMax = 1.0f - deadzone;

            if ((timing > lowerBound) && (timing < upperBound)) // Inside the deadzone: snap to the nearest bound
            {
                if (timing <= 0.5f) timing = lowerBound;
                else timing = upperBound;
                return timing;
            }

            if (timing <= 0.5f)
            {
                float deltaPush = timing * pushDistanceMax;
                return (timing + deltaPush) / 2;
            }
            else
            {
                float deltaPush = (1.0f - timing) * pushDistanceMax;
                return (timing + (1.0f - deltaPush)) / 2;
            }
        }

        /// <summary>
        /// Returns 0 below difficulty 0.16, rises linearly from 0.2 toward 0.5 up to 0.3, then from
        /// 0.6 to 0.95 at 0.6 and holds there; e.g. 0.23 gives 0.35 and 0.45 gives 0.775.
        /// </summary>
        private float GetDeadzoneSize(float flowDifficulty)
        {
            float maxDeadzone = 0.3f;
            float deadzoneStart = 0.16f; // below this no deadzone
            float deadzoneStartOfSlope = 0.3f; // below this one linear slope, above this a second linear slope
            float maxDeadzoneAtDifficulty = 0.6f;

            if (flowDifficulty < deadzoneStart)
            {
                return 0f;
            }

            if (flowDifficulty < deadzoneStartOfSlope)
            {
                float percentage = (flowDifficulty - deadzoneStart) / (deadzoneStartOfSlope - deadzoneStart);
                return 0.2f + percentage * 0.3f;
            }
            else
            {
                float percentage = (flowDifficulty - deadzoneStartOfSlope) / (maxDeadzoneAtDifficulty - deadzoneStartOfSlope);
                if (percentage > 1.0f) percentage = 1.0f;
                return 0.6f + 0.35f * percentage;
            }
        }

    }
}
