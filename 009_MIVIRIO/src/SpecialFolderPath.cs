namespace MIVIRIO
{
    using System;
    using System.Configuration;

    /// <summary>
    /// The folders the program and its backup rules use. Each ends in the separator; a folder the
    /// host does not have (Program Files, the system root or the public folder on Linux) is empty.
    /// </summary>
    public static class SpecialFolderPath
    {
        /// <summary>
        /// The "CompanyName" application setting, "Contoso" when missing, as TelroRel's Logger
        /// reads it for the log folder under the same ProgramData folder.
        /// </summary>
        public static string CompanyName() {
            string name = ConfigurationManager.AppSettings["CompanyName"];
            return string.IsNullOrEmpty(name) ? "Contoso" : name;
        }

        /// <summary>
        /// The "ProductName" application setting (the one RegistrySettings names its key after),
        /// the company name when missing.
        /// </summary>
        public static string ProductName() {
            string name = ConfigurationManager.AppSettings["ProductName"];
            return string.IsNullOrEmpty(name) ? CompanyName() : name;
        }

        /// <summary>
        /// ProgramData\CompanyName\ProductName\, where the engine keeps its databases.
        /// </summary>
        public static string AppDataPath() {
            return Folder(System.IO.Path.Combine(ProgramData(), CompanyName(), ProductName()));
        }

        /// <summary>
        /// AppDataPath, created if it does not exist yet.
        /// </summary>
        public static string CreateAppDataPath() {
            string path = AppDataPath();
            System.IO.Directory.CreateDirectory(path);
            return path;
        }

        public static string ProgramData() {
            return Folder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

        public static string ProgramFiles() {
            return Folder(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        }

        public static string ProgramFilesx86() {
            return Folder(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        }

        public static string SystemRoot() {
            return Folder(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        }

        public static string PublicFolder() {
            return Folder(Environment.GetEnvironmentVariable("PUBLIC"));
        }

        /// <summary>
        /// The current user's profile folder.
        /// </summary>
        public static string CurrentUser() {
            return Folder(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }

        /// <summary>
        /// The folder that holds the users' profile folders (C:\Users\); on Linux /home/.
        /// </summary>
        public static string DocumentsAndSettings() {
            if ('/' == System.IO.Path.DirectorySeparatorChar) {
                return "/home/";
            }
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrEmpty(profile) ? string.Empty : Folder(System.IO.Path.GetDirectoryName(profile));
        }

        private static string Folder(string path) {
            if (string.IsNullOrEmpty(path)) {
                return string.Empty;
            }
            return path.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        }
    }
}
