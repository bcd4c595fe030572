/*
 * Reads the output frame rate, source and output filenames and codecs from the task JSON, then
 * hands them with the shared reporters to TaskRunFRC and returns its result code; no transforms
 * are passed.
 */
using dbmng;
using dbMngLib;
using Newtonsoft.Json.Linq;
using taskLib;

namespace DoTaskFromID
{
    public class RunTaskFRC
    {
        LoggerMod _logger;
        Reporters _reporter;

        public RunTaskFRC()
        {
        }

        public async Task<int> RunTask(string taskID, string taskJson, LoggerMod logger, Reporters reporter)
        {
            _logger = logger;
            _reporter = reporter;

            JObject root = JObject.Parse(taskJson);

            // The cast to double throws if the field is missing, and the exception reaches Main's
            // catch block (exit code 1).
            double outputFrameRate = (double)root["outputFrameRate"];
            string sourceFilename = (string)root["sourceFilename"];
            string outputFilename = (string)root["outputFilename"];

            // Transformations
            string[] transforms = new string[0];

            // Output options
            TaskRunFRCOptions taskRunFRCOptions = new();
            // Any error while reading the codec fields is swallowed, leaving the values
            // TaskRunFRCOptions was constructed with.
            try
            {
                taskRunFRCOptions.videoCodec = (string)root["videoCodec"];
                taskRunFRCOptions.audioCodec = (string)root["audioCodec"];
            }
            catch (Exception)
            {
            }
            // A missing field gives null rather than "", so only an explicitly empty string is
            // replaced by ProRes or AAC.
            if (taskRunFRCOptions.videoCodec == "")
                taskRunFRCOptions.videoCodec = "ProRes";
            if (taskRunFRCOptions.audioCodec == "")
                taskRunFRCOptions.audioCodec = "AAC";

            TaskRunFRC taskRunner = new(_reporter);
            return await taskRunner.RunTask(sourceFilename, outputFilename, outputFrameRate, taskRunFRCOptions, transforms, logger);
        }
    }
}
