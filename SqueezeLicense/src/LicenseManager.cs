/*
 * Wraps an HTTP licensing API with calls that activate, deactivate and validate license keys. Each
 * public method builds a form-urlencoded payload with Encode, posts it through SendRequestAsync,
 * and parses the JSON reply into a tuple of a success flag, optional identifiers and an error
 * text. On a success status the result rests on a boolean field in the reply; on a failure status
 * or transport exception the method returns the reply's "error" field, or the raw text if that
 * cannot be parsed. No instance state is shared beyond the static base URL.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace SqueezeLicense
{
    public class LicenseManager
    {
        /// <summary>
        /// Read once when the type is first used, so changing LICENSE_API_URL afterwards has no
        /// effect until the process restarts.
        /// </summary>
        private static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("LICENSE_API_URL") ?? "https://api.lemonsqueezy.com";

        public LicenseManager()
        {
        }

        // Activate a license
        public async Task<(bool success, string? instance_id, string? productId , string? error)> ActivateLicenseAsync(string license_key, string instance_name)
        {
            string endpoint = "v1/licenses/activate";
            // Both values are percent-escaped, so keys or names holding '&' or '=' cannot break
            // the form fields.
            string payload = $"license_key={Encode(license_key)}&instance_name={Encode(instance_name)}";

            (bool success, string response) = await SendRequestAsync(endpoint, payload);
            // A success status only means the request reached the server; whether the license was
            // activated is decided by the JSON body below.
            if (success)
            {
                try
                {
                    // Any missing key makes the indexer yield null and ToString throw, which the
                    // catch turns into a parse-error message with null identifiers.
                    var jsonResponse = JObject.Parse(response);
                    var activated = jsonResponse["activated"].ToString();
                    var instance_id = jsonResponse["instance"]["id"].ToString();
                    var product_id = jsonResponse["meta"]["product_id"].ToString();
                    // Newtonsoft renders a JSON boolean true as "True", so this compares against
                    // .NET's bool spelling, not the lowercase JSON literal.
                    if (activated == "True")
                    {
                        return (true, instance_id , product_id , null);
                    }
                    else
                    {
                        var error = jsonResponse["error"].ToString();
                        // The instance and product ids read above are still returned alongside the
                        // error when activation is refused.
                        return (false, instance_id , product_id , error);
                    }
                }
                catch (Exception ex)
                {
                    return (false, null, null , $"Error parsing JSON response: {ex.Message}");
                }
            }
            else
            {
                try
                {
                    // On a failed send, response holds either the server's error body or
                    // SendRequestAsync's own message; the latter is not JSON and falls through to
                    // the raw return.
                    var jsonResponse = JObject.Parse(response);
                    var error = jsonResponse["error"].ToString();
                    return (false, null, null, error); // Return parsed error message
                }
                catch (Exception)
                {
                    return (false, null, null, response); // Return raw error response if parsing fails
                }
            }
        }

        // Deactivate a license
        public async Task<(bool, string)> DeactivateLicenseAsync(string license_key, string instance_id)
        {
            string endpoint = "v1/licenses/deactivate";
            // The deactivation reply carries no product id, so only the flag and error text are
            // returned.
            string payload = $"license_key={Encode(license_key)}&instance_id={Encode(instance_id)}";
            (bool success, string response) = await SendRequestAsync(endpoint, payload);

            if (success)
            {
                try
                {
                    var jsonResponse = JObject.Parse(response);
                    var deactivated = jsonResponse["deactivated"].ToString();
                    // Same "True" comparison as activation, applied to the "deactivated" field.
                    if (deactivated == "True")
                    {
                        return (true, null);
                    }
                    else
                    {
                        var error = jsonResponse["error"].ToString();
                        return (false, error);
                    }
                }
                catch (Exception ex)
                {
                    return (false, $"Error parsing JSON response: {ex.Message}");
                }
            }
            else
            {
                try
                {
                    var jsonResponse = JObject.Parse(response);
                    var error = jsonResponse["error"].ToString();
                    return (false, error); // Return parsed error message
                }
                catch (Exception)
                {
                    return (false, response); // Return raw error response if parsing fails
                }
            }
        }

        /// <returns>A tuple with the format (isValid: bool, productId: string?, errorMessage: string?).</returns>
        // Validate an activated license
        public async Task<(bool, string?, string?)> ValidateActivatedLicenseAsync(string license_key, string instance_id)
        {
            // Only the empty string is rejected here without a network call; a null instance_id is
            // sent as an empty field because Encode maps null to "".
            if (instance_id == "")
            {
                string error = "The license has not been activated";
                // Unlike the other failure paths, the product id here is an empty string rather
                // than null.
                return (false, "" , error);
            }
            else
            {
                string endpoint = "v1/licenses/validate";
                // Sends the instance id so the server checks the key against that specific
                // activation.
                string payload = $"license_key={Encode(license_key)}&instance_id={Encode(instance_id)}";

                (bool success, string response) = await SendRequestAsync(endpoint, payload);

                if (success)
                {
                    try
                    {
                        var jsonResponse = JObject.Parse(response);
                        var valid = jsonResponse["valid"].ToString();
                        // Read before the validity check, so a reply lacking meta.product_id ends
                        // in the parse-error path even if "valid" is true.
                        var product_id = jsonResponse["meta"]["product_id"].ToString();

                        if (valid == "True")
                        {
                            return (true, product_id, null);
                        }
                        else
                        {
                            var error = jsonResponse["error"].ToString();
                            return (false , product_id ,error);
                        }
                    }
                    catch (Exception ex)
                    {
                        return (false, null, $"Error parsing JSON response: {ex.Message}");
                    }
                }
                else
                {
                    try
                    {
                        var jsonResponse = JObject.Parse(response);
                        var error = jsonResponse["error"].ToString();
                        return (false, null, error); // Return parsed error message
                    }
                    catch (Exception)
                    {
                        return (false, null, response); // Return raw error response if parsing fails
                    }
                }
            }            
        }

        // Validate a license without instance_id
        public async Task<(bool, string?, string?)> ValidateLicenseWithoutActivationLimitAsync(string license_key)
        {
            //for validate without loss a credit for activate will use
            string endpoint = "v1/licenses/validate";
            // Only the key is sent, with no instance_id, so the server validates the key itself
            // rather than one activation.
            string payload = $"license_key={Encode(license_key)}";

            (bool success, string response) = await SendRequestAsync(endpoint, payload);

            if (success)
            {
                try
                {
                    var jsonResponse = JObject.Parse(response);
                    var valid = jsonResponse["valid"].ToString();
                    var product_id = jsonResponse["meta"]["product_id"].ToString();

                    // A refused key still reports the product id parsed from meta, letting callers
                    // see which product it belongs to.
                    if (valid == "True")
                    {
                        return (true, product_id, null);
                    }
                    else
                    {
                        var error = jsonResponse["error"].ToString();
                        return (false, product_id, error);
                    }
                }
                catch (Exception ex)
                {
                    return (false, null, $"Error parsing JSON response: {ex.Message}");
                }
            }
            else
            {
                try
                {
                    var jsonResponse = JObject.Parse(response);
                    var error = jsonResponse["error"].ToString();
                    return (false, null, error); // Return parsed error message
                }
                catch (Exception)
                {
                    return (false, null, response); // Return raw error response if parsing fails
                }
            }
        }

        // Encode a value for a form-urlencoded payload
        private static string Encode(string? value)
        {
            // Null becomes an empty field; for example "a b&c" encodes to "a%20b%26c".
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        // Helper function to send HTTP requests
        private async Task<(bool, string)> SendRequestAsync(string endpoint, string payload)
        {
            // A new client is created and disposed for every request, so no connection or header
            // state carries across calls.
            using (var client = new HttpClient())
            {
                try
                {
                    // The payload is already escaped by Encode, so it is sent as-is under the
                    // form-urlencoded content type.
                    var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
                    // Base URL and endpoint are joined with one slash, giving e.g.
                    // "{ApiBaseUrl}/v1/licenses/validate".
                    var response = await client.PostAsync($"{ApiBaseUrl}/{endpoint}", content);
                    var responseString = await response.Content.ReadAsStringAsync();
                    // The body is returned even for non-success statuses so callers can pull the
                    // server's "error" field from it.
                    return (response.IsSuccessStatusCode, responseString);
                }
                catch (Exception ex)
                {
                    // Network or timeout failures become a plain-text message, which callers fail
                    // to parse as JSON and pass back unchanged as the error.
                    var responseString = $"Error sending request: {ex.Message}";
                    return (false, responseString); // Return error message
                }
            }
        }
    }
}
