/*
 * Handles three groups of main-window actions: downloading and launching a pending update, the
 * license activation screen with a read-only fallback, and a monthly VAT (JPK_V7M) preview with
 * PDF report export. The update handler turns the update popup into a live progress view fed by
 * UpdateService through Progress callbacks, and it shuts the application down on success. Both
 * license activation and the read-only choice end in ApplyLicenseAccessMode, which enables or
 * disables write controls from the shared _licenseReadOnly flag. The JPK overlay's month and year
 * combos feed both the on-screen preview and TryGetVatReportData, so InitJpkV7MControls has to
 * fill them before either one can read a selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Printing;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;

namespace PrinoNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Downloads and launches _dostepnaAktualizacja and returns at once when no update is pending.
    /// Both buttons are disabled first so a second click cannot start a parallel download, and each
    /// failure path re-enables them.
    /// </summary>
    private async void btnUpdateNow_Click(object sender, RoutedEventArgs e)
    {
        if (_dostepnaAktualizacja == null) return;

        try
        {
            btnUpdateNow.IsEnabled = false;
            btnUpdateLater.IsEnabled = false;

            // Przekształcamy panel w tryb pobierania live
            UpdateButtonsPanel.Visibility = Visibility.Collapsed;
            UpdatePopupHeader.Text = "Łączenie z serwerem";
            UpdatePopupText.Text = "Przygotowujemy pobieranie wersji " + _dostepnaAktualizacja.Version + ".\n\nNawiązywanie bezpiecznego połączenia z serwerem aktualizacji.";
            UpdateDownloadProgressPanel.Visibility = Visibility.Visible;
            UpdateDownloadProgress.IsIndeterminate = true;
            UpdateDownloadProgress.Value = 0;
            UpdateDownloadProgressText.Text = "Łączenie...";

            var updateService = new UpdateService();
            // A Progress<T> created on the UI thread posts its callbacks back to that thread, so
            // the handler can set controls directly. Any phase other than Connecting, Downloading
            // or Verifying falls to default and is shown as installing.
            var progress = new Progress<UpdateService.UpdateProgress>(status =>
            {
                switch (status.Phase)
                {
                    case UpdateService.UpdatePhase.Connecting:
                        UpdatePopupHeader.Text = "Łączenie z serwerem";
                        UpdateDownloadProgress.IsIndeterminate = true;
                        UpdateDownloadProgressText.Text = "Łączenie...";
                        break;

                    case UpdateService.UpdatePhase.Downloading:
                        UpdatePopupHeader.Text = "Pobieranie aktualizacji";
                        UpdatePopupText.Text = "Pobieranie wersji " + _dostepnaAktualizacja.Version + "...\n\nMożesz obserwować postęp poniżej.";
                        UpdateDownloadProgress.IsIndeterminate = false;
                        // The same percentage drives the bar and the label, so a report of 42 sets
                        // Value to 42 and shows "Pobrano: 42%".
                        UpdateDownloadProgress.Value = status.Percentage;
                        UpdateDownloadProgressText.Text = $"Pobrano: {status.Percentage}%";
                        break;

                    case UpdateService.UpdatePhase.Verifying:
                        UpdatePopupHeader.Text = "Weryfikowanie aktualizacji";
                        UpdatePopupText.Text = "Pobieranie zakończone. Sprawdzamy poprawność i bezpieczeństwo instalatora.";
                        UpdateDownloadProgress.IsIndeterminate = true;
                        UpdateDownloadProgressText.Text = "Weryfikowanie...";
                        break;

                    default:
                        UpdatePopupHeader.Text = "Instalowanie aktualizacji";
                        UpdatePopupText.Text = "Aktualizacja jest gotowa. Aplikacja zamknie się za około 8 sekund.\n\nNastępnie uruchomi się ponownie. Może to potrwać kilkanaście sekund — nie uruchamiaj jej w tym czasie ręcznie.";
                        UpdateDownloadProgress.IsIndeterminate = true;
                        UpdateDownloadProgressText.Text = "Instalowanie...";
                        break;
                }
            });
            // The result says whether the download, the SHA-256 check against the published hash
            // and the launch all succeeded; on false, LastError may hold the reason.
            bool sukces = await updateService.PobierzIUruchomAktualizacjeAsync(_dostepnaAktualizacja.DownloadUrl, _dostepnaAktualizacja.Sha256, progress);

            if (sukces)
            {
                // The await yields to the dispatcher, so the last progress text can be drawn
                // before Shutdown closes the application.
                await Task.Delay(750);
                Application.Current.Shutdown();
            }
            else
            {
                UpdateDownloadProgressPanel.Visibility = Visibility.Collapsed;
                UpdateDownloadProgress.IsIndeterminate = false;
                UpdatePopupHeader.Text = "Błąd aktualizacji";
                // Uses a generic message when the service left no error text; the same text goes
                // to both the popup and the crash report.
                var lastError = string.IsNullOrWhiteSpace(updateService.LastError)
                    ? "Nie udało się dokończyć aktualizacji. Spróbuj ponownie później."
                    : updateService.LastError;
                UpdatePopupText.Text = "Nie udało się dokończyć aktualizacji.\n\n" + lastError;
                btnUpdateNow.IsEnabled = true;
                btnUpdateLater.IsEnabled = true;
                UpdateButtonsPanel.Visibility = Visibility.Visible;
                // The report task is discarded, so the UI does not wait on it and any failure
                // inside it is not observed here.
                _ = CrashReporterService.ReportErrorAsync(
                    "Błąd aktualizacji aplikacji (Auto-Update)",
                    lastError,
                    "Wersja publikacji: " + _dostepnaAktualizacja.Version + " | Oczekiwany SHA-256: " + _dostepnaAktualizacja.Sha256);
            }
        }
        catch (Exception ex)
        {
            // Performs the same UI reset as the failure branch but shows the exception message; it
            // covers throws from the service and from the UI updates alike.
            UpdateDownloadProgressPanel.Visibility = Visibility.Collapsed;
            UpdateDownloadProgress.IsIndeterminate = false;
            UpdatePopupHeader.Text = "Błąd aktualizacji";
            UpdatePopupText.Text = "Nie udało się zaktualizować aplikacji.\n\n" + ex.Message;
            btnUpdateNow.IsEnabled = true;
            btnUpdateLater.IsEnabled = true;
            UpdateButtonsPanel.Visibility = Visibility.Visible;
            _ = CrashReporterService.ReportExceptionAsync(ex, "Wyjątek podczas pobierania aktualizacji");
        }
    }

    /// <summary>
    /// Activates the trimmed key against the company NIP from saved settings. On success it clears
    /// read-only mode and hides the overlay, then runs module setup, data loading and the startup
    /// checks one after another. Because these steps sit inside the same try, an exception in any
    /// of them is shown as an activation error even though activation itself already returned
    /// success.
    /// </summary>
    private async void btnLicenseActivate_Click(object sender, RoutedEventArgs e)
    {
        var klucz = txtLicenseKey.Text.Trim();
        // Blocks an empty key before any service call; a whitespace-only key is already empty
        // after Trim.
        if (string.IsNullOrWhiteSpace(klucz))
        {
            LicenseErrorText.Foreground = Brushes.Red;
            LicenseErrorText.Text = "Wprowadź klucz licencyjny.";
            txtLicenseKey.Focus();
            return;
        }

        try
        {
            var license = new LicenseService();
            var settings = AppSettings.Load();
            var result = await license.ActivateLicenseAsync(klucz, settings.CompanyNip);
            if (result.success)
            {
                _licenseReadOnly = false;
                LicenseErrorText.Foreground = Brushes.Green;
                LicenseErrorText.Text = result.message;
                LicenseOverlay.Visibility = Visibility.Collapsed;

                // Aplikuj opcjonalne moduły
                ConfigureOptionalModules();
                ZaladujKartoteki();
                if (_warehouseEnabled)
                    RefreshWarehouse();
                // Runs after module setup and loading, so the write-gated buttons and the window
                // title reflect the cleared read-only flag.
                ApplyLicenseAccessMode();
                RefreshProductionDashboard();
                CheckForOverdueInvoicesOnStartup();
                await TryRestoreDraftAsync();
                await RecoverPendingKsefSubmissionsOnStartupAsync();
                await CheckForNewPurchaseInvoicesAsync();
                await SprawdzAktualizacjeAsync();
            }
            else
            {
                LicenseErrorText.Foreground = Brushes.Red;
                LicenseErrorText.Text = result.message;
            }
        }
        catch (Exception ex)
        {
            LicenseErrorText.Foreground = Brushes.Red;
            LicenseErrorText.Text = "Błąd aktywacji licencji:\n" + ex.Message;
        }
    }

    /// <summary>
    /// Opens the activation overlay with the given message, or with the default text when message
    /// is null, and clears any previously typed key.
    /// </summary>
    private void PokazEkranAktywacjiLicencji(string? message = null)
    {
        txtLicenseKey.Clear();
        LicenseErrorText.Foreground = Brushes.Red;
        LicenseErrorText.Text = message
            ?? "Aplikacja nie posiada aktywnej licencji. Wprowadź kod aktywacyjny dla aktywnego profilu firmy.";
        LicenseOverlay.Visibility = Visibility.Visible;
        // Focus is queued at Input priority, so it runs after the overlay has become visible;
        // focusing a collapsed element would have no effect.
        Dispatcher.BeginInvoke(new Action(() => txtLicenseKey.Focus()), DispatcherPriority.Input);
    }

    /// <summary>
    /// Cancelling the license screen exits the whole application rather than just closing the
    /// overlay.
    /// </summary>
    private void btnLicenseCancel_Click(object sender, RoutedEventArgs e)
    {
        // Jeśli anulowano — zamknij aplikację
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Turns on read-only mode, disables write actions, switches to the sales tab and then explains
    /// which actions are still available.
    /// </summary>
    private void btnLicenseReadOnly_Click(object sender, RoutedEventArgs e)
    {
        _licenseReadOnly = true;
        LicenseOverlay.Visibility = Visibility.Collapsed;
        ApplyLicenseAccessMode();
        tabControlMain.SelectedItem = tabSales;
        PokazInfoPopup(PopupType.Info,
            "Tryb tylko do odczytu",
            "Możesz przeglądać dane, podglądać dokumenty, raporty i historię magazynu. Operacje zmieniające dane są zablokowane do czasu aktywacji licencji w Ustawieniach.");
    }

    /// <summary>
    /// Enables or disables the write controls according to _licenseReadOnly.
    /// </summary>
    private void ApplyLicenseAccessMode()
    {
        var write = !_licenseReadOnly;
        tabNewInvoice.IsEnabled = write;
        btnDashboardNewInvoice.IsEnabled = write;

        // Zakupy / KSeF
        btnPobierzKsefSprzedaz.IsEnabled = write;
        btnPobierzKsefZakupy.IsEnabled = write;
        btnSyncCostsKsef.IsEnabled = write;
        btnAddManualCost.IsEnabled = write;
        btnDownloadNewPurchases.IsEnabled = write;
        btnRefreshAllVat.IsEnabled = write;

        // Overlay edycji kart i produktów
        contractorEditPanel.IsEnabled = write;
        catalogEditPanel.IsEnabled = write;

        // Akcje listy przejściowo zależne od zaznaczenia i blokowane przy read-only
        btnEdytujFakture.IsEnabled = write && btnEdytujFakture.IsEnabled;
        btnUsunFakture.IsEnabled = write && btnUsunFakture.IsEnabled;
        btnWystawPodobna.IsEnabled = write && btnWystawPodobna.IsEnabled;
        btnPlatnosc.IsEnabled = write && btnPlatnosc.IsEnabled;
        btnWiecejFaktura.IsEnabled = write && btnWiecejFaktura.IsEnabled;
        btnEmailFaktura.IsEnabled = write && btnEmailFaktura.IsEnabled;
        btnPaymentReminder.IsEnabled = write && btnPaymentReminder.IsEnabled;
        btnWyslijZListy.IsEnabled = write && btnWyslijZListy.IsEnabled;
        btnClassifyCost.IsEnabled = write && btnClassifyCost.IsEnabled;
        btnApproveCostSuggestion.IsEnabled = write && btnApproveCostSuggestion.IsEnabled;
        btnDeleteManualCost.IsEnabled = write && btnDeleteManualCost.IsEnabled;
        btnAddCostToWarehouse.IsEnabled = write && btnAddCostToWarehouse.IsEnabled;
        // These two are recomputed from the current grid selection instead of their own state, so
        // they come back as soon as write access returns and a matching row is selected.
        btnWarehouseMovement.IsEnabled = write && dgvWarehouse.SelectedItem is WarehouseProductSummary;
        btnInvoiceWarehouseEffect.IsEnabled = write && dgvFaktury.SelectedItem is FakturaListaItem;

        // Read-only mode sets a fixed title; otherwise the title is rebuilt from the loaded
        // settings.
        if (_licenseReadOnly)
            Title = "Fakturki — tylko do odczytu";
        else
            UpdateCompanyAndEnvironmentIndicator(AppSettings.Load());
    }

    /// <summary>
    /// Warning shown when a write operation is attempted in read-only mode.
    /// </summary>
    private void ShowReadOnlyNotice()
    {
        PokazInfoPopup(PopupType.Warning,
            "Tryb tylko do odczytu",
            "Ta operacja wymaga aktywnej licencji. Kod możesz wpisać w Ustawienia → Informacje → Licencja.");
    }

    /// <summary>
    /// Fills the combos, shows the overlay and then refreshes explicitly. JpkV7MPeriod_Changed
    /// refreshes only while the overlay is visible, so selections made during initialization
    /// trigger no refresh on their own.
    /// </summary>
    private void btnJpkV7M_Click(object sender, RoutedEventArgs e)
    {
        InitJpkV7MControls();
        JpkV7MOverlay.Visibility = Visibility.Visible;
        RefreshJpkV7MPreview();
    }

    private void InitJpkV7MControls()
    {
        // A non-null ItemsSource means the combo is already filled, so reopening the overlay keeps
        // the user's last month and year.
        if (cmbJpkMonth.ItemsSource == null)
        {
            var months = new[]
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
            // Selecting by Key makes SelectedValue the month number as an int, which is the type
            // the preview and TryGetVatReportData pattern-match.
            cmbJpkMonth.SelectedValuePath = "Key";
            cmbJpkMonth.DisplayMemberPath = "Value";
            cmbJpkMonth.ItemsSource = months;
        }

        if (cmbJpkYear.ItemsSource == null)
        {
            // Lists six years, newest first: for current year Y it shows Y+1 down to Y-4.
            var years = Enumerable.Range(DateTime.Today.Year - 4, 6).Reverse().ToList();
            cmbJpkYear.ItemsSource = years;
        }

        // Defaults to today's month and year only when nothing is selected yet.
        if (cmbJpkMonth.SelectedValue == null)
            cmbJpkMonth.SelectedValue = DateTime.Today.Month;
        if (cmbJpkYear.SelectedItem == null)
            cmbJpkYear.SelectedItem = DateTime.Today.Year;
    }

    private void JpkV7MPeriod_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Refreshes only while the overlay is shown, so selection changes made while it is hidden
        // do not compute the summary.
        if (JpkV7MOverlay != null && JpkV7MOverlay.Visibility == Visibility.Visible)
            RefreshJpkV7MPreview();
    }

    private void RefreshJpkV7MPreview()
    {
        // Returns without changing the displayed figures when either combo lacks an int selection.
        if (cmbJpkMonth.SelectedValue is not int month ||
            cmbJpkYear.SelectedItem is not int year)
            return;

        // Formats amounts in Polish style, so N2 gives thousands grouping and a decimal comma with
        // two places.
        var culture = new System.Globalization.CultureInfo("pl-PL");

        // Sprzedaż (reuse SalesRegisterReportService summary)
        var salesService = new SalesRegisterReportService();
        var salesSummary = salesService.GenerateSummary(year, month, db);

        txtJpkSalesCount.Text = salesSummary.TotalInvoiceCount.ToString();
        txtJpkSalesNetto.Text = salesSummary.TotalNetto.ToString("N2", culture) + " zł";
        txtJpkSalesVat.Text = salesSummary.TotalVat.ToString("N2", culture) + " zł";

        // Zakupy — wszystkie zatwierdzone w PLN
        var jpkService = new JpkV7MService();
        // Queries from the first to the last day of the month, since AddMonths(1).AddDays(-1)
        // lands on the 28th to 31st. The next filter then keeps only rows whose IssueDate falls in
        // the chosen month, whatever date GetKoszty filtered on.
        var rawPurchases = db.GetKoszty(
            new DateTime(year, month, 1),
            new DateTime(year, month, 1).AddMonths(1).AddDays(-1));
        // Filtruj po dacie ZAKUPU (IssueDate)
        var purchases = rawPurchases
            .Where(k => k.IssueDate.Year == year && k.IssueDate.Month == month)
            .Where(PurchaseRegisterSummary.IsApproved)
            .Where(PurchaseRegisterSummary.IsPln)
            .ToList();

        txtJpkPurchaseCount.Text = purchases.Count.ToString();
        // Counts and totals come only from approved PLN costs, and the same DeductibleVat sum
        // later becomes vatNaliczony.
        txtJpkPurchaseNetto.Text = purchases.Sum(k => k.NetAmount).ToString("N2", culture) + " zł";
        txtJpkPurchaseVat.Text = purchases.Sum(k => k.DeductibleVat).ToString("N2", culture) + " zł";

        // Ostrzeżenie o fakturach do sprawdzenia
        var unreviewedCount = jpkService.GetUnreviewedCostsCount(db, year, month);
        if (unreviewedCount > 0)
        {
            pnlJpkUnreviewedWarning.Visibility = Visibility.Visible;
            txtJpkUnreviewedWarning.Text =
                $"⚠️ {unreviewedCount} {(unreviewedCount == 1 ? "faktura zakupowa ma" : "faktur zakupowych ma")} status \"Do sprawdzenia\" i nie {(unreviewedCount == 1 ? "zostanie uwzględniona" : "zostaną uwzględnione")} w JPK.";
        }
        else
        {
            pnlJpkUnreviewedWarning.Visibility = Visibility.Collapsed;
        }

        // Szacunkowy VAT do zapłaty/zwrotu
        var vatDoZaplaty = salesSummary.TotalVat;
        var vatNaliczony = purchases.Sum(k => k.DeductibleVat);
        var roznica = vatDoZaplaty - vatNaliczony;

        if (roznica > 0)
            txtJpkDeclarationResult.Text = $"Szacunkowy VAT do zapłaty: {roznica.ToString("N2", culture)} zł";
        else if (roznica < 0)
            txtJpkDeclarationResult.Text = $"Szacunkowa nadwyżka VAT naliczonego: {Math.Abs(roznica).ToString("N2", culture)} zł";
        else
            txtJpkDeclarationResult.Text = "Zerowy wynik — brak zobowiązania podatkowego.";
    }

    private void CloseJpkV7MOverlay_Click(object sender, RoutedEventArgs e)
    {
        JpkV7MOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Supplies the input for both PDF actions. Settings are always loaded, while the summaries
    /// stay null and false is returned with a warning when no month or year is selected. Unlike the
    /// on-screen preview, purchases here come from PurchaseRegisterReportService instead of the
    /// inline filter.
    /// </summary>
    private bool TryGetVatReportData(out SalesRegisterSummary? sales, out PurchaseRegisterSummary? purchases, out AppSettings settings)
    {
        sales = null;
        purchases = null;
        settings = AppSettings.Load();

        if (cmbJpkMonth.SelectedValue is not int month || cmbJpkYear.SelectedItem is not int year)
        {
            PokazInfoPopup(PopupType.Warning, "Raport VAT", "Wybierz miesiąc i rok.");
            return false;
        }

        var salesService = new SalesRegisterReportService();
        var purchaseService = new PurchaseRegisterReportService();
        sales = salesService.GenerateSummary(year, month, db);
        purchases = purchaseService.GenerateSummary(year, month, db);
        return true;
    }

    private void PreviewVatReportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetVatReportData(out var sales, out var purchases, out var settings) || sales == null || purchases == null)
            return;

        // The GUID in the name keeps repeated previews of the same month from colliding on one
        // temp file.
        var tempPath = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            $"Fakturki_Raport_VAT_{sales.Year}_{sales.Month:D2}_{Guid.NewGuid():N}.pdf");
        try
        {
            var service = new VatSettlementReportService();
            service.GeneratePdf(sales, purchases, settings, tempPath);
            var preview = new PdfPreviewWindow(tempPath, "Raport VAT — " + sales.MonthName) { Owner = this };
            // ShowDialog blocks until the preview window closes, so the finally block deletes the
            // file only after it has been viewed.
            preview.ShowDialog();
        }
        catch (Exception ex)
        {
            PokazInfoPopup(PopupType.Error, "Raport VAT", "Nie udało się przygotować podglądu PDF.\n\n" + ex.Message);
        }
        finally
        {
            // Delete errors are swallowed so that cleanup cannot replace the preview or the error
            // popup with an exception.
            try
            {
                if (System.IO.File.Exists(tempPath))
                    System.IO.File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    private void SaveVatReportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetVatReportData(out var sales, out var purchases, out var settings) || sales == null || purchases == null)
            return;

        // The default folder is taken from settings per report year. CreateDirectory does nothing
        // when the folder already exists, so the dialog always opens in an existing directory.
        var folder = DocumentStorageService.GetReportsFolder(settings, sales.Year);
        Directory.CreateDirectory(folder);
        var dialog = new SaveFileDialog
        {
            Filter = "Plik PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = $"Raport_VAT_{sales.Year}_{sales.Month:D2}.pdf",
            InitialDirectory = folder,
            Title = "Zapisz raport VAT"
        };
        // ShowDialog returns bool?, so Cancel and a closed dialog both end here without writing
        // anything.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var service = new VatSettlementReportService();
            // Writes straight to the chosen path; any error is shown in a popup instead of
            // propagating out of the click handler.
            service.GeneratePdf(sales, purchases, settings, dialog.FileName);
            PokazInfoPopup(PopupType.Success, "Raport VAT zapisany", "Raport PDF zapisano tutaj:\n\n" + dialog.FileName);
        }
        catch (Exception ex)
        {
            PokazInfoPopup(PopupType.Error, "Raport VAT", "Nie udało się zapisać PDF.\n\n" + ex.Message);
        }
    }
}
