using System;
using System.Windows;
using System.Windows.Controls;
using LormeVia;

namespace WDUtilities
{
    /// <summary>
    /// The help window. A topic is a locale string id (the Tag of a help button, such as
    /// "RETRIEVE_INFO_URL_FP_RTRV1A") whose text is the address of the help page shown.
    /// </summary>
    public class InfoWindow : Window
    {
        private readonly Frame _frame = new Frame();

        public InfoWindow()
        {
            Width = 480;
            Height = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = _frame;
        }

        public void TopicContent(string topic)
        {
            _frame.Navigate(new Uri(LocaleMgr.Instance.LookupString(topic), UriKind.RelativeOrAbsolute));
        }
    }
}
