/*
 * Provides a canned, in-memory ITaskManagement: polling for queued tasks returns a scripted
 * sequence of IDs, every other status query returns an empty list, and each setter, post-task and
 * delete method does nothing. Successive GetQueuedTasksIDs calls share one counter, so the first
 * call yields two IDs, the second one, the third two more, and later calls return an empty list
 * until the counter wraps. The remaining getters return fixed values: two task slots, a progress
 * time five minutes in the past, process ID zero and a fixed application path.
 */
using dbmng;
using System;
using System.Collections.Generic;
using StartTasks;

namespace qTaskRun
{
    // For testing
    public class TaskManagementMock : ITaskManagement
    {
        private int _queuedCallCount = 0; // counts the GetQueuedTasksIDs calls

        /// <summary>
        /// Call number k sees the counter at k-1, so only calls 1 to 3 return IDs. After the 101st
        /// call the counter reaches 101 and is reset to 0, so call 102 returns the first pair again
        /// and the script repeats.
        /// </summary>
        public List<string> GetQueuedTasksIDs(LoggerMod logger) {
            List<string> ids = new List<string>();
            if(_queuedCallCount == 0)
            {
                ids.Add("111-22");
                ids.Add("22-333");
            }
            if(_queuedCallCount == 1)
            {
                ids.Add("justfail");
            }
            if(_queuedCallCount == 2)
            {
                ids.Add("133-22");
                ids.Add("232-353");
            }
            _queuedCallCount++;
            if(_queuedCallCount > 100)
            {
                _queuedCallCount = 0;
            }
            return ids;
        }
        public List<string> GetCancellingTasksIDs(LoggerMod logger)
        {
            return new List<string>();
        }
        public List<string> GetDeletingTasksIDs(LoggerMod logger)
        {
            return new List<string>();
        }

        public List<string> GetRunningTasksIDs(LoggerMod logger)
        {
            return new List<string>();
        }

        public List<string> GetTaskErrorTasksIDs(LoggerMod logger)
        {
            return new List<string>();
        }

        public List<string> GetTaskDoneTasksIDs(LoggerMod logger)
        {
            return new List<string>();
        }

        public void RunOnErrorPostTask(string taskID, LoggerMod logger)
        {
        }

        public void RunOnDonePostTask(string taskID, LoggerMod logger)
        {
        }
        /// <summary>
        /// Computed from the local clock on each call, so the reported update is always about five
        /// minutes old, whenever it is asked for.
        /// </summary>
        public DateTime GetLastProgressUpdateTime(string taskID, LoggerMod logger)
        {
            return DateTime.Now.AddMinutes(-5);
        }
        public void SetTaskError(string taskID, string error, LoggerMod logger)
        {
        }


        public int GetProcessID(string taskID, LoggerMod logger)
        {
            return 0;
        }

        public void SetTaskStatus(string taskID, string status, LoggerMod logger)
        {
        }

        /// <summary>
        /// Two slots here, while the first queued batch also holds two IDs.
        /// </summary>
        public int GetNbOfTaskSlots(LoggerMod logger)
        {
            return 2;
        }
        public void SetTaskAsStarting(string taskID, LoggerMod logger)
        {
        }

        public void WriteProcessID(int processID, string taskID, LoggerMod logger)
        {
        }

        public void SetLastProgressUpdateTime(string taskID, DateTime dt, LoggerMod logger)
        {
        }

        public string GetAppToStartBasename()
        {
            return "OtherAppToStart.dll";
        }

        /// <summary>
        /// Unlike the REST version, this is a fixed absolute path rather than one built from the
        /// base name and the running app's folder.
        /// </summary>
        public string GetAppToStart()
        {
            return @"C:\xpe\code\fromff\apps\OtherAppToStart.dll";
        }
        public void DeleteTask(string taskID, LoggerMod logger)
        {                
        }

    }
}
