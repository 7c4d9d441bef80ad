/*
 * Shows a single message. The constructor loads the Message template and fills it through
 * ActivationMessage.SetInfo, and the dialog closes with a true result when the page routes Next.
 */
using System.Windows;
using QuateLix.Dialogs;
using QuateLix.Utilities;

namespace QuateLix.Activate
{
    public partial class ActivationMsgDlg : DialogWindow
    {
        public ActivationMsgDlg(string title, string msg, bool isError = false)
        {
            InitializeComponent();

            #region Initialize Command Bindings
            CommandBindings.Add(new System.Windows.Input.CommandBinding(CommandLibrary.Next, OnNext));

            #endregion

            ShowMessage(title, msg, isError);
        }

        private void ShowMessage(string title, string msg, bool isError = false)
        {
            PART_Content.ContentTemplate = FindResource("Message") as DataTemplate;
            // The instance built here is separate from the displayed one. ActivationMessage keeps
            // these values in static fields that every instance reads.
            var am = PART_Content.ContentTemplate.LoadContent() as ActivationMessage;
            am.SetInfo(title, msg, isError);
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
