/*
 * Logs a start marker, hands the cleanup program and then six service programs to a launcher
 * object, and blocks the main thread forever.
 */
using dbmng;
using dbMngLib;

namespace qAppLauncher
{
    /// <summary>
    /// Starts the back-end programs from this folder and restarts any that exit.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            LoggerMod logger = new LoggerMod(args);
            logger.InitLog("appLauncher.log");
            logger.LogMessage(LoggerMod.Level.Error, "=======   Start of app   ========");

            AppStartAndMonitor appStartAndMonitor = new AppStartAndMonitor(logger);
            // Only the cleanup program gets a full path under the base directory; the others are
            // passed as bare file names.
            appStartAndMonitor.JustStartApps(new List<string> { Path.Combine(AppContext.BaseDirectory, "qCleanupOldTempFiles.dll") });
            appStartAndMonitor.StartAndMonitorApps(new List<string> { "tasksREST.dll", "settingsREST.dll", "hotfoldersREST.dll", "qHotFolderRun.dll", "qTaskRun.dll", "qWebUI.dll" });
            // This never returns, which keeps the process alive.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
