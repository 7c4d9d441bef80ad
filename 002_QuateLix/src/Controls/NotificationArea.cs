#region Using Directives
using System.Windows;
using System.Windows.Controls;
#endregion //Using Directives

namespace QuateLix.Controls
{
    /// <summary>
    /// The notification strip at the top of a page: the page's message with its progress, the
    /// free-trial text, the activate and buy buttons, and the help button. A NotificationInformation
    /// fills it through ApplyBindings.
    /// </summary>
    [TemplatePart(Name = "PART_ActivateButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_FreeTrialInfo", Type = typeof(TextBlock))]
    [TemplatePart(Name = "PART_InFreeTrialButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_HelpButton", Type = typeof(Button))]
    public class NotificationArea : Control
    {
        static NotificationArea()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NotificationArea), new FrameworkPropertyMetadata(typeof(NotificationArea)));
        }

        public Button ActivateButton { get; private set; }

        public TextBlock FreeTrialInfo { get; private set; }

        public Button InFreeTrialButton { get; private set; }

        public Button HelpButton { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ActivateButton = GetTemplateChild("PART_ActivateButton") as Button;
            FreeTrialInfo = GetTemplateChild("PART_FreeTrialInfo") as TextBlock;
            InFreeTrialButton = GetTemplateChild("PART_InFreeTrialButton") as Button;
            HelpButton = GetTemplateChild("PART_HelpButton") as Button;
        }
    }
}
