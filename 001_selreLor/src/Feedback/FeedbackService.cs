/*
 * Posts a feedback request as JSON to the endpoint taken from
 * `ServiceConfigurationProvider.Current`. One `HttpClient` is shared by every call, with a
 * 15-second timeout. Any non-success status is raised as an exception carrying the status code and
 * response body, so the caller can display that message.
 */
using selreLor.Configuration;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace selreLor.Feedback
{
    internal static class FeedbackService
    {
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        public static async Task SendAsync(FeedbackRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var json = JsonConvert.SerializeObject(request);

            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await HttpClient.PostAsync(ServiceConfigurationProvider.Current.FeedbackApiEndpoint, content))
            {
                // The exception message includes the raw response body; the feedback window shows
                // it to the user.
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    throw new InvalidOperationException($"Feedback API returned HTTP {(int)response.StatusCode}. {body}");
                }
            }
        }
    }
}
