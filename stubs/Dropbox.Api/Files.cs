// Stand-in for the Dropbox .NET SDK (not served by the NuGet registry here): the files routes PursuitLib calls.
// Only the error type that PursuitLib catches is written; the other routes fail with ApiException<object>.
using Dropbox.Api.FileProperties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dropbox.Api.FileProperties
{
    public class PropertyGroup { }
}

namespace Dropbox.Api.Files
{
    public class WriteMode
    {
        public class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public class DownloadError { }

    public class DownloadResponse
    {
        private readonly HttpResponseMessage response;

        internal DownloadResponse(HttpResponseMessage response) { this.response = response; }

        public Task<Stream> GetContentAsStreamAsync() => response.Content.ReadAsStreamAsync();
    }

    public class FilesRoutes
    {
        private readonly DropboxClient client;

        internal FilesRoutes(DropboxClient client) { this.client = client; }

        /// <summary>
        /// Uploads a file; the stand-in only sends the overwrite mode, the one PursuitLib uses.
        /// </summary>
        public Task UploadAsync(string path, WriteMode mode, bool autorename, DateTime? clientModified, bool mute,
            IEnumerable<PropertyGroup> propertyGroups, bool strictConflict, Stream body)
        {
            // The other flags are ignored too; the SDK sends every argument.
            return client.SendAsync<object>("files/upload", new { path, mode = "overwrite" }, body);
        }

        public async Task<DownloadResponse> DownloadAsync(string path)
        {
            return new DownloadResponse(await client.SendAsync<DownloadError>("files/download", new { path }, Stream.Null));
        }

        /// <summary>
        /// Returns no metadata, unlike the SDK.
        /// </summary>
        public Task GetMetadataAsync(string path) => client.SendAsync<object>("files/get_metadata", new { path });

        public Task DeleteV2Async(string path) => client.SendAsync<object>("files/delete_v2", new { path });
    }
}
