/*
 * Extends the main window with company lookup by NIP, checks run on an invoice before KSeF,
 * company switching, and the optional warehouse and costs screens. ConfigureOptionalModules reads
 * the "warehouse" licence feature into _warehouseEnabled, shows or hides the related controls, and
 * drops the cached repository when the feature is off. Warehouse actions check that flag and reach
 * storage through the lazily created Warehouse property. After a change to stock, the product grid
 * is reloaded, and usually the catalogues and the invoice or cost lists as well. Writing actions
 * stop first when _licenseReadOnly is set, and caught service errors are shown as warning popups.
 */
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrinoNex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Fetches company data for a NIP through WhiteListService, using the configured KSeF
        /// environment. It hands the result to the caller's apply callback, then sums up the VAT,
        /// GUS and KRS outcomes in a popup. Returns true when the fetch and apply succeed. Returns
        /// false when a lookup is already running, or after showing the error message when anything
        /// throws.
        /// </summary>
        private async Task<bool> LookupCompanyFromMfAsync(string nip, Action<WhiteListCompany> apply)
        {
            // Re-entry guard: a second call during a lookup returns false at once without touching
            // the overlay or cursor, so only the first call's finally block resets them.
            if (_mfLookupInProgress) return false;
            try
            {
                _mfLookupInProgress = true;
                Mouse.OverrideCursor = Cursors.Wait;
                MfLookupOverlay.Visibility = Visibility.Visible;
                // Gives the dispatcher a render pass so the overlay and wait cursor are drawn
                // before the lookup starts.
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
                var settings = AppSettings.Load();
                var result = await new WhiteListService().FindByNipAsync(nip, settings.KsefEnvironment, true);
                // apply runs before the popup is built, so the caller's fields are already filled
                // when the summary appears; an exception from apply skips the popup and goes to
                // the catch.
                apply(result);
                var status = string.IsNullOrWhiteSpace(result.VatStatus) ? "brak informacji" : result.VatStatus;
                // A GUS failure outranks applied KRS data: with GusLookupFailed and KrsDataApplied
                // both true, the title still reports the GUS failure.
                var title = result.GusLookupFailed ? "Sprawdzono VAT, ale GUS nie zwrócił danych" : result.KrsDataApplied ? "Sprawdzono dane firmy, VAT i KRS" : "Sprawdzono dane firmy i VAT";
                var gusInfo = result.GusDataApplied ? $"Nazwa, REGON {result.Regon} i adres pochodzą z GUS BIR.\n" : result.GusLookupFailed ? "GUS chwilowo nie zwrócił nazwy i adresu. Możesz spróbować ponownie, klikając status VAT.\n" : string.Empty;
                // Any risk level other than the four named ones falls to the default "could not
                // check" text.
                var krsInfo = result.KrsRiskLevel switch { KrsRiskLevels.Clear => "\nOcena KRS: brak rozpoznanych wpisów ostrzegawczych.", KrsRiskLevels.Attention => "\nOcena KRS: wymaga uwagi — kliknij chmurkę Ocena, aby zobaczyć szczegóły.", KrsRiskLevels.High => "\nOcena KRS: wysokie ryzyko — kliknij chmurkę Ocena, aby zobaczyć szczegóły.", KrsRiskLevels.OutsideKrs => "\nOcena KRS: podmiot poza KRS.", _ => "\nOcena KRS: nie udało się sprawdzić." };
                // The warning style is used when GUS failed or the KRS level is Attention or High;
                // Clear, OutsideKrs and any other level keep the info style.
                var popupType = result.GusLookupFailed || result.KrsRiskLevel is KrsRiskLevels.Attention or KrsRiskLevels.High ? PopupType.Warning : PopupType.Info;
                PokazInfoPopup(popupType, title, $"{gusInfo}Status VAT: {status}.{krsInfo}");
                return true;
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Nie udało się pobrać danych firmy", ex.Message);
                return false;
            }
            finally
            {
                // Runs on both the success and the exception path, so the overlay, the cursor
                // override and the re-entry flag are released for the next lookup.
                MfLookupOverlay.Visibility = Visibility.Collapsed;
                Mouse.OverrideCursor = null;
                _mfLookupInProgress = false;
            }
        }

        /// <summary>
        /// Switches the active company by opening the selection dialog, then replacing this window
        /// with a new MainWindow instance.
        /// </summary>
        private async void BtnChangeCompany_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation only when the form has unsaved edits; declining leaves the
            // current window as it is.
            if (_formularzZmodyfikowany && !await PokazConfirmPopupAsync("Zmiana firmy", "Niezapisane zmiany formularza zostaną utracone. Zmienić firmę?", "Zmień", "Anuluj", false, true))
            {
                return;
            }
            // The id is captured before the dialog so a change of active company can be detected
            // after it closes.
            var companyId = CompanyManager.ActiveCompany.Id;
            var dialog = new CompanySelectionWindow { Owner = this };
            if (!dialog.ShowDialog() == true && CompanyManager.ActiveCompany.Id == companyId)
            {
                return;
            }
            // Set before Close so closing this window is treated as already confirmed.
            _zamykaniePotwierdzone = true;
            var window = new MainWindow();
            // The new window becomes Application.MainWindow before this one closes, so the window
            // being closed is no longer the registered main window.
            System.Windows.Application.Current.MainWindow = window;
            window.Show();
            Close();
        }

        /// <summary>
        /// Gathers every problem with the invoice instead of stopping at the first one, and
        /// outlines each faulty input control in red through ZaznaczBlad. An empty list means the
        /// invoice passed. Problems with items only add messages, because no single control stands
        /// for an item.
        /// </summary>
        private List<string> WalidujFakturePrzedKsef(Faktura faktura)
        {
            var bledy = new List<string>();
            // Borders on all checked controls are cleared first, so highlights from an earlier run
            // disappear once the field has been corrected.
            var kontrolki = new System.Windows.Controls.Control[] { txtNumerFaktury, txtMiejsceWystawienia, txtSprzedawcaNip, txtSprzedawcaNazwa, txtSprzedawcaAdres, txtKonto, txtNabywcaNip, txtNabywcaNazwa, txtNabywcaAdres, dtpDataWystawienia, dtpDataWykonaniaUslugi, dtpTerminPlatnosci };
            foreach (var kontrolka in kontrolki)
            {
                kontrolka.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
                kontrolka.ClearValue(System.Windows.Controls.Control.BorderThicknessProperty);
            }

            if (string.IsNullOrWhiteSpace(faktura.Numer))
            {
                bledy.Add("Brak numeru faktury.");
                ZaznaczBlad(txtNumerFaktury);
            }

            if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.NIP))
            {
                bledy.Add("Sprzedawca: brak NIP.");
                ZaznaczBlad(txtSprzedawcaNip);
            }
            else
            {
                // Dashes and spaces are removed before counting, so "123-456-78-90" passes as 10
                // digits; other separators, such as dots, still fail the length or digit test.
                var nip = faktura.Sprzedawca.NIP.Replace("-", "").Replace(" ", "");
                if (nip.Length != 10)
                {
                    bledy.Add("Sprzedawca: NIP musi mieć dokładnie 10 cyfr.");
                    ZaznaczBlad(txtSprzedawcaNip);
                }
                else if (!nip.All(char.IsDigit))
                {
                    bledy.Add("Sprzedawca: NIP może zawierać tylko cyfry.");
                    ZaznaczBlad(txtSprzedawcaNip);
                }
                else
                {
                    // The licence check is reached only by a well-formed seller NIP. The licence
                    // must exist, must be activated and must match the profile NIP from settings.
                    var settings = AppSettings.Load();
                    var license = new LicenseService().LoadLicense();
                    // Non-digits are stripped from the profile NIP, so a stored "123-456-78-90"
                    // compares equal to a licence NIP of "1234567890".
                    var profileNip = new string(settings.CompanyNip.Where(char.IsDigit).ToArray());
                    // Outside the Test environment, the NIP on the invoice must also equal the
                    // licensed NIP; in Test, any well-formed seller NIP passes once the profile
                    // licence is valid.
                    if (license == null || !new LicenseService().IsLicenseActivated() || license.Nip != profileNip)
                    {
                        bledy.Add("Aktywny profil firmy nie ma ważnej licencji dla swojego NIP-u.");
                        ZaznaczBlad(txtSprzedawcaNip);
                    }
                    else if (!string.Equals(settings.KsefEnvironment, "Test", StringComparison.OrdinalIgnoreCase) && nip != license.Nip)
                    {
                        bledy.Add($"NIP sprzedawcy {nip} nie jest zgodny z licencją dla NIP {license.Nip}.");
                        ZaznaczBlad(txtSprzedawcaNip);
                    }
                }
            }
            if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.Nazwa))
            {
                bledy.Add("Sprzedawca: brak nazwy.");
                ZaznaczBlad(txtSprzedawcaNazwa);
            }
            if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.Adres))
            {
                bledy.Add("Sprzedawca: brak adresu.");
                ZaznaczBlad(txtSprzedawcaAdres);
            }

            if (string.IsNullOrWhiteSpace(faktura.Nabywca.NIP))
            {
                bledy.Add("Nabywca: brak NIP.");
                ZaznaczBlad(txtNabywcaNip);
            }
            else
            {
                // The buyer NIP gets the same format checks as the seller's, but no licence
                // comparison.
                var nip = faktura.Nabywca.NIP.Replace("-", "").Replace(" ", "");
                if (nip.Length != 10)
                {
                    bledy.Add("Nabywca: NIP musi mieć dokładnie 10 cyfr.");
                    ZaznaczBlad(txtNabywcaNip);
                }
                else if (!nip.All(char.IsDigit))
                {
                    bledy.Add("Nabywca: NIP może zawierać tylko cyfry.");
                    ZaznaczBlad(txtNabywcaNip);
                }
            }
            if (string.IsNullOrWhiteSpace(faktura.Nabywca.Nazwa))
            {
                bledy.Add("Nabywca: brak nazwy.");
                ZaznaczBlad(txtNabywcaNazwa);
            }
            if (string.IsNullOrWhiteSpace(faktura.Nabywca.Adres))
            {
                bledy.Add("Nabywca: brak adresu.");
                ZaznaczBlad(txtNabywcaAdres);
            }

            if (string.IsNullOrWhiteSpace(faktura.MiejsceWystawienia))
            {
                bledy.Add("Brak miejsca wystawienia faktury.");
                ZaznaczBlad(txtMiejsceWystawienia);
            }
            // Corrections skip this check. Only the date parts are compared, so a due date on the
            // issue day passes whatever the time component.
            if (!faktura.CzyKorekta && faktura.TerminPlatnosci.Date < faktura.DataWystawienia.Date)
            {
                bledy.Add("Termin płatności nie może być wcześniejszy niż data wystawienia.");
                ZaznaczBlad(dtpTerminPlatnosci);
            }
            if (string.Equals(faktura.RodzajPlatnosci, "Przelew", StringComparison.OrdinalIgnoreCase))
            {
                // An account is required only for transfer payments. Spaces and dashes are
                // removed, then 15 to 34 letters or digits are accepted: 26 digits written in
                // groups of four pass, while 14 characters fail. A null account becomes empty and
                // fails on length.
                var account = (faktura.Sprzedawca.Konto ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty);
                if (account.Length is < 15 or > 34 || !account.All(char.IsLetterOrDigit))
                {
                    bledy.Add("Sprzedawca: podaj prawidłowy numer konta dla płatności przelewem.");
                    ZaznaczBlad(txtKonto);
                }
            }

            if (faktura.Pozycje == null || faktura.Pozycje.Count == 0)
            {
                bledy.Add("Faktura musi mieć przynajmniej jedną pozycję.");
            }
            else
            {
                // Each item is checked on its own and can add up to three messages; the quantity
                // rule does not apply to corrections.
                foreach (var pozycja in faktura.Pozycje)
                {
                    if (string.IsNullOrWhiteSpace(pozycja.Nazwa))
                        bledy.Add("Pozycja faktury: brak nazwy.");
                    if (!faktura.CzyKorekta && pozycja.Ilosc <= 0)
                        bledy.Add($"Pozycja {pozycja.Nazwa}: ilość musi być większa od 0.");
                    if (pozycja.CenaNetto < 0)
                        bledy.Add($"Pozycja {pozycja.Nazwa}: cena netto nie może być ujemna.");
                }
            }

            // Corrections may total zero or less; any other invoice needs a positive gross sum.
            if (!faktura.CzyKorekta && faktura.SumaBrutto <= 0)
            {
                bledy.Add("Suma brutto musi być większa od 0.");
            }

            return bledy;
        }

        /// <summary>
        /// Sets a red border two units wide as a local value; WalidujFakturePrzedKsef clears both
        /// properties at the start of each run to undo it.
        /// </summary>
        private static void ZaznaczBlad(System.Windows.Controls.Control kontrolka)
        {
            kontrolka.BorderBrush = Brushes.Red;
            kontrolka.BorderThickness = new Thickness(2);
        }

        /// <summary>
        /// Loads the licence once and shows or hides each warehouse control according to the
        /// "warehouse" feature; a null licence counts as disabled. The null checks let the method
        /// skip any control field that is still null.
        /// </summary>
        private void ConfigureOptionalModules()
        {
            var license = new LicenseService().LoadLicense();
            _warehouseEnabled = license?.HasFeature("warehouse") == true;
            if (tabWarehouse != null)
            {
                tabWarehouse.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

            if (warehouseReportCard != null)
            {
                warehouseReportCard.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

            if (btnAddCostToWarehouse != null)
            {
                btnAddCostToWarehouse.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

            if (warehouseCatalogFields != null)
            {
                warehouseCatalogFields.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

            if (pnlWarehouseEffect != null)
            {
                pnlWarehouseEffect.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

            if (btnInvoiceWarehouseEffect != null)
            {
                btnInvoiceWarehouseEffect.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

            if (txtSelectedWarehouseStock != null)
            {
                txtSelectedWarehouseStock.Visibility = _warehouseEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

            if (!_warehouseEnabled)
            {
                // With the cached repository dropped, the next access through Warehouse creates a
                // new instance instead of reusing the old one.
                _warehouseRepository = null;
            }
        }

        /// <summary>
        /// Creates the repository on first use and keeps it until ConfigureOptionalModules clears
        /// the field.
        /// </summary>
        private WarehouseRepository Warehouse => _warehouseRepository ??= new WarehouseRepository();

        /// <summary>
        /// Reloads the product grid from the repository; does nothing when the module is off or the
        /// grid is null.
        /// </summary>
        private void RefreshWarehouse()
        {
            if (!_warehouseEnabled || dgvWarehouse == null)
            {
                return;
            }

            dgvWarehouse.ItemsSource = Warehouse.GetProducts();
        }

        private void RefreshWarehouse_Click(object sender, RoutedEventArgs e) => RefreshWarehouse();

        /// <summary>
        /// History needs only a selected product. Recording a movement also needs write access, so
        /// in read-only mode only history stays enabled.
        /// </summary>
        private void WarehouseSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selected = dgvWarehouse.SelectedItem is WarehouseProductSummary;
            btnWarehouseHistory.IsEnabled = selected;
            btnWarehouseMovement.IsEnabled = selected && !_licenseReadOnly;
        }

        private void OpenWarehouseMovement_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly) { ShowReadOnlyNotice(); return; }
            if (!(dgvWarehouse.SelectedItem is WarehouseProductSummary product))
            {
                return;
            }

            // The dialog gets the shared repository and the selected product; stock and catalogues
            // are reloaded only when the dialog is confirmed.
            var window = new WarehouseMovementWindow(Warehouse, product) { Owner = this };
            if (window.ShowDialog() == true)
            {
                RefreshWarehouse();
                ZaladujKartoteki();
                PokazInfoPopup(PopupType.Success, "Ruch zapisany", "Stan magazynowy został zaktualizowany, a operacja jest widoczna w historii produktu.");
            }
        }

        /// <summary>
        /// On confirmation, stock, catalogues and the cost list are all reloaded, because the popup
        /// text says the purchase may also be recorded as a cost.
        /// </summary>
        private void OpenManualWarehousePurchase_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly) { ShowReadOnlyNotice(); return; }
            if (!_warehouseEnabled) return;
            var window = new WarehouseImportWindow(Warehouse) { Owner = this };
            if (window.ShowDialog() == true)
            {
                RefreshWarehouse();
                ZaladujKartoteki();
                LoadCosts();
                PokazInfoPopup(PopupType.Success, "Zakup przyjęty", "Utworzono dokument PZ. Jeśli zaznaczono ujęcie w kosztach, faktura ma status „Do klasyfikacji”.");
            }
        }

        private void AddManualCost_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly) { ShowReadOnlyNotice(); return; }
            // Passes true plus the current warehouse flag. The Warehouse property is read here
            // even with the module off, which creates a repository instance.
            var window = new WarehouseImportWindow(Warehouse, true, _warehouseEnabled) { Owner = this };
            if (window.ShowDialog() == true)
            {
                LoadCosts();
                // Stock and catalogue views are reloaded only when the module is on; costs are
                // reloaded whenever the dialog is confirmed.
                if (_warehouseEnabled)
                {
                    RefreshWarehouse();
                    ZaladujKartoteki();
                }
                PokazInfoPopup(PopupType.Success, "Faktura zapisana", "Faktura spoza KSeF została dodana do Kosztów ze statusem „Do klasyfikacji”.");
            }
        }

        /// <summary>
        /// Resets the documents overlay before showing it: no selection, an empty reason and a
        /// disabled cancel button until WarehouseDocumentSelectionChanged enables it.
        /// </summary>
        private void OpenWarehouseDocuments_Click(object sender, RoutedEventArgs e)
        {
            if (!_warehouseEnabled) return;
            dgvWarehouseDocuments.ItemsSource = Warehouse.GetDocuments();
            dgvWarehouseDocuments.SelectedItem = null;
            txtWarehouseCancelReason.Clear();
            txtWarehouseCancelReason.IsEnabled = true;
            btnCancelWarehouseDocument.Content = "Anuluj dokument";
            btnCancelWarehouseDocument.ToolTip = null;
            btnCancelWarehouseDocument.IsEnabled = false;
            WarehouseDocumentsOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The range defaults to the first day of the current month through today, so on the 17th
        /// it covers days 1 to 17; the report is built before the overlay appears.
        /// </summary>
        private void OpenWarehouseReport_Click(object sender, RoutedEventArgs e)
        {
            if (!_warehouseEnabled) return;
            var today = DateTime.Today;
            dpWarehouseReportFrom.SelectedDate = new DateTime(today.Year, today.Month, 1);
            dpWarehouseReportTo.SelectedDate = today;
            RefreshWarehouseReport();
            WarehouseReportOverlay.Visibility = Visibility.Visible;
        }
        private void RefreshWarehouseReport_Click(object sender, RoutedEventArgs e) => RefreshWarehouseReport();

        private void RefreshWarehouseReport()
        {
            if (!_warehouseEnabled) return;
            // A cleared date picker falls back to the same month-to-date range used when the
            // report opens.
            var from = dpWarehouseReportFrom.SelectedDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var to = dpWarehouseReportTo.SelectedDate ?? DateTime.Today;
            // The low-stock threshold is parsed with the current culture, so the decimal separator
            // follows the machine's settings. A negative or unreadable value stops the refresh and
            // leaves the previous figures on screen.
            if (!decimal.TryParse(txtWarehouseLowStockThreshold.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var threshold) || threshold < 0)
            {
                PokazInfoPopup(PopupType.Warning, "Nieprawidłowy próg", "Wpisz nieujemny próg niskiego stanu, np. 5.");
                return;
            }

            try
            {
                var report = Warehouse.GetWarehouseReport(from, to, threshold);
                // Amounts always use pl-PL formatting whatever the machine culture, so 1234.5
                // shows as "1 234,50 zł".
                var culture = new System.Globalization.CultureInfo("pl-PL");
                dgvWarehouseProfit.ItemsSource = report.ProfitRows;
                dgvWarehouseStockAlerts.ItemsSource = report.StockAlerts;
                txtWarehouseReportSales.Text = report.SalesNet.ToString("N2", culture) + " zł";
                txtWarehouseReportCost.Text = report.CostOfGoodsNet.ToString("N2", culture) + " zł";
                txtWarehouseReportMargin.Text = report.MarginNet.ToString("N2", culture) + " zł";
                txtWarehouseReportMarginPercent.Text = report.MarginPercent.ToString("N2", culture) + "%";
                // The margin amount and the margin percent share one brush: the first colour for a
                // negative margin, the second for zero or more.
                txtWarehouseReportMargin.Foreground =
                    txtWarehouseReportMarginPercent.Foreground = new SolidColorBrush(
                        report.MarginNet < 0
                            ? System.Windows.Media.Color.FromRgb(190, 24, 93)
                            : System.Windows.Media.Color.FromRgb(22, 122, 74));
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Raport magazynowy", ex.Message);
            }
        }
        private void CloseWarehouseReport_Click(object sender, RoutedEventArgs e) => WarehouseReportOverlay.Visibility = Visibility.Collapsed;

        /// <summary>
        /// With nothing selected, the cancel controls return to their defaults. A WZ generated from
        /// an invoice cannot be cancelled here: the button is disabled, relabelled and given a
        /// tooltip pointing to the sales list. Any other document also needs CanCancel and write
        /// access.
        /// </summary>
        private void WarehouseDocumentSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!(dgvWarehouseDocuments.SelectedItem is WarehouseDocumentSummary document))
            {
                txtWarehouseCancelReason.IsEnabled = true;
                btnCancelWarehouseDocument.Content = "Anuluj dokument";
                btnCancelWarehouseDocument.ToolTip = null;
                btnCancelWarehouseDocument.IsEnabled = false;
                return;
            }

            var generated = document.IsInvoiceGenerated;
            txtWarehouseCancelReason.IsEnabled = !generated && document.CanCancel && !_licenseReadOnly;
            btnCancelWarehouseDocument.Content = generated ? "Wycofaj przy fakturze" : "Anuluj dokument";
            btnCancelWarehouseDocument.ToolTip = generated ? "Ten WZ pochodzi z faktury. Wycofaj jego skutek magazynowy na liście Sprzedaż." : null;
            btnCancelWarehouseDocument.IsEnabled = !_licenseReadOnly && document.CanCancel && !generated;
        }

        /// <summary>
        /// Cancels a warehouse document after checks in this order: write access, a selected
        /// document, not generated from an invoice, a non-empty reason, then the user's
        /// confirmation.
        /// </summary>
        private async void CancelWarehouseDocument_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly) { ShowReadOnlyNotice(); return; }
            if (!(dgvWarehouseDocuments.SelectedItem is WarehouseDocumentSummary document))
            {
                return;
            }
            if (document.IsInvoiceGenerated)
            {
                PokazInfoPopup(PopupType.Warning, "WZ powiązany z fakturą", "Ten WZ został utworzony z faktury. Wycofaj skutek magazynowy na liście Sprzedaż, używając przycisku „Anuluj WZ”.");
                return;
            }

            var reason = txtWarehouseCancelReason.Text.Trim();
            if (string.IsNullOrWhiteSpace(reason))
            {
                PokazInfoPopup(PopupType.Warning, "Brak powodu", "Wpisz powód anulowania dokumentu magazynowego.");
                txtWarehouseCancelReason.Focus();
                return;
            }
            if (!await PokazConfirmPopupAsync("Anulowanie dokumentu", "Anulować dokument " + document.Number + "?\n\nPrzestanie wpływać na stan i wycenę magazynu, ale pozostanie w historii.", "Anuluj dokument", "Anuluj", false, true))
            {
                return;
            }

            try
            {
                // After a successful cancel, the document grid, stock, catalogues and invoice list
                // are reloaded. The reason is cleared only on success, so after a failure it stays
                // in place for another try.
                Warehouse.CancelDocument(document.Id, reason);
                dgvWarehouseDocuments.ItemsSource = Warehouse.GetDocuments();
                txtWarehouseCancelReason.Clear();
                RefreshWarehouse();
                ZaladujKartoteki();
                ZaladujListeFaktur();
                PokazInfoPopup(PopupType.Success, "Dokument anulowany", "Dokument pozostaje w ewidencji, ale nie wpływa już na stan magazynu.");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Nie udało się anulować dokumentu", ex.Message);
            }
        }

        private void CloseWarehouseDocuments_Click(object sender, RoutedEventArgs e)
        {
            WarehouseDocumentsOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Toggles the stock effect of the selected sales invoice. If it currently has a WZ, the
        /// sale is removed from the warehouse. Otherwise the invoice is loaded and its items are
        /// synced as a sale. The button label then switches to the opposite action.
        /// </summary>
        private async void ToggleInvoiceWarehouseEffect_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly) { ShowReadOnlyNotice(); return; }
            if (!_warehouseEnabled || !(dgvFaktury.SelectedItem is FakturaListaItem item)) return;
            var current = Warehouse.GetSaleEffect(item.Id);
            if (!await PokazConfirmPopupAsync(current ? "Anulowanie WZ" : "Utworzenie WZ",
                current ? "Anulować skutek magazynowy tej faktury i przywrócić towar na stan?" : "Utworzyć WZ dla tej faktury i zmniejszyć stan powiązanych produktów?",
                current ? "Anuluj WZ" : "Utwórz WZ", "Anuluj", false, true)) return;

            try
            {
                if (current)
                    Warehouse.RemoveSale(item.Id);
                else
                {
                    var invoice = db.GetFakturaById(item.Id);
                    // Null invoice number and buyer fields become empty strings before the sync.
                    Warehouse.SyncSale(invoice.Id, invoice.Numer ?? string.Empty, invoice.DataSprzedazy, invoice.Pozycje, invoice.Nabywca?.Nazwa ?? string.Empty, invoice.Nabywca?.NIP ?? string.Empty);
                }

                // Runs only after RemoveSale or SyncSale returns without throwing, so a failure
                // there leaves the stored effect flag unchanged.
                Warehouse.SetSaleEffect(item.Id, !current);
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, current ? "Nie udało się anulować WZ" : "Nie udało się utworzyć WZ", ex.Message);
                return;
            }
            // Only the product grid is reloaded here, not the catalogues or invoice list.
            RefreshWarehouse();
            btnInvoiceWarehouseEffect.Content = current ? "Utwórz WZ" : "Anuluj WZ";
            PokazInfoPopup(PopupType.Success, "Magazyn", current ? "WZ anulowano, a stan został przywrócony." : "Utworzono WZ i zaktualizowano stan magazynu.");
        }

        private void WarehouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button double-click on a product row opens the history.
            if (e.ChangedButton == MouseButton.Left && dgvWarehouse.SelectedItem is WarehouseProductSummary)
            {
                ShowWarehouseHistory();
            }
        }

        private void OpenWarehouseHistory_Click(object sender, RoutedEventArgs e)
        {
            ShowWarehouseHistory();
        }

        /// <summary>
        /// Shows the product's movements and a summary line taken from the first history entry,
        /// labelled as the last counterparty; with no movements, placeholder text appears instead.
        /// Quantity is shown with four decimal places.
        /// </summary>
        private void ShowWarehouseHistory()
        {
            if (!_warehouseEnabled || !(dgvWarehouse.SelectedItem is WarehouseProductSummary product)) return;
            var history = Warehouse.GetProductHistory(product.Id);
            txtWarehouseHistoryProduct.Text = $"{product.Name} · stan {product.Quantity:N4} {product.Unit}";
            dgvWarehouseHistory.ItemsSource = history;
            var latest = history.FirstOrDefault();
            // The address is appended only when the entry has one.
            txtWarehouseHistorySupplierAddress.Text = latest == null ? "Brak ruchów dla tego produktu." : string.IsNullOrWhiteSpace(latest.SupplierAddress)
                ? $"Ostatni kontrahent: {latest.SupplierName} · NIP {latest.SupplierNip}"
                : $"Ostatni kontrahent: {latest.SupplierName} · NIP {latest.SupplierNip} · {latest.SupplierAddress}";
            WarehouseHistoryOverlay.Visibility = Visibility.Visible;
        }

        private void CloseWarehouseHistory_Click(object sender, RoutedEventArgs e)
        {
            WarehouseHistoryOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reloads costs for the chosen date range, then narrows them in memory by a
        /// case-insensitive text match on invoice number, KSeF number, seller NIP, seller name or
        /// category. Totals use the filtered rows: gross sums every row, while the tax total counts
        /// only rows with status "Zatwierdzony". Buttons that depend on a selection are disabled
        /// and the selected cost is cleared, because the grid gets a new item source.
        /// </summary>
        private void LoadCosts()
        {
            if (dgvCosts == null) return;
            // The null-conditional access passes null dates to GetKoszty when a picker is null or
            // has no date.
            var from = dtpCostsFrom?.SelectedDate; var to = dtpCostsTo?.SelectedDate;
            var filter = txtCostsFilter?.Text.Trim() ?? string.Empty;
            var rows = db.GetKoszty(from, to);
            if (!string.IsNullOrWhiteSpace(filter)) rows = rows.Where(x => x.InvoiceNumber.Contains(filter, StringComparison.OrdinalIgnoreCase) || x.KsefNumber.Contains(filter, StringComparison.OrdinalIgnoreCase) || x.SellerNip.Contains(filter, StringComparison.OrdinalIgnoreCase) || x.SellerName.Contains(filter, StringComparison.OrdinalIgnoreCase) || x.Category.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            dgvCosts.ItemsSource = rows;
            txtCostsCount.Text = rows.Count.ToString();
            txtCostsGross.Text = $"{rows.Sum(x => x.GrossAmount):N2} zł";
            txtCostsTax.Text = $"{rows.Where(x => x.Status == "Zatwierdzony").Sum(x => x.TaxCost):N2} zł";
            // The pending count uses PurchaseRegisterSummary.IsApproved, not the status text used
            // for the tax total.
            txtCostsPending.Text = rows.Count(x => !PrinoNex.Services.PurchaseRegisterSummary.IsApproved(x)).ToString();
            btnClassifyCost.IsEnabled = false;
            btnPreviewCostPdf.IsEnabled = false;
            btnApproveCostSuggestion.IsEnabled = false;
            btnDeleteManualCost.IsEnabled = false;
            if (btnAddCostToWarehouse != null) btnAddCostToWarehouse.IsEnabled = false;
            _selectedCost = null;
        }
        /// <summary>
        /// IsInitialized skips reloads raised before the window has finished initialising.
        /// </summary>
        private void CostsFilter_Changed(object sender, RoutedEventArgs e) { if (IsInitialized) LoadCosts(); }
    }
}
