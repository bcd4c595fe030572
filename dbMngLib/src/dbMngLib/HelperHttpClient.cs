/*
 * Thin synchronous wrappers over HttpClient for GET and PUT against REST endpoints such as the
 * ones dbREST serves. Each call creates and disposes its own HttpClient and blocks on the task's
 * Result. On a non-success status or any exception, it writes the status or message and the URL to
 * the console and the log instead of throwing. Callers get a fallback value instead of an error:
 * an empty list or an empty string.
 */
using dbmng;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace dbMngLib
{
    public class HelperHttpClient
    {
        /// <summary>
        /// GETs the URL and parses the body as a JSON array of strings, for example ["a1","b2"]
        /// from dbREST's list route. A failed request, or a body that is not such an array, leaves
        /// the empty list, which is what gets returned. An empty result can therefore mean either
        /// no entries or a failure.
        /// </summary>
        public static List<String> GetStringListFromApi(string baseUrl, LoggerMod logger)
        {
            List<String> list = new List<string>();
            try
            {
                using (var httpClient = new HttpClient())
                {
                    HttpResponseMessage response = httpClient.GetAsync(baseUrl).Result;

                    // Only 2xx codes count as success; a 404 from dbREST, for instance, is logged
                    // and yields the empty list.
                    if (response.IsSuccessStatusCode)
                    {
                        string responseBody = response.Content.ReadAsStringAsync().Result;
                        list = JsonConvert.DeserializeObject<List<String>>(responseBody);
                    }
                    else
                    {
                        Console.WriteLine($"API request failed with status code: {response.StatusCode}");
                        logger.LogMessage(LoggerMod.Level.Error, $"GetStringListFromApi: API request failed with status code: {response.StatusCode}");
                        logger.LogMessage(LoggerMod.Level.Error, "GetStringListFromApi: url: "+baseUrl);

                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, "GetStringListFromApi: Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, "GetStringListFromApi: url: " +  baseUrl);
            }
            return list;
        }

        /// <summary>
        /// Returns the raw body of a GET, or an empty string when the status is not 2xx or the call
        /// throws. Callers that parse the result must expect an empty string.
        /// </summary>
        public static string GetJsonDataFromApi(string url, LoggerMod logger)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var response = httpClient.GetAsync(url).Result;

                    if (response.IsSuccessStatusCode)
                    {
                        // ReadAsStringAsync().Result blocks the calling thread until the whole
                        // body has been read.
                        return response.Content.ReadAsStringAsync().Result;
                    }
                    else
                    {
                        Console.WriteLine($"API request failed with status code: {response.StatusCode}");
                        logger.LogMessage(LoggerMod.Level.Error, $"GetJsonDataFromApi: API request failed with status code: {response.StatusCode}");
                        logger.LogMessage(LoggerMod.Level.Error, "GetJsonDataFromAPI: URL: " + url);


                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, "GetJsonDataFromApi: Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, "GetJsonDataFromAPI: URL: " + url);



            }
            return string.Empty;
        }

        // Update the JSON data of an existing entry using its URL
        public static string UpdateJsonDataWithApi(string url, string newJsonData, LoggerMod logger)
        {
            // Sends newJsonData as a UTF-8 application/json PUT body and returns the response body
            // on a 2xx status. Against dbREST that body is "Modified <id>"; a 400 from failed
            // validation or a 404 for an unknown ID ends in an empty string.
            try
            {
                using (var httpClient = new HttpClient())
                {
                    StringContent content = new StringContent(newJsonData, Encoding.UTF8, "application/json");
                    var response = httpClient.PutAsync(url, content).Result;

                    if (response.IsSuccessStatusCode)
                    {
                        return response.Content.ReadAsStringAsync().Result;
                    }
                    else
                    {
                        Console.WriteLine($"API request failed with status code: {response.StatusCode}"); 
                        logger.LogMessage(LoggerMod.Level.Error, $"UpdateJsonDataWithApi: API request failed with status code: {response.StatusCode}");

                        logger.LogMessage(LoggerMod.Level.Error, "UpdateJsonDataWithApi: URL: " + url);

                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, "UpdateJsonDataWithApi: Error: " + ex.Message);
                logger.LogMessage(LoggerMod.Level.Error, "UpdateJsonDataWithApi: URL: " + url);

            }
            return string.Empty;
        }
    }
}
