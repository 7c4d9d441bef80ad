#region Using Directives
using System.Windows;
using System.Windows.Controls;
#endregion //Using Directives

namespace QuateLix.Controls
{
    /// <summary>
    /// The scrolling content area of a page. It draws a divider line above its content, which a
    /// page may turn off.
    /// </summary>
    public class ScrollableArea : ScrollViewer
    {
        static ScrollableArea()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ScrollableArea), new FrameworkPropertyMetadata(typeof(ScrollableArea)));
        }

        public static readonly DependencyProperty DrawEcoSystemDividerProperty = DependencyProperty.Register("DrawEcoSystemDivider", typeof(bool), typeof(ScrollableArea), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        public bool DrawEcoSystemDivider
        {
            get { return (bool)GetValue(DrawEcoSystemDividerProperty); }
            set { SetValue(DrawEcoSystemDividerProperty, value); }
        }
    }
}
