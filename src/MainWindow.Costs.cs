/*
 * Runs the costs tab of the main window, which holds purchase invoices fetched from KSeF or
 * entered by hand. A check for new purchases fills _startupNewPurchases and shows a toast, and
 * that list is then saved from the toast or cleared by a full sync. _selectedCost follows the grid
 * selection and the editor, while _licenseReadOnly and _warehouseEnabled decide which actions are
 * allowed. Warehouse import and PDF preview both read the invoice XML from the local database
 * first; if it is missing, they fetch it from KSeF and store it, so later calls use the stored
 * copy.
 */
using Fakturki.Data;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using MigraDocCore.Rendering;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using Path = System.IO.Path;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        private void ClearCostsFilter_Click(object sender, RoutedEventArgs e)
        {
            // Resets the filter to its default range, from the first day of the current month to
            // today, and then reloads the list with the cleared text.
            txtCostsFilter.Clear();
            dtpCostsFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtpCostsTo.SelectedDate = DateTime.Today;
            LoadCosts();
        }

        /// <summary>
        /// Checks KSeF for purchase invoices that are not yet stored locally and shows a toast with
        /// their count, without saving anything.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForNewPurchaseInvoicesAsync()
        {
            // The toast and the pending list are reset first, so an early return or a failure
            // never leaves results from an earlier check visible.
            NewPurchasesToast.Visibility = Visibility.Collapsed;
            _startupNewPurchases.Clear();

            AppSettings settings = AppSettings.Load();
            // Returns without contacting KSeF when the selected environment has no token or the
            // company NIP cannot be normalized; the toast then stays hidden.
            if (string.IsNullOrWhiteSpace(settings.GetKsefTokenForSelectedEnvironment()) ||
                !KsefApiService.TryNormalizeKsefNip(settings.EffectiveCompanyNip, out _, out _))
                return;

            try
            {
                DateTime today = DateTime.Today;
                // The window covers the whole previous month up to today. For example, on the 15th
                // of a month it starts on the 1st of the month before, which gives roughly six
                // weeks.
                DateTime from = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                var service = new KsefApiService(settings);
                List<FakturaKsef> invoices = await service.PobierzFakturyZakupAsync(from, today);
                // Builds a case-insensitive set of the KSeF numbers already saved in costs,
                // leaving out blank values, so that locally known invoices can be filtered out.
                var localNumbers = db.GetKoszty()
                    .Select(x => x.KsefNumber)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Keeps only invoices that have a KSeF number and are not known locally, then
                // collapses case-insensitive duplicates to their first occurrence.
                _startupNewPurchases = invoices
                    .Where(x => !string.IsNullOrWhiteSpace(x.KsefNumber) &&
                                !localNumbers.Contains(x.KsefNumber))
                    .GroupBy(x => x.KsefNumber, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.First())
                    .ToList();

                if (_startupNewPurchases.Count == 0) return;

                txtNewPurchasesTitle.Text = FormatNewPurchaseCount(_startupNewPurchases.Count);
                txtNewPurchasesDetail.Text = "Znaleziono w KSeF " +
                    GetEnvironmentDisplayName(settings.KsefEnvironment) +
                    ". Dokumenty nie zostały jeszcze zapisane lokalnie ani sklasyfikowane.";
                NewPurchasesToast.Visibility = Visibility.Visible;
            }
            catch
            {
                // Any failure, whether network, authorization or database, is swallowed here, and
                // the toast is simply not shown.
                NewPurchasesToast.Visibility = Visibility.Collapsed;
                _startupNewPurchases.Clear();
            }
        }

        /// <summary>
        /// Chooses the Polish plural form of the noun phrase from the last one and last two digits
        /// of the count.
        /// </summary>
        private static string FormatNewPurchaseCount(int count)
        {
            int mod100 = count % 100;
            int mod10 = count % 10;
            // Only exactly 1 takes the singular. Endings 2–4 take the "nowe" form unless the last
            // two digits are 12–14, so 22 gives "nowe" but 12 gives "nowych". Everything else,
            // including 0, 5, 11 and 21, takes "nowych".
            string noun = count == 1
                ? "nowa faktura zakupowa"
                : mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)
                    ? "nowe faktury zakupowe"
                    : "nowych faktur zakupowych";
            return $"{count} {noun}";
        }

        /// <summary>
        /// Only hides the toast; _startupNewPurchases keeps its contents.
        /// </summary>
        private void DismissNewPurchases_Click(object sender, RoutedEventArgs e) =>
            NewPurchasesToast.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Saves the invoices found at startup, switches to the costs tab and reloads it.
        /// </summary>
        private void DownloadNewPurchases_Click(object sender, RoutedEventArgs e)
        {
            // If nothing is pending, for example after a sync has already cleared the list, the
            // toast is just hidden.
            if (_startupNewPurchases.Count == 0)
            {
                NewPurchasesToast.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                btnDownloadNewPurchases.IsEnabled = false;
                db.SaveKsefPurchaseInvoices(_startupNewPurchases);
                // The list is cleared only after a successful save. If saving throws, the items
                // remain, and another click retries the same invoices.
                _startupNewPurchases.Clear();
                NewPurchasesToast.Visibility = Visibility.Collapsed;
                tabControlMain.SelectedItem = tabCosts;
                LoadCosts();
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Nie udało się zapisać zakupów", ex.Message);
            }
            finally
            {
                btnDownloadNewPurchases.IsEnabled = true;
            }
        }

        /// <summary>
        /// Downloads purchase invoices for the date range chosen on the tab, saves them and reloads
        /// the list, while reporting progress in the KSeF popup.
        /// </summary>
        private async void SyncCostsKsef_Click(object sender, RoutedEventArgs e)
        {
            var cancellation = new CancellationTokenSource();
            try
            {
                btnSyncCostsKsef.IsEnabled = false;
                // Publishes this operation's cancellation source in the shared field, so code that
                // reads _ksefCancellation can cancel the running download.
                _ksefCancellation = cancellation;

                var ksefService = new KsefApiService();
                // Status updates are passed to the UI thread through Dispatcher.Invoke, because
                // the popup is a WPF element that can only be changed on its own thread.
                ksefService.StatusChanged = status =>
                {
                    Dispatcher.Invoke(() => PokazKsefPopup(status));
                };

                // If no dates are picked, the range falls back to the last 30 days ending today.
                DateTime from = dtpCostsFrom.SelectedDate ?? DateTime.Today.AddDays(-30);
                DateTime to = dtpCostsTo.SelectedDate ?? DateTime.Today;
                if (from.Date > to.Date)
                {
                    PokazInfoPopup(PopupType.Warning, "Nieprawidłowy zakres dat",
                        "Data początkowa nie może być późniejsza niż końcowa.");
                    // Returning here still runs the finally block, so the token source is disposed
                    // and the button is enabled again.
                    return;
                }

                var faktury = await ksefService.PobierzFakturyZakupAsync(
                    from,
                    to,
                    cancellation.Token);

                db.SaveKsefPurchaseInvoices(faktury);
                // A full sync covers whatever the startup check found, so that pending list and
                // its toast are discarded.
                _startupNewPurchases.Clear();
                NewPurchasesToast.Visibility = Visibility.Collapsed;
                LoadCosts();

                PokazKsefPopup(
                    $"✅ Zsynchronizowano zakupy z KSeF: {faktury.Count}\n\nPonowne pobranie nie tworzy duplikatów i nie zmienia klasyfikacji kosztów.",
                    operationCompleted: true);
            }
            catch (OperationCanceledException)
            {
                PokazKsefPopup("⛔ Pobieranie anulowane", operationCompleted: true);
            }
            catch (Exception ex)
            {
                PokazKsefPopup("❌ Nie udało się pobrać kosztów z KSeF:\n\n" + ex.Message, operationCompleted: true);
            }
            finally
            {
                // The field is cleared only if it still points to this operation's source, so a
                // newer sync started in the meantime keeps its own source.
                if (ReferenceEquals(_ksefCancellation, cancellation))
                    _ksefCancellation = null;
                cancellation.Dispose();
                btnSyncCostsKsef.IsEnabled = true;
            }
        }

        /// <summary>
        /// Keeps _selectedCost and the enabled state of the action buttons in step with the grid
        /// selection.
        /// </summary>
        private void dgvCosts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedCost = dgvCosts.SelectedItem as KosztListaItem;
            btnClassifyCost.IsEnabled = _selectedCost != null && !_licenseReadOnly;
            // PDF preview needs KSeF XML, so it is disabled for manual purchases.
            btnPreviewCostPdf.IsEnabled = _selectedCost != null && !_selectedCost.IsManualPurchase;
            // Approval is only offered for costs still waiting for classification, and never in
            // read-only mode.
            btnApproveCostSuggestion.IsEnabled = _selectedCost != null && !_licenseReadOnly && IsCostPendingClassification(_selectedCost);
            btnDeleteManualCost.IsEnabled = _selectedCost != null && !_licenseReadOnly && _selectedCost.IsManualPurchase;
            // Warehouse import is offered only for KSeF costs. Its label changes to "Uzupełnij
            // magazyn" when some lines of the invoice have already been received.
            if (_warehouseEnabled && _selectedCost != null && !_selectedCost.IsManualPurchase)
            {
                bool alreadyImported = Warehouse.HasImported("KSeF", _selectedCost.KsefNumber);
                btnAddCostToWarehouse.IsEnabled = !_licenseReadOnly;
                btnAddCostToWarehouse.Content = alreadyImported ? "Uzupełnij magazyn" : "Dodaj do magazynu";
            }
            else
                btnAddCostToWarehouse.IsEnabled = false;
        }

        /// <summary>
        /// Deletes a manually entered purchase after confirmation, but refuses while an active
        /// receipt document (PZ) still refers to it.
        /// </summary>
        private async void DeleteManualCost_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            if (dgvCosts.SelectedItem is not KosztListaItem cost || !cost.IsManualPurchase)
                return;
            // The key is the digits of the seller NIP, a "|", and the trimmed invoice number. For
            // example, NIP "123-456-78-90" with number " FV/1 " gives "1234567890|FV/1".
            string sourceDocumentKey = new string(cost.SellerNip.Where(char.IsDigit).ToArray()) + "|" + cost.InvoiceNumber.Trim();
            // This check runs before the confirmation so that a cost still backing stock in the
            // warehouse is never offered for deletion.
            if (_warehouseEnabled && Warehouse.HasActiveSourceDocument("ManualPurchase", sourceDocumentKey))
            {
                PokazInfoPopup(PopupType.Warning, "Najpierw anuluj PZ",
                    "Ta faktura ma aktywny dokument PZ i nadal wpływa na stan magazynu.\n\nOtwórz Magazyn → Dokumenty magazynowe, znajdź PZ dla tej faktury, wpisz powód i anuluj dokument. Następnie wróć do Kosztów i usuń wpis.");
                return;
            }
            if (!await PokazConfirmPopupAsync("Usuń wpis kosztowy",
                $"Usunąć z kosztów fakturę {cost.InvoiceNumber} od {cost.SellerName}?\n\nPowiązany PZ jest już anulowany albo nie istnieje.",
                "Usuń wpis", "Anuluj", false, true))
                return;

            try
            {
                // Deletion uses FakturaKsefId, and the message that follows states that warehouse
                // data is not touched.
                db.DeleteManualPurchaseCost(cost.FakturaKsefId);
                _selectedCost = null;
                LoadCosts();
                PokazInfoPopup(PopupType.Success, "Wpis usunięty",
                    "Ręczna faktura została usunięta z kosztów i raportów. Magazyn nie został zmieniony.");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Warning, "Nie udało się usunąć wpisu", ex.Message);
            }
        }


        /// <summary>
        /// Builds receipt lines from a KSeF invoice's XML and opens the import window with the
        /// quantities that remain to be received.
        /// </summary>
        private async void AddCostToWarehouse_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            if (!_warehouseEnabled || dgvCosts.SelectedItem is not KosztListaItem cost) return;
            btnAddCostToWarehouse.IsEnabled = false;
            try
            {
                // Uses the stored XML when it is present; otherwise the XML is downloaded from
                // KSeF and saved, so the next import or preview needs no network call.
                string xml = db.GetKsefInvoiceXml(cost.KsefNumber);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    xml = (await new KsefApiService().PobierzXmlFakturyAsync(cost.KsefNumber)).ToString(SaveOptions.DisableFormatting);
                    db.SaveKsefInvoiceXml(cost.KsefNumber, xml);
                }
                Fakturki.Models.Faktura invoice = new Services.KsefXmlParser().Parse(XDocument.Parse(xml));
                // Supplier data comes from the parsed XML, and the name and NIP fall back to the
                // cost list values when the XML leaves them blank.
                var source = new Fakturki.Models.WarehouseReceiptSource
                {
                    SourceType = "KSeF", SourceKey = cost.KsefNumber, DocumentNumber = cost.InvoiceNumber,
                    DocumentDate = cost.IssueDate,
                    SupplierName = string.IsNullOrWhiteSpace(invoice.Sprzedawca.Nazwa) ? cost.SellerName : invoice.Sprzedawca.Nazwa,
                    SupplierNip = string.IsNullOrWhiteSpace(invoice.Sprzedawca.NIP) ? cost.SellerNip : invoice.Sprzedawca.NIP,
                    SupplierAddress = invoice.Sprzedawca.Adres ?? string.Empty
                };
                // Each line key is the invoice line number (Lp), or its 1-based position when Lp
                // is missing. The key is what links a line to the quantities already imported, and
                // the unit defaults to "szt".
                var lines = invoice.Pozycje.Select((line, index) => new Fakturki.Models.WarehouseImportLine
                {
                    SourceLineKey = (line.Lp ?? index + 1).ToString(CultureInfo.InvariantCulture),
                    SourceName = line.Nazwa ?? string.Empty, ProductName = line.Nazwa ?? string.Empty,
                    OriginalQuantity = line.Ilosc, Quantity = line.Ilosc,
                    Unit = line.JednostkaMiary ?? "szt", PurchasePriceNet = line.CenaNettoDlaPrezentacji, VatRate = line.StawkaVat
                }).ToList();
                // Called on the freshly built lines before the imported quantities are read, using
                // the same source type and key as that lookup.
                Warehouse.AssignLegacySourceLines("KSeF", cost.KsefNumber, lines);
                var imported = Warehouse.GetImportedQuantities("KSeF", cost.KsefNumber);
                var linesForWindow = lines.Select(l =>
                {
                    // AlreadyImportedQuantity is set before RemainingQuantity is read, and a line
                    // missing from the dictionary counts as 0 imported. The suggested quantity
                    // then becomes the remaining amount.
                    l.AlreadyImportedQuantity = imported.GetValueOrDefault(l.SourceLineKey); l.Quantity = l.RemainingQuantity; return l;
                }).ToList();
                // Lines that are fully received are shown but not selected for import.
                foreach (var line in linesForWindow) line.Include = line.RemainingQuantity > 0;
                // An invoice without goods lines is reported through the catch below as a warning
                // popup.
                if (linesForWindow.Count == 0) throw new InvalidOperationException("W XML tej faktury nie znaleziono pozycji towarowych.");
                var dialog = new WarehouseImportWindow(Warehouse, source, linesForWindow) { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    RefreshWarehouse();
                    ZaladujKartoteki();
                    btnAddCostToWarehouse.Content = "Uzupełnij magazyn";
                    btnAddCostToWarehouse.IsEnabled = true;
                    PokazInfoPopup(PopupType.Success, "Przyjęcie zapisane", "Wybrane towary zostały przyjęte do magazynu. Dokument PZ jest dostępny w dokumentach magazynowych.");
                }
            }
            catch (Exception ex) { PokazInfoPopup(PopupType.Warning, "Dodawanie do magazynu", ex.Message); }
            finally { if (_selectedCost != null && _warehouseEnabled) btnAddCostToWarehouse.IsEnabled = true; }
        }

        /// <summary>
        /// Accepts the suggested classification unchanged by setting the status to "Zatwierdzony"
        /// and saving the cost.
        /// </summary>
        private void ApproveCostSuggestion_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            if (dgvCosts.SelectedItem is not KosztListaItem cost || !IsCostPendingClassification(cost))
                return;

            cost.Status = "Zatwierdzony";
            db.UpdateKoszt(cost);
            LoadCosts();
            // The warehouse view is refreshed as well, because approval can change data that it
            // displays.
            if (_warehouseEnabled)
                RefreshWarehouse();

            PokazInfoPopup(
                PopupType.Success,
                "Koszt zatwierdzony",
                $"Zatwierdzono podpowiedź: {cost.CostPercent:0.##}% kosztu i {cost.VatDeductionPercent:0.##}% VAT. Dane nie zostały wysłane do KSeF.");
        }


        /// <summary>
        /// Opens the editor for the row that was double-clicked. In read-only mode the click is
        /// ignored silently, without the notice the button shows.
        /// </summary>
        private async void dgvCosts_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_licenseReadOnly)
            {
                return;
            }

            if (e.ChangedButton != MouseButton.Left ||
                e.OriginalSource is not DependencyObject source)
                return;

            // Walks up the visual tree from the clicked element to its row, so clicks on a cell's
            // inner text or border still find the item.
            DataGridRow row = FindVisualParent<DataGridRow>(source);
            if (row?.Item is not KosztListaItem cost) return;

            row.IsSelected = true;
            // Marking the event handled stops the DataGrid's own double-click handling before the
            // editor opens.
            e.Handled = true;
            await ShowCostEditorAsync(cost);
        }

        private async void OpenCostEditor_Click(object sender, RoutedEventArgs e)
        {
            if (_licenseReadOnly)
            {
                ShowReadOnlyNotice();
                return;
            }

            if (dgvCosts.SelectedItem is not KosztListaItem cost) return;
            await ShowCostEditorAsync(cost);
        }

        /// <summary>
        /// Shows a PDF of a KSeF purchase invoice, generating it only when no matching file exists
        /// yet.
        /// </summary>
        private async void PreviewCostPdf_Click(object sender, RoutedEventArgs e)
        {
            if (dgvCosts.SelectedItem is not KosztListaItem cost) return;

            btnPreviewCostPdf.IsEnabled = false;
            try
            {
                string xml = db.GetKsefInvoiceXml(cost.KsefNumber);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    xml = (await new KsefApiService().PobierzXmlFakturyAsync(cost.KsefNumber))
                        .ToString(SaveOptions.DisableFormatting);
                    db.SaveKsefInvoiceXml(cost.KsefNumber, xml);
                }

                PrinoNex.Services.KsefXmlParser parser = new();
                Faktura invoice = parser.Parse(XDocument.Parse(xml));
                // Blank or default fields in the parsed invoice are filled from the cost list, so
                // the PDF always shows a number, dates and seller data.
                invoice.NumerKSeF = cost.KsefNumber;
                if (string.IsNullOrWhiteSpace(invoice.Numer))
                    invoice.Numer = cost.InvoiceNumber;
                if (invoice.DataWystawienia == default)
                    invoice.DataWystawienia = cost.IssueDate;
                if (invoice.DataSprzedazy == default)
                    invoice.DataSprzedazy = invoice.DataWystawienia;
                if (string.IsNullOrWhiteSpace(invoice.Sprzedawca.NIP))
                    invoice.Sprzedawca.NIP = cost.SellerNip;
                if (string.IsNullOrWhiteSpace(invoice.Sprzedawca.Nazwa))
                    invoice.Sprzedawca.Nazwa = cost.SellerName;

                string folder = Path.Combine(
                    PrinoNex.Models.CompanyManager.ActiveEnvironmentFolder,
                    "Previews");
                Directory.CreateDirectory(folder);
                // The file name includes the first 12 hex characters of the SHA-256 of the XML, so
                // a changed XML gets a new file while the same XML reuses the existing one.
                string xmlHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(xml)))[..12];
                string pdfPath = Path.Combine(folder,
                    BezpiecznaNazwaPliku(cost.InvoiceNumber) + "_" + xmlHash + "_CIRF1131.pdf");

                // A zero-length file, such as one left by an interrupted write, is treated as
                // missing and generated again.
                if (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0)
                {
                    var officialData = CreateOfficialKsefPdfData(cost, invoice);
                    await KsefOfficialPdfService.GenerateAsync(xml, officialData, pdfPath);
                }

                new PdfPreviewWindow(pdfPath, $"Faktura zakupowa — {cost.InvoiceNumber}") { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Podgląd faktury kosztowej",
                    "Nie udało się przygotować podglądu PDF.\n\n" + ex.Message);
            }
            finally
            {
                btnPreviewCostPdf.IsEnabled = dgvCosts.SelectedItem is KosztListaItem;
            }
        }

        /// <summary>
        /// Collects the extra data for the official PDF layout: the KSeF number, the acquisition
        /// date and, when possible, the verification link for the QR code.
        /// </summary>
        private KsefOfficialPdfData CreateOfficialKsefPdfData(KosztListaItem cost, Faktura invoice)
        {
            FakturaKsef metadata = db.GetKsefInvoiceMetadata(cost.KsefNumber);
            string qrContent = null;
            // The QR link is built only when the stored metadata has an invoice hash and the
            // invoice has a seller NIP and an issue date; otherwise QrCode stays null.
            if (!string.IsNullOrWhiteSpace(metadata?.InvoiceHash) &&
                !string.IsNullOrWhiteSpace(invoice.Sprzedawca?.NIP) &&
                invoice.DataWystawienia != default)
            {
                qrContent = PdfGenerator.ZbudujLinkWeryfikacyjnyKsef(
                    invoice,
                    metadata.InvoiceHash,
                    AppSettings.Load().KsefEnvironment);
            }

            // AcquisitionDate is null when there is no metadata or the invoicing date is unset;
            // otherwise it is formatted as dd.MM.yyyy.
            return new KsefOfficialPdfData
            {
                NrKSeF = cost.KsefNumber,
                AcquisitionDate = metadata == null || metadata.InvoicingDate == default
                    ? null
                    : metadata.InvoicingDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                QrCode = qrContent
            };
        }

        /// <summary>
        /// Fills the editor overlay from the cost, shows it, and then starts loading the invoice
        /// details under a new request number.
        /// </summary>
        private async System.Threading.Tasks.Task ShowCostEditorAsync(KosztListaItem cost)
        {
            _selectedCost = cost;
            txtCostEditorDocument.Text =
                cost.InvoiceNumber + " • " + cost.SellerName + "\n" +
                cost.GrossAmount.ToString("N2") + " " + cost.Currency +
                " • " + (cost.IsManualPurchase ? "zakup spoza KSeF" : "KSeF: " + cost.KsefNumber);

            cmbCostCategory.Items.Clear();
            var settings = PrinoNex.Models.AppSettings.Load();
            foreach (string category in settings.CostCategories)
                cmbCostCategory.Items.Add(category);

            // A category no longer in the settings is still added to the list so it can be shown.
            // The "Nieprzypisany" placeholder is never added.
            if (!string.IsNullOrWhiteSpace(cost.Category) &&
                !string.Equals(cost.Category, "Nieprzypisany", StringComparison.OrdinalIgnoreCase) &&
                !cmbCostCategory.Items.OfType<string>().Any(x => string.Equals(x, cost.Category, StringComparison.OrdinalIgnoreCase)))
                cmbCostCategory.Items.Add(cost.Category);

            cmbCostCategory.Text = cost.Category;
            // A cost that is waiting for classification opens with "Zatwierdzony" preselected, so
            // saving from the editor approves it. If no status matches, the first item is chosen.
            string editorStatus = IsCostPendingClassification(cost) ? "Zatwierdzony" : cost.Status;
            cmbCostStatus.SelectedItem = cmbCostStatus.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(x => string.Equals(x.Content?.ToString(), editorStatus, StringComparison.OrdinalIgnoreCase));
            if (cmbCostStatus.SelectedItem == null)
                cmbCostStatus.SelectedIndex = 0;

            txtCostPercent.Text = cost.CostPercent.ToString("0.##");
            txtCostVatPercent.Text = cost.VatDeductionPercent.ToString("0.##");
            chkCostPaid.IsChecked = cost.IsPaid;
            dtpCostPaymentDate.SelectedDate = cost.PaymentDate;
            txtCostNote.Text = cost.Note;

            var rule = db.GetRegulaKosztu(cost.SellerNip);
            // Only the digits of the NIP are kept, and a rule can be remembered only when exactly
            // 10 remain.
            string sellerNip = new string((cost.SellerNip ?? string.Empty).Where(char.IsDigit).ToArray());
            chkRememberCostRule.IsChecked = false;
            chkRememberCostRule.IsEnabled = sellerNip.Length == 10;
            txtCostRuleHint.Text = sellerNip.Length != 10
                ? "Brak prawidłowego NIP-u — reguły nie można zapisać."
                : rule == null
                    ? "Kolejne faktury od NIP " + sellerNip + " otrzymają tę kategorię i procenty, ale pozostaną do sprawdzenia."
                    : "Reguła dla NIP " + sellerNip + " już istnieje. Zaznacz opcję, aby ją zaktualizować.";

            costPdfViewer.Visibility = Visibility.Collapsed;
            ManualCostDetailsPanel.Visibility = Visibility.Collapsed;
            CostPdfLoadingPanel.Visibility = Visibility.Visible;
            pbCostPdf.Visibility = Visibility.Visible;
            txtCostPdfStatus.Text = "Przygotowywanie…";
            txtCostPdfStatus.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            txtCostPdfMessage.Text = "Pobieranie danych faktury i przygotowywanie podglądu PDF…";
            txtCostPdfMessage.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            CostEditorOverlay.Visibility = Visibility.Visible;
            // Focus is requested at Input priority, after the overlay has become visible, because
            // the combo box cannot take focus while it is collapsed.
            Dispatcher.BeginInvoke(new Func<bool>(() => cmbCostCategory.Focus()), System.Windows.Threading.DispatcherPriority.Input);

            // Each opening increments the shared counter, so the details loader can tell this
            // request apart from earlier ones that are still running.
            int requestId = ++_costDetailsRequestId;
            await LoadCostInvoiceDetailsAsync(cost, requestId);
        }
    }
}
