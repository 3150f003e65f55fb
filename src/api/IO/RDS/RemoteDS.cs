using PursuitLib.IO.Serialization;
using System;
using System.Collections.Generic;
using System.IO;

namespace PursuitLib.IO.RDS
{
    /// <summary>
    /// Represents a remote data store, holding entries and files.
    /// </summary>
    public abstract class RemoteDS : IDisposable
    {
        /// <summary>
        /// Keyed by the name later passed to Create, for example "dbxs".
        /// </summary>
        private static readonly Dictionary<string, Type> dsTypes = new Dictionary<string, Type>();

        /// <summary>
        /// Registers a type of data store.
        /// </summary>
        /// <param name="name">The name of the type.</param>
        /// <param name="type">The data store class.</param>
        public static void RegisterDSType(string name, Type type)
        {
            // Uses indexer assignment, so a repeated name replaces the earlier type instead of
            // throwing.
            dsTypes[name] = type;
        }

        /// <summary>
        /// Creates a data store of a registered type.
        /// </summary>
        /// <param name="name">The name of the type.</param>
        /// <param name="args">The arguments of the data store's constructor.</param>
        /// <returns>The data store created.</returns>
        public static RemoteDS Create(string name, params object[] args)
        {
            // An unregistered name throws KeyNotFoundException. The args must match a public
            // constructor of the type, or Activator throws MissingMethodException; Create("dbxs")
            // uses the parameterless one. A registered type that is not a RemoteDS fails the cast.
            return (RemoteDS)Activator.CreateInstance(dsTypes[name], args);
        }

        /// <summary>
        /// Downloads an entry from the data store.
        /// </summary>
        /// <param name="id">The identifier of the entry.</param>
        /// <returns>The entry specified.</returns>
        public RemoteObject GetObject(string id)
        {
            return GetEntry(id);
        }

        /// <summary>
        /// Updates an existing entry in the data store.
        /// </summary>
        /// <param name="id">The id of the entry to update.</param>
        /// <param name="obj">The entry.</param>
        public void UpdateEntry(string id, XMLObject obj)
        {
            PushEntry(id, obj);
        }

        /// <summary>
        /// Subclasses implement these two; callers reach them only through GetObject and
        /// UpdateEntry.
        /// </summary>
        protected abstract RemoteObject GetEntry(string id);
        protected abstract void PushEntry(string id, XMLObject obj);
        public abstract Uri GetFileUrl(string id);
        public abstract string CreateEntry(string name, XMLObject obj);
        public abstract bool EntryExists(string name);
        public abstract string UploadFile(Stream stream);
        public abstract void UpdateFile(string id, Stream stream);
        public abstract bool FileExists(string id);
        public abstract void DeleteEntry(string id);
        public abstract void DeleteFile(string id);
        public abstract void Dispose();
    }
}
