/*
 * Maps device names to image paths through an ordered list of regex pattern groups, stored as XML
 * with XmlSerializer. The Load and Save overloads chain from a file path to a stream to a text
 * reader or writer, and each disposes the wrapper it opens. A lookup walks the groups in list
 * order, and the patterns within each group in order. It returns the image path of the first
 * pattern that matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Torrelio.IPConfig.UI.Components.Model
{
    public class DeviceImagePatternMatcher
    {
        public List<DevicePatternsAndImagePath> PatternsAndImagePathList { get; set; }

        public DeviceImagePatternMatcher()
        {
            PatternsAndImagePathList = new List<DevicePatternsAndImagePath>();
        }

        public static DeviceImagePatternMatcher Load(String path)
        {
            using (var fileStream = File.OpenRead(path))
                return Load(fileStream);
        }

        public static DeviceImagePatternMatcher Load(System.IO.Stream stream)
        {
            using (var streamReader = new StreamReader(stream))
                return Load(streamReader);
        }

        public static DeviceImagePatternMatcher Load(TextReader textReader)
        {
            var xmlSerializer = new XmlSerializer(typeof(DeviceImagePatternMatcher));
            // The XML root must describe this class, with PatternsAndImagePathList holding the
            // groups; anything else makes Deserialize throw InvalidOperationException.
            return (DeviceImagePatternMatcher)xmlSerializer.Deserialize(textReader);
        }

        public void Save(String path)
        {
            using (var fileStream = File.Create(path))
                Save(fileStream);
        }

        public void Save(System.IO.Stream stream)
        {
            using (var streamWriter = new StreamWriter(stream))
                Save(streamWriter);
        }

        public void Save(TextWriter textWriter)
        {
            var xmlSerializer = new XmlSerializer(typeof(DeviceImagePatternMatcher));
            xmlSerializer.Serialize(textWriter, this);
        }

        public string GetImagePathForDeviceName(String deviceName)
        {
            // The first match wins, so more specific patterns belong in earlier groups.
            // Regex.IsMatch matches anywhere in the name unless a pattern is anchored, so the
            // pattern ABC matches the name XABC-1.
            foreach (var devicePatternsAndImagePath in PatternsAndImagePathList)
            {
                foreach (var pattern in devicePatternsAndImagePath.Patterns)
                {
                    if (Regex.IsMatch(deviceName, pattern))
                        return devicePatternsAndImagePath.ImagePath;
                }
            }

            // Null means no group matched, which includes an empty list.
            return null;
        }
    }
}
