// Stand-in for the Dropbox .NET SDK (not served by the NuGet registry here): only the members PursuitLib calls,
// each sent over HTTPS as a call of Dropbox's HTTP API.
using Dropbox.Api.Files;
using Dropbox.Api.Sharing;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dropbox.Api
{
    public class DropboxClientConfig
    {
        public string UserAgent { get; }

        public DropboxClientConfig(string userAgent) { this.UserAgent = userAgent; }
    }

    public class ApiException<TError> : Exception
    {
        public ApiException(string message) : base(message) { }
    }

    public class DropboxClient : IDisposable
    {
        private readonly HttpClient http = new HttpClient();

        public FilesRoutes Files { get; }
        public SharingRoutes Sharing { get; }

        public DropboxClient(string token, DropboxClientConfig config)
        {
            if (token != null) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", config.UserAgent);
            this.Files = new FilesRoutes(this);
            this.Sharing = new SharingRoutes(this);
        }

        /// <summary>
        /// Sends an RPC call, or a content call when a body is given; a failure throws ApiException with the route's error type.
        /// </summary>
        internal async Task<HttpResponseMessage> SendAsync<TError>(string route, object arg, Stream body = null)
        {
            var json = JsonSerializer.Serialize(arg);
            var content = body != null;
            var request = new HttpRequestMessage(HttpMethod.Post, "https://" + (content ? "content" : "api") + ".dropboxapi.com/2/" + route);
            if (content)
            {
                request.Headers.Add("Dropbox-API-Arg", json);
                request.Content = new StreamContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }
            else request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await http.SendAsync(request);
            // Only the response text is kept. The SDK's ApiException also carries the parsed route
            // error.
            if (!response.IsSuccessStatusCode) throw new ApiException<TError>(await response.Content.ReadAsStringAsync());
            return response;
        }

        internal async Task<T> CallAsync<T, TError>(string route, object arg)
        {
            using var response = await SendAsync<TError>(route, arg);
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync());
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
