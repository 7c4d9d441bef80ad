/*
 * Copies a registry key tree into an XML document and back. SaveKey walks the tree depth-first: it
 * writes each value with its name, its kind and data in a form fit for that kind, and writes each
 * subkey as a nested element. RestoreHive loads the whole file first, then empties the key and
 * lets RestoreKey recreate values and subkeys from the elements in document order.
 */
using System;
using System.Globalization;
using System.Xml;
using Microsoft.Win32;

namespace WDRegistry
{
    /// <summary>
    /// Saves a registry key with all its values and subkeys to a file, and restores such a file
    /// over a key. The file is XML written here (Mono has no RegSaveKeyEx/RegRestoreKey), so it
    /// reads back the same on every system; the format flags name the Windows options.
    /// </summary>
    public static class RegistryHiveEx
    {
        [Flags]
        public enum SaveKeyFormat : uint
        {
            RegStandardFormat = 1,
            RegLatestFormat = 2,
            RegNoCompression = 4
        }

        [Flags]
        public enum RestoreKeyFormat : uint
        {
            RegWholeHiveVolatile = 1,
            RegRefreshHive = 2,
            RegNoLazyFlush = 4,
            RegForceRestore = 8
        }

        /// <summary>
        /// Writes the key's tree to a new file; like RegSaveKeyEx, an existing file is an error.
        /// </summary>
        public static void SaveHive(RegistryKey key, string fileName, SaveKeyFormat format)
        {
            // XmlDocument.Save would overwrite a file, so an existing file is refused here.
            if (System.IO.File.Exists(fileName))
            {
                throw new System.IO.IOException("The hive file already exists: " + fileName);
            }
            XmlDocument doc = new XmlDocument();
            // The root element is named "Key" and has no Name attribute; nested keys are "SubKey"
            // elements named by their attribute.
            doc.AppendChild(SaveKey(doc, key, "Key"));
            doc.Save(fileName);
        }

        /// <summary>
        /// Replaces the key's values and subkeys with the tree saved in the file.
        /// </summary>
        public static void RestoreHive(RegistryKey key, string fileName, RestoreKeyFormat format)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external entities or DTDs that the file
            // names.
            doc.XmlResolver = null;
            // The file is loaded before anything is deleted, so a missing or malformed file throws
            // while the key is still untouched.
            doc.Load(fileName);

            // Subkeys and values are all removed first, so the key ends up holding exactly what
            // the file holds.
            foreach (string name in key.GetSubKeyNames())
            {
                key.DeleteSubKeyTree(name);
            }
            foreach (string name in key.GetValueNames())
            {
                key.DeleteValue(name);
            }
            RestoreKey(key, doc.DocumentElement);
        }

        private static XmlElement SaveKey(XmlDocument doc, RegistryKey key, string elementName)
        {
            XmlElement element = doc.CreateElement(elementName);
            foreach (string name in key.GetValueNames())
            {
                XmlElement value = doc.CreateElement("Value");
                RegistryValueKind kind = key.GetValueKind(name);
                // DoNotExpandEnvironmentNames keeps ExpandString data as stored, so text such as
                // "%TEMP%" is saved unexpanded.
                object data = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                value.SetAttribute("Name", name);
                value.SetAttribute("Kind", kind.ToString());
                switch (kind)
                {
                    case RegistryValueKind.Binary:
                        value.InnerText = Convert.ToBase64String((byte[])data);
                        break;
                    case RegistryValueKind.MultiString:
                        // Each string becomes its own String child, which keeps order and empty
                        // entries.
                        foreach (string s in (string[])data)
                        {
                            value.AppendChild(doc.CreateElement("String")).InnerText = s;
                        }
                        break;
                    default:
                        // DWord data comes back as int and QWord as long and is written as
                        // invariant decimal text; DWord 0xFFFFFFFF reads as -1 and is saved as
                        // "-1".
                        value.InnerText = Convert.ToString(data, CultureInfo.InvariantCulture);
                        break;
                }
                element.AppendChild(value);
            }
            foreach (string name in key.GetSubKeyNames())
            {
                // Subkeys are opened read-only and each handle is closed once its subtree is
                // written.
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    XmlElement child = SaveKey(doc, subKey, "SubKey");
                    child.SetAttribute("Name", name);
                    element.AppendChild(child);
                }
            }
            return element;
        }

        private static void RestoreKey(RegistryKey key, XmlElement element)
        {
            foreach (XmlElement value in element.SelectNodes("Value"))
            {
                // Parses the kind name that SaveKey wrote with ToString.
                RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), value.GetAttribute("Kind"));
                object data;
                switch (kind)
                {
                    case RegistryValueKind.Binary:
                        data = Convert.FromBase64String(value.InnerText);
                        break;
                    case RegistryValueKind.MultiString:
                        XmlNodeList strings = value.SelectNodes("String");
                        string[] list = new string[strings.Count];
                        for (int i = 0; i < list.Length; ++i) list[i] = strings[i].InnerText;
                        data = list;
                        break;
                    case RegistryValueKind.DWord:
                        // "-1" parses back to int -1, which SetValue with kind DWord stores as
                        // 0xFFFFFFFF again.
                        data = int.Parse(value.InnerText, CultureInfo.InvariantCulture);
                        break;
                    case RegistryValueKind.QWord:
                        data = long.Parse(value.InnerText, CultureInfo.InvariantCulture);
                        break;
                    default:
                        // String and ExpandString data are written back as the element's text.
                        data = value.InnerText;
                        break;
                }
                key.SetValue(value.GetAttribute("Name"), data, kind);
            }
            foreach (XmlElement child in element.SelectNodes("SubKey"))
            {
                // CreateSubKey creates the subkey, or opens it when it exists, writable for the
                // recursive restore.
                using (RegistryKey subKey = key.CreateSubKey(child.GetAttribute("Name")))
                {
                    RestoreKey(subKey, child);
                }
            }
        }
    }
}
