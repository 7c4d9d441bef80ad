/*
 * Lazily computes and caches the "Plugins" folder beside the executing assembly's file; the plugin
 * factories build their directory catalogs from it.
 */
using System.IO;
using System.Reflection;

namespace ValteFen.Factories
{
    public class BasePath
    {

        public static string PluginsPath
        {
            get
            {
                // The empty-string seed makes the first read compute the path, and later reads
                // return the cached value.
                if (string.IsNullOrEmpty(_pluginsPath))
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    _pluginsPath = Path.Combine(Path.GetDirectoryName(assembly.Location), "Plugins");
                }
                return _pluginsPath;
            }
        }
        private static string _pluginsPath = string.Empty;
    }
}
