/*
 * Handles the invoice e-mail composer, the KSeF number and UPO actions for the selected invoice,
 * and the contractor and catalog records. Sending checks the recipients and subject first. Outside
 * the Production KSeF environment it asks for confirmation, then sends through EmailService and
 * writes a history row whether the send succeeds or fails. ZaladujKartoteki reloads contractors
 * and catalog items, merges in warehouse stock when the warehouse is enabled, and hands one
 * catalog list to the grid, to _invoiceCatalogItems and to the invoice item combo. The
 * _selectingInvoiceCatalogItem flag separates text set by a catalog pick from typed text, so a
 * pick keeps its warehouse link and typing clears it. Contractor saves go through
 * db.FindDuplicateKontrahent before db.SaveKontrahent and then reload the lists.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Fakturki.Models;
using Fakturki.Services;
using Fakturki.Data;
using PrinoNex.Services;
using PrinoNex.Models;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sends the composed message for _emailInvoice, using the attachment path and message type
        /// held in fields. Returns silently when no invoice is waiting to be sent.
        /// </summary>
        private async void SendInvoiceEmail_Click(object sender, RoutedEventArgs e)
        {
            if (_emailInvoice == null) return;
            // The invoice is captured before any await, so the confirmation popup and the send
            // cannot change which invoice the history rows name.
            Faktura invoiceToSend = _emailInvoice;
            // Recipients are checked first. On failure the error text from EmailService is shown
            // in red and focus returns to the recipient box, and nothing is sent or recorded.
            if (!EmailService.TryValidateRecipients(txtEmailRecipient.Text, out string recipientError))
            {
                txtEmailSendStatus.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                txtEmailSendStatus.Text = recipientError;
                txtEmailRecipient.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(txtEmailSubject.Text))
            {
                txtEmailSendStatus.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                txtEmailSendStatus.Text = "Wpisz temat wiadomości.";
                txtEmailSubject.Focus();
                return;
            }

            var settings = AppSettings.Load();
            // Any value other than "Production", compared case-insensitively, needs explicit
            // confirmation. This includes an empty or null environment, because string.Equals then
            // returns false.
            if (!string.Equals(settings.KsefEnvironment, "Production", StringComparison.OrdinalIgnoreCase))
            {
                bool ok = await PokazConfirmPopupAsync(
                    "Wysyłka ze środowiska testowego",
                    $"Aktywne środowisko to {GetEnvironmentDisplayName(settings.KsefEnvironment)}.\n\nCzy na pewno wysłać tę wiadomość do: {txtEmailRecipient.Text.Trim()}?",
                    "Wyślij mimo to",
                    "Anuluj");
                // Cancelling here leaves the composer open with its contents intact.
                if (!ok) return;
            }

            // Send and cancel stay disabled while the send runs, so the message cannot be sent
            // twice or the overlay closed mid-send. The finally block re-enables both on every
            // path.
            btnEmailSend.IsEnabled = false;
            btnEmailCancel.IsEnabled = false;
            pbEmailSending.Visibility = Visibility.Visible;
            txtEmailSendStatus.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            txtEmailSendStatus.Text = "Wysyłanie wiadomości…";
            // Taken before the send, so the success and failure rows both carry the time of the
            // attempt rather than the time it finished.
            DateTime attemptedAt = DateTime.Now;
            try
            {
                // Recipient, subject and body are passed as typed. The history rows store the
                // recipient and subject trimmed.
                await new EmailService().SendInvoiceAsync(settings, txtEmailRecipient.Text, txtEmailSubject.Text, txtEmailBody.Text, _emailAttachmentPath);
                db.AddEmailHistory(new EmailSendHistory
                {
                    InvoiceId = invoiceToSend.Id,
                    InvoiceNumber = invoiceToSend.Numer ?? string.Empty,
                    Recipient = txtEmailRecipient.Text.Trim(),
                    Subject = txtEmailSubject.Text.Trim(),
                    AttachmentPath = _emailAttachmentPath,
                    MessageType = _emailMessageType,
                    Status = "Wysłano",
                    SentAt = attemptedAt
                });
                EmailComposerOverlay.Visibility = Visibility.Collapsed;
                // Rebuilds the details panel for the currently selected list row after the history
                // row has been written.
                AktualizujPanelSzczegolow(dgvFaktury.SelectedItem as FakturaListaItem);
                // The recipient and message type are read before the reset below. The reset puts
                // _emailMessageType back to "Faktura", and the popup wording depends on whether it
                // was "Przypomnienie".
                string sentTo = txtEmailRecipient.Text.Trim();
                bool wasReminder = string.Equals(_emailMessageType, "Przypomnienie", StringComparison.OrdinalIgnoreCase);
                // Clears the composer state, so the next send needs a freshly prepared invoice and
                // attachment.
                _emailInvoice = null;
                _emailAttachmentPath = string.Empty;
                _emailMessageType = "Faktura";
                PokazInfoPopup(
                    PopupType.Success,
                    "Wiadomość wysłana",
                    (wasReminder
                        ? "Przypomnienie zostało wysłane do: "
                        : "Faktura została wysłana do: ") + sentTo + ". Informację zapisano w historii dokumentu.");
            }
            catch (Exception ex)
            {
                // A failed attempt is recorded too, with status "Błąd" and the exception message.
                // The overlay stays open so the user can correct the message and retry.
                db.AddEmailHistory(new EmailSendHistory
                {
                    InvoiceId = invoiceToSend.Id,
                    InvoiceNumber = invoiceToSend.Numer ?? string.Empty,
                    Recipient = txtEmailRecipient.Text.Trim(),
                    Subject = txtEmailSubject.Text.Trim(),
                    AttachmentPath = _emailAttachmentPath,
                    MessageType = _emailMessageType,
                    Status = "Błąd",
                    ErrorMessage = ex.Message,
                    SentAt = attemptedAt
                });
                txtEmailSendStatus.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                txtEmailSendStatus.Text = "Nie udało się wysłać: " + ex.Message;
            }
            finally
            {
                pbEmailSending.Visibility = Visibility.Collapsed;
                btnEmailSend.IsEnabled = true;
                btnEmailCancel.IsEnabled = true;
            }
        }
        /// <summary>
        /// Copies the selected row's KSeF number to the clipboard. Does nothing when no row is
        /// selected or the number is blank.
        /// </summary>
        private void btnKopiujNumerKsef_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is FakturaListaItem item && !string.IsNullOrWhiteSpace(item.NumerKSeF))
            {
                Clipboard.SetText(item.NumerKSeF);
                PokazInfoPopup(PopupType.Success, "Skopiowano", "Numer KSeF skopiowano do schowka.");
            }
        }

        /// <summary>
        /// An XML UPO is first converted by UpoPdfGenerator and the returned path is opened. A file
        /// with any other extension is opened as stored. Shell execute hands the file to the
        /// default application for its type.
        /// </summary>
        private void btnPokazUpo_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is FakturaListaItem item && !string.IsNullOrWhiteSpace(item.UpoPath))
            {
                if (!File.Exists(item.UpoPath))
                {
                    PokazInfoPopup(PopupType.Warning, "Brak pliku UPO", "Zapisany plik UPO nie istnieje już w podanej lokalizacji.");
                    return;
                }

                try
                {
                    string visualPath = string.Equals(Path.GetExtension(item.UpoPath), ".xml", StringComparison.OrdinalIgnoreCase)
                        ? new UpoPdfGenerator().Generate(item.UpoPath)
                        : item.UpoPath;
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = visualPath,
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    // Errors from both the conversion and the launch end up here and are shown as
                    // an error popup.
                    PokazInfoPopup(PopupType.Error, "Nie udało się wyświetlić UPO", ex.Message);
                }
            }
        }

        /// <summary>
        /// Opens the stored UPO file itself with its default application, without any conversion.
        /// </summary>
        private void btnOtworzXmlUpo_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is FakturaListaItem item && !string.IsNullOrWhiteSpace(item.UpoPath))
            {
                if (!File.Exists(item.UpoPath))
                {
                    PokazInfoPopup(PopupType.Warning, "Brak pliku UPO", "Nie znaleziono źródłowego XML UPO.");
                    return;
                }

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = item.UpoPath,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
        }

        /// <summary>
        /// Reloads contractors and catalog items from db. Call it after any save or delete so the
        /// grids and combos show the change.
        /// </summary>
        private void ZaladujKartoteki()
        {
            RefreshContractorSources();
            var catalogItems = db.GetKatalogPozycji();
            if (_warehouseEnabled)
            {
                var products = Warehouse.GetProducts();
                // ToDictionary throws if two products share an Id. Each catalog item that has a
                // WarehouseProductId is then looked up by that Id.
                var stockById = products.ToDictionary(x => x.Id);
                foreach (var catalogItem in catalogItems.Where(x => x.WarehouseProductId.HasValue))
                {
                    // A catalog item whose linked product is not in the product list is left
                    // unchanged.
                    if (stockById.TryGetValue(catalogItem.WarehouseProductId!.Value, out var product))
                    {
                        catalogItem.IsWarehouseItem = true;
                        catalogItem.Sku = product.Sku;
                        catalogItem.WarehouseQuantity = product.Quantity;
                        catalogItem.ShowWarehouseStock = true;
                    }
                }
                // The warehouse product combo is filled only when the warehouse is enabled.
                cmbKartProduktMagazynowy.ItemsSource = products;
            }
            dgvKatalogPozycji.ItemsSource = catalogItems;
            _invoiceCatalogItems = catalogItems;
            txtPozycjaNazwa.ItemsSource = _invoiceCatalogItems;
            RefreshProductionDashboard();
        }
        private void RefreshContractorSources()
        {
            // The selected Ids are saved before the sources are replaced, with 0 meaning nothing
            // was selected. The reload returns new objects, so each selection is restored by Id
            // afterwards, or stays empty if that contractor is gone.
            var selectedGridId = (dgvKontrahenci.SelectedItem as KartotekaKontrahenta)?.Id ?? 0;
            var selectedComboId = (cmbKontrahentZKartoteki.SelectedItem as KartotekaKontrahenta)?.Id ?? 0;
            var contractors = db.GetKontrahenci();
            dgvKontrahenci.ItemsSource = contractors;
            cmbKontrahentZKartoteki.ItemsSource = contractors;
            if (selectedGridId > 0) dgvKontrahenci.SelectedItem = contractors.FirstOrDefault(x => x.Id == selectedGridId);
            if (selectedComboId > 0) cmbKontrahentZKartoteki.SelectedItem = contractors.FirstOrDefault(x => x.Id == selectedComboId);
        }
        /// <summary>
        /// Fills the buyer fields from the chosen contractor, formatting the address for display
        /// and copying its stored VAT and KRS check results. A null selection leaves the fields as
        /// they are.
        /// </summary>
        private void KontrahentZKartoteki_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = cmbKontrahentZKartoteki.SelectedItem as KartotekaKontrahenta;
            if (selected == null) return;
            txtNabywcaNazwa.Text = selected.Nazwa;
            txtNabywcaNip.Text = selected.NIP;
            txtNabywcaAdres.Text = PrinoNex.Services.AddressFormatter.FormatForDisplay(selected.Adres);
            SetBuyerVatStatus(selected.VatStatus, selected.VatStatusCheckedAt);
            SetBuyerRisk(selected.KrsNumber, selected.KrsRiskLevel, selected.KrsRiskDetails, selected.KrsRiskCheckedAt);
        }
        private void PozycjaZKatalogu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = txtPozycjaNazwa.SelectedItem as PozycjaKatalogowa;
            if (selected == null) return;
            // The flag is raised while the fields are filled in code. It tells
            // InvoiceProductName_TextChanged and PreviewKeyUp to treat these changes as a catalog
            // pick, so they do not clear the warehouse link or overwrite the stock hint.
            _selectingInvoiceCatalogItem = true;
            txtPozycjaNazwa.Text = selected.Nazwa;
            txtPozycjaJednostka.Text = selected.JednostkaMiary;
            _selectedInvoiceWarehouseProductId = selected.WarehouseProductId;
            txtSelectedWarehouseStock.Foreground = new SolidColorBrush(selected.IsWarehouseItem ? Color.FromRgb(22, 122, 74) : Color.FromRgb(100, 116, 139));
            txtSelectedWarehouseStock.Text = selected.IsWarehouseItem
                ? $"Magazyn: {selected.WarehouseQuantity:0.####} {selected.JednostkaMiary} · SKU {selected.Sku}"
                : "Pozycja z Kartoteki · bez magazynu";
            // In gross mode the unit price is net × (1 + rate/100), rounded to 2 places away from
            // zero. For example, 100.00 at 23 gives 123.00, and 10.01 at 8 gives 10.8108, which
            // rounds to 10.81.
            var unitSalePrice = AktualnyTrybCeny == "Brutto"
                ? Math.Round(selected.CenaNetto * (1 + (selected.StawkaVat / 100m)), 2, MidpointRounding.AwayFromZero)
                : selected.CenaNetto;
            // A catalog price of zero or less leaves the price box empty rather than showing 0.00.
            txtPozycjaCenaNetto.Text = selected.CenaNetto > 0 ? unitSalePrice.ToString("0.00") : string.Empty;
            // The "0.##" format drops trailing zeros, so 23 shows as "23" and 5.5 as "5.5".
            cmbPozycjaVat.Text = selected.StawkaVat.ToString("0.##");
            _selectingInvoiceCatalogItem = false;
        }

        /// <summary>
        /// Re-applies the filter for the current text each time the list opens.
        /// </summary>
        private void PozycjaZKatalogu_DropDownOpened(object sender, EventArgs e)
        {
            ApplyInvoiceCatalogFilter(txtPozycjaNazwa.Text);
        }

        /// <summary>
        /// Every text change marks the form as modified, even one made during a catalog pick.
        /// Beyond that, only typed text that differs from the selected item's name counts as manual
        /// entry.
        /// </summary>
        private void InvoiceProductName_TextChanged(object sender, TextChangedEventArgs e)
        {
            OznaczFormularzJakoZmieniony();
            if (_selectingInvoiceCatalogItem) return;
            var selected = txtPozycjaNazwa.SelectedItem as PozycjaKatalogowa;
            // Text that equals the selected item's name exactly (case-sensitive, current culture)
            // keeps the warehouse link.
            if (selected != null && string.Equals(txtPozycjaNazwa.Text, selected.Nazwa, StringComparison.CurrentCulture))
                return;

            // Manual text drops the warehouse link. The hint then says whether a warehouse-linked
            // catalog item with the same name and unit exists (trimmed, case-insensitive). If so
            // it turns amber, so the user can pick that item from the list instead.
            _selectedInvoiceWarehouseProductId = null;
            txtSelectedWarehouseStock.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            string typedName = txtPozycjaNazwa.Text.Trim();
            string typedUnit = txtPozycjaJednostka.Text.Trim();
            bool hasLinkedCatalogMatch = _invoiceCatalogItems.Any(x =>
                x.WarehouseProductId.HasValue
                && string.Equals(x.Nazwa.Trim(), typedName, StringComparison.CurrentCultureIgnoreCase)
                && string.Equals(x.JednostkaMiary.Trim(), typedUnit, StringComparison.CurrentCultureIgnoreCase));

            txtSelectedWarehouseStock.Text = string.IsNullOrWhiteSpace(typedName)
                ? "Wpisz nazwę ręcznie lub wybierz z Kartoteki"
                : hasLinkedCatalogMatch
                    ? "Towar istnieje w Kartotece — wybierz go z listy, aby powiązać magazyn"
                    : "Wpis ręczny · bez powiązania z magazynem";
            txtSelectedWarehouseStock.Foreground = hasLinkedCatalogMatch
                ? new SolidColorBrush(Color.FromRgb(180, 83, 9))
                : new SolidColorBrush(Color.FromRgb(100, 116, 139));
        }

        /// <summary>
        /// Arrow, Enter, Tab and Escape are ignored, so moving through or confirming the drop-down
        /// does not undo a pick. Releasing any other key drops the link, filters the list by the
        /// current text and opens it.
        /// </summary>
        private void PozycjaZKatalogu_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (_selectingInvoiceCatalogItem || e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Enter || e.Key == Key.Tab || e.Key == Key.Escape) return;
            _selectedInvoiceWarehouseProductId = null;
            txtSelectedWarehouseStock.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            txtSelectedWarehouseStock.Text = "Wpis ręczny · bez powiązania z magazynem";
            ApplyInvoiceCatalogFilter(txtPozycjaNazwa.Text);
            // The drop-down opens whenever the unfiltered list has items, even if the filter
            // leaves none visible.
            txtPozycjaNazwa.IsDropDownOpen = _invoiceCatalogItems.Count > 0;
        }

        /// <summary>
        /// Filters the combo's default collection view by the trimmed phrase, matched
        /// case-insensitively against name or SKU. An empty phrase shows every catalog item, and
        /// items that are not PozycjaKatalogowa are hidden.
        /// </summary>
        private void ApplyInvoiceCatalogFilter(string? query)
        {
            if (txtPozycjaNazwa.ItemsSource == null) return;
            var view = CollectionViewSource.GetDefaultView(txtPozycjaNazwa.ItemsSource);
            var phrase = (query ?? string.Empty).Trim();
            view.Filter = item => item is PozycjaKatalogowa catalogItem
                && (string.IsNullOrEmpty(phrase) || catalogItem.Nazwa.Contains(phrase, StringComparison.CurrentCultureIgnoreCase) || catalogItem.Sku.Contains(phrase, StringComparison.CurrentCultureIgnoreCase));
            view.Refresh();
        }
        /// <summary>
        /// Saves the invoice buyer as a contractor, together with the VAT and KRS check results
        /// currently held for the buyer. A name is required.
        /// </summary>
        private void ZapiszNabywceWKartotece_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtNabywcaNazwa.Text))
            {
                PokazInfoPopup(PopupType.Warning, "Brak nazwy", "Najpierw wpisz nazwę nabywcy.");
                return;
            }

            var k = new KartotekaKontrahenta
            {
                Nazwa = txtNabywcaNazwa.Text,
                NIP = txtNabywcaNip.Text,
                Adres = txtNabywcaAdres.Text,
                VatStatus = _buyerVatStatus,
                VatStatusCheckedAt = _buyerVatStatusCheckedAt,
                KrsNumber = _buyerKrsNumber,
                KrsRiskLevel = _buyerKrsRiskLevel,
                KrsRiskDetails = _buyerKrsRiskDetails,
                KrsRiskCheckedAt = _buyerKrsRiskCheckedAt
            };

            // When a duplicate is found, nothing is saved and the popup names the existing
            // contractor. The NIP is added only when that record has one.
            var duplicate = db.FindDuplicateKontrahent(k);
            if (duplicate != null)
            {
                PokazInfoPopup(PopupType.Warning, "Kontrahent już istnieje",
                    $"Kontrahent „{duplicate.Nazwa}” jest już zapisany w kartotece"
                    + (string.IsNullOrWhiteSpace(duplicate.NIP) ? "." : $" (NIP: {duplicate.NIP}).")
                    + "\n\nWybierz go z listy zapisanych kontrahentów zamiast dodawać ponownie.");
                return;
            }

            db.SaveKontrahent(k);
            // Reloads so the new contractor appears in the grid and in the buyer combo.
            ZaladujKartoteki();
            PokazInfoPopup(PopupType.Success, "Zapisano kontrahenta", "Nabywca jest dostępny w kartotece.");
        }

        /// <summary>
        /// Loads the selected contractor into the edit form and remembers its Id for save and
        /// delete. Clearing the selection leaves the form and the Id unchanged.
        /// </summary>
        private void dgvKontrahenci_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgvKontrahenci.SelectedItem is KartotekaKontrahenta k)
            {
                _edytowanyKontrahentId = k.Id;
                txtKartKontrahentNazwa.Text = k.Nazwa;
                txtKartKontrahentNip.Text = k.NIP;
                txtKartKontrahentAdres.Text = k.Adres;
                txtKartKontrahentTelefon.Text = k.Telefon;
                txtKartKontrahentEmail.Text = k.Email;
                txtKartKontrahentOsoba.Text = k.OsobaKontaktowa;
                txtKartKontrahentNotatka.Text = k.Notatka;
                SetContractorVatStatus(k.VatStatus, k.VatStatusCheckedAt);
                SetContractorRisk(k.KrsNumber, k.KrsRiskLevel, k.KrsRiskDetails, k.KrsRiskCheckedAt);
            }
        }

        /// <summary>
        /// Puts the form into new-contractor state: Id 0, empty fields, VAT status cleared and KRS
        /// risk set to NotChecked. Save and delete also call it to reset the form.
        /// </summary>
        private void NowyKontrahent_Click(object sender, RoutedEventArgs e)
        {
            _edytowanyKontrahentId = 0;
            dgvKontrahenci.SelectedItem = null;
            txtKartKontrahentNazwa.Clear();
            txtKartKontrahentNip.Clear();
            txtKartKontrahentAdres.Clear();
            txtKartKontrahentTelefon.Clear();
            txtKartKontrahentEmail.Clear();
            txtKartKontrahentOsoba.Clear();
            txtKartKontrahentNotatka.Clear();
            SetContractorVatStatus(string.Empty, null);
            SetContractorRisk(string.Empty, KrsRiskLevels.NotChecked, string.Empty, null);
            txtKartKontrahentNazwa.Focus();
        }

        private void ZapiszKontrahenta_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtKartKontrahentNazwa.Text))
            {
                PokazInfoPopup(PopupType.Warning, "Brak nazwy", "Nazwa kontrahenta jest wymagana.");
                return;
            }
            // The Id is _edytowanyKontrahentId: 0 for a new contractor, or the loaded contractor's
            // Id when editing.
            KartotekaKontrahenta item = new()
            {
                Id = _edytowanyKontrahentId,
                Nazwa = txtKartKontrahentNazwa.Text,
                NIP = txtKartKontrahentNip.Text,
                Adres = txtKartKontrahentAdres.Text,
                Telefon = txtKartKontrahentTelefon.Text,
                Email = txtKartKontrahentEmail.Text,
                OsobaKontaktowa = txtKartKontrahentOsoba.Text,
                Notatka = txtKartKontrahentNotatka.Text,
                VatStatus = _contractorVatStatus,
                VatStatusCheckedAt = _contractorVatStatusCheckedAt,
                KrsNumber = _contractorKrsNumber,
                KrsRiskLevel = _contractorKrsRiskLevel,
                KrsRiskDetails = _contractorKrsRiskDetails,
                KrsRiskCheckedAt = _contractorKrsRiskCheckedAt
            };

            // Runs the same duplicate check as the buyer save. A match blocks the save and leaves
            // the form as typed.
            var duplicate = db.FindDuplicateKontrahent(item);
            if (duplicate != null)
            {
                PokazInfoPopup(PopupType.Warning, "Kontrahent już istnieje",
                    $"W kartotece istnieje już kontrahent „{duplicate.Nazwa}”"
                    + (string.IsNullOrWhiteSpace(duplicate.NIP) ? "." : $" (NIP: {duplicate.NIP})."));
                return;
            }

            db.SaveKontrahent(item);
            // The form is cleared before the reload, so the grid ends with no selection and the
            // next save starts from Id 0.
            NowyKontrahent_Click(sender, e);
            ZaladujKartoteki();
        }

        /// <summary>
        /// Does nothing while no contractor is loaded (Id 0). After confirmation it deletes by Id,
        /// resets the form and reloads the lists.
        /// </summary>
        private async void UsunKontrahenta_Click(object sender, RoutedEventArgs e)
        {
            if (_edytowanyKontrahentId == 0) return;
            bool ok = await PokazConfirmPopupAsync("Usuwanie kontrahenta", "Usunąć kontrahenta z kartoteki? Istniejące faktury pozostaną bez zmian.", "Usuń", "Anuluj");
            if (!ok) return;
            db.DeleteKontrahent(_edytowanyKontrahentId);
            NowyKontrahent_Click(sender, e);
            ZaladujKartoteki();
        }
    }
}
