/*
 * Reads the reduction in seconds, source and output filenames and codecs from the task JSON, then
 * hands them with the shared reporters to TaskRunTimeReduction and returns its result code; no
 * transforms are passed.
 */
using dbmng;
using dbMngLib;
using Newtonsoft.Json.Linq;
using taskLib;

namespace DoTaskFromID
{
    public class RunTaskTimeReduction
    {
        LoggerMod? _logger;
        Reporters? _reporter;

        public RunTaskTimeReduction()
        {
        }

        public async Task<int> RunTask(string taskID, string taskJson, LoggerMod logger, Reporters reporter)
        {
            _logger = logger;
            _reporter = reporter;

            JObject root = JObject.Parse(taskJson);

            // The cast to double throws if timeReductionSec is missing, and the exception reaches
            // Main's catch block (exit code 1).
            double reductionSecs = (double)root["timeReductionSec"];
            string sourceFilename = (string)root["sourceFilename"];
            string outputFilename = (string)root["outputFilename"];

            // Transformations
            string[] transforms = new string[0];

            // Output options
            TaskRunTimeReductionOptions taskRunTimeReductionOptions = new();
            // Errors while reading the codec fields are swallowed, leaving the values the options
            // object was constructed with.
            try
            {
                taskRunTimeReductionOptions.videoCodec = (string)root["videoCodec"];
                taskRunTimeReductionOptions.audioCodec = (string)root["audioCodec"];
            }
            catch (Exception)
            {
            }
            // Only an explicitly empty string is replaced by a default; a missing field gives null
            // and is passed on unchanged.
            if (taskRunTimeReductionOptions.videoCodec == "")
                taskRunTimeReductionOptions.videoCodec = "ProRes";
            if (taskRunTimeReductionOptions.audioCodec == "")
                taskRunTimeReductionOptions.audioCodec = "AAC";

            TaskRunTimeReduction taskRunner = new(_reporter);
            return await taskRunner.RunTask(sourceFilename, outputFilename, reductionSecs, taskRunTimeReductionOptions, transforms, logger);
        }
    }
}
