/*
 * Code-behind for the /tasklist Blazor page, which shows tasks held by a local HTTP task service
 * and lets the user add, restart, cancel and delete them. OnCreateNewTask seeds the dialog fields
 * from the Default* parameters and opens the dialog. SubmitDialog validates the fields, then
 * SubmitNewTasks posts one JSON task per source file, or a single dummy task. Restart, cancel and
 * delete each read the task from the service, change its status and PUT the task back. A
 * System.Threading.Timer calls UpdateData every 500 ms, and UpdateData merges a fresh fetch into
 * TaskDataList about every tenth tick, or on the next tick after dataUpdateRequested is set.
 */
using System;
using System.Linq;
using MudBlazor;
using System.Text;
using log4net;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;


using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Data.Common;
using System.Security.Principal;
using Newtonsoft.Json;
using qWebUI;
using Microsoft.Win32;
using Microsoft.AspNetCore.SignalR;


namespace qWebUI.Pages
{
    [Route("/tasklist")]

    public partial class TaskList
    {


        /// <summary>
        /// Two-way bindable parameter. The setter raises DefaultMaxAttemptsChanged only when the
        /// value actually differs, so assigning the current value again fires no callback. The
        /// value is copied into dlgMaxAttempts each time the add dialog opens.
        /// </summary>
        [Parameter]
        public int DefaultMaxAttempts
        {
            get { return _DefaultMaxAttempts; }
            set
            {
                if (_DefaultMaxAttempts != value)
                {
                    _DefaultMaxAttempts = value;
                    DefaultMaxAttemptsChanged.InvokeAsync(value);
                }
            }
        }
        [Parameter]
        public EventCallback<int> DefaultMaxAttemptsChanged { get; set; }

        /// <summary>
        /// Bindable default video codec, with the same change-only callback rule as
        /// DefaultMaxAttempts. OnCreateNewTask copies it into dlgVideoCodec.
        /// </summary>
        [Parameter]
        public string DefaultVideoCodec
        {
            get { return _DefaultVideoCodec; }
            set
            {
                if (_DefaultVideoCodec != value)
                {
                    _DefaultVideoCodec = value;
                    DefaultVideoCodecChanged.InvokeAsync(value);
                }
            }
        }
        [Parameter]
        public EventCallback<string> DefaultVideoCodecChanged { get; set; }

        /// <summary>
        /// Bindable default audio codec, with the same change-only callback rule. OnCreateNewTask
        /// copies it into dlgAudioCodec.
        /// </summary>
        [Parameter]
        public string DefaultAudioCodec
        {
            get { return _DefaultAudioCodec; }
            set
            {
                if (_DefaultAudioCodec != value)
                {
                    _DefaultAudioCodec = value;
                    DefaultAudioCodecChanged.InvokeAsync(value);
                }
            }
        }
        [Parameter]
        public EventCallback<string> DefaultAudioCodecChanged { get; set; }

        private MudDataGrid<TaskData> dataGridTaskData;
        /// <summary>
        /// Persists user settings. It is read for the license check and for the last output folder,
        /// and written when FRC tasks are submitted.
        /// </summary>
        private UserPreferenceManager userPrefs = new UserPreferenceManager();


        private bool IsDebug = false;
        /// <summary>
        /// Set once in OnInitializedAsync from the registry check.
        /// </summary>
        private bool IsFRCOnly = false;

        /// <summary>
        /// Backing fields for the bindable defaults. They keep these initial values until the
        /// parent supplies others.
        /// </summary>
        private int _DefaultMaxAttempts = 1;
        private string _DefaultVideoCodec = "";
        private string _DefaultAudioCodec = "";

        //------------------------- begin list ------------------------
        private void OnCreateNewTask()
        {
            // Only codecs and max attempts are reset from the defaults. Frame rate, folder,
            // filename scheme and task type keep whatever the dialog held when it was last closed.
            dlgVideoCodec = DefaultVideoCodec;
            dlgAudioCodec = DefaultAudioCodec;
            dlgMaxAttempts = DefaultMaxAttempts;


            addTaskDialogVisible = true;
        }

        // dialog parameters
        private DialogOptions dialogOptions = new DialogOptions() { FullWidth = true };
        private bool addTaskDialogVisible;
        private string dlgTaskType = "FRC";
        private string dlgVideoCodec = "H.264";
        private string dlgAudioCodec = "AAC";
        /// <summary>
        /// Worked: the float literal 30.0f widens to the double 30.0, and SubmitTaskFRC later sends
        /// it as the string produced by ToString().
        /// </summary>
        private double dlgOutputFrameRate = 30.0f;
        /// <summary>
        /// Passed as the scheme argument to TaskListUtils.GetOutputFilename together with the
        /// source path and output folder.
        /// </summary>
        private string dlgOutputFilenameScheme = "{basename}.mov";
        /// <summary>
        /// Filled from the "CreateTaskOutputFolder" preference at initialization and saved back
        /// whenever FRC tasks are submitted.
        /// </summary>
        private String dlgOutputFolder = "";
        /// <summary>
        /// Sent as the sourceFilename of a DummyTask, because that task type has no real source
        /// file.
        /// </summary>
        private String dlgDummyString = "Normal";
        private int dlgMaxAttempts = 1;
        private double dlgTimeReductionSec = 0;

        /// <summary>
        /// Collection endpoint of the task service. Single-task URLs are built by appending "/"
        /// plus the task Id.
        /// </summary>
        private String apiUrlTasks = "http://localhost:1877/tasks";


        private void SubmitDialog()
        {

            // An empty license instance id stops submission before any validation. Because this
            // returns early, the dialog stays open with its fields intact.
            string id = userPrefs.GetUserPreference("licenseInstanceID");
            if (id == "")
            {
                ShowMessageBoxAsync("License Not Activated", "Please purchase a license, then activate it in the Settings page");
                return;
            }


            // Field checks apply only to FRC. A TimeReduction submit with no source files posts
            // nothing, yet the dialog still closes.
            if (dlgTaskType == "FRC")
            {
                if (dlgOutputFilenameScheme == "")
                {
                    ShowMessageBoxAsync("Missing Field(s)", "Output Filename Scheme cannot be empty");
                    return;
                }
                if (dlgOutputFolder == "")
                {
                    ShowMessageBoxAsync("Missing Field(s)", "Output Folder cannot be empty");
                    return;
                }
                if (SourceFileList.Count() == 0)
                {
                    ShowMessageBoxAsync("Missing Field(s)", "Source file list cannot be empty.  Click 'Add' to add sources.");
                    return;
                }

            }

            {
                SubmitNewTasks();
                // Forces the next timer tick to refresh the grid instead of waiting for the
                // ten-tick cycle.
                dataUpdateRequested = true;
            }

            addTaskDialogVisible = false;
        }

        /// <summary>
        /// Dispatches on dlgTaskType. Any other value posts nothing. SourceFileList is not cleared
        /// afterwards, so reopening the dialog shows the same sources.
        /// </summary>
        private void SubmitNewTasks()  // new task(s) add button hit
        {

            if (dlgTaskType == "FRC")
            {
                // Saved before posting, so the folder is remembered even if some posts fail.
                userPrefs.SaveUserPreference("CreateTaskOutputFolder", dlgOutputFolder);


                // One POST per source file, in list order. Example: three entries produce three
                // separate FRC tasks with the same folder, codecs and frame rate.
                for (int i = 0; i < SourceFileList.Count(); i++)
                {
                    SubmitTaskFRC(SourceFileList[i].Filename);
                }

            }
            else if (dlgTaskType == "DummyTask")
            {
                SubmitTaskDummy();
            }
            else if (dlgTaskType == "TimeReduction")
            {
                for (int i = 0; i < SourceFileList.Count(); i++)
                {
                    SubmitTaskTimeReduction(SourceFileList[i].Filename);
                }
            }

        }

        /// <summary>
        /// Builds the task as a string-to-string dictionary, serializes it with System.Text.Json
        /// and posts it synchronously by blocking on .Result. Outcomes go only to the log. The user
        /// sees no message on failure, and the dialog closes regardless.
        /// </summary>
        private void SubmitTaskTimeReduction(string srcFilename)
        {
            try
            {
                string outputFilename = TaskListUtils.GetOutputFilename(srcFilename, dlgOutputFolder, dlgOutputFilenameScheme);

                Dictionary<string, string> taskInfo = new Dictionary<string, string>
                {
                    { "taskType", "TimeReduction"},
                    { "sourceFilename", srcFilename },
                    { "outputFilename", outputFilename },
                    { "audioCodec", dlgAudioCodec },
                    { "videoCodec", dlgVideoCodec },
                    { "timeReductionSec", dlgTimeReductionSec.ToString() },
                    { "maxAttempts", dlgMaxAttempts.ToString() },
                };
                string postData = System.Text.Json.JsonSerializer.Serialize(taskInfo);
                HttpContent content = new StringContent(postData, Encoding.UTF8, "application/json");

                //------
                using var client = new System.Net.Http.HttpClient();
                // The call blocks until the response arrives, so the loop in SubmitNewTasks posts
                // files one after another.
                var response = client.PostAsync(apiUrlTasks, content).Result;

                if (response.IsSuccessStatusCode)
                {
                    Logger.LogMessage(LoggerMod.Level.Info, "TimeReduction task Post was successful ");
                }
                else
                {
                    Logger.LogMessage(LoggerMod.Level.Error, "TimeReduction task POST failed.  Status code: " + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(LoggerMod.Level.Error, "Failed to add TimeReduction task.  Exception: " + ex.Message);
            }

        }
        /// <summary>
        /// Same request shape as SubmitTaskTimeReduction, except that outputFrameRate replaces
        /// timeReductionSec and the taskType is "FRC". Example: dlgMaxAttempts 3 is sent as
        /// "maxAttempts":"3", a JSON string rather than a number.
        /// </summary>
        private void SubmitTaskFRC(string srcFilename)
        {
            try
            {
                string outputFilename = TaskListUtils.GetOutputFilename(srcFilename, dlgOutputFolder, dlgOutputFilenameScheme);

                Dictionary<string, string> taskInfo = new Dictionary<string, string>
                {
                    { "taskType", "FRC"},
                    { "sourceFilename", srcFilename },
                    { "outputFilename", outputFilename },
                    { "audioCodec", dlgAudioCodec },
                    { "videoCodec", dlgVideoCodec },
                    { "outputFrameRate", dlgOutputFrameRate.ToString() },
                    { "maxAttempts", dlgMaxAttempts.ToString() },
                };
                string postData = System.Text.Json.JsonSerializer.Serialize(taskInfo);
                HttpContent content = new StringContent(postData, Encoding.UTF8, "application/json");

                //------
                using var client = new System.Net.Http.HttpClient();
                var response = client.PostAsync(apiUrlTasks, content).Result;

                if (response.IsSuccessStatusCode)
                {
                    Logger.LogMessage(LoggerMod.Level.Info, "FRC task Post was successful ");
                }
                else
                {
                    Logger.LogMessage(LoggerMod.Level.Error, "FRC task POST failed.  Status code: " + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(LoggerMod.Level.Error, "Failed to add FRC task.  Exception: " + ex.Message);
            }

        }

        /// <summary>
        /// Minimal task with no codecs and no output folder. The output filename is fixed to
        /// "dummy", and only max attempts comes from the dialog.
        /// </summary>
        private void SubmitTaskDummy()
        {
            try
            {
                Dictionary<string, string> taskInfo = new Dictionary<string, string>
                {
                    { "taskType", "DummyTask" },
                    { "sourceFilename", dlgDummyString },
                    { "outputFilename", "dummy" },
                    { "maxAttempts", dlgMaxAttempts.ToString() },
                };
                string postData = System.Text.Json.JsonSerializer.Serialize(taskInfo);
                HttpContent content = new StringContent(postData, Encoding.UTF8, "application/json");

                //------
                using var client = new System.Net.Http.HttpClient();
                var response = client.PostAsync(apiUrlTasks, content).Result;

                if (response.IsSuccessStatusCode)
                {
                    Logger.LogMessage(LoggerMod.Level.Info, "Post (dummy task) was successful ");
                }
                else
                {
                    Logger.LogMessage(LoggerMod.Level.Error, "POST (dummy task) failed.  Status code: " + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(LoggerMod.Level.Error, "Failed to add (dummy) task.  Exception: " + ex.Message);

            }

        }

        /// <summary>
        /// Only hides the dialog. Field values survive until the next OnCreateNewTask resets the
        /// three defaulted ones.
        /// </summary>
        private void CancelDialog()
        {
            addTaskDialogVisible = false;
        }
        //--------------------------

        private void RemoveSourceFile(string filePath)
        {
            // Removes only the first entry whose Filename matches exactly. If AddSourceFiles added
            // the same path twice, each copy needs its own call.
            try
            {
                for (int i = 0; i < SourceFileList.Count(); i++)
                {
                    if (SourceFileList[i].Filename == filePath)
                    {
                        SourceFileList.RemoveAt(i);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// GetOpenFiles fills fnames through the ref argument and returns whether the result should
        /// be used. Only then are the names appended, with no check for duplicates against the
        /// current list.
        /// </summary>
        private async Task AddSourceFiles()
        {
            Logger.LogMessage(LoggerMod.Level.Error, "ASF");
            List<string> fnames = new List<string>();

            Logger.LogMessage(LoggerMod.Level.Error, "ASF2");
            bool  useFileDialog = OpenFileOrFolder.GetOpenFiles(ref fnames, Logger);
            Logger.LogMessage(LoggerMod.Level.Error, "ASF3");
            if (useFileDialog)
            {
                Logger.LogMessage(LoggerMod.Level.Error, "ASF-t");
                if (fnames.Count() > 0)
                {
                    for ( int i = 0; i< fnames.Count(); i++) { 

                        MyFileInfo f1 = new MyFileInfo();
                        f1.Filename = fnames[i];
                        SourceFileList.Add(f1);

                    }
                }
            }

            Logger.LogMessage(LoggerMod.Level.Error, "ASF done");

        }



        /// <summary>
        /// Replaced wholesale by SelectedItemsChanged. It is the set that the restart, cancel and
        /// delete handlers iterate.
        /// </summary>
        private HashSet<TaskData> selectedTaskDataItems = new();
        private bool hasSelectionTaskItems = false;
        /// <summary>
        /// Event log kept newest first by inserting at index 0. Nothing in this file trims it.
        /// </summary>
        List<string> _events = new();
        /// <summary>
        /// Timer period in milliseconds. Combined with the threshold of 10 in UpdateData, it gives
        /// a refresh roughly every 5 seconds.
        /// </summary>
        private int updateInterval = 500;
        /// <summary>
        /// Guards the isUpdating and updateCount check in UpdateData against overlapping timer
        /// callbacks.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Source paths chosen for the next submit. Entries are added by AddSourceFiles and removed
        /// by RemoveSourceFile.
        /// </summary>
        List<MyFileInfo> SourceFileList = new List<MyFileInfo>();
        /// <summary>
        /// Text matched by _quickFilter. Null or whitespace disables filtering.
        /// </summary>
        private string _searchString;
        private bool _sortNameByLength;








        /// <summary>
        /// Holds a single source path for display in SourceFileList.
        /// </summary>
        public class MyFileInfo
        {
            public string Filename = "";
        }

        public class FileInfo2
        {
            public string Name { get; set; }
            public string FullPath { get; set; }
        }


        /// <summary>
        /// Each selected task is read fresh from the service. Tasks currently "running" are
        /// skipped. The others are set to "queue" at progress 0, and the grid's local copy is PUT
        /// back whole, so the other fields come from the grid row rather than from the fresh read.
        /// </summary>
        private void OnRestartSelectedTasks()
        {
            foreach (TaskData td in selectedTaskDataItems)
            {
                string apiUrlTask = apiUrlTasks + "/" + td.Id;
                try
                {
                    using HttpClient client = new HttpClient();
                    string response = client.GetStringAsync(apiUrlTask).Result;

                    TaskData tdNow = JsonConvert.DeserializeObject<TaskData>(response);
                    // Status is taken from the service, not the grid row, so a task that started
                    // since the last refresh is still skipped.
                    if (tdNow.status == "running")
                    {
                        continue;
                    }
                    td.status = "queue";
                    td.progressPct = 0;
                    string postData = TaskListUtils.GetTaskDataAsJson(td);
                    HttpContent content = new StringContent(postData, Encoding.UTF8, "application/json");
                    HttpResponseMessage responseFromPutCMD = client.PutAsync(apiUrlTask, content).Result;
                    if (responseFromPutCMD.IsSuccessStatusCode)
                    {
                        Logger.LogMessage(LoggerMod.Level.Info, "Task Modified (restart) " + apiUrlTask);
                        dataUpdateRequested = true;
                    }
                    else
                    {
                        Logger.LogMessage(LoggerMod.Level.Error, "Failed to set task status (restart) " + apiUrlTask);
                        Logger.LogMessage(LoggerMod.Level.Error, responseFromPutCMD.StatusCode.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(LoggerMod.Level.Error, "Failed to set task statue (restart).  Exception: " + ex.Message);
                }
            }

            // Set regardless of the outcome, so the grid refreshes even if every request failed or
            // nothing was selected.
            dataUpdateRequested = true;
        }
        /// <summary>
        /// Unlike restart, there is no status check. Every selected task is marked "cancelling",
        /// including ones already finished.
        /// </summary>
        private void OnCancelSelectedTasks()
        {
            foreach (TaskData td in selectedTaskDataItems)
            {
                string apiUrlTask = apiUrlTasks + "/" + td.Id;
                try
                {
                    using HttpClient client = new HttpClient();
                    string response = client.GetStringAsync(apiUrlTask).Result;

                    TaskData tdNow = JsonConvert.DeserializeObject<TaskData>(response);
                    td.status = "cancelling";
                    // The PUT carries the service's current processID instead of the value cached
                    // in the grid row.
                    td.processID = tdNow.processID;
                    string postData = TaskListUtils.GetTaskDataAsJson(td);
                    HttpContent content = new StringContent(postData, Encoding.UTF8, "application/json");
                    HttpResponseMessage responseFromPutCMD = client.PutAsync(apiUrlTask, content).Result;
                    if (responseFromPutCMD.IsSuccessStatusCode)
                    {
                        Logger.LogMessage(LoggerMod.Level.Info, "Task Modified (restart) " + apiUrlTask);
                        dataUpdateRequested = true;
                    }
                    else
                    {
                        Logger.LogMessage(LoggerMod.Level.Error, "Failed to set task status (restart) " + apiUrlTask);
                        Logger.LogMessage(LoggerMod.Level.Error, responseFromPutCMD.StatusCode.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(LoggerMod.Level.Error, "Failed to set task statue (restart).  Exception: " + ex.Message);
                }
            }

            dataUpdateRequested = true;
        }
        //-------- delete -------
        private void OnDeleteSelectedTasks()
        {
            // Deletion is requested by PUTting status "deleting" with the current processID. No
            // HTTP DELETE is issued from here.
            foreach (TaskData td in selectedTaskDataItems)
            {
                string apiUrlTask = apiUrlTasks + "/" + td.Id;
                try
                {
                    using HttpClient client = new HttpClient();
                    string response = client.GetStringAsync(apiUrlTask).Result;

                    TaskData tdNow = JsonConvert.DeserializeObject<TaskData>(response);
                    td.status = "deleting";
                    td.processID = tdNow.processID;
                    string postData = TaskListUtils.GetTaskDataAsJson(td);
                    HttpContent content = new StringContent(postData, Encoding.UTF8, "application/json");
                    HttpResponseMessage responseFromPutCMD = client.PutAsync(apiUrlTask, content).Result;
                    if (responseFromPutCMD.IsSuccessStatusCode)
                    {
                        Logger.LogMessage(LoggerMod.Level.Info, "Task Modified (delete) " + apiUrlTask);
                        dataUpdateRequested = true;
                    }
                    else
                    {
                        Logger.LogMessage(LoggerMod.Level.Error, "Failed to set task status (delete) " + apiUrlTask);
                        Logger.LogMessage(LoggerMod.Level.Error, responseFromPutCMD.StatusCode.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(LoggerMod.Level.Error, "Failed to delete task.  Exception: " + ex.Message);
                }
            }

            dataUpdateRequested = true;
        }


        //---------------
        private System.Threading.Timer dataUpdateTimer;
        bool dataUpdateRequested = false;
        bool isUpdating = false;
        int updateCount = 0;
        /// <summary>
        /// Runs on a thread-pool thread at each timer tick. A tick that finds a fetch in progress
        /// returns without counting. Otherwise updateCount rises, and only at 10 (about 5 s at 500
        /// ms), or when a refresh was requested, does a fetch start.
        /// </summary>
        private async void UpdateData(object state)
        {
            // only allow up to 1 update at time ... skip others
            lock (_lockObject)
            {
                if (isUpdating)
                {
                    return;
                }
                else
                {
                    updateCount++;
                    // Jumping to 100 clears the threshold, so a requested refresh happens on the
                    // very next tick.
                    if (dataUpdateRequested) { updateCount = 100; }
                    if (updateCount < 10) return; // update every 5 seconds
                    // Set inside the lock, so any tick arriving during the await below sees it and
                    // returns early.
                    isUpdating = true;
                }
            }
            // A null result leaves the grid untouched, but the counters below still reset, so the
            // next attempt comes about ten ticks later.
            ObservableCollection<TaskData> newTaskDataList = await TaskListUtils.FetchTaskDataAsync(apiUrlTasks);
            // Merging into the existing collection, rather than replacing it, keeps the grid bound
            // to the same ObservableCollection instance. The timer callback runs off the render
            // thread, so the merge and the re-render are marshalled through InvokeAsync.
            if (newTaskDataList != null)
            {
                InvokeAsync(() => { TaskListUtils.UpdateTaskList(TaskDataList, newTaskDataList); StateHasChanged(); });
            }

            // Reset outside the lock once the fetch completes, which reopens the gate for later
            // ticks.
            dataUpdateRequested = false;
            updateCount = 0;
            isUpdating = false;
        }
        /// <summary>
        /// Null until OnInitializedAsync assigns it. After that it is only merged into, never
        /// replaced.
        /// </summary>
        private ObservableCollection<TaskData> TaskDataList = null;


        /// <summary>
        /// Order matters here. TaskDataList is assigned before the timer exists, so UpdateData
        /// never merges into null. The due time of 0 fires the first tick at once, but the count of
        /// 1 stays under the threshold, so no second fetch follows immediately.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            dlgOutputFolder = userPrefs.GetUserPreference("CreateTaskOutputFolder");

            // A null fetch result becomes an empty collection, so the page starts with an empty
            // grid rather than none.
            TaskDataList = await TaskListUtils.FetchTaskDataAsync(apiUrlTasks) ?? new ObservableCollection<TaskData>();

            dataUpdateTimer = new System.Threading.Timer(UpdateData, null, 0, updateInterval);

            // FRC-only installations block adding certain tasks


            // Check if the FRC key exists in the registry
            string subKey = @"SOFTWARE\callaRia\FRC";
            string valueName = "fct";
            // True when the named value exists under HKEY_LOCAL_MACHINE at the subkey above. The
            // result is stored in IsFRCOnly.
            IsFRCOnly = MiscUtils.RegistryKeyExists(RegistryHive.LocalMachine, subKey, valueName);

        }


        /// <summary>
        /// The expression-bodied property builds a new delegate on each access, and that delegate
        /// reads the current _searchString. A row passes if the text appears, ignoring case, in the
        /// output filename, source filename, error or status. Example: "QUEUE" matches status
        /// "queue".
        /// </summary>
        private Func<TaskData, bool> _quickFilter => x =>
        {
            if (string.IsNullOrWhiteSpace(_searchString))
                return true;

            if (x.outputFilename.Contains(_searchString, StringComparison.OrdinalIgnoreCase))
                return true;

            if (x.sourceFilename.Contains(_searchString, StringComparison.OrdinalIgnoreCase))
                return true;

            if (x.error.Contains(_searchString, StringComparison.OrdinalIgnoreCase))
                return true;

            if (x.status.Contains(_searchString, StringComparison.OrdinalIgnoreCase))
                return true;


            return false;
        };
        //-------------
        //------------
        private void SelectedItemsChanged(HashSet<TaskData> items)
        {
            // hasSelectionTaskItems simply mirrors whether the set is non-empty.
            if (items.Count() > 0)
            {
                hasSelectionTaskItems = true;
            }
            else
            {
                hasSelectionTaskItems = false;
            }
            // The grid's set object is stored by reference, not copied.
            selectedTaskDataItems = items;
            // Logs the selection as JSON at the front of _events.
            _events.Insert(0, "Event = SelectedItemsChanged, Data = " + System.Text.Json.JsonSerializer.Serialize(items));

        }



        [Inject]
        private IDialogService DialogService { get; set; }
        /// <summary>
        /// Shows an OK-only message box through the injected MudBlazor dialog service and completes
        /// when it is dismissed.
        /// </summary>
        private async Task ShowMessageBoxAsync(string title, string message)
        {
            await DialogService.ShowMessageBox(title, message, "OK");
        }

        /// <summary>
        /// Injected logger used by every handler here. It is also handed to
        /// OpenFileOrFolder.GetOpenFiles.
        /// </summary>
        [Inject]
        private LoggerMod Logger { get; set; }
    }
}
