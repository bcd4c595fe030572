using Microsoft.Win32;

namespace dbMngLib
{
    public class Utils
    {

        /// <summary>
        /// Only checks that the value exists under HKLM; its content is not read.
        /// </summary>
        public static bool IsFRCOnly()
        {
            string fullKeyPath = @"SOFTWARE\callaRia\FRC";
            string valueName = "fct";
            return RegistryKeyExists(RegistryHive.LocalMachine, fullKeyPath, valueName);
        }

        /// <summary>
        /// Check if Register Key exists in System Register
        /// </summary>
        /// <param name="hive">Register Hive</param>
        /// <param name="subKey">Register Path</param>
        /// <param name="valueName">Register Value</param>
        /// <returns>TRUE if Register is exists, else return FALSE</returns>
        public static bool RegistryKeyExists(RegistryHive hive, string subKey, string valueName)
        {
            try
            {
                // Opens the 64-bit view so a 32-bit process reads the same keys.
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    using (RegistryKey key = localKey.OpenSubKey(subKey))
                    {
                        return key != null && key.GetValue(valueName) != null;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error checking registry key: " + ex.Message);
                // Any error, including missing permission, counts as not present.
                return false;
            }
        }
    }
}
