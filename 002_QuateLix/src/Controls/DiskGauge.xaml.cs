/*
 * Shows a disk's total and free space, a stack of per-category content bars, and a status message
 * that replaces the bars when the disk is locked or has no partition. Dependency properties hold
 * the capacities and the two state flags. Each change callback raises a bubbling routed event,
 * then updates the labels, the visibility properties bound through INotifyPropertyChanged, or the
 * category items. Category items are registered through AddContent and afterwards addressed by
 * their CategoryID through the SetContent methods. Items added as managed are restyled by
 * ManageStack so that only the first and last visible bars get rounded outer corners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;

namespace QuateLix.Controls
{
    [TemplatePart(Name = "PART_TotalCapacity", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_TotalFree", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_Gauge", Type = typeof(ContentControl))]
    [TemplatePart(Name = "PART_Status", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_ContentStack", Type = typeof(DiskContentPanel))]
    public partial class DiskGauge : UserControl, INotifyPropertyChanged
    {
        #region PropertyChanged Handling

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Dependency Property Handling

        /// <summary>
        /// Assigned once in the static constructor; each property's metadata there decides which
        /// callback runs when it changes.
        /// </summary>
        public static DependencyProperty TotalCapacityProperty;
        public static DependencyProperty FreeCapacityProperty;

        public static DependencyProperty IsLockedProperty;
        public static DependencyProperty IsUnpartitionedProperty;

        public static DependencyProperty LockedTitleProperty;
        public static DependencyProperty LockedMessageProperty;

        public static readonly RoutedEvent FreeCapacityChangedEvent;
        public static readonly RoutedEvent TotalCapacityChangedEvent;

        public static readonly RoutedEvent IsLockedChangedEvent;
        public static readonly RoutedEvent IsUnpartitionedChangedEvent;

        /// <summary>
        /// Starts Collapsed to match the unlocked, partitioned state; the other two fields start at
        /// the enum default, which is Visible.
        /// </summary>
        protected Visibility _statusVisibility = Visibility.Collapsed;
        protected Visibility _totalsVisibility;
        protected Visibility _contentVisibility;

        /// <summary>
        /// Maps CategoryID to its content item and stays null until the first AddContent call,
        /// which is why every reader checks for null.
        /// </summary>
        Dictionary<string, DiskGaugeContent> _categoryToContent;

        /// <summary>
        /// Holds only items added with managed set to true, in insertion order; ManageStack styles
        /// these in that order.
        /// </summary>
        List<DiskGaugeContent> _managedContent;

        static DiskGauge()
        {
            // The events are registered before the properties so the static fields are set before
            // any change callback can raise them.
            FreeCapacityChangedEvent = EventManager.RegisterRoutedEvent("FreeCapacityChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<long>), typeof(DiskGauge));
            TotalCapacityChangedEvent = EventManager.RegisterRoutedEvent("TotalCapacityChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<long>), typeof(DiskGauge));

            IsLockedChangedEvent = EventManager.RegisterRoutedEvent("IsLockedChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<bool>), typeof(DiskGauge));
            IsUnpartitionedChangedEvent = EventManager.RegisterRoutedEvent("IsUnpartitionedChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<bool>), typeof(DiskGauge));

            // The default of Int64.MinValue makes the first real assignment, even zero, differ
            // from the default, so the callback and label update always run once; for example,
            // setting 500 reports old Int64.MinValue and new 500.
            FrameworkPropertyMetadata metadata = new FrameworkPropertyMetadata(Int64.MinValue,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender,
                OnFreeCapacityChanged);

            FreeCapacityProperty = DependencyProperty.Register("FreeCapacity", typeof(long), typeof(DiskGauge), metadata);

            FrameworkPropertyMetadata metadataTotal = new FrameworkPropertyMetadata(Int64.MinValue,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender,
                OnTotalCapacityChanged);

            TotalCapacityProperty = DependencyProperty.Register("TotalCapacity", typeof(long), typeof(DiskGauge), metadataTotal);

            // Both flags default to false, so the status message starts collapsed and the content
            // stack visible.
            FrameworkPropertyMetadata isLockedMetadata = new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender,
                OnIsLockedChanged);
            FrameworkPropertyMetadata isUnpartMetadata = new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender,
                OnIsUnpartitionedChanged);

            IsLockedProperty = DependencyProperty.Register("IsLocked", typeof(bool), typeof(DiskGauge), isLockedMetadata);
            IsUnpartitionedProperty = DependencyProperty.Register("IsUnpartitioned", typeof(bool), typeof(DiskGauge), isUnpartMetadata);

            // These two have no change callback; their values are read only when IsLocked changes,
            // so editing them while already locked does not refresh the status text.
            LockedTitleProperty = DependencyProperty.Register("LockedTitle", typeof(string), typeof(DiskGauge));
            LockedMessageProperty = DependencyProperty.Register("LockedMessage", typeof(string), typeof(DiskGauge));
        }

        public string LockedTitle
        {
            get
            {
                return (string)GetValue(LockedTitleProperty);
            }

            set
            {
                SetValue(LockedTitleProperty, value);
            }
        }

        public string LockedMessage
        {
            get
            {
                return (string)GetValue(LockedMessageProperty);
            }

            set
            {
                SetValue(LockedMessageProperty, value);
            }
        }

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<long> FreeCapacityChanged
        {
            add { AddHandler(FreeCapacityChangedEvent, value); }
            remove { RemoveHandler(FreeCapacityChangedEvent, value); }
        }

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<long> TotalCapacityChanged
        {
            add { AddHandler(TotalCapacityChangedEvent, value); }
            remove { RemoveHandler(TotalCapacityChangedEvent, value); }
        }

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<bool> IsLockedChanged
        {
            add { AddHandler(IsLockedChangedEvent, value); }
            remove { RemoveHandler(IsLockedChangedEvent, value); }
        }

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<bool> IsUnpartitionedChanged
        {
            add { AddHandler(IsUnpartitionedChangedEvent, value); }
            remove { RemoveHandler(IsUnpartitionedChangedEvent, value); }
        }

        /// <summary>
        /// Bound by the markup; each setter raises PropertyChanged even when the value is
        /// unchanged.
        /// </summary>
        public Visibility TotalsVisibility
        {
            get
            {
                return _totalsVisibility;
            }

            set
            {
                _totalsVisibility = value;
                OnPropertyChanged("TotalsVisibility");
            }
        }

        public Visibility ContentVisibility
        {
            get
            {
                return _contentVisibility;
            }

            set
            {
                _contentVisibility = value;
                OnPropertyChanged("ContentVisibility");
            }
        }

        public Visibility StatusVisibility
        {
            get
            {
                return _statusVisibility;
            }
            set
            {
                _statusVisibility = value;
                OnPropertyChanged("StatusVisibility");
            }
        }

        /// <summary>
        /// Runs after the IsLocked value has been stored, so reading IsLocked here returns
        /// newValue. Handlers of the routed event run synchronously before the status text is
        /// rebuilt.
        /// </summary>
        protected virtual void OnIsLockedChanged(bool oldValue, bool newValue)
        {
            RoutedPropertyChangedEventArgs<bool> args = new RoutedPropertyChangedEventArgs<bool>(oldValue, newValue);
            args.RoutedEvent = IsLockedChangedEvent;
            RaiseEvent(args);

            // Locked or unpartitioned shows the status and collapses the bars; the totals use
            // Hidden rather than Collapsed, so their layout space is kept and the gauge keeps its
            // size.
            StatusVisibility = this.IsLocked || this.IsUnpartitioned ? Visibility.Visible : Visibility.Collapsed;
            ContentVisibility = this.IsLocked || this.IsUnpartitioned ? Visibility.Collapsed : Visibility.Visible;
            TotalsVisibility = this.IsLocked || this.IsUnpartitioned ? Visibility.Hidden : Visibility.Visible;

            // Locked takes precedence over unpartitioned. When both flags end up false, the status
            // inlines are left as they were, but StatusVisibility has already collapsed them.
            if (this.IsLocked)
            {
                Run runTitle = new Run(this.LockedTitle);
                runTitle.FontWeight = FontWeights.Bold;
                Run runMessage = new Run(this.LockedMessage);
                runMessage.FontWeight = FontWeights.Normal;

                // Clearing first keeps repeated lock changes from stacking title and message
                // pairs; the two line breaks leave a blank line between them.
                status.Inlines.Clear();
                status.Inlines.Add(runTitle);
                status.Inlines.Add(new LineBreak());
                status.Inlines.Add(new LineBreak());
                status.Inlines.Add(runMessage);

                // Zeroing used capacity empties every category bar, managed or not. Nothing here
                // restores the values on unlock, so callers must set them again through
                // SetContentUsedCapacity.
                if (_categoryToContent != null)
                {
                    foreach (KeyValuePair<string, DiskGaugeContent> kp in _categoryToContent)
                        kp.Value.UsedCapacity = 0;
                }
            }
            else if (this.IsUnpartitioned)
            {
                // Reached only when unlocking while still unpartitioned, so the status text
                // switches from the locked message to the no-partition message.
                Run runMessage = new Run(LormeVia.LocaleMgr.Instance.LookupString("HOME_LABEL_NOPARTITIONFOUND"))
                {
                    FontWeight = FontWeights.Normal
                };

                status.Inlines.Clear();
                status.Inlines.Add(runMessage);

                if (_categoryToContent != null)
                {
                    foreach (KeyValuePair<string, DiskGaugeContent> kp in _categoryToContent)
                        kp.Value.UsedCapacity = 0;
                }
            }
        }

        /// <summary>
        /// Recomputes visibility from both flags, so the result is the same whichever flag changed
        /// last.
        /// </summary>
        protected virtual void OnIsUnpartitionedChanged(bool oldValue, bool newValue)
        {
            RoutedPropertyChangedEventArgs<bool> args = new RoutedPropertyChangedEventArgs<bool>(oldValue, newValue);
            args.RoutedEvent = IsUnpartitionedChangedEvent;
            RaiseEvent(args);

            StatusVisibility = this.IsLocked || this.IsUnpartitioned ? Visibility.Visible : Visibility.Collapsed;
            ContentVisibility = this.IsLocked || this.IsUnpartitioned ? Visibility.Collapsed : Visibility.Visible;
            TotalsVisibility = this.IsLocked || this.IsUnpartitioned ? Visibility.Hidden : Visibility.Visible;

            // The IsLocked test keeps the locked title and message from being overwritten when the
            // disk becomes unpartitioned while still locked.
            if (!this.IsLocked && this.IsUnpartitioned)
            {
                Run runMessage = new Run(LormeVia.LocaleMgr.Instance.LookupString("HOME_LABEL_NOPARTITIONFOUND"))
                {
                    FontWeight = FontWeights.Normal
                };

                status.Inlines.Clear();
                status.Inlines.Add(runMessage);

                if (_categoryToContent != null)
                {
                    foreach (KeyValuePair<string, DiskGaugeContent> kp in _categoryToContent)
                        kp.Value.UsedCapacity = 0;
                }
            }
        }

        /// <summary>
        /// Raises the event, rewrites the total label, then pushes the new total into every
        /// registered category so each bar can scale against it.
        /// </summary>
        protected virtual void OnTotalCapacityChanged(long oldValue, long newValue)
        {
            RoutedPropertyChangedEventArgs<long> args = new RoutedPropertyChangedEventArgs<long>(oldValue, newValue);
            args.RoutedEvent = TotalCapacityChangedEvent;
            RaiseEvent(args);

            // Formats the size with one decimal place and inserts it into the localized template
            // that the lookup returns as the format string.
            string totalString = QuateLix.Converters.SizeConverter.TotalString(this.TotalCapacity, "#0.0");
            this.PART_TotalCapacity.Text = string.Format(LormeVia.LocaleMgr.Instance.LookupString("GENERIC_LABEL_TOTAL"), totalString);

            if (_categoryToContent != null)
            {
                // Only items already registered receive the total here; items added later get it
                // from ManageStack, which covers managed items only.
                foreach (KeyValuePair<string, DiskGaugeContent> kp in _categoryToContent)
                {
                    kp.Value.TotalCapacity = this.TotalCapacity;
                }
            }
        }

        /// <summary>
        /// Static bridge required by the property metadata; it casts the boxed old and new values
        /// and forwards them to the overridable instance method.
        /// </summary>
        private static void OnTotalCapacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGauge gauge = (DiskGauge)d;
            gauge.OnTotalCapacityChanged((long)e.OldValue, (long)e.NewValue);
        }

        private static void OnIsLockedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGauge gauge = (DiskGauge)d;
            gauge.OnIsLockedChanged((bool)e.OldValue, (bool)e.NewValue);
        }

        private static void OnIsUnpartitionedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGauge gauge = (DiskGauge)d;
            gauge.OnIsUnpartitionedChanged((bool)e.OldValue, (bool)e.NewValue);
        }

        public long TotalCapacity
        {
            get
            {
                return (long)GetValue(TotalCapacityProperty);
            }

            set
            {
                SetValue(TotalCapacityProperty, value);
            }
        }

        public bool IsLocked
        {
            get
            {
                return (bool)GetValue(IsLockedProperty);
            }

            set
            {
                SetValue(IsLockedProperty, value);
            }
        }

        public bool IsUnpartitioned
        {
            get
            {
                return (bool)GetValue(IsUnpartitionedProperty);
            }

            set
            {
                SetValue(IsUnpartitionedProperty, value);
            }
        }

        /// <summary>
        /// Only the free label changes here; free capacity is not passed on to the category items.
        /// </summary>
        protected virtual void OnFreeCapacityChanged(long oldValue, long newValue)
        {
            RoutedPropertyChangedEventArgs<long> args = new RoutedPropertyChangedEventArgs<long>(oldValue, newValue);
            args.RoutedEvent = FreeCapacityChangedEvent;
            RaiseEvent(args);

            string freeString = QuateLix.Converters.SizeConverter.TotalString(this.FreeCapacity, "#0.0");
            this.PART_TotalFree.Text = string.Format(LormeVia.LocaleMgr.Instance.LookupString("GENERIC_LABEL_FREE"), freeString);
        }

        private static void OnFreeCapacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGauge gauge = (DiskGauge)d;
            gauge.OnFreeCapacityChanged((long)e.OldValue, (long)e.NewValue);
        }

        public long FreeCapacity
        {
            get
            {
                return (long)GetValue(FreeCapacityProperty);
            }

            set
            {
                SetValue(FreeCapacityProperty, value);
            }
        }

        /// <summary>
        /// Builds a new array on every read, in the dictionary's enumeration order; before any
        /// content is added it returns an empty array, not null.
        /// </summary>
        public DiskGaugeContent[] Categories
        {
            get
            {
                List<DiskGaugeContent> retValue = new List<DiskGaugeContent>();
                if (_categoryToContent != null)
                {
                    foreach (KeyValuePair<string, DiskGaugeContent> kp in _categoryToContent)
                    {
                        retValue.Add(kp.Value);
                    }
                }
                return retValue.ToArray();
            }
        }

        /// <summary>
        /// Selection is stored inverted: selecting a category clears its IsExcluded flag. Like the
        /// setters below, this silently does nothing before any content exists or when the category
        /// is unknown. A null category throws ArgumentNullException once the dictionary exists.
        /// </summary>
        public void SetContentIsSelected(string category, bool IsSelected)
        {
            if ((_categoryToContent != null) && (_categoryToContent.ContainsKey(category)))
            {
                _categoryToContent[category].IsExcluded = !IsSelected;
            }
        }

        public void SetContentIsActive(string category, bool IsActive)
        {
            if ((_categoryToContent != null) && (_categoryToContent.ContainsKey(category)))
            {
                _categoryToContent[category].IsActive = IsActive;
            }
        }

        public void SetContentBytesBackedUp(string category, long bytes)
        {
            if ((_categoryToContent != null) && (_categoryToContent.ContainsKey(category)))
            {
                _categoryToContent[category].BytesBackedUp = bytes;
            }
        }

        public void SetContentUsedCapacity(string category, long bytes)
        {
            if ((_categoryToContent != null) && (_categoryToContent.ContainsKey(category)))
            {
                _categoryToContent[category].UsedCapacity = bytes;
            }
        }

        public void SetContentFiles(string category, long files)
        {
            if ((_categoryToContent != null) && (_categoryToContent.ContainsKey(category)))
            {
                _categoryToContent[category].Files = files;
            }
        }

        /// <summary>
        /// Adds the item without ManageStack, so its corners and borders stay as the caller set
        /// them.
        /// </summary>
        public void AddContent(DiskGaugeContent content)
        {
            AddContent(content, false);
        }

        /// <summary>
        /// Makes the visible managed items look like one bordered box. The first pass finds the
        /// first and last visible items, and the second pass assigns corner radius and border
        /// thickness by position. With three visible items A, B, C, A gets rounded top corners and
        /// no bottom border, B gets square corners with side borders only, and C gets rounded
        /// bottom corners with a bottom border. A single visible item is rounded on all four
        /// corners.
        /// </summary>
        void ManageStack()
        {
            DiskGaugeContent lastVisible = null;
            DiskGaugeContent firstVisible = null;
            if (_managedContent != null)
            {
                int count = _managedContent.Count;
                for (int i = 0; i < count; i++)
                {
                    DiskGaugeContent item = _managedContent[i];
                    if (item.IsVisible)
                    {
                        if (firstVisible == null)
                            firstVisible = item;

                        lastVisible = item;
                    }
                }

                for (int i = 0; i < count; i++)
                {
                    DiskGaugeContent item = _managedContent[i];

                    // Also copies the current total into each managed item, so items added after
                    // TotalCapacity was set still scale correctly.
                    item.TotalCapacity = this.TotalCapacity;

                    // Hidden items never match firstVisible or lastVisible and fall through to the
                    // middle style. When none is visible, both are null and every item gets the
                    // middle style.
                    if (item.Equals(firstVisible))
                    {
                        if (item.Equals(lastVisible))
                        {
                            item.CornerRadius = new CornerRadius(3.0);
                            item.MiddleBorderThickness = new Thickness(1);
                            item.BorderThickness = new Thickness(1);
                        }
                        else
                        {
                            item.CornerRadius = new CornerRadius(3.0, 3.0, 0.0, 0.0);
                            item.MiddleBorderThickness = new Thickness(1, 1, 1, 1);
                            item.BorderThickness = new Thickness(1, 1, 1, 0);
                        }
                    }
                    else if (item.Equals(lastVisible))
                    {
                        item.CornerRadius = new CornerRadius(0.0, 0.0, 3.0, 3.0);
                        item.MiddleBorderThickness = new Thickness(1, 0, 1, 1);
                        item.BorderThickness = new Thickness(1, 0, 1, 1);
                    }
                    else
                    {
                        // Middle items omit top and bottom outer borders so adjacent bars do not
                        // draw doubled lines; the bottom edge of each middle bar comes from
                        // MiddleBorderThickness.
                        item.CornerRadius = new CornerRadius(0.0);
                        item.MiddleBorderThickness = new Thickness(1, 0, 1, 1);
                        item.BorderThickness = new Thickness(1, 0, 1, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Hooked to every managed item, so hiding or showing any one of them moves the rounded
        /// ends to the new first or last visible item.
        /// </summary>
        void OnContentIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ManageStack();
        }

        /// <summary>
        /// Registers the item by its CategoryID and places it in the content stack. Dictionary.Add
        /// throws on a duplicate or null CategoryID before the item reaches the stack, and a null
        /// content throws when CategoryID is read.
        /// </summary>
        public void AddContent(DiskGaugeContent content, bool managed)
        {
            if (_categoryToContent == null)
            {
                _categoryToContent = new Dictionary<string, DiskGaugeContent>();
            }
            _categoryToContent.Add(content.CategoryID, content);

            this.PART_ContentStack.Children.Add(content);

            if (managed)
            {
                if (_managedContent == null)
                    _managedContent = new List<DiskGaugeContent>();
                _managedContent.Add(content);
                // The handler is attached before ManageStack runs so later visibility changes keep
                // the styling current. Nothing in this code detaches it.
                content.IsVisibleChanged += new DependencyPropertyChangedEventHandler(OnContentIsVisibleChanged);

                ManageStack();
            }
        }

        /// <summary>
        /// Short private alias for the status text part used by the lock and partition callbacks.
        /// </summary>
        private TextBlock status
        {
            get
            {
                return PART_Status;
            }
        }

        #endregion

        public DiskGauge()
        {
            // Loads the markup and fills the named PART fields that every change callback writes
            // to, so it must stay the first statement.
            InitializeComponent();

        }
    }
}
