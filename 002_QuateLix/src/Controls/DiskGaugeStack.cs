#region Using Directives
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

using WDDM;
#endregion //Using Directives

namespace QuateLix.Controls
{
    /// <summary>
    /// One drive as the pages show it: a radio button that selects it within its group, the
    /// drive's button (which opens the drive's menu), its disk gauge, and a choice of its
    /// partitions.
    /// </summary>
    public class DiskGaugeStack : Control
    {
        #region Delegates
        public delegate void ViewCloudChangedHandler(DependencyObject d, DependencyPropertyChangedEventArgs e);
        #endregion //Delegates

        #region Dependency Properties
        public static readonly DependencyProperty DriveProperty = DependencyProperty.Register("Drive", typeof(WdDrive), typeof(DiskGaugeStack), new FrameworkPropertyMetadata(null, OnDriveChanged));
        public static readonly DependencyProperty SelectedPartitionProperty = DependencyProperty.Register("SelectedPartition", typeof(PartitionInfo), typeof(DiskGaugeStack), new FrameworkPropertyMetadata(null, OnSelectedPartitionChanged));
        public static readonly DependencyProperty GroupNameProperty = DependencyProperty.Register("GroupName", typeof(string), typeof(DiskGaugeStack), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty GaugeVisibilityProperty = DependencyProperty.Register("GaugeVisibility", typeof(Visibility), typeof(DiskGaugeStack), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty PartitionVisibilityProperty = DependencyProperty.Register("PartitionVisibility", typeof(Visibility), typeof(DiskGaugeStack), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty RemainingLicensesProperty = DependencyProperty.Register("RemainingLicenses", typeof(string), typeof(DiskGaugeStack));

        /// <summary>
        /// Which source the stack views: 0 the computer's drive, otherwise a cloud source.
        /// Registered under the name "ViewCloudProperty", the name OnViewCloudChanged handlers test.
        /// </summary>
        public static readonly DependencyProperty ViewCloudProperty = DependencyProperty.Register("ViewCloudProperty", typeof(int), typeof(DiskGaugeStack), new FrameworkPropertyMetadata(0, OnViewCloudPropertyChanged));
        #endregion //Dependency Properties

        #region Constructor
        static DiskGaugeStack()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DiskGaugeStack), new FrameworkPropertyMetadata(typeof(DiskGaugeStack)));
        }

        public DiskGaugeStack()
        {
            // The gauge and the button exist from the start: pages fill the gauge and give the
            // button its menu before the template is applied. The template only places them.
            Gauge = new DiskGauge();
            Button = new Button();
            Button.SetBinding(ContentControl.ContentProperty, new Binding("Drive.FriendlyName") { Source = this });
            Button.Click += OnButtonClick;
        }
        #endregion //Constructor

        #region Properties
        // Worker tasks read Drive and SelectedPartition. The change callbacks keep them in these
        // fields, which the getters return, so a read needs neither the UI thread nor the dispatcher.
        private WdDrive _drive;
        private PartitionInfo _selectedPartition;

        public WdDrive Drive
        {
            get { return _drive; }
            set { SetValue(DriveProperty, value); }
        }

        public PartitionInfo SelectedPartition
        {
            get { return _selectedPartition; }
            set { SetValue(SelectedPartitionProperty, value); }
        }

        /// <summary>
        /// Set by the pages once they have chosen the partition to show.
        /// </summary>
        public bool PartitionsSet { get; set; }

        public DiskGauge Gauge { get; private set; }

        public Button Button { get; private set; }

        public string GroupName
        {
            get { return (string)GetValue(GroupNameProperty); }
            set { SetValue(GroupNameProperty, value); }
        }

        public Visibility GaugeVisibility
        {
            get { return (Visibility)GetValue(GaugeVisibilityProperty); }
            set { SetValue(GaugeVisibilityProperty, value); }
        }

        public Visibility PartitionVisibility
        {
            get { return (Visibility)GetValue(PartitionVisibilityProperty); }
            set { SetValue(PartitionVisibilityProperty, value); }
        }

        public string RemainingLicenses
        {
            get { return (string)GetValue(RemainingLicensesProperty); }
            set { SetValue(RemainingLicensesProperty, value); }
        }

        public int ViewCloud
        {
            get { return (int)GetValue(ViewCloudProperty); }
            set { SetValue(ViewCloudProperty, value); }
        }
        #endregion //Properties

        #region Events
        /// <summary>
        /// Raised when SelectedPartition changes.
        /// </summary>
        public event EventHandler SelectionChanged;

        public event ViewCloudChangedHandler OnViewCloudChanged;

        /// <summary>
        /// The stack's radio button was checked or unchecked; the sender is the stack.
        /// </summary>
        public event RoutedEventHandler Checked
        {
            add { AddHandler(ToggleButton.CheckedEvent, value); }
            remove { RemoveHandler(ToggleButton.CheckedEvent, value); }
        }

        public event RoutedEventHandler Unchecked
        {
            add { AddHandler(ToggleButton.UncheckedEvent, value); }
            remove { RemoveHandler(ToggleButton.UncheckedEvent, value); }
        }
        #endregion //Events

        #region Methods
        /// <summary>
        /// Adds a partition with this label and path to the drive, keeping its partitions sorted.
        /// </summary>
        public void AddPartition(string label, string uri)
        {
            PartitionInfo partition = new PartitionInfo();
            partition.Label = label;
            partition.Volume = uri;
            int position = Drive.Partitions.BinarySearch(partition);
            if (position < 0)
            {
                Drive.Partitions.Insert(~position, partition);
                Drive.OnPropertyChanged("Partitions");
            }
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            if (Button.ContextMenu != null)
            {
                Button.ContextMenu.PlacementTarget = Button;
                Button.ContextMenu.IsOpen = true;
            }
        }

        private static void OnDriveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DiskGaugeStack)d)._drive = (WdDrive)e.NewValue;
        }

        /// <summary>
        /// The chosen partition becomes the drive's mount point (a NAS's share first), which opens
        /// the drive's session.
        /// </summary>
        private static void OnSelectedPartitionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGaugeStack stack = (DiskGaugeStack)d;
            PartitionInfo partition = stack._selectedPartition = (PartitionInfo)e.NewValue;
            if (partition != null && stack._drive != null)
            {
                if (stack._drive.IsNAS)
                {
                    stack._drive.Share = partition.Name;
                }
                stack._drive.MountPointWin32 = partition.URI;
            }
            EventHandler handler = stack.SelectionChanged;
            if (handler != null)
            {
                handler(stack, EventArgs.Empty);
            }
        }

        private static void OnViewCloudPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGaugeStack stack = (DiskGaugeStack)d;
            ViewCloudChangedHandler handler = stack.OnViewCloudChanged;
            if (handler != null)
            {
                handler(d, e);
            }
        }
        #endregion //Methods
    }
}
