/*
 * Sends an authenticated GET through a caller-supplied HttpClient and passes the parsed JSON
 * object to a callback on success, or writes the status and body to the console on failure. It
 * changes the client's default headers, so those headers persist on later requests made with the
 * same HttpClient.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using static System.Net.WebRequestMethods;

namespace AadIfLibrary
{
    public class ProtectedApiCallHelper
    {
        public ProtectedApiCallHelper(HttpClient httpClient)
        {
            HttpClient = httpClient;
        }

        /// <summary>
        /// Supplied by the caller and not disposed here.
        /// </summary>
        protected HttpClient HttpClient { get; private set; }

        public async Task CallWebApiAndProcessResultASync(string webApiUrl, string accessToken, Action<JObject> processResult)
        {
            // A null or empty token sends nothing and never calls the callback.
            if (!string.IsNullOrEmpty(accessToken))
            {
                HttpRequestHeaders defaultRequestHeaders = HttpClient.DefaultRequestHeaders;
                // The check keeps a reused client from gaining a second JSON Accept entry.
                if (defaultRequestHeaders.Accept == null || !defaultRequestHeaders.Accept.Any(m => m.MediaType == "application/json"))
                {
                    HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                }
                // Replaced on every call, so with a shared client the most recent token is used.
                defaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", accessToken);
                HttpResponseMessage response = await HttpClient.GetAsync(webApiUrl);

                if (response.IsSuccessStatusCode)
                {
                    // Valid JSON that is not an object, such as an array, makes result null, and
                    // the callback then receives null.
                    JObject result = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync()) as JObject;
                    Console.ForegroundColor = ConsoleColor.Gray;
                    processResult(result);
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(string.Format("Failed to call the Web Api: {0}", response.StatusCode));
                    string content = await response.Content.ReadAsStringAsync();
                    Console.WriteLine("Content: " + content);
                }

                // Runs after both the success and failure branches.
                Console.ResetColor();
            }
        }
    }

}
