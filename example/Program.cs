/*
 * Registers the Dropbox store types, then uses a dynamic store created by name to create, read and
 * update an XML entry and to upload a file, printing each result and the file's URL. It then
 * writes an entry through a writable static store, whose CreateEntry returns a link, and reads
 * that link back through a static store created by name with no arguments.
 */
using PursuitLib.IO.RDS;
using PursuitLib.IO.RDS.Dbx;
using PursuitLib.IO.Serialization;
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace Example
{
    /// <summary>
    /// Stores, reads and updates entries and a file in Dropbox data stores.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Must come before RemoteDS.Create, which looks "dbxd" and "dbxs" up in a dictionary
            // whose indexer throws KeyNotFoundException for a name that was never registered.
            DbxUtil.InitDbxSupport();
            var token = "example-token";

            using (var dynamicDS = RemoteDS.Create("dbxd", token, "/Example/Dynamic"))
            {
                var id = dynamicDS.CreateEntry("players.alice", new XMLObject(new XElement("player", new XAttribute("score", 10))));
                Console.WriteLine("Dynamic entry " + id + ": " + dynamicDS.GetObject(id).Root);
                dynamicDS.UpdateEntry(id, new XMLObject(new XElement("player", new XAttribute("score", 42))));
                Console.WriteLine("Updated: " + dynamicDS.GetObject(id).Root);
                var file = dynamicDS.UploadFile(new MemoryStream(Encoding.UTF8.GetBytes("Hello, Dropbox!")));
                Console.WriteLine("File " + file + ": " + dynamicDS.GetFileUrl(file));
            }

            string link;
            using (var staticDS = new DbxStaticDS(token, "/Example/Static"))
                link = staticDS.CreateEntry("Welcome", new XMLObject(new XElement("message", "Hello from a shared link")));
            // Created with no arguments, so it holds no token; the tests show such a store reads
            // by link but throws InvalidOperationException on every write.
            using (var readOnlyDS = RemoteDS.Create("dbxs"))
                Console.WriteLine("Static entry " + link + ": " + readOnlyDS.GetObject(link).Root);
        }
    }
}
