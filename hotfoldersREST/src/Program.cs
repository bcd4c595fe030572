using dbMngLib;

namespace dbmng;

class Program
{
    /// <summary>
    /// Builds the logger, validator and database path, then hands them to the REST server.
    /// </summary>
    static async Task Main(string[] args)
    {
        Console.WriteLine("Hello, World!");
        LoggerMod logger = new(args);
        logger.InitLog("hotfoldersREST.log");
        logger.LogMessage(LoggerMod.Level.Error, "=======   Start of app   ========");
        HotFolderJsonValidator validator = new();
        // Adjust the path to where you want to store the database
        string dbPath = Path.Combine(APIUrls.GetDbPath(), "db-hotfolders.sqlite");
        // Adjust the URL to where you want to listen for HTTP requests
        string webappURL = APIUrls.GetHotfolderURLNoResource();
        Console.WriteLine("listen to: " + webappURL);
        logger.LogMessage(LoggerMod.Level.Info, "Starting app, listening to " + webappURL + ", db: " + dbPath);

        // The validator is shared by the server to check every submitted definition before it is
        // stored.
        dbREST server = new(dbPath, webappURL, APIUrls.GetHotfolderResource(), logger, validator);
        server.Start();
    }
}
