using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORRELIO.Common.Collections
{
    /// <summary>
    /// A dictionary that XmlSerializer can write and read. Each entry is written as an item
    /// element holding a key and a value element, each serialized by XmlSerializer for its type.
    /// </summary>
    [XmlRoot("Dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private const string ItemElementName = "Item";
        private const string KeyElementName = "Key";
        private const string ValueElementName = "Value";

        /// <summary>
        /// No schema is provided.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Adds the entries read from the element the reader is on, and moves past its end.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            var isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
                return;

            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element)
            {
                reader.ReadStartElement(ItemElementName);
                reader.ReadStartElement(KeyElementName);
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement(ValueElementName);
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                this[key] = value;
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes the entries inside the element the writer is in.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);

            foreach (var entry in this)
            {
                writer.WriteStartElement(ItemElementName);
                writer.WriteStartElement(KeyElementName);
                keySerializer.Serialize(writer, entry.Key, namespaces);
                writer.WriteEndElement();
                writer.WriteStartElement(ValueElementName);
                valueSerializer.Serialize(writer, entry.Value, namespaces);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
