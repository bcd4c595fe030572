/*
 * Schedules task-runner processes, polling a task store through ITaskManagement about every three
 * seconds. Each round of Main reads the slot count and the number of running DoTaskFromID
 * processes. It then handles cancelling, deleting and stalled tasks, runs post steps for finished
 * tasks, and starts queued tasks into any free slots. The process ID written when a task starts is
 * what the cancel, delete and stall handlers read back to kill its runner, and they write zero
 * once the task is stopped. The static logger is shared with the unhandled-exception handler,
 * which ends the process with code 1.
 */
using dbmng;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace StartTasks
{
    /// <summary>
    /// this is main object interface
    /// </summary>
    public interface ITaskManagement
    {
        /// <summary>
        /// Main drives all task-store access through these members, and TaskManagementREST is the
        /// implementation it creates.
        /// </summary>
        List<string> GetQueuedTasksIDs(LoggerMod logger);
        List<string> GetCancellingTasksIDs(LoggerMod logger);
        List<string> GetDeletingTasksIDs(LoggerMod logger);
        public List<string> GetRunningTasksIDs(LoggerMod logger);
        public List<string> GetTaskErrorTasksIDs(LoggerMod logger);
        public List<string> GetTaskDoneTasksIDs(LoggerMod logger);
        public int GetNbOfTaskSlots(LoggerMod logger);
        public void SetTaskAsStarting(string taskID, LoggerMod logger);
        public void WriteProcessID(int processID,string taskID, LoggerMod logger);
        public void SetTaskStatus(string taskID, string status, LoggerMod logger);
        public void SetTaskError(string taskID, string error, LoggerMod logger);
        public int GetProcessID(string taskID, LoggerMod logger);
        public void RunOnErrorPostTask(string taskID, LoggerMod logger);
        public void RunOnDonePostTask(string taskID, LoggerMod logger);
        public DateTime GetLastProgressUpdateTime(string taskID, LoggerMod logger);
        public void SetLastProgressUpdateTime(string taskID, DateTime dt, LoggerMod logger);
        public string GetAppToStartBasename();
        public string GetAppToStart();
        public void DeleteTask(string taskID, LoggerMod logger);
    }

    internal class Program
    {
        /// <summary>
        /// This stays null until Main assigns it after InitLog, so an exception raised earlier is
        /// printed to the console but not logged.
        /// </summary>
        static LoggerMod _logger = null;
        public static int CountRunningTaskRunnerInstances(string assemblyName)
        {
            // Runners are counted by the fixed process name DoTaskFromID. This includes runners
            // started by other instances or left over from earlier runs.
            Process[] plist = Process.GetProcessesByName("DoTaskFromID");
            return plist.Length;
        }

        // appToStart: content from taskManagement.GetAppToStart
        private static void StartTask(string appToStart, string taskID, ITaskManagement taskManagement, LoggerMod logger)
        {
            logger.LogMessage(LoggerMod.Level.Info, "Start task ID "+taskID);
            Console.WriteLine("start task "+taskID);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = appToStart;
                // The runner receives the task ID after the -i switch. For example, task abc gives
                // the arguments "-i abc".
                psi.Arguments = "-i " + taskID;
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                logger.LogMessage(LoggerMod.Level.Info, "task start args: " + psi.Arguments);

                Process p = new Process();
                p.StartInfo = psi;
                bool ret = p.Start();
                // the runner's output is read as it comes, so a full pipe never blocks it
                p.BeginOutputReadLine();
                logger.LogMessage(LoggerMod.Level.Info, "Proc start ret: " + ret.ToString());
                int pid = 0;
                // Polls for a nonzero process ID up to 100 times, 100 ms apart, which allows about
                // 10 seconds. If the ID is still zero after that, zero is recorded.
                for(int i = 0; i < 100; i++)
                {
                    pid = p.Id;
                    if(pid != 0)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                logger.LogMessage(LoggerMod.Level.Info, "Start task with processID: "+pid.ToString()+ " for task: "+taskID);

                // The process ID is stored first so that the cancel, delete and stall handlers can
                // find the runner. Setting the progress time to now starts the stall clock that
                // HandleStalledJobs checks.
                taskManagement.WriteProcessID(pid, taskID, logger);
                taskManagement.SetTaskAsStarting(taskID, logger);
                taskManagement.SetLastProgressUpdateTime(taskID, DateTime.Now, logger);
            }
            catch(Exception e)
            {
                Console.WriteLine("failed to start app, " + e.Message);
                logger.LogMessage(LoggerMod.Level.Error, "Failed to start app: " + e.Message);
            }
        }

        static private void StartUpToNTasks(int nTasks, ITaskManagement taskManagement, LoggerMod logger)
        {
            List<string> availTasks = taskManagement.GetQueuedTasksIDs(logger);
            int nbToStart = availTasks.Count;
            // Takes at most nTasks IDs, in the order the store returns them. For example, with 5
            // queued tasks and 2 free slots, only the first two are started.
            if(nbToStart > nTasks)
            {
                nbToStart = nTasks;
            }

            for(int i = 0; i < nbToStart; i++)
            {
                StartTask(taskManagement.GetAppToStart(), availTasks[i], taskManagement, logger);
            }
        }

        static private void HandleCancellingJobs(ITaskManagement taskManagement, LoggerMod logger)
        {
            List<string> taskIDs = taskManagement.GetCancellingTasksIDs(logger);
            for(int i = 0; i < taskIDs.Count; i++)
            {
                string taskID = taskIDs[i];
                logger.LogMessage(LoggerMod.Level.Info, "will try to cancel task ID "+taskID);
                int processID = taskManagement.GetProcessID(taskID, logger);
                logger.LogMessage(LoggerMod.Level.Info, "processID "+processID.ToString() + " for task ID "+taskID);

                // A process ID of zero means no runner is recorded, so there is nothing to kill
                // and the status update below still runs.
                if(processID != 0)
                {
                    try
                    {
                        using Process proc = Process.GetProcessById(processID);
                        // GetProcessById throws when no such process exists. That exception is
                        // caught and logged, and the task is still marked as cancelled.
                        if(! proc.HasExited)
                        {
                            logger.LogMessage(LoggerMod.Level.Info, "process has not exited, try to kill it");
                            proc.Kill();
                        }
                    }
                    catch(Exception e)
                    {
                        logger.LogMessage(LoggerMod.Level.Error, "Unable to kill process ID "+processID.ToString()+ " for task "+taskID + " - "+e.Message);
                    }
                }
                // The task is marked as an error with a cancel message, and its process ID is
                // reset to 0 so that later rounds don't try to kill it again.
                taskManagement.SetTaskError(taskID, "Task was cancelled", logger);
                taskManagement.SetTaskStatus(taskID, "task-error", logger);
                taskManagement.WriteProcessID(0, taskID, logger);
            }
        }

        static private void HandleDeletingJobs(ITaskManagement taskManagement, LoggerMod logger)
        {
            List<string> taskIDs = taskManagement.GetDeletingTasksIDs(logger);
            for(int i = 0; i < taskIDs.Count; i++)
            {
                string taskID = taskIDs[i];
                logger.LogMessage(LoggerMod.Level.Info, "will try to delete task ID "+taskID);
                int processID = taskManagement.GetProcessID(taskID, logger);
                logger.LogMessage(LoggerMod.Level.Info, "processID "+processID.ToString() + " for task ID "+taskID);

                // The same kill sequence as cancelling is used. The task is deleted whether or not
                // the kill succeeds.
                if(processID != 0)
                {
                    try
                    {
                        using Process proc = Process.GetProcessById(processID);
                        if(! proc.HasExited)
                        {
                            logger.LogMessage(LoggerMod.Level.Info, "process has not exited, try to kill it");
                            proc.Kill();
                        }
                    }
                    catch(Exception e)
                    {
                        logger.LogMessage(LoggerMod.Level.Error, "Unable to kill process ID " + processID.ToString() + " for task " + taskID + " - " + e.Message);
                    }
                }
                taskManagement.DeleteTask(taskID, logger);
            }
        }


        static private void HandleStalledJobs(ITaskManagement taskManagement, LoggerMod logger)
        {
            // The timeout is fetched from the settings service in every round, so a change takes
            // effect on the next pass.
            int timeoutMinutes = dbMngLib.HelperSettingREST.GetTaskTimeoutMinutes(dbMngLib.APIUrls.GetSettingsURL(), logger);
            // One timestamp is used for all tasks in this pass.
            DateTime now = DateTime.Now;
            List<string> taskIDs = taskManagement.GetRunningTasksIDs(logger);
            for(int i = 0; i < taskIDs.Count; i++)
            {
                string taskID = taskIDs[i];
                DateTime dt = taskManagement.GetLastProgressUpdateTime(taskID, logger);
                TimeSpan ts = (now - dt);
                // The test is strictly greater than the timeout. With a 30-minute timeout, a task
                // last updated 31 minutes ago is killed, but one updated exactly 30 minutes ago is
                // not.
                if (ts.TotalMinutes > timeoutMinutes)
                {
                    // now kill the stalled task
                    logger.LogMessage(LoggerMod.Level.Info, "timeout detected for task " + taskID);
                    int processID = taskManagement.GetProcessID(taskID, logger);
                    if(processID != 0)
                    {
                        try
                        {
                            using Process proc = Process.GetProcessById(processID);
                            if(! proc.HasExited)
                            {
                                proc.Kill();
                            }
                        }
                        catch(Exception e)
                        {
                            logger.LogMessage(LoggerMod.Level.Error, "Unable to kill stalled process ID "+processID.ToString()+ " for task "+taskID + " - "+e.Message);
                        }
                    }
                    // Stalled tasks are closed out the same way as cancelled ones: an error
                    // message, task-error status and a process ID of 0.
                    taskManagement.SetTaskError(taskID, "Task stall detected", logger);
                    taskManagement.SetTaskStatus(taskID, "task-error", logger);
                    taskManagement.WriteProcessID(0, taskID, logger);

                }
            }
        }

        static private void PerformPostTasks(ITaskManagement taskManagement, LoggerMod logger)
        {
            // Error tasks are handled before done tasks. Each task's status is set before its post
            // task runs.
            List<string> errorTaskIDs = taskManagement.GetTaskErrorTasksIDs(logger);
            for(int i = 0; i < errorTaskIDs.Count(); i++)
            {
                string taskID = errorTaskIDs[i];
                taskManagement.SetTaskStatus(taskID, "all-error", logger);
                taskManagement.RunOnErrorPostTask(taskID,logger);
            }
            List<string> doneTaskIDs = taskManagement.GetTaskDoneTasksIDs(logger);
            for(int i = 0; i < doneTaskIDs.Count(); i++)
            {
                string taskID = doneTaskIDs[i];
                taskManagement.SetTaskStatus(taskID, "all-done", logger);
                taskManagement.RunOnDonePostTask(taskID,logger);
            }
        }

        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                Console.WriteLine("Unhandled Exception: " + ex.Message);
                if(_logger != null)
                {
                    _logger.LogMessage(LoggerMod.Level.Error, "Unhandled exception: "+ex.Message);
                }
                Console.WriteLine(ex.StackTrace);
                if(_logger != null)
                {
                    _logger.LogMessage(LoggerMod.Level.Error, "stackTrace: "+ex.StackTrace);
                }
            }
            // Exits with code 1 even when the thrown object is not an Exception.
            Environment.Exit(1);
        }


        static async Task<int> Main(string[] args)
        {
            Console.WriteLine("Hello, World!");
            
            // The handler is registered before the logger exists, which is why it checks _logger
            // for null.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            LoggerMod logger = new LoggerMod(args);
            logger.InitLog("taskRun.log");
            _logger = logger;
           
            logger.LogMessage(LoggerMod.Level.Error, "=======   Start of app   ========");


            int nbLoopDone = 0; 
            ITaskManagement taskManagement = new qTaskRun.TaskManagementREST();
            while (true)
            {
                try
                {
                    // The slot and runner counts are read before the cancel, delete and stall
                    // handlers run. A runner killed in this round is therefore still counted, so
                    // fewer tasks may be started until the next round.
                    int nbSlots = taskManagement.GetNbOfTaskSlots(logger);
                    int nbRunningTaskRunners = CountRunningTaskRunnerInstances(taskManagement.GetAppToStartBasename());
                    HandleCancellingJobs(taskManagement,logger);
                    HandleDeletingJobs(taskManagement,logger);
                    HandleStalledJobs(taskManagement,logger);
                    PerformPostTasks(taskManagement, logger);
                    if (nbRunningTaskRunners < nbSlots)
                    {
                        // For example, 4 slots with 3 running runners leaves room to start at most
                        // 1 queued task.
                        int nbSlotsToStart = nbSlots - nbRunningTaskRunners;
                        StartUpToNTasks(nbSlotsToStart, taskManagement, logger);
                    }


                    // The counter is incremented after the pause, so the check returns 0 at the
                    // end of the 201st round, about ten minutes of pauses plus the work done in
                    // each round.
                    System.Threading.Thread.Sleep(3000);
                    nbLoopDone++;
                    if (nbLoopDone > 200)
                    {
                        Console.WriteLine("end reached, return 0");
                        return 0;
                    }
                }
                catch (Exception e)
                {
                    // The catch is inside the loop, but it returns, so any exception in a round
                    // ends the program with code 1 and no retry.
                    Console.WriteLine(e.Message);
                    logger.LogMessage(LoggerMod.Level.Error, "main exception: " + e.Message);
                    Console.WriteLine(e.StackTrace.ToString());
                    logger.LogMessage(LoggerMod.Level.Error, e.StackTrace);
                    return 1;
                }


            }
        }

    }
}
