/*
 * Turns a BackupError into the full path of its source directory by asking WDBackupManager for the
 * directory on the error's volume and swapping the volume name for its drive letter. The last ID,
 * volume and path live in static properties, so every instance shares one cache.
 */
using System;
using System.Windows.Data;
using WDBackupService;
using MIVIRIO;
using QuateLix.Backup;
using QuateLix.Utilities;

namespace QuateLix.Converters
{
    [ValueConversion(typeof(long), typeof(string))]
    public class DirectoryIDToFullPathConverter : IValueConverter
    {
        public static string Source { get; private set; }
        public static string Volume { get; private set; }
        public static long LastDirectoryID { get; private set; }
        public static string LastDirectory { get; private set; }

        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            var backupError = value as BackupError;
            try
            {
                // A lookup runs only when the directory ID or source volume differs from the
                // cached pair; consecutive rows from one directory reuse LastDirectory.
                if ((null != backupError && backupError.DirectoryID != LastDirectoryID) ||
                     backupError.SourceVolume != Volume)
                {
                    LastDirectoryID = backupError.DirectoryID;
                    Volume = backupError.SourceVolume;
                    Source = VolumeInfo.VolumeDriveLetter(Volume);
                    string directory = string.Empty;
                    try
                    {
                        var backupManager = new WDBackupManager();
                        // A lookup failure is logged and leaves directory empty, so an empty path
                        // is cached for this ID and volume.
                        directory = backupManager.GetDirectory(Volume, LastDirectoryID);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.Instance.LogEvent(
                            "Converters.DirectoryIDToFullPathConverter.Convert - " + ex.ToString());
                    }
                    LastDirectory = directory.Replace(Volume, Source);
                }
            }
            catch
            {
                // FAIL
            }
            // Any exception above, including one from a value that is not a BackupError, is
            // swallowed and the previously cached path is returned.
            return LastDirectory;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
