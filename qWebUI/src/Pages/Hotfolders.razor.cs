/*
 * Code for the hot folder page, which lists hot folders through a REST endpoint and edits them in
 * a dialog. OnInitializedAsync loads the list and starts a 500 ms timer. On each tick UpdateData
 * refetches the list every tenth tick, or at once after a save or delete has set
 * dataUpdateRequested. Add and Edit put an entry into hotFolderToEdit and open the dialog, and
 * SubmitDialog validates that entry and then POSTs a new one or PUTs an existing one. The three
 * Default parameters support two-way binding and provide the starting values for new hot folders.
 */
using System.Collections.ObjectModel;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.Win32;
using MudBlazor;

namespace qWebUI.Pages
{
    public partial class Hotfolders
    {
        /// <summary>
        /// The callback fires only when the value changes, so a parent pushing back the same value
        /// does not cause another notification.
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

        private bool IsDebug = false;
        private bool IsFRCOnly = false;

        /// <summary>
        /// Used for new hot folders until the parent sets a value.
        /// </summary>
        private int _DefaultMaxAttempts = 1;
        private string _DefaultVideoCodec = "";
        private string _DefaultAudioCodec = "";

        private String apiUrlHotfolders = "http://localhost:1888/hotfolders";

        // dialog parameters
        private DialogOptions dialogOptions = new DialogOptions() { FullWidth = true };
        private bool hotFolderDialogVisible;
        /// <summary>
        /// Chooses between POST (new) and PUT (existing) in SubmitDialog.
        /// </summary>
        private bool isNewHotFolder;
        private HotFolderData hotFolderToEdit = new HotFolderData();

        /// <summary>
        /// Replaced by SelectedItemsChanged whenever the table selection changes.
        /// </summary>
        private HashSet<HotFolderData> selectedHotFolders = new();
        /// <summary>
        /// Null until OnInitializedAsync has finished its first fetch.
        /// </summary>
        private ObservableCollection<HotFolderData> HotFolderList = null;

        private void OnAddHotFolder()
        {
            hotFolderToEdit = HotFoldersUtils.GetDefaultHotFolderData(DefaultVideoCodec, DefaultAudioCodec, DefaultMaxAttempts);
            isNewHotFolder = true;
            hotFolderDialogVisible = true;
        }

        /// <summary>
        /// Edits the first selected row; First throws if nothing is selected.
        /// </summary>
        private void OnEditSelectedHotFolder()
        {
            // The dialog edits a copy, so Cancel leaves the row as it was.
            hotFolderToEdit = new HotFolderData(selectedHotFolders.First());
            isNewHotFolder = false;
            hotFolderDialogVisible = true;
        }

        private void SubmitDialog()
        {
            // The first check covers required fields and the second the rules in
            // ConfigurationValid; either failure keeps the dialog open with the entry unchanged.
            if (!HotFoldersUtils.IsValidHotFolderData(hotFolderToEdit))
            {
                ShowMessageBoxAsync("Missing Field(s)", "Inbox, processing and output folders and the output filename scheme must be set");
                return;
            }
            string errorMessage = "";
            if (!HotFoldersUtils.ConfigurationValid(hotFolderToEdit, ref errorMessage))
            {
                ShowMessageBoxAsync("Invalid Configuration", errorMessage);
                return;
            }

            try
            {
                HttpContent content = new StringContent(HotFoldersUtils.GetHotFolderAsJson(hotFolderToEdit), Encoding.UTF8, "application/json");
                var client = new System.Net.Http.HttpClient();
                // A new entry is POSTed to the collection URL and an existing one is PUT to that
                // URL plus "/" and its Id.
                var response = isNewHotFolder
                    ? client.PostAsync(apiUrlHotfolders, content).Result
                    : client.PutAsync(apiUrlHotfolders + "/" + hotFolderToEdit.Id, content).Result;

                if (response.IsSuccessStatusCode)
                {
                    Logger.LogMessage(LoggerMod.Level.Info, "Hot folder saved " + hotFolderToEdit.sourceInboxFolder);
                }
                else
                {
                    Logger.LogMessage(LoggerMod.Level.Error, "Hot folder save failed.  Status code: " + response.StatusCode.ToString());
                    Logger.LogMessage(LoggerMod.Level.Error, response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage(LoggerMod.Level.Error, "Failed to save hot folder.  Exception: " + ex.Message);
            }

            // The dialog closes and a refresh is requested whether or not the save succeeded; a
            // failure is only logged.
            hotFolderDialogVisible = false;
            dataUpdateRequested = true;
        }

        private void CancelDialog()
        {
            hotFolderDialogVisible = false;
        }

        private void OnDeleteSelectedHotFolders()
        {
            // Each delete is a separate request, so one failure is logged and the remaining
            // selected folders are still sent.
            foreach (HotFolderData hotFolder in selectedHotFolders)
            {
                try
                {
                    HttpClient client = new HttpClient();
                    HttpResponseMessage response = client.DeleteAsync(apiUrlHotfolders + "/" + hotFolder.Id).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.LogMessage(LoggerMod.Level.Error, "Failed to remove hot folder " + hotFolder.Id + ": " + response.StatusCode.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(LoggerMod.Level.Error, "Failed to remove hot folder.  Exception: " + ex.Message);
                }
            }
            dataUpdateRequested = true;
        }

        private void SelectedItemsChanged(HashSet<HotFolderData> items)
        {
            selectedHotFolders = items;
        }

        //---------------
        private System.Threading.Timer dataUpdateTimer;
        private readonly object _lockObject = new object();
        bool dataUpdateRequested = false;
        bool isUpdating = false;
        int updateCount = 0;
        /// <summary>
        /// Runs on a thread-pool thread every 500 ms, so ten ticks make the regular 5-second
        /// refresh.
        /// </summary>
        private async void UpdateData(object state)
        {
            // one refresh at a time, every 5 seconds or at once when requested
            lock (_lockObject)
            {
                if (isUpdating)
                {
                    return;
                }
                updateCount++;
                // Setting the count to 100 passes the check below on this tick, so a requested
                // refresh comes within 500 ms.
                if (dataUpdateRequested) { updateCount = 100; }
                if (updateCount < 10) return;
                isUpdating = true;
            }
            // A null result leaves the displayed list unchanged.
            ObservableCollection<HotFolderData> newHotFolderList = await HotFoldersUtils.FetchHotFoldersAsync(apiUrlHotfolders);
            if (newHotFolderList != null)
            {
                // The timer thread is not the renderer's, so the list change and the re-render are
                // sent through InvokeAsync.
                InvokeAsync(() => { HotFoldersUtils.UpdateHotFolderList(HotFolderList, newHotFolderList); StateHasChanged(); });
            }

            dataUpdateRequested = false;
            updateCount = 0;
            isUpdating = false;
        }

        protected override async Task OnInitializedAsync()
        {
            // A failed first fetch gives an empty list so the page can still render.
            HotFolderList = await HotFoldersUtils.FetchHotFoldersAsync(apiUrlHotfolders) ?? new ObservableCollection<HotFolderData>();
            // Starts immediately, then ticks every 500 ms.
            dataUpdateTimer = new System.Threading.Timer(UpdateData, null, 0, 500);
            // The FRC-only flag depends only on whether this registry value exists.
            IsFRCOnly = MiscUtils.RegistryKeyExists(RegistryHive.LocalMachine, @"SOFTWARE\callaRia\FRC", "fct");
        }

        [Inject]
        private IDialogService DialogService { get; set; }
        private async Task ShowMessageBoxAsync(string title, string message)
        {
            await DialogService.ShowMessageBox(title, message, "OK");
        }

        [Inject]
        private LoggerMod Logger { get; set; }
    }
}
