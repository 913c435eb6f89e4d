/*
 * Handles the main window's report and export actions: CSV export of the invoice and KSeF grids,
 * the monthly sales and purchase register overlay, the annual combined report, and the net/gross
 * price toggle for invoice lines. The register overlay is shared by both registers. The
 * _purchaseRegisterMode field decides which service RefreshSalesRegisterPreview calls and which
 * panels ConfigureRegisterOverlay shows. The refresh caches its result in
 * _currentSalesRegisterSummary or _currentPurchaseRegisterSummary, and the download handlers write
 * those cached summaries, so a PDF or CSV always covers the period last previewed. Opening the
 * overlay runs in a fixed order: set the mode, fill the period combos, configure the texts, show
 * the overlay, then refresh.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Microsoft.Data.Sqlite;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf;
using QRCoder;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        private void btnEksportFaktur_Click(object sender, RoutedEventArgs e)
        {
            // Pobierz faktury z aktualnego widoku (po filtrach i sorcie)
            var faktury = System.Windows.Data.CollectionViewSource.GetDefaultView(dgvFaktury.ItemsSource);
            // If no view is returned, the ?. and ?? give an empty list, which the count check
            // below reports. Cast throws if any row is not a FakturaListaItem.
            var listaFaktur = faktury?.Cast<FakturaListaItem>().ToList() ?? new List<FakturaListaItem>();

            if (listaFaktur.Count == 0)
            {
                PokazInfoPopup(PopupType.Info, "Brak danych", "Nie ma faktur do wyeksportowania.");
                return;
            }

            // The suggested file name carries today's date in yyyy-MM-dd form, so exports made on
            // different days do not share a default name.
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Plik CSV dla Excel (*.csv)|*.csv",
                FileName = $"Faktury_{DateTime.Today:yyyy-MM-dd}.csv"
            };

            // ShowDialog returns a nullable bool, so both cancel (false) and null are treated as
            // not confirmed.
            if (saveDialog.ShowDialog() != true) return;

            var csv = new System.Text.StringBuilder();
            // The header order must stay aligned with the twelve values joined per row below. The
            // separator is a semicolon, not a comma.
            csv.AppendLine("Numer;Status;Data wystawienia;Nabywca;Razem do zapłaty;Termin płatności;Status płatności;Zapłacono;Pozostało;Numer KSeF;Data akceptacji;Ścieżka UPO");

            foreach (var f in listaFaktur)
            {
                // Dates use dd.MM.yyyy and amounts use "0.00" with the current culture's decimal
                // separator, so 1234.5 becomes 1234,50 under pl-PL. Every cell goes through
                // MaskujCsv before joining.
                csv.AppendLine(string.Join(";",
                    MaskujCsv(f.Numer),
                    MaskujCsv(f.Status),
                    MaskujCsv(f.DataWystawienia.ToString("dd.MM.yyyy")),
                    MaskujCsv(f.NabywcaNazwa),
                    MaskujCsv(f.RazemDoZaplaty.ToString("0.00")),
                    MaskujCsv(f.TerminPlatnosci.ToString("dd.MM.yyyy")),
                    MaskujCsv(f.StatusPlatnosci),
                    MaskujCsv(f.KwotaZaplacona.ToString("0.00")),
                    MaskujCsv(f.PozostaloDoZaplaty.ToString("0.00")),
                    MaskujCsv(f.NumerKSeF),
                    MaskujCsv(f.DataAkceptacjiKSeF),
                    MaskujCsv(f.UpoPath)
                ));
            }

            try
            {
                // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs
                // such as Excel detect UTF-8 and show Polish letters correctly. Any existing file
                // at the chosen path is overwritten.
                File.WriteAllText(saveDialog.FileName, csv.ToString(), new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                // The early return keeps the success popup from appearing after a failed write.
                PokazInfoPopup(PopupType.Error, "Błąd eksportu CSV", "Nie udało się zapisać pliku CSV:\n\n" + ex.Message);
                return;
            }
            // The reported count is the number of rows taken from the view, not the total number
            // of invoices stored.
            PokazInfoPopup(PopupType.Success, "Eksport zakończony", $"Wyeksportowano {listaFaktur.Count} faktur do pliku CSV.");
        }

        private void btnEksportKsef_Click(object sender, RoutedEventArgs e)
        {
            // A null ItemsSource here means the KSeF grid was never filled, so the message asks
            // the user to fetch invoices first instead of saying the list is empty.
            if (dgvFakturyKsef.ItemsSource == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak danych", "Najpierw pobierz faktury z KSeF.");
                return;
            }

            var faktury = System.Windows.Data.CollectionViewSource.GetDefaultView(dgvFakturyKsef.ItemsSource);
            // As with the local invoices, the view's filter and sort decide which KSeF rows are
            // exported and in what order.
            var listaFaktur = faktury?.Cast<FakturaKsef>().ToList() ?? new List<FakturaKsef>();

            if (listaFaktur.Count == 0)
            {
                PokazInfoPopup(PopupType.Info, "Brak danych", "Nie ma faktur KSeF do wyeksportowania.");
                return;
            }

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Plik CSV dla Excel (*.csv)|*.csv",
                FileName = $"Faktury_KSeF_{DateTime.Today:yyyy-MM-dd}.csv"
            };

            if (saveDialog.ShowDialog() != true) return;

            var csv = new System.Text.StringBuilder();
            // Eleven columns; their order must match the values joined in the loop below.
            csv.AppendLine("Numer KSeF;Numer faktury;Data wystawienia;NIP sprzedawcy;Nazwa sprzedawcy;NIP nabywcy;Nazwa nabywcy;Netto;VAT;Brutto;Waluta");

            foreach (var f in listaFaktur)
            {
                csv.AppendLine(string.Join(";",
                    MaskujCsvKsef(f.KsefNumber),
                    MaskujCsvKsef(f.InvoiceNumber),
                    MaskujCsvKsef(f.IssueDate.ToString("dd.MM.yyyy")),
                    MaskujCsvKsef(f.SellerNip),
                    MaskujCsvKsef(f.SellerName),
                    MaskujCsvKsef(f.BuyerNip),
                    MaskujCsvKsef(f.BuyerName),
                    MaskujCsvKsef(f.NetAmount.ToString("0.00")),
                    MaskujCsvKsef(f.VatAmount.ToString("0.00")),
                    MaskujCsvKsef(f.GrossAmount.ToString("0.00")),
                    MaskujCsvKsef(f.Currency)
                ));
            }

            try
            {
                File.WriteAllText(saveDialog.FileName, csv.ToString(), new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Błąd eksportu CSV", "Nie udało się zapisać pliku CSV:\n\n" + ex.Message);
                return;
            }
            PokazInfoPopup(PopupType.Success, "Eksport KSeF zakończony", $"Wyeksportowano {listaFaktur.Count} widocznych faktur KSeF.");
        }

        /// <summary>
        /// Delegates to SalesRegisterReportService.QuoteCsv, so grid exports and register CSV
        /// exports quote cells the same way.
        /// </summary>
        private static string MaskujCsv(string value) => SalesRegisterReportService.QuoteCsv(value);

        /// <summary>
        /// Plain alias of MaskujCsv for the KSeF export; both produce identical output.
        /// </summary>
        private static string MaskujCsvKsef(string value) => MaskujCsv(value);


        private void btnMiesieczneZestawienie_Click(object sender, RoutedEventArgs e)
        {
            // The mode must be set before InitSalesRegisterControls and ConfigureRegisterOverlay,
            // because the overlay texts, the panels and RefreshSalesRegisterPreview all branch on
            // it.
            _purchaseRegisterMode = false;
            InitSalesRegisterControls();
            ConfigureRegisterOverlay();
            SalesRegisterOverlay.Visibility = Visibility.Visible;
            // Refresh runs last, after the overlay is visible and the combos hold a month and
            // year. Otherwise it would return without building a summary.
            RefreshSalesRegisterPreview();
        }

        /// <summary>
        /// Yields "Brutto" only when the toggle exists and IsChecked is exactly true. Unchecked,
        /// indeterminate or a missing toggle all yield "Netto". The strings are compared against
        /// each item's TrybCeny.
        /// </summary>
        private string AktualnyTrybCeny => tglCenyBrutto?.IsChecked == true ? "Brutto" : "Netto";

        private void UstawTrybCeny(bool brutto)
        {
            if (tglCenyBrutto == null)
            {
                return;
            }

            // The flag brackets the IsChecked assignment, so TrybCeny_Toggled returns early if
            // this change raises it and does not re-run the line-item check.
            _ustawianieTrybuCeny = true;
            tglCenyBrutto.IsChecked = brutto;
            _ustawianieTrybuCeny = false;
            // The appearance is refreshed explicitly because the toggle handler skipped it while
            // the flag was set.
            OdswiezWygladTrybuCeny();
        }

        private void TrybCeny_Toggled(object sender, RoutedEventArgs e)
        {
            // Returns while lblPozycjaCena or dgvPozycje is still null, so the handler does
            // nothing before those controls exist.
            if (lblPozycjaCena == null || dgvPozycje == null)
            {
                return;
            }

            if (_ustawianieTrybuCeny)
            {
                return;
            }

            string requested = AktualnyTrybCeny;
            // The mode can only change when there are no line items, or when every item already
            // uses the requested mode. For example, with one "Netto" item, checking the toggle
            // requests "Brutto", finds a mismatch, and triggers the revert below.
            if (pozycje.Count > 0 && pozycje.Any(p => p.TrybCeny != requested))
            {
                // Restores the toggle from the first item's CzyCenaBrutto rather than from the
                // previous toggle state, so the toggle matches the existing items.
                UstawTrybCeny(pozycje[0].CzyCenaBrutto);
                PokazInfoPopup(
                    PopupType.Info,
                    "Tryb cen",
                    "Aby zmienić sposób liczenia cen, najpierw usuń wszystkie pozycje faktury.");
                return;
            }

            // Reached only when the mode change is allowed; updates the label, the highlight and
            // the grid.
            OdswiezWygladTrybuCeny();
        }

        private void OdswiezWygladTrybuCeny()
        {
            if (lblPozycjaCena == null || txtTrybNetto == null || txtTrybBrutto == null)
            {
                return;
            }

            var mode = AktualnyTrybCeny;
            // The price column label follows the mode, which is why AktualnyTrybCeny must be read
            // after the toggle has settled.
            lblPozycjaCena.Content = mode == "Brutto" ? "Cena brutto" : "Cena netto";
            // The active side gets the first colour and bold text, the inactive side the second
            // colour and semibold. A new brush is parsed from the hex string on each call.
            txtTrybNetto.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(mode == "Netto" ? "#167A4A" : "#64748B"));
            txtTrybBrutto.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(mode == "Brutto" ? "#167A4A" : "#64748B"));
            txtTrybNetto.FontWeight = mode == "Netto" ? FontWeights.Bold : FontWeights.SemiBold;
            txtTrybBrutto.FontWeight = mode == "Brutto" ? FontWeights.Bold : FontWeights.SemiBold;
            // KonfigurujGrid runs after the label and highlight are updated, so the grid is
            // rebuilt for the mode now in effect.
            KonfigurujGrid();
        }

        private void OpenPurchaseRegister_Click(object sender, RoutedEventArgs e)
        {
            // Same opening sequence as the sales register, but with purchase mode set, so the
            // refresh and download handlers use PurchaseRegisterReportService.
            _purchaseRegisterMode = true;
            InitSalesRegisterControls();
            ConfigureRegisterOverlay();
            SalesRegisterOverlay.Visibility = Visibility.Visible;
            RefreshSalesRegisterPreview();
        }

        /// <summary>
        /// Hub buttons reuse the existing handlers, so opening a report from the hub behaves
        /// exactly like the original buttons.
        /// </summary>
        private void OpenSalesReportFromHub_Click(object sender, RoutedEventArgs e)
            => btnMiesieczneZestawienie_Click(sender, e);

        private void OpenPurchaseReportFromHub_Click(object sender, RoutedEventArgs e)
            => OpenPurchaseRegister_Click(sender, e);

        private void OpenVatJpkFromHub_Click(object sender, RoutedEventArgs e)
            => btnJpkV7M_Click(sender, e);

        private void AnnualReportYear_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for a WPF element, so filling only an empty combo
            // prevents duplicate years.
            if (cmbAnnualReportYear.Items.Count > 0)
            {
                return;
            }

            int currentYear = DateTime.Today.Year;
            // Lists years from next year down to ten years back, twelve entries in all. With
            // current year Y, the items run Y+1, Y, Y-1 … Y-10.
            for (int year = currentYear + 1; year >= currentYear - 10; year--)
            {
                cmbAnnualReportYear.Items.Add(year);
            }

            // The selection is a boxed int, which matches the int items by value.
            cmbAnnualReportYear.SelectedItem = currentYear;
        }

        private bool TryCreateAnnualReport(
            out AnnualCombinedReport? report,
            out AppSettings settings)
        {
            report = null;
            // Settings load before the year check, so the out parameter is assigned even when the
            // method returns false.
            settings = AppSettings.Load();
            // The pattern match rejects both a missing selection and a non-int item, and binds the
            // year when it succeeds.
            if (cmbAnnualReportYear.SelectedItem is not int year)
            {
                PokazInfoPopup(PopupType.Warning, "Raport roczny", "Wybierz rok raportu.");
                return false;
            }

            var generator = new AnnualCombinedReportService();
            // The report is built from db for the whole selected year. Callers reuse this object
            // for the PDF instead of generating it again.
            report = generator.Generate(year, db);
            return true;
        }

        private void PreviewAnnualReport_Click(object sender, RoutedEventArgs e)
        {
            if (!TryCreateAnnualReport(out var report, out var settings))
            {
                return;
            }

            // A Guid in "N" form (32 hex digits without hyphens) makes every preview file name
            // unique in the temp folder.
            string tempPath = Path.Combine(
                Path.GetTempPath(),
                $"Fakturki_Raport_Roczny_{report!.Year}_{Guid.NewGuid():N}.pdf");

            try
            {
                var generator = new AnnualCombinedReportService();
                generator.GeneratePdf(report, settings, tempPath);

                // The preview is modal and owned by this window, so it stays on top and blocks the
                // main window until it is closed.
                var previewWindow = new PdfPreviewWindow(
                    tempPath,
                    $"Raport roczny — {report.Year}")
                {
                    Owner = this
                };
                previewWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure while writing the PDF or opening the preview window ends up here as
                // a single error popup.
                PokazInfoPopup(
                    PopupType.Error,
                    "Raport roczny",
                    $"Nie udało się przygotować podglądu PDF:\n\n{ex.Message}");
            }
        }

        private void SaveAnnualReport_Click(object sender, RoutedEventArgs e)
        {
            if (!TryCreateAnnualReport(out var report, out var settings))
            {
                return;
            }

            // The reports folder depends on the settings and the report year. It is created before
            // the dialog opens so InitialDirectory points at an existing folder; CreateDirectory
            // does nothing if the folder already exists.
            string reportsFolder = DocumentStorageService.GetReportsFolder(
                settings!,
                report!.Year);
            Directory.CreateDirectory(reportsFolder);

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Dokument PDF (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                InitialDirectory = reportsFolder,
                FileName = $"Raport_Roczny_{report.Year}.pdf"
            };

            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var generator = new AnnualCombinedReportService();
                // The report built by TryCreateAnnualReport is rendered as is, so the PDF matches
                // the data loaded before the dialog opened.
                generator.GeneratePdf(report, settings!, saveDialog.FileName);
                PokazInfoPopup(
                    PopupType.Success,
                    "Raport zapisany",
                    $"Roczny raport za {report.Year} zapisano w pliku PDF:\n\n{saveDialog.FileName}");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(
                    PopupType.Error,
                    "Raport roczny",
                    $"Nie udało się zapisać raportu PDF:\n\n{ex.Message}");
            }
        }

        private void ConfigureRegisterOverlay()
        {
            // The title, subtitle and description switch on _purchaseRegisterMode; the overlay
            // itself is shared by both registers.
            txtRegisterTitle.Text = _purchaseRegisterMode
                ? "Raport księgowy — zakupy"
                : "Raport księgowy — sprzedaż";
            txtRegisterSubtitle.Text = _purchaseRegisterMode
                ? "Miesięczny rejestr zakupów (raport PDF i plik CSV)"
                : "Miesięczny rejestr sprzedaży VAT (raport PDF i plik CSV)";
            txtRegisterDescription.Text = _purchaseRegisterMode
                ? "Raport obejmuje wyłącznie zatwierdzone dokumenty w PLN. Pozostałe dokumenty są wykazane jako pominięte i wymagające sprawdzenia."
                : "Raport PDF zawiera pełny rejestr ze wszystkimi numerami KSeF, danymi kontrahentów oraz podsumowaniem dla biura rachunkowego.";

            pnlSalesRegisterSummary.Visibility = _purchaseRegisterMode ? Visibility.Collapsed : Visibility.Visible;
            pnlSalesVatBreakdown.Visibility = _purchaseRegisterMode ? Visibility.Collapsed : Visibility.Visible;
            pnlPurchaseRegisterSummary.Visibility = _purchaseRegisterMode ? Visibility.Visible : Visibility.Collapsed;
            // The warning panel is hidden only in sales mode. In purchase mode its visibility is
            // set by RefreshSalesRegisterPreview, depending on whether there are warnings.
            if (!_purchaseRegisterMode) pnlPurchaseRegisterWarning.Visibility = Visibility.Collapsed;
        }

        private void InitSalesRegisterControls()
        {
            // The combos are filled only once. Later openings keep both the items and the user's
            // last chosen period.
            if (cmbSalesRegisterMonth.ItemsSource == null)
            {
                var months = new List<KeyValuePair<int, string>>
                {
                    new KeyValuePair<int, string>(1, "01 - Styczeń"),
                    new KeyValuePair<int, string>(2, "02 - Luty"),
                    new KeyValuePair<int, string>(3, "03 - Marzec"),
                    new KeyValuePair<int, string>(4, "04 - Kwiecień"),
                    new KeyValuePair<int, string>(5, "05 - Maj"),
                    new KeyValuePair<int, string>(6, "06 - Czerwiec"),
                    new KeyValuePair<int, string>(7, "07 - Lipiec"),
                    new KeyValuePair<int, string>(8, "08 - Sierpień"),
                    new KeyValuePair<int, string>(9, "09 - Wrzesień"),
                    new KeyValuePair<int, string>(10, "10 - Październik"),
                    new KeyValuePair<int, string>(11, "11 - Listopad"),
                    new KeyValuePair<int, string>(12, "12 - Grudzień")
                };
                // SelectedValuePath "Key" makes SelectedValue the month number as an int, which
                // RefreshSalesRegisterPreview pattern-matches.
                cmbSalesRegisterMonth.SelectedValuePath = "Key";
                cmbSalesRegisterMonth.DisplayMemberPath = "Value";
                cmbSalesRegisterMonth.ItemsSource = months;
            }

            if (cmbSalesRegisterYear.ItemsSource == null)
            {
                int currentYear = DateTime.Today.Year;
                // Range(Y-4, 6) gives Y-4 … Y+1, and Reverse puts the newest first: Y+1, Y, Y-1,
                // Y-2, Y-3, Y-4.
                var years = Enumerable.Range(currentYear - 4, 6).Reverse().ToList();
                cmbSalesRegisterYear.ItemsSource = years;
            }

            // A default applies only when nothing is selected yet. The int month matches a Key in
            // the list, so the combo selects that entry.
            if (cmbSalesRegisterMonth.SelectedValue == null)
            {
                cmbSalesRegisterMonth.SelectedValue = DateTime.Today.Month;
            }

            if (cmbSalesRegisterYear.SelectedItem == null)
            {
                cmbSalesRegisterYear.SelectedItem = DateTime.Today.Year;
            }
        }

        private void SalesRegisterPeriod_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The refresh is skipped while the overlay is hidden or not yet available, so combo
            // changes made by InitSalesRegisterControls before the overlay is shown do not query
            // the services.
            if (SalesRegisterOverlay != null && SalesRegisterOverlay.Visibility == Visibility.Visible)
            {
                RefreshSalesRegisterPreview();
            }
        }

        private void RefreshSalesRegister_Click(object sender, RoutedEventArgs e)
        {
            RefreshSalesRegisterPreview();
        }

        private void RefreshSalesRegisterPreview()
        {
            // Both the month and the year must be ints. Otherwise the method returns and leaves
            // the previously cached summary and texts as they were.
            if (!(cmbSalesRegisterMonth.SelectedValue is int month
                && cmbSalesRegisterYear.SelectedItem is int year))
            {
                return;
            }

            if (_purchaseRegisterMode)
            {
                var purchaseService = new PurchaseRegisterReportService();
                // The summary is cached in the field, and the purchase PDF and CSV downloads read
                // it from there.
                _currentPurchaseRegisterSummary = purchaseService.GenerateSummary(year, month, db);
                var purchase = _currentPurchaseRegisterSummary;
                // pl-PL formatting gives a space group separator and a decimal comma, so 1234.5
                // with N2 shows as "1 234,50".
                var cultureP = new CultureInfo("pl-PL");
                txtPurchaseRegisterCount.Text = purchase.TotalDocumentCount.ToString();
                txtPurchaseRegisterNet.Text = purchase.TotalNet.ToString("N2", cultureP) + " zł";
                txtPurchaseRegisterGross.Text = purchase.TotalGross.ToString("N2", cultureP) + " zł";
                txtPurchaseRegisterVat.Text = purchase.TotalVat.ToString("N2", cultureP) + " zł";
                txtPurchaseRegisterTaxCost.Text = purchase.TotalTaxCost.ToString("N2", cultureP) + " zł";
                txtPurchaseRegisterDeductibleVat.Text = purchase.TotalDeductibleVat.ToString("N2", cultureP) + " zł";

                // Pending documents and foreign-currency documents each add one sentence. The
                // sentences are joined with spaces, and the panel appears only when at least one
                // exists.
                var warnings = new List<string>();
                if (purchase.PendingCount > 0)
                {
                    warnings.Add(
                        $"{purchase.PendingCount} dokumentów wymaga sprawdzenia i nie jest uwzględnionych w liczbie dokumentów ani w kwotach raportu.");
                }

                if (purchase.ForeignCurrencyCount > 0)
                {
                    warnings.Add(
                        $"{purchase.ForeignCurrencyCount} dokumentów w walutach innych niż PLN nie jest sumowanych z wartościami PLN.");
                }

                txtPurchaseRegisterWarning.Text = string.Join(" ", warnings);
                pnlPurchaseRegisterWarning.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Returning here leaves the sales fields and _currentSalesRegisterSummary
                // untouched in purchase mode.
                return;
            }

            var service = new SalesRegisterReportService();
            // The sales summary is cached for DownloadSalesRegisterPdf_Click and
            // DownloadSalesRegisterCsv_Click.
            _currentSalesRegisterSummary = service.GenerateSummary(year, month, db);

            var summary = _currentSalesRegisterSummary;
            var culture = new CultureInfo("pl-PL");

            txtSalesRegisterCount.Text = summary.TotalInvoiceCount.ToString();
            txtSalesRegisterNetto.Text = summary.TotalNetto.ToString("N2", culture) + " zł";
            txtSalesRegisterVat.Text = summary.TotalVat.ToString("N2", culture) + " zł";
            txtSalesRegisterBrutto.Text = summary.TotalBrutto.ToString("N2", culture) + " zł";

            txtSalesRegisterVat23Netto.Text = "Netto: " + summary.Netto23.ToString("N2", culture) + " zł";
            txtSalesRegisterVat23Vat.Text = "VAT: " + summary.Vat23.ToString("N2", culture) + " zł";

            txtSalesRegisterVat8Netto.Text = "Netto: " + summary.Netto8.ToString("N2", culture) + " zł";
            txtSalesRegisterVat8Vat.Text = "VAT: " + summary.Vat8.ToString("N2", culture) + " zł";

            txtSalesRegisterVat5Netto.Text = "Netto: " + summary.Netto5.ToString("N2", culture) + " zł";
            txtSalesRegisterVat5Vat.Text = "VAT: " + summary.Vat5.ToString("N2", culture) + " zł";

            // The 0% and ZW net amounts share one text line; no VAT line is shown for these two
            // groups.
            txtSalesRegisterVat0Netto.Text = "0%: " + summary.Netto0.ToString("N2", culture) + " zł | ZW: " + summary.NettoZw.ToString("N2", culture) + " zł";
        }

        private void CloseSalesRegisterOverlay_Click(object sender, RoutedEventArgs e)
        {
            // Closing only hides the overlay. The mode, the cached summaries and the period
            // selection stay as they were for the next opening.
            SalesRegisterOverlay.Visibility = Visibility.Collapsed;
        }

        private void DownloadSalesRegisterPdf_Click(object sender, RoutedEventArgs e)
        {
            // The same button serves both registers and dispatches on the current mode.
            if (_purchaseRegisterMode)
            {
                DownloadPurchaseRegisterPdf();
                return;
            }

            // Without a prior successful refresh there is no summary, and the click does nothing.
            if (_currentSalesRegisterSummary == null) return;

            var summary = _currentSalesRegisterSummary;
            var settings = AppSettings.Load();
            string reportsFolder = DocumentStorageService.GetReportsFolder(settings, summary.Year);

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Dokument PDF (*.pdf)|*.pdf",
                InitialDirectory = reportsFolder,
                FileName = $"Rejestr_Sprzedazy_VAT_{summary.Year}_{summary.Month:D2}.pdf"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    var service = new SalesRegisterReportService();
                    // The PDF is rendered from the cached summary, not from a fresh query, so it
                    // matches the figures shown in the overlay.
                    service.GeneratePdf(summary, settings, saveDialog.FileName);
                    PokazInfoPopup(PopupType.Success, "Rejestr zapisany", "Miesięczny rejestr sprzedaży VAT za " + summary.MonthName + " został pomyślnie zapisany w pliku PDF:\n\n" + saveDialog.FileName);
                }
                catch (Exception ex)
                {
                    PokazInfoPopup(PopupType.Error, "Błąd generowania PDF", "Nie udało się wygenerować rejestru PDF:\n\n" + ex.Message);
                }
            }
        }

        private void DownloadSalesRegisterCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_purchaseRegisterMode)
            {
                DownloadPurchaseRegisterCsv();
                return;
            }

            if (_currentSalesRegisterSummary == null) return;

            var summary = _currentSalesRegisterSummary;
            var settings = AppSettings.Load();
            string reportsFolder = DocumentStorageService.GetReportsFolder(settings, summary.Year);

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Arkusz CSV dla Excel / Księgowości (*.csv)|*.csv",
                InitialDirectory = reportsFolder,
                FileName = $"Rejestr_Sprzedazy_VAT_{summary.Year}_{summary.Month:D2}.csv"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    var service = new SalesRegisterReportService();
                    // The CSV likewise comes from the cached summary; quoting follows
                    // SalesRegisterReportService, the same as MaskujCsv.
                    service.ExportToCsv(summary, saveDialog.FileName);
                    PokazInfoPopup(PopupType.Success, "Eksport zakończony", "Miesięczny rejestr sprzedaży VAT za " + summary.MonthName + " został pomyślnie wyeksportowany do pliku CSV:\n\n" + saveDialog.FileName);
                }
                catch (Exception ex)
                {
                    PokazInfoPopup(PopupType.Error, "Błąd eksportu CSV", "Nie udało się wyeksportować rejestru CSV:\n\n" + ex.Message);
                }
            }
        }

        private void PonumerujPozycjeFaktury()
        {
            // Numbers the items 1-based in list order. After removing the second of three items,
            // the remaining two get Lp 1 and 2.
            for (int i = 0; i < pozycje.Count; i++)
            {
                pozycje[i].Lp = i + 1;
            }

            // Items.Refresh makes the grid re-read every row so the new Lp values appear.
            dgvPozycje.Items.Refresh();
        }

        private void DownloadPurchaseRegisterPdf()
        {
            // Reads the purchase summary cached by RefreshSalesRegisterPreview; if none exists
            // yet, nothing happens.
            if (_currentPurchaseRegisterSummary == null) return;
            var summary = _currentPurchaseRegisterSummary;
            var settings = AppSettings.Load();
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Dokument PDF (*.pdf)|*.pdf",
                InitialDirectory = DocumentStorageService.GetReportsFolder(settings, summary.Year),
                FileName = $"Rejestr_Zakupow_{summary.Year}_{summary.Month:D2}.pdf"
            };
            if (saveDialog.ShowDialog() != true) return;
            try
            {
                var service = new PurchaseRegisterReportService();
                // The settings loaded above are passed to the PDF generator as well as used for
                // the initial folder.
                service.GeneratePdf(summary, settings, saveDialog.FileName);
                PokazInfoPopup(PopupType.Success, "Rejestr zapisany", "Miesięczny rejestr zakupów za " + summary.MonthName + " zapisano w pliku PDF:\n\n" + saveDialog.FileName);
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Błąd generowania PDF", "Nie udało się wygenerować rejestru PDF:\n\n" + ex.Message);
            }
        }

        private void DownloadPurchaseRegisterCsv()
        {
            // Mirrors the sales CSV path but uses PurchaseRegisterReportService and the
            // "Rejestr_Zakupow" file name.
            if (_currentPurchaseRegisterSummary == null) return;
            var summary = _currentPurchaseRegisterSummary;
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Arkusz CSV dla Excel / Księgowości (*.csv)|*.csv",
                InitialDirectory = DocumentStorageService.GetReportsFolder(AppSettings.Load(), summary.Year),
                FileName = $"Rejestr_Zakupow_{summary.Year}_{summary.Month:D2}.csv"
            };
            if (saveDialog.ShowDialog() != true) return;
            try
            {
                var service = new PurchaseRegisterReportService();
                service.ExportToCsv(summary, saveDialog.FileName);
                PokazInfoPopup(PopupType.Success, "Eksport zakończony", "Miesięczny rejestr zakupów za " + summary.MonthName + " wyeksportowano do CSV:\n\n" + saveDialog.FileName);
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Błąd eksportu CSV", "Nie udało się wyeksportować rejestru CSV:\n\n" + ex.Message);
            }
        }

        private void OpenReportsFolder_Click(object sender, RoutedEventArgs e)
        {
            // The year comes from the register overlay's year combo, falling back to the current
            // year when no int is selected.
            int year = cmbSalesRegisterYear.SelectedItem is int selectedYear
                ? selectedYear
                : DateTime.Today.Year;
            var settings = AppSettings.Load();
            string reportsFolder = DocumentStorageService.GetReportsFolder(settings, year);

            try
            {
                // UseShellExecute true lets the shell open the folder path with its default
                // handler instead of trying to run it as a program.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = reportsFolder,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                // Any failure from Process.Start is reported as an error popup instead of being
                // thrown.
                PokazInfoPopup(PopupType.Error, "Błąd otwierania folderu", "Nie udało się otworzyć folderu raportów:\n\n" + ex.Message);
            }
        }
    }
}
