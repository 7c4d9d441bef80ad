/*
 * Saves a small settings object as XML in a fixed folder under the program-data path, and creates
 * that folder when it is missing. Serialize writes the current instance through XmlSerializer to
 * an in-memory string and then to the file. It then tries to grant wide access to that file.
 * Deserialize reads the file back, or returns defaults when the file is absent. Both methods build
 * the path through ConfigPath, so they agree on where the file lives.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;
using MIVIRIO;

namespace QuateLix {

    public class DynamicAppSettings {

        public DynamicAppSettings() {
            IsDriveSettingsOnly = false;    //  no params, do not remove, needed for XmlSerializer
        }

        public bool IsDriveSettingsOnly { get; set; }

        /// <summary>
        /// Both Serialize and Deserialize call this, so even a read creates the folder when it is
        /// missing.
        /// </summary>
        static string ConfigPath() {
            //  Ensure the Configuration path is checked and create if does not exits.
            string configPath = String.Format("{0}ObsaVio\\", SpecialFolderPath.ProgramData());
            if (!System.IO.Directory.Exists(configPath))    //  only create if does not exits...
                System.IO.Directory.CreateDirectory(configPath);
            return (configPath);
        }

        public void Serialize() {
            using (TextWriter textWriter = new StringWriter()) {
                XmlSerializer xmls = new XmlSerializer(typeof(DynamicAppSettings));
                xmls.Serialize(textWriter, this);
                textWriter.Flush(); // commit all writes to our underlying stream
                string xmlText = textWriter.ToString();
                string path = String.Format("{0}QuateLix.xml", ConfigPath());
                // WriteAllText replaces any existing file, so the old settings are overwritten
                // whole rather than merged.
                System.IO.File.WriteAllText(path, xmlText);

                //  Ensure user can overwrite configuration file...
                try {
                    SecurityIdentifier everyoneIdentityAccount = new SecurityIdentifier("S-1-1-0");  //  SID string for Everyone
                    // The empty catch swallows any failure in this permissions step, so the save
                    // still completes when only the access rule cannot be applied.
                    FileSecurity fileSecurity = System.IO.File.GetAccessControl(path, AccessControlSections.All);
                    FileSystemAccessRule accessRule = new FileSystemAccessRule(everyoneIdentityAccount, FileSystemRights.FullControl, AccessControlType.Allow);
                    fileSecurity.SetAccessRule(accessRule);
                    System.IO.File.SetAccessControl(path, fileSecurity);
                } catch { }
            }
        }

        public static DynamicAppSettings Deserialize() {
            string path = String.Format("{0}QuateLix.xml", ConfigPath());
            if (System.IO.File.Exists(path)) {
                using (XmlTextReader textReader = new XmlTextReader(new StreamReader(path))) {
                    // With no resolver, the reader fetches no external DTDs or entities that the
                    // file might reference.
                    textReader.XmlResolver = null;
                    XmlSerializer xmls = new XmlSerializer(typeof(DynamicAppSettings));
                    // The as cast gives null instead of throwing when the result is not this type.
                    return (xmls.Deserialize(textReader) as DynamicAppSettings);
                }
            } else
                return (new DynamicAppSettings());

        }
    }
}
