/*
 * Handles three actions on the selected KSeF invoice: previewing it as a PDF, saving its UPO XML,
 * and previewing that UPO as a PDF. The invoice preview downloads the invoice XML through
 * KsefApiService and parses it with KsefXmlParser. It then fills empty fields from the list entry,
 * saves the XML and renders the PDF to paths from DocumentStorageService, and opens the result in
 * a modal PdfPreviewWindow. Both UPO handlers share PobierzLubZnajdzUpoXmlAsync, which checks
 * local XML files first and downloads only when none matches. All three are async void handlers,
 * so each catches its own exceptions and reports them through PokazInfoPopup.
 */
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using System;
using System.Linq;
using System.Xml.Linq;
using System.Windows;

namespace PrinoNex
{
    public partial class MainWindow
    {
        private async void btnPodgladPdf_Click(object sender, RoutedEventArgs e)
        {
            // Read once into a local so every later step, including those after the await, uses
            // the invoice selected at click time.
            var selectedInvoice = WybranaFakturaKsef;

            if (selectedInvoice == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę KSeF.");
                return;
            }

            try
            {
                var ksefApi = new KsefApiService();

                XDocument xmlFaktury =
                    await ksefApi.PobierzXmlFakturyAsync(selectedInvoice.KsefNumber);

                var parser = new KsefXmlParser();
                Faktura previewInvoice = parser.Parse(xmlFaktury);

                // Replaces missing parties and lists with empty objects so the fallback lines
                // below can dereference Sprzedawca and Nabywca without throwing.
                previewInvoice.Sprzedawca ??= new Kontrahent();
                previewInvoice.Nabywca ??= new Kontrahent();
                previewInvoice.Pozycje ??= new System.Collections.Generic.List<PozycjaFaktury>();
                previewInvoice.PozycjeKaucji ??= new System.Collections.Generic.List<PozycjaKaucji>();

                // The KSeF number always comes from the list entry and overrides any value the
                // parser set.
                previewInvoice.NumerKSeF = selectedInvoice.KsefNumber;

                // Each fallback replaces only an empty or whitespace value, or a default date.
                // Values parsed from the XML therefore win over the list entry.
                if (string.IsNullOrWhiteSpace(previewInvoice.Numer))
                    previewInvoice.Numer = selectedInvoice.InvoiceNumber;

                if (previewInvoice.DataWystawienia == default)
                    previewInvoice.DataWystawienia = selectedInvoice.IssueDate;

                if (string.IsNullOrWhiteSpace(previewInvoice.Sprzedawca.NIP))
                    previewInvoice.Sprzedawca.NIP = selectedInvoice.SellerNip;

                if (string.IsNullOrWhiteSpace(previewInvoice.Sprzedawca.Nazwa))
                    previewInvoice.Sprzedawca.Nazwa = selectedInvoice.SellerName;

                if (string.IsNullOrWhiteSpace(previewInvoice.Nabywca.NIP))
                    previewInvoice.Nabywca.NIP = selectedInvoice.BuyerNip;

                if (string.IsNullOrWhiteSpace(previewInvoice.Nabywca.Nazwa))
                    previewInvoice.Nabywca.Nazwa = selectedInvoice.BuyerName;

                // An empty number here means neither the XML nor the list entry had one. The
                // method stops before anything is written to disk.
                if (string.IsNullOrWhiteSpace(previewInvoice.Numer))
                {
                    PokazInfoPopup(PopupType.Error, "Błąd faktury KSeF", "Nie udało się odczytać danych faktury z XML KSeF.");
                    return;
                }

                var settings = AppSettings.Load();
                // Both file paths are derived from the list entry's date, number and KSeF number,
                // not from the parsed invoice.
                string xmlSavePath = Services.DocumentStorageService.GetDownloadedXmlPath(
                    settings,
                    selectedInvoice.IssueDate,
                    selectedInvoice.InvoiceNumber,
                    selectedInvoice.KsefNumber);
                string pdfPath = Services.DocumentStorageService.GetDownloadedPdfPath(
                    settings,
                    selectedInvoice.IssueDate,
                    selectedInvoice.InvoiceNumber,
                    selectedInvoice.KsefNumber);
                // The XML is saved before rendering, so it stays on disk even if PDF generation
                // throws.
                xmlFaktury.Save(xmlSavePath);

                var pdfGenerator = new PdfGenerator();
                // The preview opens the path returned by GenerujPdf rather than pdfPath.
                string generatedPdf = pdfGenerator.GenerujPdf(
                    previewInvoice,
                    pdfPath,
                    true,
                    selectedInvoice.InvoiceHash,
                    settings.KsefEnvironment);

                var preview = new PdfPreviewWindow(generatedPdf)
                {
                    Owner = this
                };

                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                UkryjKsefPopup();

                PokazInfoPopup(
                    PopupType.Error,
                    "Błąd PDF KSeF",
                    ex.Message);
            }
        }

        /// <summary>
        /// A null path means the helper has already shown a warning, so the handler returns without
        /// a second popup.
        /// </summary>
        private async void btnPobierzUpo_Click(object sender, RoutedEventArgs e)
        {
            if (WybranaFakturaKsef == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę KSeF.");
                return;
            }

            try
            {
                string path = await PobierzLubZnajdzUpoXmlAsync(WybranaFakturaKsef);
                if (path == null) return;
                PokazInfoPopup(PopupType.Success, "UPO XML gotowe", $"Oryginalne UPO zapisano tutaj:\n\n{path}");
            }
            catch (Exception ex)
            {
                UkryjKsefPopup();
                PokazInfoPopup(PopupType.Error, "Błąd pobierania UPO", ex.Message);
            }
        }

        private async void btnPokazUpoPdfKsef_Click(object sender, RoutedEventArgs e)
        {
            if (WybranaFakturaKsef == null)
            {
                PokazInfoPopup(PopupType.Info, "Brak wyboru", "Wybierz fakturę KSeF.");
                return;
            }

            try
            {
                string path = await PobierzLubZnajdzUpoXmlAsync(WybranaFakturaKsef);
                if (path == null) return;

                // Generate takes the UPO XML path and returns the path of the PDF that the preview
                // window opens.
                string pdf = new Fakturki.Services.UpoPdfGenerator().Generate(path);

                var preview = new PdfPreviewWindow(pdf)
                {
                    Owner = this
                };

                preview.ShowDialog();
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Błąd podglądu UPO", ex.Message);
            }
        }

        /// <summary>
        /// Returns the path of a UPO XML file for the invoice, or null after showing a warning.
        /// Only files found locally or freshly written are returned.
        /// </summary>
        private async System.Threading.Tasks.Task<string> PobierzLubZnajdzUpoXmlAsync(Fakturki.Models.FakturaKsef faktura)
        {
            var settings = AppSettings.Load();

            // Searches every .xml file under the environment root recursively, and the first match
            // ends the search. The cost grows with the number of stored files.
            foreach (string path in System.IO.Directory.EnumerateFiles(
                Services.DocumentStorageService.GetEnvironmentRoot(settings), "*.xml", System.IO.SearchOption.AllDirectories))
            {
                // A file that cannot be loaded as XML is skipped, so one unreadable file does not
                // stop the search.
                try
                {
                    XDocument doc = XDocument.Load(path);

                    // Matches on the local element name, so namespaces are ignored. The value is
                    // trimmed and compared case-insensitively with the KSeF number.
                    var ksefElement = doc
                        .Descendants()
                        .FirstOrDefault(x =>
                            x.Name.LocalName == "NumerKSeFDokumentu" &&
                            string.Equals(x.Value.Trim(), faktura.KsefNumber, StringComparison.OrdinalIgnoreCase));

                    if (ksefElement != null)
                        return path;
                }
                catch
                {
                }
            }

            // Reached only when no local file contains the invoice's KSeF number.
            var ksefApi = new Fakturki.Services.KsefApiService();
            string newUpo = await ksefApi.PobierzUpoAsync(faktura.KsefNumber, faktura.InvoicingDate);

            if (string.IsNullOrWhiteSpace(newUpo))
            {
                PokazInfoPopup(PopupType.Warning, "Nie znaleziono UPO", "Nie znaleziono lokalnego XML UPO ani sesji KSeF zawierającej tę fakturę.");
                return null;
            }

            string upoPath = Services.DocumentStorageService.GetUpoPath(
                settings,
                faktura.IssueDate,
                faktura.InvoiceNumber,
                faktura.KsefNumber);

            // File.WriteAllText overwrites any existing file at upoPath.
            System.IO.File.WriteAllText(upoPath, newUpo, System.Text.Encoding.UTF8);

            return upoPath;
        }
    }
}
