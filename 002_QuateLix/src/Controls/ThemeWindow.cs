#region Using Directives
using System.Windows;
#endregion //Using Directives

namespace QuateLix.Controls
{
    /// <summary>
    /// Base of every window and dialog. Elements marked HitTestable stay clickable where they sit
    /// in a caption area that the window otherwise drags by (see BorderlessWindow).
    /// </summary>
    public class ThemeWindow : Window
    {
        public static readonly DependencyProperty HitTestableProperty = DependencyProperty.RegisterAttached("HitTestable", typeof(bool), typeof(ThemeWindow), new PropertyMetadata(false));

        public static bool GetHitTestable(UIElement element)
        {
            return (bool)element.GetValue(HitTestableProperty);
        }

        public static void SetHitTestable(UIElement element, bool value)
        {
            element.SetValue(HitTestableProperty, value);
        }
    }
}
