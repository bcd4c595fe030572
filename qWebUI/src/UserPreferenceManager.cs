/*
 * Stores each preference as a text file named key + ".txt" under
 * CommonApplicationData\DorrarelFlow, the same folder OpenFileOrFolder uses for its GUID files.
 * The constructor creates the folder so later writes find it. A failed save is silently dropped,
 * and reading a missing key gives an empty string, so an unsaved key cannot be told apart from one
 * saved as empty.
 */
using System;
using System.IO;

namespace qWebUI
{
    public class UserPreferenceManager
    {
        private string userAppDataFolder;
        private string appName = "DorrarelFlow";

        public UserPreferenceManager()
        {
            userAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string folder = Path.Combine(userAppDataFolder, appName);
            Directory.CreateDirectory(folder);
        }

        public void SaveUserPreference(string key, string value)
        {
            try
            {
                // The key goes straight into the filename, so it must be valid as a file name.
                string path = Path.Combine(userAppDataFolder, appName, key + ".txt");
                File.WriteAllText(path, value);
            }
            catch (Exception ex)
            {
            }
        }

        public string GetUserPreference(string key)
        {
            string path = Path.Combine(userAppDataFolder, appName, key + ".txt");

            if (File.Exists(path))
            {
                return File.ReadAllText(path);
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
