/*
 * Shows a caught exception to the user and offers to copy its details, send a report, continue or
 * restart the program. The constructor fills the message and details boxes from the exception, or
 * from fixed text when it is null, and keeps the exception for a later manual report. Reports go
 * through CrashReporterService, whose returned reference decides whether sending counts as a
 * success. A fatal error removes the option to continue.
 */
using System;
using System.Diagnostics;
using System.Windows;
using PrinoNex.Services;

namespace PrinoNex
{
    public partial class CrashReportWindow : Window
    {
        private readonly Exception? _exception;

        public CrashReportWindow(Exception? ex, bool isFatal = false)
        {
            InitializeComponent();
            _exception = ex;

            // With automatic reporting on, the manual send button is hidden, so SendReport_Click
            // cannot be reached from it.
            if (CrashReporterService.IsAutomaticReportingEnabled())
            {
                txtReportStatus.Text = "Oczyszczony raport techniczny został wysłany zgodnie z ustawieniami aplikacji.";
                btnSendReport.Visibility = Visibility.Collapsed;
            }

            if (ex != null)
            {
                txtErrorMessage.Text = $"{ex.GetType().Name}: {ex.Message}";
                txtStackTrace.Text = $"{ex.GetType().FullName}: {ex.Message}\n\n{ex.StackTrace}";

                // Only one level of inner exception is added, so deeper nested exceptions do not
                // appear in the copied details.
                if (ex.InnerException != null)
                {
                    txtStackTrace.Text += $"\n\n[InnerException] {ex.InnerException.GetType().FullName}: {ex.InnerException.Message}\n{ex.InnerException.StackTrace}";
                }
            }
            else
            {
                txtErrorMessage.Text = "Wystąpił niespodziewany błąd w działaniu programu.";
                txtStackTrace.Text = "Brak szczegółów technicznych.";
            }

            // For a fatal error the user can only restart, and making Restart the default button
            // means Enter triggers it.
            if (isFatal)
            {
                btnContinue.Visibility = Visibility.Collapsed;
                btnRestart.IsDefault = true;
            }
        }

        private void CopyDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(txtStackTrace.Text);
                MessageBox.Show("Szczegóły błędu zostały skopiowane do schowka.", "Skopiowano", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        private async void SendReport_Click(object sender, RoutedEventArgs e)
        {
            if (_exception == null)
            {
                return;
            }

            // The button is disabled while the report is awaited, so repeated clicks cannot start
            // a second report.
            btnSendReport.IsEnabled = false;
            btnSendReport.Content = "Wysyłanie…";

            string reference = await CrashReporterService.ReportExceptionAsync(
                _exception,
                "Ręczne zgłoszenie z okna błędu",
                userApproved: true);

            // An empty or whitespace reference counts as a failure: the button is enabled again
            // with retry text.
            if (string.IsNullOrWhiteSpace(reference))
            {
                btnSendReport.IsEnabled = true;
                btnSendReport.Content = "Spróbuj ponownie";
                txtReportStatus.Text = "Nie udało się wysłać raportu. Szczegóły pozostały zapisane lokalnie.";
                return;
            }

            btnSendReport.Visibility = Visibility.Collapsed;
            txtReportStatus.Text = "Raport został wysłany. Numer zgłoszenia: " + reference;
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            // A true DialogResult tells the code that called ShowDialog that the user chose to
            // keep working.
            this.DialogResult = true;
            this.Close();
        }

        private void RestartApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If ProcessPath is null or blank, no new instance starts, but the application
                // still shuts down below.
                string? exe = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exe))
                {
                    Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
                }
            }
            catch { }

            // This runs even when starting the new process failed, because the empty catch above
            // swallows that error.
            Application.Current.Shutdown();
        }
    }
}
