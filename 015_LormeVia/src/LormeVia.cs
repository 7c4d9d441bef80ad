/*
 * Provides localized strings and culture data to WPF markup through a lazily created LocaleMgr
 * singleton that keeps one TMX translation document per application name. The markup extensions
 * and the converter all read from LocaleMgr.Instance: day and hour extensions format values in the
 * manager's culture, LocaleExtension and LocaleConverter look up strings by tuid, and
 * LocaleCulturesExtension lists the languages found in the loaded document. On first access the
 * singleton resolves the locale folder and file, normalizes the UI culture name and loads any
 * locale file it finds. Static folder and file settings therefore have to be assigned before
 * anything touches Instance. Static Win32 helpers supply country names, language codes and system
 * error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Xml;
using System.Xml.XPath;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Configuration;
using System.Windows.Media;

namespace LormeVia
{
    /// <summary>
    /// Markup extension that yields the name of DOW in the manager's current culture, or the enum
    /// name if that culture cannot be built.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class DayOfWeekExtension : MarkupExtension
    {
        // constructors
        public DayOfWeekExtension()
        {
            // Monday is the default when the extension is used without an argument in XAML.
            DOW = DayOfWeek.Monday;
        }
        public DayOfWeekExtension(DayOfWeek dow)
        {
            DOW = dow;
        }
        /// <summary>
        /// Same formatting as ProvideValue but for an arbitrary value, so code outside XAML gets
        /// matching text.
        /// </summary>
        public static string FormattedValue(DayOfWeek value)
        {
            try
            {
                // Reading Instance creates the manager if it does not exist yet. Passing false
                // ignores user overrides of the culture. An empty CultureName yields the invariant
                // culture, so day names come out in English.
                CultureInfo culture = new CultureInfo(LocaleMgr.Instance.CultureName, false);
                DateTimeFormatInfo fmt = culture.DateTimeFormat;
                return fmt.GetDayName(value);
            }
            catch
            {
            }
            // Any failure, such as an unknown culture name, falls back to the enum identifier,
            // e.g. "Monday".
            return value.ToString();
        }

        // properties
        public DayOfWeek DOW { get; set; }
        /// <summary>
        /// Evaluated when the XAML is parsed, so the text does not change if SetCulture is called
        /// later.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                CultureInfo culture = new CultureInfo(LocaleMgr.Instance.CultureName, false);
                DateTimeFormatInfo fmt = culture.DateTimeFormat;
               return fmt.GetDayName(DOW);
            }
            catch
            {
            }
            return DOW.ToString();
        }
    }

    /// <summary>
    /// Markup extension that renders a time of day in the manager's culture using the short time
    /// pattern.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class HourOfDayExtension : MarkupExtension
    {
         // constructors
        public HourOfDayExtension()
        {
            // With no argument the extension shows 9:00.
            Minute = 0;
            Hour = 9;
        }
        public HourOfDayExtension(int hour)
        {
            Minute = 0;
            Hour = hour;
        }
        public HourOfDayExtension(int hour, int minute)
        {
            Minute = minute;
            Hour = hour;
        }
        /// <summary>
        /// Formats a whole hour with zero minutes. In en-US, 9 gives "9:00 AM" and 14 gives "2:00
        /// PM"; in de-DE, 9 gives "09:00".
        /// </summary>
        public static string FormattedValue(int value)
        {
            try
            {
                CultureInfo culture = new CultureInfo(LocaleMgr.Instance.CultureName, false);
                DateTimeFormatInfo fmt = culture.DateTimeFormat;
                DateTime today = DateTime.Now;
                // Only today's date is used to build a DateTime; the "t" pattern shows just the
                // time. An hour outside 0 to 23 makes the constructor throw, which is caught
                // below.
                DateTime dt = new DateTime(today.Year, today.Month, today.Day, value, 0, 0);
                return dt.ToString("t", fmt);
            }
            catch
            {
            }
            // For a failed conversion the raw number comes back, so 25 yields "25".
            return value.ToString();
        }

        // properties
        public int Hour { get; set; }
        public int Minute { get; set; }
        /// <summary>
        /// Minute is used here as well. An out-of-range Hour or Minute returns only the hour
        /// digits.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            try
            {
                CultureInfo culture = new CultureInfo(LocaleMgr.Instance.CultureName, false);
                DateTimeFormatInfo fmt = culture.DateTimeFormat;
                DateTime today = DateTime.Now;
                DateTime dt = new DateTime(today.Year, today.Month, today.Day, Hour, Minute, 0);
                return dt.ToString("t", fmt);
            }
            catch
            {
            }
            return Hour.ToString();
        }
    }

    /// <summary>
    /// Supplies the CultureInfo array for the default application's document, for example as the
    /// item source of a language picker.
    /// </summary>
    public class LocaleCulturesExtension : MarkupExtension
    {
        // constructors
        public LocaleCulturesExtension() 
            : base()
        { }

        // implementation
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Returns an empty array when no document is loaded for the default application name.
            return LocaleMgr.Instance.GetCultures();
        }
    }

    /// <summary>
    /// Markup extension that resolves a tuid to translated text for a given application name.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class LocaleExtension : MarkupExtension
    {
        // constructors
        public LocaleExtension()
            : base()
        {
            tuid = string.Empty;
            // Defaults to the manager's current default application name, captured when the
            // extension is created.
            AppName = LocaleMgr.AppName;
        }

        public LocaleExtension(string id)
            : this()
        {
            tuid = id;
            AppName = LocaleMgr.AppName;
        }

        /// <summary>
        /// Lets one XAML element read from a document registered under a different application
        /// name.
        /// </summary>
        public LocaleExtension(string id, string appName)
            : this()
        {
            tuid = id;
            AppName = appName;
        }

        // implementation
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Reads the default value of the design-mode property, which is true only when a
            // designer hosts the markup. The designer then shows the raw key instead of loading
            // locale files.
            if ((bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue)
            {
                if (!string.IsNullOrEmpty(tuid))
                {
                    return tuid;
                }
                else
                {
                    return "{missing tuid}";
                }
            }
            // LookupString returns the tuid itself when there is no provider or no match, so val
            // is not null for a non-null key.
            string val = LocaleMgr.Instance.LookupString(tuid, AppName );
            if (!ReplacePercent)
            {
                return val;
            }
            else
            {
                // Turns escaped percent signs into single ones, e.g. "100%%" becomes "100%".
                return val.Replace("%%", "%");
            }
        }

        // properties
        public string tuid { get; set; }
        public string AppName { get; set; }
        public bool ReplacePercent { get; set; }
    }


    /// <summary>
    /// Binding converter that treats the bound value as a tuid. The converter parameter, if it is a
    /// string, selects the application document.
    /// </summary>
    public class LocaleConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A parameter that is missing or not a string falls back to the manager's default
            // application name.
            string appName = parameter as string ?? LocaleMgr.AppName;
            return LocaleMgr.Instance.LookupString(System.Convert.ToString(value), appName);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way only: from key to text.
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Returning itself lets the converter be written inline as a markup extension inside a
            // Binding.
            return this;
        }
    }

    /// <summary>
    /// Singleton that owns the loaded translation documents, the current normalized culture and the
    /// paths used to find locale files. Path settings are static and cached in backing fields; an
    /// empty string means not yet computed. Culture-related state is per instance.
    /// </summary>
    public class LocaleMgr
    {
        // constants
        private const uint FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        private const uint FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        private const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        private const int GEOCLASS_REGION = 14;
        private const int GEOCLASS_NATION = 16;
        /// <summary>
        /// Asks GetGeoInfo for the display name of a geographic location.
        /// </summary>
        private const int GEO_FRIENDLYNAME = 8;

        private const uint LOCALE_SYSTEM_DEFAULT = 0x0400;
        private const uint LOCALE_SDECIMAL = 0x0000000E;

        // instance //
        private static LocaleMgr _instance = null;
        private static string _commonLocaleFolder = string.Empty;
        private static string _commonLocaleAppFolder = string.Empty;
        private static string _commonLocaleAppFilePath = string.Empty;

        private static string _localeFolder = string.Empty;
        private static string _localeFile = string.Empty;
        private static string _localeFilePath = string.Empty;
        private static string _filePrefix = @"file:\";

        /// <summary>
        /// "Default" is the key under which content is stored when no application name is given.
        /// </summary>
        static LocaleMgr()
        {
            AppName = "Default";
        }
        // statics 
        public static string CommonLocaleFolder
        {
            // Computed once and then cached. Setting it to an empty string makes the next read
            // recompute it. On a 64-bit system the x86 common program files folder is used, so
            // 32-bit and 64-bit processes resolve the same location.
            get
            {
                if (string.IsNullOrEmpty(_commonLocaleFolder))
                {
                    if (Environment.Is64BitOperatingSystem)
                    {
                        _commonLocaleFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), "Contoso", "Locale");
                    }
                    else
                    {
                        _commonLocaleFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "Contoso", "Locale");
                    }
                }
                return _commonLocaleFolder;
            }
            set
            {
                _commonLocaleFolder = value;
                TrimFilePrefix(_commonLocaleFolder);
            }
        }
        public static string CommonLocaleAppFolder
        {
            get
            {
                // Built from the ProductName app setting. While that setting is missing the value
                // stays empty and is checked again on every read.
                if (string.IsNullOrEmpty(_commonLocaleAppFolder))
                {
                    string productName = ConfigurationManager.AppSettings["ProductName"];
                    if (!string.IsNullOrEmpty(productName))
                    {
                        _commonLocaleAppFolder = Path.Combine(CommonLocaleFolder, productName);
                    }
                }
                return _commonLocaleAppFolder;
            }
            set
            {
                _commonLocaleAppFolder = value;
                TrimFilePrefix(_commonLocaleAppFolder);
            }
        }
        public static string CommonLocaleAppFilePath
        {
            get
            {
                // Cached only once both the folder and the file name are known. Changing either
                // later does not update the cached path unless it is first set to empty.
                if (string.IsNullOrEmpty(_commonLocaleAppFilePath) &&
                    !string.IsNullOrEmpty(CommonLocaleAppFolder) &&
                    !string.IsNullOrEmpty(LocaleFile))
                {
                    _commonLocaleAppFilePath = Path.Combine(CommonLocaleAppFolder, LocaleFile);
                    TrimFilePrefix(_commonLocaleAppFilePath);
                }
                return _commonLocaleAppFilePath;
            }
            set
            {
                _commonLocaleAppFilePath = value;
            }
        }
        public static string LocaleFolder
        {
            get
            {
                return _localeFolder;
            }
            set
            {
                _localeFolder = value;
                TrimFilePrefix(_localeFolder);
            }
        }
        public static string LocaleFile
        {
            get
            {
                return _localeFile;
            }
            set
            {
                _localeFile = value;
            }
        }
        public static string LocaleFilePath
        {
            get
            {
                // Same caching rule as CommonLocaleAppFilePath, based on LocaleFolder and
                // LocaleFile. GetPaths fills those two in during instance creation.
                if (string.IsNullOrEmpty(_localeFilePath) &&
                    !string.IsNullOrEmpty(LocaleFolder) &&
                    !string.IsNullOrEmpty(LocaleFile))
                {
                    _localeFilePath = Path.Combine(LocaleFolder, LocaleFile);
                    TrimFilePrefix(_localeFilePath);
                }
                return _localeFilePath;
            }
            set
            {
                _localeFilePath = value;
            }
        }
        /// <summary>
        /// The first read creates the manager with no explicit XML. It then loads LocaleFilePath if
        /// that file exists, so paths must be set beforehand for them to take effect.
        /// </summary>
        public static LocaleMgr Instance 
        { 
            get 
            {
                if (_instance == null)
                {
                    CreateLocalInstance();
                }
                return _instance;
            }
        }
        /// <summary>
        /// Key used for Providers whenever a caller passes no application name. The markup
        /// extensions copy it when they are constructed.
        /// </summary>
        public static string AppName { get; set; }

        //members
        public string CultureName
        {
            get
            {
                return _cultureName;
            }
        }
        /// <summary>
        /// Always reads the singleton's culture, turning hyphens into underscores. For example,
        /// "pt-BR" becomes "pt_BR.lproj".
        /// </summary>
        public string CultureFolder
        {
            get
            {
                string cultureFolder = string.Format("{0}.lproj", Instance._cultureName.Replace('-', '_'));
                return cultureFolder;
            }
        }
        public string ThreeLetterCode
        {
            get
            {
                return _threeLetterCode;
            }
            
            private set
            {
                _threeLetterCode = value;
            }
        }
        /// <summary>
        /// SetLocaleInfo sets this to LocaleFolder combined with CultureFolder. LocaleCultureFolder
        /// is another name for the same value.
        /// </summary>
        public string LocaleDir 
        { 
            get; 
            set; 
        }

        public string LocaleCultureFolder
        {
            get
            {
                return LocaleDir;
            }
            set
            {
                LocaleDir = value;
            }
        }
        
        private string _commonLocaleAppCultureFolder = string.Empty;
        /// <summary>
        /// Lazily combines the application folder with CultureFolder. SetLocaleInfo overwrites it
        /// each time the culture changes.
        /// </summary>
        public string CommonLocaleAppCultureFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_commonLocaleAppCultureFolder))
                {
                    _commonLocaleAppCultureFolder = Path.Combine(CommonLocaleAppFolder, CultureFolder);
                }
                TrimFilePrefix(_commonLocaleAppCultureFolder);
                return _commonLocaleAppCultureFolder;
            }
            set
            {
                _commonLocaleAppCultureFolder = value;
            }
        }

        /// <summary>
        /// Chooses a font family by culture folder for the four CJK cultures listed. Every other
        /// culture, and any failure, gets the fallback family.
        /// </summary>
        public FontFamily Font
        {
            get
            {
                try
                {
                    switch (Instance.CultureFolder)
                    {
                        case "zh_CN.lproj":
                            return new FontFamily("MingLiU");
                        case "zh_TW.lproj":
                            return new FontFamily("SimSun");
                        case "ja_JP.lproj":
                            return new FontFamily("MS UI Gothic");
                        case "ko_KR.lproj":
                            return new FontFamily("Gulim");
                    }
                }
                catch
                {
                }
                return new FontFamily("Arial");
            }
        }

        /// <summary>
        /// When true, a key missing in the current culture is retried with the EN-US entry.
        /// CreateLocalInstance turns this on.
        /// </summary>
        public bool UseEnglishIfKeyNotFound { get; set; }
        /// <summary>
        /// One XmlDataProvider per application name, each holding a single TMX document that later
        /// loads append to.
        /// </summary>
        public Dictionary<string, XmlDataProvider> Providers { get; private set; }
        /// <summary>
        /// Updated by every LookupString call, so it reflects only the most recent lookup.
        /// </summary>
        public bool IsLastKeyFound { get; set; }
        /// <summary>
        /// Set to true at creation if the initial content could not be loaded. Each lookup that
        /// gets as far as the query resets it to false.
        /// </summary>
        public bool InvalidLocalizationContent { get; protected set; }

        private string _cultureName = string.Empty;
        private string _threeLetterCode =  string.Empty;
        #region public static functions
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern uint FormatMessage(
            uint dwFlags,
            IntPtr lpSource,
            uint dwMessageId,
            uint dwLanguageId,
            out IntPtr lpBuffer,
            uint nSize,
            IntPtr pArguments);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoId);

        [DllImport("kernel32.dll")]
        private static extern int GetUserDefaultLCID();

        [DllImport("kernel32.dll")]
        private static extern int GetGeoInfo(int geoid, int geoType, StringBuilder lpGeoData, int cchData, int langid);

        [DllImport("kernel32.dll")]
        private static extern int GetLocaleInfo(uint Locale, uint LCType, [Out] StringBuilder lpLCData, int cchData);

        /// <summary>
        /// Looks for fileName under the common locale folder plus folderName. If it is not there,
        /// it uses the Locale folder next to the executable. The content is registered under
        /// localeKey as the application name. Returns false if the load fails.
        /// </summary>
        public static bool LoadLocale(string localeKey, string folderName, string fileName)
        {
            bool res = false;
            try
            {
                string fileLoc = Path.Combine(CommonLocaleFolder, folderName, fileName);
                if (!File.Exists(fileLoc))
                {
                    string localeDirName = GetExecutableDirectory();
                    // Removes a six-character "file:\" prefix if the directory still carries one.
                    if (localeDirName.StartsWith("file:\\"))
                    {
                        localeDirName = localeDirName.Substring(6);
                    }

                    fileLoc = Path.Combine(localeDirName, "Locale", fileName);
                }
                res = AddLocaleFromXmlFile(fileLoc, localeKey);
            }
            catch
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Has an effect only if no instance exists yet. Once anything has read Instance, including
        /// a markup extension, tmxXml is ignored here; use AddLocaleFromXmlString instead.
        /// </summary>
        public static void CreateInstance(string tmxXml, string appName = null)
        {
            CreateLocalInstance(tmxXml, false, appName);
        }

        /// <summary>
        /// Both Add methods create the singleton if needed and merge into an existing document for
        /// the same application name rather than replacing it.
        /// </summary>
        public static bool AddLocaleFromXmlString(string tmxXml, string appName = null)
        {
            return LocaleMgr.Instance.AddLocalizationContent(tmxXml, false, appName);
        }

        public static bool AddLocaleFromXmlFile(string localeFilePath, string appName = null)
        {
            return LocaleMgr.Instance.AddLocalizationContent(localeFilePath, true, appName);
        }
        public static string GetExecutablePathName()
        {
            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            string localeDirName = thisExe.CodeBase;
            string prefix = @"file:///";
            if (localeDirName.StartsWith(prefix))
            {
                localeDirName = localeDirName.Substring(prefix.Length);
            }
            return localeDirName;
        }
        public static string GetExecutableDirectory()
        {
            return Path.GetDirectoryName(GetExecutablePathName());
        }
        /// <summary>
        /// Queries the user's geographic location at the nation level.
        /// </summary>
        public static int GetUserGeoID()
        {
            return GetUserGeoID(GEOCLASS_NATION);
        }
        /// <summary>
        /// Returns the display name of the user's country in the default user language, up to the
        /// 100-character buffer. Any failure returns an empty string.
        /// </summary>
        public static string GetFriendlyCountryName()
        {
            string countryName = string.Empty;
            try
            {
                int geoID = GetUserGeoID();
                int langID = GetUserDefaultLCID();

                StringBuilder ret = new StringBuilder(100);
                GetGeoInfo(geoID, GEO_FRIENDLYNAME, ret, ret.Capacity, langID);
                countryName = ret.ToString().Trim(); ;
            }
            catch
            {
            }
            return countryName;
        }
        /// <summary>
        /// True for any "zh-" culture name. Otherwise it checks whether the user's region is one of
        /// the three listed geo ids. The culture must not be null, since nothing here catches that.
        /// </summary>
        public static bool IsChinese(CultureInfo culture)
        {
            bool isCN = false;

            if (culture.Name.ToLower().StartsWith("zh-"))
            {
                isCN = true;
            }
            else
            {
                int geoID = GetUserGeoID();
                switch (geoID)
                {
                    case 45: // HK
                    case 104: // MC
                    case 237: // CN
                        isCN = true;
                        break;
                }
            }

            return isCN;
        }
        /// <summary>
        /// Maps a culture name to one of the supported specific cultures by its first three
        /// characters. "fr-CA" becomes "fr-FR". "nn-NO" becomes "nb-NO". "zh-HK" becomes "zh-TW"
        /// while "zh-SG" becomes "zh-CN". The listed languages with no region change, such as
        /// "ja-JP", are kept unchanged. Anything else, such as "en-GB", becomes "en-US". A name
        /// shorter than three characters, or null, throws inside the try and is returned unchanged.
        /// </summary>
        public static string GetCultureName( string name )
        {
            string newName = name;
            try
            {
                string loc = newName.Substring(0, 3).ToLower();
                switch (loc)
                {
                    case "de-":
                        newName = "de-DE";
                        break;
                    case "es-":
                        newName = "es-ES";
                        break;
                    case "fr-":
                        newName = "fr-FR";
                        break;
                    case "it-":
                        newName = "it-IT";
                        break;
                    case "nb-":
                    case "nn-":
                        newName = "nb-NO";
                        break;
                    case "nl-":
                        newName = "nl-NL";
                        break;
                    case "pt-":
                        newName = "pt-BR";
                        break;
                    case "sv-":
                        newName = "sv-SE";
                        break;
                    case "zh-":
                        // Only Taiwan, Hong Kong and Macao map to the traditional variant; every
                        // other Chinese region maps to the simplified one.
                        if (newName.StartsWith("zh-TW",StringComparison.CurrentCultureIgnoreCase) ||
                            newName.StartsWith("zh-HK",StringComparison.CurrentCultureIgnoreCase) ||
                            newName.StartsWith("zh-MO",StringComparison.CurrentCultureIgnoreCase) )
                        {
                            newName = "zh-TW";
                        }
                        else
                        {
                            newName = "zh-CN";
                        }
                        break;
                    case "cs-":
                    case "hu-":
                    case "ja-":
                    case "ko-":
                    case "pl-":
                    case "ru-":
                    case "tr-":
                        break;
                    default:
                        newName = "en-US";
                        break;
                }
            }
            catch
            {
            }
            return newName;
        }
        /// <summary>
        /// Normalizes a Windows three-letter language name. "CSY" becomes "CZE". Listed codes pass
        /// through unchanged. Other codes are mapped by their first two letters, lowercased, so
        /// "DES" becomes "DEU". Unknown prefixes, null or too-short input yield "ENG".
        /// </summary>
        public static string ConvertThreeLetterWindowsLanguageName( string name )
        {
            string loc = "ENG";
            try
            {
                switch (name)
                {
                    case "CSY":
                        return "CZE";
                    case "CES": //Czech
                    case "CZE": //Czech,
                    case "CHS": // Chinese (simplified)
                    case "CHT": // Chinese (traditional)
                    case "DEU": // German (Standard)
                    case "DUT": // Dutch
                    case "NLD": // Dutch
                    case "ELL": // Greek
                    case "GRE": // Greek
                    case "ENG": // English
                    case "ESN": // Spanish (Castilian)
                    case "FRA": // French (Standard)
                    case "HUN": // Hungarian
                    case "ITA": // Italian
                    case "JPN": // Japanese
                    case "KOR": // Korean
                    case "NOR": // Norwegian
                    case "PLK": // Polish
                    case "POL": // Polish
                    case "POR": // Portuguese
                    case "PBR": // Portuguese (Brazil)
                    case "RUS": // Russian
                    case "SWE": // Swedish
                    case "TUR": // Turkish
                    case "TRK": // Turkish
                        return name;
                    default:
                        string prefix = name.Substring(0, 2).ToLower();
                        switch(prefix)
                        {
                            case "de":
                                loc = "DEU";
                                break;
                            case "es":
                                loc = "ESN";
                                break;
                            case "fr":
                                loc = "FRA";
                                break;
                            case "it":
                                loc = "ITA";
                                break;
                            case "nl":
                                loc = "NLD";
                                break;
                            case "no":
                                loc = "NOR";
                                break;
                            case "pt":
                                loc = "PTB";
                                break;
                            case "sv":
                                loc = "SVE";
                                break;
                            case "zh":
                                loc = "CHT";
                                break;
                        }
                        break;
                }
            }
            catch
            {
            }
            return loc;
        }

        /// <summary>
        /// Uses the framework's exception for the HRESULT to get a message in the default language.
        /// Any exception, including a null result, yields an empty string.
        /// </summary>
        public static string GetErrorMessage(int errorCode)
        {
            try
            {
                Exception e = System.Runtime.InteropServices.Marshal.GetExceptionForHR(errorCode);
                return e.Message;
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Asks the system message table for the text in the language of locale. An unknown locale
        /// name throws while building the culture and returns an empty string.
        /// </summary>
        public static string GetErrorMessage(int errorCode, string locale)
        {
            string msg = "";
            try
            {
                // Allocate the buffer for the message (must be 0 so we can use LocalFree)
                IntPtr lpMsgBuf = IntPtr.Zero;
                CultureInfo cultureInfo = new CultureInfo(locale);
                uint ret = FormatMessage(FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero,
                                         (uint)errorCode, (uint)cultureInfo.LCID, out lpMsgBuf, 0, IntPtr.Zero);

                if (ret == 0)
                {
                    // no messages found for the language id passed in, so do the default language ID
                    return GetErrorMessage(errorCode);
                }
                else
                {
                    msg = System.Runtime.InteropServices.Marshal.PtrToStringUni(lpMsgBuf);
                    // The buffer was allocated by FormatMessage because of the allocate flag, so
                    // it is released here after being copied into a managed string.
                    LocalFree(lpMsgBuf);
                }
            }
            catch
            {
            }

            // An empty char array makes TrimEnd remove trailing whitespace, such as the line break
            // at the end of system messages.
            return msg.TrimEnd(new char[] { });
        }

        #endregion
        #region public functions
        /// <summary>
        /// Unlike the startup path, this also switches the calling thread's culture and UI culture.
        /// Calls that normalize to the current name do nothing.
        /// </summary>
        public void SetCulture( string name )
        {
            SetLocaleInfo(name, true);
        }
        #endregion

        #region lookup functions
        /// <summary>
        /// Looks the key up in the manager's current normalized culture.
        /// </summary>
        public string LookupString(string tuid, string appName = null)
        {
            return LookupString(tuid, _cultureName, appName);
        }

        /// <summary>
        /// Returns the translated segment for tuid in locale from the document registered under
        /// appName. The key itself is returned when there is no such document or no match. Both the
        /// found text and the returned key pass through AdjustString.
        /// </summary>
        public string LookupString(string tuid, string locale, string appName = null)
        {
            string rs = tuid;
            if (string.IsNullOrEmpty(appName))
            {
                appName = LocaleMgr.AppName;
            }

            try
            {
                XmlDataProvider provider = null;
                if( Instance.Providers.ContainsKey(appName))
                {
                    provider = Instance.Providers[appName];
                }

                if (provider == null)
                    return tuid;

                // The locale is uppercased and compared exactly with the tuv xml:lang attribute.
                // For example, tuid "OK" with "fr-FR" queries
                // /tmx/body/tu[@tuid='OK']/tuv[@xml:lang='FR-FR']/seg.
                string xpath = string.Format("/tmx/body/tu[@tuid={0}]/tuv[@xml:lang={1}]/seg", ToXPathLiteral(tuid), ToXPathLiteral(locale.ToUpper()));
                XPathNavigator xe = provider.Document.CreateNavigator();
                XPathExpression expr = xe.Compile(xpath);
                XmlNamespaceManager manager = new XmlNamespaceManager(xe.NameTable);
                // The xml prefix has to be bound to the XML namespace for the xml:lang attribute
                // test to match.
                manager.AddNamespace("xml", "http://www.w3.org/XML/1998/namespace");
                expr.SetContext(manager);
                XPathNavigator result = xe.SelectSingleNode(expr);
                IsLastKeyFound = !(result == null);
                InvalidLocalizationContent = false;
                if (IsLastKeyFound)
                {
                    // then its valid...
                    rs = result.Value;
                }
                else if (UseEnglishIfKeyNotFound)
                {
                    // Second query for the English entry of the same key. IsLastKeyFound ends up
                    // describing this fallback result.
                    xpath = string.Format("/tmx/body/tu[@tuid={0}]/tuv[@xml:lang='EN-US']/seg", ToXPathLiteral(tuid));
                    expr = xe.Compile(xpath);
                    expr.SetContext(manager);
                    result = xe.SelectSingleNode(expr);
                    IsLastKeyFound = !(result == null);
                    if (IsLastKeyFound)
                    {
                        rs = result.Value;
                    }
                }

                if (!string.IsNullOrEmpty(rs))
                    rs = AdjustString(rs);
            }
            catch
            {
                // hmmmm?  nothing to do really...
            }
            return rs;
        }

        /// <summary>
        /// Lists the languages present in the first tu of the document for the default application,
        /// or of the given provider. Underscores in xml:lang are turned into hyphens, and the list
        /// is sorted case-insensitively.
        /// </summary>
        public CultureInfo[] GetCultures(XmlDataProvider provider = null)
        {
            List<CultureInfo> rs = new List<CultureInfo>();
            try
            {
                if (provider == null)
                {
                    provider = Instance.Providers[AppName];
                }

                XmlNode tu = provider.Document.SelectSingleNode("/tmx/body/tu");
                if (tu != null)
                {

                    List<string> supportedCultures = new List<string>();
                    XmlNodeList tuvs = tu.SelectNodes("tuv");
                    foreach (XmlNode node in tuvs)
                    {
                        // A tuv without an xml:lang attribute throws here. The outer catch then
                        // returns an empty array, because nothing has been added to rs yet.
                        supportedCultures.Add(node.Attributes["xml:lang"].Value.Replace('_','-'));
                    }
                    supportedCultures.Sort(StringComparer.OrdinalIgnoreCase);

                    foreach (string culture in supportedCultures)
                    {
                        try
                        {
                            // Names the framework does not recognize as a culture are skipped one
                            // by one.
                            CultureInfo tmp = new CultureInfo(culture);
                            rs.Add(tmp);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            return rs.ToArray();
        }

        /// <summary>
        /// Does nothing if an instance exists. GetPaths runs before SetLocaleInfo because the
        /// culture folders are built from LocaleFolder. The current UI culture is normalized
        /// without changing the thread culture. An empty xmlSource falls back to LocaleFilePath
        /// when that file exists.
        /// </summary>
        private static void CreateLocalInstance(string xmlSource = null, bool isFilePath = true, string appName = null)
        {
            if( _instance != null)
            {
                return;
            }

            if (string.IsNullOrEmpty(appName))
            {
                appName = LocaleMgr.AppName;
            }

            try
            {
                _instance = new LocaleMgr();
                _instance.Providers = new Dictionary<string, XmlDataProvider>();
                _instance.GetPaths();
                // With changeThreadCulture false, ThreeLetterCode is derived from the system UI
                // culture, not from the normalized name.
                _instance.SetLocaleInfo(CultureInfo.CurrentUICulture.Name);
                _instance.UseEnglishIfKeyNotFound = true;

                if (string.IsNullOrEmpty(xmlSource) && !string.IsNullOrEmpty(LocaleFilePath) && File.Exists(LocaleFilePath))
                {
                    xmlSource = LocaleFilePath;
                }

                _instance.InvalidLocalizationContent = !_instance.AddLocalizationContent(xmlSource, isFilePath, appName);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Turns a literal backslash-n or "/n" into a line break and Mac-style positional
        /// placeholders into .NET ones. For example, "Saved %1$@ of %2$@" becomes "Saved {0} of
        /// {1}" for string.Format. Trailing whitespace, including a trailing line break, is then
        /// removed.
        /// </summary>
        private static string AdjustString(string stringToAdjust)
        {
            string rs = stringToAdjust;
            try
            {
                if (stringToAdjust.Contains("\\n"))
                {
                    rs = stringToAdjust.Replace("\\n", System.Environment.NewLine);
                }
                if (stringToAdjust.Contains("/n"))
                {
                    rs = rs.Replace("/n", System.Environment.NewLine);
                }

                // change format string placeholdesr
                rs = rs.Replace("%1$@", "{0}");
                rs = rs.Replace("%2$@", "{1}");
                rs = rs.Replace("%3$@", "{2}");
                rs = rs.Replace("%4$@", "{3}");
                rs = rs.Replace("%5$@", "{4}");
                rs = rs.Replace("%6$@", "{5}");
                rs = rs.Replace("%7$@", "{6}");
                rs = rs.Replace("%8$@", "{7}");
                rs = rs.Replace("%9$@", "{8}");
            }
            catch
            {
            }
            return rs.TrimEnd( new char[]{} );
        }
        /// <summary>
        /// Quotes a value as an XPath string literal. "OK" becomes 'OK', and "it's" becomes "it's"
        /// in double quotes. A value with both quote kinds, such as a'b"c, becomes
        /// concat('a',"'",'b"c'). Null is treated as empty.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value == null)
            {
                value = string.Empty;
            }
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }
        private static void TrimFilePrefix(string path)
        {
            
            if (path.StartsWith(_filePrefix))
            {
                path = path.Substring(_filePrefix.Length);
            }
        }
        /// <summary>
        /// Finds or creates the provider for appName. If its document is empty, the source is
        /// loaded into it. Otherwise each child of the new document's root is appended to the
        /// existing root, and children that fail to import are skipped. Returns false for an empty
        /// source or a load error.
        /// </summary>
        private bool AddLocalizationContent(string xmlSource, bool isFilePath, string appName)
        {
            bool res = false;
            try
            {
                if (string.IsNullOrEmpty(xmlSource))
                    return false;

                if (string.IsNullOrEmpty(appName))
                {
                    appName = LocaleMgr.AppName;
                }

                XmlDataProvider provider;
                if (Providers.ContainsKey(appName))
                {
                    provider = Providers[appName];
                }
                else
                {
                    provider = new XmlDataProvider();
                    provider.Document = new XmlDocument();
                    // The provider is registered before loading. After a failed first load it
                    // stays with an empty document, so the next call loads into it directly.
                    Providers.Add(appName, provider);
                }

                if (provider.Document.DocumentElement == null)
                {
                    // nothing to append, so just load this doc
                    LoadXML(provider.Document, xmlSource, isFilePath);
                }
                else
                {
                    // append statements, so load a second doc and append
                    XmlDocument secondaryDoc = new XmlDocument();
                    LoadXML(secondaryDoc, xmlSource, isFilePath);

                    foreach (XmlNode node in secondaryDoc.DocumentElement.ChildNodes)
                    {
                        try
                        {
                            XmlNode importedNode = provider.Document.ImportNode(node, true);
                            provider.Document.DocumentElement.AppendChild(importedNode);
                        }
                        catch
                        {
                        }
                    }
                }
                res = true;
            }
            catch
            {
                res = false;
            }
            return res;
        }
        private void LoadXML(XmlDocument xmlDocument, string xmlSource, bool isFilePath)
        {
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched.
            xmlDocument.XmlResolver = null;
            // A path that does not exist is parsed as XML text. A missing file therefore surfaces
            // as a parse error, which the caller turns into false.
            if (isFilePath && File.Exists(xmlSource))
            {
                xmlDocument.Load(xmlSource);
            }
            else
            {
                xmlDocument.LoadXml(xmlSource);
            }
        }
        /// <summary>
        /// Fills in LocaleFolder and LocaleFile only when they are still empty. The defaults are
        /// the Locale folder beside the executable and the "Locale" app setting.
        /// </summary>
        private void GetPaths()
        {
            try
            {
                // setup the paths
                if (string.IsNullOrEmpty(LocaleFolder))
                {
                    // make an attempt to use the default
                    string localeDirName = GetExecutableDirectory();
                    LocaleFolder = Path.Combine(localeDirName, "Locale");
                }

                if (string.IsNullOrEmpty(LocaleFile))
                {
                    // try the config setting...
                    LocaleFile = ConfigurationManager.AppSettings["Locale"];
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Normalizes the name with GetCultureName and returns early if it matches the current
        /// culture. Otherwise it records the name, optionally switches thread cultures, and
        /// rebuilds the per-culture folders and three-letter code.
        /// </summary>
        private void SetLocaleInfo(string name, bool changeThreadCulture = false)
        {
            string newName = GetCultureName(name);
            if (string.Compare(newName, _cultureName) == 0)
                return;

            _cultureName = newName;

            try
            {
                if (changeThreadCulture)
                {
                    // CreateSpecificCulture is used for formatting, which needs a specific
                    // culture. The UI culture takes the name as it is.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(newName);
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(newName);
                }
                LocaleDir = Path.Combine(LocaleFolder, CultureFolder);
                CommonLocaleAppCultureFolder = Path.Combine(CommonLocaleAppFolder, CultureFolder);
                // Taken from the thread's current UI culture. This matches newName only when
                // changeThreadCulture switched it above.
                ThreeLetterCode = ConvertThreeLetterWindowsLanguageName(CultureInfo.CurrentUICulture.ThreeLetterWindowsLanguageName);
            }
            catch
            {
            }
        }
        #endregion
    }
}
