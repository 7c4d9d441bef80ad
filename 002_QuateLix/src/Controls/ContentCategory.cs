/*
 * Holds a byte count as the TotalBytes dependency property, which redraws the element when it
 * changes and binds two-way by default. It also exposes a PropertyChanged event and a helper that
 * raises it for a given name.
 */
#region Using Directives
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
#endregion //Using Directives

namespace QuateLix.Controls
{
    public class ContentCategory : FrameworkElement, INotifyPropertyChanged
    {
        static ContentCategory ()
        {
            // The default is 0L, so TotalBytes starts at zero.
            var mainMetadata = new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault);
            TotalBytesProperty = DependencyProperty.Register("TotalBytes", typeof(long), typeof(ContentCategory), mainMetadata);
        }

        #region Properties
        public long TotalBytes
        {
            get { return (long)GetValue(TotalBytesProperty); }
            set
            {
                SetValue(TotalBytesProperty, value);
            }
        }
        #endregion Properties

        #region Dependency Properties
        public static DependencyProperty TotalBytesProperty;
        #endregion //Dependency Properties

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Methods
        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local so the null check and the call use the same
            // delegate even if a subscriber is removed in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion //Methods
    }
}
