/*
 * Migrates backups from earlier releases on a given volume. CheckUpgrade walks the two folder
 * levels under WD_SmartWare and keeps instance folders whose names end in '_'. For each one it
 * looks up the containing folder's name as a plan in the user's preferences.plist and groups the
 * results under a "source*volume" key. UpgradePairs folds each group into one enabled flag and one
 * category set, builds a COM dictionary of paths, and hands it to a COM backup manager's
 * UpgradeFrom12. Upgrade13 then builds a smaller dictionary of folders for UpgradeFrom13. Failures
 * are written to the console rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using WDBackupService;

namespace QuateLix
{
    class Upgrade
    {
        /// <summary>
        /// One plan's preference record: its category, whether it runs (Active) and whether its
        /// category is chosen (Selected).
        /// </summary>
        class InstanceCategory
        {
            public InstanceCategory(string id, bool a, bool s)
            {
                Active = a;
                Selected = s;

                // Ids are matched case-insensitively through ToLower; an unmatched id leaves
                // Category at its default value.
                switch (id.ToLower())
                {
                    case "f3bc90b5-6f14-41d3-abab-35bd837b3b6b": Category = CategoryFlags.Documents; break;
                    case "64922e64-4c9a-45bc-bc84-b889fc50553c": Category = CategoryFlags.Mail; break;
                    case "631e23d7-b381-44d5-8201-4204fe508cf3": Category = CategoryFlags.Movies; break;
                    case "891fd160-92b3-4c13-bcdb-6688053906ff": Category = CategoryFlags.Music; break;
                    case "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6": Category = CategoryFlags.Other; break;
                    case "5de283e7-7e31-4c19-800a-0edf9cee3664": Category = CategoryFlags.Pictures; break;
                }
            }

            public CategoryFlags Category { get; private set; }
            public bool Active { get; private set; }
            public bool Selected { get; private set; }
        }

        private static InstanceCategory GetCategoryAndStates(string instance)
        {
            // The preferences file sits under the roaming application-data folder and is read
            // again on every call.
            string instances = string.Format( "{0}\\ObsaVio\\DALMEVIA SmartWare\\preferences.plist", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

            // Returns null when the file yields no preferences or no record matches.
            Backup.Preferences prefs = Backup.Preferences.Deserialize(instances);
            if(prefs != null)
            {
                Backup.Preferences.Preference[] categories = prefs.CategoryPreferences;
                foreach (Backup.Preferences.Preference stuff in categories)
                {
                    // The first record whose PlanID equals the name, ignoring case, wins, and
                    // Active is the inverse of its Paused flag.
                    if (String.Compare(instance, stuff.PlanID, true) == 0)
                        return new InstanceCategory(stuff.CategoryID, !stuff.Paused, stuff.Selected);
                }
            }
            return null;
        }

        private static void UpgradePairs(Dictionary<string, List<InstanceCategory>> map)
        {
            foreach (KeyValuePair<string, List<InstanceCategory>> kvp in map)
            {
                try
                {
                    // A key built as "{source}*{volume}" splits back into pair[0] = source and
                    // pair[1] = destination volume.
                    string[] pair = kvp.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);

                    bool active = false;
                    CategoryFlags categories = CategoryFlags.None;

                    // Aggregate the categories from the source instances
                    foreach(InstanceCategory ic in kvp.Value)
                    {
                        // One active instance makes the whole pair enabled, but only selected
                        // instances add categories. For example, selected Documents plus
                        // unselected Music gives Documents, and the pair is active if either
                        // instance is.
                        active |= ic.Active;
                        if (ic.Selected)
                        {
                            categories |= ic.Category;
                        }
                    }

                    // Create the Upgrade Dictionary
                    WDCollections.WDDictionary backup = (WDCollections.WDDictionary)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56D318C1-B3D5-4A2E-8251-B6AB958AD6E5")));

                    // Add the values into the dictionary
                    backup.Add("User", Environment.UserName);
                    // Both Source and Source Path receive the same source root.
                    backup.Add("Source", pair[0]);
                    backup.Add("Source Path", pair[0]);
                    backup.Add("Destination", pair[1]);
                    backup.Add("Include", true);
                    backup.Add("Include Sub-Directories", true);
                    backup.Add("Included Categories", categories);
                    backup.Add("Current User Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.CurrentUser()));
                    backup.Add("Application Data Folder", MIVIRIO.VolumeInfo.PathAsVolume(String.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))));
                    backup.Add("Local Application Data Folder", MIVIRIO.VolumeInfo.PathAsVolume(String.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))));
                    backup.Add("Program Files Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.ProgramFiles()));
                    // Without the ProgramFiles(x86) variable, the x86 key gets the ordinary
                    // Program Files path, so the key is always present.
                    if (Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null)
                        backup.Add("Program Files (x86) Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.ProgramFilesx86()));
                    else
                        backup.Add("Program Files (x86) Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.ProgramFiles()));
                    backup.Add("System Root Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.SystemRoot()));
                    backup.Add("Documents & Settings Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.DocumentsAndSettings()));
                    backup.Add("Internet Cache Folder", MIVIRIO.VolumeInfo.PathAsVolume(String.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache))));
                    backup.Add("Local Temp Folder", MIVIRIO.VolumeInfo.PathAsVolume(Path.GetTempPath()));
                    // Unlike the other folders, Root Temp Folder is Temp\ under the source root
                    // and is not passed through PathAsVolume.
                    backup.Add("Root Temp Folder", Path.Combine(pair[0], "Temp\\"));
                    backup.Add("Program Data Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.ProgramData()));
                    backup.Add("Public Folder Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.PublicFolder()));
                    backup.Add("Enabled", active);

                    // And the Upgrade Manager
                    WDBackupManager mgr = (WDBackupManager)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("81213AB4-5937-4340-88CD-66B4BC80DF73")));

                    // Finally, do the upgrade
                    mgr.UpgradeFrom12(active, backup);

                    // Reached only when the upgrade call returns, so the log line confirms that
                    // this pair was passed on.
                    Console.WriteLine("Upgrading backup of {0} to {1} [ {2}, {3} ]", pair[0], pair[1], active ? "Active": "Inactive", categories);
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop moves on to the next pair.
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the same machine-folder keys as UpgradePairs, but without source, destination,
        /// categories, enabled flag or Root Temp Folder, and passes them to UpgradeFrom13.
        /// </summary>
        private static void Upgrade13()
        {
            try
            {
                // Create the Upgrade Dictionary
                WDCollections.WDDictionary backup = (WDCollections.WDDictionary)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56D318C1-B3D5-4A2E-8251-B6AB958AD6E5")));
                backup.Add("User", Environment.UserName);
                backup.Add("Current User Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.CurrentUser()));
                backup.Add("Application Data Folder", MIVIRIO.VolumeInfo.PathAsVolume(String.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))));
                backup.Add("Local Application Data Folder", MIVIRIO.VolumeInfo.PathAsVolume(String.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))));
                backup.Add("Program Files Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.ProgramFiles()));
                if (Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null)
                    backup.Add("Program Files (x86) Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.ProgramFilesx86()));
                else
                    backup.Add("Program Files (x86) Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.ProgramFiles()));
                backup.Add("System Root Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.SystemRoot()));
                backup.Add("Documents & Settings Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.DocumentsAndSettings()));
                backup.Add("Internet Cache Folder", MIVIRIO.VolumeInfo.PathAsVolume(String.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache))));
                backup.Add("Local Temp Folder", MIVIRIO.VolumeInfo.PathAsVolume(Path.GetTempPath()));
                backup.Add("Program Data Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.ProgramData()));
                backup.Add("Public Folder Folder", MIVIRIO.VolumeInfo.PathAsVolume(MIVIRIO.SpecialFolderPath.PublicFolder()));

                // And the Upgrade Manager
                WDBackupManager mgr = (WDBackupManager)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("81213AB4-5937-4340-88CD-66B4BC80DF73")));

                // Finally, do the upgrade
                mgr.UpgradeFrom13(backup);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the caller cannot tell whether the 1.3 step
                // succeeded.
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// A public static delegate field taking a volume root; the 1.3 step runs after the 1.2
        /// scan on every call.
        /// </summary>
        public static Action<string> CheckUpgrade = delegate(string volume)
            {
                try
                {
                    Console.WriteLine("Check 1.2 upgrade of {0}", volume);

                    // The 1.2 layout looks like WD_SmartWare\<folder>\<instance>\ under the
                    // volume.
                    string backups = MIVIRIO.Path.Combine(volume, "WD_SmartWare\\");
                    if (MIVIRIO.Directory.Exists(backups))
                    {
                        Dictionary<string, List<InstanceCategory>> map = new Dictionary<string, List<InstanceCategory>>();

                        Console.WriteLine("1.2 backup directory exists on {0}", volume);
                        foreach (string computer in MIVIRIO.Directory.GetDirectories(backups))
                        {
                            foreach (string instance in MIVIRIO.Directory.GetDirectories(computer))
                            {
                                string name = MIVIRIO.Path.GetFileName(instance);
                                // A folder name such as "C_" is trimmed of its trailing
                                // underscores and becomes "C:\" before volume mapping.
                                if (name.EndsWith("_"))
                                {
                                    string source = MIVIRIO.VolumeInfo.PathAsVolume(String.Format("{0}:\\", name.TrimEnd(new char[] { '_' })));

                                    Console.WriteLine("{0} backs up {1}", instance, source);
                                    string plan = MIVIRIO.Path.GetFileName(MIVIRIO.Path.GetParentPath(instance));
                                    // The plan name is the parent folder of the instance, not the
                                    // instance folder itself.
                                    InstanceCategory ids = GetCategoryAndStates(plan);
                                    if (ids != null)
                                    {
                                        Console.WriteLine("Instance {0} [ {1}, {2}, {3} ]", plan, ids.Category, ids.Active ? "Active" : "Inactive", ids.Selected ? "Selected" : "Not Selected");
                                        // If the instance exists get the pair, otherwise create one
                                        string key = string.Format("{0}*{1}", source, volume);
                                        // Instances with the same source on this volume share one
                                        // list, so UpgradePairs sees them as one pair.
                                        if (!map.ContainsKey(key))
                                            map.Add(key, new List<InstanceCategory>());
                                        List<InstanceCategory> category = map[key];
                                        category.Add(ids);
                                    }
                                    else
                                    {
                                        Console.WriteLine("Instance {0} not found", plan);
                                    }
                                }
                            }
                        }

                        // Runs only after the whole scan, so an exception during the scan skips
                        // both this call and Upgrade13.
                        UpgradePairs(map);
                    }
                    else
                    {
                        Console.WriteLine("{0} does not contain a 1.2 backup.", volume);
                    }

                    Console.WriteLine("Checking {0} for 1.3 upgrade.", volume);
                    // Runs whether or not a 1.2 directory was found.
                    Upgrade13();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            };
    }

}
