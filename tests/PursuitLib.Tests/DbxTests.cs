/*
 * Checks the Dropbox data stores end to end over HTTP: registration by name, parsing of
 * shared-link ids, entry and file round trips on static and dynamic stores, the read-only
 * behaviour of a static store without a token, and the exceptions for missing entries and files.
 * Each test writes under a fresh root path from Root, so runs and tests do not see each other's
 * data. File contents are fetched by plain HTTP from GetFileUrl and inflated with DeflateStream,
 * so the stores must serve files deflate-compressed.
 */
using Dropbox.Api.Sharing;
using PursuitLib.IO.RDS;
using PursuitLib.IO.RDS.Dbx;
using PursuitLib.IO.Serialization;
using PursuitLib.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace PursuitLib.Tests
{
    /// <summary>
    /// The jobs of the Dropbox data stores, run against the Dropbox server stand-in (stubs/run.sh).
    /// </summary>
    public class DbxTests
    {
        private const string Token = "test-token";

        /// <summary>
        /// xUnit builds a new instance for each test, so registration runs before every test, and
        /// the RemoteDS.Create calls below rely on it.
        /// </summary>
        public DbxTests()
        {
            DbxUtil.InitDbxSupport();
        }

        [Fact]
        public void InitDbxSupportRegistersBothStores()
        {
            Assert.IsType<DbxDynamicDS>(RemoteDS.Create("dbxd", Token, "/Tests"));
            // "dbxs" is created with no constructor arguments, unlike "dbxd", which takes a token
            // and a root path.
            Assert.IsType<DbxStaticDS>(RemoteDS.Create("dbxs"));
        }

        [Fact]
        public void SharedLinkIdIsTheSegmentBeforeTheFileName()
        {
            // The id is the path segment after /s/, "abc123" here, and neither the file name
            // "notes.dse" nor the ?dl=0 query.
            var url = "https://www.dropbox.com/s/abc123/notes.dse?dl=0";
            Assert.Equal("abc123", DbxUtil.GetIdFromUrl(url));
            Assert.Equal("abc123", new SharedLinkMetadata { Url = url }.GetId());
        }

        [Fact]
        public void StaticEntryIsUpdatedThroughTheLowerCasePathOfItsLink()
        {
            using var ds = new DbxStaticDS(Token, Root());
            // The mixed-case name checks that the returned link id still leads back to the same
            // entry for update, read and delete, and that EntryExists still finds it by the
            // original name.
            var id = ds.CreateEntry("Players/Alice", Xml("first"));
            ds.UpdateEntry(id, Xml("second"));
            Assert.Equal("second", ds.GetObject(id).Root.Value);
            Assert.True(ds.EntryExists("Players/Alice"));
            ds.DeleteEntry(id);
            Assert.False(ds.EntryExists("Players/Alice"));
        }

        [Fact]
        public void StaticFileIsServedCompressedAtItsUrl()
        {
            using var ds = new DbxStaticDS(Token, Root());
            AssertFileJobs(ds);
        }

        [Fact]
        public void ReadOnlyStaticStoreReadsByLinkIdAndRefusesWrites()
        {
            string id;
            // The entry is written by a store holding a token, which is disposed before the stores
            // without a token read it by the returned link id.
            using (var writer = new DbxStaticDS(Token, Root())) id = writer.CreateEntry("entry", Xml("shared"));
            // There are two ways to get a store without a token: created by name with no
            // arguments, or constructed with a null token and a root.
            foreach (var ds in new[] { RemoteDS.Create("dbxs"), new DbxStaticDS(null, Root()) })
            {
                Assert.Equal("shared", ds.GetObject(id).Root.Value);
                Assert.Throws<InvalidOperationException>(() => ds.CreateEntry("entry", Xml("x")));
                Assert.Throws<InvalidOperationException>(() => ds.UpdateEntry(id, Xml("x")));
                Assert.Throws<InvalidOperationException>(() => ds.UploadFile(Text("x")));
                Assert.Throws<InvalidOperationException>(() => ds.UpdateFile(id, Text("x")));
                Assert.Throws<InvalidOperationException>(() => ds.DeleteEntry(id));
                Assert.Throws<InvalidOperationException>(() => ds.DeleteFile(id));
                // Disposed inside the loop because the stores come from an array rather than a
                // using declaration.
                ds.Dispose();
            }
        }

        [Fact]
        public void DynamicEntryIsStoredAtThePathOfItsDottedId()
        {
            var root = Root();
            using var ds = RemoteDS.Create("dbxd", Token, root);
            // A dynamic store returns the given name itself as the entry id.
            Assert.Equal("players.alice", ds.CreateEntry("players.alice", Xml("first")));
            // A second store rooted one folder deeper finds the entry as "alice", so the dot in
            // "players.alice" maps to a folder level.
            using (var players = RemoteDS.Create("dbxd", Token, root + "/players")) Assert.True(players.EntryExists("alice"));
            ds.UpdateEntry("players.alice", Xml("second"));
            Assert.Equal("second", ds.GetObject("players.alice").Root.Value);
            ds.DeleteEntry("players.alice");
            Assert.False(ds.EntryExists("players.alice"));
        }

        [Fact]
        public void DynamicFileIsServedCompressedAtItsUrl()
        {
            using var ds = RemoteDS.Create("dbxd", Token, Root());
            // A dynamic store's file id must parse as a Guid, whereas AssertFileJobs leaves a
            // static store's id unchecked.
            Assert.True(Guid.TryParse(AssertFileJobs(ds), out _));
        }

        [Fact]
        public void MissingEntriesAndFilesFail()
        {
            using var dynamicDS = RemoteDS.Create("dbxd", Token, Root());
            // A missing entry surfaces as OfflineException for both store kinds, while the
            // writable static store's deletes throw KeyNotFoundException for entries and
            // FileNotFoundException for files, and FileExists returns false instead of throwing.
            Assert.Throws<OfflineException>(() => dynamicDS.GetObject("missing"));
            using var staticDS = RemoteDS.Create("dbxs");
            Assert.Throws<OfflineException>(() => staticDS.GetObject("missing"));
            using var writableDS = new DbxStaticDS(Token, Root());
            Assert.False(writableDS.FileExists("missing"));
            Assert.Throws<KeyNotFoundException>(() => writableDS.DeleteEntry("missing"));
            Assert.Throws<FileNotFoundException>(() => writableDS.DeleteFile("missing"));
        }

        /// <summary>
        /// Uploads, reads, updates and deletes a file; returns its id.
        /// </summary>
        private static string AssertFileJobs(RemoteDS ds)
        {
            // The returned id is what GetFileUrl, UpdateFile, FileExists and DeleteFile all take;
            // after UpdateFile the same id must yield a URL serving the new content.
            var id = ds.UploadFile(Text("first"));
            Assert.Equal("first", Download(ds.GetFileUrl(id)));
            ds.UpdateFile(id, Text("second"));
            Assert.Equal("second", Download(ds.GetFileUrl(id)));
            Assert.True(ds.FileExists(id));
            ds.DeleteFile(id);
            Assert.False(ds.FileExists(id));
            return id;
        }

        private static string Download(Uri url)
        {
            using var http = new HttpClient();
            // .Result blocks on the async request; the body is raw deflate data, which
            // DeflateStream inflates before StreamReader reads it as text.
            using var stream = new DeflateStream(http.GetStreamAsync(url).Result, CompressionMode.Decompress);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// A fresh Guid folder on each call keeps tests and repeated runs from colliding on paths.
        /// </summary>
        private static string Root() => "/Tests/" + Guid.NewGuid();

        private static XMLObject Xml(string text) => new XMLObject(new XElement("note", text));

        private static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));
    }
}
