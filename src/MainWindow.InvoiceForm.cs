/*
 * Runs the invoice form in the main window. It restores or discards a saved draft and builds the
 * item and packaging-deposit lists with their totals. It validates the invoice, then writes it as
 * a PDF, a KSeF XML file and a database record, and applies its warehouse effect. It also drives
 * the KSeF progress overlay and its cancel button. The methods share window state:
 * AktualnaFakturaId and _trybEdycjiFaktury decide whether a save inserts or updates, and
 * _cleanDraftFingerprint marks the unmodified form. The observable collections pozycje and
 * pozycjeKaucji are the source for PrzeliczSumy. The two KSeF cancellation sources are what the
 * cancel button acts on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using Microsoft.Win32;

namespace PrinoNex {
    public partial class MainWindow : Window {
        /// <summary>
        /// Offers the stored draft back to the user. A draft whose content fingerprint equals the
        /// clean-form fingerprint, or one the user declines, is deleted rather than kept. Otherwise
        /// it is copied field by field into the form, and the form is then marked modified only if
        /// it now differs from the clean state.
        /// </summary>
        private async Task TryRestoreDraftAsync() {
            InvoiceDraft draft = _invoiceDraftService.Load();
            if (draft == null) {
                return;
            }
            // An identical fingerprint means the draft holds nothing beyond an empty or clean
            // form, so it is dropped silently without a prompt.
            if (string.Equals(InvoiceDraftService.GetContentFingerprint(draft), _cleanDraftFingerprint, StringComparison.Ordinal)) {
                _invoiceDraftService.Delete();
                return;
            }
            if (!await PokazConfirmPopupAsync("Przywrócić szkic faktury?", $"Dla firmy {CompanyManager.ActiveCompany.Name} znaleziono szkic zapisany {draft.SavedAt:dd.MM.yyyy HH:mm}.\n\nPrzywrócić go do formularza?", "Przywróć", "Anuluj", false, true)) {
                _invoiceDraftService.Delete();
                return;
            }
            bool odlaczonoOdFakturyKsef = false;
            // A draft tied to an invoice that already has a KSeF number is unlinked, so restoring
            // it cannot lead to editing a document KSeF has accepted; the restored form then acts
            // as a new invoice.
            if (draft.ExistingInvoiceId.HasValue) {
                try {
                    if (!string.IsNullOrWhiteSpace(db.GetFakturaById(draft.ExistingInvoiceId.Value).NumerKSeF)) {
                        draft.ExistingInvoiceId = null;
                        draft.EditMode = false;
                        odlaczonoOdFakturyKsef = true;
                    }
                } catch {
                    // Any failure of the lookup also unlinks the draft, including a null result,
                    // whose NumerKSeF access throws. In this path no warning is shown, unlike the
                    // KSeF case.
                    draft.ExistingInvoiceId = null;
                    draft.EditMode = false;
                }
            }
            // Both flags stay set while every control is filled and are cleared in the finally
            // block, so they reset even if one of the assignments throws.
            _restoringDraft = true;
            _pomijajSledzenieZmian = true;
            try {
                AktualnaFakturaId = draft.ExistingInvoiceId;
                // Edit mode needs both the stored flag and an invoice id; a draft with EditMode
                // but no id opens as a new invoice.
                _trybEdycjiFaktury = draft.EditMode && draft.ExistingInvoiceId.HasValue;
                txtNumerFaktury.Text = draft.InvoiceNumber;
                txtMiejsceWystawienia.Text = draft.IssuePlace;
                dtpDataWystawienia.SelectedDate = draft.IssueDate;
                dtpDataWykonaniaUslugi.SelectedDate = draft.SaleDate;
                dtpTerminPlatnosci.SelectedDate = draft.PaymentDueDate;
                txtUwagi.Text = draft.Notes;
                cmbRodzajPlatnosci.Text = draft.PaymentMethod;
                txtSprzedawcaNazwa.Text = draft.SellerName;
                txtSprzedawcaNip.Text = draft.SellerNip;
                txtSprzedawcaAdres.Text = AddressFormatter.FormatForDisplay(draft.SellerAddress);
                txtBank.Text = draft.SellerBank;
                txtKonto.Text = draft.SellerAccount;
                txtNabywcaNazwa.Text = draft.BuyerName;
                txtNabywcaNip.Text = draft.BuyerNip;
                txtNabywcaAdres.Text = AddressFormatter.FormatForDisplay(draft.BuyerAddress);
                // The restored items replace the current list and are renumbered afterwards, so
                // numbering never depends on what the draft stored.
                pozycje.Clear();
                foreach (PozycjaFaktury pozycja in draft.Items ?? new List<PozycjaFaktury>()) {
                    pozycje.Add(pozycja);
                }
                PonumerujPozycjeFaktury();
                pozycjeKaucji.Clear();
                foreach (PozycjaKaucji kaucja in draft.Deposits ?? new List<PozycjaKaucji>()) {
                    pozycjeKaucji.Add(kaucja);
                }
                txtPozycjaNazwa.Text = draft.PendingItemName;
                // Only the exact string "Brutto" passes true; any other value, including null,
                // passes false.
                UstawTrybCeny(draft.PriceMode == "Brutto");
                txtPozycjaJednostka.Text = draft.PendingItemUnit;
                txtPozycjaIlosc.Text = draft.PendingItemQuantity;
                txtPozycjaCenaNetto.Text = draft.PendingItemNetPrice;
                cmbPozycjaVat.Text = draft.PendingItemVat;
                cmbOpakowanieOperacja.Text = draft.PendingDepositOperation;
                cmbOpakowanieRodzaj.Text = draft.PendingDepositType;
                txtOpakowaniePojemnosc.Text = draft.PendingDepositCapacity;
                txtOpakowanieIlosc.Text = draft.PendingDepositQuantity;
                txtOpakowanieKaucja.Text = draft.PendingDepositValue;
                // Totals are recomputed only after both the items and the deposit rows have been
                // loaded.
                PrzeliczSumy();
                btnGeneruj.Content = "Zapisz lokalnie";
                tabControlMain.SelectedItem = tabNewInvoice;
                // Comparing fingerprints after filling means a draft that reproduces the clean
                // state does not count as a modification.
                _formularzZmodyfikowany = !string.Equals(CurrentDraftFingerprint(), _cleanDraftFingerprint, StringComparison.Ordinal);
                if (odlaczonoOdFakturyKsef) {
                    // The unlinked draft is written back at once, so the stored copy no longer
                    // carries the old KSeF invoice id.
                    _invoiceDraftService.Save(BuildInvoiceDraft());
                }
            } finally {
                _pomijajSledzenieZmian = false;
                _restoringDraft = false;
            }
            // Shown after the flags are reset, and only for the KSeF case, not when the lookup
            // failed.
            if (odlaczonoOdFakturyKsef) {
                PokazInfoPopup(PopupType.Warning, "Szkic odłączony od wysłanej faktury", "Ten szkic był powiązany z fakturą, która ma już numer KSeF. Został odłączony od starego dokumentu i jest teraz traktowany jako nowa faktura. Sprawdź jej numer przed zapisem lub wysłaniem.");
            }
        }

        /// <summary>
        /// Scrolls by the raw wheel delta in pixels, so one notch with delta 120 moves the view up
        /// 120 units. Marking the event handled keeps nested controls from scrolling as well.
        /// </summary>
        private void InvoiceScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            ((ScrollViewer)sender).ScrollToVerticalOffset(((ScrollViewer)sender).VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Returns whether a KSeF send may go on for the form's current identity. With no invoice
        /// id, or with a saved invoice that has no KSeF number, it returns true unchanged. A
        /// missing or unreadable invoice unlinks the form and returns true. An invoice already in
        /// KSeF is unlinked and the draft saved. The method then returns false only when the form
        /// still carries that same number: for example, saved "FV/7" and typed " fv/7 " match after
        /// trimming and case-insensitive comparison, so the user must renumber first.
        /// </summary>
        private bool PrzygotujTozsamoscFormularzaPrzedKsef(string invoiceNumber) {
            if (!AktualnaFakturaId.HasValue) {
                return true;
            }
            Faktura zapisanaFaktura = null;
            try {
                zapisanaFaktura = db.GetFakturaById(AktualnaFakturaId.Value);
            } catch {
            }
            if (zapisanaFaktura != null && string.IsNullOrWhiteSpace(zapisanaFaktura.NumerKSeF)) {
                return true;
            }
            if (zapisanaFaktura == null) {
                AktualnaFakturaId = null;
                _trybEdycjiFaktury = false;
                btnGeneruj.Content = "Zapisz lokalnie";
                return true;
            }
            AktualnaFakturaId = null;
            _trybEdycjiFaktury = false;
            btnGeneruj.Content = "Zapisz lokalnie";
            // A failure to save the draft is ignored; the unlinking above has already taken
            // effect.
            try {
                _invoiceDraftService.Save(BuildInvoiceDraft());
            } catch {
            }
            if (!string.Equals(invoiceNumber?.Trim(), zapisanaFaktura.Numer?.Trim(), StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            PokazInfoPopup(PopupType.Warning, "Faktura jest już w KSeF", "Otwarty szkic pochodził z faktury już przyjętej przez KSeF. Został odłączony i może zostać zapisany jako nowy dokument, ale najpierw nadaj mu nowy numer.");
            txtNumerFaktury.Focus();
            return false;
        }

        /// <summary>
        /// Cancel is set before the first await because WPF reads it once the handler returns at
        /// that await. After the user confirms, Close() enters this handler again, and
        /// _zamykaniePotwierdzone makes that second pass return at once instead of prompting
        /// forever.
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e) {
            if (_zamykaniePotwierdzone) {
                return;
            }
            // With nothing unsaved, the draft timer is stopped first and the stored draft then
            // deleted, and the window closes normally.
            if (!HasUnsavedDraftChanges()) {
                _draftSaveTimer.Stop();
                _invoiceDraftService.Delete();
                _formularzZmodyfikowany = false;
                return;
            }
            e.Cancel = true;
            // If the user declines, e.Cancel stays true and the window stays open.
            if (!await PokazConfirmPopupAsync("Niezapisane zmiany", "Formularz faktury zawiera niezapisane zmiany. Szkic zostanie zachowany dla aktywnej firmy. Czy zamknąć aplikację?", "Zamknij", "Anuluj", false, true)) {
                return;
            }
            // The draft is written before closing, so TryRestoreDraftAsync can offer it on the
            // next start.
            SaveInvoiceDraftNow();
            _zamykaniePotwierdzone = true;
            Close();
        }

        /// <summary>
        /// Picks the header by searching the status text, checking success first, then failure,
        /// then warning, then in-progress. The success check is case-sensitive and is skipped when
        /// ❌ or ⛔ appears, so "❌ Numer KSeF" turns red. The warning phrases are matched on the
        /// lowercased text, so "Brak połączenia" shows the orange ⚠ header.
        /// </summary>
        private void PokazKsefPopup(string status, bool operationCompleted = false) {
            txtKsefPopupStatus.Text = status;
            txtKsefPopupNumer.Text = "";
            string statusMalymi = status.ToLowerInvariant();
            if (!status.Contains("❌") && !status.Contains("⛔") && (status.Contains("zaakceptowana") || status.Contains("Numer KSeF") || status.Contains("Pobrano") || status.Contains("XML"))) {
                txtKsefPopupHeader.Text = "✅ KSeF";
                txtKsefPopupHeader.Foreground = Brushes.Green;
            } else if (status.Contains("odrzucona") || status.Contains("Duplikat") || status.Contains("❌") || status.Contains("⛔")) {
                txtKsefPopupHeader.Text = "❌ KSeF";
                txtKsefPopupHeader.Foreground = Brushes.Red;
            } else if (statusMalymi.Contains("do sprawdzenia") || statusMalymi.Contains("wysyłanie zostało przerwane") || statusMalymi.Contains("przerwano oczekiwanie") || statusMalymi.Contains("brak połączenia") || statusMalymi.Contains("nie udało się połączyć") || statusMalymi.Contains("połączenie z internetem")) {
                txtKsefPopupHeader.Text = "⚠ KSeF";
                txtKsefPopupHeader.Foreground = Brushes.DarkOrange;
            } else {
                txtKsefPopupHeader.Text = "...KSeF";
                txtKsefPopupHeader.Foreground = Brushes.DarkOrange;
            }
            // A finished operation shows only the OK button. While running, the cancel button
            // appears only if a cancellation source exists, and its label depends on whether that
            // source belongs to a send.
            if (operationCompleted) {
                pbKsef.Visibility = Visibility.Collapsed;
                btnKsefOk.Visibility = Visibility.Visible;
                btnKsefCancel.Visibility = Visibility.Collapsed;
            } else {
                pbKsef.IsIndeterminate = true;
                pbKsef.Visibility = Visibility.Visible;
                btnKsefOk.Visibility = Visibility.Collapsed;
                btnKsefCancel.Visibility = GetActiveKsefCancellation() != null ? Visibility.Visible : Visibility.Collapsed;
                btnKsefCancel.IsEnabled = true;
                btnKsefCancel.Content = _ksefSendCancellation != null ? "Przerwij oczekiwanie" : "Przerwij operację";
            }
            KsefOverlay.Visibility = Visibility.Visible;
            // Invoking an empty action at Render priority waits until pending rendering work has
            // run, so the overlay is painted before the caller continues.
            Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);
        }

        private void UkryjKsefPopup() {
            KsefOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Each send gets its own token source, published in _ksefSendCancellation so the cancel
        /// button can reach it.
        /// </summary>
        private async Task<string> WyslijDoKsefZAnulowaniemAsync(KsefApiService service, long invoiceId, string invoiceNumber, string xmlPath) {
            CancellationTokenSource cancellation = new CancellationTokenSource();
            _ksefSendCancellation = cancellation;
            try {
                return await service.WyslijFaktureKompletnaAsync(invoiceId, invoiceNumber, xmlPath, cancellation.Token);
            } finally {
                // The field is cleared only if it still holds this send's source, so a later send
                // that replaced it keeps its own; the source is disposed either way.
                if (ReferenceEquals(_ksefSendCancellation, cancellation)) {
                    _ksefSendCancellation = null;
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Captures whether a send is running before cancelling, because that decides the message.
        /// A second click on an already cancelled source does nothing, and the button is disabled
        /// so it cannot be pressed again.
        /// </summary>
        private void btnKsefCancel_Click(object sender, RoutedEventArgs e) {
            bool przerywanieWysylki = _ksefSendCancellation != null;
            CancellationTokenSource aktywneAnulowanie = GetActiveKsefCancellation();
            if (aktywneAnulowanie == null || aktywneAnulowanie.IsCancellationRequested) {
                return;
            }
            btnKsefCancel.IsEnabled = false;
            btnKsefCancel.Content = "Przerywanie...";
            txtKsefPopupStatus.Text = przerywanieWysylki ? "Przerywanie oczekiwania…\n\nJeżeli faktura mogła już dotrzeć do KSeF, oznaczymy ją jako „Do sprawdzenia”." : "Przerywanie operacji…";
            aktywneAnulowanie.Cancel();
        }

        /// <summary>
        /// A running send's source takes precedence over the general operation source.
        /// </summary>
        private CancellationTokenSource GetActiveKsefCancellation() {
            return _ksefSendCancellation ?? _ksefCancellation;
        }

        /// <summary>
        /// Fills the seller fields from the effective company values in freshly loaded settings.
        /// </summary>
        private void UstawDomyslneDaneSprzedawcy() {
            AppSettings ustawienia = AppSettings.Load();
            txtSprzedawcaNazwa.Text = ustawienia.EffectiveCompanyName;
            txtSprzedawcaNip.Text = ustawienia.EffectiveCompanyNip;
            txtSprzedawcaAdres.Text = AddressFormatter.FormatForDisplay(ustawienia.EffectiveCompanyAddress);
            txtBank.Text = ustawienia.EffectiveCompanyBankName;
            txtKonto.Text = ustawienia.EffectiveCompanyBankAccount;
        }

        /// <summary>
        /// Restores the same five seller fields that UstawDomyslneDaneSprzedawcy sets, again
        /// reading the settings anew.
        /// </summary>
        private void btnResetSprzedawca_Click(object sender, RoutedEventArgs e) {
            AppSettings ustawienia = AppSettings.Load();
            txtSprzedawcaNazwa.Text = ustawienia.EffectiveCompanyName;
            txtSprzedawcaNip.Text = ustawienia.EffectiveCompanyNip;
            txtSprzedawcaAdres.Text = AddressFormatter.FormatForDisplay(ustawienia.EffectiveCompanyAddress);
            txtBank.Text = ustawienia.EffectiveCompanyBankName;
            txtKonto.Text = ustawienia.EffectiveCompanyBankAccount;
        }

        /// <summary>
        /// Numbers are parsed with the current culture. The one price box feeds either CenaNetto or
        /// CenaBrutto, depending on the current price mode, and leaves the other at zero: in Brutto
        /// mode a typed 123 gives CenaBrutto 123 and CenaNetto 0.
        /// </summary>
        private void btnDodajPozycje_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrWhiteSpace(txtPozycjaNazwa.Text)
                || !decimal.TryParse(txtPozycjaIlosc.Text, out decimal ilosc)
                || !decimal.TryParse(txtPozycjaCenaNetto.Text, out decimal cena)
                || !decimal.TryParse(((ComboBoxItem)cmbPozycjaVat.SelectedItem).Content.ToString(), out decimal stawkaVat)) {
                PokazInfoPopup(PopupType.Error, "Błąd danych", "Uzupełnij wszystkie pola i upewnij się, że ilość, cena i VAT są liczbami.");
                return;
            }
            // Resolved before the fields are cleared, because WyczyscPolaPozycji resets the
            // selected warehouse product.
            long? warehouseProductId = ResolveInvoiceWarehouseProductId();
            PozycjaFaktury pozycja = new PozycjaFaktury {
                Nazwa = txtPozycjaNazwa.Text,
                Ilosc = ilosc,
                JednostkaMiary = txtPozycjaJednostka?.Text ?? "szt",
                TrybCeny = AktualnyTrybCeny,
                CenaNetto = AktualnyTrybCeny == "Netto" ? cena : 0m,
                CenaBrutto = AktualnyTrybCeny == "Brutto" ? cena : 0m,
                StawkaVat = stawkaVat,
                WarehouseProductId = warehouseProductId
            };
            // After adding, the list is renumbered, totals recomputed and the entry fields
            // cleared, in that order.
            pozycje.Add(pozycja);
            PonumerujPozycjeFaktury();
            PrzeliczSumy();
            WyczyscPolaPozycji();
        }

        /// <summary>
        /// Precedence: no link while the warehouse is off, then the explicitly chosen product id,
        /// then the product of a catalogue entry picked in the name box, otherwise no link.
        /// </summary>
        private long? ResolveInvoiceWarehouseProductId() {
            if (!_warehouseEnabled) {
                return null;
            }
            if (_selectedInvoiceWarehouseProductId.HasValue) {
                return _selectedInvoiceWarehouseProductId;
            }
            if (txtPozycjaNazwa.SelectedItem is PozycjaKatalogowa pozycjaKatalogowa) {
                return pozycjaKatalogowa.WarehouseProductId;
            }
            return null;
        }

        /// <summary>
        /// Removal asks for confirmation first; the remaining items are renumbered so the numbers
        /// stay consecutive.
        /// </summary>
        private async void btnUsunPozycje_Click(object sender, RoutedEventArgs e) {
            if (dgvPozycje.SelectedItem is PozycjaFaktury pozycja) {
                if (await PokazConfirmPopupAsync("Usuń pozycję", "Czy na pewno chcesz usunąć pozycję:\n\n" + pozycja.Nazwa + "?", "Usuń", "Anuluj", false, true)) {
                    pozycje.Remove(pozycja);
                    PonumerujPozycjeFaktury();
                    PrzeliczSumy();
                }
            } else {
                PokazInfoPopup(PopupType.Warning, "Brak zaznaczenia", "Zaznacz pozycję, którą chcesz usunąć.");
            }
        }

        private void DodajOpakowanie_Click(object sender, RoutedEventArgs e) {
            // With no operation selected, the row counts as "Wydane".
            string operacja = (cmbOpakowanieOperacja.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Wydane";
            string rodzajOpakowania = cmbOpakowanieRodzaj.Text.Trim();
            // Quantity must be above zero, while a zero deposit per unit is allowed; a quantity of
            // 0 is rejected, but a 0.00 deposit passes.
            if (string.IsNullOrWhiteSpace(rodzajOpakowania)
                || !decimal.TryParse(txtOpakowanieIlosc.Text, out decimal ilosc) || ilosc <= 0m
                || !decimal.TryParse(txtOpakowanieKaucja.Text, out decimal kaucja) || kaucja < 0m) {
                PokazInfoPopup(PopupType.Warning, "Nieprawidłowa kaucja", "Wybierz rodzaj opakowania oraz wpisz dodatnią ilość i prawidłową kaucję za sztukę.");
                return;
            }
            PozycjaKaucji dodanaKaucja = new PozycjaKaucji {
                RodzajOperacji = operacja,
                RodzajOpakowania = rodzajOpakowania,
                Pojemnosc = txtOpakowaniePojemnosc.Text.Trim(),
                Ilosc = ilosc,
                KaucjaJednostkowa = kaucja
            };
            pozycjeKaucji.Add(dodanaKaucja);
            txtOpakowaniePojemnosc.Clear();
            txtOpakowanieIlosc.Clear();
            txtOpakowanieKaucja.Clear();
            PrzeliczSumy();
            // Selection and scrolling are deferred to Loaded priority, so the grid has created the
            // row for the new item before it is selected.
            Dispatcher.BeginInvoke(new Action(() => PokazDodanaPozycjeKaucji(dodanaKaucja)), DispatcherPriority.Loaded);
        }

        private void PokazDodanaPozycjeKaucji(PozycjaKaucji pozycja) {
            dgvOpakowania.SelectedItem = pozycja;
            dgvOpakowania.ScrollIntoView(pozycja);
        }

        /// <summary>
        /// Deletes without confirmation, and silently does nothing when no row is selected.
        /// </summary>
        private void UsunOpakowanie_Click(object sender, RoutedEventArgs e) {
            if (dgvOpakowania.SelectedItem is PozycjaKaucji pozycja) {
                pozycjeKaucji.Remove(pozycja);
                PrzeliczSumy();
            }
        }

        /// <summary>
        /// Rebuilds the deposit rows from the JSON in OpisOpakowan. A parse failure is swallowed
        /// and leaves the list empty.
        /// </summary>
        private void ZaladujPozycjeKaucji(Faktura faktura) {
            pozycjeKaucji.Clear();
            if (!string.IsNullOrWhiteSpace(faktura.OpisOpakowan)) {
                try {
                    List<PozycjaKaucji> zapisane = JsonSerializer.Deserialize<List<PozycjaKaucji>>(faktura.OpisOpakowan);
                    if (zapisane != null) {
                        foreach (PozycjaKaucji pozycja in zapisane) {
                            pozycjeKaucji.Add(pozycja);
                        }
                    }
                } catch {
                }
            }
            // With no parsed rows, the stored totals become single archival rows of quantity 1.
            // For example, an issued value of 30 gives one "Wydane" row of 1 × 30, so totals match
            // the saved invoice.
            if (pozycjeKaucji.Count == 0) {
                if (faktura.WartoscOpakowanWydanych != 0m) {
                    pozycjeKaucji.Add(new PozycjaKaucji {
                        RodzajOperacji = "Wydane",
                        RodzajOpakowania = "Opakowania (dane archiwalne)",
                        Ilosc = 1m,
                        KaucjaJednostkowa = faktura.WartoscOpakowanWydanych
                    });
                }
                if (faktura.WartoscOpakowanZwroconych != 0m) {
                    pozycjeKaucji.Add(new PozycjaKaucji {
                        RodzajOperacji = "Zwrócone",
                        RodzajOpakowania = "Opakowania (dane archiwalne)",
                        Ilosc = 1m,
                        KaucjaJednostkowa = faktura.WartoscOpakowanZwroconych
                    });
                }
            }
        }

        /// <summary>
        /// Clears only the name, quantity and price; unit and VAT rate keep their values for the
        /// next item. It also drops the warehouse link and restores the grey hint text.
        /// </summary>
        private void WyczyscPolaPozycji() {
            txtPozycjaNazwa.Text = string.Empty;
            txtPozycjaIlosc.Clear();
            txtPozycjaCenaNetto.Clear();
            txtPozycjaNazwa.SelectedItem = null;
            _selectedInvoiceWarehouseProductId = null;
            txtSelectedWarehouseStock.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            txtSelectedWarehouseStock.Text = "Wpisz nazwę ręcznie lub wybierz z Kartoteki";
        }

        private void PrzeliczSumy() {
            // If any total field is still null, nothing is computed.
            if (txtSumaNetto == null || txtSumaVat == null || txtSumaBrutto == null || txtRazemDoZaplaty == null || txtOpakowaniaWydane == null || txtOpakowaniaZwrocone == null) {
                return;
            }
            decimal sumaNetto = pozycje != null ? pozycje.Sum(p => p.WartoscNetto) : 0m;
            decimal sumaVat = pozycje != null ? pozycje.Sum(p => p.Vat) : 0m;
            decimal sumaBrutto = pozycje != null ? pozycje.Sum(p => p.WartoscBrutto) : 0m;
            txtSumaNetto.Text = sumaNetto.ToString("N2", DisplayCulture);
            txtSumaVat.Text = sumaVat.ToString("N2", DisplayCulture);
            txtSumaBrutto.Text = sumaBrutto.ToString("N2", DisplayCulture);
            // Every row whose operation is not "Wydane" (trimmed, case-insensitive) counts as
            // returned, including a blank operation.
            decimal opakowaniaWydane = pozycjeKaucji.Where(p => CzyWydane(p.RodzajOperacji)).Sum(p => p.Wartosc);
            decimal opakowaniaZwrocone = pozycjeKaucji.Where(p => !CzyWydane(p.RodzajOperacji)).Sum(p => p.Wartosc);
            txtOpakowaniaWydane.Text = opakowaniaWydane.ToString("N2", DisplayCulture);
            txtOpakowaniaZwrocone.Text = opakowaniaZwrocone.ToString("N2", DisplayCulture);
            // For example, gross 1230.00 plus issued 50.00 minus returned 20.00 gives 1260.00 to
            // pay.
            decimal razemDoZaplaty = sumaBrutto + opakowaniaWydane - opakowaniaZwrocone;
            txtRazemDoZaplaty.Text = razemDoZaplaty.ToString("N2", DisplayCulture);
        }

        private static bool CzyWydane(string operacja) {
            return string.Equals(operacja?.Trim(), "Wydane", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks run in a fixed order before anything is written: data errors, number uniqueness,
        /// warehouse shortage, save folder, KSeF validation, then the file dialog. fakturaXml is a
        /// second object built from the form and is the only one given to the XML generator, while
        /// faktura is saved and receives the Id.
        /// </summary>
        private async void btnGeneruj_Click(object sender, RoutedEventArgs e) {
            Faktura faktura = TworzObiektFakturyZFormularza();
            Faktura fakturaXml = TworzObiektFakturyZFormularza();
            List<string> bledyDanych = WalidujFakturePrzedKsef(faktura);
            if (bledyDanych.Any()) {
                PokazInfoPopup(PopupType.Warning, "Błędy danych faktury", string.Join(Environment.NewLine, bledyDanych.Select(x => "• " + x)));
                return;
            }
            // A new invoice must not reuse any existing number; an edited one must not take a
            // number used by another invoice.
            if (!_trybEdycjiFaktury) {
                if (db.InvoiceNumberExists(faktura.Numer ?? string.Empty)) {
                    PokazInfoPopup(PopupType.Warning, "Numer faktury już istnieje", "Faktura o numerze „" + faktura.Numer + "” jest już zapisana. Podaj inny numer albo edytuj istniejący dokument.");
                    txtNumerFaktury.Focus();
                    return;
                }
            } else if (AktualnaFakturaId.HasValue && db.InvoiceNumberExistsForOtherInvoice(faktura.Numer ?? "", AktualnaFakturaId.Value)) {
                PokazInfoPopup(PopupType.Warning, "Numer już istnieje", "Inna faktura ma już podany numer.");
                return;
            }
            if (!await ConfirmWarehouseShortageAsync(faktura)) {
                return;
            }
            AppSettings ustawienia = AppSettings.Load();
            // An unset issue date selects the folder for today.
            string folderPdf = DocumentStorageService.GetFolder(ustawienia, DocumentKind.Pdf, faktura.DataWystawienia == default(DateTime) ? DateTime.Today : faktura.DataWystawienia);
            // An empty folder path skips creation, and the dialog then starts in Documents because
            // that path does not exist.
            if (!string.IsNullOrEmpty(folderPdf)) {
                try {
                    if (!Directory.Exists(folderPdf)) {
                        Directory.CreateDirectory(folderPdf);
                    }
                } catch (Exception ex) {
                    UkryjKsefPopup();
                    PokazInfoPopup(PopupType.Error, "Błąd folderu zapisu", "Nie udało się utworzyć folderu zapisu:\n\n" + ex.Message);
                    return;
                }
            }
            List<string> bledyKsef = KsefValidator.Waliduj(faktura);
            if (bledyKsef.Any()) {
                PokazInfoPopup(PopupType.Error, "Błędy walidacji KSeF", string.Join(Environment.NewLine, bledyKsef.Select(x => "• " + x)));
                return;
            }
            SaveFileDialog dialog = new SaveFileDialog {
                Filter = "PDF (*.pdf)|*.pdf",
                InitialDirectory = Directory.Exists(folderPdf) ? folderPdf : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                FileName = BezpiecznaNazwaPliku(faktura.Numer ?? string.Empty) + ".pdf"
            };
            // Cancelling the dialog writes nothing and leaves the form as it was.
            if (dialog.ShowDialog() == true) {
                // Captured before saving, because _trybEdycjiFaktury changes below and the success
                // message depends on the original mode.
                bool byłaEdycja = _trybEdycjiFaktury;
                try {
                    PdfGenerator generatorPdf = new PdfGenerator();
                    generatorPdf.GenerujPdf(faktura, dialog.FileName, false, null, null);
                    string sciezkaXml = DocumentStorageService.GetInvoiceXmlPath(ustawienia, faktura);
                    KsefXmlGenerator generatorXml = new KsefXmlGenerator();
                    generatorXml.ZapiszXmlDoPliku(fakturaXml, sciezkaXml);
                    // An edit updates the row under the current id; otherwise the invoice is
                    // inserted and its Id afterwards becomes the form's current invoice.
                    if (_trybEdycjiFaktury && AktualnaFakturaId.HasValue) {
                        faktura.Id = AktualnaFakturaId.Value;
                        db.UpdateInvoice(faktura);
                        _trybEdycjiFaktury = false;
                    } else {
                        db.SaveInvoice(faktura, null);
                        AktualnaFakturaId = faktura.Id;
                    }
                } catch (Exception ex) {
                    PokazInfoPopup(PopupType.Error, "Nie udało się zapisać faktury", ex.Message);
                    return;
                }
                // After a successful save the form switches to edit mode for this invoice, so the
                // next click updates it. The draft is discarded, and the current state becomes the
                // new clean fingerprint.
                ApplyWarehouseSaleEffect(faktura);
                _trybEdycjiFaktury = true;
                btnGeneruj.Content = "Zapisz lokalnie";
                _draftSaveTimer.Stop();
                _invoiceDraftService.Delete();
                CaptureCleanDraftState();
                ZaladujListeFaktur();
                PokazInfoPopup(PopupType.Success, byłaEdycja ? "Zmiany zapisane" : "Faktura zapisana", byłaEdycja ? "Faktura została zaktualizowana. Wygenerowano nowy PDF oraz XML z aktualnymi danymi." : "Faktura została zapisana. Wygenerowano PDF oraz XML w wybranej lokalizacji.");
            }
        }

        /// <summary>
        /// For a correction, the checkbox is ignored: stock is synced only if the corrected invoice
        /// itself affected the warehouse, and it is dated by the issue date. For a regular invoice,
        /// the checkbox is stored as its effect, and the sale is synced by sale date or removed.
        /// The warehouse view is refreshed on both paths.
        /// </summary>
        private void ApplyWarehouseSaleEffect(Faktura faktura) {
            if (!_warehouseEnabled) {
                return;
            }
            if (faktura.CzyKorekta) {
                if (faktura.FakturaKorygowanaId.HasValue) {
                    if (Warehouse.GetSaleEffect(faktura.FakturaKorygowanaId.Value)) {
                        Warehouse.SyncSaleCorrection(faktura.Id, faktura.Numer ?? string.Empty, faktura.DataWystawienia, faktura.FakturaKorygowanaId.Value, faktura.NumerFakturyKorygowanej ?? string.Empty, faktura.Pozycje, faktura.Nabywca?.Nazwa ?? string.Empty, faktura.Nabywca?.NIP ?? string.Empty);
                    }
                }
                RefreshWarehouse();
                return;
            }
            bool wplywNaMagazyn = chkWarehouseEffect.IsChecked == true;
            Warehouse.SetSaleEffect(faktura.Id, wplywNaMagazyn);
            if (wplywNaMagazyn) {
                Warehouse.SyncSale(faktura.Id, faktura.Numer ?? string.Empty, faktura.DataSprzedazy, faktura.Pozycje, faktura.Nabywca?.Nazwa ?? string.Empty, faktura.Nabywca?.NIP ?? string.Empty);
            } else {
                Warehouse.RemoveSale(faktura.Id);
            }
            RefreshWarehouse();
        }
    }
}
