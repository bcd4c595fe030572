/*
 * Checks a hot-folder task definition given as JSON text, and fills in defaults before it is
 * stored. ValidateData first requires six keys and keeps the inbox folder distinct from the
 * processing, completion and error folders. It then applies per-task rules: FRC needs
 * outputFrameRate, TimeReduction needs timeReductionSec and a license that is not FRC-only, and
 * DummyTask passes as is. Each failure returns false with a message in errorMessage instead of
 * throwing. GetDataWithAllFields adds info and dtCreation when they are absent, and
 * GetValidExample returns a sample FRC definition.
 */
using dbMngLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dbmng
{
    class HotFolderJsonValidator : IJsonItemValidator
    {
        public bool ValidateData(string jsonData, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                // The license is read before parsing, so any exception it raises is reported
                // through the general catch as an unexpected error.
                bool frcOnlyLicense = Utils.IsFRCOnly();
                
                // Malformed text makes Parse throw, and the JsonException handler turns that into
                // its fixed message.
                JObject parsed = JObject.Parse(jsonData);
                // Only the presence of a key is checked, so a key holding null or a number still
                // passes; outputFolder must be present but is never compared or read afterwards.
                if (parsed.ContainsKey("sourceInboxFolder") &&
                    parsed.ContainsKey("sourceProcessingFolder") &&
                    parsed.ContainsKey("sourceCompletionFolder") &&
                    parsed.ContainsKey("sourceErrorFolder") &&
                    parsed.ContainsKey("outputFolder") &&
                    parsed.ContainsKey("taskType")
                    )
                {
                    // A cast throws if the value is an object or array, and that lands in the
                    // general catch. The comparisons below are exact and case-sensitive, so
                    // "C:\in" and "c:\in" count as different folders, while two null values count
                    // as equal and are rejected.
                    string sourceInboxFolder = (string)parsed["sourceInboxFolder"];
                    string sourceProcessingFolder = (string)parsed["sourceProcessingFolder"];
                    string sourceCompletionFolder = (string)parsed["sourceCompletionFolder"];
                    string sourceErrorFolder = (string)parsed["sourceErrorFolder"];
                    // enforce the inbox folder to be different from the other source folders
                    if (sourceInboxFolder == sourceProcessingFolder)
                    {
                        errorMessage = "sourceInboxFolder must be different from sourceProcessingFolder";
                        return false;
                    }
                    if (sourceInboxFolder == sourceCompletionFolder)
                    {
                        errorMessage = "sourceInboxFolder must be different from sourceCompletionFolder";
                        return false;
                    }
                    if (sourceInboxFolder == sourceErrorFolder)
                    {
                        errorMessage = "sourceInboxFolder must be different from sourceErrorFolder";
                        return false;
                    }
                    string taskType = (string)parsed["taskType"];
                    // taskType is matched exactly, so "frc" falls through to the Unexpected
                    // taskType branch.
                    if (taskType == "FRC")
                    {
                        if (parsed.ContainsKey("outputFrameRate"))
                        {
                            return true;
                        }
                        else
                        {
                            errorMessage = "missing outputFrameRate";
                            return false;
                        }
                    }
                    else if (taskType == "TimeReduction")
                    {
                        if (frcOnlyLicense)
                        {
                            errorMessage = "only FRC is licensed, cannot use time reduction";
                            return false;
                        }
                        if (parsed.ContainsKey("timeReductionSec"))
                        {
                            return true;
                        }
                        else
                        {
                            errorMessage = "missing timeReductionSec";
                            return false;
                        }
                    }
                    // always submit dummy tasks
                    else if (taskType == "DummyTask")
                    {
                        return true;
                    }
                    else
                    {
                        errorMessage = "Unexpected taskType: " + taskType;
                        return false;
                    }
                }
                else
                {
                    errorMessage = "Missing required element";
                    return false;
                }
            }
            catch (JsonException)
            {
                errorMessage = "The data was not proper json";
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = "Unexpected error: " + ex.Message;
                return false;
            }
            
        }
        public string GetValidExample()
        {
            return @"{""sourceInboxFolder"":""C:\\temp\\srcInbox"",""sourceProcessingFolder"":""C:\\temp\\srcProc"",""sourceCompletionFolder"":""C:\\temp\\srcDone"",""sourceErrorFolder"":""C:\\temp\\srscError"",""outputFolder"":""C:\\temp\\output"",""taskType"":""FRC"",""outputFrameRate"":""50.0""}";
        }

        public string GetDataWithAllFields(string jsonData)
        {
            // Parsing first makes malformed text throw before deserialization; nothing in this
            // method catches, so the exception reaches the caller.
            JObject.Parse(jsonData);
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
            EnsureKeyExists(data, "info", "");
            DateTime now = DateTime.Now;
            // dtCreation is the local time of this call and is set only when the caller supplied
            // none; existing info and dtCreation values are kept as they are.
            EnsureKeyExists(data, "dtCreation", now);
            return JsonConvert.SerializeObject(data);
        }
        /// <summary>
        /// Adds the default only when the key is missing, so an existing value is never
        /// overwritten.
        /// </summary>
        static void EnsureKeyExists(Dictionary<string, object> data, string key, object defaultValue)
        {
            if (!data.ContainsKey(key))
            {
                data[key] = defaultValue;
            }
        }
    }
}
