#region Using Directives
using System.Windows;
using System.Windows.Controls;
#endregion //Using Directives

namespace QuateLix.Controls
{
    /// <summary>
    /// The body of a DiskGaugeContent's tooltip: its text inside a border that DiskGaugeContent
    /// colours by backup state.
    /// </summary>
    public class DiskGaugeRollover : ContentControl
    {
        static DiskGaugeRollover()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DiskGaugeRollover), new FrameworkPropertyMetadata(typeof(DiskGaugeRollover)));
        }
    }
}
