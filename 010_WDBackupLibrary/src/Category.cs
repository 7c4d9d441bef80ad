using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml;

using MIVIRIO;
using WDUtilities;

using System.Xml.Serialization;
using System.Configuration;

namespace WDBackupLibrary
{
    /// <summary>
    /// Holds one kind's extension list; every lookup relies on _extensions staying sorted
    /// case-insensitively.
    /// </summary>
    class Category : ICategory, IXmlSerializable
    {
        protected List<string> _extensions;

        protected Category()
        {
            _extensions = new List<string>();
        }

        /// <summary>
        /// Save the data to the targeted XML file
        /// </summary>
        /// <param name="appKey">[desc="App key name"][context=""]</param>
        protected void SaveXML(string appKey)
        {
            try
            {
                System.IO.FileInfo assembly = new System.IO.FileInfo(Assembly.GetExecutingAssembly().Location);
                StringBuilder path = new StringBuilder(assembly.DirectoryName);
                char sep = System.IO.Path.DirectorySeparatorChar;
                // Adds a separator only when the directory lacks one, so the path never gets a
                // doubled separator.
                if (!assembly.DirectoryName.EndsWith(sep.ToString()))
                {
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                }
                path.Append(ConfigurationManager.AppSettings[appKey]);

                EventLogger.Singleton.LogInformation("Category.SaveXML", path.ToString());

                // Overwrites the file, not appends; any failure is logged and swallowed, so
                // callers get no signal.
                StreamWriter stream = new StreamWriter(path.ToString(), false, Encoding.UTF8);
                XmlTextWriter text = new XmlTextWriter(stream);
                text.Formatting = Formatting.Indented;
                XmlWriter writer = XmlWriter.Create(text);
                WriteXml(writer);
                writer.Flush();
                text.Flush();
                stream.Flush();
                stream.Close();
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("Category.SaveXML", e.ToString());
            }
        }

        /// <summary>
        /// Load the targeted XML file's data
        /// </summary>
        /// <param name="appKey">[desc="App key name"][context=""]</param>
        protected void LoadXML(string appKey)
        {
            try
            {
                System.IO.FileInfo assembly = new System.IO.FileInfo(Assembly.GetExecutingAssembly().Location);
                StringBuilder path = new StringBuilder(assembly.DirectoryName);
                char sep = System.IO.Path.DirectorySeparatorChar;
                if (!assembly.DirectoryName.EndsWith(sep.ToString()))
                {
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                }
                path.Append(ConfigurationManager.AppSettings[appKey]);

                EventLogger.Singleton.LogInformation("Category.LoadXML", path.ToString());

                StreamReader stream = new StreamReader(path.ToString(), Encoding.UTF8);
                XmlTextReader text = new XmlTextReader(stream);
                // ReadXml merges into the existing list, so repeated loads with different keys
                // accumulate extensions.
                ReadXml(text);
                stream.Close();
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("Category.LoadXML", e.ToString());
            }
        }

        /// <summary>
        /// Test a file to find out if it is a member of the "extension" set
        /// </summary>
        /// <param name="extension">[desc="file's extension to look for."][context="check file's extension againts the built in extensions.\npass an empty string to look for files without extensions"]</param>
        /// <returns>
        /// <para>returns true: is a member of the extensions list.</para>
        /// <para>returns false: isn't a member of the extensions list.</para>
        /// </returns>
        public virtual bool IsExtensionIncluded(string extension)
        {
            // BinarySearch is valid only while the list is sorted with this same comparer; an
            // unsorted list gives wrong answers.
            int idx = _extensions.BinarySearch(extension, StringComparer.InvariantCultureIgnoreCase);
            bool included = idx >= 0;
            return included;
        }

        public virtual System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
            // Move ahead of the <?xml version="1.0" encoding="utf-16" standalone="yes"?>
            // block
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element &&
                    reader.Name.Equals("extension"))
                {
                    // A missing value attribute yields null, which is then inserted as an entry.
                    string extension = reader.GetAttribute("value");
                    // Duplicates, compared case-insensitively, are skipped, and each new entry is
                    // inserted at its sorted position.
                    int idx = _extensions.BinarySearch(extension, StringComparer.InvariantCultureIgnoreCase);
                    if (idx < 0)
                    {
                        // The complement of a negative BinarySearch result is the insertion index
                        // that keeps the order.
                        _extensions.Insert(~idx, extension);
                    }
                }
            }
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            // Passing true marks the document standalone="yes".
            writer.WriteStartDocument(true);   // <?xml version="1.0" encoding="utf-16" standalone="yes"?>

            writer.WriteStartElement("category");

            writer.WriteStartElement("extensions");
            int count = _extensions.Count;
            for (int i = 0; i < count; i++)
            {
                writer.WriteStartElement("extension");
                writer.WriteAttributeString("value", _extensions[i]);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }
    }
}
