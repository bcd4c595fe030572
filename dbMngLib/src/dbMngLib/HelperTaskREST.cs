/*
 * Reads and updates task records on the tasks REST service. Each task is a JSON object at
 * baseUrl/taskID, and lists of task IDs are fetched by adding a status query string to baseUrl.
 * Every setter does a full read-modify-write: it GETs the record, changes one key with a
 * Newtonsoft JObject and sends the whole object back through UpdateJsonDataWithApi. Getters also
 * fetch the whole record to read one key, and the numeric getters turn a missing or unparsable
 * value into 0 and log the error.
 */
using dbmng;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace dbMngLib
{
    public class HelperTaskREST
    {
 
        /// <summary>
        /// Merges queued tasks and tasks awaiting a retry into one list. The queued IDs come first,
        /// followed by the retry IDs in the order the service returned them.
        /// </summary>
        public static List<string> GetTasksToStart(string baseUrl, LoggerMod logger)
        {
            string url = baseUrl +"?status=queue";
            List<string> queuedTasks = HelperHttpClient.GetStringListFromApi(url, logger);

            url = baseUrl + "?status=task-error-awaitingretry";
            List<string> retryTasks = HelperHttpClient.GetStringListFromApi(url, logger);

            queuedTasks.AddRange(retryTasks); // Append lines from the second list to the end of the first list
            return queuedTasks;


        }
        public static List<string> GetTasksCancellingStatus(string baseUrl, LoggerMod logger)
        {
            string url = baseUrl + "?status=cancelling";
            return HelperHttpClient.GetStringListFromApi(url, logger);
        }

        public static List<string> GetTasksDeletingStatus(string baseUrl, LoggerMod logger)
        {
            string url = baseUrl + "?status=deleting";
            return HelperHttpClient.GetStringListFromApi(url, logger);
        }

        public static List<string> GetTasksRunningStatus(string baseUrl, LoggerMod logger)
        {
            string url = baseUrl + "?status=running";
            return HelperHttpClient.GetStringListFromApi(url, logger);
        }

        public static List<string> GetTasks_TaskErrorStatus(string baseUrl, LoggerMod logger)
        {
            string url = baseUrl + "?status=task-error";
            return HelperHttpClient.GetStringListFromApi(url, logger);
        }
        public static List<string> GetTasks_TaskDoneStatus(string baseUrl, LoggerMod logger)
        {
            string url = baseUrl + "?status=task-done";
            return HelperHttpClient.GetStringListFromApi(url, logger);
        }


        public static void IncreaseRetryCount(string baseUrl, string taskID, LoggerMod logger)
        {
            string url = baseUrl + "/" + taskID;
            string jsonString = HelperHttpClient.GetJsonDataFromApi(url, logger);

            // Example: a stored attempts value of 2 becomes "3", and a record with no attempts key
            // gets "1". The count is written back as a JSON string, which GetAttempts converts
            // with Convert.ToInt32.
            JObject jsonObject = JObject.Parse(jsonString);
            JToken valueToken;
            if (jsonObject.TryGetValue("attempts", out valueToken))
            {
                int v = valueToken.Value<int>();

                v++;

                jsonObject["attempts"] = v.ToString(); // Update existing key
            }
            else
            {
                jsonObject.Add("attempts", "1"); // Add new key-value pair
            }

            string updatedJson = jsonObject.ToString();

            HelperHttpClient.UpdateJsonDataWithApi(url, updatedJson, logger);



        }
        public static void SetStatus(string baseUrl, string taskID, string newStatus, LoggerMod logger)
        {
            SetJsonKeyVal(baseUrl, taskID, "status", newStatus, logger);
         }
        public static void SetProcessID(string baseUrl, string taskID, string newProcessID, LoggerMod logger)
        {
            SetJsonKeyVal(baseUrl, taskID, "processID", newProcessID, logger);
        }

        /// <summary>
        /// Times are stored with DateTime.ToString(), which uses the current culture's format.
        /// GetLastProgressUpdateTime parses them back with DateTime.TryParse under the same
        /// culture.
        /// </summary>
        public static void SetTaskStartTime(string baseUrl, string taskID, DateTime dateTime, LoggerMod logger)
        {
            SetJsonKeyVal(baseUrl, taskID, "dtStart", dateTime.ToString(), logger);
        }
        public static void SetTaskEndTime(string baseUrl, string taskID, DateTime dateTime, LoggerMod logger)
        {
            SetJsonKeyVal(baseUrl, taskID, "dtEnd", dateTime.ToString(), logger);
        }
        public static void SetTaskLastProgressSetTime(string baseUrl, string taskID, DateTime dateTime, LoggerMod logger)
        {
            SetJsonKeyVal(baseUrl, taskID, "dtLastProgressSet", dateTime.ToString(), logger);
        }
 
        public static void SetError(string baseUrl, string taskID, string errorMessage, LoggerMod logger)
        {
            SetJsonKeyVal(baseUrl, taskID, "error", errorMessage, logger);
        }

        public static void SetProgress(string baseUrl, string taskID, double progress, LoggerMod logger)
        {
            // Progress is stored as double.ToString() in the current culture, so 42.5 is written
            // as "42.5" or "42,5" depending on the decimal separator.
            SetJsonKeyVal(baseUrl, taskID, "progressPct", progress.ToString(), logger);
        }

        public static DateTime GetLastProgressUpdateTime(string baseUrl, string taskID, LoggerMod logger)
        {
            string timeString = GetJsonValue(baseUrl, taskID, "dtLastProgressSet", logger);
            // A missing, empty or unparsable timestamp yields the current time, so a task whose
            // progress time was never recorded looks freshly updated.
            DateTime ret = DateTime.Now;
            if (!DateTime.TryParse(timeString, out ret))
            {
                // On failure TryParse sets ret to DateTime.MinValue, so the fallback has to be
                // assigned again here.
                ret = DateTime.Now;
            }
            return ret;
        }

        public static string GetSourceFilename(string baseUrl, string taskID, LoggerMod logger)
        {
            return GetJsonValue(baseUrl, taskID, "sourceFilename", logger);
        }
        public static string GetSourceCompletionFolder(string baseUrl, string taskID, LoggerMod logger)
        {
            return GetJsonValue(baseUrl, taskID, "sourceCompletionFolder", logger);
        }
        public static string GetSourceErrorFolder(string baseUrl, string taskID, LoggerMod logger)
        {
            return GetJsonValue(baseUrl, taskID, "sourceErrorFolder", logger);
        }
        /// <summary>
        /// Returns 0 when the processID key is absent or not numeric. For example,
        /// Convert.ToInt32("") throws a FormatException, which is logged.
        /// </summary>
        public static int GetProcessID(string baseUrl, string taskID, LoggerMod logger)
        {
            string processIdStr = GetJsonValue(baseUrl, taskID, "processID", logger);
            try
            {
                return Convert.ToInt32(processIdStr);
            }
            catch (Exception ex)
            {
                logger.LogMessage(LoggerMod.Level.Error, "Could not get process ID.  " + ex.Message);
            }
            return 0;
        }
        /// <summary>
        /// Uses the same 0 fallback as GetProcessID, so a task with no maxAttempts key reads as 0.
        /// </summary>
        public static int GetMaxAttempts(string baseUrl, string taskID, LoggerMod logger)
        {
            string ret = GetJsonValue(baseUrl, taskID, "maxAttempts", logger);
            try
            {
                return Convert.ToInt32(ret);
            }
            catch (Exception ex)
            {
                logger.LogMessage(LoggerMod.Level.Error, "Could not get Max Attempts.  " + ex.Message);
            }
            return 0;
        }
        public static int GetAttempts(string baseUrl, string taskID, LoggerMod logger)
        {
            string ret = GetJsonValue(baseUrl, taskID, "attempts", logger);
            try
            {
                return Convert.ToInt32(ret);
            }
            catch (Exception ex)
            {
                logger.LogMessage(LoggerMod.Level.Error, "Could not get Attempts.  " + ex.Message);
            }
            return 0;
        }


        /// <summary>
        /// Issues an HTTP DELETE on baseUrl/taskID and blocks on .Result. Success and failure are
        /// only logged, so the caller cannot tell from the return whether the task was removed.
        /// </summary>
        public static void DeleteTask(string baseUrl, string taskID, LoggerMod logger)
        {
            string url = baseUrl + "/" + taskID;
            try
            {
                // Create an instance of HttpClient
                using HttpClient httpClient = new HttpClient();

                // Send a DELETE request to the API and wait for the response
                using HttpResponseMessage response = httpClient.DeleteAsync(url).Result;

                if (response.IsSuccessStatusCode)
                {
                    logger.LogMessage(LoggerMod.Level.Info, "Task deleted " + url);
                }
                else
                {
                    logger.LogMessage(LoggerMod.Level.Error, "Failed to delete task " + url);
                    logger.LogMessage(LoggerMod.Level.Error, response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                logger.LogMessage(LoggerMod.Level.Error, "Failed to delete task.  Exception: " + ex.Message);
            }
        }


        /// <summary>
        /// This is the shared read-modify-write behind every Set method: it fetches the whole
        /// record, replaces or adds one key and sends the full JSON back. Because newValue is
        /// always a string, values such as processID and progressPct are stored as JSON strings.
        /// Either branch leaves the key set to newValue.
        /// </summary>
        private static void SetJsonKeyVal(string baseUrl, string taskID, string key, string newValue, LoggerMod logger)
        {
            string url = baseUrl + "/" + taskID;
            string jsonString = HelperHttpClient.GetJsonDataFromApi(url, logger);

            JObject jsonObject = JObject.Parse(jsonString);

            JToken valueToken;
            if (jsonObject.TryGetValue(key, out valueToken))
            {
                jsonObject[key] = newValue; // Update existing key
            }
            else
            {
                jsonObject.Add(key, newValue); // Add new key-value pair
            }

            string updatedJson = jsonObject.ToString();

            HelperHttpClient.UpdateJsonDataWithApi(url, updatedJson, logger);
        }

        /// <summary>
        /// Returns "" when the key is absent. A present value is cast to string, so a JSON number 3
        /// comes back as "3", and a JSON null comes back as null.
        /// </summary>
        private static string GetJsonValue(string baseUrl, string taskID, string key, LoggerMod logger)
        {
            string url = baseUrl + "/" + taskID;
            string jsonString = HelperHttpClient.GetJsonDataFromApi(url, logger);

            JObject jsonObject = JObject.Parse(jsonString);

             JToken valueToken;
            if (jsonObject.TryGetValue(key, out valueToken))
            {
                return (string)jsonObject[key];
            }
            return "";
        }
    }
}
