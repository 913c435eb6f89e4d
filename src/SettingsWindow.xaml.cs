/*
 * Settings dialog that copies AppSettings into its controls in the constructor, writes them back
 * through ApplyFields, and on Save_Click validates, switches the KSeF environment if needed,
 * persists, and closes with DialogResult true. Several actions take effect at once and do not wait
 * for Save: deleting cost rules, moving documents, restoring a backup, clearing or resetting the
 * database, removing the licence and rolling back. Moving documents persists its new path by
 * itself. The public flags tell the opener which of these happened so it can reload or react after
 * the window closes. The _loading flag keeps the provider handler from acting while the
 * constructor fills the controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fakturki.Data;
using Fakturki.Models;
using Fakturki.Services;
using Microsoft.Win32;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Loaded once when the window is created. Edits collect here and reach storage only
        /// through Save, apart from the separate SavePath write in MoveDocuments_Click.
        /// </summary>
        private readonly AppSettings _settings = AppSettings.Load();
        /// <summary>
        /// Serves the number preview, cost rules, data clearing and reset.
        /// </summary>
        private readonly Database _db = new Database();
        /// <summary>
        /// True only while the constructor fills the controls, which is why
        /// EmailProvider_SelectionChanged ignores events in that period.
        /// </summary>
        private readonly bool _loading;

        /// <summary>
        /// LicenseDeactivated and LicenseActivationRequested are set just before Close without a
        /// DialogResult, so the opener must check them rather than the dialog result.
        /// </summary>
        public bool LicenseDeactivated { get; private set; }
        public bool LicenseActivationRequested { get; private set; }
        /// <summary>
        /// EnvironmentChanged is set only after CompanyManager has actually switched environments;
        /// DataChanged after a clear, reset or restore.
        /// </summary>
        public bool EnvironmentChanged { get; private set; }
        public bool DataChanged { get; private set; }

        public SettingsWindow()
        {
            // Set before InitializeComponent so selection events raised while the controls are
            // populated are ignored.
            _loading = true;
            InitializeComponent();

            txtCompanyName.Text = _settings.CompanyName;
            txtCompanyNip.Text = _settings.CompanyNip;
            txtCompanyAddress.Text = _settings.CompanyAddress;
            txtCompanyBankName.Text = _settings.CompanyBankName;
            txtCompanyBankAccount.Text = _settings.CompanyBankAccount;
            txtIssuePlace.Text = _settings.DefaultIssuePlace;
            txtTestCompanyName.Text = _settings.TestCompanyName;
            txtTestCompanyNip.Text = _settings.TestCompanyNip;
            txtTestCompanyAddress.Text = _settings.TestCompanyAddress;
            txtTestCompanyBankName.Text = _settings.TestCompanyBankName;
            txtTestCompanyBankAccount.Text = _settings.TestCompanyBankAccount;
            txtTestIssuePlace.Text = _settings.TestDefaultIssuePlace;

            chkAutoNumbering.IsChecked = _settings.UseAutomaticInvoiceNumbering;
            txtNumberPattern.Text = _settings.InvoiceNumberPattern;
            txtDefaultNotes.Text = _settings.DefaultInvoiceNotes;
            // One entry per line; ApplyFields splits the text back into a list.
            txtPackageTypes.Text = string.Join(Environment.NewLine, _settings.DepositPackageTypes);
            txtCostCategories.Text = string.Join(Environment.NewLine, _settings.CostCategories);

            txtTaxOfficeCode.Text = _settings.KodUrzeduSkarbowego;
            chkNaturalPerson.IsChecked = _settings.IsOsobaFizyczna;
            txtOwnerFirstName.Text = _settings.OwnerFirstName;
            txtOwnerLastName.Text = _settings.OwnerLastName;
            // An empty or unparsable stored date leaves the picker empty.
            dpOwnerBirthDate.SelectedDate = DateTime.TryParse(_settings.OwnerBirthDate, out var birthDate) ? birthDate : null;
            txtJpkEmail.Text = _settings.JpkEmail;

            // This may raise EmailProvider_SelectionChanged, which returns early while loading.
            // ShowEmailAccount therefore fills the account fields directly.
            cmbEmailProvider.SelectedValue = _settings.EmailProvider;
            ShowEmailAccount();
            txtEmailSubject.Text = _settings.EmailSubjectTemplate;
            txtEmailBody.Text = _settings.EmailBodyTemplate;
            txtReminderSubject.Text = _settings.PaymentReminderSubjectTemplate;
            txtReminderBody.Text = _settings.PaymentReminderBodyTemplate;

            cmbEnvironment.SelectedValue = _settings.KsefEnvironment;
            pwdTestToken.Password = _settings.TestKsefToken;
            pwdDemoToken.Password = _settings.DemoKsefToken;
            pwdProductionToken.Password = _settings.ProductionKsefToken;

            chkCrashReports.IsChecked = _settings.SendAnonymousCrashReports;
            txtSavePath.Text = _settings.SavePath;

            // Runs after the pattern box is filled, because the preview reads txtNumberPattern.
            ShowNumberPreview();
            RefreshCostRules();
            RefreshLicense();
            RefreshCrashLog();
            RefreshRollback();
            _loading = false;
        }

        // ==============================================
        //                 ZAPIS
        // ==============================================
        private void ApplyFields()
        {
            // Copies every control into _settings without persisting. Save_Click and
            // TestKsef_Click both rely on it, so a test sees the unsaved values.
            _settings.CompanyName = txtCompanyName.Text.Trim();
            _settings.CompanyNip = txtCompanyNip.Text.Trim();
            _settings.CompanyAddress = txtCompanyAddress.Text.Trim();
            _settings.CompanyBankName = txtCompanyBankName.Text.Trim();
            _settings.CompanyBankAccount = txtCompanyBankAccount.Text.Trim();
            _settings.DefaultIssuePlace = txtIssuePlace.Text.Trim();
            _settings.TestCompanyName = txtTestCompanyName.Text.Trim();
            _settings.TestCompanyNip = txtTestCompanyNip.Text.Trim();
            _settings.TestCompanyAddress = txtTestCompanyAddress.Text.Trim();
            _settings.TestCompanyBankName = txtTestCompanyBankName.Text.Trim();
            _settings.TestCompanyBankAccount = txtTestCompanyBankAccount.Text.Trim();
            _settings.TestDefaultIssuePlace = txtTestIssuePlace.Text.Trim();

            _settings.UseAutomaticInvoiceNumbering = chkAutoNumbering.IsChecked == true;
            // The pattern is normalized by AppSettings, the same call used when the field loses
            // focus.
            _settings.InvoiceNumberPattern = AppSettings.NormalizeInvoiceNumberPattern(txtNumberPattern.Text);
            _settings.DefaultInvoiceNotes = txtDefaultNotes.Text.Trim();
            _settings.DepositPackageTypes = txtPackageTypes.Text.Split('\n').ToList();
            _settings.CostCategories = txtCostCategories.Text.Split('\n').ToList();

            _settings.KodUrzeduSkarbowego = txtTaxOfficeCode.Text.Trim();
            _settings.IsOsobaFizyczna = chkNaturalPerson.IsChecked == true;
            _settings.OwnerFirstName = txtOwnerFirstName.Text.Trim();
            _settings.OwnerLastName = txtOwnerLastName.Text.Trim();
            // Stored as invariant yyyy-MM-dd, or empty when no date is picked; the constructor
            // reads it back with DateTime.TryParse.
            _settings.OwnerBirthDate = dpOwnerBirthDate.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
            _settings.JpkEmail = txtJpkEmail.Text.Trim();

            ApplyEmailFields();
            // Templates are stored untrimmed, unlike the other text fields, so their leading and
            // trailing whitespace is kept.
            _settings.EmailSubjectTemplate = txtEmailSubject.Text;
            _settings.EmailBodyTemplate = txtEmailBody.Text;
            _settings.PaymentReminderSubjectTemplate = txtReminderSubject.Text;
            _settings.PaymentReminderBodyTemplate = txtReminderBody.Text;

            // A missing selection falls back to "Test".
            _settings.KsefEnvironment = cmbEnvironment.SelectedValue as string ?? "Test";
            _settings.SetKsefTokenForEnvironment("Test", pwdTestToken.Password.Trim());
            _settings.SetKsefTokenForEnvironment("Demo", pwdDemoToken.Password.Trim());
            _settings.SetKsefTokenForEnvironment("Production", pwdProductionToken.Password.Trim());
            // KsefToken mirrors the token of whichever environment is now selected.
            _settings.KsefToken = _settings.GetKsefTokenForSelectedEnvironment();

            _settings.SendAnonymousCrashReports = chkCrashReports.IsChecked == true;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ApplyFields();

            var errors = new List<string>();
            // Both the main and the test company NIP are checksum-checked; blank ones pass.
            foreach (var nip in new[] { _settings.CompanyNip, _settings.TestCompanyNip })
            {
                if (!string.IsNullOrWhiteSpace(nip) && !JpkV7MService.IsNipChecksumValid(nip))
                    errors.Add($"NIP „{nip}” jest nieprawidłowy.");
            }
            // Mail settings are validated only when some mail data or Google OAuth is present, so
            // leaving mail unconfigured does not block saving.
            if (!string.IsNullOrWhiteSpace(_settings.EmailFromAddress) ||
                !string.IsNullOrWhiteSpace(_settings.EmailLogin) ||
                !string.IsNullOrWhiteSpace(_settings.EmailPassword) ||
                _settings.UsesGoogleOAuth)
            {
                errors.AddRange(EmailService.ValidateConfiguration(_settings));
            }
            // Any error stops before anything is persisted, although _settings already holds the
            // edited values.
            if (errors.Count > 0)
            {
                MessageBox.Show(this, string.Join(Environment.NewLine, errors), "Ustawienia nie zostały zapisane", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The environment is switched before Save. If SelectEnvironment throws, settings
                // are not saved and the error is shown.
                if (_settings.KsefEnvironment != CompanyManager.ActiveEnvironment)
                {
                    CompanyManager.SelectEnvironment(_settings.KsefEnvironment);
                    EnvironmentChanged = true;
                }
                _settings.Save();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Nie udało się zapisać ustawień");
                return;
            }

            // Setting DialogResult closes the modal window.
            DialogResult = true;
        }

        // ==============================================
        //                 FAKTURY
        // ==============================================
        private void NumberPattern_LostFocus(object sender, RoutedEventArgs e)
        {
            // Normalizing on focus loss keeps the field and the preview in the same form.
            txtNumberPattern.Text = AppSettings.NormalizeInvoiceNumberPattern(txtNumberPattern.Text);
            ShowNumberPreview();
        }

        private void ShowNumberPreview()
        {
            try
            {
                // The next number comes from the database for today's date. Any exception's
                // message is shown in place of the preview.
                txtNumberPreview.Text = "Następny numer: " + _db.GetNextInvoiceNumber(txtNumberPattern.Text, DateTime.Today);
            }
            catch (Exception ex)
            {
                txtNumberPreview.Text = ex.Message;
            }
        }

        private void RefreshCostRules()
        {
            gridCostRules.ItemsSource = _db.GetRegulyKosztow();
        }

        private void DeleteCostRule_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a selected rule.
            if (gridCostRules.SelectedItem is not RegulaKosztu rule) return;
            if (!Confirm($"Usunąć regułę kosztu dla „{rule.SprzedawcaNazwa}” (NIP {rule.SprzedawcaNip})?")) return;
            // The rule is deleted in the database at once, whether or not settings are saved
            // later.
            _db.DeleteRegulaKosztu(rule.Id);
            RefreshCostRules();
        }

        // ==============================================
        //                 E-MAIL
        // ==============================================
        private void ApplyEmailFields()
        {
            _settings.EmailSenderName = txtEmailSenderName.Text.Trim();
            _settings.EmailFromAddress = txtEmailFrom.Text.Trim();
            _settings.EmailLogin = txtEmailLogin.Text.Trim();
            _settings.EmailPassword = pwdEmailPassword.Password;
            _settings.EmailSmtpHost = txtSmtpHost.Text.Trim();
            // A non-numeric port becomes 0, which ShowEmailAccount later replaces with the
            // provider preset's port.
            _settings.EmailSmtpPort = int.TryParse(txtSmtpPort.Text.Trim(), out var port) ? port : 0;
            // A missing selection keeps the previous security setting.
            _settings.EmailSecurity = cmbSmtpSecurity.SelectedValue as string ?? _settings.EmailSecurity;
        }

        private void ShowEmailAccount()
        {
            var preset = EmailService.GetProviderPreset(_settings.EmailProvider);
            txtEmailHint.Text = preset.Hint;
            txtEmailSenderName.Text = _settings.EmailSenderName;
            txtEmailFrom.Text = _settings.EmailFromAddress;
            txtEmailLogin.Text = _settings.EmailLogin;
            pwdEmailPassword.Password = _settings.EmailPassword;
            // Blank host, port 0 and blank security fall back to the provider preset. For example,
            // a stored port of 0 shows the preset port instead.
            txtSmtpHost.Text = string.IsNullOrWhiteSpace(_settings.EmailSmtpHost) ? preset.Host : _settings.EmailSmtpHost;
            txtSmtpPort.Text = (_settings.EmailSmtpPort > 0 ? _settings.EmailSmtpPort : preset.Port).ToString(CultureInfo.InvariantCulture);
            cmbSmtpSecurity.SelectedValue = string.IsNullOrWhiteSpace(_settings.EmailSecurity) ? preset.Security : _settings.EmailSecurity;
            // The Google panel is shown only for the Gmail preset.
            GooglePanel.Visibility = preset.Provider == "Gmail" ? Visibility.Visible : Visibility.Collapsed;
            ShowGoogleStatus();
        }

        private void ShowGoogleStatus()
        {
            // "Connected" depends only on whether a refresh token is stored.
            txtGoogleStatus.Text = string.IsNullOrWhiteSpace(_settings.GoogleRefreshToken)
                ? "Konto Google nie jest połączone."
                : $"Połączono konto Google {_settings.GoogleAccountEmail}";
        }

        private void EmailProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            // Order matters: the current fields are first copied into the old provider's account
            // and stored, then the new account is selected and shown. Without this step, edits
            // made for the previous provider would be lost.
            ApplyEmailFields();
            _settings.StoreCurrentEmailAccount();
            _settings.SelectEmailAccount(cmbEmailProvider.SelectedValue as string);
            ShowEmailAccount();
        }

        private async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            try
            {
                button.IsEnabled = false;
                var refreshToken = await new GoogleOAuthService().SignInAsync(CancellationToken.None);
                // An empty token leaves the settings unchanged.
                if (string.IsNullOrWhiteSpace(refreshToken)) return;
                _settings.GoogleRefreshToken = refreshToken;
                // The account e-mail recorded is the From field's text, not one returned by the
                // sign-in.
                _settings.GoogleAccountEmail = txtEmailFrom.Text.Trim();
                ShowGoogleStatus();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Nie udało się połączyć konta Google");
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private void GoogleSignOut_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the in-memory settings; the change is persisted on Save.
            _settings.GoogleRefreshToken = string.Empty;
            _settings.GoogleAccountEmail = string.Empty;
            ShowGoogleStatus();
        }

        private async void TestEmail_Click(object sender, RoutedEventArgs e)
        {
            // Validation uses the current field values and stops before any network call.
            ApplyEmailFields();
            var errors = EmailService.ValidateConfiguration(_settings);
            if (errors.Count > 0)
            {
                ShowError(string.Join(Environment.NewLine, errors), "Uzupełnij ustawienia poczty");
                return;
            }

            var button = (Button)sender;
            try
            {
                button.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                var result = await new EmailService().TestConnectionAsync(_settings);
                // The wording depends on whether the connection skipped the server certificate
                // revocation check.
                MessageBox.Show(this,
                    result.RevocationCheckSkipped
                        ? "Połączenie działa. Nie udało się sprawdzić odwołania certyfikatu serwera, więc połączono bez tego sprawdzenia."
                        : "Połączenie z serwerem poczty działa.",
                    "Test połączenia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Test połączenia z pocztą nie powiódł się");
            }
            finally
            {
                Mouse.OverrideCursor = null;
                button.IsEnabled = true;
            }
        }

        // ==============================================
        //                 KSeF
        // ==============================================
        private async void TestKsef_Click(object sender, RoutedEventArgs e)
        {
            // Copies all fields, not just KSeF, so the test uses the unsaved environment and
            // tokens.
            ApplyFields();
            var button = (Button)sender;
            try
            {
                button.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                await new KsefApiService(_settings).TestConnectionAsync();
                MessageBox.Show(this, "Połączenie z KSeF działa.", "Test połączenia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Test połączenia z KSeF nie powiódł się");
            }
            finally
            {
                Mouse.OverrideCursor = null;
                button.IsEnabled = true;
            }
        }

        // ==============================================
        //                 LICENCJA I RAPORTY BŁĘDÓW
        // ==============================================
        private void RefreshLicense()
        {
            var licenseService = new LicenseService();
            var license = licenseService.LoadLicense();
            // Shows either a lifetime notice or the expiry date, plus whether the licence is
            // activated.
            txtLicenseInfo.Text = license == null
                ? "Brak licencji aktywnej firmy na tym komputerze."
                : $"NIP: {license.Nip}\nKlient: {license.ClientName}\n" +
                  (license.IsLifetime ? "Licencja bezterminowa" : $"Ważna do: {license.ExpiresAt:dd.MM.yyyy}") +
                  $"\nStatus: {(licenseService.IsLicenseActivated() ? "aktywna" : "nieaktywna")}";
            txtLicensePath.Text = licenseService.GetLicenseFilePath();
            // Removal is possible only when a licence file was loaded.
            btnRemoveLicense.IsEnabled = license != null;
        }

        private void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Activation is left to the opener; the window just flags the request and closes.
            LicenseActivationRequested = true;
            Close();
        }

        private void RemoveLicense_Click(object sender, RoutedEventArgs e)
        {
            // The window closes without saving, so other edits are dropped, as the prompt warns.
            if (!Confirm("Licencja aktywnej firmy zostanie usunięta z tego komputera. Niezapisane zmiany ustawień zostaną pominięte. Kontynuować?")) return;
            new LicenseService().RemoveLicense();
            LicenseDeactivated = true;
            Close();
        }

        private void RefreshCrashLog()
        {
            txtCrashLogPath.Text = CrashReporterService.LocalLogPath;
            // The delete button is enabled only when the local log exists.
            btnDeleteCrashLog.IsEnabled = CrashReporterService.LocalLogExists;
        }

        private void DeleteCrashLog_Click(object sender, RoutedEventArgs e)
        {
            if (!Confirm("Usunąć lokalny dziennik błędów?")) return;
            try
            {
                CrashReporterService.DeleteLocalLog();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Nie udało się usunąć dziennika");
            }
            // Runs even after a failure so the button reflects whether the file still exists.
            RefreshCrashLog();
        }

        // ==============================================
        //                 DANE
        // ==============================================
        private async void MoveDocuments_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Wybierz nowy folder dokumentów" };
            if (dialog.ShowDialog(this) != true) return;

            var newPath = dialog.FolderName;
            var company = CompanyManager.ActiveCompany;
            // Both roots are the active company's folder, built from its id and NIP under the old
            // and new base path.
            var source = DocumentStorageService.GetCompanyRoot(_settings.SavePath, company.Id, company.Nip);
            var destination = DocumentStorageService.GetCompanyRoot(newPath, company.Id, company.Nip);
            var count = DocumentStorageMigrationService.CountFiles(source);
            if (!Confirm($"Dokumenty firmy (plików: {count}) zostaną przeniesione do folderu:\n{destination}\n\nKontynuować?")) return;

            var button = (Button)sender;
            try
            {
                button.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                // The callback loads settings afresh and saves only the new SavePath, so it does
                // not write the window's other unsaved edits.
                var result = await DocumentStorageMigrationService.MigrateAsync(source, destination, () =>
                {
                    var saved = AppSettings.Load();
                    saved.SavePath = newPath;
                    saved.Save();
                });
                // The in-memory copy is updated too, so a later Save keeps the new path instead of
                // restoring the old one.
                _settings.SavePath = newPath;
                txtSavePath.Text = newPath;
                MessageBox.Show(this,
                    $"Przeniesiono plików: {result.FileCount}." + (string.IsNullOrWhiteSpace(result.Warning) ? string.Empty : "\n\n" + result.Warning),
                    "Folder dokumentów", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Nie udało się przenieść dokumentów");
            }
            finally
            {
                Mouse.OverrideCursor = null;
                button.IsEnabled = true;
            }
        }

        private void RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Wybierz kopię bazy danych",
                Filter = "Kopia bazy danych (*.db)|*.db",
                InitialDirectory = BackupService.BackupFolder
            };
            if (dialog.ShowDialog(this) != true) return;
            if (!Confirm("Bieżąca baza danych zostanie zastąpiona wybraną kopią (wcześniej zostanie zapisana jej kopia). Kontynuować?")) return;
            try
            {
                // After the restore, cost rules are reloaded from the restored database and
                // DataChanged tells the opener to reload its data.
                new BackupService().RestoreBackup(dialog.FileName);
                DataChanged = true;
                RefreshCostRules();
                MessageBox.Show(this, "Kopia bazy danych została przywrócona.", "Przywracanie kopii", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Nie udało się przywrócić kopii");
            }
        }

        private void ClearData_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must name a DataScope member, otherwise Enum.Parse throws. Any
            // scope other than invoices and contractors is described as the item catalogue.
            var scope = Enum.Parse<Database.DataScope>((string)((Button)sender).Tag);
            var what = scope switch
            {
                Database.DataScope.Invoices => "wszystkie faktury",
                Database.DataScope.Contractors => "wszystkich kontrahentów",
                _ => "cały katalog pozycji"
            };
            if (!Confirm($"Usunąć {what} w środowisku {CompanyManager.ActiveEnvironment}? Tej operacji nie można cofnąć.")) return;
            try
            {
                // Clears only the chosen scope in the active environment's database, as the prompt
                // states.
                _db.Clear(scope);
                DataChanged = true;
                MessageBox.Show(this, "Dane zostały usunięte.", "Ustawienia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Nie udało się usunąć danych");
            }
        }

        private void ResetDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (!Confirm($"Cała baza danych środowiska {CompanyManager.ActiveEnvironment} zostanie usunięta i utworzona od nowa. Tej operacji nie można cofnąć. Kontynuować?")) return;
            try
            {
                // Recreates the whole database of the active environment, after which cost rules
                // are reloaded as empty or default.
                _db.Reset();
                DataChanged = true;
                RefreshCostRules();
                MessageBox.Show(this, "Baza danych została utworzona od nowa.", "Ustawienia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message, "Nie udało się zresetować bazy");
            }
        }

        private void RefreshRollback()
        {
            // A null result means no earlier version is stored; it also disables the rollback
            // button.
            var rollback = UpdateService.PobierzDostepnyRollback();
            txtRollback.Text = rollback == null
                ? "Brak poprzedniej wersji do przywrócenia."
                : $"Można przywrócić wersję {rollback.Version} (zapisaną {rollback.CreatedAt:dd.MM.yyyy HH:mm}).";
            btnRollback.IsEnabled = rollback != null;
        }

        private void Rollback_Click(object sender, RoutedEventArgs e)
        {
            if (!Confirm("Program zostanie zamknięty i uruchomiony ponownie w poprzedniej wersji. Kontynuować?")) return;
            // The application shuts down only if launching the rollback succeeded; otherwise its
            // error message is shown.
            if (!UpdateService.UruchomRollback(out var error))
            {
                ShowError(error, "Nie udało się przywrócić poprzedniej wersji");
                return;
            }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// True only when the user answers Yes.
        /// </summary>
        private bool Confirm(string message)
            => MessageBox.Show(this, message, "Ustawienia", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

        private void ShowError(string message, string title)
            => MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
