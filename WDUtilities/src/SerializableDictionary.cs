using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace WDUtilities
{
    /// <summary>
    /// Name/value pairs that round-trip through XML text, as written into the backup store's
    /// metadata files. Each value keeps its type name so FromString gives back the same type.
    /// </summary>
    public class SerializableDictionary : Dictionary<string, object>
    {
        public override string ToString()
        {
            using (StringWriter text = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                {
                    writer.WriteStartElement("dictionary");
                    foreach (KeyValuePair<string, object> pair in this)
                    {
                        writer.WriteStartElement("item");
                        writer.WriteAttributeString("key", pair.Key);
                        if (null != pair.Value)
                        {
                            writer.WriteAttributeString("type", pair.Value.GetType().FullName);
                            writer.WriteString(Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                return text.ToString();
            }
        }

        public static SerializableDictionary FromString(string xml)
        {
            SerializableDictionary dictionary = new SerializableDictionary();
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            foreach (XmlElement item in document.DocumentElement.GetElementsByTagName("item"))
            {
                string typeName = item.GetAttribute("type");
                object value = null;
                if (!string.IsNullOrEmpty(typeName))
                {
                    value = Convert.ChangeType(item.InnerText, Type.GetType(typeName, true), System.Globalization.CultureInfo.InvariantCulture);
                }
                dictionary[item.GetAttribute("key")] = value;
            }
            return dictionary;
        }
    }
}
