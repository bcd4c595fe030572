/*
 * Starts the task REST service. It sets up logging to tasksREST.log, builds the task validator,
 * and works out the SQLite file path and the listening URL from APIUrls. It then passes all of
 * these to dbREST, registers "status" as the only ID filter, and starts it.
 */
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
            LoggerMod logger = new LoggerMod(args);
            logger.InitLog("tasksREST.log");

            logger.LogMessage(LoggerMod.Level.Detail, "=======   Start of app   ========");

            TaskJsonValidator validator = new TaskJsonValidator();

            string dbPath = System.IO.Path.Combine(APIUrls.GetDbPath(), "db-tasks.sqlite");

            string url = APIUrls.GetTasksURLNoResource();

            System.Console.WriteLine("listen to: " + url);
            logger.LogMessage(LoggerMod.Level.Info, "Starting app, listening to " + url + ", db: " + dbPath);

            // The filter list is built and passed to dbREST before Start is called.
            List<string> listOfIDFilters = new List<string>();
            listOfIDFilters.Add("status");
             
            dbREST rest = new dbREST(dbPath, url, APIUrls.GetTasksURLResource(), logger, validator);

            rest.SetListOfIDFilters(listOfIDFilters);
            rest.Start();
        }
    }
}
