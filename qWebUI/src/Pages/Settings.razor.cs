/*
 * Backs the settings page: bindable default values, an encoding-slot count kept in a local
 * settings HTTP service, and license activation state kept in user preferences. On first render it
 * loads the version text, reads the stored license key and instance ID, and then scans every
 * settings record for a "taskSlots" entry. Assigning EncodingSlots a new value saves it at once
 * with blocking HTTP calls. Because the field starts at 1, loading any other stored value runs
 * that same save and writes the value back. The activate and deactivate handlers call
 * LicenseManager and keep licenseInstanceID and the stored preferences in step.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using qWebUI;
using Newtonsoft.Json;
using SqueezeLicense;

namespace qWebUI.Pages
{
    [Route("/settings")]
    public partial class Settings
    {
        #region Properties

        private int _DefaultMaxAttempts = 1;
        /// <summary>
        /// The setter raises DefaultMaxAttemptsChanged only when the value actually differs, so
        /// assigning the same value triggers no callback; the callback task is not awaited.
        /// </summary>
        [Parameter] public int DefaultMaxAttempts
        {
            get => _DefaultMaxAttempts;
            set
            {
                if (_DefaultMaxAttempts != value)
                {
                    _DefaultMaxAttempts = value;
                    DefaultMaxAttemptsChanged.InvokeAsync(value);
                }
            }
        }
        [Parameter] public EventCallback<int> DefaultMaxAttemptsChanged { get; set; }



        private int _EncodingSlots = 1;

        /// <summary>
        /// Unlike the bound parameters, a changed value here is persisted straight away by
        /// SaveEncodingSlotsToSettingsAPI, which blocks the caller until the HTTP calls finish.
        /// </summary>
        public int EncodingSlots
        {
            get => _EncodingSlots;
            set
            {
                if (_EncodingSlots != value)
                {
                    _EncodingSlots = value;
                    SaveEncodingSlotsToSettingsAPI(_EncodingSlots);
                }
            }
        }
        [Inject] private IDialogService DialogService { get; set; }
        /// <summary>
        /// The handlers below call this without awaiting, so they carry on before the dialog
        /// closes.
        /// </summary>
        private async Task ShowMessageBoxAsync(string title, string message)
        {
            await DialogService.ShowMessageBox(title, message);
        }
        UserPreferenceManager userPrefs = new UserPreferenceManager();

        private string LicenseStr = "";
        /// <summary>
        /// A non-empty instance ID marks the license as activated, and the two enable/disable
        /// helpers read only this field.
        /// </summary>
        private string licenseInstanceID = "";

        private bool _UseDarkMode = true;
        [Parameter]
        public bool UseDarkMode
        {
            get => _UseDarkMode;
            set
            {
                if (_UseDarkMode != value)
                {
                    _UseDarkMode = value;
                    UseDarkModeChanged.InvokeAsync(value);
                }
            }
        }
        [Parameter] public EventCallback<bool> UseDarkModeChanged { get; set; }


        private string _DefaultVideoCodec = "";
        [Parameter] public string DefaultVideoCodec
        {
            get => _DefaultVideoCodec;
            set
            {
                if (_DefaultVideoCodec != value)
                {
                    _DefaultVideoCodec = value;
                    DefaultVideoCodecChanged.InvokeAsync(value);
                }
            }
        }
        [Parameter] public EventCallback<string> DefaultVideoCodecChanged { get; set; }


        private string _DefaultAudioCodec = "";
        [Parameter] public string DefaultAudioCodec
        {
            get => _DefaultAudioCodec;
            set
            {
                if (_DefaultAudioCodec != value)
                {
                    _DefaultAudioCodec = value;
                    DefaultAudioCodecChanged.InvokeAsync(value);
                }
            }
        }
        [Parameter] public EventCallback<string> DefaultAudioCodecChanged { get; set; }

        /// <summary>
        /// A GET on this URL returns a JSON list of setting IDs; a GET on "/{id}" returns a flat
        /// string-to-string map for one record.
        /// </summary>
        private string apiUrlSettings = "http://localhost:1866/settings";
        #endregion


        #region Methods

        /// <summary>
        /// The count is written as a string, e.g. 4 becomes {"taskSlots":"4"}, which matches the
        /// string-valued dictionaries read back elsewhere.
        /// </summary>
        private string GetEncodingSlotsJson(int nbOfEncodingSlots)
        {
            var data = new Dictionary<string, string> { { "taskSlots", nbOfEncodingSlots.ToString() } };
            var json = System.Text.Json.JsonSerializer.Serialize(data);
            return json;
        }

        /// <summary>
        /// Finds the first settings record that already holds "taskSlots" and PUTs the new value to
        /// it; if no record holds it, POSTs a new record instead. The same content object is used
        /// for whichever request is sent.
        /// </summary>
        private void SaveEncodingSlotsToSettingsAPI(int nbOfEncodingSlots)
        {
            try
            {
                var taskJson = GetEncodingSlotsJson(nbOfEncodingSlots);
                var content = new StringContent(taskJson, Encoding.UTF8, "application/json");

                // Get Settings
                using HttpClient httpClient = new HttpClient();
                // .Result blocks the calling thread, because the property setter that calls this
                // method cannot await.
                string settingIDsJson = httpClient.GetStringAsync(apiUrlSettings).Result;
                // A "null" body deserializes to null, and the foreach below then throws; the catch
                // at the end logs that exception.
                var settingList = JsonConvert.DeserializeObject<List<string>>(settingIDsJson);

                foreach (var setting in settingList)
                {
                    string settingUrl = apiUrlSettings + "/" + setting;
                    string settingJson = httpClient.GetStringAsync(settingUrl).Result;
                    var settings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(settingJson);

                    // Only the first matching record is updated; the return skips the POST whether
                    // the PUT succeeded or failed.
                    if (
                        settings != null && settings.ContainsKey("taskSlots")
                       )
                    {
                        string updateSettingUrl = apiUrlSettings + "/" + setting;
                        var response = httpClient.PutAsync(updateSettingUrl, content).Result;

                        if (response.IsSuccessStatusCode) { Logger.LogMessage(LoggerMod.Level.Info, "Settings Modified (encodingSlots) " + updateSettingUrl); }
                        else
                        {
                            Logger.LogMessage(LoggerMod.Level.Error, "Failed to set encoding slots " + updateSettingUrl);
                            Logger.LogMessage(LoggerMod.Level.Error, response.StatusCode.ToString());

                        }

                        return;
                    }
                }

                // Reached when the list is empty or no record contains "taskSlots".
                var postResponse = httpClient.PostAsync(apiUrlSettings, content).Result;

                if (postResponse.IsSuccessStatusCode) { Logger.LogMessage(LoggerMod.Level.Info, "Settings Added (encodingSlots) " + apiUrlSettings); }
                else
                {
                    Logger.LogMessage(LoggerMod.Level.Error, "Failed to add encoding slots " + apiUrlSettings);
                    Logger.LogMessage(LoggerMod.Level.Error, postResponse.StatusCode.ToString());
                }
            }
            catch (Exception e)
            {
                // Network, HTTP and parse failures are all logged here and not rethrown, so the
                // property keeps its new value even if nothing was saved.
                Logger.LogMessage(LoggerMod.Level.Error, "Exception when setting encoding slots: " + e.Message);
            }
        }

        bool licenseInfoInitialized = false;

        /// <summary>
        /// Version and license data are loaded first, so a failure in the settings scan below does
        /// not stop them from being shown.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                versionContent = await LoadVersionFileAsync();

                InitializeLicenseInfo();

                // Get Settings
                using HttpClient httpClient = new HttpClient();
                string settingIDsJson = await httpClient.GetStringAsync(apiUrlSettings);
                var settingList = JsonConvert.DeserializeObject<List<string>>(settingIDsJson);

                // The scan does not stop at the first match, so if several records hold
                // "taskSlots" the last one read wins, while the save path updates the first one.
                foreach (var setting in settingList)
                {
                    string settingUrl = apiUrlSettings + "/" + setting;
                    string settingJson = await httpClient.GetStringAsync(settingUrl);
                    var settings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(settingJson);

                    if (settings != null)
                    {
                        if (settings.ContainsKey("taskSlots"))
                        {
                            var value = settings["taskSlots"];
                            // Goes through the property setter, so a value other than the current
                            // one is saved again. A non-numeric value makes Convert.ToInt32 throw,
                            // which ends the scan in the catch.
                            EncodingSlots = Convert.ToInt32(value);
                        }


                    }    
                }
            }
            catch (Exception e)
            {
                Logger.LogMessage(LoggerMod.Level.Error, "Exception when reading encoding slots: " + e.Message);
            }
        }

        /// <summary>
        /// Any exception from the preference store is ignored. A field whose read failed keeps its
        /// current value, and the initialized flag is set either way.
        /// </summary>
        private void InitializeLicenseInfo()
        {
            try
            {
                LicenseStr = userPrefs.GetUserPreference("LicenseStr");
                licenseInstanceID = userPrefs.GetUserPreference("licenseInstanceID");
            }
            catch (Exception e) { }

            licenseInfoInitialized = true;
        }

        private void SaveLicenseInfo()
        {
            // Persists only the key; callers store the instance ID themselves before calling this.
            userPrefs.SaveUserPreference("LicenseStr", LicenseStr);
        }

        private string versionContent;

        private async Task<string> LoadVersionFileAsync()
        {
            // The file is read directly from the application's base directory; any failure, such
            // as a missing file, yields the placeholder "x.y.z".
            using (var httpClient = new HttpClient())
            {
                try
                {
                    string applicationDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string filePath = Path.Combine(applicationDirectory, "version.txt");

                    // Read the content of the file as a string
                    return File.ReadAllText(filePath);
                }
                catch (Exception ex)
                {
                    return "x.y.z";
                }
            }
        }


        private bool IsLicenseActivationDisabled()
        {
            // Activation is disabled once an instance ID is held. The deactivation helper below
            // returns the opposite value, so exactly one of the two actions is enabled.
            if (licenseInstanceID != "") { return true; }
            else { return false; }
        }

        private bool IsLicenseDeactivationDisabled()
        {
            if (licenseInstanceID != "") { return false; }
            else { return true; }
        }

        /// <summary>
        /// async void event handler: exceptions from ActivateLicenseAsync are not caught here. An
        /// empty key is rejected before any network call.
        /// </summary>
        private async void OnActivateLicense()
        {
            if (LicenseStr == "")
            {
                ShowMessageBoxAsync("Cannot Active License", "The License key is empty");
                return;
            }


            LicenseManager lm = new LicenseManager();

            var (activate_succ, instanceID, instancesalocation, failureMessage) = await lm.ActivateLicenseAsync(LicenseStr, "DorrarelFlowDesktopApp");

            if (activate_succ)
            {
                // The instance ID is stored and persisted before re-rendering, so the button
                // states and the stored preferences agree when the dialog appears.
                licenseInstanceID = instanceID;
                userPrefs.SaveUserPreference("licenseInstanceID", licenseInstanceID);
                SaveLicenseInfo();
                StateHasChanged();
                ShowMessageBoxAsync("Activation Complete", "The License was activated");
            }
            else
            {
                ShowMessageBoxAsync("Activation Failed", failureMessage);

            }

          
        }

        /// <summary>
        /// There is no empty-key check here; the current key and instance ID are passed as they
        /// are.
        /// </summary>
        private async void OnDeactivateLicense()
        {

            LicenseManager lm = new LicenseManager();

            var (deactivate_succ, failureMessage) = await lm.DeactivateLicenseAsync(LicenseStr, licenseInstanceID);

            if (deactivate_succ)
            {
                // Clearing the ID to "" re-enables activation and disables deactivation on the
                // next render.
                licenseInstanceID = "";
                userPrefs.SaveUserPreference("licenseInstanceID", "");
                SaveLicenseInfo();
                StateHasChanged();
                ShowMessageBoxAsync("Deactivation Complete", "The License was deactivated");
            }
            else
            {
                ShowMessageBoxAsync("Deactivation Failed", failureMessage);

            }


        }

        #endregion

        /// <summary>
        /// Used by the save and load paths to record HTTP results and exceptions.
        /// </summary>
        [Inject] private LoggerMod Logger { get; set; }
    }
}
