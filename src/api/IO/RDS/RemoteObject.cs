using PursuitLib.IO.Serialization;
using System;
using System.IO;

namespace PursuitLib.IO.RDS
{
    /// <summary>
    /// Represents an entry downloaded from a remote data store.
    /// </summary>
    public class RemoteObject : XMLObject
    {
        /// <summary>
        /// The data store the entry comes from.
        /// </summary>
        public RemoteDS DS { get; }

        /// <summary>
        /// The URI of the entry.
        /// </summary>
        public Uri Uri { get; }

        /// <summary>
        /// Reads an entry from a stream.
        /// </summary>
        /// <param name="ds">The data store the entry comes from.</param>
        /// <param name="uri">The URI of the entry.</param>
        /// <param name="stream">The stream holding the entry.</param>
        public RemoteObject(RemoteDS ds, Uri uri, Stream stream) : base(stream)
        {
            // The base constructor has already parsed the whole stream into Root before DS and Uri
            // are set. Invalid XML throws there, so no object is made.
            this.DS = ds;
            this.Uri = uri;
        }
    }
}
