/*
 * Reads and writes the application's settings under HKEY_LOCAL_MACHINE, with the app.config value
 * as the fallback when the registry has none. Plain settings live in the key given by
 * RegistryAppPath, either at its top level or in a per-device subkey Devices\<id>, and the
 * properties named Selected*, IsDeviceConnected and LastPollTime reach those per-id methods
 * through SelectedID. The Get/Set pairs that take a hiveLocation keep encrypted values in two
 * stores: the WDPARegistryLocation key and a hive file at the path the caller gives. A hive is
 * edited by restoring it into a throwaway GUID-named subkey, changing it there, saving it back to
 * the file and deleting the subkey. GetHiveValue reads the registry copy first, falls back to the
 * file, and copies a value found in one store into the other.
 */
using System;
using System.Configuration;
using Microsoft.Win32;

using MIVIRIO;
using WDEncrypt;


namespace WDRegistry
{
    /// <summary>
    /// Every member is static; the two cached paths below are shared across the whole process.
    /// </summary>
    public class RegistrySettings
    {
        /// <summary>
        /// Cache for RegistryAppPath; empty means it has not been computed yet.
        /// </summary>
        static string _registryPath = string.Empty;
        /// <summary>
        /// Cache for WDPARegistryLocation, with the same meaning for empty.
        /// </summary>
        static string _wdpaRegistryLocation = string.Empty;

        public static string RegistryAppPath
        {
            get
            {
                // After the first call the cached path is returned, so later edits to app.config
                // are not seen until the process restarts.
                if (!string.IsNullOrEmpty(_registryPath))
                {
                    return _registryPath;
                }

                // The RegistryPath app setting gives the base path relative to HKLM. When it is
                // missing or empty, the built-in default below is used.
                _registryPath = ConfigurationManager.AppSettings["RegistryPath"];
                if (string.IsNullOrEmpty(_registryPath))
                {
                    _registryPath = @"SOFTWARE\ObsaVio";
                }
                // ProductName is appended, e.g. "SOFTWARE\ObsaVio" plus "App" gives
                // "SOFTWARE\ObsaVio\App". Path.Combine throws if ProductName is missing from the
                // config.
                _registryPath = Path.Combine(_registryPath, ConfigurationManager.AppSettings["ProductName"]);

                return _registryPath;
            }
        }

        /// <summary>
        /// Uses the same lazy caching as RegistryAppPath, with its base taken from the
        /// WDPARegistryPath setting. This key holds the registry copy of the values that are also
        /// kept in the hive file.
        /// </summary>
        protected static string WDPARegistryLocation
        {
            get
            {
                if (string.IsNullOrEmpty(_wdpaRegistryLocation))
                {
                    _wdpaRegistryLocation = ConfigurationManager.AppSettings["WDPARegistryPath"];
                    if (string.IsNullOrEmpty(_wdpaRegistryLocation))
                    {
                        _wdpaRegistryLocation = @"Software\WDPA";
                    }

                    _wdpaRegistryLocation = Path.Combine(_wdpaRegistryLocation, ConfigurationManager.AppSettings["ProductName"]);
                }

                return _wdpaRegistryLocation;
            }
        }

        /// <summary>
        /// This value is not cached. Each read returns WDPARegistryLocation plus a fresh GUID, so
        /// callers that restore, edit, save and delete must read it once and pass that one string
        /// to every step, as the shorter SaveHive, SetHiveValue and GetHiveValue overloads do.
        /// </summary>
        protected static string WDPARestoreRegistryLocation
        {
            get
            {
                string value = Guid.NewGuid().ToString();
                return Path.Combine(WDPARegistryLocation, value);
            }
        }

        public static string RootPath
        {
            get { return GetPath("RootPath"); }
            set { SetPath("RootPath", value); }
        }

        /// <summary>
        /// Reads a string value from the app key, creating the key if needed. A non-empty value
        /// goes through VolumeInfo.PathAsVolume and then gets a trailing separator; for example, a
        /// result of C:\Backup comes back as C:\Backup\. A missing or empty value returns an empty
        /// string with no separator added.
        /// </summary>
        public static string GetPath(string key)
        {
            string path = string.Empty;
            string regPath = RegistryAppPath;

            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                // GetValue defaults to String.Empty, so a missing value skips the normalising
                // step.
                string s = Convert.ToString(GetValue(regKey, key));
                if(!string.IsNullOrEmpty(s))
                {
                    s = VolumeInfo.PathAsVolume(s);
                    if(!s.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        s = s + Path.DirectorySeparatorChar;
                    }
                }
                path = s;
            }

            return path;
        }

        /// <summary>
        /// Normalises the path the same way GetPath does before storing it, so a value reads back
        /// in the form it was written. SetValue stores null as an empty string.
        /// </summary>
        public static void SetPath(string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                value = VolumeInfo.PathAsVolume(value);
                if (!value.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    value = value + Path.DirectorySeparatorChar;
                }
            }

            string regPath = RegistryAppPath;
            {
                // CreateSubKey creates the app key on the first write. The finally disposes it
                // even when SetValue throws.
                RegistryKey regKey = Registry.LocalMachine.CreateSubKey(regPath);
                try
                {
                    SetValue(regKey, key, value);
                }
                finally
                {
                    regKey?.Dispose();
                }
            }
        }

        /// <summary>
        /// Saves from a fresh GUID subkey and, through the three-argument overload, deletes that
        /// subkey afterwards.
        /// </summary>
        public static void SaveHive(string hiveLocation)
        {
            SaveHive(hiveLocation, WDPARestoreRegistryLocation, true);
        }

        public static void SaveHive(string hiveLocation, string regLocation)
        {
            SaveHive(hiveLocation, regLocation, true);
        }

        /// <summary>
        /// Writes the key at regLocation to a temp file, then moves that file over hiveLocation.
        /// Errors from replacing the file are logged and swallowed, and the temporary tree and temp
        /// file are removed at the end. With deleteRegLocation true, the key at regLocation does
        /// not outlive the call.
        /// </summary>
        public static void SaveHive(string hiveLocation, string regLocation, bool deleteRegLocation)
        {
            // With no target file, nothing is saved and the registry tree is left alone.
            if (string.IsNullOrEmpty(hiveLocation))
            {
                return;
            }

            // Opens HKLM through the 32-bit registry view. Registry.LocalMachine, used elsewhere
            // in this class, opens the default view for the running process.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // CreateSubKey makes an empty key when regLocation is new, so there is always a
                // key to save, even an empty one.
                using (RegistryKey subKey = baseKey.CreateSubKey(regLocation))
                {
                    // GetTempFileName creates an empty file to reserve a unique name. The file is
                    // deleted at once, so only its path is handed to the save.
                    string tmpFile = Path.GetTempFileName();
                    File.Delete(tmpFile);

                    // The save runs before the try, so an exception from it reaches the caller and
                    // the cleanup in the finally below is not reached.
                    RegistryHiveEx.SaveHive(subKey, tmpFile, RegistryHiveEx.SaveKeyFormat.RegLatestFormat);
                    try
                    {
                        // The old hive file is deleted first because File.Move throws when the
                        // destination already exists.
                        if (File.Exists(hiveLocation))
                        {
                            File.Delete(hiveLocation);
                        }
                        File.Move(tmpFile, hiveLocation);
                        EventLogger.Singleton.LogInformation("RegistrySettings.SaveHive", "Saved to hive location");
                    }
                    catch (Exception e)
                    {
                        // The caller gets no signal that the hive file was not updated; only the
                        // log records it.
                        EventLogger.Singleton.LogError("RegistrySettings.SaveHive", e.ToString());
                    }
                    finally
                    {
                        // This removes the temporary key the hive was built in. Passing false
                        // means a key that is already gone is not treated as an error.
                        if (deleteRegLocation)
                        {
                            // remove temp registry tree
                            baseKey.DeleteSubKeyTree(regLocation, false);
                            EventLogger.Singleton.LogInformation("RegistrySettings.SaveHive", "Registry tree deleted");
                        }

                        // The temp file still exists only when the move did not happen.
                        if (File.Exists(tmpFile))
                        {
                            File.Delete(tmpFile);
                            EventLogger.Singleton.LogInformation("RegistrySettings.SaveHive", "Temp file deleted");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restores into a fresh GUID subkey that this overload never deletes. The two-argument
        /// form lets the caller delete regLocation afterwards, as SetHiveValue and GetHiveValue do.
        /// </summary>
        public static void RestoreHive(string hiveLocation)
        {
            RestoreHive(hiveLocation, WDPARestoreRegistryLocation);
        }

        public static void RestoreHive(string hiveLocation, string regLocation)
        {
            // A missing file is not an error. The target key is left as it is, and callers then
            // write into an empty or existing key.
            if (string.IsNullOrEmpty(hiveLocation) || !File.Exists(hiveLocation))
            {
                return;
            }

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey subKey = baseKey.CreateSubKey(regLocation))
                {
                    RegistryHiveEx.RestoreHive(subKey, hiveLocation, RegistryHiveEx.RestoreKeyFormat.RegForceRestore);
                }
            }
        }

        /// <summary>
        /// Reverses SetTriStartTime's conversion. A stored UTC text is parsed with Unspecified
        /// kind, and ToLocalTime treats Unspecified as UTC; for example, at UTC+2 a stored 08:00
        /// returns 10:00.
        /// </summary>
        public static DateTime GetTrialStartTime(string hiveLocation)
        {
            DateTime dateValue = DateTime.MinValue;
            // The default is DateTime.MinValue formatted as text, which DateTime.Parse turns back
            // into MinValue when neither store has a value. Formatting and parsing both use the
            // current culture.
            dateValue = DateTime.Parse(GetHiveValue("TrialStartDate", hiveLocation, DateTime.MinValue.ToString()) as string);
            return dateValue.ToLocalTime();
        }
        public static void SetTrialStartTime(string hiveLocation, DateTime value)
        {
            // The time is stored as UTC text; for example, 10:00 local at UTC+2 is written as
            // 08:00 in the current culture's format.
            string val = value.ToUniversalTime().ToString();
            SetHiveValue(hiveLocation, "TrialStartDate", val);
        }

        public static int GetTrialPeriod(string hiveLocation)
        {
            // When neither store has a value, the TrialPeriod app setting is used, else 30 days.
            object value = GetHiveValue("TrialPeriod", hiveLocation, ConfigurationManager.AppSettings["TrialPeriod"]);
            // Convert.ToInt32 parses the string form, so a stored "14" gives 14. Text that is not
            // a number throws FormatException.
            int? trialPeriod = null == value ? (int?)null : Convert.ToInt32(value);
            if (!trialPeriod.HasValue)
            {
                trialPeriod = 30;
            }

            return trialPeriod.Value;
        }

        public static void SetTrialPeriod(string hiveLocation, int value)
        {
            // The period is stored as decimal text, like every other value in the hive.
            SetHiveValue(hiveLocation, "TrialPeriod", value.ToString());
        }

        public static string GetInstallationID(string hiveLocation)
        {
            // Returns an empty string when neither the registry copy nor the hive file holds the
            // value.
            return GetHiveValue("InstallationID", hiveLocation, string.Empty) as string;
        }
        public static void SetInstallationID(string hiveLocation, string value)
        {
            SetHiveValue(hiveLocation, "InstallationID", value);
        }


        public static string GetComputerID(string hiveLocation)
        {
            return GetHiveValue("ComputerID", hiveLocation, string.Empty) as string;
        }
        public static void SetComputerID(string hiveLocation, string value)
        {
            SetHiveValue(hiveLocation, "ComputerID", value);
        }


        public static string GetEmailAddress(string hiveLocation)
        {
            return GetHiveValue("EmailAddress", hiveLocation, string.Empty) as string;
        }
        public static void SetEmailAddress(string hiveLocation, string value)
        {
            SetHiveValue(hiveLocation, "EmailAddress", value);
        }

        public static string GetActivationCode(string hiveLocation)
        {
            return GetHiveValue("ActivationCode", hiveLocation, string.Empty) as string;
        }
        public static void SetActivationCode(string hiveLocation, string value)
        {
            SetHiveValue(hiveLocation, "ActivationCode", value);
        }

        public static bool GetTempActivated(string hiveLocation)
        {
            // Convert.ToBoolean reads the True/False text that SetTempActivated writes, ignoring
            // case. A null gives false.
            return Convert.ToBoolean(GetHiveValue("TempActivated", hiveLocation, Boolean.FalseString) as string);
        }
        public static void SetTempActivated(string hiveLocation, bool value)
        {
            SetHiveValue(hiveLocation, "TempActivated", value.ToString());
        }

        public static int GetValidationRetryHours(string hiveLocation)
        {
            // The default is a boxed int 0. GetHiveValue compares its result with the default by
            // reference, and since the same boxed object comes back, the hive-file fallback still
            // runs when the registry has nothing.
            return Convert.ToInt32(GetHiveValue("ValidationRetryHours", hiveLocation, 0));
        }
        public static void SetValidationRetryHours(string hiveLocation, int value)
        {
            SetHiveValue(hiveLocation, "ValidationRetryHours", value.ToString());
        }

        public static bool GetFreeTrialExpired(string hiveLocation)
        {
            return Convert.ToBoolean(GetHiveValue("FreeTrialExpired", hiveLocation, Boolean.FalseString) as string);
        }
        public static void SetFreeTrialExpired(string hiveLocation, bool value)
        {
            // Only a change to true is logged, but both true and false are stored.
            if(value)
            {
                EventLogger.Singleton.LogInformation("RegistrySettings.SetFreeTrialExpired", value.ToString());
            }
            SetHiveValue(hiveLocation, "FreeTrialExpired", value.ToString());
        }

        public static void SetHiveValue(string hiveLocation, string keyName, string value)
        {
            // Uses one fresh GUID subkey for the restore, the write, the save and the delete.
            SetHiveValue(hiveLocation, WDPARestoreRegistryLocation, keyName, value);
        }

        /// <summary>
        /// Updates both stores: the hive file at hiveLocation and the registry copy under
        /// WDPARegistryLocation. The temporary key at regLocation is removed in every case. With an
        /// empty hiveLocation, the restore and the save do nothing, so only the registry copy gets
        /// the value.
        /// </summary>
        public static void SetHiveValue(string hiveLocation, string regLocation, string keyName, string value)
        {
            try
            {
                // Loading the existing file first keeps the other values it holds. Without this
                // step, the save would write a hive containing only this one value.
                RestoreHive(hiveLocation, regLocation);
                SetEncryptedValue(regLocation, keyName, value);
                SaveHive(hiveLocation, regLocation);

                // The registry copy is written after the file. If the restore, the first write or
                // the hive save throws, the registry copy is left unchanged.
                SetEncryptedValue(WDPARegistryLocation, keyName, value);
            }
            finally
            {
                try
                {
                    // Cleanup runs even after an exception, and its own failures are ignored so
                    // they cannot replace the original exception. The key may already be gone,
                    // because SaveHive deletes it.
                    Registry.LocalMachine.DeleteSubKeyTree(regLocation, false);
                }
                catch
                {
                }
            }
        }

        public static object GetHiveValue(string key, string hiveLocation, object defaultValue)
        {
            // Reads the GUID location once, so the resync and the fallback inside use the same
            // temporary key.
            return GetHiveValue(key, hiveLocation, WDPARestoreRegistryLocation, defaultValue);
        }

        /// <summary>
        /// Looks in two places in order: the registry copy first, then the hive file. A value found
        /// in the registry is written back to the file and the registry copy, and a value found
        /// only in the file is loaded into the registry copy. Returns the decrypted string, or the
        /// caller's defaultValue object when both lookups come up empty or fail.
        /// </summary>
        public static object GetHiveValue(string key, string hiveLocation, string regLocation, object defaultValue)
        {
            // outValue keeps the very same defaultValue reference until a value is found, and the
            // fallback check below relies on that.
            object outValue = defaultValue;

            try
            {
                string wdpaRegPath = WDPARegistryLocation;

                // CreateSubKey creates the registry-copy key when it is absent, so the first read
                // finds nothing instead of failing.
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(wdpaRegPath))
                {
                    string decryptedValue;

                    try
                    {
                        decryptedValue = Encryption.GetDecryptedValue(regKey, key);
                        if(!string.IsNullOrEmpty(decryptedValue))
                        {
                            outValue = decryptedValue;
                            // Each successful read from the registry rewrites the hive file and
                            // the registry value through SetHiveValue. This keeps a file that has
                            // been deleted or replaced in step with the registry.
                            SetHiveValue(hiveLocation, regLocation, key, decryptedValue);
                        }                        
                    }
                    catch (Exception e)
                    {
                        // A failure to decrypt or to resync is logged and outValue stays at the
                        // default, so the hive-file lookup below is still tried.
                        EventLogger.Singleton.LogError("RegistrySettings.GetHiveValue", e.ToString());
                    }
                }
            }
            catch(Exception e)
            {
                EventLogger.Singleton.LogError("RegistrySettings.GetHiveValue", e.ToString());
            }
            

            // This is a reference comparison, true only when no non-empty value came from the
            // registry. The file fallback also requires the file to exist.
            if (defaultValue == outValue && File.Exists(hiveLocation))
            {
                try
                {
                    // Loads the file into the temporary key so its encrypted value can be read
                    // there.
                    RestoreHive(hiveLocation, regLocation);

                    using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(regLocation))
                    {
                        string decryptedValue = Encryption.GetDecryptedValue(regKey, key);
                        if (!string.IsNullOrEmpty(decryptedValue))
                        {
                            outValue = decryptedValue;
                            // A value found only in the file is also restored into the
                            // registry-copy key, loading the whole hive there, so the next read
                            // finds it in the registry first.
                            RestoreHive(hiveLocation, WDPARegistryLocation);
                        }
                    }

                }
                catch (Exception e)
                {
                    EventLogger.Singleton.LogError("RegistrySettings.GetHiveValue", e.ToString());
                }
                finally
                {
                    try
                    {
                        // The temporary key is deleted whether or not a value was found, and
                        // errors here are ignored.
                        Registry.LocalMachine.DeleteSubKeyTree(regLocation, false);
                    }
                    catch
                    {
                    }
                }
            }

            return outValue;
        }


        #region Helper Functions

        /// <summary>
        /// Does a lookup in the specified regKey
        /// </summary>
        /// <param name="regKey">Registry Key which contains the specified value we would like to retrieve</param>
        /// <param name="key">String key we are interested in getting the value for</param>
        /// <returns>Object which may be a string or dword if found, String.Empty otherwise</returns>
        public static object GetValue(RegistryKey regKey, string key)
        {
            return GetValue(regKey, key, String.Empty);
        }

        /// <summary>
        /// Does a lookup in the specified regKey
        /// </summary>
        /// <param name="regKey">Registry Key which contains the specified value we would like to retrieve</param>
        /// <param name="key">String key we are interested in getting the value for</param>
        /// <param name="defaultValue">Default value to return if the regKey/key is not found</param>
        /// <returns>Object which may be a string or dword if found, defaultValue otherwise</returns>
        public static object GetValue(RegistryKey regKey, string key, object defaultValue)
        {
            if (regKey == null) return defaultValue; //KEY NOT FOUND

            // RegistryValueOptions.None expands environment variables in REG_EXPAND_SZ values. A
            // DWORD comes back as int and a QWORD as long, which is why callers pass the result
            // through Convert.
            return regKey.GetValue(key, defaultValue, RegistryValueOptions.None);
        }

        /// <summary>
        /// Sets a string value in the specified regKey
        /// </summary>
        /// <param name="regKey">Registry Key which receives the value. noops if null</param>
        /// <param name="key">String key we are interested in setting the value for. noops if null or empty</param>
        /// <param name="value">String value that we are setting. null is stored as an empty string</param>
        public static void SetValue(RegistryKey regKey, string key, string value)
        {
            if (regKey == null) { return; }
            if (String.IsNullOrEmpty(key)) { return; }
            if (value == null) value = string.Empty;
            // The value is always stored as REG_SZ, so it replaces any numeric value of the same
            // name with text.
            regKey.SetValue(key, value, RegistryValueKind.String);
        }
        #endregion

        /// <summary>
        /// Opens or creates regLocation in the default view and hands the key to
        /// Encryption.EncryptAndStore. The key is disposed once that call returns.
        /// </summary>
        public static void SetEncryptedValue(string regLocation, string key, string value)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(regLocation))
            {
                Encryption.EncryptAndStore(regKey, key, value);
            }
        }

        /// <summary>
        /// Kept encrypted in the app key, not in the hive file. The setter ignores null or empty,
        /// so it cannot clear a stored value.
        /// </summary>
        public static string WD2goEmail
        {
            get
            {
                string val = string.Empty;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {       
                    val = Encryption.GetDecryptedValue(regKey, "WD2goEmail");
                }
                return val;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                SetEncryptedValue(RegistryAppPath, "WD2goEmail", value);
            }
        }

        /// <summary>
        /// Stored under the value name WD2goDeviceUserAuthCode, not under the property's name.
        /// Empty assignments are ignored, as in WD2goEmail.
        /// </summary>
        public static string WD2goPassword
        {
            get
            {
                string val = string.Empty;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    val = Encryption.GetDecryptedValue(regKey, "WD2goDeviceUserAuthCode");
                }
                return val;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                SetEncryptedValue(RegistryAppPath, "WD2goDeviceUserAuthCode", value);
            }
        }

        /// <summary>
        /// Device settings live in &lt;app path&gt;\Devices\&lt;id&gt;. The app key is created so
        /// the parent exists, but the device key is only opened, read-only. If it is missing,
        /// OpenSubKey gives null, GetValue returns String.Empty, and so does this method.
        /// </summary>
        public static string GetUser(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }

            string user = string.Empty;
            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id)))
                {
                    user = Convert.ToString(GetValue(subKey, "User"));
                }
            }
            return user;
        }

        /// <summary>
        /// Opens the device key writable. If the key does not exist, SetValue receives null and
        /// does nothing, so this method never creates a device entry.
        /// </summary>
        public static void SetUser(string id, string user)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id), true))
                {
                    SetValue(subKey, "User", user);
                }
            }
        }


        /// <summary>
        /// The registry value wins. The app setting is used only when there is no EnableHash value,
        /// and Convert.ToBoolean reads a missing setting as false and throws on text other than
        /// true or false. Any non-zero stored DWORD reads as true; for example, with nothing stored
        /// and the setting "true", configVal is 1u and the result is true.
        /// </summary>
        public static bool EnableHash
        {
            get
            {
                bool val = false;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    uint configVal = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableHash"]) ? 1u : 0u;
                    val = 0u != Convert.ToUInt32(GetValue(regKey, "EnableHash", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    // Stored as DWORD 1 or 0 so it reads back through the same non-zero check.
                    regKey.SetValue("EnableHash", value ? 1u : 0u, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Follows the same lookup order as EnableHash: the registry DWORD first, then the app
        /// setting of the same name.
        /// </summary>
        public static bool EnableShadowCopySize
        {
            get
            {
                bool val = false;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    uint configVal = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableShadowCopySize"]) ? 1u : 0u;
                    val = 0u != Convert.ToUInt32(GetValue(regKey, "EnableShadowCopySize", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("EnableShadowCopySize", value ? 1u : 0u, RegistryValueKind.DWord);
                }
            }
        }
        

        /// <summary>
        /// Follows the same lookup order as EnableHash, under the name EnableShadowCopy.
        /// </summary>
        public static bool EnableShadowCopy
        {
            get
            {
                bool val = false;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    uint configVal = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableShadowCopy"]) ? 1u : 0u;
                    val = 0u != Convert.ToUInt32(GetValue(regKey, "EnableShadowCopy", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("EnableShadowCopy", value ? 1u : 0u, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Convert.ToUInt64 turns a missing app setting into 0 and throws on text that is not a
        /// number. The stored QWORD comes back as long and is converted.
        /// </summary>
        public static ulong ShadowCopySize
        {
            get
            {
                ulong val = 0;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    ulong configVal = Convert.ToUInt64(ConfigurationManager.AppSettings["ShadowCopySize"]);
                    val = Convert.ToUInt64(GetValue(regKey, "ShadowCopySize", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("ShadowCopySize", value, RegistryValueKind.QWord);
                }
            }
        }
        
        /// <summary>
        /// Uses the same pattern as ShadowCopySize: a QWORD in the registry, or the ShadowCopyTime
        /// setting, or 0.
        /// </summary>
        public static ulong ShadowCopyTime
        {
            get
            {
                ulong val = 0;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    ulong configVal = Convert.ToUInt64(ConfigurationManager.AppSettings["ShadowCopyTime"]);
                    val = Convert.ToUInt64(GetValue(regKey, "ShadowCopyTime", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("ShadowCopyTime", value, RegistryValueKind.QWord);
                }
            }
        }

        /// <summary>
        /// The value is a file time, counted in 100-nanosecond ticks since 1601 UTC. While nothing
        /// is stored, the default is recomputed on each read as 20 days before the moment of the
        /// read.
        /// </summary>
        public static ulong LastShadowCopyTime
        {
            get
            {
                ulong val = 0;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    // Setting a relatively older value as default data is a current time cannot be picked here
                    DateTime defaultTime = DateTime.Now.Subtract(new TimeSpan(20, 0, 0, 0));
                    // ToFileTimeUtc converts the local time to UTC first, so the default does not
                    // depend on the time zone.
                    long configVal = defaultTime.ToFileTimeUtc();

                    val = Convert.ToUInt64(GetValue(regKey, "LastShadowCopyTime", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("LastShadowCopyTime", value, RegistryValueKind.QWord);
                }
            }
        }

        public static bool ShowNotifications
        {
            get
            {
                bool val = false;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    uint configVal = Convert.ToBoolean(ConfigurationManager.AppSettings["ShowNotifications"]) ? 1u : 0u;
                    val = 0u != Convert.ToUInt32(GetValue(regKey, "ShowNotifications", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("ShowNotifications", value ? 1u : 0u, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Stored as a DWORD but read back through Convert.ToUInt16, so a stored number above 65535
        /// throws OverflowException. A missing app setting gives 0.
        /// </summary>
        public static ushort MaxVersions
        {
            get
            {
                ushort val = 0;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    ushort configVal = Convert.ToUInt16(ConfigurationManager.AppSettings["MaxVersions"]);
                    val = Convert.ToUInt16(GetValue(regKey, "MaxVersions", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("MaxVersions", value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// The default comes from the EnableApp setting, not from a setting named IsRunning.
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                bool val = false;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    uint configVal = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableApp"]) ? 1u : 0u;
                    val = 0u != Convert.ToUInt32(GetValue(regKey, "IsRunning", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("IsRunning", value ? 1u : 0u, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// The default comes from the AutoResolve setting; the registry value name is
        /// AutoResolveConflicts.
        /// </summary>
        public static bool AutoResolveConflicts
        {
            get
            {
                bool val = false;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    uint configVal = Convert.ToBoolean(ConfigurationManager.AppSettings["AutoResolve"]) ? 1u : 0u;
                    val = 0u != Convert.ToUInt32(GetValue(regKey, "AutoResolveConflicts", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("AutoResolveConflicts", value ? 1u : 0u, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Holds the id of the current device subkey under Devices, which the Selected* properties
        /// and the IsDeviceConnected and LastPollTime properties pass to the per-id methods. A
        /// missing value gives an empty string.
        /// </summary>
        public static string SelectedID
        {
            get
            {
                string selectedID = string.Empty;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    selectedID = Convert.ToString(GetValue(regKey, "SelectedID"));
                }
                return selectedID;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    SetValue(regKey, "SelectedID", value);
                }
            }
        }       

        /// <summary>
        /// Does the same lookup as GetUser, reading the FriendlyName value.
        /// </summary>
        public static string GetDeviceName(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }

            string deviceName = string.Empty;
            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id)))
                {
                    deviceName = Convert.ToString(GetValue(subKey, "FriendlyName"));
                }
            }
            return deviceName;
        }

        /// <summary>
        /// Behaves like SetUser: a device key that does not exist makes this a no-op.
        /// </summary>
        public static void SetDeviceName(string id, string deviceName)
        {
            if(string.IsNullOrEmpty(id))
            {
                return;
            }

            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id), true))
                {
                    SetValue(subKey, "FriendlyName", deviceName);
                }
            }
        }

        /// <summary>
        /// With an empty SelectedID, the getter returns empty and the setter does nothing.
        /// </summary>
        public static string SelectedDeviceName
        {
            get
            {
                string selectedID = SelectedID;
                return GetDeviceName(selectedID);
            }
            set
            {
                string selectedID = SelectedID;
                SetDeviceName(selectedID, value);
            }
        }

        /// <summary>
        /// Does the same lookup as GetUser, reading the ShareName value.
        /// </summary>
        public static string GetSelectedShareName(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }
            
            string shareName = string.Empty;
            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id)))
                {
                    shareName = Convert.ToString(GetValue(subKey, "ShareName"));
                }
            }
            return shareName;
        }

        /// <summary>
        /// Behaves like SetUser: a device key that does not exist makes this a no-op.
        /// </summary>
        public static void SetSelectedShareName(string id, string shareName)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id), true))
                {
                    SetValue(subKey, "ShareName", shareName);
                }
            }
        }


        /// <summary>
        /// Routes through SelectedID like SelectedDeviceName.
        /// </summary>
        public static string SelectedShareName
        {
            get
            {
                string selectedID = SelectedID;
                return GetSelectedShareName(selectedID);
            }
            set
            {
                string selectedID = SelectedID;
                SetSelectedShareName(selectedID, value);
            }
        }

        /// <summary>
        /// The default is the string "0", which Convert.ToUInt32 parses to 0. A stored DWORD comes
        /// back as int, so any non-zero value is true. An empty id or a missing device key gives
        /// false.
        /// </summary>
        public static bool GetIsDeviceConnected(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            bool connected = false;
            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id)))
                {
                    connected = 0u != Convert.ToUInt32(GetValue(subKey, "IsConnected", "0"));
                }
            }
            return connected;
        }

        /// <summary>
        /// Unlike SetUser, this calls SetValue on the device key directly, so the key must already
        /// exist. OpenSubKey returns null for a missing key, and the call on it throws
        /// NullReferenceException.
        /// </summary>
        public static void SetIsDeviceConnected(string id, bool connected)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id), true))
                {
                    subKey.SetValue("IsConnected", connected ? 1u : 0u, RegistryValueKind.DWord);
                }
            }
        }
        /// <summary>
        /// Routes through SelectedID; the setter carries the same requirement that the device key
        /// exists as SetIsDeviceConnected.
        /// </summary>
        public static bool IsDeviceConnected
        {
            get
            {
                string selectedID = SelectedID;
                return GetIsDeviceConnected(selectedID);
            }
            set
            {
                string selectedID = SelectedID;
                SetIsDeviceConnected(selectedID, value);
            }
        }

        /// <summary>
        /// The default is "0" as text, which Convert.ToUInt32 parses to 0. An empty id or a missing
        /// device key gives 0.
        /// </summary>
        public static uint GetLastPollTime(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return 0;
            }

            uint lastPoll = 0;
            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id)))
                {
                    lastPoll = Convert.ToUInt32(GetValue(subKey, "LastPollTime", Convert.ToString(0u)));
                }
            }
            return lastPoll;
        }

        /// <summary>
        /// As with SetIsDeviceConnected, the device key must already exist, or the direct SetValue
        /// call throws.
        /// </summary>
        public static void SetLastPollTime(string id, uint value)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            string regPath = RegistryAppPath;
            using (RegistryKey appKey = Registry.LocalMachine.CreateSubKey(regPath))
            {
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("{0}\\Devices\\{1}", regPath, id), true))
                {
                    subKey.SetValue("LastPollTime", value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Routes through SelectedID; with an empty id the getter returns 0 and the setter does
        /// nothing.
        /// </summary>
        public static uint LastPollTime
        {
            get
            {
                string selectedID = SelectedID;
                return GetLastPollTime(selectedID);
            }
            set
            {
                string selectedID = SelectedID;
                SetLastPollTime(selectedID, value);
            }
        }

        /// <summary>
        /// Convert.ToUInt32 turns a missing app setting into 0. Returning from inside the using
        /// still disposes the key.
        /// </summary>
        public static uint PollInterval
        {
            get
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    uint configVal = Convert.ToUInt32(ConfigurationManager.AppSettings["PollInterval"]);
                    return Convert.ToUInt32(GetValue(regKey, "PollInterval", configVal));
                }
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("PollInterval", value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Follows the same lookup order as EnableHash, under the name ShowFreeTrialCountdown.
        /// </summary>
        public static bool ShowFreeTrialCountdown
        {
            get
            {
                bool val = false;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    uint configVal = Convert.ToBoolean(ConfigurationManager.AppSettings["ShowFreeTrialCountdown"]) ? 1u : 0u;
                    val = 0u != Convert.ToUInt32(GetValue(regKey, "ShowFreeTrialCountdown", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("ShowFreeTrialCountdown", value ? 1u : 0u, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Follows the same lookup order as EnableHash, under the name ShowFreeTrialExpired.
        /// </summary>
        public static bool ShowFreeTrialExpired
        {
            get
            {
                bool val = false;
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    uint configVal = Convert.ToBoolean(ConfigurationManager.AppSettings["ShowFreeTrialExpired"]) ? 1u : 0u;
                    val = 0u != Convert.ToUInt32(GetValue(regKey, "ShowFreeTrialExpired", configVal));
                }
                return val;
            }
            set
            {
                string path = RegistryAppPath;
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(path))
                {
                    regKey.SetValue("ShowFreeTrialExpired", value ? 1u : 0u, RegistryValueKind.DWord);
                }
            }
        }
    }
}
