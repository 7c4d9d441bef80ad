using System;
using System.Windows;

namespace WDUtilities
{
    /// <summary>
    /// Window jobs shared by the user interface.
    /// </summary>
    public static class WindowHelper
    {
        /// <summary>
        /// Tells the user about an exception a job ended with. A delegate, so callers can post it
        /// to a dispatcher.
        /// </summary>
        public static readonly Action<Exception> ShowException = ex =>
        {
            MessageBox.Show(ex.Message, Application.Current != null && Application.Current.MainWindow != null ? Application.Current.MainWindow.Title : String.Empty,
                            MessageBoxButton.OK, MessageBoxImage.Error);
        };

        /// <summary>
        /// Writes a shell link (.lnk) at shortcutPath that opens target, through the Windows
        /// Script Host's shell object, which shows no window of its own, so hwnd (the owner
        /// window) is not needed.
        /// </summary>
        public static void CreateShortcut(string target, string shortcutPath, IntPtr hwnd)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            dynamic link = shell.CreateShortcut(shortcutPath);
            link.TargetPath = target;
            link.Save();
        }
    }
}
