/*
 * Starts ffmpeg with stderr redirected and reads that stream in chunks until it ends. The full
 * text is kept for error reports, and it is also split into lines at every '\r' or '\n'. Each line
 * that starts with "frame=" is turned into a share of the expected frame count and reported as a
 * percentage between startPct and endPct. GetExitCode and GetStandardErrorOutput are meaningful
 * only after TranscodeAsync has completed. A cancelled token kills the process, and the
 * cancellation is thrown only after the exit code has been stored.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using dbmng;
using dbMngLib;

namespace mediaLib
{
    /// <summary>
    /// Runs ffmpeg, keeps its stderr and turns its frame counter into progress from startPct to
    /// endPct.
    /// </summary>
    public class FFMpegRunner
    {
        string _ffmpegPath;
        int _nbOfSourceFrames;
        Reporters _reporters;
        double _startPct;
        double _endPct;
        LoggerMod _logger;
        bool _extraLogging;
        /// <summary>
        /// Stays -1 until TranscodeAsync has seen the process exit.
        /// </summary>
        int _exitCode = -1;
        StringBuilder _stdErr = new StringBuilder();

        public FFMpegRunner(string ffmpegPath, int nbOfSourceFrames, Reporters reporters, double startPct, double endPct, LoggerMod logger)
        {
            _ffmpegPath = ffmpegPath;
            _nbOfSourceFrames = nbOfSourceFrames;
            _reporters = reporters;
            _startPct = startPct;
            _endPct = endPct;
            _logger = logger;
        }

        public void SetExtraLogging()
        {
            _extraLogging = true;
        }

        public async Task TranscodeAsync(CancellationToken cancellationToken, string args)
        {
            // -nostdin stops ffmpeg from reading the console for interactive keys, and stdin is
            // not redirected here.
            ProcessStartInfo psi = new ProcessStartInfo(_ffmpegPath, "-nostdin -hide_banner " + args)
            {
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            if (_extraLogging) _logger.LogMessage(LoggerMod.Level.Detail, "ffmpeg " + psi.Arguments);

            using Process process = new Process { StartInfo = psi };
            process.Start();
            // If the process has already exited, Kill throws; that exception is swallowed so
            // cancellation never fails.
            using (cancellationToken.Register(() => { try { process.Kill(); } catch (Exception) { } }))
            {
                // ffmpeg ends its stats lines with '\r', so lines are split on both '\r' and '\n'.
                char[] buffer = new char[4096];
                StringBuilder line = new StringBuilder();
                int nbRead;
                // ReadAsync returns 0 only when ffmpeg closes stderr, which normally happens at
                // exit, so the loop lasts as long as the process.
                while ((nbRead = await process.StandardError.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // The raw text, including the '\r' characters, is kept for
                    // GetStandardErrorOutput.
                    _stdErr.Append(buffer, 0, nbRead);
                    for (int i = 0; i < nbRead; i++)
                    {
                        // A "\r\n" pair produces an empty line between the two characters;
                        // HandleLine drops it.
                        if (buffer[i] == '\r' || buffer[i] == '\n')
                        {
                            HandleLine(line.ToString());
                            line.Clear();
                        }
                        else
                        {
                            line.Append(buffer[i]);
                        }
                    }
                }
                // Flushes the text after the last separator, which would otherwise be lost.
                HandleLine(line.ToString());
                await process.WaitForExitAsync();
            }
            _exitCode = process.ExitCode;
            // Throws only after the exit code is stored, so callers that catch the cancellation
            // can still read it.
            cancellationToken.ThrowIfCancellationRequested();
        }

        private void HandleLine(string line)
        {
            if (line == "") return;
            if (_extraLogging) _logger.LogMessage(LoggerMod.Level.Detail, "ffmpeg: " + line);

            Match match = Regex.Match(line, @"^frame=\s*(\d+)");
            // Lines other than "frame=" stats are only logged; a frame count of zero or less would
            // make the division below meaningless, so progress is skipped.
            if (!match.Success || _nbOfSourceFrames <= 0) return;
            // The ratio is capped at 1 in case ffmpeg outputs more frames than expected; frame 150
            // of 300 with startPct 20 and endPct 60 gives done 0.5 and reports 40.
            double done = Math.Min(1.0, double.Parse(match.Groups[1].Value) / _nbOfSourceFrames);
            _reporters?.progReporter?.SetProgressPct(_startPct + (_endPct - _startPct) * done);
        }

        public int GetExitCode()
        {
            return _exitCode;
        }

        public string GetStandardErrorOutput()
        {
            return _stdErr.ToString();
        }
    }
}
