using Dropbox.Api;
using Dropbox.Api.FileProperties;
using Dropbox.Api.Files;
using Dropbox.Api.Sharing;
using PursuitLib.Extensions;
using PursuitLib.IO.Serialization;
using PursuitLib.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace PursuitLib.IO.RDS.Dbx
{
    /// <summary>
    /// Represents a Dropbox Dynamic Data Store exposed through the Internet.
    /// </summary>
    public class DbxDynamicDS : RemoteDS
    {
        /// <summary>
        /// Kept so the entry URI built in GetEntry can carry it.
        /// </summary>
        private readonly string authToken;
        private readonly string dsRoot;
        private DropboxClient client;

        /// <summary>
        /// Leaves the client null, so EntryExists and FileExists throw InvalidOperationException.
        /// </summary>
        public DbxDynamicDS() { this.authToken = null; client = null; }

        /// <summary>
        /// Creates a new data store instance.
        /// </summary>
        /// <param name="authToken">The authentication token.</param>
        /// <param name="dsRoot">The root directory of the data store.</param>
        public DbxDynamicDS(string authToken, string dsRoot)
        {
            this.authToken = authToken;
            // Normalises the root to one leading slash and no trailing slash, e.g. "data\store\"
            // becomes "/data/store". Only a single trailing slash is removed.
            dsRoot = dsRoot.Replace('\\', '/');
            if (dsRoot.EndsWith("/")) dsRoot = dsRoot.Substring(0, dsRoot.Length - 1);
            if (dsRoot.StartsWith("/")) this.dsRoot = dsRoot;
            else this.dsRoot = "/" + dsRoot;

            // The user agent is "DbxDynamicDS-Client-" plus the assembly version, or just the
            // prefix when no version is found.
            this.client = new DropboxClient(authToken, new DropboxClientConfig("DbxDynamicDS-Client-" + typeof(DbxDynamicDS).GetVersion()?.ToString()));
        }

        /// <summary>
        /// Downloads an entry from the data store.
        /// </summary>
        /// <param name="id">The identifier of the entry.</param>
        /// <returns>The entry specified.</returns>
        protected override RemoteObject GetEntry(string id)
        {
            // Up to five download attempts (i = 0..4). Only Dropbox download errors and HTTP
            // failures are retried; any other exception is wrapped at once.
            var path = GetEntryPath(id);
            var i = 0;
            while (i < 5)
            {
                try
                {
                    // The stream is disposed when this block exits, so RemoteObject gets only this
                    // scope to read it.
                    using var stream = client.Files.DownloadAsync(path).GetAwaiter().GetResult().GetContentAsStreamAsync().GetAwaiter().GetResult();
                    // The "dbxd" host prefix matches the type key registered in
                    // DbxUtil.InitDbxSupport.
                    return new RemoteObject(this, new Uri("rds://" + authToken + "@dbxd." + id), stream);
                }
                catch (Exception e) when (e is ApiException<DownloadError> || e is HttpRequestException)
                {
                    // The attempt number is zero-based, so the logged values are 0 to 4.
                    Log.Warn("Unable to download remote DS entry (attempt " + i + "): " + e.Message);
                    i++;
                    continue;
                }
                catch (Exception e)
                {
                    throw new RDSException("Unable to parse remote DS entry.", e);
                }
            }
            // Reached only after five retryable failures in a row.
            throw new OfflineException("Unable to download remote DS entry.");
        }

        /// <summary>
        /// Gets the URI of a file by its identifier.
        /// </summary>
        /// <param name="id">The identifier of the file.</param>
        /// <returns>The URI of the file specified.</returns>
        public override Uri GetFileUrl(string id)
        {
            var path = GetFilePath(id);
            // Expects at least one shared link on the file; UploadFile creates one, and an empty
            // list throws here.
            var link = client.Sharing.ListSharedLinksAsync(path).Result.Links[0];
            // Builds the public download URL from the link id, with dl=1 to get the raw file.
            return new Uri("https://www.dropbox.com/s/" + DbxUtil.GetId(link) + "/?dl=1");
        }

        /// <summary>
        /// Creates a new entry in the data store.
        /// </summary>
        /// <param name="name">The name of the entry.</param>
        /// <param name="obj">The entry.</param>
        /// <returns>The identifier of the entry.</returns>
        public override string CreateEntry(string name, XMLObject obj)
        {
            using var stream = new MemoryStream();
            obj.WriteTo(stream);
            stream.Flush();
            // Rewinds the stream so the upload sends the serialized bytes from the start.
            stream.Position = 0;
            // The entry is written with overwrite mode, so creating an existing name replaces it.
            // The returned id is the name itself.
            UploadFile(GetEntryPath(name), stream);
            return name;
        }

        /// <summary>
        /// Updates an existing entry in the data store.
        /// </summary>
        /// <param name="id">The id of the entry to update.</param>
        /// <param name="obj">The entry.</param>
        protected override void PushEntry(string id, XMLObject obj)
        {
            using var stream = new MemoryStream();
            obj.WriteTo(stream);
            stream.Flush();
            stream.Position = 0;
            UploadFile(GetEntryPath(id), stream);
        }

        /// <summary>
        /// Evaluates whether or not the data store contains an entry.
        /// </summary>
        /// <param name="name">The name of the entry.</param>
        /// <returns>true if the entry exists, false otherwise.</returns>
        public override bool EntryExists(string name)
        {
            if (client != null)
            {
                var path = GetEntryPath(name);
                // Any metadata failure, including a network error, counts as "does not exist".
                return path != null && Exists(path);
            }
            else throw new InvalidOperationException("This data store is read-only");
        }

        /// <summary>
        /// Uploads a new file to the data store.
        /// </summary>
        /// <param name="stream">The file to upload.</param>
        /// <returns>The identifier of the file inserted.</returns>
        public override string UploadFile(Stream stream)
        {
            using var memstream = new MemoryStream();
            // leaveOpen is true, so memstream survives when the deflate stream is disposed. That
            // disposal at the end of the using flushes the last compressed block, so it must
            // happen before the rewind.
            using (var zstream = new DeflateStream(memstream, CompressionMode.Compress, true))
                IO.IOUtil.CopyStream(stream, zstream);
            memstream.Position = 0;
            // A fresh GUID names the file, so uploads never collide with an existing file.
            var id = Guid.NewGuid().ToString();
            var path = GetFilePath(id);
            UploadFile(path, memstream);
            // The shared link must exist before GetFileUrl is called, because GetFileUrl reads the
            // first link of the file.
            client.Sharing.CreateSharedLinkWithSettingsAsync(path).Wait();
            return id;
        }

        /// <summary>
        /// Updates the contents of an existing file.
        /// </summary>
        /// <param name="id">The id of the file to update.</param>
        /// <param name="stream">The new file stream.</param>
        public override void UpdateFile(string id, Stream stream)
        {
            using var memstream = new MemoryStream();
            using (var zstream = new DeflateStream(memstream, CompressionMode.Compress, true))
                IO.IOUtil.CopyStream(stream, zstream);
            memstream.Position = 0;
            var path = GetFilePath(id);
            UploadFile(path, memstream);
        }

        /// <summary>
        /// Evaluates whether or not the data store contains a file.
        /// </summary>
        /// <param name="id">The id of the file.</param>
        /// <returns>true if the file exists, false otherwise.</returns>
        public override bool FileExists(string id)
        {
            if (client != null)
            {
                var path = GetFilePath(id);
                return path != null && Exists(path);
            }
            else throw new InvalidOperationException("This data store is read-only");
        }

        /// <summary>
        /// Deletes an entry from the data store.
        /// </summary>
        /// <param name="id">The id of the entry.</param>
        public override void DeleteEntry(string id)
        {
            var path = GetEntryPath(id);
            if (path != null) client.Files.DeleteV2Async(path).Wait();
            else throw new KeyNotFoundException("No entry with id \"" + id + "\" exists.");
        }

        /// <summary>
        /// Deletes a file from the data store.
        /// </summary>
        /// <param name="id">The id of the file.</param>
        public override void DeleteFile(string id)
        {
            var path = GetFilePath(id);
            if (path != null) client.Files.DeleteV2Async(path).Wait();
            else throw new KeyNotFoundException("No entry with id \"" + id + "\" exists.");
        }

        public override void Dispose()
        {
            client?.Dispose();
        }

        private string GetEntryPath(string id)
        {
            // Dots in the id become folders, e.g. id "a.b.c" with root "/store" gives
            // "/store/a/b/c.dse".
            return GetAbsolutePath(id.Replace('.', '/') + ".dse");
        }

        private string GetFilePath(string id)
        {
            // Files live under "<root>/DSFiles/<id>", apart from the entries.
            return GetAbsolutePath("/DSFiles/" + id);
        }

        private string GetAbsolutePath(string relPath)
        {
            relPath = relPath.Replace('\\', '/');
            // Adds a separator only when relPath lacks one, so "x" and "/x" both give "<root>/x".
            if (!relPath.StartsWith("/")) return dsRoot + "/" + relPath;
            else return dsRoot + relPath;
        }

        private void UploadFile(string path, Stream stream)
        {
            // Always overwrites, so the same call serves both create and update.
            client.Files.UploadAsync(path, WriteMode.Overwrite.Instance, false, null, false, null, false, stream).Wait();
        }

        private bool Exists(string path)
        {
            // Every exception maps to false, not only "not found".
            try
            {
                client.Files.GetMetadataAsync(path).Wait();
                return true;
            }
            catch { return false; }
        }
    }
}
