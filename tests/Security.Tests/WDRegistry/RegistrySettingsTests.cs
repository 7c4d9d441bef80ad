/*
 * Covers RegistrySettings reads, writes and hive files under HKLM keys set in App.config. Each
 * test uses a fresh device name and temp folder. Dispose deletes the device key, the scratch tree
 * and the folder, so later tests start without them. The class shares the engine's collection
 * because both read the same settings.
 */
using System;
using System.IO;
using Microsoft.Win32;
using WDEncrypt;
using WDRegistry;
using Xunit;

namespace Security.Tests.WDRegistry
{
    /// <summary>
    /// The settings live under HKLM (root under Mono); App.config points them at test keys. The
    /// engine's tests read the same settings, so both run in one collection, one at a time.
    /// </summary>
    [Collection("WDBackupLibrary")]
    public class RegistrySettingsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wdregistry-" + Guid.NewGuid().ToString("N"));
        private readonly string _device = "device-" + Guid.NewGuid().ToString("N");

        public RegistrySettingsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // The false argument lets cleanup go on when a test never created the key.
            Registry.LocalMachine.DeleteSubKeyTree(RegistrySettings.RegistryAppPath + @"\Devices\" + _device, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\SecurityTests\WDPA", false);
            try { Directory.Delete(_dir, true); }
            catch { }
        }

        [Fact]
        public void TheConfigurationGivesTheDefaultAndADeviceKeepsValuesOnceItsKeyExists()
        {
            // Checks that the configured test key is in use before any value is touched.
            Assert.Equal(@"SOFTWARE\SecurityTests\Backup", RegistrySettings.RegistryAppPath);
            // With nothing stored the config's value counts.
            using (var app = Registry.LocalMachine.CreateSubKey(RegistrySettings.RegistryAppPath))
                app.DeleteValue("MaxVersions", false);
            // With the stored value deleted, 3 comes from the configuration.
            Assert.Equal(3, RegistrySettings.MaxVersions);

            // A device's values are kept only once its key exists.
            RegistrySettings.SetDeviceName(_device, "Office NAS");
            // SetDeviceName did not create the device key, so nothing was stored and the read
            // gives an empty string.
            Assert.Equal(string.Empty, RegistrySettings.GetDeviceName(_device));
            Registry.LocalMachine.CreateSubKey(RegistrySettings.RegistryAppPath + @"\Devices\" + _device).Close();
            RegistrySettings.SetDeviceName(_device, "Office NAS");
            Assert.Equal("Office NAS", RegistrySettings.GetDeviceName(_device));
        }

        [Fact]
        public void RestoreHiveBringsBackSavedTree()
        {
            var hive = Path.Combine(_dir, "settings.hive");
            var location = @"Software\SecurityTests\WDPA\Scratch";
            using (var key = Registry.LocalMachine.CreateSubKey(location))
            {
                Encryption.EncryptAndStore(key, "ActivationCode", "ABCD-1234");
                key.SetValue("Retries", -1, RegistryValueKind.DWord);
                // 1L << 40 is 1099511627776, which is too large for a DWord, so the test checks
                // that a QWord survives the round trip too.
                key.SetValue("Stamp", 1L << 40, RegistryValueKind.QWord);
                using (var sub = key.CreateSubKey("Nested"))
                    sub.SetValue("Names", new[] { "a", "b" }, RegistryValueKind.MultiString);
            }
            RegistrySettings.SaveHive(hive, location, false);

            using (var key = Registry.LocalMachine.CreateSubKey(location))
            {
                // Changes made after the save are meant to be undone by the restore.
                Encryption.EncryptAndStore(key, "ActivationCode", "changed");
                key.SetValue("Extra", "not in the hive");
            }
            RegistrySettings.RestoreHive(hive, location);

            using (var key = Registry.LocalMachine.OpenSubKey(location))
            {
                Assert.Equal("ABCD-1234", Encryption.GetDecryptedValue(key, "ActivationCode"));
                Assert.Equal(-1, key.GetValue("Retries"));
                Assert.Equal(1L << 40, key.GetValue("Stamp"));
                // The restore drops the value that was added after the save, instead of merging it
                // in, so the key matches the hive exactly.
                Assert.Null(key.GetValue("Extra"));
                using (var sub = key.OpenSubKey("Nested"))
                    Assert.Equal(new[] { "a", "b" }, (string[])sub.GetValue("Names"));
            }
        }

        [Fact]
        public void TrialValuesRoundTripThroughHive()
        {
            var hive = Path.Combine(_dir, "trial.hive");
            var start = new DateTime(2026, 1, 15, 8, 30, 0, DateTimeKind.Local);
            // Each setter takes the hive path and writes the value both to the registry and to
            // that file, as the File.Exists check and the reads after the delete show.
            RegistrySettings.SetTrialStartTime(hive, start);
            RegistrySettings.SetTrialPeriod(hive, 30);
            RegistrySettings.SetFreeTrialExpired(hive, true);
            Assert.True(File.Exists(hive));

            // Once the registry copy is gone, the values come back from the hive file.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\SecurityTests\WDPA\Backup", false);
            Assert.Equal(start, RegistrySettings.GetTrialStartTime(hive));
            Assert.Equal(30, RegistrySettings.GetTrialPeriod(hive));
            Assert.True(RegistrySettings.GetFreeTrialExpired(hive));

            // The values are stored encrypted, not as text.
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\SecurityTests\WDPA\Backup"))
                Assert.IsType<byte[]>(key.GetValue("TrialPeriod"));
        }
    }
}
