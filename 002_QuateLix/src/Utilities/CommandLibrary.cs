#region Using Directives
using System.Windows.Input;
#endregion //Using Directives

namespace QuateLix.Utilities
{
    /// <summary>
    /// The application's routed commands. Windows and pages bind handlers to them; buttons and
    /// menu items raise them.
    /// </summary>
    public static class CommandLibrary
    {
        // Window
        public static readonly RoutedCommand Maximize = new RoutedCommand("Maximize", typeof(CommandLibrary));
        public static readonly RoutedCommand Minimize = new RoutedCommand("Minimize", typeof(CommandLibrary));

        // Wizard and dialogs
        public static readonly RoutedCommand Next = new RoutedCommand("Next", typeof(CommandLibrary));
        public static readonly RoutedCommand Back = new RoutedCommand("Back", typeof(CommandLibrary));
        public static readonly RoutedCommand Cancel = new RoutedCommand("Cancel", typeof(CommandLibrary));

        // Licence
        public static readonly RoutedCommand Buy = new RoutedCommand("Buy", typeof(CommandLibrary));
        public static readonly RoutedCommand Activate = new RoutedCommand("Activate", typeof(CommandLibrary));
        public static readonly RoutedCommand Upgrade = new RoutedCommand("Upgrade", typeof(CommandLibrary));
        public static readonly RoutedCommand TryForFree = new RoutedCommand("TryForFree", typeof(CommandLibrary));

        // Drive menus
        public static readonly RoutedCommand Properties = new RoutedCommand("Properties", typeof(CommandLibrary));
        public static readonly RoutedCommand Explorer = new RoutedCommand("Explorer", typeof(CommandLibrary));
        public static readonly RoutedCommand SafeRemove = new RoutedCommand("SafeRemove", typeof(CommandLibrary));
        public static readonly RoutedCommand Dashboard = new RoutedCommand("Dashboard", typeof(CommandLibrary));
        public static readonly RoutedCommand MapDriveLetter = new RoutedCommand("MapDriveLetter", typeof(CommandLibrary));
        public static readonly RoutedCommand CreateShortcut = new RoutedCommand("CreateShortcut", typeof(CommandLibrary));
        public static readonly RoutedCommand Alerts = new RoutedCommand("Alerts", typeof(CommandLibrary));

        // Backup and retrieve
        public static readonly RoutedCommand RetrieveAction = new RoutedCommand("RetrieveAction", typeof(CommandLibrary));
        public static readonly RoutedCommand BackupAction = new RoutedCommand("BackupAction", typeof(CommandLibrary));
        public static readonly RoutedCommand ToggleBackupMode = new RoutedCommand("ToggleBackupMode", typeof(CommandLibrary));
        public static readonly RoutedCommand ToggleBackupKind = new RoutedCommand("ToggleBackupKind", typeof(CommandLibrary));
        public static readonly RoutedCommand BackupKindChanged = new RoutedCommand("BackupKindChanged", typeof(CommandLibrary));
    }
}
