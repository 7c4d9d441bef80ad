/*
 * Seven sealed classes, one per backup category, each exposing constant ID, Name and Tag strings
 * that are read through the type name; their empty constructors hold no state. All carries a
 * literal display name, while the other six carry resource keys in Name.
 */
#region

using System.Windows;
using System.Windows.Controls;

using WDBackupService;
using QuateLix.Settings;


using QuateLix.Controls;
using QuateLix.Extensions;
using QuateLix.Backup.FileFolder;

using LormeVia;
#endregion

#region

namespace QuateLix.Categories {
    /// <summary>
    /// The catch-all category; unlike the others, its Name is shown as written rather than looked
    /// up.
    /// </summary>
    public sealed class All {
        public All() {
        }

        /// <summary>
        /// These are const, so C# copies each value into any code that reads it at compile time;
        /// changing one requires that code to be rebuilt.
        /// </summary>
        public const string ID = "10368936-d088-40ae-95e0-34118c846e87";
        public const string Name = "All Files";
        public const string Tag = "All";
    }

    public sealed class Pictures {
        public Pictures() {
        }

        public const string ID = "5de283e7-7e31-4c19-800a-0edf9cee3664";
        public const string Name = @"BACKUP_CATEGORY_PICTURES"; // custom resolved from curr_locale.
        public const string Tag = "Pictures";
    }

    public sealed class Documents {
        public Documents() {
        }

        public const string ID = "f3bc90b5-6f14-41d3-abab-35bd837b3b6b";
        public const string Name = @"BACKUP_CATEGORY_DOCUMENTS"; // custom resolved from curr_locale.
        public const string Tag = "Documents";
    }

    public sealed class Mail {
        public Mail() {
        }

        public const string ID = "64922e64-4c9a-45bc-bc84-b889fc50553c";
        public const string Name = @"BACKUP_CATEGORY_MAIL"; // custom resolved from curr_locale.
        public const string Tag = "Mail";
    }

    public sealed class Movies {
        public Movies() {
        }

        public const string ID = "631e23d7-b381-44d5-8201-4204fe508cf3";
        public const string Name = @"BACKUP_CATEGORY_MOVIES"; // custom resolved from curr_locale.
        public const string Tag = "Movies";
    }

    public sealed class Music {
        public Music() {
        }

        public const string ID = "891fd160-92b3-4c13-bcdb-6688053906ff";
        public const string Name = @"BACKUP_CATEGORY_MUSIC"; // custom resolved from curr_locale.
        public const string Tag = "Music";
    }

    public sealed class Other {
        public Other() {
        }

        public const string ID = "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6";
        public const string Name = @"BACKUP_CATEGORY_OTHER"; // custom resolved from curr_locale.
        public const string Tag = "Other";
    }
}
#endregion
