/*
 * Holds one task from the REST API: list responses fill only Id, while detail responses fill the
 * rest through Newtonsoft's name mapping onto these properties. The constructor starts strings
 * empty and dates at DateTime.MinValue, so a new object or a partly filled one has no null
 * strings. The Get methods turn status, progress, task type and attempts into text and colors for
 * display. They read only the current fields, so changing a field is reflected the next time they
 * are called.
 */
using System;
using System.ComponentModel.Design;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace qWebUI
{
    public class TaskData
    {
        /* This class handles both: The TaskListObject and the TaskDetailObject given by the REST API */
        /* When loading the whole list (CTmaster api/task), Id is the only task detail. */
        public string Id { get; set; }
        public string sourceCompletionFolder { get; set; }
        public string sourceErrorFolder { get; set; }
        public string taskType { get; set; }
        public string outputFrameRate { get; set; }
        public string timeReductionSec { get; set; }
        public string info { get; set; }
        public DateTime? dtCreation { get; set; }
        public string sourceFilename { get; set; }
        public string outputFilename { get; set; }
        public string error { get; set; }
        public double progressPct { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Newtonsoft requires this key to be present in the JSON but accepts null; a missing key
        /// makes deserialization throw.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public DateTime? dtStart { get; set; }
        public DateTime? dtEnd { get; set; }
        public int maxAttempts { get; set; }
        public int attempts { get; set; }
        public string processID { get; set; }
        public DateTime? dtLastProgressSet { get; set; }

        /// <summary>
        /// Pads values under 10 to two integer digits so the text keeps the same width, e.g. 7.4
        /// gives "07.4%" and 42 gives "42.0%".
        /// </summary>
        public string GetProgressAsText()
        {
            // Return the text string for our pbar control
            string progressText = progressPct < 10 ? progressPct.ToString("00.0") : progressPct.ToString("0.0");
            return progressText + "%";
        }

        /// <summary>
        /// A default-constructed task has dtStart set to MinValue, not null, which GetETA treats as
        /// a start time.
        /// </summary>
        public TaskData()
        {
            sourceCompletionFolder = string.Empty;
            sourceErrorFolder = string.Empty;
            taskType = string.Empty;
            outputFrameRate = string.Empty;
            timeReductionSec = string.Empty;
            info = string.Empty;
            dtCreation = DateTime.MinValue;
            sourceFilename = string.Empty;
            outputFilename = string.Empty;
            error = string.Empty;
            progressPct = 0;
            status = string.Empty;
            dtStart = DateTime.MinValue;
            dtEnd = DateTime.MinValue;
            maxAttempts = 0;
            attempts = 0;
            processID = string.Empty;
            dtLastProgressSet = DateTime.MinValue;
        }
        /// <summary>
        /// "task-" statuses get an asterisk and "all-" ones do not; any status not listed,
        /// including empty, is returned unchanged.
        /// </summary>
        private string GetNiceStatusInternal()
        {
            if (status == "task-done")
            {
                return "done*";
            }
            else if (status == "all-done")
            {
                return "done";
            }
            else if (status == "task-error")
            {
                return "error*";
            }
            else if (status == "all-error")
            {
                return "error";
            }
            else if (status == "task-error-awaitingretry")
            {
                return "error...";
            }
            else
            {
                return status;
            }
        }

        public string GetNiceStatus()
        {
            return GetNiceStatusInternal();
        }

        /// <summary>
        /// Done states are green and every error state is red, awaiting retry included; running and
        /// starting are dodgerblue, and queue or any other value is gray.
        /// </summary>
        public string GetStatusColor()
        {
            if (status == "task-done")
            {
                return "green";
            }
            else if (status == "all-done")
            {
                return "green";
            }
            else if (status == "task-error")
            {
                return "red";
            }
            else if (status == "all-error")
            {
                return "red";
            }
            else if (status == "task-error-awaitingretry")
            {
                return "red";
            }
            else if (status == "running")
            {
                return "dodgerblue";
            }
            else if (status == "queue")
            {
                return "gray";
            }
            else if (status == "starting")
            {
                return "dodgerblue";
            }
            return "gray";
        }

        /// <summary>
        /// Takes progressPct as a 0–100 percentage and projects total time linearly from elapsed
        /// time. Example: running 5 minutes at 25% gives 300 s / 25 * 100 = 1200 s in total, so 900
        /// s remain and the text is "~15 min". Below 0.5% it returns "..." so a tiny divisor does
        /// not produce a wild estimate.
        /// </summary>
        public string GetETA()
        {
            // Get ETA estimate
            // "" = dont show, "..." = still calculating/not enough information, "~x" = Estimated x minutes
            if (status != "running")
            {
                return "";
            }
            if (dtStart == null)
            {
                return "...";
            }
            if (progressPct < 0.5f)
            {
                return "...";
            }
            DateTime now = DateTime.Now;
            // Calculate the time span between the current progress and the current time
            TimeSpan timeSpan = now - (DateTime)dtStart;

            // Calculate the extrapolated duration
            TimeSpan extrapolatedDuration = TimeSpan.FromMilliseconds(timeSpan.TotalMilliseconds / progressPct * 100);
            TimeSpan remainingTime = extrapolatedDuration - timeSpan;

            if (remainingTime.TotalSeconds < 15)
            {
                return "<15s";
            }
            if (remainingTime.TotalSeconds < 30)
            {
                return "<30s";
            }
            if (remainingTime.TotalMinutes < 1)
            {
                return "<1m";
            }
            // Minutes are truncated, so 14.9 remaining minutes shows "~14 min".
            return "~" + ((int)remainingTime.TotalMinutes).ToString() + " min";
        }

        public string GetTaskDetailsShort()
        {
            if (taskType == "FRC")
            {
                return "Convert to " + outputFrameRate + "fps";
            }
            if (taskType == "DummyTask")
            {
                return "...";
            }
            if (taskType == "TimeReduction")
            {
                return "Shorten by " + timeReductionSec + "sec";
            }
            return "";
        }

        /// <summary>
        /// Known types show a display label, with TimeReduction shown as AdMax; any other type
        /// shows "Other".
        /// </summary>
        public string GetDetailRow1()
        {
            string s = "Source: " + sourceFilename +".  Task Type: ";
            if (taskType == "FRC")
            {
                s += "FRC";
            }
            else if (taskType == "DummyTask")
            {
                s += "Dummy";
            }
            else if (taskType == "TimeReduction")
            {
                s += "AdMax";
            }
            else
            {
                s += "Other";
            }
            return s;
        }

        public string GetDetailRow2()
        {
            // Shows the attempt in progress as attempts + 1, capped at maxAttempts: attempts 0 and
            // max 3 give "1/3", and attempts 3 and max 3 give "3/3".
            int displayAttempt = attempts + 1;
            if (displayAttempt > maxAttempts)
            {
                displayAttempt = maxAttempts;
            }
            string s = "Current attempt: ";
            s += displayAttempt.ToString();
            s += "/";
            s += maxAttempts.ToString();
            return s;
        }

        public string GetDetailRow3()
        {
            // Error line or ""
            if (error == "")
            {
                return "";
            }
            return "Error: " + error;
        }
    }
}
