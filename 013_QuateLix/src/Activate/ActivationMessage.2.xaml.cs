/*
 * Shows a title, a message and an error flag through bindable properties, and routes Next when OK
 * is pressed.
 */
using System.ComponentModel;
using System.Windows;
using QuateLix.Controls;
using QuateLix.Utilities;

namespace QuateLix.Activate
{
    public partial class ActivationMessage : WorkPanel, INotifyPropertyChanged
    {
        /// <summary>
        /// The backing fields are static, so a value set through any instance is read by every
        /// instance. PropertyChanged fires only on the instance whose setter ran.
        /// </summary>
        static string _title = string.Empty, _message = string.Empty;
        static bool _isError = false;

        public ActivationMessage()
        {
            InitializeComponent();
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }
        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public bool IsError
        {
            get { return _isError; }
            set
            {
                _isError = value;
                OnPropertyChanged("IsError");
            }
        }

        #endregion

        /// <summary>
        /// Sets the three properties in turn, and each setter raises its own change notification.
        /// </summary>
        public void SetInfo(string title, string msg, bool isError = false)
        {
            Title = title;
            Message = msg;
            IsError = isError;
        }
        private void OnOK(object sender, RoutedEventArgs e)
        {
            CommandLibrary.Next.ExecuteIfValid(null, this);
        }
    }
}
