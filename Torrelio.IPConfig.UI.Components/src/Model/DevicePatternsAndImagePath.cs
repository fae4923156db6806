/*
 * One matcher entry: regex patterns, serialized as Pattern elements, and the image path they
 * select, stored as an XML attribute.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Torrelio.IPConfig.UI.Components.Model
{
    public class DevicePatternsAndImagePath
    {
        [XmlArrayItem("Pattern")]
        public List<string> Patterns { get; set; }

        [XmlAttribute]
        public string ImagePath { get; set; }
    }
}
