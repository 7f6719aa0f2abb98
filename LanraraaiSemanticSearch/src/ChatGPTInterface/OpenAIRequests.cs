/*
 * Posts a JSON request to an OpenAI-style endpoint (the URL comes from the settings) with the API key
 * as a bearer token, and returns the parsed JSON answer; a non-success status throws with the
 * server's message.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ChatGPTInterface
{
    internal static class OpenAIRequests
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        internal static async Task<JObject> PostAsync(string url, string apiKey, JObject body)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        string message = json;
                        try { message = (string)JObject.Parse(json)["error"]?["message"] ?? json; } catch { }
                        throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {message}");
                    }
                    return JObject.Parse(json);
                }
            }
        }

        /// <summary>
        /// The embedding vector of one text.
        /// </summary>
        internal static async Task<float[]> GetEmbeddingAsync(string url, string model, string apiKey, string input)
        {
            var answer = await PostAsync(url, apiKey, new JObject { ["model"] = model, ["input"] = input }).ConfigureAwait(false);
            return answer["data"][0]["embedding"].ToObject<float[]>();
        }
    }
}
