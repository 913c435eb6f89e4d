/*
 * Shows the license terms and records acceptance only after the user ticks both confirmation
 * checkboxes. A successful accept closes the dialog with true and Decline closes it with false. A
 * failure to read the terms is shown in the terms box, and a failure to save acceptance keeps the
 * dialog open.
 */
using System;
using System.Windows;
using PrinoNex.Services;

namespace PrinoNex
{
    public partial class LicenseTermsWindow : Window
    {
        public LicenseTermsWindow()
        {
            InitializeComponent();

            try
            {
                txtTerms.Text = LicenseTermsAcceptanceService.GetTermsText();
            }
            catch (Exception ex)
            {
                txtTerms.Text = "Nie można odczytać warunków licencji.\n\n" + ex.Message;
            }
        }

        private void AcceptanceChanged(object sender, RoutedEventArgs e)
        {
            // The checkbox handler can run before btnAccept exists, for example while
            // InitializeComponent is still loading the window.
            if (btnAccept == null)
                return;

            // IsChecked is a nullable bool, so an undetermined checkbox state counts as unticked.
            btnAccept.IsEnabled = chkBusinessUse.IsChecked == true && chkAcceptTerms.IsChecked == true;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LicenseTermsAcceptanceService.RecordAcceptance();
                // DialogResult is set only after recording succeeds, so an exception leaves the
                // dialog open for another try.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Nie udało się zapisać akceptacji warunków.\n\n" + ex.Message,
                    "Warunki licencji",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
