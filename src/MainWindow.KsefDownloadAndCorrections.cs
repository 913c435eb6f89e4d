/*
 * Drives the cost-invoice preview, the cost classification editor, KSeF sales and purchase
 * downloads, packaging note settlements and invoice corrections from the main window. Cost
 * previews either show manual purchase lines or fetch KSeF XML, cache it in the database, render a
 * PDF into a Previews folder and show it in WebView2. A preview result is discarded when
 * _costDetailsRequestId has moved on. KSeF downloads publish their token source in the shared
 * _ksefCancellation field and report progress through PokazKsefPopup. Corrections are built from
 * an original invoice, saved through db, applied to the warehouse and printed, and
 * WyczyscFormularzPoWysylce returns the invoice form to a fresh, clean draft.
 */
using Fakturki;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using MailKit;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MigraDocCore.DocumentObjectModel;
using QRCoder;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using MimeKit;

namespace PrinoNex
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Every await is followed by a check of _costDetailsRequestId and the overlay's
        /// visibility. HideCostEditor bumps the id, so a preview that finishes after the editor was
        /// closed or reopened for another cost leaves the UI untouched.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCostInvoiceDetailsAsync(KosztListaItem cost, int requestId)
        {
            try
            {
                // Manual purchases have no KSeF XML, so their lines come straight from the
                // database and the PDF viewer stays hidden.
                if (cost.IsManualPurchase)
                {
                    var lines = db.GetManualPurchaseCostLines(cost.FakturaKsefId);
                    if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible) return;
                    dgvManualCostLines.ItemsSource = lines;
                    txtManualCostDetailsTotal.Text =
                        $"Netto: {cost.NetAmount:N2} zł   •   VAT: {cost.VatAmount:N2} zł   •   Brutto: {cost.GrossAmount:N2} zł";
                    // The status shows a count such as "3 pozycje" with a marker that the cost is
                    // outside KSeF, drawn in violet.
                    txtCostPdfStatus.Text = FormatCostItemCount(lines.Count) + " • spoza KSeF";
                    txtCostPdfStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(109, 40, 217));
                    CostPdfLoadingPanel.Visibility = Visibility.Collapsed;
                    costPdfViewer.Visibility = Visibility.Collapsed;
                    ManualCostDetailsPanel.Visibility = Visibility.Visible;
                    return;
                }

                // The database serves as an XML cache keyed by KSeF number. Only a blank entry
                // triggers a network download, which is then stored so later previews read the
                // local copy.
                string cachedXml = db.GetKsefInvoiceXml(cost.KsefNumber);
                bool downloaded = false;
                if (string.IsNullOrWhiteSpace(cachedXml))
                {
                    txtCostPdfStatus.Text = "Pobieranie z KSeF…";
                    txtCostPdfMessage.Text = "Pobieranie pełnej faktury z KSeF…";
                    var ksefApi = new KsefApiService();
                    var downloadedXml = await ksefApi.PobierzXmlFakturyAsync(cost.KsefNumber);
                    // Formatting is disabled, so the stored text, and with it the hash in the PDF
                    // file name, does not depend on indentation.
                    cachedXml = downloadedXml.ToString(SaveOptions.DisableFormatting);
                    db.SaveKsefInvoiceXml(cost.KsefNumber, cachedXml);
                    downloaded = true;
                }
                // The download is saved before this check, so even an abandoned preview keeps its
                // cached XML.
                if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible) return;

                var xDoc = XDocument.Parse(cachedXml);
                var faktura = new PrinoNex.Services.KsefXmlParser().Parse(xDoc);
                var items = faktura.Pozycje ?? new List<PozycjaFaktury>();
                // Gaps left by the parser are filled from the cost list item, so the PDF has a
                // KSeF number, invoice number, issue date, seller NIP and name. A missing sale
                // date falls back to the issue date.
                faktura.NumerKSeF = cost.KsefNumber;
                if (string.IsNullOrWhiteSpace(faktura.Numer)) faktura.Numer = cost.InvoiceNumber;
                if (faktura.DataWystawienia == default) faktura.DataWystawienia = cost.IssueDate;
                if (faktura.DataSprzedazy == default) faktura.DataSprzedazy = faktura.DataWystawienia;
                if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.NIP)) faktura.Sprzedawca.NIP = cost.SellerNip;
                if (string.IsNullOrWhiteSpace(faktura.Sprzedawca.Nazwa)) faktura.Sprzedawca.Nazwa = cost.SellerName;

                txtCostPdfStatus.Text = "Tworzenie oficjalnej wizualizacji…";
                txtCostPdfMessage.Text = "Lokalny generator CIRF/MF tworzy PDF ze źródłowego XML KSeF…";
                // Previews live under the active environment folder, which is created on demand.
                var previewFolder = Path.Combine(CompanyManager.ActiveEnvironmentFolder, "Previews");
                Directory.CreateDirectory(previewFolder);
                // The first 12 hex characters of the SHA-256 of the XML make the file name depend
                // on content. When the cached XML changes, a new name is produced and the old
                // preview is not reused.
                string xmlHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cachedXml))).Substring(0, 12);
                string pdfPath = Path.Combine(previewFolder,
                    BezpiecznaNazwaPliku(cost.InvoiceNumber) + "_" + xmlHash + "_CIRF1131.pdf");
                // An existing non-empty PDF is reused, while a missing or zero-length file is
                // generated again.
                if (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0)
                {
                    await KsefOfficialPdfService.GenerateAsync(cachedXml, CreateOfficialKsefPdfData(cost, faktura), pdfPath);
                }
                if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible) return;

                // Zero items shows "Brak pozycji". The suffix tells whether the XML was just
                // downloaded or read from the local copy.
                txtCostPdfStatus.Text = (items.Count == 0 ? "Brak pozycji" : (FormatCostItemCount(items.Count))) + (downloaded ? " • zapisano lokalnie" : " • z lokalnej kopii");
                txtCostPdfStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));
                txtCostPdfMessage.Text = "Uruchamianie podglądu PDF…";
                // WebView2 initialisation must finish before CoreWebView2 can be used, hence
                // another staleness check right after it.
                await costPdfViewer.EnsureCoreWebView2Async();
                if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible) return;
                // The local PDF is opened through its file URI so the web view renders it.
                costPdfViewer.CoreWebView2.Navigate(new Uri(pdfPath).AbsoluteUri);
                CostPdfLoadingPanel.Visibility = Visibility.Collapsed;
                costPdfViewer.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Errors from a stale request are dropped too, so they cannot overwrite a newer
                // preview.
                if (requestId != _costDetailsRequestId || CostEditorOverlay.Visibility != Visibility.Visible) return;
                costPdfViewer.Visibility = Visibility.Collapsed;
                CostPdfLoadingPanel.Visibility = Visibility.Visible;
                pbCostPdf.Visibility = Visibility.Collapsed;
                txtCostPdfStatus.Text = "Podgląd niedostępny";
                txtCostPdfStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
                // The exception message appears in red under the generic failure text, with the
                // loading panel visible and its progress bar hidden.
                txtCostPdfMessage.Text = "Nie udało się przygotować podglądu PDF.\n\n" + ex.Message;
                txtCostPdfMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
            }
        }


        /// <summary>
        /// Picks the Polish plural form. A count of 1 gives "pozycja". Counts ending in 2 to 4,
        /// except 12 to 14, give "pozycje": 22 has last 2 and rest 22, so it becomes "22 pozycje".
        /// Everything else, including 0, 5, 12 and 21, gives "pozycji".
        /// </summary>
        private static string FormatCostItemCount(int count)
        {
            int rest = count % 100;
            int last = count % 10;
            string word = count == 1 ? "pozycja" :
                last is >= 2 and <= 4 && rest is < 12 or > 14 ? "pozycje" : "pozycji";
            return $"{count} {word}";
        }

        private void CloseCostEditor_Click(object sender, RoutedEventArgs e)
        {
            HideCostEditor();
        }

        private void HideCostEditor()
        {
            // Incrementing the request id invalidates any preview still in flight in
            // LoadCostInvoiceDetailsAsync.
            _costDetailsRequestId++;
            // Navigating to a blank page drops the displayed PDF. CoreWebView2 stays null until
            // the viewer has been initialised once, hence the check.
            if (costPdfViewer.CoreWebView2 != null) costPdfViewer.CoreWebView2.Navigate("about:blank");
            CostEditorOverlay.Visibility = Visibility.Collapsed;
            costPdfViewer.Visibility = Visibility.Collapsed;
            ManualCostDetailsPanel.Visibility = Visibility.Collapsed;
            // With the selection cleared, SaveCost_Click does nothing until another cost is
            // opened.
            _selectedCost = null;
        }

        /// <summary>
        /// Matches either pending status text regardless of letter case.
        /// </summary>
        private static bool IsCostPendingClassification(KosztListaItem cost)
        {
            return string.Equals(cost.Status, "Do sprawdzenia", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(cost.Status, "Do klasyfikacji", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture with commas turned into
        /// dots. For example, under a Polish culture "12.5" fails the first parse and succeeds as
        /// 12.5 in the second.
        /// </summary>
        private static bool TryParsePercent(string text, out decimal value)
        {
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value) ||
                   decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private void SaveCost_Click(object sender, RoutedEventArgs e)
        {
            // Read-only licences block saving before any validation runs.
            if (_licenseReadOnly) { ShowReadOnlyNotice(); return; }
            if (_selectedCost == null) return;
            // Both percentages must parse and lie between 0 and 100 inclusive, and the first
            // failing condition short-circuits to the warning.
            if (!TryParsePercent(txtCostPercent.Text, out decimal costPercent) || costPercent < 0 || costPercent > 100 ||
                !TryParsePercent(txtCostVatPercent.Text, out decimal vatPercent) || vatPercent < 0 || vatPercent > 100)
            {
                PokazInfoPopup(PopupType.Warning, "Nieprawidłowy procent",
                    "Procent kosztu i odliczenia VAT musi mieścić się od 0 do 100.");
                return;
            }

            string category = cmbCostCategory.Text.Trim();
            string status = cmbCostStatus.Text.Trim();
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(status))
            {
                PokazInfoPopup(PopupType.Warning, "Brak klasyfikacji", "Wybierz kategorię oraz status kosztu.");
                return;
            }

            _selectedCost.Category = category;
            _selectedCost.Status = status;
            _selectedCost.CostPercent = costPercent;
            _selectedCost.VatDeductionPercent = vatPercent;
            _selectedCost.IsPaid = chkCostPaid.IsChecked == true;
            // The payment date is kept only for paid costs, defaulting to today when the picker is
            // empty, and is null otherwise.
            _selectedCost.PaymentDate = _selectedCost.IsPaid ? (dtpCostPaymentDate.SelectedDate ?? DateTime.Today) : null;
            _selectedCost.Note = txtCostNote.Text.Trim();
            // Changes are written only to the local database.
            db.UpdateKoszt(_selectedCost);
            bool rememberRule = chkRememberCostRule.IsChecked == true;
            if (rememberRule)
            {
                // The optional per-seller rule stores the seller's NIP and name with the category
                // and both percentages just saved.
                db.SaveRegulaKosztu(new RegulaKosztu
                {
                    SprzedawcaNip = _selectedCost.SellerNip,
                    SprzedawcaNazwa = _selectedCost.SellerName,
                    Kategoria = category,
                    ProcentKosztu = costPercent,
                    ProcentOdliczeniaVat = vatPercent
                });
            }
            // HideCostEditor clears _selectedCost, so it runs only after every use of the selected
            // cost. LoadCosts then refreshes the list with the saved values.
            HideCostEditor();
            LoadCosts();
            PokazInfoPopup(PopupType.Success, "Koszt zapisany",
                rememberRule
                    ? "Klasyfikacja i reguła dla sprzedawcy zostały zapisane lokalnie. Do KSeF nie wysłano żadnych danych."
                    : "Klasyfikacja została zapisana lokalnie. Do KSeF nie wysłano żadnych danych.");
        }
        private void btnKsefOk_Click(
    object sender,
    RoutedEventArgs e)
        {
            pbKsef.Visibility =
                Visibility.Collapsed;

            UkryjKsefPopup();
        }

        private async void btnPobierzKsefSprzedaz_Click(object sender, RoutedEventArgs e)
        {
            await PobierzFakturyKsefAsync(false);
        }

        private async void btnPobierzKsefZakupy_Click(object sender, RoutedEventArgs e)
        {
            await PobierzFakturyKsefAsync(true);
        }

        /// <summary>
        /// czyZakupy selects purchase invoices instead of sales, and both download buttons share
        /// this path.
        /// </summary>
        private async System.Threading.Tasks.Task PobierzFakturyKsefAsync(bool czyZakupy)
        {
            // Storing the token source in the shared _ksefCancellation field exposes this
            // download's cancellation outside the method.
            var cancellation = new CancellationTokenSource();
            try
            {
                _ksefCancellation = cancellation;
                var ksef = new KsefApiService();
                // Status messages go through Dispatcher.Invoke, so the popup is updated on the UI
                // thread whichever thread raises them.
                ksef.StatusChanged = status =>
                {
                    Dispatcher.Invoke(() => { PokazKsefPopup(status); });
                };
                // Without picked dates, the range defaults to the last 30 days up to today.
                var od = dtpKsefOd.SelectedDate ?? DateTime.Today.AddDays(-30);
                var doDnia = dtpKsefDo.SelectedDate ?? DateTime.Today;
                var lista = czyZakupy
                    ? await ksef.PobierzFakturyZakupAsync(od, doDnia, cancellation.Token)
                    : await ksef.PobierzFakturySprzedazAsync(od, doDnia, cancellation.Token);
                dgvFakturyKsef.ItemsSource = lista;
                // The grid's filter is reapplied to the freshly assigned list.
                OdswiezFiltrKsef();
                PokazKsefPopup(czyZakupy
                    ? $"✅ Pobrano faktury zakupowe z KSeF: {lista.Count}"
                    : $"✅ Pobrano faktury sprzedaży z KSeF: {lista.Count}", true);
            }
            catch (OperationCanceledException)
            {
                PokazKsefPopup("⛔ Pobieranie anulowane", true);
            }
            catch (Exception ex)
            {
                PokazKsefPopup("❌ Nie udało się pobrać faktur z KSeF:\n\n" + ex.Message, true);
            }
            finally
            {
                // The field is cleared only if it still holds this source, so a download started
                // meanwhile keeps its own.
                if (ReferenceEquals(_ksefCancellation, cancellation))
                    _ksefCancellation = null;
                cancellation.Dispose();
            }
        }
        private void dgvFaktury_Loaded(
    object sender,
    RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Downloads the double-clicked invoice's XML with the same cancellation and status wiring
        /// as PobierzFakturyKsefAsync, then stores it in document storage.
        /// </summary>
        private async void dgvFakturyKsef_MouseDoubleClick(
    object sender,
    MouseButtonEventArgs e)
        {
            if (dgvFakturyKsef.SelectedItem is not FakturaKsef faktura)
                return;

            var cancellation = new CancellationTokenSource();
            try
            {
                _ksefCancellation = cancellation;

                var ksef = new KsefApiService();

                ksef.StatusChanged = status =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        PokazKsefPopup(status);
                    });
                };

                var xml =
                    await ksef.PobierzXmlFakturyAsync(
                        faktura.KsefNumber,
                        cancellation.Token);

                var settings = AppSettings.Load();
                // The storage path is derived from the issue date, invoice number and KSeF number.
                var xmlPath = DocumentStorageService.GetDownloadedXmlPath(settings, faktura.IssueDate, faktura.InvoiceNumber, faktura.KsefNumber);
                xml.Save(xmlPath);

                PokazKsefPopup(
                    $"✅ Pobrano XML faktury\n\n" +
                    $"Numer KSeF:\n{faktura.KsefNumber}\n\n" +
                    $"Zapisano:\n{xmlPath}",
                    true);

                // XmlPath is set only after a successful save, so a failed download leaves the
                // row's previous path in place.
                faktura.XmlPath = xmlPath;
            }
            catch (OperationCanceledException)
            {
                PokazKsefPopup("⛔ Pobieranie XML zostało przerwane.", true);
            }
            catch (Exception ex)
            {
                PokazKsefPopup(
                    "❌ Nie udało się pobrać XML z KSeF.\n\n" +
                    ex.Message,
                    true);
            }
            finally
            {
                if (ReferenceEquals(_ksefCancellation, cancellation))
                    _ksefCancellation = null;
                cancellation.Dispose();
            }
        }
        // ================= NOTA OPAKOWANIOWA =================


        private void btnNotaOpakowaniowa_Click(object sender, RoutedEventArgs e)
        {
            // A packaging settlement starts from the selected invoice, reloaded in full from the
            // database by Id.
            var selectedRow = dgvFaktury.SelectedItem as FakturaListaItem;
            if (selectedRow == null)
            {
                PokazInfoPopup(PopupType.Warning, "Brak wyboru", "Wybierz fakturę powiązaną z obrotem opakowań.");
                return;
            }

            var source = db.GetFakturaById(selectedRow.Id);
            // The proposed note number is computed for today's date and handed to the dialog.
            string nextNumber = db.GetNextPackagingNoteNumber(DateTime.Today);
            var window = new PackagingNoteWindow(source, nextNumber) { Owner = this };
            // Nothing is saved unless the dialog produced a note.
            if (!window.ShowDialog() == true || window.Note == null) return;

            try
            {
                // The note is saved before its PDF is written. If PDF writing fails, the note
                // stays in the database and the error popup is shown.
                db.SavePackagingNote(window.Note);
                string pdf = PackagingNotePdfWriter.Write(window.Note);
                RefreshPackagingNotes();
                PokazInfoPopup(PopupType.Success, "Rozliczenie gotowe",
                    $"Zapisano: {window.Note.TypDokumentu}\n{window.Note.Numer}\n\nPDF:\n{pdf}");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Nie udało się zapisać rozliczenia", ex.Message);
            }
        }

        private void RefreshPackagingNotes_Click(object sender, RoutedEventArgs e) => RefreshPackagingNotes();

        private void RefreshPackagingNotes()
        {
            // The grid may not exist yet when this runs, so a missing control is ignored.
            if (dgvPackagingNotes == null) return;
            // Clearing ItemsSource first forces the grid to rebind even if the same collection
            // instance comes back.
            dgvPackagingNotes.ItemsSource = null;
            dgvPackagingNotes.ItemsSource = db.GetPackagingNotes();
        }

        private void OpenPackagingNotePdf_Click(object sender, RoutedEventArgs e)
        {
            if (dgvPackagingNotes.SelectedItem is not NotaOpakowaniowaListaItem item)
            {
                PokazInfoPopup(PopupType.Warning, "Brak wyboru", "Wybierz rozliczenie opakowań z listy.");
                return;
            }

            // The PDF path is recomputed from the note number and issue date, so a moved or
            // renamed file shows as missing.
            string path = PackagingNotePdfWriter.GetPath(item.Numer, item.DataWystawienia);
            if (!File.Exists(path))
            {
                PokazInfoPopup(PopupType.Warning, "Brak pliku PDF", "Nie znaleziono pliku:\n" + path);
                return;
            }

            // Shell execution opens the PDF with the system's default handler, and a failure is
            // reported in an error popup.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { PokazInfoPopup(PopupType.Error, "Nie udało się otworzyć PDF", ex.Message); }
        }

        /// <summary>
        /// Builds a correction for an original invoice, prefilled from its newest earlier
        /// correction when one exists, ordered by issue date and then Id.
        /// </summary>
        private async void btnKorekta_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem == null)
            {
                PokazInfoPopup(PopupType.Warning, "Brak wyboru", "Wybierz fakturę, dla której chcesz zrobić korektę.");
                return;
            }

            var wybrana = dgvFaktury.SelectedItem as FakturaListaItem;
            if (wybrana == null)
            {
                PokazInfoPopup(PopupType.Error, "Błąd faktury", "Nie udało się odczytać faktury.");
                return;
            }

            // Corrections of corrections are refused, which keeps every correction linked directly
            // to an original invoice.
            if (wybrana.CzyKorekta)
            {
                PokazInfoPopup(PopupType.Warning, "Niedostępne", "Korektę twórz zawsze z faktury pierwotnej, nie z innej korekty.");
                return;
            }

            var oryginal = db.GetFakturaById(wybrana.Id);

            // Jeżeli ta faktura pierwotna ma już korektę, podpowiadamy jej treść.
            // Korekta zawsze wskazuje pierwotną fakturę.
            var poprzedniaKorekta = db.GetFaktury()
                .Where(x => x.CzyKorekta && x.FakturaKorygowanaId == oryginal.Id)
                .OrderByDescending(x => x.DataWystawienia)
                .ThenByDescending(x => x.Id)
                .FirstOrDefault();

            // The dialog receives the prefill source, the original invoice and a default number
            // made of "KOR/", the original number and a yyyyMMddHHmmss timestamp of the current
            // time.
            var window = new CorrectionWindow(
                poprzedniaKorekta == null ? oryginal : db.GetFakturaById(poprzedniaKorekta.Id),
                oryginal,
                $"KOR/{oryginal.Numer}/{DateTime.Now:yyyyMMddHHmmss}")
            { Owner = this };
            if (window.ShowDialog() != true || window.Correction == null) return;
            var korekta = window.Correction;
            // A null number is checked as empty. An existing number stops the process before the
            // warehouse check.
            if (db.InvoiceNumberExists(korekta.Numer ?? string.Empty))
            {
                PokazInfoPopup(PopupType.Warning, "Istniejący numer korekty", "Podany numer jest już zapisany. Zmień numer korekty i spróbuj ponownie.");
                return;
            }
            // Returns without saving when ConfirmWarehouseShortageAsync yields false.
            if (!await ConfirmWarehouseShortageAsync(korekta)) return;

            try
            {
                // Save, warehouse effect and PDF run in this order. A failure after the save
                // leaves the saved correction behind, which is why the list is reloaded in the
                // catch as well.
                db.SaveInvoice(korekta);
                ApplyWarehouseSaleEffect(korekta);

                var gen = new PdfGenerator();
                gen.GenerujPdf(korekta);
            }
            catch (Exception ex)
            {
                ZaladujListeFaktur();
                PokazInfoPopup(PopupType.Error, "Nie udało się zapisać korekty", ex.Message);
                return;
            }
            ZaladujListeFaktur();

            // After reloading, the row whose Id matches the correction is selected, or nothing is
            // selected if no row matches.
            dgvFaktury.SelectedItem = dgvFaktury.Items.Cast<FakturaListaItem>().FirstOrDefault(x => x.Id == korekta.Id);

            PokazInfoPopup(
                PopupType.Success,
                "Korekta gotowa",
                $"Utworzono korektę:\n\n{korekta.Numer}\n\n" +
                $"Korygowana faktura:\n{oryginal.Numer}");
        }

        /// <summary>
        /// Clears the form only when it is showing the given invoice.
        /// </summary>
        private void WyczyscFormularzJesliPokazujeFakture(long invoiceId)
        {
            if (AktualnaFakturaId == invoiceId)
            {
                WyczyscFormularzPoWysylce();
            }
        }

        private void WyczyscFormularzPoWysylce()
        {
            // The draft timer is stopped and the stored draft deleted first, so no autosave writes
            // the old invoice back.
            _draftSaveTimer.Stop();
            _invoiceDraftService.Delete();
            // Change tracking is suppressed while fields are reset and switched back on at the
            // end.
            _pomijajSledzenieZmian = true;

            // 1. Tryb nowej faktury.
            AktualnaFakturaId = null;
            // Leaving edit mode restores the save button text used for a new invoice.
            _trybEdycjiFaktury = false;
            btnGeneruj.Content = "Zapisz lokalnie";

            // 2. Dane nabywcy.
            UstawNastepnyNumerFaktury();
            txtNabywcaNazwa.Clear();
            txtNabywcaNip.Clear();
            txtNabywcaAdres.Clear();
            SetBuyerVatStatus(string.Empty, null);
            SetBuyerRisk(string.Empty, KrsRiskLevels.NotChecked, string.Empty, null);
            cmbKontrahentZKartoteki.SelectedIndex = -1;

            // 3. Pozycje i kaucje.
            pozycje.Clear();
            pozycjeKaucji.Clear();

            // Deposit and total fields are set to zero formatted in the display culture rather
            // than left blank.
            txtOpakowaniaWydane.Text = 0m.ToString("N2", DisplayCulture);
            txtOpakowaniaZwrocone.Text = 0m.ToString("N2", DisplayCulture);

            txtSumaNetto.Text = 0m.ToString("N2", DisplayCulture);
            txtSumaVat.Text = 0m.ToString("N2", DisplayCulture);
            txtSumaBrutto.Text = 0m.ToString("N2", DisplayCulture);
            txtRazemDoZaplaty.Text = 0m.ToString("N2", DisplayCulture);

            // 4. Daty i płatności.
            dtpDataWystawienia.SelectedDate = DateTime.Today;
            dtpDataWykonaniaUslugi.SelectedDate = DateTime.Today;
            // The payment term defaults to seven days after today.
            dtpTerminPlatnosci.SelectedDate = DateTime.Today.AddDays(7);
            // Notes are refilled from the configured default invoice notes.
            txtUwagi.Text = AppSettings.Load().DefaultInvoiceNotes;
            chkWarehouseEffect.IsChecked = true;
            cmbRodzajPlatnosci.SelectedIndex = 0;

            // 5. Pola dodawania pozycji.
            txtPozycjaNazwa.Text = string.Empty;
            UstawTrybCeny(false);
            txtPozycjaJednostka.Text = "szt";
            txtPozycjaIlosc.Clear();
            txtPozycjaCenaNetto.Clear();
            cmbPozycjaVat.SelectedIndex = 0;

            // 6. Pola opakowań zwrotnych.
            cmbOpakowanieOperacja.SelectedIndex = 0;
            cmbOpakowanieRodzaj.SelectedIndex = -1;
            cmbOpakowanieRodzaj.Text = string.Empty;
            txtOpakowaniePojemnosc.Clear();
            txtOpakowanieIlosc.Clear();
            txtOpakowanieKaucja.Clear();

            // 7. Odświeżenie listy faktur.
            ZaladujListeFaktur();

            _pomijajSledzenieZmian = false;
            // The reset form is recorded as the clean baseline, so it does not count as unsaved
            // changes.
            CaptureCleanDraftState();
        }

        /// <summary>
        /// With automatic numbering on, the number comes from the configured pattern and the issue
        /// date, falling back to today when the picker is null or empty. Otherwise the number is
        /// left blank.
        /// </summary>
        private void UstawNastepnyNumerFaktury()
        {
            var settings = AppSettings.Load();
            DateTime data = dtpDataWystawienia?.SelectedDate ?? DateTime.Today;
            txtNumerFaktury.Text = settings.UseAutomaticInvoiceNumbering
                ? db.GetNextInvoiceNumber(settings.InvoiceNumberPattern, data)
                : string.Empty;

            // An issue place already typed by the user is kept, and only a blank one is filled
            // from settings.
            if (string.IsNullOrWhiteSpace(txtMiejsceWystawienia.Text))
                txtMiejsceWystawienia.Text = settings.EffectiveIssuePlace;
        }

        private void ZaladujRodzajeOpakowan(AppSettings settings)
        {
            // The typed text is kept before the items are rebuilt and restored afterwards.
            string current = cmbOpakowanieRodzaj.Text;
            // ItemsSource is cleared first because WPF does not allow editing Items while
            // ItemsSource is set.
            cmbOpakowanieRodzaj.ItemsSource = null;
            cmbOpakowanieRodzaj.Items.Clear();
            foreach (string type in settings.DepositPackageTypes)
                cmbOpakowanieRodzaj.Items.Add(type);
            cmbOpakowanieRodzaj.Text = current;
        }

        private void dgvFakturyKsef_SelectionChanged(
    object sender,
    SelectionChangedEventArgs e)
        {
            if (dgvFakturyKsef.SelectedItem is Fakturki.Models.FakturaKsef faktura)
            {
                WybranaFakturaKsef = faktura;
                // UPO buttons are enabled only for invoices whose direction is not "Zakup", and
                // both are disabled with no selection.
                bool wysłana = faktura.Kierunek != "Zakup";
                btnPobierzUpo.IsEnabled = wysłana;
                btnPokazUpoPdfKsef.IsEnabled = wysłana;
            }
            else
            {
                WybranaFakturaKsef = null;
                btnPobierzUpo.IsEnabled = false;
                btnPokazUpoPdfKsef.IsEnabled = false;
            }
        }

        private void btnOtworzFolder_Click(object sender, RoutedEventArgs e) =>
            OtworzFolderDokumentowKsef(PrinoNex.Services.DocumentKind.Xml);

        private void btnOtworzFolderUPO_Click(object sender, RoutedEventArgs e) =>
            OtworzFolderDokumentowKsef(PrinoNex.Services.DocumentKind.Upo);

        private void OtworzFolderDokumentowKsef(PrinoNex.Services.DocumentKind rodzajDokumentu)
        {
            try
            {
                // The folder is chosen by date: the selected KSeF invoice's issue date, else the
                // end of the date range, else today.
                DateTime date = WybranaFakturaKsef?.IssueDate ?? dtpKsefDo.SelectedDate ?? DateTime.Today;
                string folder = DocumentStorageService.GetFolder(AppSettings.Load(), rodzajDokumentu, date);
                // Shell execution opens the folder in the system file manager.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                UkryjKsefPopup();
                PokazInfoPopup(PopupType.Error, "Błąd otwierania folderu", ex.Message);
            }
        }

        /// <summary>
        /// Unlike the double-click handler, this download passes no cancellation token and sets no
        /// status callback.
        /// </summary>
        private async void btnPobierzXml_Click(object sender, RoutedEventArgs e)
        {
            var wybrana = WybranaFakturaKsef;
            if (wybrana == null)
            {
                PokazInfoPopup(PopupType.Info,"Brak wyboru", "Wybierz fakturę KSeF.");
                return;
            }

            try
            {
                var ksef = new Fakturki.Services.KsefApiService();

                var xml = await ksef.PobierzXmlFakturyAsync(
                    wybrana.KsefNumber);

                var settings = AppSettings.Load();
                string xmlPath = DocumentStorageService.GetDownloadedXmlPath(settings, wybrana.IssueDate, wybrana.InvoiceNumber, wybrana.KsefNumber);
                xml.Save(xmlPath);

                PokazInfoPopup(PopupType.Success,"KSeF", "XML zapisany:\n\n" + xmlPath);
            }
            catch (Exception ex)
            {
                UkryjKsefPopup();
                PokazInfoPopup(PopupType.Error,"Błąd pobierania XML", ex.Message);
            }
        }
    }
}
