using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LormeVia;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// Lookup logic for ErrorsDlg.xaml
    /// </summary>
    public partial class ErrorsDlg
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ErrorsDlg()
        {
            // The Errors collection already exists when the constructor finishes, so callers can
            // add to it before the dialog is shown.
            InitializeComponent();
        } // End of ErrorsDlg

        /// <summary>
        /// Gets or sets the files that were not retrieved.
        /// </summary>
        public ObservableCollection<Error> Errors
        {
            get { return _errors; }
            // This setter raises no change notice. The ListBox keeps showing whatever collection
            // it read when it loaded, so fill the existing collection rather than replacing it
            // after the window is shown.
            set { _errors = value; }
        } // End of Errors

        /// <summary>
        /// The files that were not retrieved.
        /// </summary>
        private ObservableCollection<Error> _errors = new ObservableCollection<Error>();

        /// <summary>
        /// ErrorDlg class for displaying files "Not Retieved" as ErrorCode.
        /// </summary>
        public class Error
        {
            /// <summary>
            /// File name copyed error code.
            /// </summary>
            public String File { get; private set; }

            /// <summary>
            /// The file was last modified.
            /// </summary>
            public DateTime Date { get; private set; }

            /// <summary>
            /// Erroe code for copying the file.
            /// </summary>
            public Int32 ErrorKey { get; private set; }

            /// <summary>
            /// File lenght.
            /// </summary>
            public Int64 Bytes { get; private set; }

            /// <summary>
            /// File fulldirectory name.
            /// </summary>
            public String Directory { get; private set; }

            /// <summary>
            /// Constructor.
            /// </summary>
            public Error(String file, String directory, Int64 bytes, DateTime date, Int32 errorKey)
            {
                File = file;
                // Date is stored in local time. ToLocalTime treats an Unspecified-kind value as
                // UTC and leaves a Local-kind value unchanged, so callers should pass UTC.
                Date = date.ToLocalTime();
                ErrorKey = errorKey;
                Bytes = bytes;
                Directory = directory;
            } // End of Error
        } // End of Error Class
    } // End of ErrorsDlg Class
} // End of QuateLix.Retrieve Namespace
