/*
 * Blocking HTTP GET helpers that do not throw. Each one creates its own HttpClient and waits on
 * .Result. On a non-success status or any exception it writes the error to both the console and
 * the logger, then returns an empty value. GetStringListFromApi decodes a JSON array of strings;
 * GetJsonDataFromApi returns the raw body text.
 */
using dbmng;
using Newtonsoft.Json;
using System.Net.Http;

namespace dbMngLib
{
    public class HttpClientHelper
    {
        public static List<string> GetStringListFromApi(string baseUrl, LoggerMod logger)
        {
            // Create a new HttpClient instance
            List<string> ret = new List<string>();
            // ret starts as an empty list, so a failed request returns an empty list rather than
            // null. A successful body of literal JSON null still deserializes to null.
            try
            {
                using(HttpClient httpClient = new HttpClient())
                {
                

                // Send a GET request to the server 
                HttpResponseMessage response = httpClient.GetAsync(baseUrl).Result;

                // Only a 2xx status is deserialized. A body that is not a JSON string array makes
                // DeserializeObject throw, and the catch below then returns the empty list.
                if (response.IsSuccessStatusCode)
                {
                    // Deserialize the response content into a List<string>
                    ret = JsonConvert.DeserializeObject<List<string>>(response.Content.ReadAsStringAsync().Result);
                }
                else
                {
                    Console.WriteLine($"API request failed with status code: {response.StatusCode}");
                    logger.LogMessage(LoggerMod.Level.Error, $"GetStringListFromApi: API request failed with status code: {response.StatusCode}");
                    logger.LogMessage(LoggerMod.Level.Error, $"GetStringListFromApi: url: {baseUrl}");
                }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, "GetStringListFromApi: Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, $"GetStringListFromApi: url: {baseUrl}");
            }

            return ret;
        }

        /// <summary>
        /// Returns the body of a successful GET unchanged. It returns string.Empty on a non-2xx
        /// status or on an exception such as a refused connection, so callers must handle the empty
        /// case before parsing the result as JSON.
        /// </summary>
        public static string GetJsonDataFromApi(string url, LoggerMod logger)
        {
 
            try
            {
                // Create an instance of HttpClient
                using (HttpClient httpClient = new HttpClient())
                {

                    // Send a GET request to the API
                    HttpResponseMessage response = httpClient.GetAsync(url).Result;
                
                    // Check if the request was successful
                    if (response.IsSuccessStatusCode)
                    {
                        // Get the response content
                        return response.Content.ReadAsStringAsync().Result;
                    }
                    else
                    {
                        Console.WriteLine($"API request failed with status code: {response.StatusCode}");
                        logger.LogMessage(LoggerMod.Level.Error, $"GetJsonDataFromApi: API request failed with status code: {response.StatusCode}");
                        logger.LogMessage(LoggerMod.Level.Error, $"GetJsonDataFromAPI: URL: {url}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, "GetJsonDataFromApi: Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, $"GetJsonDataFromAPI: URL: {url}");
            }

            return string.Empty;

        }
 
    }
}
