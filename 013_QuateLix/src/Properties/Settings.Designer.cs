namespace QuateLix.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IsTest {
            get {
                return ((bool)(this["IsTest"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://products.vendor.example/?id=quatelix&type=privacypolicy")]
        public string Url_PolicyFile {
            get {
                return ((string)(this["Url_PolicyFile"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://websupport.vendor.example/app/registration/register.asmx/RegisterProduct")]
        public string Url_RegistrationServer {
            get {
                return ((string)(this["Url_RegistrationServer"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://products.vendor.example/?id=quatelix&type={0}&ver={1}&os={2}&swlang={3}&product={4}" +
            "&fw={5}&vcd={6}")]
        public string Url_ProductUpdateServer {
            get {
                return ((string)(this["Url_ProductUpdateServer"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://support.vendor.example/smartware/?stype=contact")]
        public string Url_ContactUs {
            get {
                return ((string)(this["Url_ContactUs"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://support.vendor.example/smartware/?stype=kb")]
        public string Url_KnowledgeBase {
            get {
                return ((string)(this["Url_KnowledgeBase"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://support.vendor.example/")]
        public string Url_Services {
            get {
                return ((string)(this["Url_Services"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://store.vendor.example/store/us/DisplayHomePage")]
        public string Url_WDStore {
            get {
                return ((string)(this["Url_WDStore"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://websupport.vendor.example/app/registration/register.asmx/RegisterProduct")]
        public string Url_RegistrationServerBeta {
            get {
                return ((string)(this["Url_RegistrationServerBeta"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://products.vendor.example/?id=quatelix&type={0}&ver={1}&os={2}&swlang={3}&product={4}" +
            "&fw={5}&vcd={6}")]
        public string Url_ProductUpdateServerDev {
            get {
                return ((string)(this["Url_ProductUpdateServerDev"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://products.vendor.example/?id=quatelix&type=um")]
        public string Url_OnlineUserManual {
            get {
                return ((string)(this["Url_OnlineUserManual"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SelectedDrive {
            get {
                return ((string)(this["SelectedDrive"]));
            }
            set {
                this["SelectedDrive"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool IdleBackupOnly {
            get {
                return ((bool)(this["IdleBackupOnly"]));
            }
            set {
                this["IdleBackupOnly"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DesiredRetrieveFolder {
            get {
                return ((string)(this["DesiredRetrieveFolder"]));
            }
            set {
                this["DesiredRetrieveFolder"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool StartOnDriveInsertion {
            get {
                return ((bool)(this["StartOnDriveInsertion"]));
            }
            set {
                this["StartOnDriveInsertion"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int VersionsToKeep {
            get {
                return ((int)(this["VersionsToKeep"]));
            }
            set {
                this["VersionsToKeep"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.o" +
            "rg/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <s" +
            "tring>(none)</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection RegisteredDrives {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["RegisteredDrives"]));
            }
            set {
                this["RegisteredDrives"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool SoftwareUpdateText {
            get {
                return ((bool)(this["SoftwareUpdateText"]));
            }
            set {
                this["SoftwareUpdateText"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DontShowStopBackupDialog {
            get {
                return ((bool)(this["DontShowStopBackupDialog"]));
            }
            set {
                this["DontShowStopBackupDialog"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DontShowStopRetrieveDialog {
            get {
                return ((bool)(this["DontShowStopRetrieveDialog"]));
            }
            set {
                this["DontShowStopRetrieveDialog"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.o" +
            "rg/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <s" +
            "tring>(none)</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection DriveDiagnostics {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["DriveDiagnostics"]));
            }
            set {
                this["DriveDiagnostics"] = value;
            }
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("255")]
        public int BackOffScanDuration {
            get {
                return ((int)(this["BackOffScanDuration"]));
            }
            set {
                this["BackOffScanDuration"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4095")]
        public int BackOffScanInterval {
            get {
                return ((int)(this["BackOffScanInterval"]));
            }
            set {
                this["BackOffScanInterval"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool RetrieveCompleted {
            get {
                return ((bool)(this["RetrieveCompleted"]));
            }
            set {
                this["RetrieveCompleted"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool InvertDisplay {
            get {
                return ((bool)(this["InvertDisplay"]));
            }
            set {
                this["InvertDisplay"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1.0.2.1")]
        public string TestVersion {
            get {
                return ((string)(this["TestVersion"]));
            }
            set {
                this["TestVersion"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool FileFolderMode {
            get {
                return ((bool)(this["FileFolderMode"]));
            }
            set {
                this["FileFolderMode"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DontShowSwitchingBackupPlanDialog {
            get {
                return ((bool)(this["DontShowSwitchingBackupPlanDialog"]));
            }
            set {
                this["DontShowSwitchingBackupPlanDialog"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CheckUpgradeFrom13 {
            get {
                return ((bool)(this["CheckUpgradeFrom13"]));
            }
            set {
                this["CheckUpgradeFrom13"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("147")]
        public double FileFolderGridSplitterPosition {
            get {
                return ((double)(this["FileFolderGridSplitterPosition"]));
            }
            set {
                this["FileFolderGridSplitterPosition"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public double RefreshNasAlertsMinutes {
            get {
                return ((double)(this["RefreshNasAlertsMinutes"]));
            }
            set {
                this["RefreshNasAlertsMinutes"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DontShowFAT32WarningDialog {
            get {
                return ((bool)(this["DontShowFAT32WarningDialog"]));
            }
            set {
                this["DontShowFAT32WarningDialog"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DontShowFreeTrialCountdown {
            get {
                return ((bool)(this["DontShowFreeTrialCountdown"]));
            }
            set {
                this["DontShowFreeTrialCountdown"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DontShowFreeTrialExpired {
            get {
                return ((bool)(this["DontShowFreeTrialExpired"]));
            }
            set {
                this["DontShowFreeTrialExpired"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DontShowSameSourceTargetWarning {
            get {
                return ((bool)(this["DontShowSameSourceTargetWarning"]));
            }
            set {
                this["DontShowSameSourceTargetWarning"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DontWarnWhenSwitchingAccounts {
            get {
                return ((bool)(this["DontWarnWhenSwitchingAccounts"]));
            }
            set {
                this["DontWarnWhenSwitchingAccounts"] = value;
            }
        }
    }
}
