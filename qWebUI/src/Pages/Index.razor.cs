/*
 * Code-behind for the Index page. It asks browser-side JavaScript for the files the user picked
 * and keeps the chosen name and full path in two fields. It also exposes dark mode, default codecs
 * and maximum attempts as properties whose setters save each change through UserPreferenceManager.
 * OnInitialized reads the stored preferences back through those same setters, falls back to
 * built-in defaults, and raises the license notice when no license instance ID is stored.
 * CloseLicensePopOver later clears that notice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using MudBlazor;

using log4net;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace qWebUI.Pages
{
    public partial class Index
    {
        private async Task SelectFile()
        {
            FileInfo fileInfo;
            try
            {
                // The script's result is deserialized into the nested FileInfo type; a JSException
                // makes the method return early, leaving the previous selection untouched.
                fileInfo = await JSRuntime.InvokeAsync<FileInfo>("blazorGetFileName");
            }
            catch (JSException)
            {
                return;
            }

            if (fileInfo != null)
            {
                selectedFileName = fileInfo.Name;
                selectedFileFullPath = fileInfo.FullPath;
            }
        }

        private async Task SelectFiles()
        {
            FileInfo[] fileInfos;
            try
            {
                fileInfos = await JSRuntime.InvokeAsync<FileInfo[]>("blazorGetFileNames");
            }
            catch (JSException)
            {
                return;
            }

            // Only the first returned file is kept, in the same two fields SelectFile fills, so a
            // multi-file pick ends up as a single selection.
            if (fileInfos != null)
            { 
                selectedFileName = fileInfos[0].Name;
                selectedFileFullPath = fileInfos[0].FullPath;
            }
        }

        private async Task ShowSampleFileInExplorer()
        {
            var path = @"C:\temp\ffmvp.txt";
            // The /select switch makes Explorer open the containing folder with that file
            // highlighted; the quotes keep a path containing spaces as one argument.
            var argument = "/select, \"" + path + "\"";
            Process.Start("explorer.exe", argument);
        }

        [Inject]
        private LoggerMod Logger { get; set; }

        [Inject]
        private HttpClient http { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        private UserPreferenceManager userPrefs = new UserPreferenceManager();


        private bool _useDarkMode = true;
        public bool UseDarkMode
        {
            get { return _useDarkMode; }
            set
            {
                // Saving only on an actual change avoids rewriting the same value; dark mode is
                // stored as "1" or "0", which OnInitialized reads back.
                if (_useDarkMode != value)
                {
                    _useDarkMode = value;

                    if (_useDarkMode == true)
                    {
                        userPrefs.SaveUserPreference("UseDarkMode", "1");
                    }
                    else 
                    {
                        userPrefs.SaveUserPreference("UseDarkMode", "0");
                    }
                }
            }
        }

        private string selectedFileName;
        private string selectedFileFullPath;

        private string _DefaultVideoCodec = "H.264";
        public string DefaultVideoCodec
        {
            get { return _DefaultVideoCodec; }
            set
            {
                if (_DefaultVideoCodec != value)
                {
                    _DefaultVideoCodec = value;
                    userPrefs.SaveUserPreference("DefaultVideoCodec", _DefaultVideoCodec);
                }
            }
        }

        private string _DefaultAudioCodec = "AAC";
        public string DefaultAudioCodec
        {
            get { return _DefaultAudioCodec; }
            set
            {
                if (_DefaultAudioCodec != value)
                {
                    _DefaultAudioCodec = value;
                    userPrefs.SaveUserPreference("DefaultAudioCodec", _DefaultAudioCodec);
                }
            }
        }

        private int _DefaultMaxAttempts = 1;
        public int DefaultMaxAttempts
        {
            get { return _DefaultMaxAttempts; }
            set
            {
                if (_DefaultMaxAttempts != value)
                {
                    _DefaultMaxAttempts = value;
                    // The count is stored as text and parsed with Convert.ToInt32 when the page
                    // initializes.
                    userPrefs.SaveUserPreference("DefaultMaxAttempts", _DefaultMaxAttempts.ToString());
                }
            }
        }

        /// <summary>
        /// Shape that the JavaScript pick results are deserialized into; inside this class it hides
        /// System.IO.FileInfo, despite the System.IO import.
        /// </summary>
        public class FileInfo
        {
            public string Name { get; set; }
            public string FullPath { get; set; }
        }

        protected override void OnInitialized()
        {
            // Only an explicit "0" turns dark mode off; any other stored value keeps the default
            // of true. Because the field starts as true, this assignment also writes "0" back
            // through the setter.
            string loadDarkMode = userPrefs.GetUserPreference("UseDarkMode");
            if (loadDarkMode == "0")
            {
                UseDarkMode = false;
            }

            // Assigning through the property saves whatever was read; if that value is blank, the
            // fallback assignment then saves "H.264" instead.
            DefaultVideoCodec = userPrefs.GetUserPreference("DefaultVideoCodec");
            if (DefaultVideoCodec == "")
            {
                DefaultVideoCodec = "H.264";
            }


            DefaultAudioCodec = userPrefs.GetUserPreference("DefaultAudioCodec");
            if (DefaultAudioCodec == "")
            {
                DefaultAudioCodec = "AAC";
            }

            string loadMaxAttempts = userPrefs.GetUserPreference("DefaultMaxAttempts");
            try 
            {
                // A value that Convert.ToInt32 cannot parse throws and is swallowed, so the
                // default of 1 stays; a parsed value such as "3" is assigned and saved back as
                // "3".
                DefaultMaxAttempts = Convert.ToInt32(loadMaxAttempts);
            }
            catch (Exception)
            {
            }


            string loadLicSerial = userPrefs.GetUserPreference("licenseInstanceID");
            if (loadLicSerial == "")
            {
                // Set when no license instance ID is stored; CloseLicensePopOver clears it again.
                showNoLicenseActivated = true;
            }
        }

        bool showNoLicenseActivated = false;
        private void CloseLicensePopOver()
        {
            showNoLicenseActivated = false;
        }
    }
}
