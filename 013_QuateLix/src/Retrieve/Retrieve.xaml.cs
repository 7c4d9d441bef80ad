using System;
using System.Windows;
using System.Windows.Controls;

using QuateLix.Controls;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// The Retrieve tab. It holds the retrieve state (RetrieveLogic) that its Content and the
    /// SelectDestination and Selection pages share, the list of backup volumes on the selected
    /// drive, and the Back and Next buttons that step through the flow.
    /// </summary>
    public partial class Retrieve : WorkPanel
    {
        public Retrieve()
        {
            InitializeComponent();

            Information = new RetrieveLogic();
            DataContext = Information;
            PART_Content.Information = Information;
        }

        public RetrieveLogic Information { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            Information.ApplyBindings(PART_Notification);
        }

        private void OnVolumeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the list (SelectedVolumeIndex -1) keeps the volume the flow already holds.
            BackupVolume volume = PART_Volumes.SelectedItem as BackupVolume;
            if (volume != null)
            {
                Information.BackupVolume = volume;
            }
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            switch (Information.CurrentFlow)
            {
                case RetrieveLogic.Flow.Flow_SelectVolume:
                    Information.CurrentFlow = RetrieveLogic.Flow.Flow_SelectDestination;
                    break;
                case RetrieveLogic.Flow.Flow_SelectDestination:
                    Information.CurrentFlow = RetrieveLogic.Flow.Flow_SelectFiles;
                    break;
            }
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            switch (Information.CurrentFlow)
            {
                case RetrieveLogic.Flow.Flow_SelectDestination:
                    Information.CurrentFlow = RetrieveLogic.Flow.Flow_SelectVolume;
                    break;
                case RetrieveLogic.Flow.Flow_SelectFiles:
                    Information.CurrentFlow = RetrieveLogic.Flow.Flow_SelectDestination;
                    break;
            }
        }
    }
}
