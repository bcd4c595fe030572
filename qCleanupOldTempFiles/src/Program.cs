/*
 * Deletes each subfolder of the task-run temp parent folder whose creation time is more than ten
 * days old, logging every deletion and failure. Main creates the shared static logger before
 * registering the unhandled-exception handler, so that handler can write to the log. Each deletion
 * has its own try block, so one failure does not stop the loop.
 */
using dbMngLib;
using dbmng;
using taskLib;

namespace qCleanupOldTempFiles
{
    internal class Program
    {
        static LoggerMod? _logger;

        /// <summary>
        /// When the thrown object is an Exception, its message and stack trace go to both console
        /// and log; the process then exits with code 1 either way.
        /// </summary>
        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception? exception = e.ExceptionObject as Exception;
            if (exception != null)
            {
                Console.WriteLine("Unhandled Exception: " + exception.Message);
                _logger?.LogMessage(LoggerMod.Level.Error, $"Unhandled exception: {exception.Message}");
                Console.WriteLine(exception.StackTrace);
                _logger?.LogMessage(LoggerMod.Level.Error, $"stackTrace: {exception.StackTrace}");
            }
            // Terminate the process
            Environment.Exit(1);
        }

        static async Task Main(string[] args)
        {

            Console.WriteLine("Hello, World!");
            _logger = new LoggerMod(args);
            _logger.InitLog("cleanupOldTempFiles.log");

            // The start marker is logged at Error level.
            _logger.LogMessage(LoggerMod.Level.Error, "=======   Start of app   ========");

            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            TaskRunFRC taskRunFRC = new(new Reporters());
            string? tempParent = TaskUtils.GetTaskRunTempFolderParent();
            _logger.LogMessage(LoggerMod.Level.Info, "parent temp folder: " + tempParent);
            //? iterate over all subfolders in temp and delete them if they are older than 10 days
            string[] subfolders = Directory.GetDirectories(tempParent);
            foreach (string subfolder in subfolders)
            {
                DirectoryInfo info = new DirectoryInfo(subfolder);
                // TimeSpan.Days drops partial days, so a folder 10 days and 23 hours old is kept;
                // deletion starts at 11 whole days.
                if ((DateTime.Now - info.CreationTime).Days > 10)
                {
                    try
                    {
                        // The true argument removes all contents recursively; any exception, such
                        // as from a locked file, is logged below and the next subfolder is tried.
                        Directory.Delete(subfolder, true);
                        Console.WriteLine("Deleted folder: " + subfolder);
                        _logger.LogMessage(LoggerMod.Level.Info, "Deleted folder: " + subfolder);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage(LoggerMod.Level.Error, "Error deleting folder " + subfolder + ": " + ex.Message);
                    }
                }
            }
            // The count includes kept, deleted and failed subfolders alike.
            int itemsCount = subfolders.Count();
            _logger.LogMessage(LoggerMod.Level.Info, $"Inspected {itemsCount} subfolders");
        }
    }
}
