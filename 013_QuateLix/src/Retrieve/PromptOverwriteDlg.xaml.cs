using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;
using LormeVia;
using DialogResult = System.Windows.Forms.DialogResult;
using QuateLix.Controls;

namespace QuateLix.Retrieve
{
    /// <summary>
    /// Interaction logic for PromptOverwriteDlg.xaml
    /// </summary>
    public partial class PromptOverwriteDlg
    {
        /// <summary>
        /// Prompt Overwrite dialog control.
        /// </summary>
        public PromptOverwriteDlg()
        {
            // Blurb and UseChoiceForAllOtherDuplicateFiles raise no change notice. Set them before
            // showing the dialog, because the bindings read them once when the window loads.
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the blurb.
        /// </summary>
        /// <value>The blurb.</value>
        public String Blurb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the USER desision will be used for all other duplicate files.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [use choice for all other duplicate files]; otherwise, <c>false</c>.
        /// </value>
        public Boolean UseChoiceForAllOtherDuplicateFiles  { get; set; }

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        /// <value>Overwrite Files chosen by the user.</value>
        public DialogResult Result { get; set; }

        /// <summary>
        /// Handles Skip button clicked event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void OnSkipClicked(object sender, RoutedEventArgs e)
        {
            // Skip is returned as two different values. No means skip this file only, and Ignore
            // means skip this file and every later duplicate. The caller must tell the two apart.
            Result = UseChoiceForAllOtherDuplicateFiles ? System.Windows.Forms.DialogResult.Ignore : System.Windows.Forms.DialogResult.No;
            DialogResult = true;
        }

        /// <summary>
        /// Handles Overwrite button clicked event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void OnOverwriteClicked(object sender, RoutedEventArgs e)
        {
            // Overwrite is returned as two different values. Yes means overwrite this file only,
            // and OK means overwrite this file and every later duplicate.
            Result = UseChoiceForAllOtherDuplicateFiles ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Yes;
            DialogResult = true;
        }

        /// <summary>
        /// Handles Cancel button clicked event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            // Only Cancel makes ShowDialog return false. If the window is closed from its title
            // bar, Result keeps whatever value it had before.
            Result = System.Windows.Forms.DialogResult.Cancel;
            DialogResult = false;
        }
    } // End of PromptOverwriteDlg Class
} // End of QuateLix.Retrieve Namespace
