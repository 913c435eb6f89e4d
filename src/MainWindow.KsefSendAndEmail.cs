/*
 * Sends the invoice being edited to KSeF, updates the sales list when its selection changes, and
 * prepares invoice or payment-reminder e-mails. Sending builds an invoice from the form and runs
 * several checks: data validation, warehouse shortages, duplicate numbers and pending submissions.
 * It then asks for confirmation, saves or updates the invoice, applies its warehouse effect,
 * writes the PDF and the XML, and submits the XML while showing progress popups. An accepted
 * result refreshes the PDF, clears the form and offers an e-mail. The e-mail handlers share
 * _emailInvoice, _emailMessageType and _emailAttachmentPath, which OpenEmailComposer must set
 * before the preview or close handlers are useful.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Fakturki.Models;
using Fakturki.Services;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using QRCoder;

using WinForms = System.Windows.Forms;
using PrinoNex.Models;
using PrinoNex.Services;
namespace PrinoNex
{
    /// <summary>
    /// Logika interakcji dla klasy MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Returns false only when the user cancels a popup, and true otherwise. Corrections are
        /// checked against the stock effect of the invoice they correct. Ordinary sales first get a
        /// warning about hand-typed lines that match catalog items, then a shortage check over all
        /// lines.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ConfirmWarehouseShortageAsync(
            Fakturki.Models.Faktura faktura)
        {
            // With warehouse support off, no shortage can be reported, so the invoice goes ahead
            // without any popup.
            if (!_warehouseEnabled)
                return true;

            List<Fakturki.Models.WarehouseStockShortage> shortages;

            if (faktura.CzyKorekta)
            {
                // A correction is checked only when it is linked to an original invoice that has
                // an active sale effect. A correction with no linked original, or whose original
                // created no stock movement, returns true at once.
                if (!faktura.FakturaKorygowanaId.HasValue ||
                    !Warehouse.GetSaleEffect(faktura.FakturaKorygowanaId.Value))
                    return true;

                // Correction shortages are computed from the correction's own Id and its lines,
                // not through the sale check used for ordinary invoices.
                shortages = Warehouse.GetCorrectionShortages(faktura.Id, faktura.Pozycje);
            }
            else
            {
                // For a normal sale the warehouse effect is chosen per invoice with the checkbox.
                // IsChecked is a nullable bool, so an indeterminate state counts as unchecked.
                if (chkWarehouseEffect.IsChecked != true)
                    return true;

                // Picks lines with no warehouse product link whose name and unit both match a
                // linked catalog item, ignoring case and surrounding spaces. A line with no unit
                // is compared as "szt". The names are then deduplicated case-insensitively without
                // trimming, so "Śruba" and "śruba" appear once.
                var niepowiazane = faktura.Pozycje
                    .Where(line => !line.WarehouseProductId.HasValue &&
                                   _invoiceCatalogItems.Any(item =>
                                       item.WarehouseProductId.HasValue &&
                                       string.Equals(item.Nazwa.Trim(), (line.Nazwa ?? string.Empty).Trim(), StringComparison.CurrentCultureIgnoreCase) &&
                                       string.Equals(item.JednostkaMiary.Trim(), (line.JednostkaMiary ?? "szt").Trim(), StringComparison.CurrentCultureIgnoreCase)))
                    .Select(x => x.Nazwa ?? string.Empty)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                // Only these look-alike lines trigger the warning. Typed lines with no catalog
                // match pass silently.
                if (niepowiazane.Count > 0)
                {
                    var lista = string.Join(Environment.NewLine, niepowiazane.Select(x => "• " + x));

                    // Choosing to continue does not link the lines. The shortage check below still
                    // receives every line of the invoice.
                    bool kontynuuj = await PokazConfirmPopupAsync(
                        "Towar bez powiązania z magazynem",
                        "Te pozycje wyglądają jak towary istniejące w Kartotece, ale zostały wpisane ręcznie:\n\n" + lista +
                        "\n\nNie zmienią stanu magazynu. Wróć do formularza i wybierz je z listy Kartoteki, jeśli mają utworzyć WZ.",
                        "Wystaw bez magazynu",
                        "Anuluj",
                        false,
                        true);

                    if (!kontynuuj)
                        return false;
                }

                // The current invoice Id is passed only in edit mode when an Id is known. A new
                // invoice passes null.
                shortages = Warehouse.GetSaleShortages(
                    faktura.Pozycje,
                    _trybEdycjiFaktury && AktualnaFakturaId.HasValue ? AktualnaFakturaId.Value : (long?)null);
            }

            // An empty shortage list means there is nothing to confirm.
            if (shortages.Count == 0)
                return true;

            // Each shortage becomes one bullet. The format 0.#### keeps up to four decimals and
            // drops trailing zeros, so 2.5000 prints as 2.5 and 3.0000 as 3.
            var opis = string.Join(Environment.NewLine, shortages.Select(x =>
                $"• {x.ProductName}: dostępne {x.Available:0.####} {x.Unit}, potrzeba {x.Required:0.####} {x.Unit}"));

            // The popup's answer becomes the method's result: accepting a negative stock returns
            // true.
            return await PokazConfirmPopupAsync(
                "Za mały stan magazynowy",
                "Ta faktura spowoduje stan ujemny dla następujących produktów:\n\n" + opis +
                "\n\nMożesz kontynuować, ale stan będzie wymagał uzupełnienia lub korekty.",
                "Wystaw mimo braku",
                "Anuluj",
                false,
                true);
        }

        private async void btnNowaFaktura_Click(object sender, RoutedEventArgs e)
        {
            
            // Only a modified form asks before clearing. An unchanged form is cleared straight
            // away.
            if (_formularzZmodyfikowany)
            {
                bool potwierdzone = await PokazConfirmPopupAsync(
                    "Wyczyścić formularz?",
                    "Formularz zawiera niezapisane zmiany. Czy na pewno je odrzucić i rozpocząć nową fakturę?",
                    "Wyczyść",
                    "Anuluj",
                    false,
                    true);

                if (!potwierdzone) return;
            }

            // The skip flag is raised only while the form is being cleared. The modified flag is
            // then reset, so the fresh form counts as unmodified.
            _pomijajSledzenieZmian = true;
            WyczyscFormularzPoWysylce();
            _pomijajSledzenieZmian = false;

            _formularzZmodyfikowany = false;

            txtNumerFaktury.Focus();
        }



        // *** KSeF FUNKCJONALNOŚĆ * 
        private async void btnKseF_Click(object sender, RoutedEventArgs e)
        {
            // Every check below runs on this in-memory object before anything is written to the
            // database.
            var fakturaZFormularza = TworzObiektFakturyZFormularza();

            // If this preparation step rejects the form's invoice number, the send ends with
            // nothing saved.
            if (!PrzygotujTozsamoscFormularzaPrzedKsef(fakturaZFormularza.Numer ?? string.Empty))
                return;

            // Data errors are reported first, as a bulleted list, before the warehouse and
            // duplicate checks run.
            var listaBledowWalidacji = WalidujFakturePrzedKsef(fakturaZFormularza);
            if (listaBledowWalidacji.Any())
            {
                PokazInfoPopup(
                    PopupType.Warning,
                    "Błędy danych faktury",
                    string.Join(Environment.NewLine, listaBledowWalidacji.Select(x => "• " + x)));
                return;
            }

            // False means the user cancelled a warehouse popup. True covers both "no problem" and
            // "shortage accepted".
            if (!await ConfirmWarehouseShortageAsync(fakturaZFormularza))
                return;


            // A new invoice, which has no current Id, must not reuse a number already in the local
            // database. An edited invoice is checked later, against other invoices only.
            if (!AktualnaFakturaId.HasValue)
            {
                if (db.InvoiceNumberExists(fakturaZFormularza.Numer ?? ""))
                {
                    PokazInfoPopup(
                        PopupType.Warning,
                        "Numer faktury już istnieje",
                        $"Faktura o numerze „{fakturaZFormularza.Numer}” jest już w lokalnej bazie. Nie zostanie ponownie zapisana ani wysłana do KSeF.");

                    txtNumerFaktury.Focus();
                    return;
                }
            }

            // An invoice whose stored submission is still pending cannot be sent again. The user
            // is directed to the status check in Sales instead.
            if (AktualnaFakturaId.HasValue)
            {
                var istniejacaWysylka = db.GetKsefSubmission(AktualnaFakturaId.Value);
                if (istniejacaWysylka != null && KsefSubmissionStates.IsPending(istniejacaWysylka.Status))
                {
                    PokazInfoPopup(
                        PopupType.Warning,
                        "Wysyłka już rozpoczęta",
                        "Ta faktura ma niedokończoną operację w KSeF. Otwórz Sprzedaż i użyj „Sprawdź status w KSeF”. Ponowne wysłanie zostało zablokowane.");
                    return;
                }
            }



            // Everything from the confirmation onward sits inside one try. Any unexpected
            // exception is therefore shown in the KSeF popup instead of escaping this async void
            // handler.
            try
            {
                var numerFaktury = fakturaZFormularza.Numer ?? string.Empty;

                // Nothing has been written yet, so cancelling here leaves both the database and
                // the files untouched.
                var potwierdzone = await PokazConfirmPopupAsync(
                    "Potwierdzenie wysyłki do KSeF",
                    $"Czy na pewno chcesz wysłać fakturę do KSeF?\n\nNumer faktury: {numerFaktury}",
                    "Wyślij",
                    "Anuluj",
                    false,
                    true);

                if (!potwierdzone)
                    return;

                Fakturki.Models.Faktura faktura;

                // Edit mode gives the form object the stored Id, checks the number against other
                // invoices, and updates the row. A new invoice is inserted, and the window then
                // switches to edit mode on that Id, so a later retry updates instead of inserting
                // again.
                if (AktualnaFakturaId.HasValue)
                {
                    faktura = fakturaZFormularza;
                    faktura.Id = AktualnaFakturaId.Value;

                    if (db.InvoiceNumberExistsForOtherInvoice(faktura.Numer ?? "", faktura.Id))
                    {
                        PokazInfoPopup(
                            PopupType.Warning,
                            "Numer już istnieje",
                            "Inna faktura ma już podany numer.");
                        return;
                    }

                    db.UpdateInvoice(faktura);
                }
                else
                {
                    faktura = fakturaZFormularza;
                    db.SaveInvoice(faktura, null);
                    // The Id read from the invoice after saving becomes the current invoice Id.
                    AktualnaFakturaId = faktura.Id;
                    _trybEdycjiFaktury = true;
                }

                // The warehouse sale effect is applied right after the invoice is stored. It does
                // not depend on the correction check, the validation or the KSeF result that
                // follow.
                ApplyWarehouseSaleEffect(faktura);

                // A correction needs both the date and the number of the original document.
                // Without either, the send stops here even though the invoice is already saved.
                if (faktura.CzyKorekta &&
                    (!faktura.DataWystawieniaFakturyKorygowanej.HasValue ||
                     string.IsNullOrWhiteSpace(faktura.NumerFakturyKorygowanej)))
                {
                    PokazInfoPopup(
                        PopupType.Warning,
                        "Brak danych faktury pierwotnej",
                        "Ta korekta nie ma zapisanej daty lub numeru dokumentu pierwotnego, więc nie można jej wysłać do KSeF. Utwórz ją ponownie z faktury pierwotnej.");
                    return;
                }

                // Validation runs again on the stored object, which in edit mode now carries the
                // stored Id.
                var listaBledowPrzedZapisem = WalidujFakturePrzedKsef(faktura);

                if (listaBledowPrzedZapisem.Any())
                {
                    PokazInfoPopup(
                        PopupType.Warning,
                        "Błędy danych faktury",
                        string.Join(Environment.NewLine, listaBledowPrzedZapisem.Select(x => "• " + x)));
                    return;
                }

                // Any exception from PDF generation is swallowed, so the XML write and the KSeF
                // send still go ahead.
                try
                {
                    var pdfGen = new PdfGenerator();
                    pdfGen.GenerujPdf(faktura);
                }
                catch { }

                var settings = PrinoNex.Models.AppSettings.Load();
                // The XML folder is picked by issue date. An unset date (default DateTime) falls
                // back to today.
                var xmlFolder = DocumentStorageService.GetFolder(settings, DocumentKind.Xml, faktura.DataWystawienia == default ? DateTime.Today : faktura.DataWystawienia);

                // Directory.CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(xmlFolder))
                    Directory.CreateDirectory(xmlFolder);

                // The file written here is the one submitted to KSeF and later used to refresh the
                // PDF after acceptance.
                var xmlPath = DocumentStorageService.GetInvoiceXmlPath(settings, faktura);
                var xmlGenerator = new KsefXmlGenerator();
                xmlGenerator.ZapiszXmlDoPliku(faktura, xmlPath);

                var ksef = new KsefApiService();

                // Progress statuses are moved onto the UI thread with Dispatcher.Invoke before the
                // popup is updated. Progress messages pass false, while the final result below
                // passes true.
                ksef.StatusChanged = status =>
                {
                    Dispatcher.Invoke(() =>
                        PokazKsefPopup(status, false));
                };

                // The returned text is the final message. It is shown in the closing popup and
                // also decides the acceptance branch below.
                var wynik = await WyslijDoKsefZAnulowaniemAsync(
                    ksef,
                    faktura.Id,
                    faktura.Numer ?? string.Empty,
                    xmlPath);
                PokazKsefPopup(wynik, true);

                // The sales list is reloaded after every completed send, whether or not it was
                // accepted.
                ZaladujListeFaktur();

                // Acceptance is detected only from the result text, which must contain
                // "zaakceptowana" or "Numer KSeF", ignoring case. Any other message leaves the
                // form filled and the invoice current, so the user can correct it and retry.
                if (wynik.Contains("zaakceptowana", StringComparison.OrdinalIgnoreCase) ||
                    wynik.Contains("Numer KSeF", StringComparison.OrdinalIgnoreCase))
                {
                    // The current Id is cleared before the form is wiped, so the next invoice
                    // starts as new. The list is then reloaded again, and an e-mail is offered for
                    // the accepted invoice.
                    OdswiezPdfPoAkceptacjiKsef(faktura.Id, xmlPath, settings);
                    AktualnaFakturaId = null;
                    WyczyscFormularzPoWysylce();
                    ZaladujListeFaktur();
                    await OfferEmailAfterKsefAsync(faktura.Id);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. By this point the invoice may already be
                // saved and its warehouse effect applied.
                PokazKsefPopup($"❌ Nieoczekiwany błąd:\n\n{ex.Message}", true);
            }
        }


        /// <summary>
        /// Returns early while any of the first three buttons is still null.
        /// </summary>
        private void dgvFaktury_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (btnWyslijZListy == null || btnEdytujFakture == null || btnUsunFakture == null)
                return;

            // Both values come from the same SelectedItem. With no selection or a different item
            // type, item is null and selected is false, so the && short-circuits before item is
            // dereferenced.
            var selected = dgvFaktury.SelectedItem is FakturaListaItem;
            var item = dgvFaktury.SelectedItem as FakturaListaItem;
            var canSend = selected && item.CanSendToKsef;
            // Send, edit and delete require an item that can still go to KSeF. Every data-changing
            // action is also blocked in read-only license mode, while PDF viewing needs only a
            // selection.
            btnWyslijZListy.IsEnabled = canSend && !_licenseReadOnly;
            btnEdytujFakture.IsEnabled = canSend && !_licenseReadOnly;
            btnUsunFakture.IsEnabled = canSend && !_licenseReadOnly;
            btnWystawPodobna.IsEnabled = selected && !_licenseReadOnly;
            btnPdfZListy.IsEnabled = selected;
            btnPlatnosc.IsEnabled = selected && !_licenseReadOnly;
            btnWiecejFaktura.IsEnabled = selected && !_licenseReadOnly;
            btnEmailFaktura.IsEnabled = selected && !_licenseReadOnly;

            // The WZ button acts as a toggle: it shows "Anuluj WZ" when the invoice has an active
            // sale effect and "Utwórz WZ" otherwise. Without warehouse support or a selection it
            // is disabled.
            if (_warehouseEnabled && selected)
            {
                var active = Warehouse.GetSaleEffect(item.Id);
                btnInvoiceWarehouseEffect.IsEnabled = !_licenseReadOnly;
                btnInvoiceWarehouseEffect.Content = active ? "Anuluj WZ" : "Utwórz WZ";
            }
            else
            {
                btnInvoiceWarehouseEffect.IsEnabled = false;
            }

            // A payment reminder requires an outstanding amount above zero.
            btnPaymentReminder.IsEnabled = selected && !_licenseReadOnly && item.PozostaloDoZaplaty > 0;
            // Null is passed here when nothing valid is selected, which hides the details panel.
            AktualizujPanelSzczegolow(item);
        }

        /// <summary>
        /// A null item collapses the panel and returns, leaving the earlier texts unchanged behind
        /// it.
        /// </summary>
        private void AktualizujPanelSzczegolow(FakturaListaItem item)
        {
            pnlSzczegolyFaktury.Visibility = item == null ? Visibility.Collapsed : Visibility.Visible;
            if (item == null) return;
            txtSzczegolyNabywca.Text = $"Nabywca: {item.NabywcaNazwa}";
            txtSzczegolyPlatnosc.Text = $"Płatność: {item.StatusPlatnosci} • pozostało {item.PozostaloDoZaplaty:0.00}";
            // A KSeF number takes priority. Otherwise a pending submission shows its status plus
            // its reference when one exists, and any other item shows just its status.
            txtSzczegolyKsef.Text = !string.IsNullOrWhiteSpace(item.NumerKSeF)
                ? $"Numer KSeF: {item.NumerKSeF}"
                : item.KsefSubmissionPending
                    ? $"Status KSeF: {item.Status}" + (string.IsNullOrWhiteSpace(item.KsefInvoiceReference) ? string.Empty : $" • ref. {item.KsefInvoiceReference}")
                    : $"Status KSeF: {item.Status}";
            // The error line appears only for status "Odrzucona" or "Błąd" with a non-blank error;
            // the "is … or …" pattern binds tighter than &&. The text is shortened to 220
            // characters.
            var hasSubmissionDetail = item.KsefSubmissionStatus is "Odrzucona" or "Błąd" && !string.IsNullOrWhiteSpace(item.KsefSubmissionError);
            txtSzczegolyKsefError.Visibility = hasSubmissionDetail ? Visibility.Visible : Visibility.Collapsed;
            txtSzczegolyKsefError.Text = hasSubmissionDetail ? "Ostatnia informacja: " + ShortenKsefMessage(item.KsefSubmissionError, 220) : string.Empty;
            txtSzczegolyAkceptacja.Text = string.IsNullOrWhiteSpace(item.DataAkceptacjiKSeF)
                ? "Data akceptacji: —"
                : $"Data akceptacji: {item.DataAkceptacjiKSeF}";
            txtSzczegolyUpo.Text = string.IsNullOrWhiteSpace(item.UpoPath)
                ? "UPO: niedostępne"
                : "UPO: dostępne";
            // The latest history entry drives both the e-mail line and the history button. Any
            // status other than "Wysłano" is shown as a failed attempt.
            var history = db.GetLatestEmailHistory(item.Id);
            txtSzczegolyEmail.Text = history == null
                ? "E-mail: jeszcze nie wysłano"
                : history.Status == "Wysłano"
                    ? $"E-mail: wysłano {history.SentAt:dd.MM.yyyy HH:mm} do {history.Recipient}"
                    : $"E-mail: ostatnia próba nieudana ({history.SentAt:dd.MM.yyyy HH:mm})";
            btnKopiujNumerKsef.IsEnabled = !string.IsNullOrWhiteSpace(item.NumerKSeF);
            // The UPO button needs the file to still exist on disk, not just a stored path.
            btnPokazUpo.IsEnabled = !string.IsNullOrWhiteSpace(item.UpoPath) && File.Exists(item.UpoPath);
            btnEmailHistory.IsEnabled = history != null;
            // This repeats the reminder rule from the selection handler, minus the selection
            // condition, because an item is known to exist here.
            btnPaymentReminder.IsEnabled = !_licenseReadOnly && item.PozostaloDoZaplaty > 0;
            btnCheckKsefSubmission.IsEnabled = item.KsefSubmissionPending;
        }

        /// <summary>
        /// Trims each non-empty line and joins them with single spaces, then cuts to maxLength and
        /// appends "…". For example, "Błąd\r\n walidacji \n" becomes "Błąd walidacji", and a
        /// 300-character result with maxLength 220 returns its first 220 characters plus "…". Null
        /// gives an empty string.
        /// </summary>
        private static string ShortenKsefMessage(string message, int maxLength)
        {
            var compact = string.Join(" ", (message ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return compact.Length <= maxLength ? compact : compact[..maxLength] + "…";
        }

        /// <summary>
        /// Anchors the button's own context menu to it and opens it, so an ordinary click shows the
        /// menu.
        /// </summary>
        private void btnWiecejFaktura_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.ContextMenu != null)
            {
                b.ContextMenu.PlacementTarget = b;
                b.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// The composer gets the full invoice, loaded from the database by the row's Id, not the
        /// list row itself.
        /// </summary>
        private void OpenEmailComposer_Click(object sender, RoutedEventArgs e)
        {
            var item = dgvFaktury.SelectedItem as FakturaListaItem;

            if (item == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę z listy sprzedaży.");
                return;
            }

            OpenEmailComposer(db.GetFakturaById(item.Id), "Faktura");
        }

        private void OpenPaymentReminder_Click(object sender, RoutedEventArgs e)
        {
            var item = dgvFaktury.SelectedItem as FakturaListaItem;

            if (item == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę z listy sprzedaży.");
                return;
            }

            // A reminder is refused when nothing is left to pay. Otherwise the outstanding amount
            // becomes the amount override used by the templates.
            if (item.PozostaloDoZaplaty <= 0)
            {
                PokazInfoPopup(PopupType.Info, "Faktura opłacona", "Dla tej faktury nie pozostała żadna kwota do zapłaty.");
                return;
            }

            OpenEmailComposer(db.GetFakturaById(item.Id), "Przypomnienie", item.PozostaloDoZaplaty);
        }

        /// <summary>
        /// Read-only license mode and invalid mail settings stop this method before any shared
        /// field is set. On success the three shared fields hold the message being composed until
        /// the overlay is closed.
        /// </summary>
        private void OpenEmailComposer(Fakturki.Models.Faktura? invoice, string messageType, decimal? amountOverride = null)
        {
            if (_licenseReadOnly) { ShowReadOnlyNotice(); return; }
            var settings = AppSettings.Load();
            var errors = EmailService.ValidateConfiguration(settings);
            // Every configuration error is listed as a bullet, and the composer stays closed.
            if (errors.Count > 0)
            {
                PokazInfoPopup(PopupType.Warning, "Skonfiguruj pocztę",
                    "Przed wysyłką uzupełnij zakładkę E-mail w Ustawieniach i wykonaj test połączenia.\n\n" +
                    string.Join(Environment.NewLine, errors.Select(x => "• " + x)));
                return;
            }

            try
            {
                _emailInvoice = invoice;
                _emailMessageType = messageType;
                // The attachment is generated or reused before the overlay opens, so it already
                // exists when the user reviews the message.
                _emailAttachmentPath = GeneratePdfForEmail(_emailInvoice, settings);
                // Contractors are matched on NIP digits only, so "PL 123-456-78-90" and
                // "1234567890" compare equal. An empty NIP skips the lookup, and the first
                // matching contractor's e-mail pre-fills the recipient.
                var normalizedBuyerNip = new string((_emailInvoice.Nabywca?.NIP ?? string.Empty).Where(char.IsDigit).ToArray());
                var contractor = normalizedBuyerNip.Length == 0 ? null : db.GetKontrahenci().FirstOrDefault(x => new string((x.NIP ?? string.Empty).Where(char.IsDigit).ToArray()) == normalizedBuyerNip);
                txtEmailRecipient.Text = contractor?.Email ?? string.Empty;
                // Only "Przypomnienie", in any case, selects the reminder templates and title.
                // Every other type uses the invoice templates.
                var isReminder = string.Equals(messageType, "Przypomnienie", StringComparison.OrdinalIgnoreCase);
                var subjectTemplate = isReminder ? settings.PaymentReminderSubjectTemplate : settings.EmailSubjectTemplate;
                var bodyTemplate = isReminder ? settings.PaymentReminderBodyTemplate : settings.EmailBodyTemplate;
                txtEmailComposerTitle.Text = isReminder ? "Przypomnienie o płatności" : "Wyślij fakturę e-mailem";
                // The subject gets a test or demo prefix; the body is rendered without one.
                txtEmailSubject.Text = AddEnvironmentPrefix(EmailService.RenderTemplate(subjectTemplate, _emailInvoice, settings, amountOverride), settings.KsefEnvironment);
                txtEmailBody.Text = EmailService.RenderTemplate(bodyTemplate, _emailInvoice, settings, amountOverride);
                // Reminders show the override amount, and invoice e-mails show the invoice total.
                var amount = amountOverride ?? _emailInvoice.RazemDoZaplaty;
                txtEmailComposerInvoice.Text = $"Faktura {_emailInvoice.Numer} • {_emailInvoice.Nabywca?.Nazwa} • {amount:0.00} zł";
                txtEmailAttachmentName.Text = Path.GetFileName(_emailAttachmentPath);
                txtEmailAttachmentPath.Text = _emailAttachmentPath;
                txtEmailSendStatus.Text = string.IsNullOrWhiteSpace(txtEmailRecipient.Text)
                    ? "Adresu nie znaleziono w kartotece kontrahenta — wpisz go ręcznie."
                    : string.Empty;
                txtEmailSendStatus.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
                // Any environment other than "Production" (ignoring case), including an empty one,
                // shows the warning banner.
                var isNonProductionEnvironment = !string.Equals(settings.KsefEnvironment, "Production", StringComparison.OrdinalIgnoreCase);
                EmailEnvironmentWarning.Visibility = isNonProductionEnvironment ? Visibility.Visible : Visibility.Collapsed;
                txtEmailEnvironmentWarning.Text = isNonProductionEnvironment
                    ? $"Aktywne środowisko KSeF: {GetEnvironmentDisplayName(settings.KsefEnvironment)}. Temat otrzymał oznaczenie testowe, a wysyłka będzie wymagała dodatkowego potwierdzenia."
                    : string.Empty;
                // Hides the progress bar and re-enables both buttons, resetting whatever state an
                // earlier send left behind.
                pbEmailSending.Visibility = Visibility.Collapsed;
                btnEmailSend.IsEnabled = true;
                btnEmailCancel.IsEnabled = true;
                EmailComposerOverlay.Visibility = Visibility.Visible;
                txtEmailRecipient.Focus();
            }
            catch (Exception ex)
            {
                // On failure the shared fields return to their idle values, so the preview and
                // close handlers never see a half-prepared message.
                _emailInvoice = null;
                _emailAttachmentPath = string.Empty;
                _emailMessageType = "Faktura";
                PokazInfoPopup(PopupType.Error, "Nie udało się przygotować wiadomości", ex.Message);
            }
        }

        /// <summary>
        /// The stored permanent PDF is reused only when the invoice has a KSeF number, its XML file
        /// exists, and the PDF passes the completeness check. Otherwise a new PDF is generated,
        /// with the environment passed along.
        /// </summary>
        private string GeneratePdfForEmail(Fakturki.Models.Faktura invoice, AppSettings settings)
        {
            var xmlPath = DocumentStorageService.GetInvoiceXmlPath(settings, invoice);
            var canUsePermanentPdf = !string.IsNullOrWhiteSpace(invoice.NumerKSeF) && File.Exists(xmlPath);

            var permanentPdfPath = DocumentStorageService.GetInvoicePdfPath(settings, invoice);
            if (canUsePermanentPdf && IsUsablePdfFile(permanentPdfPath)) return permanentPdfPath;

            // With a KSeF number and an existing XML file, the SHA-256 of the XML bytes is passed
            // as Base64. Otherwise the hash is null and the flag passed to the generator is false.
            var xmlHash = canUsePermanentPdf
                ? Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(xmlPath)))
                : null;
            return new PdfGenerator().GenerujPdf(
                invoice,
                null,
                canUsePermanentPdf,
                xmlHash,
                settings.KsefEnvironment);
        }

        /// <summary>
        /// A file counts as usable when it is at least 64 bytes long, starts with "%PDF-" and has
        /// "%%EOF" within its last 2048 bytes. Any exception, such as a missing or locked file,
        /// returns false.
        /// </summary>
        private static bool IsUsablePdfFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                // FileShare.ReadWrite | FileShare.Delete lets the check open a file that another
                // handle holds open for writing or deletion.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length < 64) return false;

                var header = new byte[5];
                if (stream.Read(header, 0, header.Length) != header.Length ||
                    Encoding.ASCII.GetString(header) != "%PDF-") return false;

                // Files shorter than 2048 bytes are read whole as the tail; for example, a
                // 100-byte file seeks to offset 0 and reads 100 bytes.
                var tailLength = (int)Math.Min(2048, stream.Length);
                var tail = new byte[tailLength];
                stream.Seek(-tailLength, SeekOrigin.End);
                var read = stream.Read(tail, 0, tail.Length);
                return Encoding.ASCII.GetString(tail, 0, read).Contains("%%EOF", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        private static string AddEnvironmentPrefix(string subject, string environment)
        {
            // The environment is trimmed and lowercased first: " Test " gives "[TEST] ", "demo"
            // gives "[DEMO] ", and anything else, or null, gives no prefix.
            var prefix = environment?.Trim().ToLowerInvariant() switch { "test" => "[TEST] ", "demo" => "[DEMO] ", _ => string.Empty };
            // A subject that already starts with the prefix in any case, such as "[test] Faktura",
            // is returned unchanged, so the prefix is never doubled.
            return !string.IsNullOrEmpty(prefix) && !subject.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? prefix + subject : subject;
        }

        /// <summary>
        /// Closing is ignored while the progress bar is visible. Otherwise the overlay hides and
        /// the shared fields return to their idle values.
        /// </summary>
        private void CloseEmailComposer_Click(object sender, RoutedEventArgs e){ if (pbEmailSending.Visibility == Visibility.Visible) return; EmailComposerOverlay.Visibility = Visibility.Collapsed;_emailInvoice = null; _emailAttachmentPath = string.Empty; _emailMessageType = "Faktura";}

        /// <summary>
        /// The history overlay opens only when at least one attempt is recorded, with the first row
        /// preselected.
        /// </summary>
        private void OpenEmailHistory_Click(object sender, RoutedEventArgs e)
        {
            var item = dgvFaktury.SelectedItem as FakturaListaItem;
            if (item == null) return;
            var history = db.GetEmailHistory(item.Id);
            if (history.Count == 0)
            {
                PokazInfoPopup(PopupType.Info, "Brak historii", "Dla tej faktury nie zapisano jeszcze żadnej próby wysyłki.");
                return;
            }
            txtEmailHistoryInvoice.Text = $"Faktura {item.Numer} • {item.NabywcaNazwa}";
            dgvEmailHistory.ItemsSource = history;
            dgvEmailHistory.SelectedIndex = 0;
            EmailHistoryOverlay.Visibility = Visibility.Visible;
        }

        private void CloseEmailHistory_Click(object sender, RoutedEventArgs e) => EmailHistoryOverlay.Visibility = Visibility.Collapsed;

        /// <summary>
        /// The selected history row's message type decides what is prepared, falling back to an
        /// invoice e-mail when no row is selected. A reminder is prepared only while money is still
        /// owed, using the current outstanding amount instead of the historical one.
        /// </summary>
        private void ResendInvoiceEmail_Click(object sender, RoutedEventArgs e)
        {
            var item = dgvFaktury.SelectedItem as FakturaListaItem;
            if (item == null) return;
            var messageType = (dgvEmailHistory.SelectedItem as EmailSendHistory)?.MessageType ?? "Faktura";
            if (string.Equals(messageType, "Przypomnienie", StringComparison.OrdinalIgnoreCase) && item.PozostaloDoZaplaty <= 0)
            {
                EmailHistoryOverlay.Visibility = Visibility.Collapsed;
                PokazInfoPopup(PopupType.Info, "Faktura opłacona", "Nie przygotowano ponownego przypomnienia, ponieważ faktura jest już opłacona.");
                return;
            }
            EmailHistoryOverlay.Visibility = Visibility.Collapsed;
            OpenEmailComposer(db.GetFakturaById(item.Id), messageType,
                string.Equals(messageType, "Przypomnienie", StringComparison.OrdinalIgnoreCase) ? item.PozostaloDoZaplaty : null);
        }

        /// <summary>
        /// Uses the path set by OpenEmailComposer. If that file is gone, the status line switches
        /// colour and shows an error, and no preview window opens.
        /// </summary>
        private void PreviewEmailAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(_emailAttachmentPath))
            {
                txtEmailSendStatus.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                txtEmailSendStatus.Text = "Plik PDF nie istnieje. Zamknij okno i przygotuj wiadomość ponownie.";
                return;
            }
            // ShowDialog blocks until the preview is closed, and Owner ties the preview window to
            // the main window.
            new PdfPreviewWindow(_emailAttachmentPath) { Owner = this }.ShowDialog();
        }
    }
}
