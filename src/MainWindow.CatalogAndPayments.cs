/*
 * Event handlers for the main window cover five areas: a batched refresh of contractor VAT and KRS
 * data from the Ministry of Finance white list, the catalog-item editor with an optional warehouse
 * product link, opening an invoice for editing or copying it as a new one, a payment overlay, and
 * invoice deletion. The catalog editor shares _edytowanaPozycjaKatalogowaId, where 0 means no
 * stored entry is loaded. The payment overlay shares _paymentInvoice, which btnPlatnosc_Click sets
 * and which closing or saving clears. The invoice handlers fill the same new-invoice form and set
 * AktualnaFakturaId and _trybEdycjiFaktury to show whether an existing invoice is being edited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using System.Windows.Threading;
using FakturkiPozycjaKatalogowa = Fakturki.Models.PozycjaKatalogowa;
using FakturkiPozycjaFaktury = Fakturki.Models.PozycjaFaktury;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Checks every contractor with a usable NIP against the white list and writes back VAT
        /// status and KRS risk data. It then reloads the registries and shows a single summary
        /// popup.
        /// </summary>
        private async void RefreshAllContractorsVat_Click(object sender, RoutedEventArgs e)
        {
            var settings = AppSettings.Load();
            // The Test environment is rejected before the database is read, so no overlay or
            // cursor change happens in that case.
            if (settings.KsefEnvironment == "Test")
            {
                PokazInfoPopup(PopupType.Warning, "Niedostępne w środowisku Test", "Dane kontrahentów można odświeżać w środowisku Demo lub Produkcja.");
                return;
            }
            // Only NIPs that normalize to exactly 10 digits are looked up, and records sharing a
            // normalized NIP collapse to the first one. Two contractors stored as "123-456-78-90"
            // and "1234567890" therefore cost one lookup, and the update call is keyed by that
            // normalized NIP.
            var contractors = db.GetKontrahenci()
                .Where(x => NormalizeNip(x.NIP).Length == 10)
                .GroupBy(x => NormalizeNip(x.NIP))
                .Select(x => x.First())
                .ToList();
            // This counts records, not distinct NIPs, and only feeds the last line of the summary
            // message.
            int invalidNips = db.GetKontrahenci().Count(x => NormalizeNip(x.NIP).Length != 10);
            if (contractors.Count == 0)
            {
                PokazInfoPopup(PopupType.Info, "Brak NIP-ów do sprawdzenia", "W kartotece nie ma kontrahentów z prawidłowym, dziesięciocyfrowym NIP-em.");
                return;
            }

            int updated = 0;
            int errors = 0;
            int krsErrors = 0;
            // The finally block restores the overlay, cursor, button and flag even if an exception
            // escapes the loop.
            try
            {
                btnRefreshAllVat.IsEnabled = false;
                // The flag stays true for the whole run and is cleared only in the finally block.
                _mfLookupInProgress = true;
                Mouse.OverrideCursor = Cursors.Wait;
                txtMfLookupTitle.Text = "Odświeżanie danych kontrahentów";
                MfLookupOverlay.Visibility = Visibility.Visible;

                var service = new WhiteListService();
                // Each batch holds up to 30 contractors, so 65 contractors give batches of 30, 30
                // and 5. The status then reads "1–30 z 65, Partia 1 z 3", then "31–60", then
                // "61–65".
                var batches = contractors.Chunk(30).ToArray();
                int checkedCount = 0;
                for (int batchIndex = 0; batchIndex < batches.Length; batchIndex++)
                {
                    var batch = batches[batchIndex];
                    txtMfLookupStatus.Text = $"Sprawdzamy kontrahentów {checkedCount + 1}–{checkedCount + batch.Length} z {contractors.Count}\nPartia {batchIndex + 1} z {batches.Length}";
                    // Yielding at Render priority lets the new status text be drawn before the
                    // awaited request starts.
                    await Dispatcher.Yield(DispatcherPriority.Render);
                    try
                    {
                        // Raw NIPs are sent, but results are looked up by normalized NIP, so the
                        // returned dictionary must be keyed in that 10-digit form. A missing key
                        // counts as an error.
                        var companies = await service.FindManyByNipsAsync(batch.Select(x => x.NIP), settings.KsefEnvironment);
                        foreach (var contractor in batch)
                        {
                            string key = NormalizeNip(contractor.NIP);
                            if (companies.TryGetValue(key, out var company))
                            {
                                var verifiedAt = DateTime.Now;
                                // A contractor counts as updated only when the database reports at
                                // least one affected row; zero rows counts as an error.
                                if (db.UpdateKontrahentVerification(key, company.VatStatus, verifiedAt, company.Krs, company.KrsRiskLevel, company.KrsRiskDetails, company.KrsRiskCheckedAt) > 0)
                                {
                                    updated++;
                                    // If a KRS number came back without a KRS check time, the row
                                    // is still counted as updated but is also counted in
                                    // krsErrors. The summary tells the user that the earlier risk
                                    // assessment was kept.
                                    if (!string.IsNullOrWhiteSpace(company.Krs) && !company.KrsRiskCheckedAt.HasValue) krsErrors++;
                                }
                                else errors++;
                            }
                            else errors++;
                        }
                    }
                    catch { errors += batch.Length; }
                    checkedCount += batch.Length;
                    // A 250 ms pause separates batches; no pause follows the last batch.
                    if (batchIndex + 1 < batches.Length) await Task.Delay(250);
                }
            }
            finally
            {
                // Title and status are reset to the texts used for a single-company lookup,
                // because this overlay is shared with that lookup.
                MfLookupOverlay.Visibility = Visibility.Collapsed;
                txtMfLookupTitle.Text = "Pobieranie danych firmy";
                txtMfLookupStatus.Text = "Biała Lista Ministerstwa Finansów\nJeśli firma ma numer KRS, sprawdzimy również KRS.";
                Mouse.OverrideCursor = null;
                _mfLookupInProgress = false;
                btnRefreshAllVat.IsEnabled = true;
                // Registries are reloaded even after a failure, so rows written by earlier batches
                // show up.
                ZaladujKartoteki();
            }

            string message = $"Zaktualizowano: {updated}.";
            if (errors > 0) message += $" Nie udało się sprawdzić: {errors}.";
            if (krsErrors > 0) message += $" KRS chwilowo niedostępny dla: {krsErrors} — poprzednia ocena została zachowana.";
            if (invalidNips > 0) message += $" Pominięto błędne lub puste NIP-y: {invalidNips}.";
            // The popup is a success only when there were no lookup errors and no KRS errors;
            // skipped invalid NIPs do not change the popup type.
            PokazInfoPopup(errors == 0 && krsErrors == 0 ? PopupType.Success : PopupType.Info, "Dane kontrahentów odświeżone", message);
        }

        /// <summary>
        /// Loads the selected catalog item into the editor and remembers its Id so that save and
        /// delete act on it. A selection cleared to null leaves the fields as they are.
        /// </summary>
        private void dgvKatalogPozycji_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgvKatalogPozycji.SelectedItem is not FakturkiPozycjaKatalogowa p) return;
            _edytowanaPozycjaKatalogowaId = p.Id;
            txtKartPozycjaNazwa.Text = p.Nazwa;
            txtKartPozycjaJednostka.Text = p.JednostkaMiary;
            // A zero price is shown as an empty field, which matches how save stores an empty
            // price as 0.
            txtKartPozycjaCena.Text = p.CenaNetto > 0 ? p.CenaNetto.ToString("0.00") : string.Empty;
            // The "0.##" format drops trailing zeros, so 23 shows as "23" and 5.5 as "5.5".
            txtKartPozycjaVat.Text = p.StawkaVat.ToString("0.##");
            chkKartPozycjaMagazynowa.IsChecked = p.IsWarehouseItem;
            txtKartPozycjaSku.Text = p.Sku;
            // The product is matched by Id in the combo's item source, and no match gives null. If
            // this changes the selection, KartProduktMagazynowy_SelectionChanged runs and copies
            // the product's name, unit and SKU over the fields filled above.
            cmbKartProduktMagazynowy.SelectedItem = (cmbKartProduktMagazynowy.ItemsSource as IEnumerable<Fakturki.Models.WarehouseProductSummary>)?.FirstOrDefault(x => x.Id == p.WarehouseProductId);
            txtKartStanMagazynowy.Text = p.IsWarehouseItem ? $"Aktualny stan: {p.WarehouseQuantity:0.####} {p.JednostkaMiary}" : string.Empty;
        }

        /// <summary>
        /// Puts the editor back into the no-item state used by save and delete. It sets the default
        /// unit "szt" and VAT 23, and moves focus to the name field.
        /// </summary>
        private void NowaPozycjaKatalogowa_Click(object sender, RoutedEventArgs e)
        {
            _edytowanaPozycjaKatalogowaId = 0;
            dgvKatalogPozycji.SelectedItem = null;
            txtKartPozycjaNazwa.Clear();
            txtKartPozycjaJednostka.Text = "szt";
            txtKartPozycjaCena.Clear();
            txtKartPozycjaVat.Text = "23";
            chkKartPozycjaMagazynowa.IsChecked = false;
            cmbKartProduktMagazynowy.SelectedItem = null;
            txtKartPozycjaSku.Clear();
            txtKartStanMagazynowy.Text = string.Empty;
            txtKartPozycjaNazwa.Focus();
        }

        /// <summary>
        /// Validates the form, optionally links or creates a warehouse product, stores the catalog
        /// item, and then resets and reloads.
        /// </summary>
        private void ZapiszPozycjeKatalogowa_Click(object sender, RoutedEventArgs e)
        {
            string priceText = txtKartPozycjaCena.Text.Trim();
            decimal price = 0;
            // Name and VAT are required. Price is optional, but if typed it must parse with the
            // current culture and be at least 0. decimal.TryParse puts 0 into price on failure,
            // and the condition rejects that case anyway.
            if (string.IsNullOrWhiteSpace(txtKartPozycjaNazwa.Text) || (!string.IsNullOrWhiteSpace(priceText) && (!decimal.TryParse(priceText, out price) || price < 0)) || !decimal.TryParse(txtKartPozycjaVat.Text, out var vat))
            { PokazInfoPopup(PopupType.Warning, "Nieprawidłowe dane", "Wpisz nazwę i prawidłowy VAT. Domyślna cena sprzedaży jest opcjonalna, ale nie może być ujemna."); return; }
            long? linkedProductId = null; string linkedSku = string.Empty;
            // A warehouse link is made only when the warehouse is enabled and the box is checked.
            // The product Id comes from the combo, then from the grid item's existing link, and
            // otherwise is null for EnsureProduct to resolve.
            if (_warehouseEnabled && chkKartPozycjaMagazynowa.IsChecked == true)
            {
                var selected = cmbKartProduktMagazynowy.SelectedItem as Fakturki.Models.WarehouseProductSummary;
                var product = Warehouse.EnsureProduct(selected?.Id ?? (dgvKatalogPozycji.SelectedItem as FakturkiPozycjaKatalogowa)?.WarehouseProductId, txtKartPozycjaNazwa.Text, txtKartPozycjaSku.Text, txtKartPozycjaJednostka.Text);
                linkedProductId = product.Id; linkedSku = product.Sku;
            }
            // IsWarehouseItem follows whether a link was made, so unchecking the box saves the
            // item without a product Id or SKU.
            db.SavePozycjaKatalogowa(new FakturkiPozycjaKatalogowa { Id = _edytowanaPozycjaKatalogowaId, Nazwa = txtKartPozycjaNazwa.Text, JednostkaMiary = txtKartPozycjaJednostka.Text, CenaNetto = price, StawkaVat = vat, IsWarehouseItem = linkedProductId.HasValue, WarehouseProductId = linkedProductId, Sku = linkedSku });
            // The reset runs before the reload, so the editor is empty when the grid refreshes.
            NowaPozycjaKatalogowa_Click(sender, e);
            ZaladujKartoteki();
            if (_warehouseEnabled) RefreshWarehouse();
        }

        private void KartPozycjaMagazynowa_Changed(object? sender, RoutedEventArgs e)
        {
            // Guards against the handler running before the combo box exists.
            if (cmbKartProduktMagazynowy == null) return;
            bool isWarehouse = chkKartPozycjaMagazynowa.IsChecked == true;
            cmbKartProduktMagazynowy.IsEnabled = isWarehouse;
            txtKartPozycjaSku.IsEnabled = isWarehouse;
        }

        /// <summary>
        /// Picking a warehouse product checks the warehouse box and copies the product's name,
        /// unit, SKU and current stock into the editor.
        /// </summary>
        private void KartProduktMagazynowy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbKartProduktMagazynowy.SelectedItem is not Fakturki.Models.WarehouseProductSummary product) return;
            chkKartPozycjaMagazynowa.IsChecked = true;
            txtKartPozycjaNazwa.Text = product.Name;
            txtKartPozycjaJednostka.Text = product.Unit;
            txtKartPozycjaSku.Text = product.Sku;
            txtKartStanMagazynowy.Text = $"Aktualny stan: {product.Quantity:0.####} {product.Unit}";
        }

        private async void UsunPozycjeKatalogowa_Click(object sender, RoutedEventArgs e)
        {
            // With Id 0 no stored item is loaded, so there is nothing to delete.
            if (_edytowanaPozycjaKatalogowaId == 0) return;
            if (!await PokazConfirmPopupAsync("Usuwanie pozycji", "Usunąć pozycję z katalogu? Istniejące faktury pozostaną bez zmian.", "Usuń", "Anuluj", isDanger: true))
                return;
            db.DeletePozycjaKatalogowa(_edytowanaPozycjaKatalogowaId);
            NowaPozycjaKatalogowa_Click(sender, e);
            ZaladujKartoteki();
        }

        /// <summary>
        /// Opens the selected invoice for editing. A correction is edited in CorrectionWindow
        /// against its original invoice; any other invoice is loaded into the new-invoice tab.
        /// </summary>
        private async void btnEdytujFakture_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item)
                return;
            // Any non-blank KSeF number blocks editing.
            if (!string.IsNullOrWhiteSpace(item.NumerKSeF))
            {
                PokazInfoPopup(PopupType.Warning, "Edycja zablokowana", "Nie można edytować dokumentu wysłanego do KSeF.");
                return;
            }

            var f = db.GetFakturaById(item.Id);
            if (f.CzyKorekta)
            {
                if (!f.FakturaKorygowanaId.HasValue)
                {
                    PokazInfoPopup(PopupType.Warning, "Brak faktury pierwotnej", "Korekta nie ma powiązania z fakturą pierwotną i nie może być bezpiecznie edytowana.");
                    return;
                }
                var original = db.GetFakturaById(f.FakturaKorygowanaId.Value);
                var dialog = new CorrectionWindow(f, original) { Owner = this };
                if (dialog.ShowDialog() == true && dialog.Correction != null)
                {
                    var updated = dialog.Correction;
                    // A null number is checked as an empty string, and the invoice's own Id is
                    // excluded from the duplicate check.
                    if (db.InvoiceNumberExistsForOtherInvoice(updated.Numer ?? "", updated.Id))
                    {
                        PokazInfoPopup(PopupType.Warning, "Numer już istnieje", "Inna faktura ma już podany numer korekty.");
                        return;
                    }
                    // Declining the warehouse shortage prompt returns before UpdateInvoice, so
                    // nothing is saved.
                    if (!await ConfirmWarehouseShortageAsync(updated)) return;
                    db.UpdateInvoice(updated);
                    // The warehouse effect is applied after the correction is stored.
                    ApplyWarehouseSaleEffect(updated);
                    ZaladujListeFaktur();
                    PokazInfoPopup(PopupType.Success, "Korekta zaktualizowana", "Zmiany w korekcie zostały zapisane.");
                }
                return;
            }
            // These two values mark the form as editing this stored invoice, not creating a new
            // one.
            AktualnaFakturaId = f.Id;
            _trybEdycjiFaktury = true;
            txtNumerFaktury.Text = f.Numer ?? "";
            txtMiejsceWystawienia.Text = f.MiejsceWystawienia ?? "";
            dtpDataWystawienia.SelectedDate = f.DataWystawienia;
            dtpDataWykonaniaUslugi.SelectedDate = f.DataSprzedazy;
            dtpTerminPlatnosci.SelectedDate = f.TerminPlatnosci;
            txtUwagi.Text = f.Uwagi ?? "";
            cmbRodzajPlatnosci.Text = f.RodzajPlatnosci ?? "";
            txtSprzedawcaNazwa.Text = f.Sprzedawca?.Nazwa ?? "";
            txtSprzedawcaNip.Text = f.Sprzedawca?.NIP ?? "";
            txtSprzedawcaAdres.Text = AddressFormatter.FormatForDisplay(f.Sprzedawca?.Adres);
            txtBank.Text = f.Sprzedawca?.Bank ?? "";
            txtKonto.Text = f.Sprzedawca?.Konto ?? "";
            txtNabywcaNazwa.Text = f.Nabywca?.Nazwa ?? "";
            txtNabywcaNip.Text = f.Nabywca?.NIP ?? "";
            txtNabywcaAdres.Text = AddressFormatter.FormatForDisplay(f.Nabywca?.Adres);
            LoadBuyerVatStatusForNip(txtNabywcaNip.Text);
            ZaladujPozycjeKaucji(f);
            // The stored warehouse effect is read only when the warehouse is enabled; otherwise
            // the checkbox keeps its current state.
            if (_warehouseEnabled) chkWarehouseEffect.IsChecked = Warehouse.GetSaleEffect(f.Id);
            pozycje.Clear();
            foreach (var p in f.Pozycje)
                pozycje.Add(p);
            // The price mode is taken from the first line item, and an invoice with no items falls
            // back to net prices.
            UstawTrybCeny(pozycje.FirstOrDefault()?.CzyCenaBrutto ?? false);
            PonumerujPozycjeFaktury();
            PrzeliczSumy();
            btnGeneruj.Content = "Zapisz lokalnie";
            tabControlMain.SelectedItem = tabNewInvoice;
            // This runs after every field and line item has been filled.
            CaptureCleanDraftState();
            txtNumerFaktury.Focus();
        }

        /// <summary>
        /// Fills the new-invoice form from the selected invoice as a new document: the number is
        /// empty, the dates are today and it is not linked to the source.
        /// </summary>
        private void btnWystawPodobna_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item) return;
            var source = db.GetFakturaById(item.Id);
            // Change tracking is switched off while the fields are filled and switched back on at
            // the end.
            AktualnaFakturaId = null; _trybEdycjiFaktury = false; _pomijajSledzenieZmian = true;
            txtNumerFaktury.Clear();
            txtMiejsceWystawienia.Text = source.MiejsceWystawienia;
            dtpDataWystawienia.SelectedDate = DateTime.Today;
            dtpDataWykonaniaUslugi.SelectedDate = DateTime.Today;
            // The source's gap between issue date and due date is kept. Issued on the 1st and due
            // on the 15th gives today plus 14 days, and a negative gap becomes 0.
            dtpTerminPlatnosci.SelectedDate = DateTime.Today.AddDays(Math.Max(0, (source.TerminPlatnosci - source.DataWystawienia).Days));
            cmbRodzajPlatnosci.Text = source.RodzajPlatnosci;
            txtUwagi.Text = source.Uwagi ?? "";
            txtSprzedawcaNazwa.Text = source.Sprzedawca?.Nazwa ?? "";
            txtSprzedawcaNip.Text = source.Sprzedawca?.NIP ?? "";
            txtSprzedawcaAdres.Text = AddressFormatter.FormatForDisplay(source.Sprzedawca?.Adres);
            txtBank.Text = source.Sprzedawca?.Bank ?? "";
            txtKonto.Text = source.Sprzedawca?.Konto ?? "";
            txtNabywcaNazwa.Text = source.Nabywca?.Nazwa ?? "";
            txtNabywcaNip.Text = source.Nabywca?.NIP ?? "";
            txtNabywcaAdres.Text = AddressFormatter.FormatForDisplay(source.Nabywca?.Adres);
            LoadBuyerVatStatusForNip(txtNabywcaNip.Text);
            pozycje.Clear();
            // Line items are copied into new objects that carry only these properties, so edits
            // never change the source invoice's items.
            foreach (var p in source.Pozycje) pozycje.Add(new FakturkiPozycjaFaktury { Nazwa = p.Nazwa, JednostkaMiary = p.JednostkaMiary, Ilosc = p.Ilosc, CenaNetto = p.CenaNetto, CenaBrutto = p.CenaBrutto, TrybCeny = p.TrybCeny, StawkaVat = p.StawkaVat, WarehouseProductId = p.WarehouseProductId });
            // The warehouse effect is always checked for the copy, whether or not the warehouse is
            // enabled.
            chkWarehouseEffect.IsChecked = true;
            UstawTrybCeny(pozycje.FirstOrDefault()?.CzyCenaBrutto ?? false);
            PonumerujPozycjeFaktury();
            ZaladujPozycjeKaucji(source);
            PrzeliczSumy(); btnGeneruj.Content = "Zapisz lokalnie";
            // The copy is marked as modified once tracking resumes.
            _pomijajSledzenieZmian = false; _formularzZmodyfikowany = true; tabControlMain.SelectedItem = tabNewInvoice; txtNumerFaktury.Focus();
        }

        /// <summary>
        /// Opens the payment overlay for the selected list item, and keeps that item in
        /// _paymentInvoice until the overlay is closed or the payment is saved.
        /// </summary>
        private void btnPlatnosc_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item) return;
            _paymentInvoice = item;
            txtPaymentInvoice.Text = "Faktura " + item.Numer + " • " + item.NabywcaNazwa;
            txtPaymentTotal.Text = $"{item.RazemDoZaplaty:N2} zł";
            txtPaymentPaid.Text = $"{item.KwotaZaplacona:N2} zł";
            txtPaymentRemaining.Text = $"{item.PozostaloDoZaplaty:N2} zł";
            // The field is prefilled with the amount already paid, because the value saved is the
            // total paid so far, not an increment.
            txtPaymentAmount.Text = item.KwotaZaplacona.ToString("0.00");
            txtPaymentStatus.Text = string.Empty;
            PaymentOverlay.Visibility = Visibility.Visible;
            txtPaymentAmount.Focus();
            txtPaymentAmount.SelectAll();
        }

        private void ClosePaymentOverlay_Click(object sender, RoutedEventArgs e)
        {
            PaymentOverlay.Visibility = Visibility.Collapsed;
            _paymentInvoice = null;
        }

        private void SetNoPayment_Click(object sender, RoutedEventArgs e)
        {
            txtPaymentAmount.Text = "0.00";
            txtPaymentAmount.Focus();
            txtPaymentAmount.SelectAll();
        }

        private void SetPaidInFull_Click(object sender, RoutedEventArgs e)
        {
            if (_paymentInvoice == null) return;
            txtPaymentAmount.Text = _paymentInvoice.RazemDoZaplaty.ToString("0.00");
        }

        /// <summary>
        /// Live preview of the entered amount. The guard covers text changes before the preview
        /// control exists or while no invoice is open.
        /// </summary>
        private void PaymentAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtPaymentPreview == null || _paymentInvoice == null) return;
            // Valid amounts run from 0 up to the invoice total; anything outside that range, or
            // unparsable, shows a red hint.
            if (!TryParsePaymentAmount(txtPaymentAmount.Text, out var amount) || amount < 0 || amount > _paymentInvoice.RazemDoZaplaty)
            {
                txtPaymentPreview.Text = "Wpisz kwotę od 0,00 zł do wartości faktury.";
                txtPaymentPreview.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                return;
            }
            var remaining = Math.Max(0m, _paymentInvoice.RazemDoZaplaty - amount);
            // A remainder of 0.005 or less counts as fully paid. With a total of 100 and an
            // entered 60, the preview says 40,00 zł remains.
            txtPaymentPreview.Text = remaining <= 0.005m ? "Po zapisaniu faktura będzie oznaczona jako opłacona." : $"Po zapisaniu pozostanie do zapłaty {remaining:N2} zł.";
            txtPaymentPreview.Foreground = new SolidColorBrush(remaining <= 0.005m ? Color.FromRgb(22, 101, 52) : Color.FromRgb(71, 85, 105));
        }

        private void SavePayment_Click(object sender, RoutedEventArgs e)
        {
            if (_paymentInvoice == null) return;
            // Uses the same range check as the preview; on failure the overlay stays open and the
            // amount is selected for retyping.
            if (!TryParsePaymentAmount(txtPaymentAmount.Text, out var amount) || amount < 0 || amount > _paymentInvoice.RazemDoZaplaty)
            {
                txtPaymentStatus.Text = $"Kwota musi mieścić się od 0,00 zł do {_paymentInvoice.RazemDoZaplaty:N2} zł.";
                txtPaymentAmount.Focus();
                txtPaymentAmount.SelectAll();
                return;
            }

            // The Id and total are copied before _paymentInvoice is cleared, because both are
            // still needed afterwards.
            var invoiceId = _paymentInvoice.Id;
            var total = _paymentInvoice.RazemDoZaplaty;
            // The entered amount replaces the paid total stored for this invoice.
            db.SetPayment(invoiceId, amount);
            PaymentOverlay.Visibility = Visibility.Collapsed;
            _paymentInvoice = null;
            ZaladujListeFaktur();

            // The list is rebuilt by the reload, so the invoice is found again by Id to restore
            // selection and scroll it into view.
            var updated = dgvFaktury.Items.Cast<FakturaListaItem>().FirstOrDefault(x => x.Id == invoiceId);
            if (updated != null)
            {
                dgvFaktury.SelectedItem = updated;
                dgvFaktury.ScrollIntoView(updated);
            }
            PokazInfoPopup(PopupType.Success, "Płatność zapisana", amount >= total ? "Faktura została oznaczona jako opłacona." : "Zapisano aktualny stan płatności.");
        }

        /// <summary>
        /// Parses with the current culture first and then retries with comma replaced by dot under
        /// the invariant culture. Under pl-PL, "12.50" fails the first parse and succeeds as 12.50
        /// on the second.
        /// </summary>
        private static bool TryParsePaymentAmount(string value, out decimal amount)
        {
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out amount))
                return true;
            return decimal.TryParse((value ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        }

        /// <summary>
        /// Deletes the selected invoice after confirmation, removes its warehouse sale when the
        /// warehouse is enabled, and clears the editor if that invoice is open there.
        /// </summary>
        private async void btnUsunFakture_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item) return;

            if (!await PokazConfirmPopupAsync("Usuwanie faktury", "Czy na pewno usunąć fakturę " + item.Numer + "?\n\nTej operacji nie można cofnąć.", "Usuń", "Anuluj", isDanger: true))
                return;

            try
            {
                // If the delete throws, the warehouse, the form and the list are left untouched,
                // and the exception message is shown instead.
                db.DeleteInvoice(item.Id);
                if (_warehouseEnabled)
                {
                    Warehouse.RemoveSale(item.Id);
                    RefreshWarehouse();
                }

                if (AktualnaFakturaId == item.Id)
                {
                    WyczyscFormularzPoWysylce();
                    // The reset form is marked unmodified so it does not count as pending changes.
                    _formularzZmodyfikowany = false;
                }

                ZaladujListeFaktur();

                PokazInfoPopup(PopupType.Success, "Faktura usunięta", "Dokument został usunięty z lokalnej bazy.");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Nie można usunąć faktury", ex.Message);
            }
        }
    }
}
