/*
 * Reads integer settings from a REST resource whose entries are JSON objects, with a fixed
 * fallback when a setting can't be found or parsed. GetSetting walks the IDs listed at baseUrl,
 * fetches each entry in turn and returns the first value found under the key. The typed getters
 * convert that value and default to 1 task slot and 15 minutes.
 */
using dbmng;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dbMngLib
{
    public class HelperSettingREST
    {
        /// <summary>
        /// Example: if the first entry holding the key has "taskSlots": 4, GetSetting gives "4" and
        /// this returns 4. A missing key or a value such as "four" gives 1.
        /// </summary>
        public static int GetTaskSlots(string baseUrl, LoggerMod logger)
        {
            string val = GetSetting(baseUrl, "taskSlots", logger);
            if (val == "") return 1;
            try
            {
                return Convert.ToInt32(val);
            } 
            catch (Exception ex)
            {
                logger.LogMessage(LoggerMod.Level.Error, "Failed to get TaskSlots.  " + ex.Message);
            }
            return 1;
            
        }
        public static int GetTaskTimeoutMinutes(string baseUrl, LoggerMod logger)
        {
            string val = GetSetting(baseUrl, "taskTimeoutMinutes", logger);
            if (val == "") return 15;
            try
            {
                return Convert.ToInt32(val);
            }
            catch (Exception ex)
            {
                logger.LogMessage(LoggerMod.Level.Error, "Failed to get taskTimeoutMinutes.  " + ex.Message);
            }
            return 15;


        }


        /// <summary>
        /// Costs one GET for the list plus one per entry until the key is found. baseUrl + "/" + id
        /// assumes baseUrl has no trailing slash. An entry that can't be fetched comes back as an
        /// empty string, which fails to parse; the error is logged and the search moves on to the
        /// next ID.
        /// </summary>
        private static string GetSetting(string baseUrl, string key, LoggerMod logger)
        {
            //get all the setting ids
            List<String> settingIDs = dbMngLib.HelperHttpClient.GetStringListFromApi(baseUrl, logger);
            for (int i = 0; i < settingIDs.Count; i++)
            {
                try
                {
                    string settingURL = baseUrl + "/" + settingIDs[i];
                    string jsonItem = dbMngLib.HelperHttpClient.GetJsonDataFromApi(settingURL, logger);
                    JObject json = JObject.Parse(jsonItem);
                    JToken theSetting;
                    if (json.TryGetValue(key, out theSetting))
                    {
                        // Value<string>() turns a JSON number such as 4 into the text "4", which
                        // the callers convert back to an integer.
                        return theSetting.Value<string>();

                    }
                }
                catch (Exception) {
                    logger.LogMessage(LoggerMod.Level.Error, "Unable to get setting from db");
                }
            }
            return "";
        }
    }
}
