using System.Windows;
using System.Windows.Controls;
using QuateLix.Controls;

namespace QuateLix.OnBoarding
{
    /// <summary>
    /// Interaction logic for Finished.xaml
    /// </summary>
    public partial class Finished : WorkPanel
    {
        /// <summary>
        /// Final page of the first-run wizard; it carries no logic of its own.
        /// </summary>
        public Finished()
        {
            InitializeComponent();
        }
    }
}
