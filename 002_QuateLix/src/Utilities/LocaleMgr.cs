/*
 * Loads localized UI strings from a plist-style XML file chosen by the current culture, and serves
 * them to code and to XAML. CreateInstance must run first. It picks a culture name, which a
 * Locale\CultureName.txt file may override, and maps it to a .lproj folder. When that folder lacks
 * the strings file, GetLocaleFile falls back to a supported folder. The file is then fed to an
 * XmlContentReader with this object as the handler, and HandleElementStart and HandleElementEnd
 * fill _localeDict. The dictionary is then copied into an XmlDataProvider for bindings, and the
 * static LookupStringResource overloads turn the file's %n$@ placeholders into string.Format
 * indices.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using System.Windows.Data;

using System.Runtime.InteropServices;

namespace QuateLix.Utilities
{
    public class LocaleMgr : QuateLix.XmlTools.IXmlContentHandler
    {
        #region system calls

        /// <summary>
        /// Native call that enumerates the installed UI languages and invokes the callback once per
        /// language; here it is called with flags 0 and a zero lParam.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool EnumUILanguages(EnumUILanguagesProc lpUILanguageEnumProc, uint dwFlags, IntPtr lParam);

        delegate bool EnumUILanguagesProc(IntPtr lpUILanguageString, IntPtr lParam);

        /// <summary>
        /// Callback for EnumUILanguages: writes each language name to the console and returns true
        /// so enumeration continues with the next language.
        /// </summary>
        static bool ThisEnumUILanguagesProc(IntPtr lpUILanguageString, IntPtr lParam)
        {
            // the delegate code to write the user interface language to the console window.

            Console.WriteLine("Installed language: {0}", Marshal.PtrToStringAuto(lpUILanguageString));
            return true;
        }
        #endregion

        #region member variables

        /// <summary>
        /// Name of the strings file expected inside each .lproj folder.
        /// </summary>
        const String StringResource_FILENAME = "Localizable.Strings";
        
        /// <summary>
        /// Key-to-text map filled by the XML handlers; CreateDataProvider and every lookup read
        /// from it.
        /// </summary>
        Dictionary<string, string> _localeDict = new Dictionary<string, string>();
        
        /// <summary>
        /// Holds the text of the last closed key element until the following string element pairs a
        /// value with it.
        /// </summary>
        string _currentKey = "";
        
        static LocaleMgr _instance;

        /// <summary>
        /// Folder-style culture name such as en_US.lproj, set by CreateInstance and possibly
        /// rewritten by GetLocaleFile.
        /// </summary>
        string _cultureName = "";
        
        XmlDataProvider _dataProvider = null;

        /// <summary>
        /// Returns the singleton. Before CreateInstance has run it returns a new, empty manager on
        /// each call without storing it, so lookups then return their keys unchanged and
        /// CultureName is empty.
        /// </summary>
        private static LocaleMgr Instance
        {
            get
            {
                if (_instance == null)
                {
                    return new LocaleMgr();
                }

                return _instance;
            }
        }

        public static string CultureName
        {
            get
            {
                return Instance._cultureName;
            }
        }

        #endregion

        #region create instance

        /// <summary>
        /// Builds the singleton once; later calls do nothing. Order matters: the culture name must
        /// be final before LocaleDir and the file path are formed, and the dictionary must be
        /// filled before CreateDataProvider copies it.
        /// </summary>
        public static void CreateInstance()
        {
            if (_instance == null)
            {
                // set the application directory where the string resources files are stored
                string dir = FileTools.GetExecutableDirectory();

                System.Diagnostics.Trace.Assert(_instance == null, "Singleton already created.");

                // check language installed on PC
                EnumUILanguages(new EnumUILanguagesProc(ThisEnumUILanguagesProc), 0, System.IntPtr.Zero);

                // remove preceeding drive information if site deployed.  can not use Path class as it will not recognize the drive in this format and cut it off
                if (dir.StartsWith("file:\\"))
                {
                    // Drops the six-character file:\ prefix, e.g. file:\C:\App becomes C:\App.
                    dir = dir.Substring(6);
                }

                // set locale directory path
                string localeDir = dir + "\\Locale";

                // create instance
                _instance = new LocaleMgr();

                // determine culture name
                string cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
                // The UI culture wins when it differs, e.g. CurrentCulture de-DE with
                // CurrentUICulture en-US yields en-US.
                if (!System.Globalization.CultureInfo.CurrentUICulture.Name.Equals(cultureName))
                {
                    cultureName = System.Globalization.CultureInfo.CurrentUICulture.Name;
                }

                // determine if culture name file exists
                string cultureFile = localeDir + "\\CultureName.txt";

                // remove preceeding drive information if site deployed.  can not use Path class as it will not recognize the drive in this format and cut it off
                if (cultureFile.StartsWith("file:\\"))
                {
                    cultureFile = cultureFile.Substring(6);
                }

                // A non-null first line of CultureName.txt replaces the detected culture; a
                // missing or empty file, or any read error, leaves the culture unchanged.
                if (System.IO.File.Exists(cultureFile))
                {
                    try
                    {
                        // read first line of file
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(cultureFile))
                        {
                            string line;

                            if ((line = sr.ReadLine()) != null)
                            {
                                cultureName = line;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // do nothing
                    }
                }

                // set culture name - replace dash with underscore to match .lproj folder
                _instance._cultureName = cultureName.Replace('-', '_');
                
                // append lproj extension
                _instance._cultureName += ".lproj";

                // save locale directory
                LocaleMgr.LocaleDir = localeDir + "\\" + _instance._cultureName;

                // set string resources file path
                string stringResourceFile = localeDir + "\\" + _instance._cultureName + "\\" + StringResource_FILENAME;

                // if string resource file does not exist
                if (!System.IO.File.Exists(stringResourceFile))
                {
                    // fall back to supported language in reduced culture name
                    stringResourceFile = GetLocaleFile(localeDir);
                }

                // Records which strings file was chosen, after any fallback.
                ApplicationLog.Instance.LogEvent("Language file used: " + stringResourceFile);

                // read string resources file
                QuateLix.XmlTools.XmlContentReader readerSurvey = new QuateLix.XmlTools.XmlContentReader(stringResourceFile);
                // Passes the instance as the content handler, whose HandleElementStart and
                // HandleElementEnd build _localeDict from the file.
                readerSurvey.Read(_instance);

                //load data provider
                _instance.CreateDataProvider();
            }
        }

        /// <summary>
        /// Maps the first three characters of the folder-style name to a supported folder, e.g.
        /// fr_CA.lproj gives fr_ and becomes fr_FR.lproj, while an unknown prefix becomes
        /// en_US.lproj. Since _cultureName always ends in .lproj here, it has at least three
        /// characters. The method overwrites _cultureName and LocaleDir, and returns the strings
        /// path without checking that it exists.
        /// </summary>
        private static string GetLocaleFile(string localeDirectory)
        {
            // fall back to supported language in reduced culture name
            string reducedCultureName = _instance._cultureName.Substring(0, 3).ToLower();

            string stringResourceFile;

            // map culture name to supported .lproj folder
            switch (reducedCultureName)
            {
                case "de_":
                    _instance._cultureName = "de_DE.lproj";
                    break;

                case "es_":
                    _instance._cultureName = "es_ES.lproj";
                    break;

                case "fr_":
                    _instance._cultureName = "fr_FR.lproj";
                    break;

                case "it_":
                    _instance._cultureName = "it_IT.lproj";
                    break;

                case "nb_":
                    _instance._cultureName = "nb_NO.lproj";
                    break;

                // Nynorsk names use the same folder as Bokmål.
                case "nn_":
                    _instance._cultureName = "nb_NO.lproj";
                    break;

                case "nl_":
                    _instance._cultureName = "nl_NL.lproj";
                    break;

                case "pt_":
                    _instance._cultureName = "pt_BR.lproj";
                    break;

                case "sv_":
                    _instance._cultureName = "sv_SV.lproj";
                    break;

                // if chinese both traditional(zh_TW) and simplified(zh_CN)
                case "zh_":
                    // Taiwan, Hong Kong and Macau names go to zh_TW.lproj; any other zh_ name,
                    // such as zh_SG.lproj, goes to zh_CN.lproj.
                    if (_instance._cultureName.StartsWith("zh_TW", StringComparison.CurrentCultureIgnoreCase) ||
                        _instance._cultureName.StartsWith("zh_HK", StringComparison.CurrentCultureIgnoreCase) ||
                        _instance._cultureName.StartsWith("zh_MO", StringComparison.CurrentCultureIgnoreCase))
                    {
                        _instance._cultureName = "zh_TW.lproj";
                    }
                    else
                    {
                        _instance._cultureName = "zh_CN.lproj";
                    }
                    break;
                
                // default
                default:
                    _instance._cultureName = "en_US.lproj";
                    break;
            }

            // save locale directory
            LocaleMgr.LocaleDir = String.Format("{0}\\{1}", localeDirectory, _instance._cultureName);

            // set string resources file path
            stringResourceFile = String.Format("{0}\\{1}\\{2}", localeDirectory, _instance._cultureName, StringResource_FILENAME);

            return stringResourceFile;
        }

        #endregion

        #region data source for xaml

        /// <summary>
        /// Copies the dictionary into an XML document whose root is KEYS, with one child element
        /// per entry, so XAML can bind by XPath to an element named after the key. Keys lose their
        /// spaces and are upper-cased, e.g. "Save As" becomes SAVEAS. A key that is not a valid XML
        /// name makes CreateElement throw; the inner catch logs it and skips only that entry.
        /// </summary>
        private void CreateDataProvider()
        {
            // Locks the same object that GetDataProvider locks, so two threads cannot build the
            // provider at the same time.
            lock (_instance)
            {
                _dataProvider = new XmlDataProvider();
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("KEYS");

                doc.AppendChild(root);

                try
                {
                    // iterate keyword dictionary
                    foreach (KeyValuePair<String, String> kvp in Instance._localeDict)
                    {
                        try
                        {
                            // replace space with empty string
                            String key = kvp.Key.Replace(" ", String.Empty);

                            // create element
                            XmlElement element = doc.CreateElement(key.ToUpper().Trim());

                            // replace %1$@ with {0} for C#
                            // replace %2$@ with {1} for C#
                            // replace %3$@ with {2} for C#
                            // replace %4$@ with {3} for C#
                            String value = kvp.Value.Replace("%1$@", "{0}");
                            value = value.Replace("%2$@", "{1}");
                            value = value.Replace("%3$@", "{2}");
                            value = value.Replace("%4$@", "{3}");
                            value = AdjustNewLine(value);

                            element.InnerText = value;

                            root.AppendChild(element);
                        }
                        catch (Exception exc)
                        {
                            ApplicationLog.Instance.LogEvent(exc);
                        }
                    }
                }
                catch (Exception exc)
                {
                    ApplicationLog.Instance.LogEvent(exc);
                }

                // With XPath /KEYS the root becomes the provider's data, so bindings select its
                // children by key name.
                _dataProvider.Document = doc;
                _dataProvider.XPath = "/KEYS";
            }
        }

        /// <summary>
        /// Returns null before CreateInstance has run. Otherwise it builds the provider on first
        /// need and returns the shared one.
        /// </summary>
        static public XmlDataProvider GetDataProvider()
        {
            XmlDataProvider retVal = null;

            if (_instance != null)
            {
                lock (_instance)
                {
                    if (_instance._dataProvider == null)
                    {
                        _instance.CreateDataProvider();
                    }

                    retVal = _instance._dataProvider;
                }
            }
            else
            {
                return null;
            }

            return retVal;
        }

        #endregion

        #region get locale setting

        /// <summary>
        /// Full path of the chosen .lproj folder. CreateInstance sets it, and GetLocaleFile sets it
        /// again when falling back.
        /// </summary>
        public static string LocaleDir
        {
            get;
            set;
        }

        #endregion

        #region convert language name

        /// <summary>
        /// Normalizes a three-letter Windows language code. CSY becomes CZE, listed codes pass
        /// through unchanged, and any other code is mapped by its first two letters, e.g. ESP gives
        /// es and then ESN. Unknown prefixes give ENG, and a name shorter than two characters makes
        /// Substring throw.
        /// </summary>
        public static string ConvertThreeLetterWindowsLanguageName(string name)
        {
            if (name == "CSY")
            {
                return "CZE";
            }

            switch (name)
            {
                case "CES":
                case "CHS":
                case "CHT":
                case "CZE":
                case "DEU":
                case "DUT":
                case "ELL":
                case "ENG":
                case "ESN":
                case "FRA":
                case "GRE":
                case "HUN":
                case "ITA":
                case "JPN":
                case "KOR":
                case "NLD":
                case "NOR":
                case "PBR":
                case "PLK":
                case "POL":
                case "POR":
                case "RUS":
                case "SWE":
                case "TUR":
                case "TRK":
                    return name;
                default:
                    {
                        String retVal = "ENG";
                        String iso2 = name.Substring(0, 2).ToLower();
                        switch (iso2)
                        {
                            case "de":
                                retVal = "DEU";
                                break;

                            case "es":
                                retVal = "ESN";
                                break;

                            case "fr":
                                retVal = "FRA";
                                break;

                            case "it":
                                retVal = "ITA";
                                break;

                            case "nl":
                                retVal = "NLD";
                                break;

                            case "no":
                                retVal = "NOR";
                                break;

                            case "pt":
                                retVal = "POR";
                                break;

                            case "sv":
                                retVal = "SWE";
                                break;

                            // Every other zh code maps to CHT.
                            case "zh":
                                retVal = "CHT";
                                break;
                        }
                        return retVal;
                    }
            }
        }
        #endregion
        
        #region string resource lookup
        
        /// <summary>
        /// Returns the key itself when it is missing. Found text has %1$@ through %5$@ turned into
        /// {0} to {4} and its newlines adjusted, but no formatting is applied.
        /// </summary>
        public static string LookupStringResource(String key)
        {
            String stringResource = key;
            
            if (Instance._localeDict.TryGetValue(key, out stringResource))
            {
                // replace %1$@ with {0} for C#
                // replace %2$@ with {1} for C#
                // replace %3$@ with {2} for C#
                // replace %4$@ with {3} for C#
                stringResource = stringResource.Replace("%1$@", "{0}");
                stringResource = stringResource.Replace("%2$@", "{1}");
                stringResource = stringResource.Replace("%3$@", "{2}");
                stringResource = stringResource.Replace("%4$@", "{3}");
                stringResource = stringResource.Replace("%5$@", "{4}");
                stringResource = AdjustNewLine(stringResource);

                return stringResource;
            }

            return key;
        }

        /// <summary>
        /// Maps %1$@ to {0} and deletes the higher placeholders, so a Format call with one argument
        /// never meets an index it lacks. Any Format error, such as stray braces in the text,
        /// returns "Args: " plus the key. A missing key returns the key and the argument joined by
        /// a space, e.g. ("Copied", 3) gives "Copied 3".
        /// </summary>
        public static string LookupStringResource(String key, object arg0)
        {
            String stringResource = key;

            if (Instance._localeDict.TryGetValue(key, out stringResource))
            {
                try
                {
                    // replace %1$@ with {0} for C#
                    // replace %2$@ with {1} for C#
                    // replace %3$@ with {2} for C#
                    // replace %4$@ with {3} for C#
                    stringResource = stringResource.Replace("%1$@", "{0}");
                    stringResource = stringResource.Replace("%2$@", "");
                    stringResource = stringResource.Replace("%3$@", "");
                    stringResource = stringResource.Replace("%4$@", "");

                    stringResource = AdjustNewLine(stringResource);

                    stringResource = string.Format(stringResource, arg0);
                    return stringResource;
                }
                catch
                {
                    return "Args: " + key;
                }
            }

            // A null argument makes ToString throw on this path.
            return key + " " + arg0.ToString();
        }

        /// <summary>
        /// Same pattern as the one-argument form: {0} and {1} are kept and %3$@ and %4$@ are
        /// removed.
        /// </summary>
        public static string LookupStringResource(String key, object arg0, object arg1)
        {
            String stringResource = key;

            if (Instance._localeDict.TryGetValue(key, out stringResource))
            {
                try
                {
                    // replace %1$@ with {0} for C#
                    // replace %2$@ with {1} for C#
                    // replace %3$@ with {2} for C#
                    // replace %4$@ with {3} for C#
                    stringResource = stringResource.Replace("%1$@", "{0}");
                    stringResource = stringResource.Replace("%2$@", "{1}");
                    stringResource = stringResource.Replace("%3$@", "");
                    stringResource = stringResource.Replace("%4$@", "");
                    stringResource = AdjustNewLine(stringResource);

                    stringResource = string.Format(stringResource, arg0, arg1);
                    return stringResource;
                }
                catch
                {
                    return "Args: " + key;
                }
            }

            return key + " " + arg0.ToString() + " " + arg1.ToString();
        }

        /// <summary>
        /// Same pattern with three placeholders kept and %4$@ removed.
        /// </summary>
        public static string LookupStringResource(String key, object arg0, object arg1, object arg2)
        {
            String stringResource = key;

            if (Instance._localeDict.TryGetValue(key, out stringResource))
            {
                try
                {
                    // replace %1$@ with {0} for C#
                    // replace %2$@ with {1} for C#
                    // replace %3$@ with {2} for C#
                    // replace %4$@ with {3} for C#
                    stringResource = stringResource.Replace("%1$@", "{0}");
                    stringResource = stringResource.Replace("%2$@", "{1}");
                    stringResource = stringResource.Replace("%3$@", "{2}");
                    stringResource = stringResource.Replace("%4$@", "");
                    stringResource = AdjustNewLine(stringResource);

                    stringResource = string.Format(stringResource, arg0, arg1, arg2);
                    return stringResource;
                }
                catch
                {
                    return "Args: " + key;
                }
            }

            return key + " " + arg0.ToString() + " " + arg1.ToString() + " " + arg2.ToString();
        }

        /// <summary>
        /// All four placeholders are kept and the arguments are passed to Format as an explicit
        /// array.
        /// </summary>
        public static string LookupStringResource(String key, object arg0, object arg1, object arg2, object arg3)
        {
            String stringResource = key;

            if (Instance._localeDict.TryGetValue(key, out stringResource))
            {
                try
                {
                    // replace %1$@ with {0} for C#
                    // replace %2$@ with {1} for C#
                    // replace %3$@ with {2} for C#
                    // replace %4$@ with {3} for C#
                    stringResource = stringResource.Replace("%1$@", "{0}");
                    stringResource = stringResource.Replace("%2$@", "{1}");
                    stringResource = stringResource.Replace("%3$@", "{2}");
                    stringResource = stringResource.Replace("%4$@", "{3}");
                    stringResource = AdjustNewLine(stringResource);

                    stringResource = string.Format(stringResource, new object[4] { arg0, arg1, arg2, arg3 });
                    return stringResource;
                }
                catch
                {
                    return "Args: " + key;
                }
            }

            return key + " " + arg0.ToString() + " " + arg1.ToString() + " " + arg2.ToString() + " " + arg3.ToString();
        }

        /// <summary>
        /// Turns the literal sequences backslash-n and /n, as typed in the strings file, into
        /// Environment.NewLine, e.g. the text Line1\nLine2 becomes two lines.
        /// </summary>
        private static string AdjustNewLine(string stringToAdjust)
        {
            string retVal = stringToAdjust;

            if (stringToAdjust.Contains("\\n"))
            {
                retVal = stringToAdjust.Replace("\\n", System.Environment.NewLine);
            }

            if (stringToAdjust.Contains("/n"))
            {
                retVal = retVal.Replace("/n", System.Environment.NewLine);
            }

            return retVal;
        }
        #endregion

        #region XML String Resource handlers

        /// <summary>
        /// Expects the plist layout: a plist element holding a dict of alternating key and string
        /// elements. A dict start clears the dictionary, so each dict replaces earlier entries. A
        /// key start resets the pending key, and any other element name trips an assertion.
        /// </summary>
        public void HandleElementStart(QuateLix.XmlTools.XmlContentReader xmlReader, string elementName, QuateLix.XmlTools.XmlAttributes xmlAttributes)
        {
            if (elementName == "plist")
            {
                // do nothing
                return;
            }

            if (elementName == "dict")
            {
                // clear string cache
                _localeDict.Clear();
                
                return;
            }

            if (elementName == "key")
            {
                _currentKey = "";
                return;
            }

            if (elementName == "string")
            {
                // do nothing
                return;
            }

            // should never get here
            System.Diagnostics.Trace.Assert(false, "Unexpected element");
        }

        /// <summary>
        /// A closed key stores its text as the pending key, and the string element that follows is
        /// added under it. With a duplicate key the first value is kept, because Add throws and the
        /// exception is swallowed.
        /// </summary>
        public void HandleElementEnd(QuateLix.XmlTools.XmlContentReader reader, string elementName, string elementData)
        {
            if (elementName == "key")
            {
                _currentKey = elementData;
                return;
            }
            
            if (elementName == "string")
            {
                try
                {
                    _localeDict.Add(_currentKey, elementData);
                }
                catch
                {
                    // ignore duplicate keys
                }
            }
        }
        #endregion

        public bool IsPrintableCharacter(char c)
        {
            bool retVal = true;
            
            return retVal;
        }
    }
}
