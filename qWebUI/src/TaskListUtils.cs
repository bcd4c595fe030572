using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace qWebUI
{
    public class TaskListUtils
    {
        /// <summary>
        /// Example: "C:\in\clip.mp4", "D:\out" and "{basename}_60fps.mp4" give
        /// "D:\out\clip_60fps.mp4". Every "{basename}" is replaced. A scheme without it gives the
        /// same name for every source.
        /// </summary>
        public static string GetOutputFilename(string srcFilename, string outputFolder, string outputFilenameScheme)
        {
            // Extract the base filename without extension from the source filename (srcFilename)
            string baseFileName = Path.GetFileNameWithoutExtension(srcFilename);

            // Apply the output filename scheme to the base filename
            string outputFilename = outputFilenameScheme.Replace("{basename}", baseFileName);

            // Combine the output folder and the generated output filename to create the output file path
            return Path.Combine(outputFolder, outputFilename ?? "");
        }

        /// <summary>
        /// Returns null when the JSON is malformed. JSON null makes taskIds null, so Select throws;
        /// that is caught too and also returns null.
        /// </summary>
        public static List<TaskData> ConvertJsonToTaskData(string jsonString)
        {
            // The json string only contains an array of task ids, no more detail.
            // You will need another fetch to retrieve each task details.
            try
            {
                // Deserialize the JSON string into a list of strings
                List<string> taskIds = JsonConvert.DeserializeObject<List<string>>(jsonString);

                // Create a list of TaskData objects using the deserialized values
                List<TaskData> taskDataList = taskIds.Select(id => new TaskData { Id = id }).ToList();

                return taskDataList;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parsing JSON: " + ex.Message);
                return null;
            }
        }

        public static async Task<ObservableCollection<TaskData>> FetchTaskDataAsync(string apiUrlTasks)
        {
            // Fetch all the task ids in task
            ObservableCollection<TaskData> taskDataList = new ObservableCollection<TaskData>();
            try
            {
                using var httpClient = new HttpClient();
                string jsonString = await httpClient.GetStringAsync(apiUrlTasks);
                // task-id array as is
                List<TaskData> taskDataListFromIds = TaskListUtils.ConvertJsonToTaskData(jsonString);


                // Request the task details for each of the task-ids.
                foreach (TaskData entry in taskDataListFromIds)
                {
                    string apiUrlTask = apiUrlTasks + "/" + entry.Id;
                    string jsonStringTask = await httpClient.GetStringAsync(apiUrlTask);

                    TaskData taskValue = JsonConvert.DeserializeObject<TaskData>(jsonStringTask);
                    // Copy the task-id
                    taskValue.Id = entry.Id;
                    taskDataList.Add(taskValue);
                }
            }
            catch (Exception ex)
            {
                // A partial list is not the current state: the caller keeps what it shows.
                Console.WriteLine("Failed to fetch the tasks: " + ex.Message);
                return null;
            }
            return taskDataList;
        }

        public static string GetTaskDataAsJson(TaskData taskData)
        {
            // Serialize our task object into an string
            string json = JsonConvert.SerializeObject(taskData);
            // But remove the id since it is supplied in the uri 
            JObject jsonObject = JObject.Parse(json);
            // "Id" matches the C# property name as serialized; the URI carries it instead.
            jsonObject.Remove("Id");
            return jsonObject.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Merges in place, matched by Id, so components bound to the collection keep the same
        /// TaskData objects.
        /// </summary>
        public static void UpdateTaskList(ObservableCollection<TaskData> taskList, ObservableCollection<TaskData> updatedTaskList)
        {
            // Update existing entries
            foreach (TaskData updatedTaskData in updatedTaskList)
            {
                TaskData existingTaskData = taskList.FirstOrDefault(f => f.Id == updatedTaskData.Id);
                if (existingTaskData != null)
                {
                    // Update the existing entry with the new data
                    existingTaskData.status = updatedTaskData.status;
                    existingTaskData.error = updatedTaskData.error;
                    existingTaskData.progressPct = updatedTaskData.progressPct;
                    existingTaskData.info = updatedTaskData.info;
                    existingTaskData.attempts = updatedTaskData.attempts;
                    existingTaskData.dtCreation = updatedTaskData.dtCreation;
                    existingTaskData.dtEnd = updatedTaskData.dtEnd;
                    existingTaskData.dtLastProgressSet = updatedTaskData.dtLastProgressSet;
                    existingTaskData.dtStart = updatedTaskData.dtStart;
                    existingTaskData.maxAttempts = updatedTaskData.maxAttempts;
                    existingTaskData.outputFilename = updatedTaskData.outputFilename;
                    existingTaskData.outputFrameRate = updatedTaskData.outputFrameRate;
                    existingTaskData.processID = updatedTaskData.processID;
                    existingTaskData.sourceErrorFolder = updatedTaskData.sourceErrorFolder;
                    existingTaskData.sourceCompletionFolder = updatedTaskData.sourceCompletionFolder;
                    existingTaskData.timeReductionSec = updatedTaskData.timeReductionSec;
                    existingTaskData.sourceFilename = updatedTaskData.sourceFilename;
                    existingTaskData.taskType = updatedTaskData.taskType;
                }
            }

            // Remove entries that no longer exist
            var tasksToRemove = taskList.Where(f => updatedTaskList.All(updatedTask => updatedTask.Id != f.Id)).ToList();
            foreach (var taskToRemove in tasksToRemove)
            {
                taskList.Remove(taskToRemove);
            }

            // Add new entries
            var tasksToAdd = updatedTaskList.Where(updatedTask => taskList.All(f => f.Id != updatedTask.Id));
            foreach (var taskToAdd in tasksToAdd)
            {
                taskList.Add(taskToAdd);
            }
        }
    }
}
