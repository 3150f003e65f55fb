using Dropbox.Api.Sharing;

namespace PursuitLib.IO.RDS.Dbx
{
    /// <summary>
    /// Provides utilities for Dropbox data stores.
    /// </summary>
    public static class DbxUtil
    {
        /// <summary>
        /// Initializes the PursuitLib Dropbox data store extension.
        /// </summary>
        public static void InitDbxSupport()
        {
            // These keys must match the host prefixes "dbxs." and "dbxd." used in the entry URIs
            // built by each store.
            RemoteDS.RegisterDSType("dbxs", typeof(DbxStaticDS));
            RemoteDS.RegisterDSType("dbxd", typeof(DbxDynamicDS));
        }

        /// <summary>
        /// Gets the id of a shared link, given its url.
        /// </summary>
        /// <param name="url">The url.</param>
        /// <returns>The id of the shared link.</returns>
        public static string GetIdFromUrl(string url)
        {
            var split = url.Split('/');
            return split[split.Length - 2];
        }

        /// <summary>
        /// Gets the id of a shared link, given its metadata.
        /// </summary>
        /// <param name="link">The link metadata.</param>
        /// <returns>The id of the shared link.</returns>
        public static string GetIdFromLink(SharedLinkMetadata link)
        {
            return GetIdFromUrl(link.Url);
        }

        /// <summary>
        /// Gets the id of the shared link.
        /// </summary>
        /// <returns>The id of the shared link.</returns>
        public static string GetId(this SharedLinkMetadata link)
        {
            return GetIdFromLink(link);
        }
    }
}
