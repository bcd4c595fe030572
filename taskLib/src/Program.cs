/*
 * Runs one video job whose settings all come from environment variables, and returns 0 or the
 * runner's result on success and 1 on failure. Main sets up container logging and a handler for
 * unhandled exceptions, checks the license, then reads and checks the task settings. It hands them
 * to SetupAndRunTask, which reads optional flags, builds console reporters and dispatches to
 * TaskRunFRC or TaskRunTimeReduction. ProgressReportToConsole throttles progress output so
 * frequent updates do not flood the console.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using taskLib;
using dbmng;
using SqueezeLicense;
using s3Lib;

[assembly: InternalsVisibleTo("videotask_test")]
namespace taskLib
{
    /// <summary>
    /// Prints a progress value only when it is above 99.9, when more than 5 seconds have passed
    /// since the last printed line, or when it has risen by more than 1 point since the last
    /// printed value.
    /// </summary>
    public class ProgressReportToConsole : dbMngLib.IProgressReport
    {
        LoggerMod _logger;
        double _lastProgressValueWrittenToDB = 0;
        /// <summary>
        /// Starting one hour in the past makes the first call always print, because the gap already
        /// exceeds 5 seconds.
        /// </summary>
        DateTime _lastProgressUpdate = DateTime.Now.AddHours(-1);
        public ProgressReportToConsole(LoggerMod logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// Example: 40.0 was printed at time t. A call 2 seconds later with 40.8 is dropped, since
        /// the gap is 2s and the rise is 0.8. A call with 41.2 is printed, since it rose by 1.2. A
        /// falling value can only print through the time or 99.9 test.
        /// </summary>
        public void SetProgressPct(double pct)
        {
            DateTime now = DateTime.Now;
            var diffSecs = (now - _lastProgressUpdate).TotalSeconds;

            bool writePct = false;
            // Values above 99.9 skip the throttle, so completion shows even right after another
            // line.
            if (pct > 99.9)
            {
                writePct = true;
            }
            else if (diffSecs > 5)
            {
                writePct = true;
            }
            else if (pct - _lastProgressValueWrittenToDB > 1)
            {
                writePct = true;
            }
            if (writePct)
            {
                // Value and time are reset together, so both tests measure from the last printed
                // line, not the last call.
                _lastProgressValueWrittenToDB = pct;
                _lastProgressUpdate = now;
                Console.WriteLine("[Progress]: " + pct.ToString("0.0") + "%");
            }
        }
    }
    /// <summary>
    /// Writes each reported error to standard output with an [ERROR] prefix.
    /// </summary>
    public class ErrorReportToConsole : dbMngLib.IErrorReport
    {
        LoggerMod _logger;
        public ErrorReportToConsole(LoggerMod logger)
        {
            _logger = logger;
        }

        public void SetErrorMessage(string message)
        {
            Console.WriteLine("[ERROR] " + message);
        }
    }
    public class DockerProgram
    {
        /// <summary>
        /// Static so the static exception handler can reach the log that Main sets up. It stays
        /// null until Main assigns it, hence the null checks below.
        /// </summary>
        static LoggerMod? _logger;
        /// <summary>
        /// Writes the message and stack trace to the console and, once the logger exists, to the
        /// log. It then ends the process with code 1, even when the exception object is not an
        /// Exception.
        /// </summary>
        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception? exception = e.ExceptionObject as Exception;
            if (exception != null)
            {
                Console.WriteLine("Unhandled Exception: " + exception.Message);
                if (_logger != null)
                {
                    _logger.LogMessage(LoggerMod.Level.Error, "Unhandled exception: " + exception.Message);
                }
                Console.WriteLine(exception.StackTrace);
                if (_logger != null)
                {
                    _logger.LogMessage(LoggerMod.Level.Error, "stackTrace: " + exception.StackTrace);
                }
            }
            Environment.Exit(1); // Exit with an error code
        }
        /// <summary>
        /// Returns 0 for DummyTask and the runner's own result for FRC and TimeReduction. It
        /// returns 1 for an unparsable numeric variable, a disallowed or unknown task type, or any
        /// exception thrown while building or awaiting the runner.
        /// </summary>
        static async Task<int> SetupAndRunTask(LoggerMod logger,
                        bool frcOnly,
                        string taskType,
                        string sourceFilename,
                        string outputFilename,
                        string videoCodec,
                        string audioCodec,
                        string awsAccessKey,
                        string awsSecretKey,
                        string awsRegion)
      {
            dbMngLib.Reporters reporters = new dbMngLib.Reporters();
            reporters.errorReporter = new ErrorReportToConsole(logger);
            reporters.progReporter = new ProgressReportToConsole(logger);

            // Each flag is switched only by the exact string "1". Any other value, such as "true",
            // or an unset variable keeps the default: delete temp files, no extra logging, no
            // frame info.
            bool deleteTempFiles = true;
            bool extraLogging = false;
            bool printInfoOnFrames = false;
            string keepTempFiles = Environment.GetEnvironmentVariable("KEEP_TEMP_FILES") ?? "";
            if (keepTempFiles == "1")
            {
                deleteTempFiles = false;
            }
            string enableExtraLogging = Environment.GetEnvironmentVariable("ADD_EXTRA_LOGGING") ?? "";
            if (enableExtraLogging == "1")
            {
                extraLogging = true;
            }
            string printInfoOnFramesTemp = Environment.GetEnvironmentVariable("PRINT_INFO_ON_FRAMES") ?? "";
            if (printInfoOnFramesTemp == "1")
            {
                printInfoOnFrames = true;
            }

            logger.LogMessage(LoggerMod.Level.Info, "task setup/start");
            try
            { 
            // Task types are matched as exact, case-sensitive strings.
            if (taskType == "FRC")
            {
                logger.LogMessage(LoggerMod.Level.Info, "task setup/frc");
                string strOutputFrameRate = Environment.GetEnvironmentVariable("OUTPUT_FRAME_RATE") ?? "";
                double outputFrameRate;
                // An unset variable becomes "", which fails to parse, so the task returns 1 before
                // any runner is created. A value such as "59.94" parses using the current
                // culture's number format.
                if (!double.TryParse(strOutputFrameRate, out outputFrameRate))
                {
                    logger.LogMessage(LoggerMod.Level.Error, "missing OUTPUT_FRAME_RATE environment variable");
                    return 1;
                }
                string[] flags = { };
                TaskRunFRCOptions taskOptions = new TaskRunFRCOptions();
                taskOptions.videoCodec = videoCodec;
                taskOptions.audioCodec = audioCodec;
                    logger.LogMessage(LoggerMod.Level.Info, "task setup/done");
                TaskRunFRC taskRunner = new TaskRunFRC(reporters);
                // All setters run before RunTask so the runner is fully configured when the job
                // starts.
                if (extraLogging) { taskRunner.SetExtraLogging(); }
                if (printInfoOnFrames) { taskRunner.PrintInfoOnFrames(); }
                taskRunner.SetDeleteTempFiles(deleteTempFiles);
                taskRunner.SetAWSInfo(awsAccessKey, awsSecretKey, awsRegion);
                return await taskRunner.RunTask(sourceFilename, outputFilename, outputFrameRate, taskOptions, flags, logger);
            }
            else if (taskType == "TimeReduction")
            {
                    // When frcOnly is set, this task type is rejected before its settings are
                    // read.
                    if (frcOnly)
                    {
                        logger.LogMessage(LoggerMod.Level.Error, "Unlicensed task type (AdMax)");
                        return 1;
                    }
                    logger.LogMessage(LoggerMod.Level.Info, "task setup/AdMax");
                // Parsed the same way as OUTPUT_FRAME_RATE; an unset or non-numeric value returns
                // 1.
                string strTimeReductionSec = Environment.GetEnvironmentVariable("TIME_REDUCTION_SEC") ?? "";
                double timeReductionSec;
                if (!double.TryParse(strTimeReductionSec, out timeReductionSec))
                {
                    logger.LogMessage(LoggerMod.Level.Error, "missing TIME_REDUCTION_SEC environment variable");
                    return 1;
                }
                string[] flags = { };
                TaskRunTimeReductionOptions taskOptions = new TaskRunTimeReductionOptions();
                taskOptions.videoCodec = videoCodec;
                taskOptions.audioCodec = audioCodec;
                logger.LogMessage(LoggerMod.Level.Info, "task setup/done");
                TaskRunTimeReduction taskRunner = new TaskRunTimeReduction(reporters);
                if (extraLogging) { taskRunner.SetExtraLogging(); }
                if (printInfoOnFrames) { taskRunner.PrintInfoOnFrames(); }
                taskRunner.SetDeleteTempFiles(deleteTempFiles);
                taskRunner.SetAWSInfo(awsAccessKey, awsSecretKey, awsRegion);
                return await taskRunner.RunTask(sourceFilename, outputFilename, timeReductionSec, taskOptions, flags, logger);
            }
            else if (taskType == "DummyTask")
            {
                // Logs and succeeds without creating a runner or touching any file.
                logger.LogMessage(LoggerMod.Level.Info, "task setup/dummy");
                return 0;
            }
            else
            {
                    logger.LogMessage(LoggerMod.Level.Error, "Unexpected task type: " + taskType);
                    return 1;
            }
            }
            catch (Exception exc)
            {
                // The exception becomes exit code 1 here instead of reaching the
                // unhandled-exception handler.
                logger.LogMessage(LoggerMod.Level.Error, "Unexpected exception: " + exc.Message);
                logger.LogMessage(LoggerMod.Level.Error, exc.StackTrace);
                return 1;
            }
        }
        /// <summary>
        /// Returns true only when the license manager reports the key valid. On an invalid result
        /// it copies the manager's message (Item3) into errorMsg. A missing key or an exception
        /// leaves errorMsg unchanged. The async check is waited on synchronously through Result.
        /// </summary>
        static bool IsLicensed(LoggerMod logger, ref string errorMsg)
        {
            try
            {
                string licKey = Environment.GetEnvironmentVariable("LICENSE_KEY") ?? "";
                if (licKey == "")
                {
                    logger.LogMessage(LoggerMod.Level.Error, "LICENSE_KEY environment variable not specified");
                    return false;
                }
                LicenseManager lm = new LicenseManager();
                var result = lm.ValidateLicenseWithoutActivationLimitAsync(licKey).Result;
                var isValid = result.Item1;
                var msg = result.Item3;
                if (isValid)
                {
                    return true;
                }
                else
                {
                    errorMsg = msg;
                    logger.LogMessage(LoggerMod.Level.Error, "Failed to validate license (1)");
                    logger.LogMessage(LoggerMod.Level.Error, msg);
                    return false;
                }
            }
            catch (Exception exc)
            {
                // After a caught exception, control falls through to the final log line and
                // returns false.
                logger.LogMessage(LoggerMod.Level.Error, "Failed to validate license - " + exc.Message);
            }
            logger.LogMessage(LoggerMod.Level.Error, "Failed to validate license (2)");
            return false;
        }

        /// <summary>
        /// Downloads one fixed S3 object to a local path with a console progress reporter, and
        /// prints the error message if the download fails. Main does not call it.
        /// </summary>
        static async Task S3Test(LoggerMod logger)
        {
            s3Utils su = new s3Utils();

            ProgressReportToConsole prog = new ProgressReportToConsole(logger);
            var dw = await su.DownloadFileAsync("sample-test-bucket",
                                              "AmsterShortStart.mp4",
                                              "C:\\temp\\amm.mp4",
                                               "us-east-2",
                                              "YOUR_AWS_ACCESS_KEY",
                                              "YOUR_AWS_SECRET_KEY",
                                              prog,
                                              5, 10, logger);
            if (!dw.Success)
            {
                Console.WriteLine(dw.ErrorMessage);
            }
        }
        /// <summary>
        /// Logging is set up first so that the exception handler and the license check below can
        /// write to the log file.
        /// </summary>
        public static async Task<int> Main(string[] args, bool frcOnly)
        {
            LoggerMod logger = new LoggerMod(args);
            logger.SetContainerMode();
            logger.InitLog("FromContainer.log");
            _logger = logger;

            logger.LogMessage(LoggerMod.Level.Info, "=======   Start of app   ========");
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Registered before the license check, so failures from then on are logged and end
            // with code 1.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            string resultS = "";
            // A license failure stops the run before any task setting is read.
            if (!IsLicensed(logger, ref resultS))
            {
                logger.LogMessage(LoggerMod.Level.Error, "Application license error.  " + resultS);
                return 1;
            }

            logger.LogMessage(LoggerMod.Level.Info, "config/start");
            string taskType = Environment.GetEnvironmentVariable("TASK_TYPE") ?? "";
            string sourceFilename = Environment.GetEnvironmentVariable("SOURCE_FILENAME") ?? "";
            string outputFilename = Environment.GetEnvironmentVariable("OUTPUT_FILENAME") ?? "";
            // The codec defaults apply only when the variable is unset. A variable set to an empty
            // string stays empty, because ?? replaces only null.
            string videoCodec = Environment.GetEnvironmentVariable("VIDEO_CODEC") ?? "ProRes";
            string audioCodec = Environment.GetEnvironmentVariable("AUDIO_CODEC") ?? "AAC";
            string awsAccessKey = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY") ?? "";
            string awsSecretKey = Environment.GetEnvironmentVariable("AWS_SECRET_KEY") ?? "";
            string awsRegion = Environment.GetEnvironmentVariable("AWS_REGION") ?? "";

            logger.LogMessage(LoggerMod.Level.Info, "config/check");
            if (sourceFilename.StartsWith("s3://") || outputFilename.StartsWith("s3://"))
            {
                if (awsRegion == "")
                {
                    logger.LogMessage(LoggerMod.Level.Error, "AWS_REGION environment variable required, but not set");
                    return 1; //error
                }
                if (awsAccessKey == "")
                {
                    logger.LogMessage(LoggerMod.Level.Error, "AWS_ACCESS_KEY environment variable required, but not set");
                    return 1; //error
                }
                if (awsSecretKey == "")
                {
                    logger.LogMessage(LoggerMod.Level.Error, "AWS_SECRET_KEY environment variable required, but not set");
                    return 1; //error
                }
            }
            // Type, source and output are each required. The first empty one is logged and returns
            // 1.
            if (taskType == "")
            {
                logger.LogMessage(LoggerMod.Level.Error, "TASK_TYPE environment variable not specified");
                return 1; //error
            }
            if (sourceFilename == "")
            {
                logger.LogMessage(LoggerMod.Level.Error, "SOURCE_FILENAME environment variable not specified");
                return 1; //error
            }
            if (outputFilename == "")
            {
                logger.LogMessage(LoggerMod.Level.Error, "OUTPUT_FILENAME environment variable not specified");
                return 1; //error
            }
            logger.LogMessage(LoggerMod.Level.Info, "config/end");
            // The task's exit code is returned unchanged.
            return await SetupAndRunTask(logger, frcOnly, taskType, sourceFilename, outputFilename, videoCodec, audioCodec, awsAccessKey, awsSecretKey, awsRegion);
        }
    }
}
