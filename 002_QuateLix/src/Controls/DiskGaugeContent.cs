/*
 * Draws one segment of a disk-usage gauge as a WPF content control. The segment's height, fill and
 * tooltip follow capacity and backup counters held in dependency properties. Changes to Category,
 * UsedCapacity, BytesBackedUp, FilesBackedUp, Files, IsExcluded and IsActive pass through static
 * callbacks to protected virtual handlers. Each handler raises a bubbling routed event and then
 * rebuilds what depends on that value: the inline content, the gradient background and border, and
 * the tooltip. MeasureOverride turns UsedCapacity/TotalCapacity into a share of the available
 * height, and returns zero height when either value is not positive. The tooltip is created once,
 * on first use, and later refreshes only swap its text and brushes, so its style and brush
 * resources must resolve by key wherever the control lives.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

namespace QuateLix.Controls
{
    /// <summary>
    /// Background and BorderBrush are assigned from code by CalculateBackgroundBrush as local
    /// values, so they take precedence over any setter for those two properties in the default
    /// style.
    /// </summary>
    public class DiskGaugeContent : ContentControl
    {
        static DiskGaugeContent()
        {
            // Points the default style key at this type, so WPF looks for an implicit style keyed
            // by DiskGaugeContent instead of applying the ContentControl style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DiskGaugeContent), new FrameworkPropertyMetadata(typeof(DiskGaugeContent)));
        }
        #region events
          /// <summary>
          /// Every change event below uses the bubble strategy, so handlers attached on any
          /// ancestor element hear it. Each event's add and remove accessors only forward to
          /// AddHandler and RemoveHandler.
          /// </summary>
          public static readonly RoutedEvent UsedCapacityChangedEvent = EventManager.RegisterRoutedEvent("UsedCapacityChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<long>), typeof(DiskGaugeContent));


        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<long> UsedCapacityChanged
        {
            add { AddHandler(UsedCapacityChangedEvent, value); }
            remove { RemoveHandler(UsedCapacityChangedEvent, value); }
        }
        /// <summary>
        /// Raised only from OnFilesBackedUpChanged, after the property already holds the new value.
        /// </summary>
        public static readonly RoutedEvent FilesBackedUpChangedEvent = EventManager.RegisterRoutedEvent("FilesBackedUpChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<long>), typeof(DiskGaugeContent));

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<long> FilesBackedUpChanged
        {
            add { AddHandler(FilesBackedUpChangedEvent, value); }
            remove { RemoveHandler(FilesBackedUpChangedEvent, value); }
        }
        /// <summary>
        /// Raised by OnBytesBackedUpChanged before the gradient split is recomputed, so handlers
        /// see the new BytesBackedUp while the control still shows the old brushes.
        /// </summary>
        public static readonly RoutedEvent BytesBackedUpChangedEvent = EventManager.RegisterRoutedEvent("BytesBackedUpChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<long>), typeof(DiskGaugeContent));

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<long> BytesBackedUpChanged
        {
            add { AddHandler(BytesBackedUpChangedEvent, value); }
            remove { RemoveHandler(BytesBackedUpChangedEvent, value); }
        }
        /// <summary>
        /// Raised from OnFilesChanged. Files decides whether the tooltip shows its file-count line
        /// when backed-up totals are off.
        /// </summary>
        public static readonly RoutedEvent FilesChangedEvent = EventManager.RegisterRoutedEvent("FilesChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<long>), typeof(DiskGaugeContent));

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<long> FilesChanged
        {
            add { AddHandler(FilesChangedEvent, value); }
            remove { RemoveHandler(FilesChangedEvent, value); }
        }
        /// <summary>
        /// Carries bool old and new values. IsExcluded moves the tooltip onto the excluded brush
        /// pair regardless of IsActive.
        /// </summary>
        public static readonly RoutedEvent IsExcludedChangedEvent = EventManager.RegisterRoutedEvent("IsExcludedChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<bool>), typeof(DiskGaugeContent));

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<bool> IsExcludedChanged
        {
            add { AddHandler(IsExcludedChangedEvent, value); }
            remove { RemoveHandler(IsExcludedChangedEvent, value); }
        }
        /// <summary>
        /// Raised from OnIsActiveChanged. IsActive is one of the two conditions that put the
        /// control on the gradient path instead of the inactive brushes.
        /// </summary>
        public static readonly RoutedEvent IsActiveChangedEvent = EventManager.RegisterRoutedEvent("IsActiveChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<bool>), typeof(DiskGaugeContent));

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<bool> IsActiveChanged
        {
            add { AddHandler(IsActiveChangedEvent, value); }
            remove { RemoveHandler(IsActiveChangedEvent, value); }
        }
        /// <summary>
        /// Carries string old and new values, raised by the instance OnCategoryChanged before the
        /// content is rebuilt.
        /// </summary>
        public static readonly RoutedEvent CategoryChangedEvent = EventManager.RegisterRoutedEvent("CategoryChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<string>), typeof(DiskGaugeContent));

        [Category("Behavior")]
        public event RoutedPropertyChangedEventHandler<string> CategoryChanged
        {
            add { AddHandler(CategoryChangedEvent, value); }
            remove { RemoveHandler(CategoryChangedEvent, value); }
        }
        #endregion events

        #region properties
        /// <summary>
        /// CategoryID is only stored. It has plain PropertyMetadata with no callback and no layout
        /// flags, so setting it triggers no event, redraw or content rebuild.
        /// </summary>
        public static DependencyProperty CategoryIDProperty = DependencyProperty.Register("CategoryID", typeof(string), typeof(DiskGaugeContent), new PropertyMetadata(string.Empty));
        /// <summary>
        /// Category doubles as the lookup key for the localized label in both the content and the
        /// tooltip, and its callback rebuilds both. The default is an empty string.
        /// </summary>
        public static DependencyProperty CategoryProperty = DependencyProperty.Register("Category", typeof(string), typeof(DiskGaugeContent), new FrameworkPropertyMetadata(string.Empty,
            FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender, OnCategoryChanged));

        /// <summary>
        /// CornerRadius (default 3) and MiddleBorderThickness (default 1) carry only layout and
        /// render flags. No callback recomputes brushes or content when they change.
        /// </summary>
        public static DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(DiskGaugeContent), new FrameworkPropertyMetadata(new CornerRadius(3), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public static DependencyProperty MiddleBorderThicknessProperty = DependencyProperty.Register("MiddleBorderThickness", typeof(Thickness), typeof(DiskGaugeContent), new FrameworkPropertyMetadata(new Thickness(1), FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// IsExcluded and IsActive bind two-way by default, so a binding written without a Mode
        /// writes changes back to its source. Both callbacks recompute the brushes and the tooltip.
        /// </summary>
        public static DependencyProperty IsExcludedProperty = DependencyProperty.Register("IsExcluded", typeof(bool), typeof(DiskGaugeContent), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsExcludedChanged));
        public static DependencyProperty IsActiveProperty = DependencyProperty.Register("IsActive", typeof(bool), typeof(DiskGaugeContent), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsActiveChanged));
        /// <summary>
        /// TotalCapacity has no change callback. A new value only re-measures through
        /// AffectsMeasure, so MeasureOverride rescales the height, but no event is raised and the
        /// tooltip and brushes stay as they were.
        /// </summary>
        public static DependencyProperty TotalCapacityProperty = DependencyProperty.Register("TotalCapacity", typeof(long), typeof(DiskGaugeContent), new FrameworkPropertyMetadata((long)100, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// With its default of 0, a fresh control measures to zero height until a positive
        /// UsedCapacity arrives.
        /// </summary>
        public static DependencyProperty UsedCapacityProperty = DependencyProperty.Register("UsedCapacity", typeof(long), typeof(DiskGaugeContent), new FrameworkPropertyMetadata((long)0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnUsedCapacityChanged));
        /// <summary>
        /// BytesBackedUp sets the split point of the gradient fill. FilesBackedUp and Files below
        /// feed only the tooltip text.
        /// </summary>
        public static DependencyProperty BytesBackedUpProperty = DependencyProperty.Register("BytesBackedUp", typeof(long), typeof(DiskGaugeContent), new FrameworkPropertyMetadata((long)0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBytesBackedUpChanged));
        public static DependencyProperty FilesBackedUpProperty = DependencyProperty.Register("FilesBackedUp", typeof(long), typeof(DiskGaugeContent), new FrameworkPropertyMetadata((long)0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnFilesBackedUpChanged));
        public static DependencyProperty FilesProperty = DependencyProperty.Register("Files", typeof(long), typeof(DiskGaugeContent), new FrameworkPropertyMetadata((long)0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnFilesChanged));


        /// <summary>
        /// The rollover pair colours the tooltip only when the segment is neither active nor
        /// excluded. All four brushes here default to solid red until a style or a caller replaces
        /// them.
        /// </summary>
        public static DependencyProperty RolloverBorderBrushProperty = DependencyProperty.Register("RolloverBorderBrush", typeof(Brush), typeof(DiskGaugeContent), new PropertyMetadata(new SolidColorBrush(Colors.Red)));
        public static DependencyProperty RolloverBackgroundBrushProperty = DependencyProperty.Register("RolloverBackgroundBrush", typeof(Brush), typeof(DiskGaugeContent), new PropertyMetadata(new SolidColorBrush(Colors.Red)));
        /// <summary>
        /// The inactive pair becomes the control's own BorderBrush and Background when IsActive is
        /// false and BytesBackedUp is not positive.
        /// </summary>
        public static DependencyProperty InactiveBorderBrushProperty = DependencyProperty.Register("InactiveBorderBrush", typeof(Brush), typeof(DiskGaugeContent), new PropertyMetadata(new SolidColorBrush(Colors.Red)));
        public static DependencyProperty InactiveBackgroundBrushProperty = DependencyProperty.Register("InactiveBackgroundBrush", typeof(Brush), typeof(DiskGaugeContent), new PropertyMetadata(new SolidColorBrush(Colors.Red)));


        /// <summary>
        /// The backing-up pair serves as a template for the progress fill. CalculateBackgroundBrush
        /// uses it only when both brushes are LinearGradientBrush instances with exactly eight
        /// stops, so with these solid red defaults the gradient path assigns nothing and the
        /// control keeps its previous Background and BorderBrush.
        /// </summary>
        public static DependencyProperty BackingUpBorderBrushProperty = DependencyProperty.Register("BackingUpBorderBrush", typeof(Brush), typeof(DiskGaugeContent), new PropertyMetadata(new SolidColorBrush(Colors.Red)));
        public static DependencyProperty BackingUpBackgroundBrushProperty = DependencyProperty.Register("BackingUpBackgroundBrush", typeof(Brush), typeof(DiskGaugeContent), new PropertyMetadata(new SolidColorBrush(Colors.Red)));

        /// <summary>
        /// Chooses whether the backed-up share is laid out from the top (true) or from the bottom.
        /// It has no callback, so a change shows only after another tracked property recomputes the
        /// brushes.
        /// </summary>
        public static DependencyProperty BackingUpBrushFillTopDownProperty = DependencyProperty.Register("BackingUpBrushFillTopDown", typeof(bool), typeof(DiskGaugeContent), new PropertyMetadata(true));
        /// <summary>
        /// Switches the tooltip from used bytes and file counts to backed-up bytes and files, and
        /// always shows the file line. It has no callback either, so the tooltip updates on the
        /// next tracked change.
        /// </summary>
        public static DependencyProperty ShowBackedUpTotalsInToolTipProperty = DependencyProperty.Register("ShowBackedUpTotalsInToolTip", typeof(bool), typeof(DiskGaugeContent), new PropertyMetadata(false));
        
        
        /// <summary>
        /// Rollover content hosted inside the ToolTip. It stays null until the first SetToolTip
        /// call outside design mode, and later calls reuse the same instance.
        /// </summary>
        protected DiskGaugeRollover Tip {get;set;}
        protected TextBlock _toolTipText;
        /// <summary>
        /// The setter forwards the new TextBlock into Tip.Content whenever Tip exists. SetToolTip
        /// assigns it last, after the brushes.
        /// </summary>
        protected TextBlock ToolTipText
        {
            get
            {
                return _toolTipText;
            }
            set
            {
                _toolTipText = value;
                if(Tip != null)
                    Tip.Content = ToolTipText;

            }
        }
        protected Brush _tipBorderBrush;
        /// <summary>
        /// Pushes the brush to Tip and invalidates Tip's visual so the change draws at once. When
        /// Tip is null the value is only stored, and nothing copies it over later, so SetToolTip
        /// always creates Tip before using this setter.
        /// </summary>
        protected Brush TipBorderBrush
        {
            get
            {
                return _tipBorderBrush;
            }
            set
            {
                _tipBorderBrush = value;
                if (Tip != null)
                {
                    Tip.BorderBrush = TipBorderBrush;
                    Tip.InvalidateVisual();
                }
            }
        }

        protected Brush _tipBackground;
        /// <summary>
        /// Same pattern as TipBorderBrush, but for Tip.Background.
        /// </summary>
        protected Brush TipBackground
        {
            get
            {
                return _tipBackground;
            }
            set
            {
                _tipBackground = value;
                if (Tip != null)
                {
                    Tip.Background = TipBackground;
                    Tip.InvalidateVisual();
                }
            }

        }
        
        /// <summary>
        /// Creates the tooltip on the first call, then rebuilds its text and picks its brush pair
        /// from the current state. It runs at the end of every change handler and of
        /// CalculateBackgroundBrush, so the tooltip always reflects the latest values.
        /// </summary>
        private void SetToolTip()
        {
            // In design mode nothing runs: neither Tip nor any resource lookup is touched.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                if (Tip == null)
                {
                    Tip = new DiskGaugeRollover();
                    ToolTip tip = new ToolTip();
                    // FindResource throws when the key cannot be found, and the cast requires the
                    // resource to be a Style.
                    tip.Style = (Style)FindResource("DiskGaugeToolTip");
                    tip.HasDropShadow = false;
                    tip.Content = Tip;
                    // Custom placement hands positioning to Placements, which anchors the popup
                    // near the control's top-right corner.
                    tip.Placement = PlacementMode.Custom;
                    tip.CustomPopupPlacementCallback += Placements;
                    ToolTipService.SetToolTip(this, tip);
                    // The tooltip stays up for 5000 ms.
                    ToolTipService.SetShowDuration(this, 5000);

                }
                //Content is TextBlock
                TextBlock contents = new TextBlock();
                // Category serves as the localization key, so the string shown is whatever the
                // lookup returns for it. The category line uses font size 14 and the lines below
                // use 12.
                Run category = new Run(LormeVia.LocaleMgr.Instance.LookupString(Category, null));
                category.FontSize = 14;
                // Chooses the byte figure: BytesBackedUp when ShowBackedUpTotalsInToolTip is set,
                // otherwise UsedCapacity. The value is cast to double and formatted with "#0.0".
                string sToolTip = QuateLix.Converters.SizeConverter.TotalString(ShowBackedUpTotalsInToolTip ? (double)BytesBackedUp : (double)UsedCapacity, "#0.0");
                Run size = new Run(sToolTip);
                size.FontSize = 12;
                contents.Inlines.Add(category);
                contents.Inlines.Add(new LineBreak());
                contents.Inlines.Add(size);
                // The file line appears when Files is positive or in backed-up mode, even if
                // FilesBackedUp is 0. "#,0" groups digits, so 12345 prints with a group separator
                // between 12 and 345 in the current culture.
                if (Files > 0 || ShowBackedUpTotalsInToolTip)
                {
                    contents.Inlines.Add(new LineBreak());
                    // The localized label is used as a composite format string, so it must contain
                    // a {0} slot for the count.
                    string files = string.Format(LormeVia.LocaleMgr.Instance.LookupString("GENERIC_LABEL_FILESGAUGE", null), ShowBackedUpTotalsInToolTip ? FilesBackedUp.ToString("#,0") : Files.ToString("#,0"));
                    Run fileText = new Run(files);
                    fileText.FontSize = 12;
                    contents.Inlines.Add(fileText);
                }
                LinearGradientBrush lgb;
                // The branches are checked in order. Active and not excluded gives the backed-up
                // or pending pair; excluded gives the excluded pair even when IsActive is also
                // true; anything else falls back to the rollover pair. Every resource found here
                // is cast to LinearGradientBrush, so the cast throws if a resource holds another
                // brush type.
                if (IsActive && !IsExcluded)
                {
                    lgb = (LinearGradientBrush)FindResource("BackedUpRolloverBorderBrush");
                    LinearGradientBrush lgb2 = (LinearGradientBrush)FindResource("BackedUpRolloverBackgroundBrush");
                    // Any byte not yet backed up switches to the pending pair. For example, 900 of
                    // 1000 bytes gives pending, while 1000 of 1000 keeps the backed-up pair.
                    if (BytesBackedUp < UsedCapacity)
                    {
                        lgb = (LinearGradientBrush)FindResource("PendingRolloverBorderBrush");
                        lgb2 = (LinearGradientBrush)FindResource("PendingRolloverBackgroundBrush");
                    }
                    TipBorderBrush = lgb;
                    TipBackground = lgb2;
                }
                else if (IsExcluded)
                {
                    LinearGradientBrush lgb3 = (LinearGradientBrush)FindResource("ExcludedRolloverBorderBrush");
                    LinearGradientBrush lgb4 = (LinearGradientBrush)FindResource("ExcludedRolloverBackgroundBrush");
                    TipBackground = lgb4;
                    TipBorderBrush = lgb3;
                }
                else
                {
                    TipBorderBrush = RolloverBorderBrush;
                    TipBackground = RolloverBackgroundBrush;
                }
                // Assigned last, so Tip.Content changes only after the border and background are
                // already in place.
                ToolTipText = contents;
            }
        }
        /// <summary>
        /// Builds the control's visible content: the localized category, a line break, then
        /// UsedCapacity formatted like the tooltip's size line. No font sizes are set here. It is
        /// rebuilt only when Category or UsedCapacity changes.
        /// </summary>
        private object GetContent()
        {
            //Content is TextBlock
            TextBlock contents = new TextBlock();
            Run category = new Run(LormeVia.LocaleMgr.Instance.LookupString(Category, null));
            string sToolTip = QuateLix.Converters.SizeConverter.TotalString((double)UsedCapacity, "#0.0");
            Run size = new Run(sToolTip);

            contents.Inlines.Add(category);
            contents.Inlines.Add(new LineBreak());
            contents.Inlines.Add(size);
            return contents;
        }
        /// <summary>
        /// Returns a single placement with the popup's top-left corner at (target width − 30, 15 −
        /// popup height). With a 100 px wide target and a 60 px high popup that gives (70, −45), so
        /// the popup's bottom edge sits 15 px below the control's top.
        /// </summary>
        protected CustomPopupPlacement[] Placements(Size popupSize, Size targetSize, Point offset)
        {
            //reference point at 30 pixel offset from rightmost boundary of the control.
            //top of the popup should be 15 pixels from underlying control.
            CustomPopupPlacement placementOne = new CustomPopupPlacement(new Point(targetSize.Width - 30, 15 - popupSize.Height), PopupPrimaryAxis.Horizontal);
            return new CustomPopupPlacement[] { placementOne };
        }
        /// <summary>
        /// Raises the event first, then refreshes the brushes (which also rebuild the tooltip),
        /// swaps in new content and rebuilds the tooltip once more, so every piece of text uses the
        /// new key.
        /// </summary>
        protected virtual void OnCategoryChanged(string oldValue, string newValue)
        {
            RoutedPropertyChangedEventArgs<string> args = new RoutedPropertyChangedEventArgs<string>(oldValue, newValue);
            args.RoutedEvent = CategoryChangedEvent;
            RaiseEvent(args);
            CalculateBackgroundBrush();
            Content = GetContent();
            SetToolTip();
        }

        /// <summary>
        /// Picks the control's own Background and BorderBrush. Active controls, and controls with
        /// any bytes backed up, get a two-band gradient derived from the eight-stop BackingUp
        /// brushes, split by the backed-up share of UsedCapacity. All others get the inactive pair.
        /// The method always ends by refreshing the tooltip.
        /// </summary>
        private void CalculateBackgroundBrush()
        {
            // Backed-up bytes alone are enough to show progress: IsActive false with BytesBackedUp
            // of 1 still takes this path.
            if (IsActive || BytesBackedUp > 0)
            {
                LinearGradientBrush lgbBackground = null;
                LinearGradientBrush lgbBorder = null;
                if (BackingUpBackgroundBrush != null && BackingUpBackgroundBrush is LinearGradientBrush)
                    lgbBackground = ((LinearGradientBrush)BackingUpBackgroundBrush).Clone(); //clone so it's safe to modify
                if (BackingUpBorderBrush != null && BackingUpBorderBrush is LinearGradientBrush)
                    lgbBorder = ((LinearGradientBrush)BackingUpBorderBrush).Clone();
                // Both clones must exist and both must have exactly eight stops, because the index
                // arithmetic below assumes stops 0–7. Otherwise neither property is assigned and
                // the current brushes remain.
                if (lgbBackground != null && lgbBorder != null && 8 == lgbBackground.GradientStops.Count && 8 == lgbBorder.GradientStops.Count)
                {
                    
                    double backupPercent = 0.0;
                    // The share is clamped to the range 0–1 and stays 0 when UsedCapacity is not
                    // positive. For example, 250 of 1000 bytes gives 0.25, and 1200 of 1000 gives
                    // 1.
                    if(UsedCapacity > 0)
                        backupPercent = Math.Max(0.0, Math.Min((double)BytesBackedUp / (double)UsedCapacity, 1));
                    // Fully backed up: the clones are dropped and fresh vertical four-stop brushes
                    // are built. Stops 1 and 2 share offset 0.5, which leaves a hard colour edge
                    // across the middle.
                    if (backupPercent >= 1)
                    {
                        //Background and Border will be completely backed up
                        LinearGradientBrush backupLGBBackground = (LinearGradientBrush)BackingUpBackgroundBrush;
                        LinearGradientBrush backupLGBBorder = (LinearGradientBrush)BackingUpBorderBrush;
                        lgbBackground = new LinearGradientBrush();
                        lgbBackground.StartPoint = new Point(0, 0);
                        lgbBackground.EndPoint = new Point(0, 1);
                        // Top-down takes the colours of stops 0–3 for the full case, and bottom-up
                        // takes stops 4–7. So in each mode, the four stops that represent the
                        // backed-up band fill the whole height.
                        if (BackingUpBrushFillTopDown)
                        {
                            lgbBackground.GradientStops.Add(new GradientStop(backupLGBBackground.GradientStops[0].Color, 0.0));
                            lgbBackground.GradientStops.Add(new GradientStop(backupLGBBackground.GradientStops[1].Color, 0.5));
                            lgbBackground.GradientStops.Add(new GradientStop(backupLGBBackground.GradientStops[2].Color, 0.5));
                            lgbBackground.GradientStops.Add(new GradientStop(backupLGBBackground.GradientStops[3].Color, 1.0));
                        }
                        else
                        {
                            lgbBackground.GradientStops.Add(new GradientStop(backupLGBBackground.GradientStops[4].Color, 0.0));
                            lgbBackground.GradientStops.Add(new GradientStop(backupLGBBackground.GradientStops[5].Color, 0.5));
                            lgbBackground.GradientStops.Add(new GradientStop(backupLGBBackground.GradientStops[6].Color, 0.5));
                            lgbBackground.GradientStops.Add(new GradientStop(backupLGBBackground.GradientStops[7].Color, 1.0));
                        }
                        // The border brush repeats the same four-stop construction from the
                        // BackingUp border brush.
                        lgbBorder = new LinearGradientBrush();
                        lgbBorder.StartPoint = new Point(0, 0);
                        lgbBorder.EndPoint = new Point(0, 1);
                        if (BackingUpBrushFillTopDown)
                        {
                            lgbBorder.GradientStops.Add(new GradientStop(backupLGBBorder.GradientStops[0].Color, 0.0));
                            lgbBorder.GradientStops.Add(new GradientStop(backupLGBBorder.GradientStops[1].Color, 0.5));
                            lgbBorder.GradientStops.Add(new GradientStop(backupLGBBorder.GradientStops[2].Color, 0.5));
                            lgbBorder.GradientStops.Add(new GradientStop(backupLGBBorder.GradientStops[3].Color, 1.0));
                        }
                        else
                        {
                            lgbBorder.GradientStops.Add(new GradientStop(backupLGBBorder.GradientStops[4].Color, 0.0));
                            lgbBorder.GradientStops.Add(new GradientStop(backupLGBBorder.GradientStops[5].Color, 0.5));
                            lgbBorder.GradientStops.Add(new GradientStop(backupLGBBorder.GradientStops[6].Color, 0.5));
                            lgbBorder.GradientStops.Add(new GradientStop(backupLGBBorder.GradientStops[7].Color, 1.0));
                        }
                    }
                    else if (backupPercent <= 0)
                    {
                        //Background and Border will be completely backing up
                        LinearGradientBrush backingupLGBBackground = (LinearGradientBrush)BackingUpBackgroundBrush;
                        LinearGradientBrush backingupLGBBorder = (LinearGradientBrush)BackingUpBorderBrush;
                        // A zero share is reached when BytesBackedUp is not positive or
                        // UsedCapacity is not positive. It uses the opposite half of the stops
                        // from the full case: 4–7 top-down and 0–3 bottom-up.
                        lgbBackground = new LinearGradientBrush();
                        lgbBackground.StartPoint = new Point(0, 0);
                        lgbBackground.EndPoint = new Point(0, 1);
                        if (BackingUpBrushFillTopDown)
                        {
                            lgbBackground.GradientStops.Add(new GradientStop(backingupLGBBackground.GradientStops[4].Color, 0.0));
                            lgbBackground.GradientStops.Add(new GradientStop(backingupLGBBackground.GradientStops[5].Color, 0.5));
                            lgbBackground.GradientStops.Add(new GradientStop(backingupLGBBackground.GradientStops[6].Color, 0.5));
                            lgbBackground.GradientStops.Add(new GradientStop(backingupLGBBackground.GradientStops[7].Color, 1.0));
                        }
                        else
                        {
                            lgbBackground.GradientStops.Add(new GradientStop(backingupLGBBackground.GradientStops[0].Color, 0.0));
                            lgbBackground.GradientStops.Add(new GradientStop(backingupLGBBackground.GradientStops[1].Color, 0.5));
                            lgbBackground.GradientStops.Add(new GradientStop(backingupLGBBackground.GradientStops[2].Color, 0.5));
                            lgbBackground.GradientStops.Add(new GradientStop(backingupLGBBackground.GradientStops[3].Color, 1.0));
                        }
                        lgbBorder = new LinearGradientBrush();
                        lgbBorder.StartPoint = new Point(0, 0);
                        lgbBorder.EndPoint = new Point(0, 1);
                        if (BackingUpBrushFillTopDown)
                        {
                            lgbBorder.GradientStops.Add(new GradientStop(backingupLGBBorder.GradientStops[4].Color, 0.0));
                            lgbBorder.GradientStops.Add(new GradientStop(backingupLGBBorder.GradientStops[5].Color, 0.5));
                            lgbBorder.GradientStops.Add(new GradientStop(backingupLGBBorder.GradientStops[6].Color, 0.5));
                            lgbBorder.GradientStops.Add(new GradientStop(backingupLGBBorder.GradientStops[7].Color, 1.0));
                        }
                        else
                        {
                            lgbBorder.GradientStops.Add(new GradientStop(backingupLGBBorder.GradientStops[0].Color, 0.0));
                            lgbBorder.GradientStops.Add(new GradientStop(backingupLGBBorder.GradientStops[1].Color, 0.5));
                            lgbBorder.GradientStops.Add(new GradientStop(backingupLGBBorder.GradientStops[2].Color, 0.5));
                            lgbBorder.GradientStops.Add(new GradientStop(backingupLGBBorder.GradientStops[3].Color, 1.0));
                        }
                    }
                    else
                    {
                        //Both will have a mixture of backed up and backing up, so just adjust the offsets based on percentage.
                        if (BackingUpBrushFillTopDown)
                        {
                            // In the mixed case, only the offsets of the cloned stops move, and
                            // stops 0 and 7 keep the offsets the resource gave them. Each chained
                            // assignment gives the background and the border the same offset.
                            // Top-down with a share of 0.25 puts stops 1–2 at 0.125, stops 3–4 at
                            // 0.25 (the hard boundary) and stops 5–6 at 0.625.
                            lgbBackground.GradientStops[1].Offset = lgbBorder.GradientStops[1].Offset = backupPercent / 2.0;
                            lgbBackground.GradientStops[2].Offset = lgbBorder.GradientStops[2].Offset = backupPercent / 2.0;
                            lgbBackground.GradientStops[3].Offset = lgbBorder.GradientStops[3].Offset = backupPercent;
                            lgbBackground.GradientStops[4].Offset = lgbBorder.GradientStops[4].Offset = backupPercent;
                            lgbBackground.GradientStops[5].Offset = lgbBorder.GradientStops[5].Offset = backupPercent + (1 - backupPercent) / 2.0;
                            lgbBackground.GradientStops[6].Offset = lgbBorder.GradientStops[6].Offset = backupPercent + (1 - backupPercent) / 2.0;
                        }
                        else
                        {
                            // Bottom-up mirrors this, so the backed-up band sits below the
                            // boundary. With a share of 0.25, stops 1–2 land at 0.375, stops 3–4
                            // at 0.75 and stops 5–6 at 0.875.
                            lgbBackground.GradientStops[1].Offset = lgbBorder.GradientStops[1].Offset = (1 - backupPercent) / 2.0;
                            lgbBackground.GradientStops[2].Offset = lgbBorder.GradientStops[2].Offset = (1 - backupPercent) / 2.0;
                            lgbBackground.GradientStops[3].Offset = lgbBorder.GradientStops[3].Offset = 1 - backupPercent;
                            lgbBackground.GradientStops[4].Offset = lgbBorder.GradientStops[4].Offset = 1 - backupPercent;
                            lgbBackground.GradientStops[5].Offset = lgbBorder.GradientStops[5].Offset = 1 - backupPercent / 2.0;
                            lgbBackground.GradientStops[6].Offset = lgbBorder.GradientStops[6].Offset = 1 - backupPercent / 2.0;
                        }
                    }

                    //assign the two new brushes as the background and border of the control
                    this.Background = lgbBackground;
                    // Both brushes are set together, so the background and the border always show
                    // the same split.
                    this.BorderBrush = lgbBorder;
                }
            }
            else
            {
                // The inactive brushes are assigned as they are, without cloning, so any change to
                // them shows on every control that shares them.
                this.Background = InactiveBackgroundBrush;
                this.BorderBrush = InactiveBorderBrush;
            }
            // Runs even when the gradient path assigned nothing, so the tooltip brushes still
            // follow IsActive, IsExcluded and the byte counts.
            SetToolTip();
        }

        /// <summary>
        /// FilesBackedUp appears only in the tooltip, so the brushes and the content are left
        /// alone.
        /// </summary>
        protected virtual void OnFilesBackedUpChanged(long oldValue, long newValue)
        {
            RoutedPropertyChangedEventArgs<long> args = new RoutedPropertyChangedEventArgs<long>(oldValue, newValue);
            args.RoutedEvent = FilesBackedUpChangedEvent;
            RaiseEvent(args);
            SetToolTip();
        }
        /// <summary>
        /// BytesBackedUp moves the gradient split, and CalculateBackgroundBrush also rebuilds the
        /// tooltip.
        /// </summary>
        protected virtual void OnBytesBackedUpChanged(long oldValue, long newValue)
        {
            RoutedPropertyChangedEventArgs<long> args = new RoutedPropertyChangedEventArgs<long>(oldValue, newValue);
            args.RoutedEvent = BytesBackedUpChangedEvent;
            RaiseEvent(args);
            CalculateBackgroundBrush();
        }
        /// <summary>
        /// The order is event, MinHeight reset, content, brushes, then tooltip. The new size string
        /// is therefore in place before the layout pass that the AffectsMeasure flag queues.
        /// </summary>
        protected virtual void OnUsedCapacityChanged(long oldValue, long newValue)
        {
            RoutedPropertyChangedEventArgs<long> args = new RoutedPropertyChangedEventArgs<long>(oldValue, newValue);
            args.RoutedEvent = UsedCapacityChangedEvent;
            RaiseEvent(args);
            // The MinHeight kept from a used size goes, so the next measure can hide the segment.
            if (newValue <= 0)
                this.MinHeight = 0;
            Content = GetContent();
            CalculateBackgroundBrush();
            SetToolTip();
        }
        /// <summary>
        /// Files changes only whether the tooltip shows its file line and what count it shows.
        /// </summary>
        protected virtual void OnFilesChanged(long oldValue, long newValue)
        {
            RoutedPropertyChangedEventArgs<long> args = new RoutedPropertyChangedEventArgs<long>(oldValue, newValue);
            args.RoutedEvent = FilesChangedEvent;
            RaiseEvent(args);
            SetToolTip();
        }
        /// <summary>
        /// Excluding a segment changes the tooltip's brush pair. The control's own fill still
        /// follows IsActive and BytesBackedUp.
        /// </summary>
        protected virtual void OnIsExcludedChanged(bool oldValue, bool newValue)
        {
            RoutedPropertyChangedEventArgs<bool> args = new RoutedPropertyChangedEventArgs<bool>(oldValue, newValue);
            args.RoutedEvent = IsExcludedChangedEvent;
            RaiseEvent(args);
            CalculateBackgroundBrush();
            SetToolTip();
        }
        /// <summary>
        /// Toggling IsActive can move the control between the inactive brushes and the gradient
        /// path, so both the brushes and the tooltip are recomputed.
        /// </summary>
        protected virtual void OnIsActiveChanged(bool oldValue, bool newValue)
        {
            RoutedPropertyChangedEventArgs<bool> args = new RoutedPropertyChangedEventArgs<bool>(oldValue, newValue);
            args.RoutedEvent = IsActiveChangedEvent;
            RaiseEvent(args);
            CalculateBackgroundBrush();
            SetToolTip();
        }

        /// <summary>
        /// The static callbacks below cast the sender to DiskGaugeContent, which the registrations
        /// on this type ensure, and forward the old and new values to the protected virtual
        /// handlers, so a subclass can override the reaction without re-registering properties.
        /// </summary>
        private static void OnCategoryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGaugeContent source = (DiskGaugeContent)d;
            source.OnCategoryChanged((string)e.OldValue, (string)e.NewValue);
        }
        private static void OnUsedCapacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGaugeContent source = (DiskGaugeContent)d;
            source.OnUsedCapacityChanged((long)e.OldValue, (long)e.NewValue);        
        }
        private static void OnFilesBackedUpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGaugeContent source = (DiskGaugeContent)d;
            source.OnFilesBackedUpChanged((long)e.OldValue, (long)e.NewValue);
        }
        private static void OnBytesBackedUpChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGaugeContent source = (DiskGaugeContent)d;
            source.OnBytesBackedUpChanged((long)e.OldValue, (long)e.NewValue);
        }
        private static void OnFilesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGaugeContent source = (DiskGaugeContent)d;
            source.OnFilesChanged((long)e.OldValue, (long)e.NewValue);
        }
        private static void OnIsExcludedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGaugeContent source = (DiskGaugeContent)d;
           source.OnIsExcludedChanged((bool)e.OldValue, (bool)e.NewValue);
        }
        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DiskGaugeContent source = (DiskGaugeContent)d;
            source.OnIsActiveChanged((bool)e.OldValue, (bool)e.NewValue);
        }
        /// <summary>
        /// Outside the designer, the height is the used share of the available height, but never
        /// less than the content's own desired height. A zero or negative total or used capacity
        /// collapses the segment to zero height.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
                return base.MeasureOverride(constraint);
            else
            {
                Size desired = base.MeasureOverride(constraint);
                //calculate height
                if (TotalCapacity > 0 && UsedCapacity > 0)
                {
                    // Records the content's desired height as MinHeight, so the segment is not
                    // laid out shorter than its own text while it has data.
                    this.MinHeight = desired.Height;
                    // For example, with a constraint height of 200, UsedCapacity 30 and
                    // TotalCapacity 120, the share is 0.25, which gives 50. If the desired height
                    // is 20, the result is 50. Ratios above 1 are capped, so the segment never
                    // asks for more than the constraint unless its content does.
                    return new Size(desired.Width, Math.Max(desired.Height, constraint.Height * Math.Min(1.0, (double)UsedCapacity / (double)TotalCapacity)));
                }
                else
                    return new Size(desired.Width, 0);//hide the control by setting height to 0.
            }
        }
        #endregion properties

        #region page 2 properties
        
        /// <summary>
        /// The CLR wrappers below only call SetValue and GetValue. XAML and bindings set dependency
        /// properties directly without these setters, so any reaction to a change must live in the
        /// registered callbacks.
        /// </summary>
        public bool IsExcluded
        {
            set
            {
                this.SetValue(IsExcludedProperty, value);
            }
            get
            {
                return (bool)this.GetValue(IsExcludedProperty);
            }

        }
        public bool IsActive
        {
            set
            {
                this.SetValue(IsActiveProperty, value);
            }
            get
            {
                return (bool)this.GetValue(IsActiveProperty);
            }
        }
    
        public long FilesBackedUp
        {
            set
            {
                this.SetValue(FilesBackedUpProperty, value);
            }
            get
            {
                return (long)this.GetValue(FilesBackedUpProperty);
            }
        }
        public long BytesBackedUp
        {
            set
            {
                this.SetValue(BytesBackedUpProperty, value);
            }
            get
            {
                return (long)this.GetValue(BytesBackedUpProperty);
            }
        }
        public long Files
        {
            set
            {
                this.SetValue(FilesProperty, value);
            }
            get
            {
                return (long)this.GetValue(FilesProperty);
            }
        }
        /// <summary>
        /// Setting UsedCapacity here raises UsedCapacityChanged, rebuilds the content and brushes,
        /// and re-measures the control.
        /// </summary>
        public long UsedCapacity
        {
            set
            {
                this.SetValue(UsedCapacityProperty, value);
            }
            get
            {
                return (long)this.GetValue(UsedCapacityProperty);
            }
        }
        /// <summary>
        /// Only layout reacts to TotalCapacity; see its registration for what is not refreshed.
        /// </summary>
        public long TotalCapacity
        {
            set
            {
                this.SetValue(TotalCapacityProperty, value);
            }
            get
            {
                return (long)this.GetValue(TotalCapacityProperty);
            }
        }

        public Thickness MiddleBorderThickness
        {
            set
            {
                this.SetValue(MiddleBorderThicknessProperty, value);
            }
            get
            {
                return (Thickness)this.GetValue(MiddleBorderThicknessProperty);
            }
        }
        public CornerRadius CornerRadius
        {
            set
            {
                this.SetValue(CornerRadiusProperty, value);
            }
            get
            {
                return (CornerRadius)this.GetValue(CornerRadiusProperty);
            }
        }
        public string CategoryID
        {
            set
            {
                this.SetValue(CategoryIDProperty, value);
            }
            get
            {
                return (string)this.GetValue(CategoryIDProperty);
            }
        }
        public string Category
        {
            set
            {
                this.SetValue(CategoryProperty, value);
            }
            get
            {
                return (string)this.GetValue(CategoryProperty);
            }
        }
        public Brush RolloverBorderBrush
        {
            set
            {
                this.SetValue(RolloverBorderBrushProperty, value);
            }
            get
            {
                return (Brush)this.GetValue(RolloverBorderBrushProperty);
            }
        }

        public Brush RolloverBackgroundBrush
        {
            set
            {
                this.SetValue(RolloverBackgroundBrushProperty, value);
            }
            get
            {
                return (Brush)this.GetValue(RolloverBackgroundBrushProperty);
            }
        }

        public Brush InactiveBorderBrush
        {
            set
            {
                this.SetValue(InactiveBorderBrushProperty, value);
            }
            get
            {
                return (Brush)this.GetValue(InactiveBorderBrushProperty);
            }
        }

        public Brush InactiveBackgroundBrush
        {
            set
            {
                this.SetValue(InactiveBackgroundBrushProperty, value);
            }
            get
            {
                return (Brush)this.GetValue(InactiveBackgroundBrushProperty);
            }
        }

        public Brush BackingUpBorderBrush
        {
            set
            {
                this.SetValue(BackingUpBorderBrushProperty, value);
            }
            get
            {
                return (Brush)this.GetValue(BackingUpBorderBrushProperty);
            }
        }

        public Brush BackingUpBackgroundBrush
        {
            set
            {
                this.SetValue(BackingUpBackgroundBrushProperty, value);
            }
            get
            {
                return (Brush)this.GetValue(BackingUpBackgroundBrushProperty);
            }
        }
        /// <summary>
        /// Takes effect at the next SetToolTip call, made by any tracked property change.
        /// </summary>
        public bool ShowBackedUpTotalsInToolTip
        {
            set
            {
                this.SetValue(ShowBackedUpTotalsInToolTipProperty, value);
            }
            get
            {
                return (bool)this.GetValue(ShowBackedUpTotalsInToolTipProperty);
            }
        }
        /// <summary>
        /// Takes effect at the next CalculateBackgroundBrush call, because changing it alone does
        /// not recompute the gradient.
        /// </summary>
        public bool BackingUpBrushFillTopDown
        {
            set
            {
                this.SetValue(BackingUpBrushFillTopDownProperty, value);
            }
            get
            {
                return (bool)this.GetValue(BackingUpBrushFillTopDownProperty);
            }
        }
        
        #endregion page 2 properties
    }
}
