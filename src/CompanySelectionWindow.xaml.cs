/*
 * Modal dialog for choosing, adding and archiving company profiles held by CompanyManager; App
 * continues only when DialogResult is true. The add form, delete confirmation, archive manager and
 * lookup spinner are overlays in this window, shown by toggling Visibility. Leaving the NIP box
 * can start a WhiteListService lookup that fills empty or incomplete fields. Saving creates and
 * selects the profile and writes its details into AppSettings.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrinoNex.Models;
using Microsoft.Win32;

namespace PrinoNex
{
    public partial class CompanySelectionWindow : Window
    {
        /// <summary>
        /// Guards LookupNewCompanyMfAsync against re-entry while a lookup is being awaited.
        /// </summary>
        private bool _mfLookupInProgress;
        /// <summary>
        /// Last NIP sent for lookup, so repeated focus changes on the same value do not repeat
        /// requests; Add_Click resets it for each new form.
        /// </summary>
        private string _lastMfLookupNip = string.Empty;

        public CompanySelectionWindow()
        {
            InitializeComponent();
            RefreshCompanies();
            lstCompanies.SelectedItem = CompanyManager.ActiveCompany;
        }

        private void RefreshCompanies()
        {
            // Nulling first forces the list to rebuild, since assigning the same collection
            // reference again would not count as a change.
            lstCompanies.ItemsSource = null;
            lstCompanies.ItemsSource = CompanyManager.Companies;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            _lastMfLookupNip = string.Empty;
            txtName.Clear();
            txtNip.Clear();
            txtAddress.Clear();
            txtIssuePlace.Clear();
            txtBank.Clear();
            txtAccount.Clear();
            txtPattern.Text = "FV/{NR}/{MM}/{YYYY}";
            cmbEnvironment.SelectedValue = "Test";
            txtToken.Clear();
            CompanyFormOverlay.Visibility = Visibility.Visible;
            txtName.Focus();
        }

        private void CancelAdd_Click(object sender, RoutedEventArgs e)
        {
            CompanyFormOverlay.Visibility = Visibility.Collapsed;
        }

        private async void NewCompanyNip_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Keeps digits only, so "123-456-32-18" becomes "1234563218" and passes the 10-digit
            // check.
            var nip = new string(txtNip.Text.Where(char.IsDigit).ToArray());
            var env = cmbEnvironment.SelectedValue as string ?? "Test";
            bool alreadyHasData = !string.IsNullOrWhiteSpace(txtName.Text) && !string.IsNullOrWhiteSpace(txtAddress.Text) && !Services.WhiteListService.IsIncompleteAddress(txtAddress.Text);
            // No lookup for a NIP that is not 10 digits, a NIP already tried, the "Test"
            // environment, or a form that already has a name and a complete address.
            if (nip.Length != 10 || nip == _lastMfLookupNip || env == "Test" || alreadyHasData) return;
            // Recorded before the await, so a failed lookup is not retried for the same NIP on the
            // next focus loss.
            _lastMfLookupNip = nip;
            await LookupNewCompanyMfAsync(nip);
        }

        private async System.Threading.Tasks.Task LookupNewCompanyMfAsync(string nip)
        {
            // This early return sits outside the try, so the finally block does not clear the flag
            // that belongs to the lookup already running.
            if (_mfLookupInProgress) return;
            try
            {
                _mfLookupInProgress = true;
                Mouse.OverrideCursor = Cursors.Wait;
                MfLookupOverlay.Visibility = Visibility.Visible;
                // Yields at Render priority so the overlay and wait cursor are painted before the
                // lookup starts.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
                var env = cmbEnvironment.SelectedValue as string ?? "Test";
                var data = await new Services.WhiteListService().FindByNipAsync(nip, env, enrichFromKrs: true);
                if (string.IsNullOrWhiteSpace(txtName.Text)) txtName.Text = data.Name; // nie nadpisuj ręcznie wpisanej nazwy
                // The NIP is always replaced by the returned value. Name and account are filled
                // only when empty, and the address also when it is incomplete.
                txtNip.Text = data.Nip;
                if (string.IsNullOrWhiteSpace(txtAddress.Text) || Services.WhiteListService.IsIncompleteAddress(txtAddress.Text))
                    txtAddress.Text = data.Address; // uzupełnij niepełny adres, ale nie nadpisuj pełnego
                if (string.IsNullOrWhiteSpace(txtAccount.Text) && data.AccountNumbers.Count > 0) txtAccount.Text = data.AccountNumbers[0];
            }
            catch (Exception ex)
            {
                // Any exception from the lookup is shown as a warning, and what the user typed
                // stays in the form.
                MessageBox.Show(ex.Message, "Nie udało się pobrać danych z MF", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                MfLookupOverlay.Visibility = Visibility.Collapsed;
                Mouse.OverrideCursor = null;
                _mfLookupInProgress = false;
            }
        }

        private void SaveCompany_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                // A missing name gets a red border and nothing is saved; ClearValue below restores
                // the styled border once the check passes.
                txtName.BorderBrush = System.Windows.Media.Brushes.Red;
                txtName.BorderThickness = new Thickness(2);
                txtName.Focus();
                return;
            }
            txtName.ClearValue(Control.BorderBrushProperty);
            txtName.ClearValue(Control.BorderThicknessProperty);

            // The save folder is read before the new company is added and selected. It is then
            // written into the settings loaded afterwards, so it carries over from the settings
            // current before the switch.
            string saveFolder = AppSettings.Load().SavePath;
            string companyName = txtName.Text.Trim();
            string nip = txtNip.Text.Trim();
            var company = CompanyManager.AddCompany(companyName, nip);
            CompanyManager.SelectCompany(company);
            CompanyManager.SelectEnvironment(cmbEnvironment.SelectedValue as string ?? "Test");

            var settings = AppSettings.Load();
            settings.SavePath = saveFolder;
            settings.CompanyName = companyName;
            settings.CompanyNip = nip;
            settings.CompanyAddress = txtAddress.Text.Trim();
            settings.CompanyBankName = txtBank.Text.Trim();
            settings.CompanyBankAccount = txtAccount.Text.Trim();
            settings.DefaultIssuePlace = txtIssuePlace.Text.Trim();
            settings.InvoiceNumberPattern = AppSettings.NormalizeInvoiceNumberPattern(txtPattern.Text);
            settings.KsefEnvironment = cmbEnvironment.SelectedValue as string ?? "Test";
            settings.SetKsefTokenForEnvironment(settings.KsefEnvironment, txtToken.Text);
            settings.Save();

            CompanyFormOverlay.Visibility = Visibility.Collapsed;
            RefreshCompanies();
            lstCompanies.SelectedItem = company;
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (lstCompanies.SelectedItem is not CompanyProfile company) return;
            // Only opens the confirmation. When a single profile remains, the confirm button is
            // disabled so the last profile cannot be archived.
            if (CompanyManager.Companies.Count <= 1)
            {
                txtDeleteMessage.Text = "Nie można zarchiwizować jedynego profilu. Najpierw dodaj drugą firmę.";
                btnConfirmDelete.IsEnabled = false;
            }
            else
            {
                btnConfirmDelete.IsEnabled = true;
                txtDeleteMessage.Text = $"Profil „{company}” zostanie przeniesiony do lokalnego archiwum.";
            }
            DeleteOverlay.Visibility = Visibility.Visible;
        }

        private void ManageArchives_Click(object sender, RoutedEventArgs e)
        {
            RefreshArchives();
            txtDeleteArchiveConfirmation.Clear();
            ArchivesOverlay.Visibility = Visibility.Visible;
        }

        private void RefreshArchives()
        {
            lstArchives.ItemsSource = null;
            lstArchives.ItemsSource = CompanyManager.GetArchivedCompanies();
        }

        private void ArchiveConfirmation_Changed(object sender, RoutedEventArgs e)
        {
            // Enabled only when an archive is selected and the trimmed text equals "USUŃ" exactly,
            // using a case-sensitive ordinal comparison.
            btnDeleteArchive.IsEnabled = string.Equals(txtDeleteArchiveConfirmation.Text.Trim(), "USUŃ", StringComparison.Ordinal)
                && lstArchives.SelectedItem != null;
        }

        private void CloseArchives_Click(object sender, RoutedEventArgs e)
        {
            ArchivesOverlay.Visibility = Visibility.Collapsed;
        }

        private void DeleteArchive_Click(object sender, RoutedEventArgs e)
        {
            // Checks the selection and the confirmation text again before the irreversible
            // deletion by folder name.
            if (lstArchives.SelectedItem is not ArchivedCompanyInfo archive || !string.Equals(txtDeleteArchiveConfirmation.Text.Trim(), "USUŃ", StringComparison.Ordinal)) return;
            CompanyManager.PermanentlyDeleteArchivedCompany(archive.FolderName);
            // Cleared so each further deletion needs the word typed again.
            txtDeleteArchiveConfirmation.Clear();
            RefreshArchives();
        }

        private void CancelDelete_Click(object sender, RoutedEventArgs e)
        {
            DeleteOverlay.Visibility = Visibility.Collapsed;
        }

        private void ConfirmDelete_Click(object sender, RoutedEventArgs e)
        {
            // Checked here as well as in Delete_Click, so the last profile is not archived even if
            // the button was enabled.
            if (CompanyManager.Companies.Count <= 1)
            {
                DeleteOverlay.Visibility = Visibility.Collapsed;
                return;
            }
            if (lstCompanies.SelectedItem is not CompanyProfile company) return;
            CompanyManager.ArchiveCompany(company);
            DeleteOverlay.Visibility = Visibility.Collapsed;
            RefreshCompanies();
            lstCompanies.SelectedItem = CompanyManager.ActiveCompany;
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (lstCompanies.SelectedItem is not CompanyProfile company) return;
            CompanyManager.SelectCompany(company);
            // Setting DialogResult closes the dialog and makes ShowDialog return true, which App
            // takes as leave to open the main window.
            DialogResult = true;
        }
    }
}
