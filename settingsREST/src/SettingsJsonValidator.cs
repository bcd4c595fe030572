/*
 * Accepts settings JSON if it parses as a JSON object, without checking any field; a failure
 * returns false with a message in the out parameter, and the other two methods give a fixed sample
 * and return their input unchanged.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace dbmng
{
    class SettingsJsonValidator : IJsonItemValidator
    {
        public bool ValidateData(string jsonData, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                // Both malformed text and valid JSON that is not an object, such as an array,
                // throw here.
                JObject model = JObject.Parse(jsonData);
                return true;
            }
            catch (JsonException)
            {
                errorMessage = "The data was not proper json";
                return false;
            }
            catch (Exception e)
            {
                errorMessage = "Unexpected error: " + e.Message;
                return false;
            }
        }

        public string GetValidExample()
        {
            return "{\"taskslots\":\"2\"}";
        }

        public string GetDataWithAllFields(string jsonData)
        {
            return jsonData;
        }
    }
}
