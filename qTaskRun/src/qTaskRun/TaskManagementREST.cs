/*
 * Implements ITaskManagement by forwarding each call to dbMngLib REST helpers, passing the tasks
 * or settings base URL together with the caller's logger. Status queries return lists of task IDs,
 * and the setters write a task's status, error text, process ID or last progress time. The
 * post-task methods make two lookups, the task's source file and a target folder, and then hand
 * both to FileMover. The executable to start is resolved in the running application's base
 * directory, with a name that depends on the operating system.
 */
using dbmng;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using StartTasks;

namespace qTaskRun
{
    // ITaskManagement that operate on tasks using REST API
    public class TaskManagementREST : ITaskManagement
    {

        /// <summary>
        /// Field initializers run once, when the instance is constructed, so every call on this
        /// instance uses the URLs read at that moment.
        /// </summary>
        private string _tasksBaseUrl = dbMngLib.APIUrls.GetTasksURL();
        private string _settingsBaseUrl = dbMngLib.APIUrls.GetSettingsURL();


        /// <summary>
        /// Queued tasks are fetched through the helper named GetTasksToStart.
        /// </summary>
        public List<string> GetQueuedTasksIDs(LoggerMod logger)
        {
            return dbMngLib.HelperTaskREST.GetTasksToStart(_tasksBaseUrl, logger);
        }

        public List<string> GetCancellingTasksIDs(LoggerMod logger)
        {
            return dbMngLib.HelperTaskREST.GetTasksCancellingStatus(_tasksBaseUrl, logger);
        }
        public List<string> GetDeletingTasksIDs(LoggerMod logger)
        {
            return dbMngLib.HelperTaskREST.GetTasksDeletingStatus(_tasksBaseUrl, logger);
        }

        public List<string> GetRunningTasksIDs(LoggerMod logger)
        {
            return dbMngLib.HelperTaskREST.GetTasksRunningStatus(_tasksBaseUrl, logger);
        }

        public List<string> GetTaskErrorTasksIDs(LoggerMod logger)
        {
            return dbMngLib.HelperTaskREST.GetTasks_TaskErrorStatus(_tasksBaseUrl, logger);
        }

        public List<string> GetTaskDoneTasksIDs(LoggerMod logger)
        {
            return dbMngLib.HelperTaskREST.GetTasks_TaskDoneStatus(_tasksBaseUrl, logger);
        }


        public DateTime GetLastProgressUpdateTime(string taskID, LoggerMod logger)
        {
            return dbMngLib.HelperTaskREST.GetLastProgressUpdateTime(_tasksBaseUrl, taskID, logger);
        }

        public int GetNbOfTaskSlots(LoggerMod logger)
        {
            return dbMngLib.HelperSettingREST.GetTaskSlots(_settingsBaseUrl, logger);
        }
        /// <summary>
        /// Equivalent to SetTaskStatus with the literal status "starting".
        /// </summary>
        public void SetTaskAsStarting(string taskID, LoggerMod logger)
        {
            dbMngLib.HelperTaskREST.SetStatus(_tasksBaseUrl, taskID, "starting", logger);
        }

        public void SetTaskError(string taskID, string error, LoggerMod logger)
        {
            dbMngLib.HelperTaskREST.SetError(_tasksBaseUrl, taskID, error, logger);
        }
        public void SetLastProgressUpdateTime(string taskID,  DateTime dt, LoggerMod logger)
        {
            dbMngLib.HelperTaskREST.SetTaskLastProgressSetTime(_tasksBaseUrl, taskID, dt, logger);
        }

        public void WriteProcessID(int processID, string taskID, LoggerMod logger)
        {
            // The ID is sent as text, so 4312 becomes "4312".
            dbMngLib.HelperTaskREST.SetProcessID(_tasksBaseUrl, taskID, processID.ToString(), logger);
        }
        public int GetProcessID(string taskID, LoggerMod logger)
        {
            return dbMngLib.HelperTaskREST.GetProcessID(_tasksBaseUrl,taskID, logger);
        }
        public void SetTaskStatus(string taskID,string status, LoggerMod logger)
        {
            dbMngLib.HelperTaskREST.SetStatus(_tasksBaseUrl, taskID, status, logger);
        }

        public void RunOnErrorPostTask(string taskID, LoggerMod logger)
        {
            // The error branch uses the source-error folder, while RunOnDonePostTask uses the
            // completion folder. Apart from that folder lookup, the two methods take the same
            // steps.
            string sourceFilename = dbMngLib.HelperTaskREST.GetSourceFilename(_tasksBaseUrl, taskID, logger);
            string targetFolder = dbMngLib.HelperTaskREST.GetSourceErrorFolder(_tasksBaseUrl, taskID, logger);
            dbMngLib.FileMover.MoveOrCopyFile(sourceFilename, targetFolder, true);
        }

        public void RunOnDonePostTask(string taskID, LoggerMod logger)
        {
            string sourceFilename = dbMngLib.HelperTaskREST.GetSourceFilename(_tasksBaseUrl, taskID, logger);
            string targetFolder = dbMngLib.HelperTaskREST.GetSourceCompletionFolder(_tasksBaseUrl, taskID, logger);
            dbMngLib.FileMover.MoveOrCopyFile(sourceFilename, targetFolder, true);
        }


        public string GetAppToStartBasename()
        {
            // Windows needs the .exe suffix, and other systems use the bare name.
            return OperatingSystem.IsWindows() ? "DoTaskFromID.exe" : "DoTaskFromID";
        }

        public string GetAppToStart()
        {
            // For example, on Windows this is the running app's base directory joined with
            // "DoTaskFromID.exe".
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GetAppToStartBasename());
        }

        public void DeleteTask(string taskID, LoggerMod logger)
        {
            dbMngLib.HelperTaskREST.DeleteTask(_tasksBaseUrl, taskID, logger);
        }

    }
}
