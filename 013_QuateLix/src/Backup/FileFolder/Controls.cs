/*
 * Folder, Schedule and ScheduleStatus serve the backup screens. Folder wraps another IFolder and
 * forwards most members to it. It adds a trimmed Name, a shell display name in Alias, a lazily
 * built list of non-blacklisted child folders in ItemSource, and Expanded/Selected flags kept only
 * on the wrapper. Schedule holds one backup schedule: its constructor asks the backup rules and
 * the backup manager for stored values and derives the hourly, daily, weekly and monthly flags
 * from them, and its string properties translate between localized labels and the bit-coded Days,
 * Weeks and day-of-week fields. ScheduleStatus is a dialog whose button handler reports a true
 * DialogResult.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

using QuateLix.Backup.FileFolder;
using QuateLix.Extensions;

using WDBackupService;

using ValteFen.Functions;
using IItem = ValteFen.Functions.IItem;

using LormeVia;
#endregion

#region

namespace QuateLix.Backup.FileFolder {
    /// <summary>
    /// Decorator over an IFolder: FolderImpl is assigned only in the constructor, with no null
    /// check, and every forwarded member reads or writes through it, so setters called here change
    /// the wrapped folder.
    /// </summary>
    public class Folder : IFolder, IDisposable {
        public Folder( IFolder folder ) {
            FolderImpl = folder;
        }

        public IFolder FolderImpl {
            get;
            private set;
        }

        #region IFolder Members

        public bool IsBlacklisted {
            get {
                return FolderImpl.IsBlacklisted;
            }
        }

        public void Create( IFolder reference ) {
            FolderImpl.Create( reference );
        }

        public void Delete( bool recursive ) {
            FolderImpl.Delete( recursive );
        }

        public IFile File( string name ) {
            return FolderImpl.File( name );
        }

        /// <summary>
        /// Implemented explicitly because C# does not let a member share its enclosing type's name;
        /// callers reach it only through an IFolder reference, and it returns the wrapped folder's
        /// child without wrapping it in a Folder.
        /// </summary>
        IFolder IFolder.Folder( string name ) {
            return FolderImpl.Folder( name );
        }

        /// <summary>
        /// Asks folder for its items with FilterBy.Folder and the "*" pattern, drops any whose
        /// IsBlacklisted is true, and wraps each remaining one in a new Folder; a folder with no
        /// such children yields an empty list, not null.
        /// </summary>
        public static List<Folder> GetFolders( IFolder folder ) {
            var srcObj = new List<Folder>();
            foreach ( IFolder item in folder.Items( FilterBy.Folder , "*" ) ) {
                if ( !item.IsBlacklisted ) {
                    srcObj.Add( new Folder( item ) );
                }
            }
            return srcObj;
        }

        /// <summary>
        /// Built on first read and cached in _source; later reads return the same list, so folders
        /// added or removed afterwards do not appear until a new Folder is made over the same
        /// IFolder.
        /// </summary>
        public List<Folder> ItemSource {
            get {
                if ( null == _source ) {
                    _source = GetFolders( this );
                }
                return _source;
            }
        }

        public IItems<IItem> Items( FilterBy by , string find ) {
            return FolderImpl.Items( by , find );
        }

        public System.Threading.Tasks.Task<IItems<IItem>> ItemsAsync( System.Threading.CancellationToken cancellationToken , FilterBy by , string find ) {
            return FolderImpl.ItemsAsync( cancellationToken , by , find );
        }

        public byte[] AccessControl {
            get {
                return FolderImpl.AccessControl;
            }
            set {
                FolderImpl.AccessControl = value;
            }
        }

        public ItemAttributes Attributes {
            get {
                return FolderImpl.Attributes;
            }
            set {
                FolderImpl.Attributes = value;
            }
        }

        public UInt64 Size {
            get {
                return FolderImpl.Size;
            }
            set {
                FolderImpl.Size = value;
            }
        }

        public DateTime CreationTimeUTC {
            get {
                return FolderImpl.CreationTimeUTC;
            }
            set {
                FolderImpl.CreationTimeUTC = value;
            }
        }

        public bool Exists {
            get {
                return FolderImpl.Exists;
            }
        }

        public DateTime LastAccessTimeUTC {
            get {
                return FolderImpl.LastAccessTimeUTC;
            }
            set {
                FolderImpl.LastAccessTimeUTC = value;
            }
        }

        public DateTime LastWriteTimeUTC {
            get {
                return FolderImpl.LastWriteTimeUTC;
            }
            set {
                FolderImpl.LastWriteTimeUTC = value;
            }
        }

        public void Move( string path , bool overwrite ) {
            FolderImpl.Move( path , overwrite );
        }

        public string TransportPath {
            get {
                return FolderImpl.TransportPath;
            }
        }

        public string FullName {
            get {
                return FolderImpl.FullName;
            }
        }

        /// <summary>
        /// Trailing backslashes and slashes are trimmed, so a root such as "C:\" gives "C:";
        /// FullName is left exactly as the wrapped folder returns it.
        /// </summary>
        public string Name {
            get {
                return FolderImpl.Name.TrimEnd( '\\' , '/' );
            }
        }

        public string Alias {
            get {
                // Computed on first read and cached in _alias: it starts as Name, then is replaced
                // by the shell's display name for the path produced by
                // MIVIRIO.VolumeInfo.PathAsDriveLetter. Because the cache test is IsNullOrEmpty,
                // an empty result is computed again on the next read.
                if ( string.IsNullOrEmpty( _alias ) ) {
                    _alias = Name;
                    var shinfo = new WinApi.SHFILEINFO();
                    // SHGetFileInfo returns zero when it fails, in which case the trimmed Name
                    // stays as the alias.
                    if ( IntPtr.Zero != WinApi.SHGetFileInfo( MIVIRIO.VolumeInfo.PathAsDriveLetter( FolderImpl.FullName ) , 0 , ref shinfo , ( uint ) Marshal.SizeOf( shinfo ) , SHGFI_DISPLAYNAME ) ) {
                        _alias = shinfo.szDisplayName;
                    }
                }
                return _alias;
            }
        }

        /// <summary>
        /// Read from the wrapped folder's session rather than from the folder, so it describes the
        /// session, not this particular folder.
        /// </summary>
        public string FriendlyName {
            get {
                return FolderImpl.Session.FriendlyName;
            }
        }

        public IFolder Parent {
            get {
                return FolderImpl.Parent;
            }
        }

        public IFolder Root {
            get {
                return FolderImpl.Root;
            }
        }

        public ValteFen.Factories.ISession Session {
            get {
                return FolderImpl.Session;
            }
        }
        #endregion

        #region IEquatable<IItem> Members
        /// <summary>
        /// Equality is left entirely to the wrapped folder, with other passed as is, so comparing
        /// against another Folder wrapper depends on how the wrapped type treats it.
        /// </summary>
        public bool Equals( IItem other ) {
            return FolderImpl.Equals( other );
        }
        #endregion
        #region IDisposable Members
        /// <summary>
        /// Disposes the wrapped folder through its IDisposable; the child wrappers cached in
        /// _source are not disposed here.
        /// </summary>
        void IDisposable.Dispose() {
            ( FolderImpl as IDisposable ).Dispose();
        }
        #endregion

        #region Variables
        /// <summary>
        /// Win32 flag that asks SHGetFileInfo to fill szDisplayName.
        /// </summary>
        private const uint SHGFI_DISPLAYNAME = 0x200;

        private List<Folder> _source;
        /// <summary>
        /// Cache behind Alias; it is protected, so a derived class can preset it, and any non-empty
        /// value skips the shell lookup.
        /// </summary>
        protected string _alias;

        /// <summary>
        /// Expanded and Selected are held only on this wrapper and are not forwarded to FolderImpl;
        /// a new Folder over the same IFolder starts with both false.
        /// </summary>
        public bool Expanded { get; set; }

        public bool Selected { get; set; }
        #endregion
    }
}
#endregion

#region

namespace QuateLix.Backup {
    /// <summary>
    /// Value object for one schedule. Interval, Hour, Minute, Days and Weeks mirror the backup
    /// manager's values. The Is... flags are derived in the constructor but are plain settable
    /// fields afterwards, so nothing keeps them in line with Interval, Days or Weeks when those
    /// change later.
    /// </summary>
    public class Schedule : IEquatable<Schedule> {
        /// <summary>
        /// Copies every field, using properties where they are settable and fields for _dow and the
        /// four flags; AllowContinuousBackup is copied too, although Equals ignores it.
        /// </summary>
        public Schedule( Schedule src ) {
            Scheduled = src.Scheduled;
            Interval = src.Interval;
            Hour = src.Hour;
            Minute = src.Minute;
            Days = src.Days;
            Weeks = src.Weeks;
            _dow = src._dow;
            _isHourly = src._isHourly;
            _isDaily = src._isDaily;
            _isWeekly = src._isWeekly;
            _isMonthly = src._isMonthly;
            AllowContinuousBackup = src.AllowContinuousBackup;
        }

        /// <summary>
        /// Starts from an unscheduled, all-zero schedule, then fills it in two steps, each in its
        /// own try so that a failure in one does not stop the other. First the rules engine decides
        /// Scheduled and the drives decide AllowContinuousBackup, then the backup manager supplies
        /// the times. Errors are only written to the console; the outer catch sees only exceptions
        /// raised inside the inner catch blocks.
        /// </summary>
        public Schedule( WDDM.WdDrive destDrive , WDDM.WdDrive sourceDrive , string sourcePartition , bool bCategoryBackup ) {
            Scheduled = false;
            Interval = 0;
            Hour = 0;
            Minute = 0;
            Days = 0;
            Weeks = 0;
            _dow = 0;
            _isHourly = false;
            _isDaily = false;
            _isWeekly = false;
            _isMonthly = false;
            try {
                try {
                    // Inputs the "IsScheduledByUser" rule receives: the current Windows user name,
                    // the source partition, the destination mount point and the category flag.
                    WDCollections.WDDictionary parameters = new WDCollections.WDDictionary();
                    parameters.Add( "User" , Environment.UserName );
                    parameters.Add( "Source" , sourcePartition );
                    parameters.Add( "Destination" , destDrive.MountPointRules );
                    parameters.Add( "Category Backup" , bCategoryBackup );

                    IBackupRules rules = new BackupRules();
                    Scheduled = WorkflowResult.Enabled == rules.ExecuteRule( "IsScheduledByUser" , parameters );
                    AllowContinuousBackup = destDrive.AllowContinuousBackup() && sourceDrive.AllowContinuousBackup();
                    // When either drive refuses continuous backup, the schedule is forced on
                    // whatever the rule said; for example, rule not Enabled, destination allows
                    // and source refuses gives Scheduled = true.
                    if ( !AllowContinuousBackup ) {
                        Scheduled = true;
                    }
                } catch ( Exception e ) {
                    Console.WriteLine( e.ToString() );
                }
                try {
                    IWDBackupManager2 bkupMgr = new WDBackupManager();
                    // The out parameters write straight into the backing fields, so the property
                    // setters are bypassed.
                    bkupMgr.GetSchedule( sourceDrive.MountPointRules , destDrive.MountPointRules , out _interval , out _hour , out _minute , out _days , out _weeks );

                    // The flags are worked out from the raw values before Weeks and _dow are
                    // clamped below. Interval 60 is hourly; with Interval 0, Days and Weeks both 0
                    // is daily, Days set and Weeks 0 is weekly, and both set is monthly. Any other
                    // Interval, or Interval 0 with Days 0 and Weeks non-zero, sets none of the
                    // four.
                    _isHourly = ( 60 == Interval );
                    _isDaily = ( 0 == Interval && 0 == Days && 0 == Weeks );
                    _isWeekly = ( 0 == Interval && 0 != Days && 0 == Weeks );
                    _isMonthly = ( 0 == Interval && 0 != Days && 0 != Weeks );
                    // Weeks and _dow are raised to at least 1, and the short casts turn any value
                    // above 32767 negative, so it also becomes 1. Example: Weeks 0 and Days 0x14
                    // give Weeks 1 and _dow 0x14, which MonthlyDay maps to no single day and so
                    // shows as Sunday.
                    _weeks = ( ushort ) ( Math.Max( ( short ) _weeks , ( short ) 1 ) );
                    _dow = ( ushort ) ( Math.Max( ( short ) Days , ( short ) 1 ) );
                } catch ( Exception ex ) {
                    Weeks = 1;
                    _dow = 2;
                    _isWeekly = true;
                    Hour = 12;
                    Days = 0x7f;
                    Console.WriteLine( ex.ToString() );
                }
            } catch ( Exception ex2 ) {
                Console.WriteLine( ex2.ToString() );
            }
        }

        #region IEquatable<Schedule> Members
        /// <summary>
        /// Returns false for null and otherwise compares every schedule field and derived flag;
        /// AllowContinuousBackup is not compared, so two schedules that differ only there are
        /// equal.
        /// </summary>
        public bool Equals( Schedule other ) {
            if ( null == other ) {
                return false;
            }
            return Scheduled == other.Scheduled
                && _isHourly == other._isHourly
                && _isDaily == other._isDaily
                && _isWeekly == other._isWeekly
                && _isMonthly == other._isMonthly
                && _interval == other._interval
                && _hour == other._hour
                && _minute == other._minute
                && _days == other._days
                && _weeks == other._weeks
                && _dow == other._dow;
        }
        #endregion

        #region Public
        public bool Scheduled {
            get;
            set;
        }

        /// <summary>
        /// Minutes between runs as read from the backup manager; 60 is the only value the
        /// constructor treats as hourly.
        /// </summary>
        public ushort Interval {
            get {
                return _interval;
            }
            set {
                _interval = value;
            }
        }

        public ushort Hour {
            get {
                return _hour;
            }
            set {
                _hour = value;
            }
        }

        public ushort Minute {
            get {
                return _minute;
            }
            set {
                _minute = value;
            }
        }

        public ushort Days {
            get {
                return _days;
            }
            set {
                _days = value;
            }
        }

        /// <summary>
        /// Week-of-month code read by MonthlyDOW; the constructor raises it to at least 1 after a
        /// successful read from the manager.
        /// </summary>
        public ushort Weeks {
            get {
                return _weeks;
            }
            set {
                _weeks = value;
            }
        }

        /// <summary>
        /// Day code read by MonthlyDay. It is kept apart from Days, although a successful
        /// constructor run copies Days into it.
        /// </summary>
        public ushort DOW {
            get {
                return _dow;
            }
            set {
                _dow = value;
            }
        }

        // Whether CB is allowed by the source and destination USBs
        public bool AllowContinuousBackup {
            get;
            private set;
        }

        /// <summary>
        ///     AT <StartHour , StartMin>
        ///     The name is misleading, this is the scheduled START time.
        /// </summary>
        public string At {
            // Builds today's date at Hour:Minute and formats it with the short-time pattern "t" of
            // the LocaleMgr culture, so 14:05 shows as "2:05 PM" in en-US and "14:05" in de-DE. An
            // Hour above 23 or a Minute above 59 makes the DateTime constructor throw.
            get {
                var cultureInfo = new CultureInfo( LocaleMgr.Instance.CultureName , false );
                var info = cultureInfo.DateTimeFormat;
                var now = DateTime.Now;
                var scheduled = new DateTime( now.Year , now.Month , now.Day , Hour , Minute , 0 );
                return scheduled.ToString( "t" , info );
            }

            set {
                // DateTime.Parse throws on text it cannot read; only the hour and minute of the
                // parsed value are kept, and its date part is discarded.
                DateTime newScheduled = DateTime.Parse( value );
                Hour = ( ushort ) newScheduled.Hour;
                Minute = ( ushort ) newScheduled.Minute;
            }
        }
        #endregion

        #region Losts
        public bool IsHourly {
            get {
                return _isHourly;
            }
            set {
                _isHourly = value;
            }
        }

        public bool IsDaily {
            get {
                return _isDaily;
            }
            set {
                _isDaily = value;
            }
        }

        public bool IsWeekly {
            get {
                return _isWeekly;
            }
            set {
                _isWeekly = value;
            }
        }

        public bool IsMonthly {
            get {
                return _isMonthly;
            }
            set {
                _isMonthly = value;
            }
        }

        //Weekly Day of Week
        public bool SundayDOW {
            // Days is a weekday bit mask, from 0x01 Sunday and 0x02 Monday up to 0x40 Saturday.
            // Each getter tests its own bit; each setter ORs the bit in, or ANDs with a mask that
            // clears only that bit, leaving the other days as they were.
            get {
                return ( 0 != ( 0x01 & Days ) );
            }
            set {
                if ( value ) {
                    Days = ( ushort ) ( Days | 0x01 );
                } else {
                    // Example: Days 0x7f with Sunday cleared gives 0x7f & 0xFFFE = 0x7e.
                    Days &= 0xFFFE;
                }
            }
        }

        public bool MondayDOW {
            get {
                return ( 0 != ( 0x02 & Days ) );
            }
            set {
                if ( value ) {
                    Days = ( ushort ) ( Days | 0x02 );
                } else {
                    Days &= 0xFFFD;
                }
            }
        }

        public bool TuesdayDOW {
            get {
                return ( 0 != ( 0x04 & Days ) );
            }
            set {
                if ( value ) {
                    Days = ( ushort ) ( Days | 0x04 );
                } else {
                    Days &= 0xFFFB;
                }
            }
        }

        public bool WednesdayDOW {
            get {
                return ( 0 != ( 0x08 & Days ) );
            }
            set {
                if ( value ) {
                    Days = ( ushort ) ( Days | 0x08 );
                } else {
                    Days &= 0xFFF7;
                }
            }
        }

        public bool ThursdayDOW {
            get {
                return ( 0 != ( 0x10 & Days ) );
            }
            set {
                if ( value ) {
                    Days = ( ushort ) ( Days | 0x10 );
                } else {
                    Days &= 0xFFEF;
                }
            }
        }

        public bool FridayDOW {
            get {
                return ( 0 != ( 0x20 & Days ) );
            }
            set {
                if ( value ) {
                    Days = ( ushort ) ( Days | 0x20 );
                } else {
                    Days &= 0xFFDF;
                }
            }
        }

        public bool SaturdayDOW {
            get {
                return ( 0 != ( 0x40 & Days ) );
            }
            set {
                if ( value ) {
                    Days = ( ushort ) ( Days | 0x40 );
                } else {
                    Days &= 0xFFBF;
                }
            }
        }

        //Monthly Day of Week
        public string MonthlyDOW {
            get {
                // Weeks holds a single-bit code: 1 first, 2 second, 4 third, 8 fourth, 16 last.
                // Any other value, including a combination such as 3, shows the first-week label.
                switch ( Weeks ) {
                case 1:
                    return LocaleMgr.Instance.LookupString( "FIRST_lbl" );

                case 2:
                    return LocaleMgr.Instance.LookupString( "SECOND_lbl" );

                case 4:
                    return LocaleMgr.Instance.LookupString( "THIRD_lbl" );

                case 8:
                    return LocaleMgr.Instance.LookupString( "FORTH_lbl" );

                case 16:
                    return LocaleMgr.Instance.LookupString( "LAST_lbl" );
                }
                return LocaleMgr.Instance.LookupString( "FIRST_lbl" );
            }
            set {
                // Compares value case-insensitively with each localized label in turn; text that
                // matches none leaves Weeks unchanged.
                if ( 0 == string.Compare( LocaleMgr.Instance.LookupString( "FIRST_lbl" ) , value , true ) ) {
                    Weeks = 1;
                } else if ( 0 == string.Compare( LocaleMgr.Instance.LookupString( "SECOND_lbl" ) , value , true ) ) {
                    Weeks = 2;
                } else if ( 0 == string.Compare( LocaleMgr.Instance.LookupString( "THIRD_lbl" ) , value , true ) ) {
                    Weeks = 4;
                } else if ( 0 == string.Compare( LocaleMgr.Instance.LookupString( "FORTH_lbl" ) , value , true ) ) {
                    Weeks = 8;
                } else if ( 0 == string.Compare( LocaleMgr.Instance.LookupString( "LAST_lbl" ) , value , true ) ) {
                    Weeks = 16;
                }
            }
        }

        public string MonthlyDay {
            get {
                CultureInfo cultureInfo = new CultureInfo( LocaleMgr.Instance.CultureName , false );
                DateTimeFormatInfo info = cultureInfo.DateTimeFormat;
                // _dow uses the same bit order as Days, one bit per day from 1 for Sunday to 64
                // for Saturday, and a value with several bits or none falls back to Sunday. After
                // a successful constructor run _dow equals Days, so a multi-day weekly mask such
                // as 0x7f also reads as Sunday here.
                switch ( _dow ) {
                case 1:
                    return info.GetDayName( DayOfWeek.Sunday );

                case 2:
                    return info.GetDayName( DayOfWeek.Monday );

                case 4:
                    return info.GetDayName( DayOfWeek.Tuesday );

                case 8:
                    return info.GetDayName( DayOfWeek.Wednesday );

                case 16:
                    return info.GetDayName( DayOfWeek.Thursday );

                case 32:
                    return info.GetDayName( DayOfWeek.Friday );

                case 64:
                    return info.GetDayName( DayOfWeek.Saturday );
                }
                // This is the default.
                return info.GetDayName( DayOfWeek.Sunday );
            }
            set {
                CultureInfo cultureInfo = new CultureInfo( LocaleMgr.Instance.CultureName , false );
                DateTimeFormatInfo info = cultureInfo.DateTimeFormat;
                // Compares value case-insensitively with each localized day name; an unrecognized
                // name leaves _dow unchanged, and Days is never changed here.
                if ( 0 == string.Compare( info.GetDayName( DayOfWeek.Sunday ) , value , true ) ) {
                    _dow = 1;
                } else if ( 0 == string.Compare( info.GetDayName( DayOfWeek.Monday ) , value , true ) ) {
                    _dow = 2;
                } else if ( 0 == string.Compare( info.GetDayName( DayOfWeek.Tuesday ) , value , true ) ) {
                    _dow = 4;
                } else if ( 0 == string.Compare( info.GetDayName( DayOfWeek.Wednesday ) , value , true ) ) {
                    _dow = 8;
                } else if ( 0 == string.Compare( info.GetDayName( DayOfWeek.Thursday ) , value , true ) ) {
                    _dow = 16;
                } else if ( 0 == string.Compare( info.GetDayName( DayOfWeek.Friday ) , value , true ) ) {
                    _dow = 32;
                } else if ( 0 == string.Compare( info.GetDayName( DayOfWeek.Saturday ) , value , true ) ) {
                    _dow = 64;
                }
            }
        }
        #endregion

        #region Private
        private bool _isHourly;
        private bool _isDaily;
        private bool _isWeekly;
        private bool _isMonthly;
        private ushort _interval;
        private ushort _hour;
        private ushort _minute;
        private ushort _days;
        private ushort _weeks;
        private ushort _dow; // day of week the backup for monthly is scheduled for
        #endregion
    }
}
#endregion

#region

namespace QuateLix.Backup {
    /// <summary>
    ///     This class review the backup schedule and let the
    ///     user kickoff a backup right away when it needed.
    /// </summary>
    public partial class ScheduleStatus : QuateLix.Dialogs.DialogWindow {
        #region CTR
        public ScheduleStatus() {
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// Sets DialogResult to true to report that the backup-now action was chosen.
        /// </summary>
        private void OnBackupNow( object sender , RoutedEventArgs e ) {
            DialogResult = true;
        }
    }
}
#endregion
