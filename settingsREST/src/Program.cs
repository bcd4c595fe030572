/*
 * Starts the settings REST service: it opens the log, builds the SQLite file path and listening
 * URL from APIUrls, then passes them with the logger and a JSON validator to dbREST and starts it.
 */
using dbmng;
using dbMngLib;
using System;
using System.IO;
using System.Threading.Tasks;

namespace dbmng
{
    class Program
    {
        static async Task Main(string[] args)
        {
            Console.WriteLine("Hello, World!");
            LoggerMod logger = new LoggerMod(args);
            logger.InitLog("settingsRest.log");
            logger.LogMessage(LoggerMod.Level.Error, "=======   Start of app   ========");

            var jsonValidator = new SettingsJsonValidator();
            string newDbName = Path.Combine(APIUrls.GetDbPath(), "db-settings.sqlite");
            string url = APIUrls.GetSettingsURLNoResource();
            Console.WriteLine("listen to: "+url);
            logger.LogMessage(LoggerMod.Level.Info, "Starting app, listening to " + url + ", db: " + newDbName);

            // The URL without its resource part and the resource part itself are passed
            // separately.
            dbREST rest = new dbREST(newDbName, url, APIUrls.GetSettingsURLResource(), logger, jsonValidator);
            rest.Start();
        }
    }
}
