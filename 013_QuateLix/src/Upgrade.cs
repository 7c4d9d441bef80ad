/*
 * Migrates backups found on a drive in the WD_SmartWare folder layout into the backup manager,
 * then runs the UpgradeFrom13 step. CheckUpgrade walks the folders and finds each source-volume
 * folder. It looks up that folder's plan in the roaming preferences.plist and groups the results
 * by source and destination. UpgradePairs then merges each group into one settings dictionary and
 * calls UpgradeFrom12 once per group. All failures are written to the console and never reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MIVIRIO;
using WDBackupService;
using WDCollections;
using Backup=QuateLix.Backup;

namespace QuateLix
{
    class Upgrade
    {
        /// <summary>
        /// Translates a category ID into CategoryFlags and keeps the plan's active and selected
        /// states. The comparison is case-insensitive through ToLower. An ID outside the six cases
        /// leaves Category at the enum's default value.
        /// </summary>
        class InstanceCategory
        {
            public InstanceCategory(string id, bool active, bool selected)
            {
                Active = active;
                Selected = selected;

                switch (id.ToLower())
                {
                    case "f3bc90b5-6f14-41d3-abab-35bd837b3b6b":
                        Category = CategoryFlags.Documents;
                        break;
                    case "64922e64-4c9a-45bc-bc84-b889fc50553c":
                        Category = CategoryFlags.Mail;
                        break;
                    case "631e23d7-b381-44d5-8201-4204fe508cf3":
                        Category = CategoryFlags.Movies;
                        break;
                    case "891fd160-92b3-4c13-bcdb-6688053906ff":
                        Category = CategoryFlags.Music;
                        break;
                    case "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6":
                        Category = CategoryFlags.Other;
                        break;
                    case "5de283e7-7e31-4c19-800a-0edf9cee3664":
                        Category = CategoryFlags.Pictures;
                        break;
                }
            }

            public CategoryFlags Category { get; private set; }
            public bool Active { get; private set; }
            public bool Selected { get; private set; }
        }

        /// <summary>
        /// Returns the first category preference whose PlanID equals the instance name, ignoring
        /// case. Active is the inverse of Paused. Returns null when the plist does not deserialize
        /// or no PlanID matches.
        /// </summary>
        static private InstanceCategory GetCategoryAndStates(string instance)
        {

            string source = string.Format("{0}\\ObsaVio\\WD SmartWare\\preferences.plist", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

            Backup.Preferences preferences = Backup.Preferences.Deserialize(source);
            if (null != preferences)
            {
                foreach (Backup.Preferences.Preference x in preferences.CategoryPreferences)
                {
                    if (0 == string.Compare(instance, x.PlanID, true))
                    {
                        return new InstanceCategory(x.CategoryID, (!x.Paused), x.Selected);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Each key has the form "source*destination". The group counts as active if any of its
        /// instances is active, and its categories are the OR of the selected instances only.
        /// Example: Documents selected but paused plus Music active but unselected gives Enabled
        /// true with categories Documents.
        /// </summary>
        static private void UpgradePairs(Dictionary<string, List<InstanceCategory>> map)
        {
            

            foreach (var pair in map)
            {
                try
                {
                    // parts[0] is the source volume path and parts[1] is the drive that
                    // CheckUpgrade was given.
                    string[] parts = pair.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);

                    bool active = false;
                    CategoryFlags categories = CategoryFlags.None;
                    foreach (InstanceCategory x in pair.Value)
                    {
                        active |= x.Active;
                        if (x.Selected)
                        {
                            categories |= x.Category;
                        }
                    }

                    WDDictionary dict = new WDDictionary();

                    dict.Add("User", Environment.UserName);
                    dict.Add("Source", parts[0]);
                    dict.Add("Source Path", parts[0]);
                    dict.Add("Destination", parts[1]);
                    dict.Add("Include", true);
                    dict.Add("Include Sub-Directories", true);

                    dict.Add("Included Categories", categories);
                    dict.Add("Current User Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.CurrentUser()));
                    dict.Add("Application Data Folder", VolumeInfo.PathAsVolume(string.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))));
                    dict.Add("Local Application Data Folder", VolumeInfo.PathAsVolume(string.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))));
                    dict.Add("Program Files Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.ProgramFiles()));

                    // The ProgramFiles(x86) variable exists only on 64-bit Windows. On 32-bit
                    // systems the x86 entry repeats the ordinary Program Files path.
                    if (Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null)
                    {
                        dict.Add("Program Files (x86) Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.ProgramFilesx86()));
                    }
                    else
                    {
                        dict.Add("Program Files (x86) Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.ProgramFiles()));
                    }

                    dict.Add("System Root Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.SystemRoot()));
                    dict.Add("Documents & Settings Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.DocumentsAndSettings()));
                    dict.Add("Internet Cache Folder", VolumeInfo.PathAsVolume(string.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache))));
                    dict.Add("Local Temp Folder", VolumeInfo.PathAsVolume(System.IO.Path.GetTempPath()));
                    // Unlike the other folders, this entry is a Temp subfolder of the source path
                    // and is not passed through PathAsVolume.
                    dict.Add("Root Temp Folder", System.IO.Path.Combine(parts[0], "Temp\\"));
                    dict.Add("Program Data Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.ProgramData()));
                    dict.Add("Public Folder Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.PublicFolder()));
                    dict.Add("Enabled", active);

                    // A fresh manager is created for each pair. A failure inside the try is logged
                    // and the loop moves on to the next pair.
                    WDBackupService.WDBackupManager manager = new WDBackupManager();
                    manager.UpgradeFrom12(active, dict);
                    
                    Console.WriteLine("Upgrading backup of {0} to {1} [ {2}, {3} ]", parts[0], parts[1], active ? "Active" : "Inactive", categories);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the same machine folder entries as UpgradePairs, without any source, destination
        /// or category fields, and passes them to UpgradeFrom13.
        /// </summary>
        static private void Upgrade13()
        {
            try
            {
                WDDictionary dict = new WDDictionary();

                dict.Add("User", Environment.UserName);
                dict.Add("Current User Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.CurrentUser()));
                dict.Add("Application Data Folder", VolumeInfo.PathAsVolume(string.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))));
                dict.Add("Local Application Data Folder", VolumeInfo.PathAsVolume(string.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))));
                dict.Add("Program Files Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.ProgramFiles()));

                if (Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null)
                {
                    dict.Add("Program Files (x86) Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.ProgramFilesx86()));
                }
                else
                {
                    dict.Add("Program Files (x86) Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.ProgramFiles()));
                }

                dict.Add("System Root Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.SystemRoot()));
                dict.Add("Documents & Settings Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.DocumentsAndSettings()));
                dict.Add("Internet Cache Folder", VolumeInfo.PathAsVolume(string.Format("{0}\\", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache))));
                dict.Add("Local Temp Folder", VolumeInfo.PathAsVolume(System.IO.Path.GetTempPath()));
                dict.Add("Program Data Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.ProgramData()));
                dict.Add("Public Folder Folder", VolumeInfo.PathAsVolume(SpecialFolderPath.PublicFolder()));

                WDBackupService.WDBackupManager manager = new WDBackupManager();
                manager.UpgradeFrom13(dict);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Takes the root path of a drive. It is a public static delegate field, so callers invoke
        /// it like a method.
        /// </summary>
        static public Action<string> CheckUpgrade = x =>
        {
            try
            {
                Console.WriteLine("Check 1.2 upgrade of {0}", x);

                string root = MIVIRIO.Path.Combine(x, "WD_SmartWare\\");
                if (MIVIRIO.Directory.Exists(root))
                {
                    Dictionary<string, List<InstanceCategory>> map = new Dictionary<string, List<InstanceCategory>>();

                    Console.WriteLine("1.2 backup directory exists on {0}", x);
                    // Two directory levels are scanned. A leaf folder name ending in "_", such as
                    // "C_", is trimmed to "C" and becomes "C:\" before PathAsVolume. The name of
                    // its parent folder is the plan instance.
                    foreach (string d in MIVIRIO.Directory.GetDirectories(root))
                    {
                        foreach (string i in MIVIRIO.Directory.GetDirectories(d))
                        {
                            string di = MIVIRIO.Path.GetFileName(i);
                            if (di.EndsWith("_"))
                            {
                                string s = MIVIRIO.VolumeInfo.PathAsVolume(string.Format("{0}:\\", di.TrimEnd(new char[] { '_' })));
                                Console.WriteLine("{0} backs up {1}", i, s);

                                string instance = MIVIRIO.Path.GetFileName(MIVIRIO.Path.GetParentPath(i));

                                InstanceCategory category = GetCategoryAndStates(instance);
                                if (null != category)
                                {
                                    Console.WriteLine("Instance {0} [ {1}, {2}, {3} ]", instance, category.Category, category.Active ? "Active" : "Inactive", category.Selected ? "Selected" : "Not Selected");

                                    // Instances that back up the same volume to the same drive
                                    // share one key, so they become a single upgrade call.
                                    string res = string.Format("{0}*{1}", s, x);

                                    if (!map.ContainsKey(res))
                                    {
                                        map.Add(res, new List<InstanceCategory>());
                                    }
                                    List<InstanceCategory> category_list = map[res];
                                    category_list.Add(category);
                                }
                                else
                                {
                                    Console.WriteLine("Instance {0} not found", instance);
                                }
                            }
                        }
                    }

                    // This also runs with an empty map, in which case it does nothing.
                    UpgradePairs(map);
                }
                else
                {
                    Console.WriteLine("{0} does not contain a 1.2 backup.", x);
                }

                Console.WriteLine("Checking {0} for 1.3 upgrade.", x);
                // Runs whether or not the WD_SmartWare folder exists. It is skipped only if an
                // exception earlier in the try jumps to the catch.
                Upgrade13();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

        };
    }
}
