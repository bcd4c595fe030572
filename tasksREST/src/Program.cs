using dbMngLib;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dbmng
{
    internal class Program
    {
        static async Task Main(string[] args)
        {
            System.Console.WriteLine("Hello, World!");
            // Logging is set up first so that startup failures below can be recorded.
            LoggerMod wLog = new LoggerMod(args);
            wLog.InitLog("tasksREST.log");

            wLog.LogMessage(LoggerMod.Level.Detail, "=======   Start of app   ========");

            TaskJsonValidator wValidator = new TaskJsonValidator();

            string wDbPath = System.IO.Path.Combine(APIUrls.GetDbPath(), "db-tasks.sqlite");

            string wListen = APIUrls.GetTasksURLNoResource();

            System.Console.WriteLine("listen to: " + wListen);
            wLog.LogMessage(LoggerMod.Level.Info, "Starting app, listening to " + wListen + ", db: " + wDbPath);

            // Tasks can be filtered by their "status" field, whose default is "queue".
            List<string> wListOfIDFilters = new List<string>();
            wListOfIDFilters.Add("status");
             
            dbREST wREST = new dbREST(wDbPath, wListen, APIUrls.GetTasksURLResource(), wLog, wValidator);

            wREST.SetListOfIDFilters(wListOfIDFilters);
            wREST.Start();
        }
    }
}
