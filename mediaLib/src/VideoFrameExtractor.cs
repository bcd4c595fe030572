using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using dbMngLib;

namespace mediaLib
{
    public class VideoFrameExtractor
    {
        private dbmng.LoggerMod _logger;
        Reporters _reporter;
        bool _extraLogging;

        public VideoFrameExtractor(dbmng.LoggerMod logger, Reporters reporter, bool extraLogging)
        {
            _logger = logger;
            _reporter = reporter;
            _extraLogging = extraLogging;
        }


        /// <summary>
        /// isVFR is set from FFmpeg's vfrdet report. Frames are written as numbered JPEGs, and each
        /// audio stream goes to the matching file in listAudioFiles.
        /// </summary>
        public void ExtractFramesAndAudioTracks(string ffmpegPath, string inputFile, bool isInterlaced, out bool isVFR,
            int startFrame, int endFrame, string outputFolder, List<string> listAudioFiles, double tempo, 
            int nbOfSourceFrames, double startProgressPct, double endProgressPct)
        {
            string vFilter = "";
            isVFR = false;
            if (isInterlaced) // include deinterlacing and select part using select filter with between
            {
                if (endFrame > 0)
                {
                    // The select filter runs before yadif=1, so n counts source frames.
                    vFilter = $"-vf \"vfrdet,select=between(n\\,{startFrame}\\, {endFrame}),yadif=1\"";   // $-prefix = "interpolated string"
                    // Progress is scaled to the selected range. between() includes both ends.
                    nbOfSourceFrames = endFrame - startFrame + 1;
                }
                else
                {
                    vFilter = $"-vf \"vfrdet,yadif=1\"";
                }
            }
            else  // not interlaced - select part (if necessary)
            {
                if (endFrame > 0)
                {
                    vFilter = $"-vf \"vfrdet,select=between(n\\,{startFrame}\\, {endFrame})\"";
                    nbOfSourceFrames = endFrame - startFrame + 1;
                }
                else
                {
                    // add vfrdet filter which generates output when input is VFR (else no output is generated)
                    vFilter = "-vf \"vfrdet\"";
                }
            }

            string audioTrackCommands = "";
            for (int i = 0; i < listAudioFiles.Count; i++)
            {
                // ffmpeg applies -filter:a to the next output only, so each audio output gets its
                // own tempo. The audio file paths are quoted, as the other paths are.
                audioTrackCommands += $"-filter:a \"atempo={tempo}\" ";
                audioTrackCommands += $"-map 0:a:{i} -c:a pcm_s16le \"{listAudioFiles[i]}\" ";
            }

            // -vsync 0 passes frames through without duplication or dropping, so the JPEG
            // numbering follows the decoded or selected frames.
            string args = $"-i \"{inputFile}\" -vsync 0 {vFilter} " +
                $"-q:v 2 \"{outputFolder}/frame%05d.jpg\" " + audioTrackCommands;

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
                Console.WriteLine("Transcoding was canceled.");
            }

            int exitCode = transcoder.GetExitCode();
            if (exitCode != 0)
            {
                string errorMsg = "Error - got exit code " + exitCode.ToString() +
                    " from ffmpeg when trying to extract video frames";
                Console.WriteLine(errorMsg);
                _logger.LogMessage(dbmng.LoggerMod.Level.Error, errorMsg);
                throw new Exception(errorMsg);
            }

            // check if 'VFR:0.00000' appears in the STDERROUT
            if (transcoder.GetStandardErrorOutput().Contains("VFR:0.00000"))
                isVFR = false;
            else
            {
                isVFR = true;
                _logger.LogMessage(dbmng.LoggerMod.Level.Error, "source: " + inputFile + " has variable frame rate (vfr)");
            }
        }

    }
}
