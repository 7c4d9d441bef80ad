using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using ValteFen.Factories;
using ValteFen.Functions;

namespace ValteFen.Helpers
{
    [XmlRootAttribute("BaseBlacklist")]
    public class BaseBlacklist : IBlacklist, IXmlSerializable
    {
        #region DLL_Import
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);
        #endregion

        #region Variables
        protected string _configPath = String.Empty;
        protected List<string> _attributes = new List<string>();
        protected List<string> _extensions = new List<string>();
        protected List<string> _contains = new List<string>();
        protected List<string> _ends = new List<string>();
        #endregion

        #region Constructors
        public BaseBlacklist()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            this._configPath = Path.Combine(Path.GetDirectoryName(assembly.Location), @"Plugins\BaseBlacklist.xml");

            Init();
        }

        public BaseBlacklist(string configPath)
        {
            this._configPath = configPath;

            Init();
        }

        protected virtual void Init()
        {
            // Sorting after load keeps BinarySearch valid even if LoadXml is overridden to add
            // entries unsorted.
            LoadXml();

            _attributes.Sort();
            _extensions.Sort();
            _contains.Sort();
            _ends.Sort();
        }
        #endregion

        #region IXmlSerializable Members
        public virtual XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            GetValues(reader);
                            break;
                        }
                }
            }
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            writer.WriteStartDocument(true);
            writer.WriteStartElement("blacklist");

            WriteList(writer, _attributes, "attribute");
            WriteList(writer, _extensions, "extension");
            WriteList(writer, _contains, "contain");
            WriteList(writer, _ends, "end");

            writer.WriteEndElement();
        }
        #endregion

        #region Protected Methods
        protected virtual void SaveXml()
        {
            try
            {
                StreamWriter sr = new StreamWriter(this._configPath, false, Encoding.UTF8);
                XmlTextWriter xWriter = new XmlTextWriter(sr);
                xWriter.Formatting = Formatting.Indented;
                XmlWriter writer = XmlWriter.Create(xWriter);

                WriteXml(writer);

                writer.Flush();
                xWriter.Flush();
                sr.Flush();
                sr.Close();
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        protected virtual void LoadXml()
        {
            try
            {
                StreamReader sr = new StreamReader(this._configPath, Encoding.UTF8);
                XmlTextReader xReader = new XmlTextReader(sr);
                // With no resolver set, external DTDs and entities are never fetched while reading
                // the rules file.
                xReader.XmlResolver = null;

                ReadXml(xReader);

                sr.Close();
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        protected virtual void GetValues(XmlReader reader)
        {
            List<string> list = null;
            bool convert = false;

            if (reader.Name.Equals("attribute"))
            {
                AddToAttributes(reader);
            }
            else if (reader.Name.Equals("extension"))
            {
                list = _extensions;
            }
            else if (reader.Name.Equals("contain"))
            {
                list = _contains;
                convert = true;
            }
            else if (reader.Name.Equals("end"))
            {
                list = _ends;
            }

            if (list != null)
            {
                AddToList(reader, list, convert);
            }
        }

        protected virtual void AddToAttributes(XmlReader reader)
        {
            // An element with no value attribute throws here, and the catch in LoadXml silently
            // ends reading of the rest of the file.
            string value = reader.GetAttribute("value").ToLower();

            int index = -1;
            if (value.Equals("hidden"))
            {
                // FILE_ATTRIBUTE_HIDDEN = 2
                index = 2;
            }
            else if (value.Equals("system"))
            {
                // FILE_ATTRIBUTE_SYSTEM = 4
                index = 4;
            }
            else if (value.Equals("temporary"))
            {
                // FILE_ATTRIBUTE_TEMPORARY = 256
                index = 256;
            }
            else if (value.Equals("reparsepoint"))
            {
                // FILE_ATTRIBUTE_REPARSE_POINT = 1024
                index = 1024;
            }

            // if value is not valid drop it
            if (-1 != index)
            {
                string strIndex = Convert.ToString(index);

                // prevent duplicates
                int i = _attributes.BinarySearch(strIndex, StringComparer.InvariantCultureIgnoreCase);
                if (i < 0)
                {
                    // ~i is the insertion point BinarySearch returns for a missing item, so the
                    // list stays sorted and binary search keeps working.
                    _attributes.Insert(~i, strIndex);
                }
            }
        }

        protected virtual void AddToList(XmlReader reader, List<string> list, bool convert)
        {
            string value = reader.GetAttribute("value");

            if (convert == true)
            {
                value = ConvertSpecialPath(value);
            }

            // prevent duplicates
            int i = list.BinarySearch(value, StringComparer.InvariantCultureIgnoreCase);
            if (i < 0)
            {
                // Stored lowercased so the case-sensitive Contains, StartsWith and EndsWith checks
                // match paths lowered before testing; the search above ignores case, so a
                // differently cased duplicate is still dropped.
                list.Insert(~i, value.ToLower());
            }
        }

        protected virtual void WriteList(XmlWriter writer, List<string> list, string name)
        {
            // Writes a plural wrapper such as <extensions>. ReadXml ignores unknown element names,
            // so the wrappers round-trip without effect.
            writer.WriteStartElement(name + "s");

            for (int i = 0, count = list.Count; i < count; i++)
            {
                writer.WriteStartElement(name);
                writer.WriteAttributeString("value", list[i]);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        protected virtual string ConvertSpecialPath(string value)
        {
            // does it even start with special directory
            if (!value.StartsWith("["))
            {
                return value;
            }

            int endSpecialDirIndex = value.IndexOf("]");
            if (endSpecialDirIndex < 0)
            {
                return value;
            }

            // get special directory including the square brackets
            string specialDir = value.Substring(0, endSpecialDirIndex + 1);

            string path = string.Empty;

            if (specialDir.Contains("[CommonApplicationData]"))
            {
                // get whatever path it points to using the object model, not traversing the registry
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }
            else if (specialDir.Contains("[ProgramFiles]"))
            {
                // get whatever path it points to using the object model, not traversing the registry
                // ignore 32/64bit diffirences so it behaves the same on both systems
                path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
            else if (specialDir.Contains("[ProgramFilesx86]") && Environment.Is64BitOperatingSystem)
            {
                // get whatever path it points to using the object model, not traversing the registry
                path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            else if (specialDir.Contains("[Windows]"))
            {
                // get parent of the system directory ex. C:\Windows\System32 gives C:\Windows
                path = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (!string.IsNullOrEmpty(path))
                {
                    path = Path.GetDirectoryName(path);
                }
            }
            else if (specialDir.Contains("[SystemRoot]"))
            {
                // get the system directory
                path = Environment.GetFolderPath(Environment.SpecialFolder.System);
            }
            else if (specialDir.Contains("[RecycleBin]"))
            {
                path = GetRecycleBin();
            }
            else if (specialDir.Contains("[Root]"))
            {
                // System root ex. C:\ so Windows will be one level
                path = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                // The trailing separator is trimmed so the rest of the entry, which starts with
                // its own separator, does not produce a doubled one.
                if (path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    path = path.TrimEnd(Path.DirectorySeparatorChar);
                }
            }

            // An unknown tag, or a folder that cannot be resolved, leaves the value unchanged; the
            // "[" prefix is still rewritten to "[]" below.
            path = string.IsNullOrEmpty(path) ? value : value.Replace(specialDir, path);

            string root = GetPathRoot(path);
            path = path.Replace(root, string.Empty);

            // rewrite start of the string again
            if (specialDir.StartsWith("["))
            {
                // The "[]" prefix marks an entry as anchored just below the volume root. With
                // "[Windows]\temp" resolving to C:\Windows\temp, the root C:\ is stripped and the
                // entry becomes "[]windows\temp" once lowercased.
                path = "[]" + path;
            }

            return path;
        }

        protected virtual string GetRecycleBin()
        {
            StringBuilder strRecycleBin = new StringBuilder(255);

            try
            {
                // get translated strings from system resources
                IntPtr resDll = LoadLibrary("Shell32.dll");

                // The text is read from the Shell32 string table. If nothing loads, the buffer
                // stays empty and the fallback below is used.
                LoadString(resDll, 8964, strRecycleBin, 255);

                FreeLibrary(resDll);
            }
            catch (Exception)
            {
                // no Shell32 (Mono on Linux): the fallback below is used
            }

            string path = strRecycleBin.ToString();

            if (string.IsNullOrEmpty(path))
            {
                path = @"$Recycle.Bin";
            }            

            return path;
        }
        #endregion

        #region IBlacklist Members
        protected virtual string GetFileExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public static string[] SplitPath(string path)
        {
            // '?' is a split character so that \\?\UNC\server\share and \\?\Volume{...} prefixes
            // reduce to plain segments.
            string[] values = path.Split(new char[] { Path.DirectorySeparatorChar, '?' }, StringSplitOptions.RemoveEmptyEntries);

            return values;
        }

        public static string GetPathRoot(string path)
        {
            // An empty path returns an empty root, so values[0] below is never read on an empty
            // array.
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            // create the roots of each storage type
            StringBuilder builder = new StringBuilder();
            string[] values = BaseBlacklist.SplitPath(path);

            // UNC path
            if (string.Compare(values[0], "UNC", true) == 0)
            {
                if (1 < values.Length)
                {
                    // Rebuilds "\\?\UNC\server\" from the first two segments; the share segment is
                    // not part of this root.
                    builder.AppendFormat(@"{0}{0}?{0}{1}{0}{2}{0}", Path.DirectorySeparatorChar, values[0], values[1]);
                }
            }
            // Volume path
            else if (values[0].StartsWith("Volume", StringComparison.OrdinalIgnoreCase))
            {
                builder.AppendFormat(@"{0}{0}?{0}{1}{0}", Path.DirectorySeparatorChar, values[0]);
            }
            // Resource path
            else if (values[0].StartsWith("uuid:", StringComparison.OrdinalIgnoreCase))
            {
                if (1 < values.Length)
                {
                    builder.AppendFormat(@"{1}{0}{2}{0}", Path.DirectorySeparatorChar, values[0], values[1]);
                }
            }
            // Normal path
            else
            {
                // For C:\dir\file this gives "C:\". For a path with no separator, the whole path
                // plus a separator is returned.
                builder.AppendFormat(@"{1}{0}", Path.DirectorySeparatorChar, values[0]);
            }

            return builder.ToString();
        }

        protected virtual bool IsBlacklistedAttribute(string path, ItemAttributes attributes)
        {
            // With no attributes given, no attribute rule can match, so the loop is skipped.
            if (ItemAttributes.None == attributes)
            {
                return false;
            }
                   
            foreach (string attr in _attributes)
            {
                // Entries are numeric strings such as "256"; Enum.Parse accepts these and yields
                // the matching flag even when no name is defined for it.
                ItemAttributes dirAttr = (ItemAttributes) Enum.Parse(typeof(ItemAttributes), attr, true);
                // A flag counts only when every one of its bits is set in the item's attributes,
                // so an entry of 2 matches Hidden|System but not System alone.
                if (dirAttr == (attributes & dirAttr))
                {
                    return true;
                }
            }

            return false;
        }

        protected virtual bool IsBlacklistedExtension(string path)
        {
            // Path.GetExtension keeps the leading dot, so entries must be written as ".tmp".
            string name = GetFileExtension(path.ToLower());

            int index = _extensions.BinarySearch(name, StringComparer.InvariantCultureIgnoreCase);

            return (index >= 0) ? true : false;
        }

        protected virtual bool IsBlacklistedContain(string path)
        {
            bool ret = false;
            path = path.ToLower();
            string root = BaseBlacklist.GetPathRoot(path);

            for (int i = 0, count = _contains.Count; i < count; i++)
            {
                try
                {
                    string contain = _contains[i];
                    // An anchored entry is checked from the root-stripped path's start. If that
                    // fails, it still falls through to the plain Contains test, which cannot match
                    // because the path never holds "[]".
                    if ( contain.StartsWith("[]") )
                    {
                        string value = contain.Replace("[]", string.Empty);
                        // Replace strips every occurrence of the root, not only the leading one.
                        string normalPath = path.Replace(root, string.Empty);
                        if (normalPath.StartsWith(value))
                        {
                            ret = true;
                            break;
                        }
                    }

                    if (path.Contains(contain))
                    {
                        ret = true;
                        break;
                    }
                }
                catch
                {
                }
            }

            return ret;
        }

        protected virtual bool IsBlacklistedEnd(string path)
        {
            bool ret = false;
            path = path.ToLower();

            for (int i = 0, count = _ends.Count; i < count; i++)
            {
                string end = _ends[i];

                if (path.EndsWith(end))
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        public virtual bool IsBlacklisted(string path)
        {
            return IsBlacklisted(path, ItemAttributes.None);
        }

        public virtual bool IsBlacklisted(string path, ItemAttributes attributes)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Percent-escapes are decoded first so encoded names such as "%20" compare like plain
            // text.
            path = Uri.UnescapeDataString(path);
            // Short-circuits, so the cheaper attribute and extension tests run before the
            // substring scans.
            bool ret = IsBlacklistedAttribute(path, attributes) || IsBlacklistedExtension(path) || IsBlacklistedContain(path) || IsBlacklistedEnd(path);

            return ret;
        }
        #endregion
    }
}
