using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// The retrieve flow's file page: the folder or search view of the chosen backup, with the
    /// name column drawn by the template RetrieveLogic picks for that view.
    /// </summary>
    public partial class Selection : UserControl
    {
        public Selection()
        {
            InitializeComponent();
        }

        public RetrieveLogic Information
        {
            get { return DataContext as RetrieveLogic; }
            set
            {
                if (Information != null)
                {
                    Information.PropertyChanged -= OnInformationPropertyChanged;
                }
                DataContext = value;
                value.PropertyChanged += OnInformationPropertyChanged;
                PART_Name.CellTemplate = value.ListViewNameTemplate;
            }
        }

        private void OnInformationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ListViewNameTemplate")
            {
                Dispatcher.BeginInvoke(new Action(() => { PART_Name.CellTemplate = Information.ListViewNameTemplate; }));
            }
        }

        private void OnSearch(object sender, RoutedEventArgs e)
        {
            // An empty search goes back to the folder view.
            if (String.IsNullOrEmpty(Information.Filter))
            {
                Information.CancelFilter();
            }
            else
            {
                Information.IsListView = false;
                Information.ApplyFilter();
            }
        }
    }
}
