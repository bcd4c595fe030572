/*
 * Polls a hot-folder configuration API, takes a snapshot of each configured inbox folder's files
 * and their sizes, and compares it with the snapshot from the previous round about 12 seconds
 * earlier. A file whose path and size match in both rounds is treated as finished writing. Each
 * such file is moved into that hot folder's processing folder, and a task JSON built from the hot
 * folder's configuration is posted to the tasks API. If the post fails, the file is moved back
 * into the inbox so a later round picks it up again. The only state carried between rounds is the
 * previous snapshot list, which Main replaces every round.
 */
using System.Net.Http;
using System.Text;
using dbmng;
using dbMngLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace qHotFolderRun
{
    /// <summary>
    /// One file in a snapshot: the full path as Directory.GetFiles returns it, and its length in
    /// bytes.
    /// </summary>
    public class FileAndInfo
    {
        public long FileSize;
        public String Filename = "";
    }

    /// <summary>
    /// One hot folder's state in one polling round; hotFolderJson keeps the raw configuration text
    /// so ProcessNewlyStableFiles can build task JSON from it.
    /// </summary>
    public class SingleFolderContents
    {
        public string inboxFolder = "";
        public string hotFolderJson = "";
        public List<FileAndInfo> files = new List<FileAndInfo>();
    };

    /// <summary>
    /// Two entries are equal only when both path and size match, so a file that grew between rounds
    /// is not counted as common by Intersect.
    /// </summary>
    public class FileAndInfoComparer : IEqualityComparer<FileAndInfo>
    {
        public bool Equals(FileAndInfo x, FileAndInfo y)
        {
            return (x.Filename == y.Filename && x.FileSize == y.FileSize);
        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.
        public int GetHashCode(FileAndInfo obj)
        {
            // Hashing the same two fields as a tuple keeps the hash consistent with Equals.
            return (obj.Filename, obj.FileSize).GetHashCode();
        }
    }

    class Program
    {
        private static LoggerMod? _logger = null;
        /// <summary>
        /// Gets the hot folder names from the hotfolder URL, then fetches each folder's JSON from
        /// that URL plus "/" plus the name. A failure for one folder is logged and that folder is
        /// left out of this round. A failure while fetching the name list is not caught here, so it
        /// reaches Main's catch and ends the run.
        /// </summary>
        static List<SingleFolderContents> GetFoldersAndContents(LoggerMod logger)
        {
            List<SingleFolderContents> listAllFoldersAndContents = new List<SingleFolderContents>();
            string apiUrl = APIUrls.GetHotfolderURL();

            var hotFolderNamesList = HelperHttpClient.GetStringListFromApi(apiUrl, logger);
            foreach (var hotFolderName in hotFolderNamesList)
            {
                try
                {
                    string jsonStr = HelperHttpClient.GetJsonDataFromApi(apiUrl + "/" + hotFolderName, logger);

                    JObject hotFolderObject = JObject.Parse(jsonStr);

                    var folderAndContents = new SingleFolderContents();
                    // The inbox path is the key GetFilesWithStableSize later uses to pair this
                    // snapshot with the previous one.
                    string inboxFolder = (string)hotFolderObject["sourceInboxFolder"]!;

                    folderAndContents.inboxFolder = inboxFolder;
                    folderAndContents.hotFolderJson = jsonStr;

                    folderAndContents.files = GetFilesFromFolder(folderAndContents.inboxFolder);
                    listAllFoldersAndContents.Add(folderAndContents);
                }
                catch (Exception ex)
                {
                    logger.LogMessage(LoggerMod.Level.Error, "GetFoldersAndContents: exception for : " + hotFolderName);
                    logger.LogMessage(LoggerMod.Level.Error, "GetFoldersAndContents: exception: " + ex.Message);
                }
        }
            return listAllFoldersAndContents;
        }

        /// <summary>
        /// Lists only files directly in the folder, not its subfolders; a folder that does not
        /// exist yields an empty list rather than an exception.
        /// </summary>
        private static List<FileAndInfo> GetFilesFromFolder(string folder)
        {
            List<FileAndInfo> result = new List<FileAndInfo>();

            if (!System.IO.Directory.Exists(folder))
                return result;

            string[] entries = System.IO.Directory.GetFiles(folder);

            foreach (string entry in entries)
            {
                System.IO.FileInfo f = new System.IO.FileInfo(entry);
                long size = f.Length;

                FileAndInfo fileAndInfo = new FileAndInfo();
                fileAndInfo.Filename = entry;
                fileAndInfo.FileSize = size;

                result.Add(fileAndInfo);
            }

            return result;

        }

        /// <summary>
        /// Pairs the current snapshot with each previous snapshot that has the exact same inbox
        /// path string, and keeps the files present in both with equal size. Example: previous
        /// {a.mxf 100, b.mxf 50}, current {a.mxf 100, b.mxf 80, c.mxf 10} gives only a.mxf, because
        /// b.mxf grew and c.mxf is new.
        /// </summary>
        private static List<string> GetFilesWithStableSize(SingleFolderContents curFolderAndContents, 
            List<SingleFolderContents> listPrevFoldersContents)
        {
            List<String> result = new List<String>();

            string inboxFolder = curFolderAndContents.inboxFolder;

            var prevCount = listPrevFoldersContents.Count();

            for (int i = 0; i < prevCount; i++)
            {
                var prevFolderAndContents = listPrevFoldersContents[i];
                if (prevFolderAndContents.inboxFolder == inboxFolder)
                {
                    // Intersect keeps distinct items from the current list that also appear in the
                    // previous list under FileAndInfoComparer.
                    var commonFileAndInfo = curFolderAndContents.files.Intersect(prevFolderAndContents.files, new FileAndInfoComparer());

                    var commonCount = commonFileAndInfo.Count();
                    var commonList = commonFileAndInfo.ToList();
                    for (int j = 0; j < commonCount; j++)
                    {
                        result.Add(commonList[j].Filename);
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Returns true when the task service took the task.
        /// </summary>
        private static bool PostNewTask(string baseUrl, string jsonStr, LoggerMod logger)
        {
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    StringContent content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
                    // Blocks on the async call with .Result. Any exception, including a network
                    // failure, ends in the catch and a false return.
                    HttpResponseMessage response = client.PostAsync(baseUrl, content).Result;

                    // A non-success status is logged with its body but not thrown.
                    if (response.IsSuccessStatusCode)
                    {
                        string responseContent = response.Content.ReadAsStringAsync().Result;
                        Console.WriteLine("POST request successful. Response: " + responseContent);
                        logger.LogMessage(LoggerMod.Level.Info, "POST request successful. Response: " + responseContent);
                        return true;
                    }
                    else
                    {
                        Console.WriteLine($"POST request failed. Status Code: {response.StatusCode}");
                        logger.LogMessage(LoggerMod.Level.Error, $"POST request failed. Status Code: {response.StatusCode}");
                        string responseData = response.Content.ReadAsStringAsync().Result;
                        logger.LogMessage(LoggerMod.Level.Error, "POST response: " + responseData);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred: " + ex.Message);
                    logger.LogMessage(LoggerMod.Level.Error, "POST failed, exception: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Turns the configuration into a task template once, then makes one task per stable file.
        /// Every field not removed below, including the completion and error folders and taskType,
        /// is passed through unchanged into each task.
        /// </summary>
        static void ProcessNewlyStableFiles(List<string> listStableFiles,  string hotFolderJson, LoggerMod logger)
        {
            JObject hotFolderObject = JObject.Parse(hotFolderJson);

            string processingFolder = (string)hotFolderObject["sourceProcessingFolder"]!;
            string completionFolder = (string)hotFolderObject["sourceCompletionFolder"]!;
            string errorFolder = (string)hotFolderObject["sourceErrorFolder"]!;
            string outputFolder = (string)hotFolderObject["outputFolder"]!;
            string taskType = (string)hotFolderObject["taskType"]!;

            // The removed fields are left out of the template; sourceFilename and outputFilename
            // are added per file below.
            hotFolderObject.Remove("sourceInboxFolder");
            hotFolderObject.Remove("sourceProcessingFolder");
            hotFolderObject.Remove("outputFolder");
            hotFolderObject.Remove("info");
            hotFolderObject.Remove("dtCreation");

            for (int i = 0; i < listStableFiles.Count; i++)
            {
                try
                {
                    logger.LogMessage(LoggerMod.Level.Info, "About to queue task for source " + listStableFiles[i]);

                    // Creating the directory before each move is harmless if it already exists.
                    Directory.CreateDirectory(processingFolder);
                    // The returned path, not the original inbox path, becomes the task's
                    // sourceFilename and is the path moved back if the post fails.
                    string newFilename = FileMover.MoveOrCopyFile(listStableFiles[i], processingFolder, true);

                    // The copy constructor clones the template, so the per-file Add calls below do
                    // not change it. Without the copy, adding sourceFilename for a second file
                    // would throw because the key already exists.
                    JObject taskObject = new JObject(hotFolderObject);

                    string outputFilename = Path.GetFileNameWithoutExtension(listStableFiles[i]);
                    // The output name always gets .mov whatever the input's extension; for
                    // example, /in/clip01.mxf with outputFolder /out gives /out/clip01.mov.
                    string completeOutputFilename = Path.Combine(outputFolder, outputFilename + ".mov");
                    taskObject.Add("sourceFilename", newFilename);
                    taskObject.Add("outputFilename", completeOutputFilename);


                    string newTaskJson = taskObject.ToString();
                    Console.WriteLine(newTaskJson);
                    if (!PostNewTask(APIUrls.GetTasksURL(), newTaskJson, logger))
                    {
                        // No task was made: the file goes back to the inbox, so a later round
                        // queues it again.
                        File.Move(newFilename, listStableFiles[i]);
                    }
                }
                catch (Exception ex)
                {
                    // The catch sits inside the loop, so a failure for one file is logged and the
                    // remaining files are still processed.
                    Console.WriteLine("Failed to create task for file " + listStableFiles[i]);
                    Console.WriteLine(ex.Message);
                    logger.LogMessage(LoggerMod.Level.Error, "Failed to create task for file " + listStableFiles[i]);
                    logger.LogMessage(LoggerMod.Level.Error, ex.Message);
                }
            }
        }
        /// <summary>
        /// Writes the message and stack trace to the console, and to the log when _logger is set,
        /// then exits with code 1.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception? ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                Console.WriteLine("Unhandled Exception: " + ex.Message);
                if (_logger != null)
                {
                    _logger.LogMessage(LoggerMod.Level.Error, "Unhandled exception: " + ex.Message);
                }
                Console.WriteLine(ex.StackTrace);
                if (_logger != null)
                {
                    _logger.LogMessage(LoggerMod.Level.Error, "stackTrace: " + ex.StackTrace);
                }
            }
            Environment.Exit(1);
        }
        static async Task<int> Main(string[] args)
        {

            // With the do-while loop and the <= test, the loop runs 61 rounds: currentAttempt
            // takes the values 1 through 61 before the test fails.
            int maxAttempts = 60;
            int currentAttempt = 0;
                                
            LoggerMod logger = new LoggerMod(args);
            try
            {
                logger.InitLog("hotfolderRun.log");

                // Set up the global unhandled exception handler
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

                logger.LogMessage(LoggerMod.Level.Error, "=======   Start of app   ========");

                var allPrevFolderAndContents = new List<SingleFolderContents>();

                do
                {
                    List<SingleFolderContents> allFolderAndContents = GetFoldersAndContents(logger);
                    // This sleep sets the gap between two snapshots; a file must keep the same
                    // size across it to count as stable.
                    System.Threading.Thread.Sleep(1000 * 12);
                    currentAttempt += 1;
                    // In the first round there is no previous snapshot, so this round only stores
                    // its snapshot and processes nothing.
                    if (allPrevFolderAndContents.Count > 0)
                    {
                        var folderCount = allFolderAndContents.Count();

                        for (int j = 0; j < folderCount; j++)
                        {
                            List<String> listStableFiles =
                                GetFilesWithStableSize(allFolderAndContents[j], allPrevFolderAndContents);

                            ProcessNewlyStableFiles(listStableFiles, allFolderAndContents[j].hotFolderJson, logger);

                        }
                    }
                    // The current snapshot was taken before processing, so it still lists the
                    // files that were just moved. In the next round those files are no longer in
                    // the inbox and do not match. A file moved back after a failed post appears in
                    // both snapshots with the same size, so it is retried.
                    allPrevFolderAndContents = allFolderAndContents;
                } while (currentAttempt <= maxAttempts);

                return 0;
            }
            catch (Exception ex)
            {

                Console.WriteLine("main prog exception: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
                logger.LogMessage(LoggerMod.Level.Error, "Main prog exc: " + ex.Message);
                // Logs the stack trace and returns 1 in place of the 0 returned after a full run.
                logger.LogMessage(LoggerMod.Level.Error, ex.StackTrace!.ToString());
                return 1;
            }

        }

    }
}
