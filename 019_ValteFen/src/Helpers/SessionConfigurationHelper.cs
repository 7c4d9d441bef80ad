using System;
using System.Configuration;
using System.IO;
using System.Text;
using ValteFen.Factories;

namespace ValteFen.Helpers
{
    public static class SessionConfigurationHelper
    {
        public static Configuration CreateOrOpenSessionConfiguration(string path, ISession session)
        {
            ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
            // Characters that are invalid or awkward in a file name are flattened, so the
            // identifier maps to one flat file name in the given folder.
            string id = session.Identifier.Replace(':', '.').Replace('-', '.').Replace("{", string.Empty).Replace("}", string.Empty).Replace("\\", string.Empty).Replace("/", string.Empty).Replace("?", string.Empty);
            configMap.ExeConfigFilename = Path.Combine(path, id + ".config");

            // A minimal file with an empty appSettings section is created first so
            // OpenMappedExeConfiguration has something to read.
            if (!File.Exists(configMap.ExeConfigFilename))
            {
                File.WriteAllText(configMap.ExeConfigFilename, "<?xml version='1.0' encoding='utf-8' ?>\r\n<configuration>\r\n\t<appSettings/>\r\n</configuration>", Encoding.UTF8);
            }

            try
            {
                return ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
            }
            catch (Exception)
            {
            }            

            // Callers get null when the file exists but cannot be parsed.
            return null;
        }
    }
}
