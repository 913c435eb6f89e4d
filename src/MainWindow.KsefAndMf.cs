/*
 * Configures the invoice list grid, applies the result of the settings dialog, and keeps the
 * white-list VAT and KRS risk badges in step for two NIP fields: the buyer on the invoice and the
 * contractor in the register. When a NIP box loses focus, the digits are extracted and any badge
 * left over from a different NIP is cleared. If ShouldAutoLookupMf allows it,
 * LookupCompanyFromMfAsync runs with a callback that fills empty fields, sets both badges and
 * saves the verification to the database. The _buyer* and _contractor* fields hold the last shown
 * status, which the badge click handlers read back.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex
{
    public partial class MainWindow
    {
        private void KonfigurujGridFaktur()
        {
            // The grid is display-only, and AutoGenerateColumns is off, so only the columns added
            // below appear. Clearing first means a repeated call rebuilds the seven columns
            // instead of appending duplicates.
            this.dgvFaktury.IsReadOnly = true;
            this.dgvFaktury.CanUserAddRows = false;
            this.dgvFaktury.CanUserDeleteRows = false;
            this.dgvFaktury.AutoGenerateColumns = false;
            this.dgvFaktury.Columns.Clear();
            // Star widths share the free width in proportion to their weights, so the buyer column
            // at 1.8 gets twice the width of the due-date column at 0.9.
            this.dgvFaktury.Columns.Add(new DataGridTextColumn
            {
                Header = "Numer",
                Binding = new Binding("Numer"),
                Width = new DataGridLength(1.2, DataGridLengthUnitType.Star)
            });
            // FindResource throws if the InvoiceStatusText style cannot be resolved from this
            // window or the application resources.
            this.dgvFaktury.Columns.Add(new DataGridTextColumn
            {
                Header = "Status KSeF",
                Binding = new Binding("Status"),
                ElementStyle = (Style)this.FindResource("InvoiceStatusText"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            this.dgvFaktury.Columns.Add(new DataGridTextColumn
            {
                Header = "Data wystawienia",
                Binding = new Binding("DataWystawienia")
                {
                    StringFormat = "dd.MM.yyyy"
                },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            this.dgvFaktury.Columns.Add(new DataGridTextColumn
            {
                Header = "Nabywca",
                Binding = new Binding("NabywcaNazwa"),
                Width = new DataGridLength(1.8, DataGridLengthUnitType.Star)
            });
            // The format "0.00" always shows two decimals, so 1234.5 is displayed as 1234.50.
            this.dgvFaktury.Columns.Add(new DataGridTextColumn
            {
                Header = "Razem do zapłaty",
                Binding = new Binding("RazemDoZaplaty")
                {
                    StringFormat = "0.00"
                },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            this.dgvFaktury.Columns.Add(new DataGridTextColumn
            {
                Header = "Termin",
                Binding = new Binding("TerminPlatnosci")
                {
                    StringFormat = "dd.MM.yyyy"
                },
                Width = new DataGridLength(0.9, DataGridLengthUnitType.Star)
            });
            this.dgvFaktury.Columns.Add(new DataGridTextColumn
            {
                Header = "Płatność",
                Binding = new Binding("StatusPlatnosci"),
                Width = new DataGridLength(1.2, DataGridLengthUnitType.Star)
            });
        }

        // ==============================================
        //                 USTAWIENIA
        // ==============================================
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The licence checks run before the dialog result is inspected, so a licence change
            // always leads to the activation screen and skips the refresh below, even when the
            // dialog was cancelled.
            SettingsWindow win = new SettingsWindow { Owner = this };
            bool? res = win.ShowDialog();
            if (win.LicenseDeactivated)
            {
                // After a deactivation, optional modules are reconfigured before the activation
                // screen is shown.
                ConfigureOptionalModules();
                PokazEkranAktywacjiLicencji("Licencja została usunięta z tego komputera. Wprowadź nowy kod aktywacyjny dla aktywnej firmy.");
                return;
            }
            if (win.LicenseActivationRequested)
            {
                PokazEkranAktywacjiLicencji("Wprowadź kod aktywacyjny dla aktywnego profilu firmy.");
                return;
            }

            // The refresh also runs when the dialog was not confirmed but still reports
            // DataChanged.
            if (res == true || win.DataChanged)
            {
                // A KSeF environment change rebuilds the whole window instead of refreshing in
                // place. The invoice draft is saved first, and Application.Current.MainWindow is
                // pointed at the new instance before this one is closed.
                if (win.EnvironmentChanged)
                {
                    SaveInvoiceDraftNow();
                    _zamykaniePotwierdzone = true;
                    var restartedWindow = new MainWindow();
                    Application.Current.MainWindow = restartedWindow;
                    restartedWindow.Show();
                    Close();
                    return;
                }

                // Settings are read again from storage because the dialog may have saved new
                // values.
                var cfg = AppSettings.Load();
                txtMiejsceWystawienia.Text = cfg.EffectiveIssuePlace;
                // A new number is assigned only when no existing invoice is open for editing, so
                // an edited invoice keeps its number.
                if (!_trybEdycjiFaktury)
                {
                    UstawNastepnyNumerFaktury();
                }

                UstawDomyslneDaneSprzedawcy();
                ZaladujRodzajeOpakowan(cfg);
                UpdateCompanyAndEnvironmentIndicator(cfg);
                ZaladujListeFaktur();
                ZaladujKartoteki();
                RefreshProductionDashboard();
            }
        }
        /// <summary>
        /// Shows the active company, the KSeF environment badge and the window title for the given
        /// settings.
        /// </summary>
        private void UpdateCompanyAndEnvironmentIndicator(AppSettings settings)
        {
            // The three elements live inside tabControlMain's control template, so they must be
            // looked up through Template.FindName and not as named fields.
            var companyLabel =
                tabControlMain.Template.FindName("txtActiveCompany", tabControlMain) as TextBlock;
            var environmentLabel =
                tabControlMain.Template.FindName("txtKsefEnvironmentBadge", tabControlMain) as TextBlock;
            var environmentBadge =
                tabControlMain.Template.FindName("KsefEnvironmentBadge", tabControlMain) as Border;

            // FindName returns null until the template has been applied. ApplyTemplate forces this
            // and the lookup is repeated once.
            if (companyLabel == null || environmentLabel == null || environmentBadge == null)
            {
                tabControlMain.ApplyTemplate();
                companyLabel =
                    tabControlMain.Template.FindName("txtActiveCompany", tabControlMain) as TextBlock;
                environmentLabel =
                    tabControlMain.Template.FindName("txtKsefEnvironmentBadge", tabControlMain) as TextBlock;
                environmentBadge =
                    tabControlMain.Template.FindName("KsefEnvironmentBadge", tabControlMain) as Border;
            }

            // If any element is still missing, the method returns without changing anything,
            // including the title.
            if (companyLabel == null || environmentLabel == null || environmentBadge == null)
            {
                return;
            }

            // With a test company identity, the label shows both names, as in "Active →
            // Effective".
            companyLabel.Text = settings.UsesTestCompanyIdentity
                ? $"{CompanyManager.ActiveCompany.Name} → {settings.EffectiveCompanyName}"
                : CompanyManager.ActiveCompany.ToString();

            // Only "Production" and "Demo" are matched exactly. Any other value, including null or
            // different casing, falls to the TEST label and amber colours.
            var (label, background, foreground) = settings.KsefEnvironment switch
            {
                "Production" => ("KSeF: PRODUKCJA",
                    Color.FromRgb(220, 252, 231), Color.FromRgb(22, 101, 52)),
                "Demo" => ("KSeF: DEMO",
                    Color.FromRgb(219, 234, 254), Color.FromRgb(30, 64, 175)),
                _ => ("KSeF: TEST",
                    Color.FromRgb(254, 243, 199), Color.FromRgb(146, 64, 14))
            };

            environmentLabel.Text = label;
            environmentBadge.Background = new SolidColorBrush(background);
            environmentLabel.Foreground = new SolidColorBrush(foreground);
            Title = $"Fakturki — {CompanyManager.ActiveCompany.Name} — {label}";
        }

        // ==============================================
        //            BIAŁA LISTA VAT / MF
        // ==============================================
        private async void BuyerNip_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Formatting characters are dropped, so "PL 123-456-32-18" becomes "1234563218".
            var nip = NormalizeNip(txtNabywcaNip.Text);
            // _buyerRiskNip is the NIP the risk badge was last set for. A different NIP clears
            // both badges so a previous buyer's status is not shown. Clearing calls SetBuyerRisk,
            // which records the current NIP again.
            if (nip != _buyerRiskNip)
            {
                SetBuyerVatStatus(string.Empty, null);
                SetBuyerRisk(string.Empty, KrsRiskLevels.NotChecked, string.Empty, null);
            }

            // Returns early unless the NIP has ten digits, differs from the last looked-up NIP,
            // the environment is not Test, and the name or address still needs data.
            if (!ShouldAutoLookupMf(nip, _lastBuyerLookupNip, txtNabywcaNazwa.Text, txtNabywcaAdres.Text))
                return;

            // The callback runs only with a found company. The NIP is remembered only when the
            // lookup reports success, so a failed lookup is retried on the next focus loss.
            if (await LookupCompanyFromMfAsync(nip, company =>
            {
                ApplyBuyerCompanyData(company);
                // One timestamp is used for the badge and the saved record, so both show the same
                // check time.
                var checkedAt = DateTime.Now;
                SetBuyerVatStatus(company.VatStatus, checkedAt);
                SetBuyerRisk(company.Krs, company.KrsRiskLevel, company.KrsRiskDetails, company.KrsRiskCheckedAt);
                // Contractor sources are reloaded only when the database reports at least one
                // updated record.
                if (SaveContractorVerification(company, checkedAt) > 0)
                    RefreshContractorSources();
            }))
            {
                _lastBuyerLookupNip = nip;
            }
        }

        private async void ContractorNip_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Same flow as the buyer handler, but it writes to the contractor register fields and
            // does not reload contractor sources after saving.
            var nip = NormalizeNip(txtKartKontrahentNip.Text);
            if (nip != _contractorRiskNip)
            {
                SetContractorVatStatus(string.Empty, null);
                SetContractorRisk(string.Empty, KrsRiskLevels.NotChecked, string.Empty, null);
            }

            if (!ShouldAutoLookupMf(nip, _lastContractorLookupNip, txtKartKontrahentNazwa.Text, txtKartKontrahentAdres.Text))
                return;

            if (await LookupCompanyFromMfAsync(nip, company =>
            {
                // A typed name is kept, the NIP is replaced with the returned one, and the address
                // is overwritten only when empty or judged incomplete.
                if (string.IsNullOrWhiteSpace(txtKartKontrahentNazwa.Text))
                    txtKartKontrahentNazwa.Text = company.Name;
                txtKartKontrahentNip.Text = company.Nip;
                if (string.IsNullOrWhiteSpace(txtKartKontrahentAdres.Text) || WhiteListService.IsIncompleteAddress(txtKartKontrahentAdres.Text))
                    txtKartKontrahentAdres.Text = company.Address;

                var checkedAt = DateTime.Now;
                SetContractorVatStatus(company.VatStatus, checkedAt);
                SetContractorRisk(company.Krs, company.KrsRiskLevel, company.KrsRiskDetails, company.KrsRiskCheckedAt);
                SaveContractorVerification(company, checkedAt);
            }))
            {
                _lastContractorLookupNip = nip;
            }
        }

        private async void RefreshBuyerVat_Click(object sender, RoutedEventArgs e)
        {
            // Manual refresh skips every ShouldAutoLookupMf condition, so it queries even for an
            // unchanged NIP, in the Test environment or with fully filled fields. It does not
            // update _lastBuyerLookupNip.
            var nip = NormalizeNip(txtNabywcaNip.Text);
            await LookupCompanyFromMfAsync(nip, company =>
            {
                ApplyBuyerCompanyData(company);
                var checkedAt = DateTime.Now;
                SetBuyerVatStatus(company.VatStatus, checkedAt);
                SetBuyerRisk(company.Krs, company.KrsRiskLevel, company.KrsRiskDetails, company.KrsRiskCheckedAt);
                if (SaveContractorVerification(company, checkedAt) > 0)
                    RefreshContractorSources();
            });
        }

        /// <summary>
        /// Fills the buyer fields from a lookup result without discarding a name the user already
        /// typed.
        /// </summary>
        private void ApplyBuyerCompanyData(PrinoNex.Services.WhiteListCompany company)
        {
            if (string.IsNullOrWhiteSpace(txtNabywcaNazwa.Text))
                txtNabywcaNazwa.Text = company.Name;

            txtNabywcaNip.Text = company.Nip;
            if (string.IsNullOrWhiteSpace(txtNabywcaAdres.Text) || WhiteListService.IsIncompleteAddress(txtNabywcaAdres.Text))
                txtNabywcaAdres.Text = company.Address;
        }

        /// <summary>
        /// Passes the VAT status, its check time and the KRS data of the returned company to the
        /// database. The returned count is what the buyer paths use to decide on a reload.
        /// </summary>
        private int SaveContractorVerification(PrinoNex.Services.WhiteListCompany company, DateTime vatCheckedAt)
        {
            return db.UpdateKontrahentVerification(
                company.Nip,
                company.VatStatus,
                vatCheckedAt,
                company.Krs,
                company.KrsRiskLevel,
                company.KrsRiskDetails,
                company.KrsRiskCheckedAt);
        }

        private void SetBuyerVatStatus(string status, DateTime? checkedAt)
        {
            // Null becomes an empty string, so GetVatLabel and GetVatColors, which call Trim,
            // always get a non-null value.
            _buyerVatStatus = status?.Trim() ?? string.Empty;
            _buyerVatStatusCheckedAt = checkedAt;
            SetVatBadge(btnBuyerVatStatus, _buyerVatStatus, checkedAt);
        }

        private void LoadBuyerVatStatusForNip(string nip)
        {
            // Matches on digits only, so stored NIPs with dashes or a country prefix still match.
            // The first match wins.
            string normalized = NormalizeNip(nip);
            var kontrahent = db.GetKontrahenci().FirstOrDefault(x => NormalizeNip(x.NIP) == normalized);
            // With no matching contractor, every argument is null, which resets both badges to the
            // not-checked state.
            SetBuyerVatStatus(kontrahent?.VatStatus, kontrahent?.VatStatusCheckedAt);
            SetBuyerRisk(kontrahent?.KrsNumber, kontrahent?.KrsRiskLevel, kontrahent?.KrsRiskDetails, kontrahent?.KrsRiskCheckedAt);
        }

        private void SetContractorVatStatus(string status, DateTime? checkedAt)
        {
            // Mirrors SetBuyerVatStatus for the register form, which uses a TextBlock inside a
            // Border. Its tooltip carries no click hint.
            _contractorVatStatus = status?.Trim() ?? string.Empty;
            _contractorVatStatusCheckedAt = checkedAt;

            string label = GetVatLabel(_contractorVatStatus);
            (Brush background, Brush foreground) = GetVatColors(_contractorVatStatus);

            txtContractorVatStatus.Text = label;
            ContractorVatBadge.Background = background;
            txtContractorVatStatus.Foreground = foreground;
            ContractorVatBadge.ToolTip = checkedAt.HasValue
                ? $"Status sprawdzony: {checkedAt.Value:dd.MM.yyyy HH:mm}"
                : "Status VAT nie został jeszcze sprawdzony.";
        }

        /// <summary>
        /// Shared by the buyer badge button. The tooltip invites a click to check or refresh,
        /// depending on whether a check time exists.
        /// </summary>
        private static void SetVatBadge(Button badge, string status, DateTime? checkedAt)
        {
            badge.Content = GetVatLabel(status);
            (Brush background, Brush foreground) = GetVatColors(status);
            badge.Background = background;
            badge.Foreground = foreground;
            badge.ToolTip = checkedAt.HasValue
                ? $"Status sprawdzony: {checkedAt.Value:dd.MM.yyyy HH:mm}. Kliknij, aby odświeżyć."
                : "Status VAT nie został jeszcze sprawdzony. Kliknij, aby sprawdzić.";
        }

        /// <summary>
        /// A blank level is stored as NotChecked, so the badge and the details popup always receive
        /// a known level.
        /// </summary>
        private void SetBuyerRisk(string krs, string level, string details, DateTime? checkedAt)
        {
            _buyerKrsNumber = krs?.Trim() ?? string.Empty;
            _buyerKrsRiskLevel = string.IsNullOrWhiteSpace(level) ? KrsRiskLevels.NotChecked : level;
            _buyerKrsRiskDetails = details?.Trim() ?? string.Empty;
            _buyerKrsRiskCheckedAt = checkedAt;
            // Records which NIP this risk belongs to; BuyerNip_LostKeyboardFocus compares against
            // it to decide whether to clear.
            _buyerRiskNip = NormalizeNip(txtNabywcaNip.Text);
            // The badge is visible only when the current NIP field holds exactly ten digits,
            // whatever the level is.
            SetRiskBadge(btnBuyerRisk, _buyerKrsRiskLevel, checkedAt, NormalizeNip(txtNabywcaNip.Text).Length == 10);
        }

        /// <summary>
        /// Contractor counterpart of SetBuyerRisk, with the same normalisation and the same
        /// ten-digit visibility rule.
        /// </summary>
        private void SetContractorRisk(string krs, string level, string details, DateTime? checkedAt)
        {
            _contractorKrsNumber = krs?.Trim() ?? string.Empty;
            _contractorKrsRiskLevel = string.IsNullOrWhiteSpace(level) ? KrsRiskLevels.NotChecked : level;
            _contractorKrsRiskDetails = details?.Trim() ?? string.Empty;
            _contractorKrsRiskCheckedAt = checkedAt;
            _contractorRiskNip = NormalizeNip(txtKartKontrahentNip.Text);
            SetRiskBadge(btnContractorRisk, _contractorKrsRiskLevel, checkedAt, NormalizeNip(txtKartKontrahentNip.Text).Length == 10);
        }

        private static void SetRiskBadge(Button badge, string level, DateTime? checkedAt, bool hasValidNip)
        {
            badge.Visibility = hasValidNip ? Visibility.Visible : Visibility.Collapsed;
            // OutsideKrs has its own label but shares the grey colours of unknown levels. Only
            // Clear, Attention and High get green, amber and red.
            badge.Content = level switch
            {
                KrsRiskLevels.Clear => "Ocena: brak ostrzeżeń",
                KrsRiskLevels.Attention => "Ocena: wymaga uwagi",
                KrsRiskLevels.High => "Ocena: wysokie ryzyko",
                KrsRiskLevels.OutsideKrs => "Ocena: poza KRS",
                _ => "Ocena: nie sprawdzono"
            };

            (Brush background, Brush foreground) = level switch
            {
                KrsRiskLevels.Clear => (new SolidColorBrush(Color.FromRgb(220, 252, 231)), new SolidColorBrush(Color.FromRgb(22, 101, 52))),
                KrsRiskLevels.Attention => (new SolidColorBrush(Color.FromRgb(254, 243, 199)), new SolidColorBrush(Color.FromRgb(146, 64, 14))),
                KrsRiskLevels.High => (new SolidColorBrush(Color.FromRgb(254, 226, 226)), new SolidColorBrush(Color.FromRgb(153, 27, 27))),
                _ => (new SolidColorBrush(Color.FromRgb(226, 232, 240)), new SolidColorBrush(Color.FromRgb(71, 85, 105)))
            };

            // The tooltip text depends only on whether a check time is known, not on the level.
            badge.Background = background;
            badge.Foreground = foreground;
            badge.ToolTip = checkedAt.HasValue
                ? $"Ocena KRS z {checkedAt.Value:dd.MM.yyyy HH:mm}. Kliknij, aby zobaczyć szczegóły."
                : "Kliknij, aby dowiedzieć się, co oznacza ta ocena.";
        }

        private void BuyerRiskBadge_Click(object sender, RoutedEventArgs e)
        {
            // Shows the values saved by the last SetBuyerRisk call, not a fresh lookup.
            ShowRiskDetails(_buyerKrsNumber, _buyerKrsRiskLevel, _buyerKrsRiskDetails, _buyerKrsRiskCheckedAt);
        }

        private void ContractorRiskBadge_Click(object sender, RoutedEventArgs e)
        {
            // When the badge sits in a register row, its DataContext is that row's record, so the
            // record's own KRS data is shown. Otherwise the form's stored values are used.
            if (sender is FrameworkElement { DataContext: Fakturki.Models.KartotekaKontrahenta selected })
            {
                ShowRiskDetails(selected.KrsNumber, selected.KrsRiskLevel, selected.KrsRiskDetails, selected.KrsRiskCheckedAt);
                return;
            }

            ShowRiskDetails(_contractorKrsNumber, _contractorKrsRiskLevel, _contractorKrsRiskDetails, _contractorKrsRiskCheckedAt);
        }

        private void ShowRiskDetails(string krs, string level, string details, DateTime? checkedAt)
        {
            // A blank level is treated as NotChecked, matching the normalisation in the Set*Risk
            // methods.
            string riskLevel = string.IsNullOrWhiteSpace(level) ? KrsRiskLevels.NotChecked : level;
            string checkedInfo = checkedAt.HasValue ? $"\nSprawdzono: {checkedAt.Value:dd.MM.yyyy HH:mm}." : string.Empty;
            string krsText = string.IsNullOrWhiteSpace(krs) ? string.Empty : "\nKRS: " + krs + ".";
            // The message is built from the level text, or from the details for Attention and High
            // when present, then the optional KRS number and check time, this colour legend and a
            // closing disclaimer.
            string legend = "\n\nZielony — brak rozpoznanych wpisów ostrzegawczych.\nPomarańczowy — wpis wymaga uwagi.\nCzerwony — likwidacja, upadłość, restrukturyzacja lub podobny poważny wpis.";

            (PopupType type, string title, string message) = riskLevel switch
            {
                KrsRiskLevels.Clear => (PopupType.Success, "Brak ostrzeżeń w KRS", "W aktualnym odpisie KRS nie znaleziono rozpoznanych wpisów ostrzegawczych."),
                KrsRiskLevels.Attention => (PopupType.Warning, "Kontrahent wymaga uwagi", string.IsNullOrWhiteSpace(details) ? "KRS zawiera wpis wymagający dodatkowego sprawdzenia." : details),
                KrsRiskLevels.High => (PopupType.Warning, "Wysokie ryzyko w KRS", string.IsNullOrWhiteSpace(details) ? "KRS zawiera poważny wpis dotyczący sytuacji podmiotu." : details),
                KrsRiskLevels.OutsideKrs => (PopupType.Info, "Podmiot poza KRS", "Biała Lista nie zwróciła numeru KRS. Tak bywa m.in. przy jednoosobowych działalnościach. Nie jest to ocena pozytywna ani negatywna."),
                _ => (PopupType.Info, "Ocena nie została wykonana", "Dane KRS nie zostały jeszcze sprawdzone. Kliknij chmurkę VAT albo użyj odświeżania w kartotece kontrahentów.")
            };

            PokazInfoPopup(type, title, message + krsText + checkedInfo + legend + "\n\nOcena jest wskazówką opartą na aktualnym KRS, a nie pełną historią zadłużenia ani gwarancją płatności.");
        }

        private static string GetVatLabel(string status)
        {
            // Matching ignores surrounding spaces and case, so " Czynny " gives "VAT: czynny". Any
            // unknown or empty status shows as not checked.
            return status.Trim().ToLowerInvariant() switch
            {
                "czynny" => "VAT: czynny",
                "zwolniony" => "VAT: zwolniony",
                "niezarejestrowany" => "VAT: niezarejestrowany",
                "wykreślony" => "VAT: wykreślony",
                _ => "VAT: nie sprawdzono"
            };
        }

        private static (Brush Background, Brush Foreground) GetVatColors(string status)
        {
            // Both "niezarejestrowany" and "wykreślony" share the red pair. Unknown statuses get
            // grey, the same as an unchecked badge.
            return status.Trim().ToLowerInvariant() switch
            {
                "czynny" => (new SolidColorBrush(Color.FromRgb(220, 252, 231)), new SolidColorBrush(Color.FromRgb(22, 101, 52))),
                "zwolniony" => (new SolidColorBrush(Color.FromRgb(254, 243, 199)), new SolidColorBrush(Color.FromRgb(146, 64, 14))),
                "niezarejestrowany" or "wykreślony" => (new SolidColorBrush(Color.FromRgb(254, 226, 226)), new SolidColorBrush(Color.FromRgb(153, 27, 27))),
                _ => (new SolidColorBrush(Color.FromRgb(226, 232, 240)), new SolidColorBrush(Color.FromRgb(71, 85, 105)))
            };
        }

        private static string NormalizeNip(string nip)
        {
            // Keeps only digit characters, and null becomes an empty string, so callers can
            // compare and measure the result without null checks.
            return new string((nip ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        private bool ShouldAutoLookupMf(string nip, string lastNip, string name, string address)
        {
            // Settings are loaded on every call. Even a new ten-digit NIP is not looked up when
            // both name and address are filled and the address is not judged incomplete.
            return nip.Length == 10
                && nip != lastNip
                && AppSettings.Load().KsefEnvironment != "Test"
                && (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(address) || WhiteListService.IsIncompleteAddress(address));
        }
    }
}
