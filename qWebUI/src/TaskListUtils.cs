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
                List<TaskData> taskDataArray;
                taskDataArray = TaskListUtils.ConvertJsonToTaskData(jsonString);


                // Request the task details for each of the task-ids.
                foreach (TaskData entry in taskDataArray)
                {
                    string apiUrl_task = apiUrlTasks + "/" + entry.Id;
                    string jsonStringTask = await httpClient.GetStringAsync(apiUrl_task);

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
            string jsonString = jsonObject.ToString(Newtonsoft.Json.Formatting.None);
            return jsonString;
        }

        /// <summary>
        /// Merges in place, matched by Id, so components bound to the collection keep the same
        /// TaskData objects.
        /// </summary>
        public static void UpdateTaskList(ObservableCollection<TaskData> taskList, ObservableCollection<TaskData> updatedTaskList)
        {
            // Update existing entries
            foreach (TaskData updatedFolderData in updatedTaskList)
            {
                TaskData existingFolderData = taskList.FirstOrDefault(f => f.Id == updatedFolderData.Id);
                if (existingFolderData != null)
                {
                    // Update the existing entry with the new data
                    existingFolderData.status = updatedFolderData.status;
                    existingFolderData.error = updatedFolderData.error;
                    existingFolderData.progressPct = updatedFolderData.progressPct;
                    existingFolderData.info = updatedFolderData.info;
                    existingFolderData.attempts = updatedFolderData.attempts;
                    existingFolderData.dtCreation = updatedFolderData.dtCreation;
                    existingFolderData.dtEnd = updatedFolderData.dtEnd;
                    existingFolderData.dtLastProgressSet = updatedFolderData.dtLastProgressSet;
                    existingFolderData.dtStart = updatedFolderData.dtStart;
                    existingFolderData.maxAttempts = updatedFolderData.maxAttempts;
                    existingFolderData.outputFilename = updatedFolderData.outputFilename;
                    existingFolderData.outputFrameRate = updatedFolderData.outputFrameRate;
                    existingFolderData.processID = updatedFolderData.processID;
                    existingFolderData.sourceErrorFolder = updatedFolderData.sourceErrorFolder;
                    existingFolderData.sourceCompletionFolder = updatedFolderData.sourceCompletionFolder;
                    existingFolderData.timeReductionSec = updatedFolderData.timeReductionSec;
                    existingFolderData.sourceFilename = updatedFolderData.sourceFilename;
                    existingFolderData.taskType = updatedFolderData.taskType;
                }
            }

            // Remove entries that no longer exist
            var foldersToRemove = taskList.Where(f => updatedTaskList.All(updatedFolder => updatedFolder.Id != f.Id)).ToList();
            foreach (var folderToRemove in foldersToRemove)
            {
                taskList.Remove(folderToRemove);
            }

            // Add new entries
            var foldersToAdd = updatedTaskList.Where(updatedFolder => taskList.All(f => f.Id != updatedFolder.Id));
            foreach (var folderToAdd in foldersToAdd)
            {
                taskList.Add(folderToAdd);
            }
        }
    }
}
