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
using System.Net;

namespace PursuitLib.IO.RDS.Dbx
{
    /// <summary>
    /// Represents a Dropbox Static Data Store exposed through the Internet.
    /// </summary>
    public class DbxStaticDS : RemoteDS
    {
        private readonly string dsRoot;
        private readonly DropboxClient client;

        /// <summary>
        /// Leaves the client null, which makes the store read-only.
        /// </summary>
        public DbxStaticDS() { client = null; }

        /// <summary>
        /// Creates a new data store instance.
        /// </summary>
        /// <param name="authToken">The authentication token (optional). If null, the data store will be read-only.</param>
        /// <param name="dsRoot">The root directory of the data store.</param>
        public DbxStaticDS(string authToken, string dsRoot)
        {
            dsRoot = dsRoot.Replace('\\', '/');
            if (dsRoot.EndsWith("/")) dsRoot = dsRoot.Substring(0, dsRoot.Length - 1);
            if (dsRoot.StartsWith("/")) this.dsRoot = dsRoot;
            else this.dsRoot = "/" + dsRoot;
            // With no token there is no client. Every write and existence check then throws
            // InvalidOperationException, but GetEntry still works through the public link.
            if (authToken != null) this.client = new DropboxClient(authToken, new DropboxClientConfig("DbxStaticDS-Client-" + typeof(DbxStaticDS).GetVersion()?.ToString()));
        }

        /// <summary>
        /// Downloads an entry from the data store.
        /// </summary>
        /// <param name="id">The identifier of the entry.</param>
        /// <returns>The entry specified.</returns>
        protected override RemoteObject GetEntry(string id)
        {
            // Fetches the entry through its public shared link without authentication. Up to five
            // attempts; only WebException is retried.
            var i = 0;
            while (i < 5)
            {
                try
                {
                    // In this store an id is the shared link id, not a path.
                    var request = WebRequest.CreateHttp(GetFileUrl(id));
                    request.Method = "GET";
                    request.UserAgent = "DbxStaticDS-Client-" + typeof(DbxStaticDS).GetVersion()?.ToString();
                    using var response = request.GetResponse();
                    using var stream = response.GetResponseStream();
                    // The "dbxs" host prefix matches the type key registered in
                    // DbxUtil.InitDbxSupport.
                    return new RemoteObject(this, new Uri("rds://dbxs." + id), stream);
                }
                catch (WebException e)
                {
                    Log.Warn("Unable to download remote DS entry (attempt " + i + "): " + e.Message);
                    i++;
                    continue;
                }
                catch (Exception e)
                {
                    throw new RDSException("Unable to parse remote DS entry.", e);
                }
            }
            throw new OfflineException("Unable to download remote DS entry.");
        }

        /// <summary>
        /// Gets the URI of a file by its identifier.
        /// </summary>
        /// <param name="id">The identifier of the file.</param>
        /// <returns>The URI of the file specified.</returns>
        public override Uri GetFileUrl(string id)
        {
            // No API call is made: the id is inserted directly into the public link format.
            return new Uri("https://www.dropbox.com/s/" + id + "/?dl=1");
        }

        /// <summary>
        /// Creates a new entry in the data store.
        /// </summary>
        /// <param name="name">The name of the entry.</param>
        /// <param name="obj">The entry.</param>
        /// <returns>The identifier of the entry.</returns>
        public override string CreateEntry(string name, XMLObject obj)
        {
            if (client != null)
            {
                using var stream = new MemoryStream();
                obj.WriteTo(stream);
                stream.Flush();
                stream.Position = 0;
                // The name is used as a path as given, with no dot-to-folder mapping and no
                // extension. The caller gets back the shared link id, not the name.
                return UploadNewFile(GetAbsolutePath(name), stream);
            }
            else throw new InvalidOperationException("This data store is read-only");
        }

        /// <summary>
        /// Updates an existing entry in the data store.
        /// </summary>
        /// <param name="id">The id of the entry to update.</param>
        /// <param name="obj">The entry.</param>
        protected override void PushEntry(string id, XMLObject obj)
        {
            if (client != null)
            {
                // The link id has to be turned back into a Dropbox path before the file can be
                // overwritten.
                var path = GetPathFromId(id);
                if (path != null)
                {
                    using var stream = new MemoryStream();
                    obj.WriteTo(stream);
                    stream.Flush();
                    stream.Position = 0;
                    UploadFileUpdate(path, stream);
                }
                else throw new KeyNotFoundException("No entry with id \"" + id + "\" exists.");
            }
            else throw new InvalidOperationException("This data store is read-only");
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
                var path = GetAbsolutePath(name);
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
            if (client != null)
            {
                using var memstream = new MemoryStream();
                // leaveOpen is true so that memstream stays usable after the deflate stream is
                // disposed.
                using (var zstream = new DeflateStream(memstream, CompressionMode.Compress, true))
                {
                    IO.IOUtil.CopyStream(stream, zstream);
                    // Disposing here flushes the final compressed block before the rewind. The
                    // second dispose at the end of the using block has no further effect.
                    zstream.Dispose();
                    memstream.Position = 0;
                    // The GUID only names the file; the caller receives the shared link id.
                    return UploadNewFile(GetFilePath(Guid.NewGuid().ToString()), memstream);
                }
            }
            else throw new InvalidOperationException("This data store is read-only");
        }

        /// <summary>
        /// Updates the contents of an existing file.
        /// </summary>
        /// <param name="id">The id of the file to update.</param>
        /// <param name="stream">The new file stream.</param>
        public override void UpdateFile(string id, Stream stream)
        {
            if (client != null)
            {
                var file = GetPathFromId(id);
                if (file != null)
                {
                    using var memstream = new MemoryStream();
                    using (var zstream = new DeflateStream(memstream, CompressionMode.Compress, true))
                    {
                        IO.IOUtil.CopyStream(stream, zstream);
                        zstream.Dispose();
                        memstream.Position = 0;
                        UploadFileUpdate(file, memstream);
                        return;
                    }
                }
                else throw new FileNotFoundException("No file with id \"" + id + "\" exists.");
            }
            else throw new InvalidOperationException("This data store is read-only");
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
                var path = GetPathFromId(id);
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
            if (client != null)
            {
                var path = GetPathFromId(id);
                if (path != null) client.Files.DeleteV2Async(path).Wait();
                else throw new KeyNotFoundException("No entry with id \"" + id + "\" exists.");
            }
            else throw new InvalidOperationException("This data store is read-only");
        }

        /// <summary>
        /// Deletes a file from the data store.
        /// </summary>
        /// <param name="id">The id of the file.</param>
        public override void DeleteFile(string id)
        {
            if (client != null)
            {
                var file = GetPathFromId(id);
                if (file != null) client.Files.DeleteV2Async(file).Wait();
                else throw new FileNotFoundException("No file with id \"" + id + "\" exists.");
            }
            else throw new InvalidOperationException("This data store is read-only");
        }

        public override void Dispose()
        {
            client?.Dispose();
        }

        private string GetAbsolutePath(string relPath)
        {
            relPath = relPath.Replace('\\', '/');
            if (!relPath.StartsWith("/")) return dsRoot + "/" + relPath;
            else return dsRoot + relPath;
        }

        private string GetPathFromId(string id)
        {
            try
            {
                // Resolves a link id to its Dropbox path through the shared link metadata.
                var link = client.Sharing.GetSharedLinkMetadataAsync(GetFileUrl(id).ToString()).GetAwaiter().GetResult().AsFile;
                // Returns null for a folder link. The path comes back lower-cased.
                return link?.PathLower;
            }
            catch (ApiException<SharedLinkError>) { return null; }
        }

        private string GetFilePath(string id)
        {
            return GetAbsolutePath("/DSFiles/" + id);
        }

        private string UploadNewFile(string path, Stream stream)
        {
            client.Files.UploadAsync(path, WriteMode.Overwrite.Instance, false, null, false, null, false, stream).Wait();
            // Every uploaded file gets a shared link, because ids in this store are link ids.
            var link = client.Sharing.CreateSharedLinkWithSettingsAsync(path).Result;
            return DbxUtil.GetId(link);
        }

        private void UploadFileUpdate(string path, Stream stream)
        {
            client.Files.UploadAsync(path, WriteMode.Overwrite.Instance, false, null, false, null, false, stream).Wait();
        }

        private bool Exists(string path)
        {
            try
            {
                // Any exception, including a network failure, is treated as "does not exist".
                client.Files.GetMetadataAsync(path).Wait();
                return true;
            }
            catch { return false; }
        }
    }
}
