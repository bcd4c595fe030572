/*
 * Keeps hot-folder configurations for the UI: a detailed settings record, helpers that build,
 * check and serialize it, and a fetch that loads every folder from a web service.
 * FetchHotFoldersAsync first reads a JSON array of ids through ConvertJsonToHotFolders, then
 * requests each folder's details one at a time. UpdateHotFolderList merges such a freshly fetched
 * set into a list the UI already holds, matching items by Id. New folders start from
 * GetDefaultHotFolderData, and ConfigurationValid and IsValidHotFolderData check the folder
 * fields. GetHotFolderAsJson turns a record into a body that has no Id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace qWebUI
{
    /// <summary>
    /// A hot folder as the service lists it: its id alone.
    /// </summary>
    public class HotFolder
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Full settings of one hot folder; Id is the key that every merge and lookup in
    /// HotFoldersUtils matches on.
    /// </summary>
    public class HotFolderData
    {
        public string Id { get; set; }

        public string sourceInboxFolder { get; set; }
        public string sourceProcessingFolder { get; set; }
        public string sourceCompletionFolder { get; set; }
        public string sourceErrorFolder { get; set; }
        public string outputFolder { get; set; }
        public string taskType { get; set; }

        /// <summary>
        /// Frames per second. TaskSummary reads it only when taskType is "FRC".
        /// </summary>
        public double outputFrameRate { get; set; }

        // used only for > 'taskType': 'TimeReduction',   
        public double timeReductionSec { get; set; }
        public string videoCodec { get; set; }
        public string audioCodec { get; set; }
        public string outputFilenameScheme { get; set; }
        public string info { get; set; }
        /// <summary>
        /// Copied by the constructors but not by UpdateHotFolderList, so a merged item keeps the
        /// creation time it first had.
        /// </summary>
        public DateTime dtCreation { get; set; } // date used in list of files

        public int maxAttempts { get; set; }  //max number of task retries

        // Task summary text
        public string TaskSummary
        {
            get
            {
                // The task types are compared ordinally and case-sensitively, so "frc" falls
                // through to the generic text. Example: FRC at 29.97 gives "Convert framerate to
                // 29.97fps", and TimeReduction at 1.5 gives "Reduce playback time by 1.50sec".
                if (taskType == "FRC")
                {
                    string txt = "Convert framerate to ";
                    txt += $"{outputFrameRate:0.00}";
                    txt += "fps";
                    return txt;
                }
                else if (taskType == "TimeReduction")
                {
                    string txt = "Reduce playback time by ";
                    txt += $"{timeReductionSec:0.00}";
                    txt += "sec";
                    return txt;
                }
                // Any other type, including the empty string of a new record, gets the generic
                // text, e.g. "Summary of the task " followed by nothing.
                return "Summary of the task " + taskType;
            }
        }

        /// <summary>
        /// Defaults: every string is empty rather than null, the frame rate is 30, one attempt is
        /// allowed, and the creation time is DateTime.MinValue.
        /// </summary>
        public HotFolderData()
        {
            this.Id = string.Empty;
            this.sourceInboxFolder = string.Empty;
            this.sourceProcessingFolder = string.Empty;
            this.sourceCompletionFolder = string.Empty;
            this.sourceErrorFolder = string.Empty;
            this.outputFolder = string.Empty;
            this.taskType = string.Empty;
            this.outputFrameRate = 30;
            this.timeReductionSec = 0.0;
            this.info = string.Empty;
            this.dtCreation = DateTime.MinValue;
            this.videoCodec = string.Empty;
            this.audioCodec = string.Empty;
            this.outputFilenameScheme = string.Empty;
            this.maxAttempts = 1;
        }

        // Copy constructor
        public HotFolderData(HotFolderData other)
        {
            // Passing null throws on this first read. Strings are immutable, so sharing their
            // references does not link the two records.
            this.Id = other.Id;
            this.sourceInboxFolder = other.sourceInboxFolder;
            this.sourceProcessingFolder = other.sourceProcessingFolder;
            this.sourceCompletionFolder = other.sourceCompletionFolder;
            this.sourceErrorFolder = other.sourceErrorFolder;
            this.outputFolder = other.outputFolder;
            this.taskType = other.taskType;
            this.outputFrameRate = other.outputFrameRate;
            this.timeReductionSec = other.timeReductionSec;
            this.info = other.info;
            this.dtCreation = other.dtCreation;
            this.videoCodec = other.videoCodec;
            this.audioCodec = other.audioCodec;
            this.outputFilenameScheme = other.outputFilenameScheme;
            this.maxAttempts = other.maxAttempts;
        }
    }
    public class HotFoldersUtils
    {
        // Function to update HotFolderList based on updatedHotFolderList
        public static void UpdateHotFolderList(ObservableCollection<HotFolderData> HotFolderList, ObservableCollection<HotFolderData> updatedHotFolderList)
        {
            // Iterate over updatedHotFolderList to update items in HotFolderList
            foreach (HotFolderData updatedFolderData in updatedHotFolderList)
            {
                // If HotFolderList holds duplicate ids, only the first match is updated. If
                // updatedHotFolderList repeats an id, each copy overwrites the item in turn, so
                // the last copy wins.
                HotFolderData existingFolderData = HotFolderList.FirstOrDefault(f => f.Id == updatedFolderData.Id);
                if (existingFolderData != null)
                {
                    // Update existing folder data
                    existingFolderData.videoCodec = updatedFolderData.videoCodec;
                    existingFolderData.audioCodec = updatedFolderData.audioCodec;
                    existingFolderData.outputFolder = updatedFolderData.outputFolder;
                    existingFolderData.info = updatedFolderData.info;
                    existingFolderData.outputFilenameScheme = updatedFolderData.outputFilenameScheme;
                    existingFolderData.maxAttempts = updatedFolderData.maxAttempts;
                    existingFolderData.outputFrameRate = updatedFolderData.outputFrameRate;
                    existingFolderData.timeReductionSec = updatedFolderData.timeReductionSec;
                    existingFolderData.sourceCompletionFolder = updatedFolderData.sourceCompletionFolder;
                    existingFolderData.sourceErrorFolder = updatedFolderData.sourceErrorFolder;
                    existingFolderData.sourceInboxFolder = updatedFolderData.sourceInboxFolder;
                    existingFolderData.sourceProcessingFolder = updatedFolderData.sourceProcessingFolder;
                    existingFolderData.taskType = updatedFolderData.taskType;
                }
            }

            // Remove items from HotFolderList that are not present in updatedHotFolderList

            List<HotFolderData> itemsToRemove = HotFolderList.Where(f => !updatedHotFolderList.Any(updatedFolder => updatedFolder.Id == f.Id)).ToList();

            // The ids to remove are gathered into a list first, because removing from
            // HotFolderList while the Where query still enumerates it would throw.
            foreach (HotFolderData item in itemsToRemove)
            {
                HotFolderList.Remove(item);
            }

            // Add new items to HotFolderList
            var itemsToAdd = updatedHotFolderList.Where(updatedFolder => !HotFolderList.Any(f => f.Id == updatedFolder.Id));
            // This query is lazy and checks HotFolderList again as each item is reached. Example:
            // two new entries with id "x" add only the first, because the second already finds
            // "x". The added objects are the instances from updatedHotFolderList, appended at the
            // end.
            foreach (HotFolderData item in itemsToAdd)
            {
                HotFolderList.Add(item);
            }
        }


        /// <summary>
        /// Expects a JSON array of strings. For example, ["a","b"] gives two HotFolder objects and
        /// [] gives an empty list. Malformed JSON returns null. So does the literal null, because
        /// Select on a null list throws inside the try.
        /// </summary>
        public static List<HotFolder> ConvertJsonToHotFolders(string jsonString)
        {
            try
            {
                // Deserialize JSON array into a list of folder ids
                var folderIds = JsonConvert.DeserializeObject<List<string>>(jsonString);

                // Convert folderIds into a list of HotFolder objects
                var hotFolders = folderIds.Select(id => new HotFolder { Id = id }).ToList();

                return hotFolders;
            }
            catch (Exception ex)
            {
                // Handle any deserialization errors
                Console.WriteLine("Error parsing JSON: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Only the inbox folder is compared, in turn, with the processing, error, completion and
        /// output folders. The comparison is ordinal string equality, so two empty fields count as
        /// equal. On the first match the message is written and false is returned. On success
        /// errorMessage is left untouched.
        /// </summary>
        public static bool ConfigurationValid(HotFolderData hotFolderToEdit, ref string errorMessage)
        {
            if (hotFolderToEdit.sourceInboxFolder == hotFolderToEdit.sourceProcessingFolder)
            {
                errorMessage = "inbox folder must be different from source processing folder";
                return false;
            }

            if (hotFolderToEdit.sourceInboxFolder == hotFolderToEdit.sourceErrorFolder)
            {
                errorMessage = "inbox folder must be different from source error folder";
                return false;
            }

            if (hotFolderToEdit.sourceInboxFolder == hotFolderToEdit.sourceCompletionFolder)
            {
                errorMessage = "inbox folder must be different from source completion folder";
                return false;
            }

            if (hotFolderToEdit.sourceInboxFolder == hotFolderToEdit.outputFolder)
            {
                errorMessage = "inbox folder must be different from output folder";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Newtonsoft serializes every public property with a getter, so the body also carries the
        /// read-only TaskSummary text. Id is removed after a round trip through JObject, and
        /// Formatting.None puts the result on one line.
        /// </summary>
        public static string GetHotFolderAsJson(HotFolderData hotFolderData)
        {
            string json = JsonConvert.SerializeObject(hotFolderData);
            JObject jsonObject = JObject.Parse(json);
            jsonObject.Remove("Id");
            string modifiedJson = jsonObject.ToString(Formatting.None);
            return modifiedJson;
        }

        /// <summary>
        /// this will also test mandatory field are set according to task type. 
        /// </summary>
        /// <param name="hf"></param>
        /// <returns></returns>
        public static bool IsValidHotFolderData(HotFolderData hf)
        {
            if (hf.sourceInboxFolder == "")
                return false;
            if (hf.sourceProcessingFolder == "")
                return false;

            if (hf.taskType == "FRC")
            {
                if (hf.outputFolder == "")
                    return false;
                if (hf.outputFilenameScheme == "")
                    return false;
            }

            if (hf.taskType == "TimeReduction")
            {
                if (hf.outputFolder == "")
                    return false;
                if (hf.outputFilenameScheme == "")
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The new record gets a fresh GUID id, an FRC task at 30 fps and the creation time in
        /// local time. Its folders stay empty, so IsValidHotFolderData returns false until the
        /// inbox and the others are filled in.
        /// </summary>
        public static HotFolderData GetDefaultHotFolderData(string defaultVideoCodec, string defaultAudioCodec, int defaultMaxAttempts)
        {
            HotFolderData hotFolderData = new HotFolderData();
            hotFolderData.Id = Guid.NewGuid().ToString();
            hotFolderData.taskType = "FRC";
            hotFolderData.outputFrameRate = 30.0;
            hotFolderData.timeReductionSec = 0;
            hotFolderData.audioCodec = defaultAudioCodec;
            hotFolderData.videoCodec = defaultVideoCodec;
            hotFolderData.maxAttempts = defaultMaxAttempts;
            hotFolderData.dtCreation = DateTime.Now;
            hotFolderData.outputFilenameScheme = "{basename}.mov";

            return hotFolderData;
        }
        
        /// <summary>
        /// Makes one request for the id list and then one more request per id, awaited in sequence
        /// on a single HttpClient. A null id list from ConvertJsonToHotFolders, a failed request or
        /// a null details body all end in the catch, and the method returns null rather than an
        /// empty collection.
        /// </summary>
        public static async Task<ObservableCollection<HotFolderData>> FetchHotFoldersAsync(string apiUrlHotfolders)
        {
            ObservableCollection<HotFolderData> hotFolderDataList = new ObservableCollection<HotFolderData>();

            try
            {
                using HttpClient httpClient = new HttpClient();
                // Any failure here or in the loop is caught below.
                string jsonContent = await httpClient.GetStringAsync(apiUrlHotfolders);

                // Deserialize JSON array into a list of HotFolder objects with only the ID property populated
                var hotFolders = HotFoldersUtils.ConvertJsonToHotFolders(jsonContent);

                // Fetch detailed data for each folder ID and populate the HotFolderData list
                foreach (var hotFolder in hotFolders)
                {
                    // Construct the URL for the detailed data based on the folder ID
                    string individualFolderUrl = apiUrlHotfolders + "/" + hotFolder.Id;

                    // Fetch detailed data for the folder ID
                    string individualFolderContent = await httpClient.GetStringAsync(individualFolderUrl);

                    // Deserialize the detailed data into a HotFolderData object
                    HotFolderData hotFolderData = JsonConvert.DeserializeObject<HotFolderData>(individualFolderContent);

                    // Set the Id property of the HotFolderData object
                    hotFolderData.Id = hotFolder.Id;

                    // Add the HotFolderData object to the list
                    hotFolderDataList.Add(hotFolderData);
                }
            }
            catch (Exception ex)
            {
                // A partial list is not the current state: the caller keeps what it shows.
                Console.WriteLine("Failed to fetch the hot folders: " + ex.Message);
                return null;
            }

            return hotFolderDataList;
        }
        
    }
}
