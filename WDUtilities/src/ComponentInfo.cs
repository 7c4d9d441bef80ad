using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace WDUtilities
{
    /// <summary>
    /// Version information of the program's components (the About box) and of the installed
    /// product.
    /// </summary>
    public static class ComponentInfo
    {
        /// <summary>
        /// The strong-named assemblies beside the given one: the program's own components.
        /// </summary>
        public static List<FileVersionInfo> GetComponentInfo(Assembly assembly)
        {
            return GetComponentInfo(Path.GetDirectoryName(assembly.Location), true);
        }

        /// <summary>
        /// The .exe and .dll files in folder (none when it does not exist). With strongNamedOnly,
        /// only the .NET assemblies that carry a public key.
        /// </summary>
        public static List<FileVersionInfo> GetComponentInfo(string folder, bool strongNamedOnly)
        {
            List<FileVersionInfo> components = new List<FileVersionInfo>();
            if (!Directory.Exists(folder))
                return components;

            foreach (string file in Directory.GetFiles(folder))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension != ".exe" && extension != ".dll")
                    continue;
                if (strongNamedOnly && !IsStrongNamed(file))
                    continue;
                components.Add(FileVersionInfo.GetVersionInfo(file));
            }
            return components;
        }

        /// <summary>
        /// The components in the plug-in folder (pluginFolder) beside the given assembly.
        /// </summary>
        public static List<FileVersionInfo> GetPluginInfo(Assembly assembly, string pluginFolder)
        {
            return GetComponentInfo(Path.Combine(Path.GetDirectoryName(assembly.Location), pluginFolder), false);
        }

        /// <summary>
        /// The version of the installed product that has this upgrade code (Windows Installer);
        /// where none is installed, the product version of the given assembly.
        /// </summary>
        public static string GetProductVersion(string upgradeCode, Assembly assembly)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                StringBuilder productCode = new StringBuilder(39);
                if (0 == MsiEnumRelatedProducts(upgradeCode, 0, 0, productCode))
                {
                    StringBuilder version = new StringBuilder(64);
                    int length = version.Capacity;
                    if (0 == MsiGetProductInfo(productCode.ToString(), "VersionString", version, ref length))
                        return version.ToString();
                }
            }
            return FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
        }

        private static bool IsStrongNamed(string file)
        {
            try
            {
                byte[] token = AssemblyName.GetAssemblyName(file).GetPublicKeyToken();
                return token != null && token.Length > 0;
            }
            catch (BadImageFormatException)
            {
                // Not a .NET assembly.
                return false;
            }
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int index, StringBuilder productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref int length);
    }
}
