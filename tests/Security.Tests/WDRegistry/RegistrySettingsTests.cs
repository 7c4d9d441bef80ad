using System;
using System.IO;
using Microsoft.Win32;
using WDEncrypt;
using WDRegistry;
using Xunit;

namespace Security.Tests.WDRegistry
{
    /// <summary>
    /// The settings live under HKLM (root under Mono); App.config points them at test keys.
    /// </summary>
    public class RegistrySettingsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wdregistry-" + Guid.NewGuid().ToString("N"));

        public RegistrySettingsTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\SecurityTests", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\SecurityTests", false);
            try { Directory.Delete(_dir, true); }
            catch { }
        }

        [Fact]
        public void WritesAndReadsBackSettings()
        {
            Assert.Equal(@"SOFTWARE\SecurityTests\Backup", RegistrySettings.RegistryAppPath);

            // With nothing stored the config's value counts.
            Registry.LocalMachine.DeleteSubKeyTree(RegistrySettings.RegistryAppPath, false);
            Assert.Equal(3, RegistrySettings.MaxVersions);
            RegistrySettings.MaxVersions = 12;
            Assert.Equal(12, RegistrySettings.MaxVersions);

            var id = "device-" + Guid.NewGuid().ToString("N");
            Registry.LocalMachine.CreateSubKey(RegistrySettings.RegistryAppPath + @"\Devices\" + id).Close();
            RegistrySettings.SelectedID = id;
            RegistrySettings.SelectedDeviceName = "Office NAS";
            RegistrySettings.IsDeviceConnected = true;
            RegistrySettings.SetLastPollTime(id, 1234u);
            Assert.Equal("Office NAS", RegistrySettings.GetDeviceName(id));
            Assert.True(RegistrySettings.GetIsDeviceConnected(id));
            Assert.Equal(1234u, RegistrySettings.LastPollTime);
            Assert.Equal(string.Empty, RegistrySettings.GetDeviceName("no-such-device"));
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
                key.SetValue("Stamp", 1L << 40, RegistryValueKind.QWord);
                using (var sub = key.CreateSubKey("Nested"))
                    sub.SetValue("Names", new[] { "a", "b" }, RegistryValueKind.MultiString);
            }
            RegistrySettings.SaveHive(hive, location, false);

            using (var key = Registry.LocalMachine.CreateSubKey(location))
            {
                Encryption.EncryptAndStore(key, "ActivationCode", "changed");
                key.SetValue("Extra", "not in the hive");
            }
            RegistrySettings.RestoreHive(hive, location);

            using (var key = Registry.LocalMachine.OpenSubKey(location))
            {
                Assert.Equal("ABCD-1234", Encryption.GetDecryptedValue(key, "ActivationCode"));
                Assert.Equal(-1, key.GetValue("Retries"));
                Assert.Equal(1L << 40, key.GetValue("Stamp"));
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
            RegistrySettings.SetTrialStartTime(hive, start);
            RegistrySettings.SetTrialPeriod(hive, 30);
            Assert.True(File.Exists(hive));

            // Once the registry copy is gone, the values come back from the hive file.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\SecurityTests\WDPA\Backup", false);
            Assert.Equal(start, RegistrySettings.GetTrialStartTime(hive));
            Assert.Equal(30, RegistrySettings.GetTrialPeriod(hive));
            Assert.False(RegistrySettings.GetFreeTrialExpired(hive));

            // The values are stored encrypted, not as text.
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\SecurityTests\WDPA\Backup"))
                Assert.IsType<byte[]>(key.GetValue("TrialPeriod"));
        }
    }
}
