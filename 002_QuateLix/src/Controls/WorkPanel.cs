#region Using Directives
using System.Windows.Controls;
#endregion //Using Directives

namespace QuateLix.Controls
{
    /// <summary>
    /// Base of the tab pages (Home, Backup, Settings, Support) and of the onboarding and
    /// activation pages.
    /// </summary>
    public class WorkPanel : UserControl
    {
        /// <summary>
        /// Lets a page point its notification help at the current topic again.
        /// </summary>
        public virtual void SetHelpSource()
        {
        }
    }
}
