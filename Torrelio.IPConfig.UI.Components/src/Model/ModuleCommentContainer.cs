/*
 * Stores user comments keyed by MAC address string and saves them as an XML-serialized dictionary.
 * The file sits under a special folder, at a file name built from settings and this assembly's
 * company and product attributes. Load returns an empty container when the file is missing or
 * unreadable. Save creates the directory and overwrites the file. Changing a comment through the
 * indexer raises PropertyChanged with a null name, so bindings refresh.
 */
using TORRELIO.Common.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace Torrelio.IPConfig.UI.Components.Model
{
    public class ModuleCommentContainer : INotifyPropertyChanged
    {
        SerializableDictionary<string, string> commentsForMacAddresses;
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public ModuleCommentContainer()
        {
            this.commentsForMacAddresses = new SerializableDictionary<string, string>();
        }

        public void Save()
        {
            var xmlSerializer = new XmlSerializer(commentsForMacAddresses.GetType());
            var path = GetSerializationFileName();
            // CreateDirectory does nothing if the folder already exists, so Save works on first
            // use and on later calls alike.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var fileStream = File.Create(path))
            {
                xmlSerializer.Serialize(fileStream, commentsForMacAddresses);
            }
        }

        public static ModuleCommentContainer Load()
        {
            var container = new ModuleCommentContainer();
            // Any exception while opening or deserializing, including a missing file, is swallowed
            // and the empty dictionary is kept.
            try { 
                var xmlSerializer = new XmlSerializer(container.commentsForMacAddresses.GetType());
                using (var fileStream = File.OpenRead(GetSerializationFileName()))
                {
                    container.commentsForMacAddresses = (SerializableDictionary<string, string>)xmlSerializer.Deserialize(fileStream);
                }
            }
            catch (Exception)
            {
            }
            return container;
        }

        public string this[string macAddress]
        {
            get
            {
                string comment;
                // TryGetValue leaves comment null for an unknown address, so the getter returns
                // null instead of throwing.
                commentsForMacAddresses.TryGetValue(macAddress, out comment);
                return comment;
            }
            set
            {
                string currentComment;
                commentsForMacAddresses.TryGetValue(macAddress, out currentComment);
                // Assigning null or empty removes the entry, so empty comments are never stored.
                // Null and empty compare unequal, so assigning "" to an address without a comment
                // still raises PropertyChanged.
                if(currentComment != value)
                {
                    if(!string.IsNullOrEmpty(value))
                        commentsForMacAddresses[macAddress] = value;
                    else
                        commentsForMacAddresses.Remove(macAddress);
                    // A null property name tells listeners that every property changed, which
                    // covers bindings to indexer entries.
                    OnPropertyChanged(new PropertyChangedEventArgs(null));
                }
            }
        }
        static String GetAssemblyCompany()
        {
            var assy = Assembly.GetExecutingAssembly();
            // This reads the attributes of the assembly containing this class, not the entry
            // assembly. Both helpers return an empty string when the attribute is absent.
            var attribs = assy.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (attribs.Any())
                return ((AssemblyCompanyAttribute)attribs[0]).Company;
            else
                return string.Empty;
        }
        static String GetAssemblyProduct()
        {
            var assy = Assembly.GetExecutingAssembly();
            var attribs = assy.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (attribs.Any())
                return ((AssemblyProductAttribute)attribs.First()).Product;
            else
                return string.Empty;
        }

        static String GetSerializationFileName()
        {
            // CommentStorageBaseFolder is an Environment.SpecialFolder value taken from settings.
            var directoryPath = Environment.GetFolderPath(Properties.Settings.Default.CommentStorageBaseFolder);
            // The format string from settings receives the company as argument 0 and the product
            // as argument 1.
            var fileName = String.Format(Properties.Settings.Default.CommentStorageRelativeFileName_Format, GetAssemblyCompany(), GetAssemblyProduct());
            return Path.Combine(directoryPath, fileName);
        }
    }
}
