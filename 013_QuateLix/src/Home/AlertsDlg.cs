/*
 * Dialog that holds a display name and an observable collection of alert items; both are assigned
 * before InitializeComponent, so they are already set when the XAML content is built.
 */
using System.Collections.ObjectModel;

using QuateLix.Dialogs;

namespace QuateLix.Home
{
    /// <summary>
    /// Interaction logic for AlertsDlg.xaml
    /// </summary>
    public partial class AlertsDlg : DialogWindow
    {
        public AlertsDlg(string name, ObservableCollection<nas3g.rssChannelItem> alerts)
        {
            Description = name;
            Alerts = alerts;

            InitializeComponent();
        }

        public string Description { get; private set; }
        public ObservableCollection<nas3g.rssChannelItem> Alerts { get; private set; }
    }
}
