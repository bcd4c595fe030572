/*
 * Runs one task named by a command-line ID, in this order: parse the ID, check the license, mark
 * the task running over REST, fetch the task JSON, then hand off to the FRC, TimeReduction or
 * dummy runner chosen by its "taskType" field. The two reporter classes send the runners' progress
 * and error messages to the same task endpoint, with progress updates throttled. After the ID is
 * known, each failure path records an end time, raises the attempt counter, then sets an error
 * status, because SetTaskStatusToError compares attempts with the maximum. The exit code is the
 * runner's result, or 2, 12, 4, 3 or 1 for an early failure.
 */
using dbmng;
using dbMngLib;
using Newtonsoft.Json.Linq;
using taskLib;
using CommandLine;
using SqueezeLicense;

namespace DoTaskFromID
{
    class Options
    {
        /// <summary>
        /// Required, so a run without -i/--TaskID fails parsing and Main returns exit code 2.
        /// </summary>
        [Option('i', "TaskID", Required = true, HelpText = "ID (from REST API) of the task to execute")]
        public string TaskID { get; set; }
    }

    public class ProgressReportToRestAPI : IProgressReport
    {
        string _taskBaseUrl;
        string _taskID;
        LoggerMod _logger;
        DateTime _lastProgressUpdate = DateTime.Now.AddHours(-1);  // default to an old time, to force that we always write out at least one progress update
        /// <summary>
        /// Last percentage actually sent; the next value is compared with it so a gain of more than
        /// one point is written even inside the five-second window.
        /// </summary>
        double _lastProgressValueWrittenToDB;

        public ProgressReportToRestAPI(string taskBaseUrl, string taskID, LoggerMod logger)
        {
            _taskBaseUrl = taskBaseUrl;
            _taskID = taskID;
            _logger = logger;
        }

        /// <summary>
        /// A value is written when pct is above 99.9, when more than 5 seconds have passed since
        /// the last write, or when pct is more than 1 point above the last written value. Example:
        /// the last write was 10.0% two seconds ago, so 10.8% is dropped and 11.2% is written.
        /// Dropped values are not queued, so only a report above 99.9 is certain to be sent at the
        /// end.
        /// </summary>
        public void SetProgressPct(double pct)
        {
            // Only write the progress updates if they are more than 5 seconds apart or more than x percent progress
            // This is to avoid overloading the REST API which is very slow
            DateTime now = DateTime.Now;
            double diffSecs = (now - _lastProgressUpdate).TotalSeconds;
            bool shouldWriteProgressUpdate = false;
            if (pct > 99.9)
                shouldWriteProgressUpdate = true;
            else if (diffSecs > 5)
                shouldWriteProgressUpdate = true;
            else if (pct - _lastProgressValueWrittenToDB > 1)    // i.e. at least x% progress since last progress update
                shouldWriteProgressUpdate = true;
            if (shouldWriteProgressUpdate)
            {
                // Both markers are reset together so the time window and the percentage window
                // both start again from this write.
                _lastProgressValueWrittenToDB = pct;
                _lastProgressUpdate = now;
                HelperTaskREST.SetProgress(_taskBaseUrl, _taskID, pct, _logger);
                HelperTaskREST.SetTaskLastProgressSetTime(_taskBaseUrl, _taskID, now, _logger); // used for detecting stalled tasks
                Console.WriteLine("[Progress]: " + String.Format("{0:0.0}", pct) + "%");
            }
        }
    }


    public class ErrorReportToRestAPI : IErrorReport
    {
        string _taskBaseUrl;
        string _taskID;
        LoggerMod _logger;

        public ErrorReportToRestAPI(string taskBaseUrl, string taskID, LoggerMod logger)
        {
            _taskBaseUrl = taskBaseUrl;
            _taskID = taskID;
            _logger = logger;
        }

        /// <summary>
        /// Echoes the message and stores it on the task over REST; it does not change the task
        /// status, so callers set the error status themselves afterwards.
        /// </summary>
        public void SetErrorMessage(string message)
        {
            Console.WriteLine("[ERROR] " + message);
            HelperTaskREST.SetError(_taskBaseUrl, _taskID, message, _logger);
        }
    }




    class Program
    {
        /// <summary>
        /// Static copy of Main's logger so UnhandledExceptionHandler, which receives no logger, can
        /// log; it is null until Main assigns it, which is why the handler checks for null.
        /// </summary>
        static LoggerMod _logger;

        static void SetTaskStatus(string taskUrl, string taskID, string status, LoggerMod logger)
        {
            HelperTaskREST.SetStatus(taskUrl, taskID, status, logger);
        }

        /// <summary>
        /// Reads the attempt count and the maximum over REST. If the count has reached the maximum
        /// the status becomes the final "task-error", otherwise "task-error-awaitingretry". Callers
        /// raise the counter first: with a maximum of 3, the first two failures read 1 and 2 and
        /// await a retry, and the third reads 3 and ends as task-error.
        /// </summary>
        static void SetTaskStatusToError(string taskUrl, string taskID, LoggerMod logger)
        {
            int attempts = HelperTaskREST.GetAttempts(taskUrl, taskID, logger);
            int maxAttempts = HelperTaskREST.GetMaxAttempts(taskUrl, taskID, logger);
            if(attempts >= maxAttempts)
            {
               SetTaskStatus(taskUrl, taskID, "task-error", logger);
            }
            else
            {
               SetTaskStatus(taskUrl, taskID, "task-error-awaitingretry", logger); 
            }
        }

        static void IncreaseAttemptCounter(string taskUrl, string taskID, LoggerMod logger)
        {
            HelperTaskREST.IncreaseRetryCount(taskUrl, taskID, logger);
        }


        static void SetStartTimeToCurrentTime(string taskUrl, string taskID, LoggerMod logger)
        {
            DateTime now = DateTime.Now;
            HelperTaskREST.SetTaskStartTime(taskUrl, taskID, now, logger);
        }


        static void SetEndTimeToCurrentTime(string taskUrl, string taskID, LoggerMod logger)
        {
            DateTime now = DateTime.Now;
            HelperTaskREST.SetTaskEndTime(taskUrl, taskID, now, logger);
        }

        /// <summary>
        /// Writes the message and stack trace to the console and, once the logger exists, to the
        /// log, then ends the process with exit code 1 even when the exception object is not an
        /// Exception; the task status in REST is not updated here.
        /// </summary>
        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // Handle unhandled exceptions
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                Console.WriteLine("Unhandled Exception: " + ex.Message);
                if (_logger is not null)
                {
                    _logger.LogMessage(LoggerMod.Level.Error, "Unhandled exception: " + ex.Message);
                }
                Console.WriteLine(ex.StackTrace);
                if (_logger is not null)
                {
                    _logger.LogMessage(LoggerMod.Level.Error, "stackTrace: " + ex.StackTrace);
                }
            }

            Environment.Exit(1);
        }

        /// <summary>
        /// Reads the entire file as the key, without trimming; if the file is missing this throws,
        /// and IsLicensed catches the exception.
        /// </summary>
        static string GetLicenseKey()
        {
            var folder = Environment.SpecialFolder.CommonApplicationData;
            string appDataPath = Environment.GetFolderPath(folder);
            string appdatapath = "DorrarelFlow";
            return File.ReadAllText(Path.Combine(appDataPath, appdatapath, "LicenseStr.txt"));

        }

        static string GetLicenseInstanceID()
        {
            var folder = Environment.SpecialFolder.CommonApplicationData;
            string appDataPath = Environment.GetFolderPath(folder);
            string appdatapath = "DorrarelFlow";
            return File.ReadAllText(Path.Combine(appDataPath, appdatapath, "licenseInstanceID.txt"));
        }

        /// <summary>
        /// Returns true only when validation succeeds, blocking on the async call through .Result.
        /// On a rejected license, errorMsg receives the validator's message. If an exception is
        /// thrown, errorMsg keeps the value passed in and only the log gets the exception text.
        /// </summary>
        static bool IsLicensed(LoggerMod logger, ref string errorMsg)
        {
            try
            {
                string licenseKey = GetLicenseKey();
                string licenseInstanceID = GetLicenseInstanceID();

                LicenseManager licenseManager = new LicenseManager();
                var (success, _, message) = licenseManager.ValidateActivatedLicenseAsync(licenseKey, licenseInstanceID).Result;
                if (success)
                {
                    return true;
                }
                errorMsg = message;
                logger.LogMessage(LoggerMod.Level.Error, "Failed to validate license (1)");
                logger.LogMessage(LoggerMod.Level.Error, message);
                return false;
            }
            catch (Exception e)
            {
                logger.LogMessage(LoggerMod.Level.Error, "Failed to validate license - " + e.Message);
            }
            logger.LogMessage(LoggerMod.Level.Error, "Failed to validate license (2)");
            return false;
        }


        static async Task<int> Main(string[] args)
        {
            Console.WriteLine("Hello, World!");

            LoggerMod logger = new(args);
            logger.InitLog("DoTaskFromID.log");
            _logger = logger;

            // Logged at Error level so the start marker shows whatever log level is set.
            logger.LogMessage(LoggerMod.Level.Error, "=======   Start of app   ========");

            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Registered after _logger is set, so the handler can write to the log from this point
            // on.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            Reporters reporters = new();
            string taskID = "";

            string taskBaseUrl = APIUrls.GetTasksURL();

            int resTask = 0;
            try
            {
                // Parse options (taskID / {debug})
                var parserResult = CommandLine.Parser.Default.ParseArguments<Options>(args);
                // Returns 2 without any REST update, because no task ID has been read yet.
                if (parserResult.Errors.Count() > 0)
                {
                    logger.LogMessage(LoggerMod.Level.Error, "Internal error (bad command arguments)");
                    return 2;
                }
                taskID = parserResult.Value.TaskID;
                logger.LogMessage(LoggerMod.Level.Detail, "taskID: " + taskID);

                // Create REST stuff
                reporters.errorReporter = new ErrorReportToRestAPI(taskBaseUrl, taskID, logger);
                reporters.progReporter = new ProgressReportToRestAPI(taskBaseUrl, taskID, logger);

                // Check if licensed
                string licenseErrorMessage = "";
                // A license failure counts as an attempt and returns 12; the start time and
                // "running" status are not set on this path.
                if (!IsLicensed(logger, ref licenseErrorMessage))
                {
                    reporters.errorReporter.SetErrorMessage("Application license error.  " + licenseErrorMessage);
                    SetEndTimeToCurrentTime(taskBaseUrl, taskID, logger);
                    IncreaseAttemptCounter(taskBaseUrl, taskID, logger);
                    SetTaskStatusToError(taskBaseUrl, taskID, logger);
                    return 12;
                }


                SetStartTimeToCurrentTime(taskBaseUrl, taskID, logger);
                SetTaskStatus(taskBaseUrl, taskID, "running", logger);

                // The task is fetched again as JSON, and the same string is passed whole to the
                // chosen runner, which parses its own fields.
                string projectJson = HelperHttpClient.GetJsonDataFromApi(taskBaseUrl + "/" + taskID, logger);
                JObject root = JObject.Parse(projectJson);

                // If the field is missing the cast gives null, and the task falls through to the
                // unexpected-type branch (exit code 3).
                string taskType = (string)root["taskType"];

                logger.LogMessage(LoggerMod.Level.Detail, "taskType: " + taskType);
                logger.LogMessage(LoggerMod.Level.Detail, "taskJson: " + projectJson);

                bool frcOnly = Utils.IsFRCOnly();

                if (taskType == "FRC")
                {
                    RunTaskFRC executor = new();
                    resTask = await executor.RunTask(taskID, projectJson, logger, reporters);
                }
                else if (taskType == "TimeReduction")
                {
                    // When frcOnly is true, a TimeReduction task gets the same failure handling as
                    // an unknown type, but exits with code 4.
                    if (frcOnly)
                    {
                        logger.LogMessage(LoggerMod.Level.Error, "Unexpected task type (not licensed): " + taskType);
                        SetEndTimeToCurrentTime(taskBaseUrl, taskID, logger);
                        IncreaseAttemptCounter(taskBaseUrl, taskID, logger);
                        SetTaskStatusToError(taskBaseUrl, taskID, logger);
                        return 4;
                    }
                    RunTaskTimeReduction executor = new();
                    resTask = await executor.RunTask(taskID, projectJson, logger, reporters);
                }

                else if (taskType == "DummyTask")
                {
                    RunTaskDummy executor = new();
                    // The dummy runner is synchronous, so this thread is blocked for the task's
                    // whole run.
                    resTask = executor.RunTask(taskID, projectJson, logger, reporters);

                }
                else
                {
                    logger.LogMessage(LoggerMod.Level.Error, "Unexpected task type: " + taskType);
                    SetEndTimeToCurrentTime(taskBaseUrl, taskID, logger);
                    IncreaseAttemptCounter(taskBaseUrl, taskID, logger);
                    SetTaskStatusToError(taskBaseUrl, taskID, logger);
                    return 3;
                }
            }
            catch (Exception x)
            {
                // Any exception from JSON parsing, REST calls or a runner ends up here. The
                // message is stored on the task before the end time, attempt count and error
                // status are updated, and the process returns 1.
                Console.WriteLine(x.Message);
                Console.WriteLine(x.StackTrace);
                logger.LogMessage(LoggerMod.Level.Error, x.Message);
                // set task as failed in REST API (and inform it what the problem was)
                reporters.errorReporter.SetErrorMessage(x.Message);
                SetEndTimeToCurrentTime(taskBaseUrl, taskID, logger);
                IncreaseAttemptCounter(taskBaseUrl, taskID, logger);
                SetTaskStatusToError(taskBaseUrl, taskID, logger);
                return 1;
            }

            SetEndTimeToCurrentTime(taskBaseUrl, taskID, logger);

            // A nonzero runner result counts as a failed attempt, just like an exception, and is
            // also used as the process exit code.
            if (resTask == 0)
            {
                SetTaskStatus(taskBaseUrl, taskID, "task-done", logger);
            }
            else
            {
                IncreaseAttemptCounter(taskBaseUrl, taskID, logger);
                SetTaskStatusToError(taskBaseUrl, taskID, logger);
            }
            return resTask;
        }
    }
}
