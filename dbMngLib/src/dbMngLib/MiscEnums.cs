/*
 * String constants shared across the library. They cover the JSON keys of a task record (folders,
 * filenames, timestamps, progress, attempts, process ID, status and task type), the status values
 * a task moves through, setting names and task type names. HelperTaskREST spells the same keys and
 * status values as literals, so changing a constant here does not change what that class sends or
 * reads.
 */
namespace dbMngLib
{
    public class MiscEnums
    {
        public const string companyName = "CallaRia";
 
         public const string sourceInboxFolder = "sourceInboxFolder";
        public const string sourceProcessingFolder = "sourceProcessingFolder";
        public const string sourceCompletionFolder = "sourceCompletionFolder";
        public const string sourceErrorFolder = "sourceErrorFolder";
        public const string outputFolder = "outputFolder";
 
        public const string info = "info";

        public const string dtCreation = "dtCreation";
        public const string dtStart = "dtStart";
        public const string dtEnd = "dtEnd";

        //Filenames, as opposed to the folder locations above:
        public const string sourceFilename = "sourceFilename";
        public const string outputFilename = "outputFilename";
         public const string outputFrameRate = "outputFrameRate";
        public const string timeReductionSec = "timeReductionSec";  //TimeReductionTask

         public const string error= "error";
        public const string progressPct = "progressPct";
        public const string dtLastProgressSet = "dtLastProgressSet";
        public const string maxAttempts = "maxAttempts";
        public const string attempts = "attempts";
        public const string processID = "processID";

        public const string setting = "setting";

        public const string status = "status";
        /// <summary>
        /// Status values are used both in ?status= query strings and in the status key, so they
        /// must stay identical to the literals in HelperTaskREST's queries, hyphens included.
        /// </summary>
        public const string statusQueue = "queue";
        public const string statusStarting = "starting";
        public const string statusDeleting = "deleting";
        public const string statusRunning= "running";
        public const string statusCancelling = "cancelling";
        public const string statusTaskError = "task-error";

        /// <summary>
        /// GetTasksToStart picks up tasks in this state together with queued tasks.
        /// </summary>
        public const string statusTaskErrorAwaitingRetry = "task-error-awaitingretry";

        public const string statusTaskDone = "task-done";
        public const string statusAllDone = "all-done";
        public const string statusAllError = "all-error";

        /// <summary>
        /// These are the names of setting keys, not the settings' values.
        /// </summary>
        public const string taskSlots = "taskSlots";
        public const string taskTimeoutMinutes = "taskTimeoutMinutes";

        //Task types:
        public const string taskType = "taskType";
        public const string taskTypeFRC = "FRC";
        public const string taskTypeDummy = "DummyTask";
        public const string taskTypeTimeReduction = "TimeReduction";




    }
}
