/*
 * Finds the frames where scenes start by re-encoding the input with x264 scene-cut detection into
 * a temporary MP4 file and then reading that file's keyframe list. ffmpeg runs through
 * FFMpegRunner on a worker task while the calling thread blocks until it ends, and progress is
 * reported between the two given percentages. A non-zero ffmpeg exit code is logged and thrown
 * before the temporary file is read.
 */
using dbmng;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using dbMngLib;


namespace mediaLib
{
    public class SceneChangeDetection
    {
        LoggerMod _logger;
        Reporters _reporter;
        bool _extraLogging;

        public SceneChangeDetection(LoggerMod logger, Reporters reporter, bool extraLogging)
        {
            _logger = logger;
            _reporter = reporter;
            _extraLogging = extraLogging;
        }


        /// <summary>
        /// Blocks until ffmpeg exits and overwrites the temporary file; the returned frame numbers
        /// are whatever Mp4STSSExtract reads from that file.
        /// </summary>
        public List<uint> GetFirstFrameOfScenes(string ffmpegPath, string inputFile, string tmpFilename, int nbOfSourceFrames, double startProgressPct, double endProgressPct)
        {
            // Prepare transcode arguments
            string tmpFilenameInQuotes = '"' + tmpFilename + '"';

            // scenecut puts a keyframe at each detected scene change, min-keyint=1 lets such
            // keyframes sit on adjacent frames, keyint=1200 also forces one at least every 1200
            // frames, and bframes=0 keeps sample order equal to display order.
            string args = "-i \"" + inputFile + "\" -c:v libx264 -preset veryfast -profile:v baseline -x264-params " +
                "keyint=1200:min-keyint=1:bframes=0:crf=27:scenecut=60 -y " + tmpFilenameInQuotes;


            FFMpegRunner transcoder = new FFMpegRunner(ffmpegPath, nbOfSourceFrames, _reporter, startProgressPct, endProgressPct, _logger);
            if (_extraLogging) transcoder.SetExtraLogging();

            // Start the transcoding
            using var cancellationTokenSource = new CancellationTokenSource();
            try
            {
                // Start transcoding on a separate thread using Task.Run
                var transcodeTask = Task.Run(async () =>
                {
                    await transcoder.TranscodeAsync(cancellationTokenSource.Token, args);
                });

                // Wait for the transcode task to complete
                transcodeTask.Wait();

                Console.WriteLine("Transcoding completed.");
            }
            catch (TaskCanceledException)
            {
                // Transcoding was cancelled
                Console.WriteLine("Transcoding was canceled.");
            }

            int exitCode = transcoder.GetExitCode();
            if (exitCode != 0)
            {
                string errorMsg = "Error - got exit code " + exitCode.ToString() +
                    " from ffmpeg when trying to get scene change frames";
                Console.WriteLine(errorMsg);
                _logger.LogMessage(dbmng.LoggerMod.Level.Error, errorMsg);
                throw new Exception(errorMsg);
            }

            Mp4STSSExtract mp4STSSExtract = new Mp4STSSExtract(_logger);
            return mp4STSSExtract.GetKeyframesFromSTSS(tmpFilename);
        }

    }
}
