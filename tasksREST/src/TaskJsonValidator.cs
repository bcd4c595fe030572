/*
 * Checks task JSON and fills in the bookkeeping fields a stored task carries. ValidateData
 * requires sourceFilename, outputFilename and taskType, then one more field that depends on the
 * type. TimeReduction tasks are refused whenever Utils.IsFRCOnly returns true.
 * GetDataWithAllFields adds any missing status, counter and timestamp fields and keeps the values
 * the client sent.
 */
using System;
using System.Collections.Generic;
using dbMngLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dbmng
{
    internal class TaskJsonValidator : IJsonItemValidator
    {
        public bool ValidateData(string jsonData, out string errorMessage)
        {
            errorMessage = "";

            try
            {
                // This runs inside the try, so an exception from the license check is reported as
                // "Unexpected error".
                bool frcOnlyLicense = Utils.IsFRCOnly();

                JObject parsed = JObject.Parse(jsonData);

                if (parsed.ContainsKey("sourceFilename") &&
                    parsed.ContainsKey("outputFilename") &&
                    parsed.ContainsKey("taskType"))
                {
                    // A JSON null gives a null string here, which fails every comparison below. A
                    // non-string token such as an object makes the cast throw, which lands in the
                    // general catch.
                    string taskType = (string)parsed["taskType"];
                    // The comparison is case-sensitive, so "frc" falls through to the invalid-type
                    // branch.
                    if (taskType == "FRC")
                    {
                        // Only the key's presence is checked, so a null or non-numeric rate still
                        // passes.
                        if (parsed.ContainsKey("outputFrameRate"))
                            return true;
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
                            return true;
                        else
                        {
                            errorMessage = "missing timeReductionSec";
                            return false;
                        }
                    }
                    else if (taskType == "DummyTask")
                    {
                        // DummyTask needs only the three common keys.
                        return true;
                    }
                    else
                    {
                        errorMessage = "Invalid taskType: " + taskType;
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
                // Malformed text makes JObject.Parse throw a JsonException subtype.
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
            // Backslashes are escaped twice, once for C# and once for JSON, so the decoded output
            // path is C:\temp\out.mp4.
            return "{\"sourceFilename\":\"C:\\\\temp\\\\my source\\\\mysrc\\\\src.mp4\"," + 
                "\"outputFilename\":\"C:\\\\temp\\\\out.mp4\"," + 
                "\"outputFrameRate\":\"50.0\"," +
                "\"taskType\":\"FRC\"}";
        }

        public string GetDataWithAllFields(string jsonData)
        {
            // The parsed result is discarded. The call makes input that is not a JSON object throw
            // here, and the exception goes to the caller.
            JObject.Parse(jsonData);
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);

            EnsureKeyExists(data, "error" , "");
            EnsureKeyExists(data, "progressPct" , "0.0");
            EnsureKeyExists(data, "info" , "");
            EnsureKeyExists(data, "status" , "queue");
            EnsureKeyExists(data, "maxAttempts" , "0");
            EnsureKeyExists(data, "attempts" , "0");
            EnsureKeyExists(data, "processID" , "");
            EnsureKeyExists(data, "sourceCompletionFolder" , "");
            EnsureKeyExists(data, "sourceErrorFolder" , "");
            
            // Local time is used. Json.NET writes it as an ISO 8601 string, and only when the
            // client sent no dtCreation.
            DateTime now = DateTime.Now;
            EnsureKeyExists(data, "dtCreation" , now);
            EnsureKeyExists(data, "dtStart" , "");
            EnsureKeyExists(data, "dtEnd" , "");
            EnsureKeyExists(data, "dtLastProgressSet" , "");


            return JsonConvert.SerializeObject(data);
        }

        private static void EnsureKeyExists(Dictionary<string, object> data, string key, object defaultValue)
        {
            // A key that is present with a null value counts as present and is left unchanged.
            if (!data.ContainsKey(key))
            {
                data[key] = defaultValue;
            }
        }




    }
}
