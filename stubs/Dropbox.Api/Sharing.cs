// Stand-in for the Dropbox .NET SDK (not served by the NuGet registry here): the sharing routes PursuitLib calls.
// Only the error type that PursuitLib catches is written; the other routes fail with ApiException<object>.
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Dropbox.Api.Sharing
{
    public class SharedLinkMetadata
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("path_lower")]
        public string PathLower { get; set; }

        /// <summary>
        /// The link as a file's link: the stand-in server links files only.
        /// </summary>
        public SharedLinkMetadata AsFile => this;
    }

    public class SharedLinkError { }

    /// <summary>
    /// Has no HasMore or Cursor, unlike the SDK's result, so paging is not possible.
    /// </summary>
    public class ListSharedLinksResult
    {
        [JsonPropertyName("links")]
        public List<SharedLinkMetadata> Links { get; set; }
    }

    public class SharingRoutes
    {
        private readonly DropboxClient client;

        internal SharingRoutes(DropboxClient client) { this.client = client; }

        public Task<SharedLinkMetadata> CreateSharedLinkWithSettingsAsync(string path) =>
            client.CallAsync<SharedLinkMetadata, object>("sharing/create_shared_link_with_settings", new { path });

        public Task<ListSharedLinksResult> ListSharedLinksAsync(string path) =>
            client.CallAsync<ListSharedLinksResult, object>("sharing/list_shared_links", new { path });

        public Task<SharedLinkMetadata> GetSharedLinkMetadataAsync(string url) =>
            client.CallAsync<SharedLinkMetadata, SharedLinkError>("sharing/get_shared_link_metadata", new { url });
    }
}
