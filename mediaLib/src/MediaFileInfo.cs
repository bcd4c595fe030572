/*
 * Runs ffprobe with JSON output and fills a SourceFileInfo from the first stream whose codec_type
 * is video. The frame rate comes from the r_frame_rate fraction, and the duration from that stream
 * or else from the container. The frame count comes from nb_frames or, when that is absent, from a
 * second ffprobe run that decodes and counts the frames. It also counts the audio streams and
 * reads interlacing from field_order. Any ffprobe failure or missing video stream is thrown as an
 * exception.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using dbmng;
using Newtonsoft.Json.Linq;

namespace mediaLib
{
    public class SourceFileInfo
    {
        public string sourceFilename = "";
        public double frameRate;
        public double durationSec;
        /// <summary>
        /// Frame count of the video stream as ffprobe reports or counts it, not derived from
        /// frameRate times durationSec.
        /// </summary>
        public int durationInFrames;
        public int nbOfAudioTracks;
        public bool isInterlaced;
    }

    /// <summary>
    /// Fills a SourceFileInfo from ffprobe's JSON report of the first video stream.
    /// </summary>
    public class MediaFileInfo
    {
        LoggerMod _logger;
        bool _extraLogging;

        public MediaFileInfo(LoggerMod logger)
        {
            _logger = logger;
        }

        public void SetExtraLogging()
        {
            _extraLogging = true;
        }

        public void GetVideoInfo(string ffprobePath, string file, ref SourceFileInfo info)
        {
            JObject report = RunFFProbe(ffprobePath, "-show_format -show_streams \"" + file + "\"");
            // A report with no "streams" array becomes an empty array, which then leads to the
            // no-video exception below.
            JArray streams = (JArray)report["streams"] ?? new JArray();
            JToken video = streams.FirstOrDefault(s => (string)s["codec_type"] == "video");
            if (video == null)
            {
                throw new Exception("No video stream found in " + file);
            }

            info.sourceFilename = file;
            // "30000/1001" parses to about 29.97; a missing rate becomes "0/1", giving 0. The
            // invariant culture matches ffprobe's '.' decimals on any locale.
            string[] rate = ((string)video["r_frame_rate"] ?? "0/1").Split('/');
            info.frameRate = double.Parse(rate[0], CultureInfo.InvariantCulture) / double.Parse(rate[1], CultureInfo.InvariantCulture);
            // The stream duration is preferred, then the container's format duration, then 0.
            string duration = (string)video["duration"] ?? (string)report["format"]?["duration"] ?? "0";
            info.durationSec = double.Parse(duration, CultureInfo.InvariantCulture);

            string nbFrames = (string)video["nb_frames"];
            if (string.IsNullOrEmpty(nbFrames))
            {
                // No frame count in the header (as in Matroska): count the frames.
                JObject counted = RunFFProbe(ffprobePath, "-count_frames -select_streams v:0 -show_entries stream=nb_read_frames \"" + file + "\"");
                // If the counting run returns no streams, the null-conditionals fall back to "0"
                // frames.
                nbFrames = (string)counted["streams"]?[0]?["nb_read_frames"] ?? "0";
            }
            // Throws if the count is not a plain integer.
            info.durationInFrames = int.Parse(nbFrames, CultureInfo.InvariantCulture);
            info.nbOfAudioTracks = streams.Count(s => (string)s["codec_type"] == "audio");
            string fieldOrder = (string)video["field_order"] ?? "";
            // Only the four field-order codes count as interlaced; "progressive", "unknown" or a
            // missing value give false.
            info.isInterlaced = fieldOrder == "tt" || fieldOrder == "bb" || fieldOrder == "tb" || fieldOrder == "bt";

            _logger.LogMessage(LoggerMod.Level.Info, $"source {file}: {info.frameRate} fps, {info.durationSec} s, {info.durationInFrames} frames, {info.nbOfAudioTracks} audio tracks, interlaced: {info.isInterlaced}");
        }

        private JObject RunFFProbe(string ffprobePath, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(ffprobePath, "-v error -print_format json " + args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using Process process = Process.Start(psi);
            // Stderr is read asynchronously while stdout is read to the end, so neither pipe can
            // fill up and stall ffprobe.
            var stdErrTask = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (_extraLogging) _logger.LogMessage(LoggerMod.Level.Detail, "ffprobe " + psi.Arguments + ": " + output);
            if (process.ExitCode != 0)
            {
                // Includes ffprobe's stderr, which "-v error" limits to error messages.
                throw new Exception("ffprobe failed on " + psi.Arguments + ": " + stdErrTask.Result.Trim());
            }
            // Throws if stdout is not a JSON object.
            return JObject.Parse(output);
        }
    }
}
