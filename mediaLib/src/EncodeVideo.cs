/*
 * Builds one ffmpeg command line that joins the numbered JPEG frames in workDir with each audio
 * file and encodes them into outputFile. It runs that command through FFMpegRunner and blocks
 * until ffmpeg exits, while ffmpeg's frame counter moves progress from startPct to endPct. A
 * non-zero exit code is logged together with ffmpeg's full stderr and then thrown.
 */
using System;
using System.IO;
using System.Threading;
using dbmng;
using dbMngLib;

namespace mediaLib
{
    /// <summary>
    /// Encodes the generated frames (newframes%05d.jpg) and the audio tracks into a .mov file.
    /// </summary>
    public class EncodeVideo
    {
        LoggerMod _logger;
        Reporters _reporters;
        bool _extraLogging;

        public EncodeVideo(LoggerMod logger, Reporters reporters, bool extraLogging)
        {
            _logger = logger;
            _reporters = reporters;
            _extraLogging = extraLogging;
        }

        public void EncodeToMov(string ffmpegPath, string workDir, string[] audioTracks, int fpsNum, int fpsDen,
            string outputFile, int nbOfOutputFrames, double startPct, double endPct, string videoCodec, string audioCodec)
        {
            // The rate is passed as a fraction so rates such as 30000/1001 stay exact; frames are
            // read as newframes followed by a five-digit zero-padded number.
            string args = $"-framerate {fpsNum}/{fpsDen} -i \"{Path.Combine(workDir, "newframes%05d.jpg")}\" ";
            foreach (string audioTrack in audioTracks)
            {
                args += $"-i \"{audioTrack}\" ";
            }
            // Input 0 is the image sequence and input i+1 is audioTracks[i], so two tracks give
            // "-map 0:v -map 1:a -map 2:a", which keeps every track as its own stream.
            args += "-map 0:v ";
            for (int i = 0; i < audioTracks.Length; i++)
            {
                args += $"-map {i + 1}:a ";
            }

            // Any value other than "H.264", including empty, selects ProRes with 10-bit 4:2:2; any
            // value other than "PCM" selects AAC.
            if (videoCodec == "H.264")
                args += "-c:v libx264 -pix_fmt yuv420p ";
            else
                args += "-c:v prores_ks -pix_fmt yuv422p10le ";
            if (audioCodec == "PCM")
                args += "-c:a pcm_s16le ";
            else
                args += "-c:a aac ";
            args += $"-y \"{outputFile}\"";

            // nbOfOutputFrames is the divisor for progress, so it has to match the number of frame
            // images for progress to reach endPct.
            FFMpegRunner transcoder = new FFMpegRunner(ffmpegPath, nbOfOutputFrames, _reporters, startPct, endPct, _logger);
            if (_extraLogging) transcoder.SetExtraLogging();
            // Wait turns an exception from TranscodeAsync into an AggregateException.
            transcoder.TranscodeAsync(CancellationToken.None, args).Wait();

            int exitCode = transcoder.GetExitCode();
            if (exitCode != 0)
            {
                string errorMsg = "Error - got exit code " + exitCode.ToString() + " from ffmpeg when encoding " + outputFile;
                _logger.LogMessage(LoggerMod.Level.Error, errorMsg);
                _logger.LogMessage(LoggerMod.Level.Error, transcoder.GetStandardErrorOutput());
                throw new Exception(errorMsg);
            }
        }
    }
}
