using System;
using System.Windows.Controls;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// The retrieve flow's destination page: back to the original place, or into the retrieve
    /// folder (App.RetrieveLocation), which the hosted RetrieveFolder page browses and applies.
    /// </summary>
    public partial class SelectDestination : UserControl
    {
        public SelectDestination()
        {
            InitializeComponent();
        }

        public RetrieveLogic Information
        {
            get { return DataContext as RetrieveLogic; }
            set { DataContext = value; }
        }
    }
}
