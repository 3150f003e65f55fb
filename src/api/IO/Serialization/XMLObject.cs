using System.IO;
using System.Xml.Linq;

namespace PursuitLib.IO.Serialization
{
    /// <summary>
    /// Represents an object serialized as XML.
    /// </summary>
    public class XMLObject
    {
        /// <summary>
        /// The root element of the object.
        /// </summary>
        public XElement Root { get; }

        /// <summary>
        /// Creates an object from its root element.
        /// </summary>
        /// <param name="root">The root element.</param>
        public XMLObject(XElement root)
        {
            // The element is kept, not copied, so later edits to it change this object.
            this.Root = root;
        }

        /// <summary>
        /// Loads an object from a stream.
        /// </summary>
        /// <param name="stream">The stream holding the XML.</param>
        public XMLObject(Stream stream)
        {
            // Reads the stream from its current position. Malformed XML throws XmlException.
            this.Root = XElement.Load(stream);
        }

        /// <summary>
        /// Writes the object to a stream.
        /// </summary>
        /// <param name="stream">The stream to write to.</param>
        public void WriteTo(Stream stream)
        {
            Root.Save(stream);
        }
    }
}
