/*
 * Small static helpers for the UI: opening a file's location through OpenFileOrFolder, formatting
 * an optional timestamp, and checking whether a registry value exists.
 */
using Microsoft.Win32;
using System;

namespace qWebUI
{
    public class MiscUtils
    {
        public static void OpenFileLocation(string filePath)
        {
            OpenFileOrFolder.ShowFileInWindowsExplorer(filePath);
        }

        /// <summary>
        /// Uses a 24-hour clock and is sortable as text. Null gives an empty string.
        /// </summary>
        public static string FormatDateTime(DateTime? date)
        {
            if (date.HasValue)
            {
                return date.Value.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return string.Empty;
        }

        /// <summary>
        /// Always reads the 64-bit registry view. Any value type counts as present. Errors are
        /// written to the console and give false.
        /// </summary>
        public static bool RegistryKeyExists(RegistryHive hive, string subKey, string valueName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    using (RegistryKey key = baseKey.OpenSubKey(subKey))
                    {
                        return key != null && key.GetValue(valueName) != null;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error checking registry key: " + ex.Message);
                return false;
            }
        }

    }
}
