using System;
using System.Windows;
using System.Windows.Controls;
using LormeVia;

namespace WDUtilities
{
    /// <summary>
    /// The help window. A topic is a locale string id (the Tag of a help button, such as
    /// "RETRIEVE_INFO_URL_FP_RTRV1A") whose text names the help page's file in the locale folder,
    /// as the Support tab's topics do.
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
            string file = String.Format(@"{0}\{1}", LocaleMgr.Instance.LocaleDir, LocaleMgr.Instance.LookupString(topic));
            // A missing file leaves the page shown as it is.
            if (System.IO.File.Exists(file))
            {
                _frame.Navigate(new Uri(file, UriKind.Absolute));
            }
        }
    }
}
