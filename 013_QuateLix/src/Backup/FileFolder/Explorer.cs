/*
 * Shows a source location as a folder tree and a file list with checkboxes, and turns each
 * checkbox change into a backup include rule. Explorer opens a session for the Source path, tags
 * the session with itself, and fills the tree root and the file list. The three converters then
 * look up each item's type name, icon and included state; the last one finds the owning Explorer
 * through the session's Tag and queries its Rules. Checking a box writes a rule through Rules for
 * the current Destination and refreshes the views so the converters run again. Clicking a column
 * header sorts the file list and marks that header with an arrow adorner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Runtime.InteropServices;

using ValteFen;
using ValteFen.Factories;
using ValteFen.Functions;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using System.IO;

namespace QuateLix.Backup.FileFolder
{
    /// <summary>
    /// Returns the shell's type name for an item, falling back to the registry, and an empty string
    /// when neither gives one or anything throws.
    /// </summary>
    [ValueConversion(typeof(IItem), typeof(string))]
    public class ItemToFileTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            string ret = string.Empty;

            try
            {
                IItem item = value as IItem;
                if (null != item)
                {
                    WinApi.SHFILEINFO shFileInfo = new WinApi.SHFILEINFO();
                    // A nonzero return means the shell filled szTypeName for the item's path.
                    if (IntPtr.Zero != WinApi.SHGetFileInfo(MIVIRIO.VolumeInfo.PathAsDriveLetter(item.FullName),
                        0, ref shFileInfo, (uint)Marshal.SizeOf(shFileInfo), WinApi.SHGFI.SHGFI_TYPENAME))
                    {
                        return shFileInfo.szTypeName;
                    }

                    // The registry fallback has two steps: the extension's default value under
                    // HKEY_CLASSES_ROOT names a class key, and that key's own default value is
                    // returned. A missing key makes OpenSubKey return null, and the exception that
                    // follows lands in the catch.
                    ret = MIVIRIO.Path.GetExtension(item.Name).ToLower();
                    if (!string.IsNullOrEmpty(ret))
                    {
                        using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(ret))
                        {
                            ret = System.Convert.ToString(rk.GetValue(null));
                        }
                    }
                    if (!string.IsNullOrEmpty(ret))
                    {
                        using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(ret))
                        {
                            return System.Convert.ToString(rk.GetValue(null));
                        }
                    }
                }
            }
            catch { }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Produces a 16x16 icon for an item: first the shell icon, then for files the icon named in
    /// the registry, and finally a bundled folder or document image. The document image is also
    /// used when the value is not an item.
    /// </summary>
    [ValueConversion(typeof(IItem), typeof(ImageSource))]
    public class ItemToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            ImageSource img = null;
            try
            {
                IItem item = value as IItem;
                if (null != item)
                {
                    WinApi.SHFILEINFO shFileInfo = new WinApi.SHFILEINFO();
                    if (IntPtr.Zero != WinApi.SHGetFileInfo(MIVIRIO.VolumeInfo.PathAsDriveLetter(item.FullName),
                        0, ref shFileInfo, (uint)Marshal.SizeOf(shFileInfo), WinApi.SHGFI.SHGFI_ICON))
                    {
                        try
                        {
                            // Icon.FromHandle does not own the handle, so the finally block
                            // destroys it even when the conversion throws.
                            using (System.Drawing.Icon ico = System.Drawing.Icon.FromHandle(shFileInfo.hIcon))
                            {
                                img = Imaging.CreateBitmapSourceFromHIcon(ico.Handle,
                                    new Int32Rect(0, 0, ico.Width, ico.Height),
                                    BitmapSizeOptions.FromWidthAndHeight(16, 16));
                            }
                            return img;
                        }
                        finally
                        {
                            WinApi.DestroyIcon(shFileInfo.hIcon);
                        }
                    }
                    
                    if (item is IFile)
                    {
                        // Follows the extension to its class key, then to that key's DefaultIcon
                        // subkey, whose default value has the form path,index.
                        string ico = MIVIRIO.Path.GetExtension(item.Name).ToLower();
                        if (!string.IsNullOrEmpty(ico))
                        {
                            using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(ico))
                            {
                                ico = System.Convert.ToString(rk.GetValue((string)null));
                            }
                        }
                        if (!string.IsNullOrEmpty(ico))
                        {
                            ico += "\\DefaultIcon";
                            using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(ico))
                            {
                                ico = System.Convert.ToString(rk.GetValue((string)null));
                            }
                        }
                        if (!string.IsNullOrEmpty(ico))
                        {
                            // Splits on commas, so a value ending in ",3" extracts icon 3 from the
                            // path; a missing or non-numeric index falls back to 0.
                            string[] pair = ico.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            int iicon = 0;
                            if ((pair.Length > 1) && !int.TryParse(pair[1], out iicon))
                            {
                                iicon = 0;
                            }
                            if (pair.Length > 0)
                            {
                                IntPtr big;
                              
                                big = WinApi.ExtractIcon(IntPtr.Zero, pair[0], iicon);
                                try
                                {
                                    using (System.Drawing.Icon liicon = System.Drawing.Icon.FromHandle(big))
                                    {
                                        img = Imaging.CreateBitmapSourceFromHIcon(liicon.Handle,
                                            new Int32Rect(0, 0, liicon.Width, liicon.Height),
                                            BitmapSizeOptions.FromWidthAndHeight(16, 16));
                                    }
                                }
                                finally { WinApi.DestroyIcon(big); }
                            }
                        }
                    }
                }
                // Reached when the shell and registry gave nothing, including folders whose shell
                // lookup failed and values that are not items.
                if (null == img)
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();

                    if (item is ValteFen.Functions.IFolder)
                    {
                        bi.UriSource = new Uri("pack://application:,,,/QuateLix;component/Resources/DirectoryIcon_folder.png");
                    }
                    else
                    {
                        bi.UriSource = new Uri("pack://application:,,,/QuateLix;component/Resources/Document_icon.png");
                    }
                    bi.EndInit();

                    img = bi as ImageSource;
                }
            }
            catch { }

            // Null only if an exception was thrown before an image was assigned.
            return img;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Gives a checkbox state for an item from the backup rules. It returns null when the value is
    /// neither an item nor a Folder wrapper, or when the session is not tagged with an Explorer.
    /// </summary>
    [ValueConversion(typeof(IItem), typeof(Boolean))]
    public class ItemToCheckedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            bool? ret = null;
            IItem item = value as IItem;
            if (null == item)
            {
                Folder folder = value as Folder;
                if (null != folder)
                {
                    item = folder.FolderImpl;
                }
            }
            if (null != item)
            {
                // The Explorer stored itself in Session.Tag when it opened the session; that is
                // how this converter reaches its Rules and Destination.
                Explorer owner = item.Session.Tag as Explorer;
                if (null != owner)
                {
                    // A folder is queried by its TransportPath, or its FullName when that is
                    // empty, with an empty name. A file is queried by its parent's path chosen the
                    // same way, plus the file name, with an empty path when there is no parent.
                    // OnCheckedChanged builds the same arguments, so a rule written there is the
                    // one queried here.
                    ret = owner.Rules.IsFileFolderIncluded(Environment.UserName,
                        (item is IFolder) ? (string.IsNullOrEmpty(item.TransportPath) ? item.FullName : item.TransportPath) : ((null == item.Parent) ? string.Empty : (string.IsNullOrEmpty(((IItem)item.Parent).TransportPath) ? ((IItem)item.Parent).FullName : ((IItem)item.Parent).TransportPath)),
                        (item is IFile) ? item.Name : string.Empty,
                        item.Attributes, owner.Destination, false);
                }
            }

            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public partial class Explorer : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copied to a local so that an unsubscribe between the check and the call cannot leave
            // a null delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public Explorer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set only by the Source setter, so it is null until a source is assigned.
        /// </summary>
        public ISession Session
        {
            get;
            private set;
        }

        /// <summary>
        /// A folder selection lists that folder's files, and any other non-null selection lists the
        /// root folder's files. A null selection leaves the list as it is.
        /// </summary>
        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            IFolder folder = e.NewValue as IFolder;
            if (null != folder)
            {
                this.PART_Files.ItemsSource = this.GetFiles(folder);
            }
            else if (null != e.NewValue)
            {
                this.PART_Files.ItemsSource = this.GetFiles(this.Session.Folder);
            }
        }

        /// <summary>
        /// Builds a new list of the folder's files that are not blacklisted; the view keeps this
        /// snapshot until the next call.
        /// </summary>
        private List<IItem> GetFiles(IFolder folder)
        {
            List<IItem> ret = new List<IItem>();
            foreach (IItem item in folder.Items(FilterBy.Files))
            {
                if (!item.IsBlacklisted)
                {
                    ret.Add(item);
                }
            }
            return ret;
        }

        public void Refresh()
        {
            try
            {
                // Selection events are detached while the root header is replaced and the views
                // refreshed, so those changes do not reload the file list. The finally block
                // reattaches the handler once, even after an error, such as when no session exists
                // yet.
                this.PART_Folders.SelectedItemChanged -= this.OnSelectedItemChanged;
                this.PART_Folder.Header = new Folder(this.Session.Folder);
                this.PART_Files.Items.Refresh();
                this.PART_Folder.Items.Refresh();
            }
            catch { }
            finally
            {
                this.PART_Folders.SelectedItemChanged += this.OnSelectedItemChanged;
            }
        }

        /// <summary>
        /// Rules must be assigned before items are shown or checked, because the checked converter
        /// and OnCheckedChanged both call it without a null check.
        /// </summary>
        public RulesEngineProxy Rules
        {
            get;
            set;
        }
        
        public string Source
        {
            get
            {
                if (null == this.Session)
                {
                    return string.Empty;
                }
                return this.Session.BasePath;
            }
            set
            {
                // string.Compare is case-sensitive here, so a path that differs only in case opens
                // a new session, while an equal path only refreshes.
                if (string.Compare(this.Source, value) != 0)
                {
                    /* new session */
                    this.Session = SessionFactory.GetSession(value, App.ConfigPath);
                    // Tagging the session lets ItemToCheckedConverter find this control from any
                    // item.
                    this.Session.Tag = this;

                    /* assign the root folder to the tree */
                    this.PART_Folder.Header = new Folder(this.Session.Folder);
                    // The root folder becomes the tree header and its subfolders its children;
                    // then the root is selected and its files are listed.
                    this.PART_Folder.ItemsSource = Folder.GetFolders(this.Session.Folder);
                    
                    this.PART_Folder.IsSelected = true;
                    this.PART_Files.ItemsSource = this.GetFiles(this.Session.Folder);
                }
                else
                {
                    this.Refresh();
                }
            }
        }

        /// <summary>
        /// Passed to both the rule query and the rule update, so reads and writes target the same
        /// destination.
        /// </summary>
        public string Destination
        {
            get;
            set;
        }

        /// <summary>
        /// The CheckBox's Tag holds the last state written to the rules, so an event whose
        /// IsChecked equals it does nothing. For example, Tag true with IsChecked true is ignored,
        /// while a null Tag with IsChecked true goes on to write a rule.
        /// </summary>
        private void OnCheckedChanged(object sender, RoutedEventArgs e)
        {
            CheckBox item = sender as CheckBox;
            bool? cache = item.Tag as bool?;
            if (cache != item.IsChecked)
            {
                IItem target = item.DataContext as IItem;
                if (null == target)
                {
                    Folder folder = item.DataContext as Folder;
                    if (null != folder)
                    {
                        target = folder.FolderImpl;
                    }
                }
                if (null != target)
                {
                    // Uses the same path and name arguments as ItemToCheckedConverter; an
                    // indeterminate IsChecked is written as false.
                    this.Rules.SetFileFolderRule(Environment.UserName,
                        (target is IFolder) ? (string.IsNullOrEmpty(target.TransportPath) ? target.FullName : target.TransportPath) : ((null == target.Parent) ? string.Empty : (string.IsNullOrEmpty(((IItem)target.Parent).TransportPath) ? ((IItem)target.Parent).FullName : ((IItem)target.Parent).TransportPath)),
                        (target is IFile) ? target.Name : string.Empty,
                        this.Destination,
                        item.IsChecked.HasValue ? item.IsChecked.Value : false, true);
                    // Records the state just written, so a later event carrying the same state is
                    // ignored.
                    item.Tag = item.IsChecked;
                    // Listeners are told the rules changed, then the views refresh so bound
                    // checkboxes are read again from the rules.
                    this.OnPropertyChanged("BackupRules");
                    this.Refresh();
                }
            }
        }

        #region public class SortAdorner
        /// <summary>
        /// Draws a small sort arrow inside a column header, pointing up for ascending and down for
        /// descending.
        /// </summary>
        public class SortAdorner : Adorner
        {
            private static readonly Geometry _DescGeometry = Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");
            private static readonly Geometry _AscGeometry = Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");

            public SortAdorner(UIElement element, ListSortDirection dir)
                : base(element)
            {
                this.Direction = dir;
            }

            public ListSortDirection Direction { get; private set; }

            protected override void OnRender(DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);
                // Headers narrower than 20 get no arrow. Otherwise the 10x5 triangle sits 15 from
                // the right edge, centred vertically; for example, a 100x25 header places it at
                // (85, 10).
                if (this.AdornedElement.RenderSize.Width < 20)
                {
                    return;
                }

                drawingContext.PushTransform(new TranslateTransform(this.AdornedElement.RenderSize.Width - 15,
                    (this.AdornedElement.RenderSize.Height - 5) / 2));
                drawingContext.DrawGeometry(Brushes.Black, null, this.Direction == ListSortDirection.Ascending ?
                    _AscGeometry : _DescGeometry);
                drawingContext.Pop();
            }
        }
        #endregion

        /// <summary>
        /// The sorted header and its adorner are kept so the next click can remove the old arrow.
        /// </summary>
        private GridViewColumnHeader _CurSortCol = null;
        private SortAdorner _CurAdorner = null;
        private void SortClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            if (null != this._CurSortCol)
            {
                // Only one sort is active at a time, so the previous arrow and all sort
                // descriptions are removed first.
                AdornerLayer.GetAdornerLayer(this._CurSortCol).Remove(this._CurAdorner);
                this.PART_Files.Items.SortDescriptions.Clear();
            }
            ListSortDirection dir = ListSortDirection.Ascending;
            // The header's Tag is the property name to sort on.
            string sortBy = column.Tag as string;
            // Clicking the sorted column while it is ascending switches it to descending; any
            // other click, including one on a descending column, sorts ascending.
            if (_CurSortCol == column && _CurAdorner.Direction == dir)
            {
                dir = ListSortDirection.Descending;
            }

            _CurSortCol = column;
            _CurAdorner = new SortAdorner(_CurSortCol, dir);
            AdornerLayer.GetAdornerLayer(_CurSortCol).Add(_CurAdorner);
            this.PART_Files.Items.SortDescriptions.Add(new SortDescription(sortBy, dir));
        }
    }
}
