/*
 * Drives the invoice list side of the main window: it sends a stored invoice to KSeF, checks or
 * recovers unfinished submissions, previews invoice PDFs, builds an invoice from the form, filters
 * the two invoice grids and lays out the item grid columns. A send goes from the list button
 * through confirmation to WyslijZapisanaFaktureDoKsefAsync, which validates the invoice, writes a
 * PDF and the XML, sends it, and on acceptance regenerates the PDF, clears the form, reloads the
 * list and offers an e-mail. The check button and the startup recovery use
 * SprawdzStatusWysylkiAsync and reuse the same after-acceptance steps. These methods share the db,
 * the dgvFaktury grid and the _ksefCancellation field.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using Microsoft.Win32;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;
using Microsoft.Web.WebView2.Core;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// With no selected row the click does nothing, and no popup is shown.
        /// </summary>
        private async void btnWyslijZListy_Click(object sender, RoutedEventArgs e)
        {
            var wybrana = dgvFaktury.SelectedItem as FakturaListaItem;
            if (wybrana == null)
                return;

            // When sending is blocked, KsefSubmissionPending picks the message: either an
            // operation was already started and must be checked with the status button, or the
            // invoice already has a KSeF number.
            if (!wybrana.CanSendToKsef)
            {
                PokazInfoPopup(
                    PopupType.Warning,
                    wybrana.KsefSubmissionPending ? "Wysyłka wymaga sprawdzenia" : "Faktura już wysłana",
                    wybrana.KsefSubmissionPending
                        ? "Ta faktura ma rozpoczętą operację w KSeF. Użyj przycisku „Sprawdź status w KSeF” — ponowna wysyłka jest zablokowana."
                        : "Wybrana faktura ma już numer KSeF, więc nie można wysłać jej ponownie.");

                return;
            }

            // If the user cancels here, the method returns before anything is read from the
            // database or written to disk.
            bool potwierdzam = await PokazConfirmPopupAsync(
                "Potwierdzenie wysyłki do KSeF",
                "Czy na pewno chcesz wysłać fakturę do KSeF?\n\n" +
                $"Numer faktury: {wybrana.Numer}",
                "Wyślij",
                "Anuluj",
                false,
                true);

            if (!potwierdzam)
                return;

            // The full invoice is reloaded from the database by the row's Id, so the send works on
            // the stored record and not on the grid row.
            var faktura = db.GetFakturaById(wybrana.Id);

            await WyslijZapisanaFaktureDoKsefAsync(faktura);
        }

        /// <summary>
        /// Runs the whole send for a saved invoice. Every failure ends in a popup and nothing is
        /// rethrown: validation problems give a warning, and unexpected exceptions go to the KSeF
        /// popup in the catch block.
        /// </summary>
        private async Task WyslijZapisanaFaktureDoKsefAsync(Fakturki.Models.Faktura faktura)
        {
            try
            {
                // Settings are loaded again on each send, so the send uses the XML path and KSeF
                // environment saved at that moment.
                var settings = PrinoNex.Models.AppSettings.Load();

                // A correction must carry the original document's date and number. Without them
                // the method stops before any PDF or XML file is written.
                if (faktura.CzyKorekta && (!faktura.DataWystawieniaFakturyKorygowanej.HasValue ||
                    string.IsNullOrWhiteSpace(faktura.NumerFakturyKorygowanej)))
                {
                    PokazInfoPopup(
                        PopupType.Warning,
                        "Brak danych faktury pierwotnej",
                        "Ta korekta nie ma zapisanej daty lub numeru dokumentu pierwotnego. Utwórz ją ponownie z faktury pierwotnej.");

                    return;
                }

                // All validation errors are shown together, one per line. For example, two errors
                // become two lines, each starting with "• ".
                var errors = WalidujFakturePrzedKsef(faktura);

                if (errors.Any())
                {
                    PokazInfoPopup(
                        PopupType.Warning,
                        "Błędy danych faktury",
                        string.Join(Environment.NewLine, errors.Select(x => "• " + x)));

                    return;
                }

                DocumentStorageService.GetEnvironmentRoot(settings);

                // A PDF is made before sending, and any exception from it is swallowed, so a PDF
                // problem never stops the KSeF send.
                try
                {
                    var pdfGeneratorPreKsef = new PdfGenerator();
                    pdfGeneratorPreKsef.GenerujPdf(faktura);
                }
                catch
                {
                }

                // This XML path is written next, and the same path is hashed later for the PDF
                // that carries the KSeF visualization.
                var xmlPath = DocumentStorageService.GetInvoiceXmlPath(settings, faktura);

                var generator = new KsefXmlGenerator();
                generator.ZapiszXmlDoPliku(faktura, xmlPath);

                // Progress messages go through Dispatcher.Invoke, so the popup is updated on the
                // UI thread whichever thread raises StatusChanged.
                var api = new Fakturki.Services.KsefApiService
                {
                    StatusChanged = status =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            PokazKsefPopup(status, operationCompleted: false);
                        });
                    }
                };

                // A null invoice number is passed on as an empty string.
                var result = await WyslijDoKsefZAnulowaniemAsync(
                    api,
                    faktura.Id,
                    faktura.Numer ?? string.Empty,
                    xmlPath);

                PokazKsefPopup(result, operationCompleted: true);

                ZaladujListeFaktur();

                // Acceptance is detected by searching the result text, ignoring case. Either
                // phrase is enough, so a result that contains "Numer KSeF" counts as accepted even
                // without "zaakceptowana".
                bool zaakceptowana = result.Contains("zaakceptowana", StringComparison.OrdinalIgnoreCase);
                bool maNumerKsef = result.Contains("Numer KSeF", StringComparison.OrdinalIgnoreCase);

                if (zaakceptowana || maNumerKsef)
                {
                    // The order matters. The PDF is rebuilt from the record that now holds the
                    // KSeF number, the form is cleared if it shows this invoice, the list is
                    // reloaded to show the new state, and only then is the e-mail offered.
                    OdswiezPdfPoAkceptacjiKsef(faktura.Id, xmlPath, settings);
                    WyczyscFormularzJesliPokazujeFakture(faktura.Id);
                    ZaladujListeFaktur();
                    await OfferEmailAfterKsefAsync(faktura.Id);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception, including one from the acceptance steps, ends in a
                // finished KSeF popup that shows its message.
                PokazKsefPopup("❌ Nieoczekiwany błąd:\n\n" + ex.Message, operationCompleted: true);
            }
        }
        /// <summary>
        /// Rebuilds the PDF with the KSeF visualization from the current database record. It
        /// returns without doing anything if that record has no KSeF number yet. The hash is the
        /// Base64 SHA-256 of the raw XML file bytes, a 44-character string. Any failure, such as a
        /// missing XML file, is swallowed.
        /// </summary>
        private void OdswiezPdfPoAkceptacjiKsef(long fakturaId, string xmlPath, PrinoNex.Models.AppSettings settings)
        {
            try
            {
                // Pobierz aktualny rekord z DB
                Fakturki.Models.Faktura faktura = db.GetFakturaById(fakturaId);

                if (string.IsNullOrWhiteSpace(faktura.NumerKSeF))
                    return;

                // Oblicz SHA-256 faktury XML
                string xmlHashBase64 = Convert.ToBase64String(
                    System.Security.Cryptography.SHA256.HashData(
                        System.IO.File.ReadAllBytes(xmlPath)));

                // Wygeneruj PDF z aktualnymi danymi
                var generator = new PrinoNex.Services.PdfGenerator();
                // The null second argument leaves the output location to the generator, unlike
                // btnPdfZListy_Click, which passes an explicit temporary path after an access
                // error.
                generator.GenerujPdf(faktura, null, wizualizacjaKsef: true, xmlHashBase64, settings.KsefEnvironment);
            }
            catch
            {
                // Brak blokady UI — PDF zostanie wygenerowany przy kliknięciu PDF
            }
        }

        /// <summary>
        /// Po udanym potwierdzeniu KSeF pokazuje popup potwierdzający przyjęcie
        /// oraz pyta o wysłanie e-maila do nabywcy.
        /// </summary>
        private async Task OfferEmailAfterKsefAsync(long invoiceId)
        {
            // If the invoice cannot be read, the method returns before UkryjKsefPopup runs, so the
            // progress popup stays open.
            PrinoNex.Models.AppSettings settings = PrinoNex.Models.AppSettings.Load();
            Fakturki.Models.Faktura acceptedInvoice;
            try { acceptedInvoice = db.GetFakturaById(invoiceId); }
            catch { return; }

            // Zamknij popup postępu KSeF
            UkryjKsefPopup();

            // E-mail counts as ready only when ValidateConfiguration reports no problems at all.
            bool emailGotowy = EmailService.ValidateConfiguration(settings).Count == 0;

            string intro =
                $"Faktura {acceptedInvoice.Numer} została poprawnie przyjęta.\n\n" +
                $"Numer KSeF: {acceptedInvoice.NumerKSeF}";

            // Without a usable e-mail setup, only an acknowledgement is shown and the popup's
            // answer is ignored.
            if (!emailGotowy)
            {
                await PokazConfirmPopupAsync(
                    "Faktura przyjęta przez KSeF",
                    intro,
                    "OK",
                    "Anuluj",
                    true,
                    false);
                return;
            }

            bool wyslacMail = await PokazConfirmPopupAsync(
                "Faktura przyjęta przez KSeF",
                intro + "\n\nCzy przygotować wiadomość e-mail do klienta?",
                "Przygotuj e-mail",
                "Anuluj",
                true,
                true);

            // The composer opens only if the user confirms. The invoice object passed to it is the
            // one just reloaded, with its KSeF number.
            if (wyslacMail)
                OpenEmailComposer(acceptedInvoice, "Faktura", null);
        }

        /// <summary>
        /// Checks one unfinished submission again on request. During the check the button is
        /// disabled and a cancellation source is kept in _ksefCancellation.
        /// </summary>
        private async void CheckKsefSubmission_Click(object sender, RoutedEventArgs e)
        {
            if (dgvFaktury.SelectedItem is not FakturaListaItem item)
                return;

            var submission = db.GetKsefSubmission(item.Id);
            // Only a submission whose status KsefSubmissionStates.IsPending accepts goes on. A
            // missing record and a finished one get the same info popup.
            if (submission == null || !KsefSubmissionStates.IsPending(submission.Status))
            {
                PokazInfoPopup(PopupType.Info, "Brak oczekującej wysyłki",
                    "Ta faktura nie ma niedokończonej operacji wymagającej sprawdzenia.");
                return;
            }

            btnCheckKsefSubmission.IsEnabled = false;
            var cancellation = new CancellationTokenSource();
            // The source is published in the shared field so the running check can be cancelled.
            // Cancelling raises OperationCanceledException, which is handled below.
            _ksefCancellation = cancellation;
            PokazKsefPopup("🔎 Sprawdzanie zapisanego statusu faktury w KSeF...", operationCompleted: false);

            try
            {
                var api = new Fakturki.Services.KsefApiService
                {
                    StatusChanged = status => Dispatcher.Invoke(() =>
                    {
                        PokazKsefPopup(status, operationCompleted: false);
                    })
                };

                var result = await api.SprawdzStatusWysylkiAsync(
                    submission,
                    item.Numer,
                    cancellation.Token);

                // The PDF is refreshed only when the invoice was accepted and the stored XML file
                // still exists. Clearing the form below does not need the file.
                if (result.Status == "Przyjęta" && File.Exists(submission.XmlPath))
                    OdswiezPdfPoAkceptacjiKsef(item.Id, submission.XmlPath, PrinoNex.Models.AppSettings.Load());

                if (result.Status == "Przyjęta")
                    WyczyscFormularzJesliPokazujeFakture(item.Id);

                // After the list is reloaded the invoice is selected again, because replacing
                // ItemsSource loses the selection.
                ZaladujListeFaktur();
                SelectInvoiceById(item.Id);

                // Status maps to the icon as follows: "Przyjęta" gets ✅, "Odrzucona" gets ❌, and
                // any other status gets ⏳. Only a rejection adds submission.LastError to the
                // message.
                string prefix = result.Status == "Przyjęta"
                    ? "✅ " : result.Status == "Odrzucona" ? "❌ " : "⏳ ";

                PokazKsefPopup(prefix + result.Message +
                    (result.Status == "Odrzucona" ? "\n\n" + submission.LastError : ""),
                    operationCompleted: true);

                // The e-mail offer comes only after the final status popup, and only after
                // acceptance.
                if (result.Status == "Przyjęta")
                    await OfferEmailAfterKsefAsync(item.Id);
            }
            catch (OperationCanceledException)
            {
                PokazKsefPopup("⛔ Sprawdzanie statusu zostało przerwane. Dane faktury nie zostały zmienione.",
                    operationCompleted: true);
            }
            catch (Exception ex)
            {
                PokazKsefPopup("❌ Nie udało się sprawdzić statusu KSeF.\n\n" + ex.Message,
                    operationCompleted: true);
            }
            finally
            {
                // The shared field is cleared only if it still holds this check's source, so a
                // newer operation's source is kept. This source is disposed in every case.
                if (ReferenceEquals(_ksefCancellation, cancellation))
                    _ksefCancellation = null;
                cancellation.Dispose();
                // The button is enabled again only if the row selected now still has a pending
                // submission.
                btnCheckKsefSubmission.IsEnabled = (dgvFaktury.SelectedItem as FakturaListaItem)?.KsefSubmissionPending == true;
            }
        }

        /// <summary>
        /// Checks each pending submission in turn, without a cancellation token or progress
        /// handler. An exception for one submission skips it, and it counts as neither accepted nor
        /// rejected. The summary: any acceptance gives Success, or Warning if there were also
        /// rejections; rejections alone give a Warning; otherwise no popup. For example, two
        /// accepted and one rejected gives a Warning with both counts.
        /// </summary>
        private async Task RecoverPendingKsefSubmissionsOnStartupAsync()
        {
            var pending = db.GetPendingKsefSubmissions();
            if (pending.Count == 0)
                return;

            int accepted = 0;
            int rejected = 0;

            foreach (var submission in pending)
            {
                try
                {
                    var invoice = db.GetFakturaById(submission.InvoiceId);
                    var api = new Fakturki.Services.KsefApiService();
                    // A null invoice number is passed as an empty string.
                    var result = await api.SprawdzStatusWysylkiAsync(submission, invoice.Numer ?? string.Empty);

                    if (result.Status == "Przyjęta")
                    {
                        accepted++;
                        if (File.Exists(submission.XmlPath))
                            OdswiezPdfPoAkceptacjiKsef(submission.InvoiceId, submission.XmlPath, PrinoNex.Models.AppSettings.Load());
                        WyczyscFormularzJesliPokazujeFakture(submission.InvoiceId);
                    }
                    else if (result.Status == "Odrzucona")
                    {
                        rejected++;
                    }
                }
                catch { }
            }

            // The list is reloaded once, after all submissions have been checked.
            ZaladujListeFaktur();

            if (accepted > 0)
                PokazInfoPopup(rejected > 0 ? PopupType.Warning : PopupType.Success, "Odzyskano status KSeF",
                    $"{accepted} oczekujących operacji zakończyło się przyjęciem faktury. Numery KSeF zapisano lokalnie." +
                    (rejected > 0 ? $"\n\nLiczba odrzuconych operacji: {rejected}. Otwórz Sprzedaż i wybierz fakturę, aby zobaczyć jej status." : ""));
            else if (rejected > 0)
                PokazInfoPopup(PopupType.Warning, "KSeF odrzucił oczekującą fakturę",
                    $"Liczba odrzuconych operacji: {rejected}. Otwórz Sprzedaż i wybierz fakturę, aby zobaczyć jej status.");
        }

        /// <summary>
        /// dgvFaktury.Items follows the current filter, so an invoice hidden by the filter is not
        /// selected and nothing is scrolled.
        /// </summary>
        private void SelectInvoiceById(long invoiceId)
        {
            var item = dgvFaktury.Items.Cast<FakturaListaItem>().FirstOrDefault(x => x.Id == invoiceId);
            if (item == null) return;
            dgvFaktury.SelectedItem = item;
            dgvFaktury.ScrollIntoView(item);
        }

        /// <summary>
        /// Shows a PDF for the selected invoice. An accepted invoice with a usable archived PDF
        /// opens that file as it is. Otherwise a PDF is generated, with the KSeF visualization only
        /// when the invoice has a KSeF number and its XML file exists.
        /// </summary>
        private void btnPdfZListy_Click(object sender, RoutedEventArgs e)
        {
            var wybrana = dgvFaktury.SelectedItem as FakturaListaItem;

            if (wybrana == null)
            {
                PokazInfoPopup(
                    PopupType.Info,
                    "Brak wyboru",
                    "Wybierz fakturę z listy.");

                return;
            }

            var faktura = db.GetFakturaById(wybrana.Id);

            var generator = new PdfGenerator();

            var settings = PrinoNex.Models.AppSettings.Load();
            var xmlPath = DocumentStorageService.GetInvoiceXmlPath(settings, faktura);
            var archiwalnyPdfPath = DocumentStorageService.GetInvoicePdfPath(settings, faktura);

            // The invoice counts as accepted when it has a KSeF number, and the XML only counts
            // when it is also on disk.
            var accepted = !string.IsNullOrWhiteSpace(faktura.NumerKSeF);
            var hasKsefXml = accepted && File.Exists(xmlPath);

            // The archived PDF is opened without regeneration, so it is shown exactly as it was
            // stored.
            if (accepted && IsUsablePdfFile(archiwalnyPdfPath))
            {
                var archiwalnyPreviewWindow = new PdfPreviewWindow(archiwalnyPdfPath)
                {
                    Owner = this
                };

                archiwalnyPreviewWindow.ShowDialog();
                return;
            }

            string? hash = null;

            if (hasKsefXml)
            {
                byte[] xmlBytes = File.ReadAllBytes(xmlPath);
                hash = Convert.ToBase64String(SHA256.HashData(xmlBytes));
            }

            string pdfPath;
            string? temporaryPdfPath = null;

            // Only UnauthorizedAccessException triggers the fallback into a temporary folder. Any
            // other exception from GenerujPdf leaves this handler.
            try
            {
                pdfPath = generator.GenerujPdf(
                faktura,
                wizualizacjaKsef: hasKsefXml,
                ksefInvoiceHash: hash,
                ksefEnvironment: settings.KsefEnvironment);
            }
            catch (UnauthorizedAccessException)
            {
                string temporaryDirectory = Path.Combine(Path.GetTempPath(), "FakturkiPdfRecovery");
                Directory.CreateDirectory(temporaryDirectory);

                // The name is the cleaned invoice number plus a 32-hex-digit Guid. For example,
                // "FV/1" becomes "FV_1_<guid>.pdf", so repeated previews never collide.
                temporaryPdfPath = Path.Combine(
                    temporaryDirectory,
                    $"{BezpiecznaNazwaPliku(faktura.Numer ?? "faktura")}_{Guid.NewGuid():N}.pdf");

                pdfPath = generator.GenerujPdf(
                    faktura,
                    temporaryPdfPath,
                    wizualizacjaKsef: hasKsefXml,
                    ksefInvoiceHash: hash,
                    ksefEnvironment: settings.KsefEnvironment);
            }

            // The preview is modal, so the temporary file is deleted only after the window closes.
            // Errors during deletion are ignored, and the normal output path is never deleted.
            try
            {
                var previewWindow = new PdfPreviewWindow(pdfPath)
                {
                    Owner = this
                };

                previewWindow.ShowDialog();
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(temporaryPdfPath) && File.Exists(temporaryPdfPath))
                {
                    try { File.Delete(temporaryPdfPath); } catch { }
                }
            }
        }
        /// <summary>
        /// Buduje obiekt Faktura z bieżącego stanu formularza.
        /// Zawiera wszystkie dane potrzebne do PDF i XML KSeF (pozycje, kaucja/opakowania, dane firm).
        /// </summary>
        private Fakturki.Models.Faktura TworzObiektFakturyZFormularza()
        {
            // Items are numbered first, so the copied list carries current Lp values.
            PonumerujPozycjeFaktury();

            // Deposit rows are split by CzyWydane. Issued rows add up to one sum and every other
            // row counts as returned. For example, rows of 30 and 20 issued and 10 returned give
            // 50 and 10.
            decimal wartoscOpakowanWydanych = pozycjeKaucji
                .Where(p => CzyWydane(p.RodzajOperacji))
                .Sum(p => p.Wartosc);

            decimal wartoscOpakowanZwroconych = pozycjeKaucji
                .Where(p => !CzyWydane(p.RodzajOperacji))
                .Sum(p => p.Wartosc);

            // Empty dates fall back to today, and an empty due date to today plus 7 days. ToList
            // gives the invoice its own lists, but the item objects are shared with the form, and
            // the deposit rows are also stored as JSON in OpisOpakowan.
            var faktura = new Fakturki.Models.Faktura
            {
                Numer = txtNumerFaktury.Text ?? string.Empty,
                DataWystawienia = dtpDataWystawienia.SelectedDate ?? DateTime.Today,
                DataSprzedazy = dtpDataWykonaniaUslugi.SelectedDate ?? DateTime.Today,
                MiejsceWystawienia = txtMiejsceWystawienia.Text ?? string.Empty,
                TerminPlatnosci = dtpTerminPlatnosci.SelectedDate ?? DateTime.Today.AddDays(7),
                Uwagi = txtUwagi.Text ?? string.Empty,
                RodzajPlatnosci = cmbRodzajPlatnosci.Text ?? string.Empty,
                Sprzedawca = new Kontrahent
                {
                    Nazwa = txtSprzedawcaNazwa.Text ?? string.Empty,
                    NIP = txtSprzedawcaNip.Text ?? string.Empty,
                    Adres = txtSprzedawcaAdres.Text ?? string.Empty,
                    Bank = txtBank.Text ?? string.Empty,
                    Konto = txtKonto.Text ?? string.Empty
                },
                Nabywca = new Kontrahent
                {
                    Nazwa = txtNabywcaNazwa.Text ?? string.Empty,
                    NIP = txtNabywcaNip.Text ?? string.Empty,
                    Adres = txtNabywcaAdres.Text ?? string.Empty
                },
                Pozycje = pozycje.ToList(),
                WartoscOpakowanWydanych = wartoscOpakowanWydanych,
                WartoscOpakowanZwroconych = wartoscOpakowanZwroconych,
                PozycjeKaucji = pozycjeKaucji.ToList(),
                OpisOpakowan = JsonSerializer.Serialize(pozycjeKaucji.ToList())
            };

            return faktura;
        }

        /// <summary>
        /// A blank name becomes "Faktura". Otherwise each character that is invalid in a file name
        /// is replaced with '_'.
        /// </summary>
        private static string BezpiecznaNazwaPliku(string nazwa)
        {
            if (string.IsNullOrWhiteSpace(nazwa))
                return "Faktura";

            foreach (char c in Path.GetInvalidFileNameChars())
                nazwa = nazwa.Replace(c, '_');

            return nazwa;
        }

        private void ZaladujListeFaktur()
        {
            // Setting ItemsSource to null first forces a fresh binding. The new list gets a new
            // default view, so the filter must be applied again below.
            dgvFaktury.ItemsSource = null;
            dgvFaktury.ItemsSource = db.GetFaktury();
            OdswiezFiltrFaktur();
            RefreshProductionDashboard();
        }

        private void FiltrFaktury_Changed(object sender, RoutedEventArgs e) => OdswiezFiltrFaktur();

        private void OdswiezFiltrFaktur()
        {
            // The method returns quietly while the grid has no source or the filter text box does
            // not exist yet.
            if (dgvFaktury?.ItemsSource == null || txtFiltrFaktury == null) return;
            string szukaj = txtFiltrFaktury.Text.Trim();
            DateTime? od = dtpFiltrFakturyOd?.SelectedDate?.Date;
            DateTime? doDnia = dtpFiltrFakturyDo?.SelectedDate?.Date;
            // The filter values are taken once here, so the filter keeps these values until the
            // next refresh.
            bool onlyOverdue = chkOnlyOverdue?.IsChecked == true;

            var view = CollectionViewSource.GetDefaultView(dgvFaktury.ItemsSource);
            view.Filter = element =>
            {
                if (element is not FakturaListaItem item) return false;
                // "Overdue" means more than 0.005 still to pay and a due date before today. An
                // invoice due today, or one with 0.004 left, is not shown.
                if (onlyOverdue && (item.PozostaloDoZaplaty <= 0.005m || item.TerminPlatnosci.Date >= DateTime.Today)) return false;
                // The date range includes both ends and compares only the date part.
                if (od.HasValue && item.DataWystawienia.Date < od.Value) return false;
                if (doDnia.HasValue && item.DataWystawienia.Date > doDnia.Value) return false;
                if (string.IsNullOrWhiteSpace(szukaj)) return true;

                // The search looks in these fields joined by spaces. Null fields become empty. The
                // amount is formatted as N2 in the current culture, so 1234.5 matches as
                // "1,234.50" under en-US.
                string wartosc = string.Join(" ",
                    item.Numer,
                    item.NabywcaNazwa,
                    item.NumerKSeF,
                    item.UpoPath,
                    item.DataAkceptacjiKSeF,
                    item.TypDokumentu,
                    item.Status,
                    item.RazemDoZaplaty.ToString("N2"));

                return wartosc.Contains(szukaj, StringComparison.CurrentCultureIgnoreCase);
            };
            view.Refresh();
        }

        private void WyczyscFiltrFaktury_Click(object sender, RoutedEventArgs e)
        {
            txtFiltrFaktury.Clear();
            dtpFiltrFakturyOd.SelectedDate = null;
            dtpFiltrFakturyDo.SelectedDate = null;
            chkOnlyOverdue.IsChecked = false;
            OdswiezFiltrFaktur();
        }

        private void FiltrKsef_Changed(object sender, RoutedEventArgs e) => OdswiezFiltrKsef();

        /// <summary>
        /// Works like OdswiezFiltrFaktur, but for KSeF invoices: it has the same inclusive date
        /// range on IssueDate and the same text search, and no overdue option.
        /// </summary>
        private void OdswiezFiltrKsef()
        {
            if (dgvFakturyKsef?.ItemsSource == null || txtFiltrKsef == null) return;
            string szukaj = txtFiltrKsef.Text.Trim();
            DateTime? od = dtpKsefOd?.SelectedDate?.Date;
            DateTime? doDnia = dtpKsefDo?.SelectedDate?.Date;
            var view = CollectionViewSource.GetDefaultView(dgvFakturyKsef.ItemsSource);
            view.Filter = element =>
            {
                if (element is not Fakturki.Models.FakturaKsef item) return false;
                if (od.HasValue && item.IssueDate.Date < od.Value) return false;
                if (doDnia.HasValue && item.IssueDate.Date > doDnia.Value) return false;
                if (string.IsNullOrWhiteSpace(szukaj)) return true;
                string wartosc = string.Join(" ", item.InvoiceNumber, item.KsefNumber, item.SellerNip, item.SellerName,
                    item.BuyerNip, item.BuyerName, item.Currency, item.InvoiceType, item.GrossAmount.ToString("N2"));
                return wartosc.Contains(szukaj, StringComparison.CurrentCultureIgnoreCase);
            };
            view.Refresh();
        }

        private void WyczyscFiltrKsef_Click(object sender, RoutedEventArgs e)
        {
            txtFiltrKsef.Clear();
            dtpKsefOd.SelectedDate = null;
            dtpKsefDo.SelectedDate = null;
            OdswiezFiltrKsef();
        }

        /// <summary>
        /// Rebuilds the item grid columns. Clearing them first means repeated calls do not add
        /// duplicates, and the price header follows AktualnyTrybCeny each time.
        /// </summary>
        private void KonfigurujGrid()
        {
            dgvPozycje.AutoGenerateColumns = false;
            dgvPozycje.Columns.Clear();

            dgvPozycje.Columns.Add(new DataGridTextColumn { Header = "Lp", Binding = new Binding("Lp"), Width = 70 });

            dgvPozycje.Columns.Add(new DataGridTextColumn
            {
                Header = "Nazwa",
                Binding = new Binding("Nazwa"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });

            // Quantity shows up to four decimals with trailing zeros dropped, with group
            // separators from DisplayCulture. For example, 2.5 shows as "2.5" and 2 as "2".
            dgvPozycje.Columns.Add(new DataGridTextColumn
            {
                Header = "Ilość",
                Binding = new Binding("Ilosc")
                {
                    StringFormat = "#,##0.####",
                    ConverterCulture = DisplayCulture
                },
                Width = 105
            });

            // The price column is bound to CenaZrodlowa in either mode, so only the header
            // changes. The format shows two to six decimals, so 12 shows as "12.00" and 12.345 as
            // "12.345".
            dgvPozycje.Columns.Add(new DataGridTextColumn
            {
                Header = AktualnyTrybCeny == "Brutto" ? "Cena brutto" : "Cena netto",
                Binding = new Binding("CenaZrodlowa")
                {
                    StringFormat = "#,##0.00####",
                    ConverterCulture = DisplayCulture
                },
                Width = 135
            });

            dgvPozycje.Columns.Add(new DataGridTextColumn
            {
                Header = "Netto",
                Binding = new Binding("WartoscNetto")
                {
                    StringFormat = "N2",
                    ConverterCulture = DisplayCulture
                },
                Width = 125
            });

            // The VAT rate drops trailing zeros, so 23 shows as "23" and 8.5 as "8.5".
            dgvPozycje.Columns.Add(new DataGridTextColumn { Header = "VAT %", Binding = new Binding("StawkaVat") { StringFormat = "0.##", ConverterCulture = DisplayCulture }, Width = 80 });

            dgvPozycje.Columns.Add(new DataGridTextColumn
            {
                Header = "VAT",
                Binding = new Binding("Vat")
                {
                    StringFormat = "N2",
                    ConverterCulture = DisplayCulture
                },
                Width = 115
            });

            dgvPozycje.Columns.Add(new DataGridTextColumn
            {
                Header = "Brutto",
                Binding = new Binding("WartoscBrutto")
                {
                    StringFormat = "N2",
                    ConverterCulture = DisplayCulture
                },
                Width = 125
            });
        }
    }
}
