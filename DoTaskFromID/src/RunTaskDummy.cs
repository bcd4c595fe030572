/*
 * Simulates a task so the status and progress handling can be tested. The sourceFilename field
 * picks the length in one-second steps (12, 24, 60 or 150) or a failure or stall mode, and
 * progress goes through the shared reporters.
 */
using dbmng;
using dbMngLib;
using Newtonsoft.Json.Linq;
using taskLib;

namespace DoTaskFromID
{
    public class RunTaskDummy
    {
        LoggerMod _logger;
        Reporters _reporter;

        public RunTaskDummy()
        {

        }

        public int RunTask(string taskID, string taskJson, LoggerMod logger, Reporters reporter)
        {
            _logger = logger;
            _reporter = reporter;

            JObject root = JObject.Parse(taskJson);

            string sourceFilename = (string)root["sourceFilename"];

            int totalSecs = 12;
            if (sourceFilename == "slow")
                totalSecs = 24;
            if (sourceFilename == "slower")
                totalSecs = 60;
            if (sourceFilename == "slowest")
                totalSecs = 150;

            // Progress is reported before each sleep, so a 12-step run reports 0% up to 91.7% and
            // the call after the loop sends 100%. "shouldFail" runs 12 steps and returns 1 after
            // the tenth sleep (i = 9). "shouldStall" sleeps two hours after the first step without
            // reporting, so the task's last progress time goes stale.
            for (int i = 0; i < totalSecs; i++)
            {
                _reporter.progReporter.SetProgressPct(100.0 * i / totalSecs);
                Thread.Sleep(1000);

                if (sourceFilename == "shouldFail" && i > 8)
                {
                    _reporter.errorReporter.SetErrorMessage("Dummy failure");
                    return 1;
                }
                if (sourceFilename == "shouldStall")
                {
                    Thread.Sleep(1000 * 60 * 120); // two hours!!
                }
            }
            _reporter.progReporter.SetProgressPct(100.0);

            return 0;
        }
    }
}
