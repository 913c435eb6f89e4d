/*
 * Builds the main invoicing window and runs its startup. The constructor cleans up storage, makes
 * an automatic backup, shows or hides the license overlay, fills default form values and grids,
 * and only then turns on change tracking. When the window loads, it validates the license online
 * and runs a fixed sequence of refreshes and awaited startup tasks. The production dashboard and
 * the app-status overlay are both filled from ProductionDashboardService plus the cached KSeF test
 * result, and each is given a colour-coded overall state. Every form edit restarts a one-second
 * timer, and when it fires the draft is saved through InvoiceDraftService, or deleted when the
 * content matches the captured clean fingerprint.
 */
using Fakturki;
using Fakturki.Data;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using Microsoft.Win32;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using Microsoft.Web.WebView2.Core;
using PdfSharpCore.Fonts;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Collections.ObjectModel;
using QRCoder; // NuGet: QRCoder
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound to dgvPozycje in the constructor; its CollectionChanged handler marks the form
        /// modified, so adding or removing an item starts the autosave timer.
        /// </summary>
        private ObservableCollection<PozycjaFaktury> pozycje = new ObservableCollection<PozycjaFaktury>();
        private readonly ObservableCollection<PozycjaKaucji> pozycjeKaucji = new ObservableCollection<PozycjaKaucji>();

        /// <summary>
        /// Supplies the invoice and contractor lists read by the dashboard and the overdue-invoice
        /// check.
        /// </summary>
        private readonly Database db = new Database();
        private static readonly System.Globalization.CultureInfo DisplayCulture = PrinoNex.Models.DisplayCulture.Culture;

        // Pamięć skanowania Białej Listy (VAT)
        private string _lastBuyerLookupNip = string.Empty;
        private string _lastContractorLookupNip = string.Empty;
        private string _buyerVatStatus = string.Empty;
        private string _buyerKrsNumber = string.Empty;
        /// <summary>
        /// KRS risk starts at NotChecked rather than an empty string, unlike the other lookup
        /// caches.
        /// </summary>
        private string _buyerKrsRiskLevel = KrsRiskLevels.NotChecked;
        private string _buyerKrsRiskDetails = string.Empty;
        private string _buyerRiskNip = string.Empty;
        private string _contractorVatStatus = string.Empty;
        private string _contractorKrsNumber = string.Empty;
        private string _contractorKrsRiskLevel = KrsRiskLevels.NotChecked;
        private string _contractorKrsRiskDetails = string.Empty;
        private string _contractorRiskNip = string.Empty;
        private string _dashboardKsefMessage = string.Empty;
        private string _dashboardKsefEnvironment = string.Empty;
        private List<FakturaKsef> _startupNewPurchases = new List<FakturaKsef>();
        private readonly InvoiceDraftService _invoiceDraftService = new InvoiceDraftService();
        /// <summary>
        /// Debounce timer for draft autosave: every change stops and restarts it, so a save happens
        /// one second after the last edit, not after each keystroke.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _draftSaveTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Fingerprint of the form at the last CaptureCleanDraftState call; edits that return the
        /// form to this content count as no change.
        /// </summary>
        private string _cleanDraftFingerprint = string.Empty;
        private string _emailAttachmentPath = string.Empty;
        private string _emailMessageType = "Faktura";
        private IReadOnlyList<HelpTopic> _helpTopics = Array.Empty<HelpTopic>();
        private List<PozycjaKatalogowa> _invoiceCatalogItems = new List<PozycjaKatalogowa>();

        public MainWindow()
        {
            InitializeComponent();
            // WPF bindings use an element's Language when they format values, so this makes the
            // packaging grid show numbers and dates in the display culture.
            dgvOpakowania.Language = System.Windows.Markup.XmlLanguage.GetLanguage(PrinoNex.Models.DisplayCulture.IetfLanguageTag);

            // Zaraz po uruchomieniu sprzątamy folder pozostały po zmianie miejsca dokumentów.
            DocumentStorageMigrationService.TryCleanupPendingFolder();

            // Tworzymy automatyczną kopię bezpieczeństwa po starcie programu.
            try { new BackupService().CreateAutomaticBackup(); } catch { }

            // Jeśli licencja jest, od razu pokazujemy główny ekran.
            LicenseOverlay.Visibility = new LicenseService().IsLicenseActivated() ? Visibility.Collapsed : Visibility.Visible;
            // Called again in the Loaded handler after the online license check passes, so
            // whatever it configures is recomputed at that point.
            ConfigureOptionalModules();

            // Skróty Ctrl+S, Ctrl+N i Esc działają w każdej zakładce.
            this.PreviewKeyDown += MainWindow_KeyDown;

            // Po załadowaniu okna sprawdzamy licencję i odpalamy ładowanie baz m.in. faktury za koszty
            this.Loaded += async (s, e) =>
            {
                // Runs before the license check, so it happens even when validation fails and the
                // activation screen is shown.
                PrinoNex.Services.UpdateService.PotwierdzPoprawnyStart();

                var validLicense = await new LicenseService().ValidateOnlineAsync(
                    PrinoNex.Models.AppSettings.Load().CompanyNip);

                // On a failed online check the handler returns here, skipping every later refresh
                // and startup task; the lists loaded by the constructor stay as they are.
                if (!validLicense)
                {
                    PokazEkranAktywacjiLicencji();
                    return;
                }

                LicenseOverlay.Visibility = Visibility.Collapsed;
                ConfigureOptionalModules();
                // Reloads the directories and the warehouse after validation, on top of the loads
                // already done in the constructor.
                ZaladujKartoteki();
                if (_warehouseEnabled)
                {
                    RefreshWarehouse();
                }
                RefreshProductionDashboard();
                CheckForOverdueInvoicesOnStartup();
                // The awaited steps run one after another: draft restore comes first, then
                // recovery of pending KSeF submissions, the new purchase invoice check and the
                // update check.
                await TryRestoreDraftAsync();
                await RecoverPendingKsefSubmissionsOnStartupAsync();
                await CheckForNewPurchaseInvoicesAsync();
                await SprawdzAktualizacjeAsync();
            };

            // Terminy do wyboru faktur w KSeF ustawiamy od razu.
            dtpKsefOd.SelectedDate = DateTime.Today;
            dtpKsefDo.SelectedDate = DateTime.Today;
            // The cost filter starts on the first day of the current month and ends today, while
            // the KSeF range covers today only.
            dtpCostsFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtpCostsTo.SelectedDate = DateTime.Today;

            // Lista rodzajów płatności.
            cmbRodzajPlatnosci.Items.Clear();
            cmbRodzajPlatnosci.Items.Add("Przelew");
            cmbRodzajPlatnosci.Items.Add("Gotówka");
            cmbRodzajPlatnosci.Items.Add("Karta");
            // Index 0 makes "Przelew" the default payment method.
            cmbRodzajPlatnosci.SelectedIndex = 0;

            // Tu odczytujemy ustawienia firmy do wystawiania faktur.
            var currentSettings = AppSettings.Load();
            UpdateCompanyAndEnvironmentIndicator(currentSettings);
            ZaladujRodzajeOpakowan(currentSettings);

            // Miejsce i daty ustawiamy od razu po uruchomieniu.
            txtMiejsceWystawienia.Text = currentSettings.EffectiveIssuePlace;
            dtpDataWystawienia.SelectedDate = DateTime.Today;
            dtpDataWykonaniaUslugi.SelectedDate = DateTime.Today;
            // The default payment term is seven days after today.
            dtpTerminPlatnosci.SelectedDate = DateTime.Today.AddDays(7);
            txtUwagi.Text = currentSettings.DefaultInvoiceNotes;
            UstawDomyslneDaneSprzedawcy();

            // Przygotowanie tabel pozycji i list.
            KonfigurujGrid();
            KonfigurujGridFaktur();
            // Item sources are attached only after KonfigurujGrid and KonfigurujGridFaktur have
            // set up the grids.
            dgvPozycje.ItemsSource = pozycje;
            dgvOpakowania.ItemsSource = pozycjeKaucji;
            ZaladujListeFaktur();
            RefreshPackagingNotes();
            ZaladujKartoteki();
            LoadCosts();
            if (_warehouseEnabled)
            {
                RefreshWarehouse();
            }

            // Numer faktury widoczny od razu.
            UstawNastepnyNumerFaktury();
            // The baseline is captured before the change handlers are attached, so none of the
            // constructor's assignments above mark the form modified.
            CaptureCleanDraftState();
            PodlaczSledzenieZmianFormularza();
            _draftSaveTimer.Interval = TimeSpan.FromSeconds(1);
            _draftSaveTimer.Tick += (_, _) =>
            {
                // Stopping the timer first makes it fire only once for each burst of edits.
                _draftSaveTimer.Stop();
                SaveInvoiceDraftNow();
            };

            this.Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Every listed text box, date picker, combo box and both item collections funnel into
        /// OznaczFormularzJakoZmieniony.
        /// </summary>
        private void PodlaczSledzenieZmianFormularza()
        {
            foreach (var tb in new[] { txtNumerFaktury, txtMiejsceWystawienia, txtSprzedawcaNazwa, txtSprzedawcaNip,
                txtSprzedawcaAdres, txtBank, txtKonto, txtNabywcaNazwa, txtNabywcaNip, txtNabywcaAdres,
                txtPozycjaJednostka, txtPozycjaIlosc, txtPozycjaCenaNetto, txtOpakowaniePojemnosc,
                txtOpakowanieIlosc, txtOpakowanieKaucja })
            {
                tb.TextChanged += (_, _) => OznaczFormularzJakoZmieniony();
            }
            // The product name box goes to InvoiceProductName_TextChanged through AddHandler
            // instead of straight to the change marker.
            txtPozycjaNazwa.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(InvoiceProductName_TextChanged));
            dtpDataWystawienia.SelectedDateChanged += (_, _) => OznaczFormularzJakoZmieniony();
            dtpDataWykonaniaUslugi.SelectedDateChanged += (_, _) => OznaczFormularzJakoZmieniony();
            dtpTerminPlatnosci.SelectedDateChanged += (_, _) => OznaczFormularzJakoZmieniony();
            txtUwagi.TextChanged += (_, _) => OznaczFormularzJakoZmieniony();
            cmbRodzajPlatnosci.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            cmbPozycjaVat.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            cmbOpakowanieOperacja.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            cmbOpakowanieRodzaj.SelectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            pozycje.CollectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
            pozycjeKaucji.CollectionChanged += (_, _) => OznaczFormularzJakoZmieniony();
        }

        /// <summary>
        /// Reloads settings, the last backup date, all invoices and all contractors on each call,
        /// and is wrapped so that any failure turns into an error state instead of an exception.
        /// </summary>
        private void RefreshProductionDashboard()
        {
            try
            {
                var settings = AppSettings.Load();
                // A cached test result belongs to one environment: after a test passes on Test and
                // the user switches to Production, the stale true is cleared to null, so the panel
                // falls back to the token status.
                if (!string.Equals(_dashboardKsefEnvironment, settings.KsefEnvironment, StringComparison.Ordinal))
                {
                    _dashboardKsefEnvironment = settings.KsefEnvironment;
                    _dashboardKsefConnected = null;
                    _dashboardKsefCheckedAt = null;
                    _dashboardKsefMessage = string.Empty;
                }
                DateTime? lastBackup = new BackupService().GetLastBackupDate();
                // The document folder counts as ready only when its path is non-blank and the
                // directory exists.
                var documentFolderReady = !string.IsNullOrWhiteSpace(settings.SavePath) &&
                    Directory.Exists(settings.SavePath);
                var dashboard = ProductionDashboardService.Build(
                    settings,
                    db.GetFaktury(),
                    db.GetKontrahenci(),
                    lastBackup,
                    documentFolderReady,
                    DateTime.Now);

                // An empty effective company name falls back to the active company's name.
                txtDashboardCompany.Text = string.IsNullOrWhiteSpace(settings.EffectiveCompanyName) ? CompanyManager.ActiveCompany.Name : settings.EffectiveCompanyName;
                txtDashboardEnvironment.Text = "KSeF: " + GetEnvironmentDisplayName(settings.KsefEnvironment);
                txtDashUnsentCount.Text = dashboard.UnsentInvoiceCount.ToString();
                txtDashPendingUpoCount.Text = dashboard.PendingUpoCount.ToString();
                txtDashOverdueCount.Text = dashboard.OverdueInvoiceCount.ToString();
                txtDashOverdueAmount.Text = $"{dashboard.OverdueAmount:N2} zł pozostało";
                txtDashVatStaleCount.Text = dashboard.StaleVatContractorCount.ToString();
                txtDashboardConfiguration.Text = $"{dashboard.ConfigurationReadyCount} z {dashboard.ConfigurationTotalCount} elementów gotowych";
                txtDashboardBackup.Text = lastBackup.HasValue
                    ? $"Ostatnia kopia: {lastBackup.Value:dd.MM.yyyy HH:mm}"
                    : "Brak kopii zapasowej";

                // The warnings are copied into a list so that a failed KSeF test can be inserted
                // as the first warning.
                var warnings = dashboard.Warnings.ToList();
                // There are four KSeF states: test passed (green), test failed (red, and a warning
                // is added), no token for the environment (red, no warning added here), and token
                // present but untested (amber).
                if (_dashboardKsefConnected == true)
                {
                    txtDashboardKsef.Text = $"Połączenie działa — sprawdzono {_dashboardKsefCheckedAt:HH:mm}";
                    txtDashboardKsef.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(21, 128, 61));
                }
                else if (_dashboardKsefConnected == false)
                {
                    txtDashboardKsef.Text = "Test nieudany: " + _dashboardKsefMessage;
                    txtDashboardKsef.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(185, 28, 28));
                    warnings.Insert(0, "Połączenie KSeF nie działa: " + _dashboardKsefMessage);
                }
                else if (string.IsNullOrWhiteSpace(settings.GetKsefTokenForSelectedEnvironment()))
                {
                    txtDashboardKsef.Text = "Brak tokenu dla wybranego środowiska";
                    txtDashboardKsef.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(185, 28, 28));
                }
                else
                {
                    txtDashboardKsef.Text = "Token skonfigurowany — test niewykonany w tej sesji";
                    txtDashboardKsef.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(180, 83, 9));
                }

                // With no warnings a fixed OK message is shown; otherwise each warning becomes its
                // own bullet line.
                txtDashboardWarnings.Text = warnings.Count == 0
                    ? "✓ Brak ostrzeżeń. Konfiguracja i bieżące dane wyglądają prawidłowo."
                    : string.Join(Environment.NewLine, warnings.Select(x => "• " + x));

                txtAppStatusCompany.Text = string.IsNullOrWhiteSpace(settings.EffectiveCompanyName) ? CompanyManager.ActiveCompany.Name : settings.EffectiveCompanyName;
                txtAppStatusEnvironment.Text = "KSeF: " + GetEnvironmentDisplayName(settings.KsefEnvironment);
                txtAppStatusMetrics.Text =
                    $"Niewysłane do KSeF: {dashboard.UnsentInvoiceCount}\n" +
                    $"Oczekujące na KSeF: {dashboard.PendingKsefSubmissionCount}\n" +
                    $"Bez lokalnego UPO: {dashboard.PendingUpoCount}\n" +
                    $"Po terminie płatności: {dashboard.OverdueInvoiceCount} ({dashboard.OverdueAmount:N2} zł)\n" +
                    $"Status VAT do odświeżenia: {dashboard.StaleVatContractorCount}";
                // The app-status overlay copies the dashboard's KSeF text and brush, so both views
                // always match.
                txtAppStatusKsef.Text = txtDashboardKsef.Text;
                txtAppStatusKsef.Foreground = txtDashboardKsef.Foreground;
                txtAppStatusBackup.Text = txtDashboardBackup.Text;
                txtAppStatusWarnings.Text = txtDashboardWarnings.Text;

                var ksefProblem = _dashboardKsefConnected == false;
                // A failed KSeF test alone is enough for the red state; amber needs at least one
                // warning, and green needs none.
                if (dashboard.HasCriticalIssues || ksefProblem)
                {
                    SetDashboardOverallState("WYMAGA DZIAŁANIA", "#FEE2E2", "#991B1B");
                    SetAppStatusState("Stan: wymaga uwagi", "WYMAGA DZIAŁANIA", "#FEE2E2", "#991B1B");
                    txtDashboardOverallDetail.Text = $"{warnings.Count} krytycznych lub ważnych elementów";
                }
                else if (warnings.Count > 0)
                {
                    SetDashboardOverallState("SPRAWDŹ OSTRZEŻENIA", "#FEF3C7", "#92400E");
                    SetAppStatusState("Stan: " + FormatWarningCount(warnings.Count), "SPRAWDŹ OSTRZEŻENIA", "#FEF3C7", "#92400E");
                    txtDashboardOverallDetail.Text = $"Elementy do sprawdzenia: {warnings.Count}";
                }
                else
                {
                    SetDashboardOverallState("GOTOWA DO PRACY", "#DCFCE7", "#166534");
                    SetAppStatusState("Stan: OK", "GOTOWA DO PRACY", "#DCFCE7", "#166534");
                    txtDashboardOverallDetail.Text = "Brak elementów wymagających uwagi";
                }
            }
            catch (Exception ex)
            {
                // Any exception from settings, the database or the dashboard service lands here
                // and shows the message in both panels.
                SetDashboardOverallState("BŁĄD ODCZYTU", "#FEE2E2", "#991B1B");
                txtDashboardOverallDetail.Text = "Nie udało się odświeżyć pulpitu";
                txtDashboardWarnings.Text = ex.Message;
                txtAppStatusWarnings.Text = ex.Message;
                SetAppStatusState("Stan: błąd", "BŁĄD ODCZYTU", "#FEE2E2", "#991B1B");
            }
        }

        /// <summary>
        /// Colours arrive as hex strings such as "#FEE2E2" and are parsed by ColorConverter; the
        /// same brushes go to the overlay and to the status button.
        /// </summary>
        private void SetAppStatusState(string buttonText, string overlayText, string background, string foreground)
        {
            var backgroundBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(background));
            var foregroundBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(foreground));

            txtAppStatusOverall.Text = overlayText;
            txtAppStatusOverall.Foreground = foregroundBrush;
            AppStatusOverallBadge.Background = backgroundBrush;

            // The status button lives in tabControlMain's control template, so it is looked up by
            // name; when it is not found, only the overlay is updated.
            var statusButton = tabControlMain.Template.FindName("btnAppStatusIndicator", tabControlMain) as Button;
            if (statusButton != null)
            {
                statusButton.Content = buttonText;
                statusButton.Background = backgroundBrush;
                statusButton.Foreground = foregroundBrush;
            }
        }

        /// <summary>
        /// Polish plural: 1 gives "uwaga"; a last digit of 2–4, except for 12–14, gives "uwagi";
        /// everything else gives "uwag". For example 3 is "3 uwagi", 13 is "13 uwag", 22 is "22
        /// uwagi", and 21 or 0 use "uwag".
        /// </summary>
        private static string FormatWarningCount(int count)
        {
            var mod100 = count % 100;
            var mod10 = count % 10;
            var noun = count == 1 ? "uwaga" :
                mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14) ? "uwagi" : "uwag";
            return $"{count} {noun}";
        }

        private void OpenAppStatus_Click(object sender, RoutedEventArgs e)
        {
            RefreshProductionDashboard();
            AppStatusOverlay.Visibility = Visibility.Visible;
        }

        private void CloseAppStatus_Click(object sender, RoutedEventArgs e)
        {
            AppStatusOverlay.Visibility = Visibility.Collapsed;
        }

        private void SetDashboardOverallState(string text, string background, string foreground)
        {
            txtDashboardOverall.Text = text;
            DashboardOverallBadge.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(background));
            txtDashboardOverall.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(foreground));
        }

        /// <summary>
        /// Any value other than "Production" or "Demo", including null, is shown as TEST.
        /// </summary>
        private static string GetEnvironmentDisplayName(string environment) => environment switch
        {
            "Production" => "PRODUKCJA",
            "Demo" => "DEMO",
            _ => "TEST"
        };

        private void tabControlMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as combo boxes and data grids
            // inside the tabs, so only changes raised by the tab control itself are handled.
            if (!ReferenceEquals(e.Source, tabControlMain)) return;

            // IsInitialized and the null checks guard against selection events raised while the
            // XAML is still loading.
            if (IsInitialized && tabDashboard != null && tabControlMain.SelectedItem == tabDashboard)
            {
                RefreshProductionDashboard();
            }

            if (IsInitialized && tabCosts != null && tabControlMain.SelectedItem == tabCosts)
            {
                LoadCosts();
            }

            if (IsInitialized && tabDirectories != null && tabControlMain.SelectedItem == tabDirectories)
            {
                RefreshContractorSources();
            }
        }

        private void RefreshDashboard_Click(object sender, RoutedEventArgs e)
        {
            RefreshProductionDashboard();
        }

        private void OpenNewInvoiceFromDashboard_Click(object sender, RoutedEventArgs e)
        {
            tabControlMain.SelectedItem = tabNewInvoice;
        }

        private void OpenInvoicesFromDashboard_Click(object sender, RoutedEventArgs e)
        {
            tabControlMain.SelectedItem = tabSales;
        }

        private void OpenContractorsFromDashboard_Click(object sender, RoutedEventArgs e)
        {
            tabControlMain.SelectedItem = tabDirectories;
        }

        /// <summary>
        /// The toast is hidden first, so it stays hidden on every early return below.
        /// </summary>
        private void CheckForOverdueInvoicesOnStartup()
        {
            OverdueInvoicesToast.Visibility = Visibility.Collapsed;
            var settings = AppSettings.Load();
            // The reminder appears at most once per day for each KSeF environment.
            if (settings.WasOverdueReminderShownOn(settings.KsefEnvironment, DateTime.Today)) return;

            // Overdue means more than half a grosz is left to pay and the due date is strictly
            // before today; an invoice due today does not count.
            var overdueInvoices = db.GetFaktury()
                .Where(x => x.PozostaloDoZaplaty > 0.005m && x.TerminPlatnosci.Date < DateTime.Today)
                .ToList();

            if (overdueInvoices.Count == 0) return;

            txtOverdueInvoicesTitle.Text = FormatOverdueInvoiceCount(overdueInvoices.Count);
            txtOverdueInvoicesDetail.Text =
                $"Łącznie pozostało do zapłaty {overdueInvoices.Sum(x => x.PozostaloDoZaplaty):N2} zł. " +
                "Możesz otworzyć listę i przygotować przypomnienie e-mail dla wybranej faktury.";
            OverdueInvoicesToast.Visibility = Visibility.Visible;

            try
            {
                // The day is marked only after the toast has been shown; if saving fails, the
                // reminder can appear again on the next start that day.
                settings.MarkOverdueReminderShown(settings.KsefEnvironment, DateTime.Today);
                settings.Save();
            }
            catch
            {
                // Powiadomienie zostało już wyświetlone; nie blokujemy startu aplikacji.
            }
        }

        /// <summary>
        /// Same plural rule as FormatWarningCount: 1 gives "faktura", 23 gives "faktury", 12 or 25
        /// gives "faktur", each followed by "po terminie".
        /// </summary>
        private static string FormatOverdueInvoiceCount(int count)
        {
            var mod100 = count % 100;
            var mod10 = count % 10;
            var noun = count == 1 ? "faktura po terminie" :
                mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14) ? "faktury po terminie" :
                "faktur po terminie";
            return $"{count} {noun}";
        }

        private void DismissOverdueInvoices_Click(object sender, RoutedEventArgs e)
        {
            OverdueInvoicesToast.Visibility = Visibility.Collapsed;
        }

        private void OpenOverdueInvoices_Click(object sender, RoutedEventArgs e)
        {
            OverdueInvoicesToast.Visibility = Visibility.Collapsed;
            tabControlMain.SelectedItem = tabSales;
            // Text and date filters are cleared so that the list is narrowed only by the overdue
            // checkbox.
            txtFiltrFaktury.Clear();
            dtpFiltrFakturyOd.SelectedDate = null;
            dtpFiltrFakturyDo.SelectedDate = null;
            chkOnlyOverdue.IsChecked = true;
            OdswiezFiltrFaktur();
        }

        /// <summary>
        /// The outcome is kept in the dashboard fields instead of being shown directly; the finally
        /// block records the time, re-enables both buttons and redraws the panel, which replaces
        /// the "checking" text.
        /// </summary>
        private async void TestDashboardKsef_Click(object sender, RoutedEventArgs e)
        {
            var settings = AppSettings.Load();
            try
            {
                btnDashboardTestKsef.IsEnabled = false;
                btnAppStatusTestKsef.IsEnabled = false;
                txtDashboardKsef.Text = "Sprawdzanie połączenia…";
                txtDashboardKsef.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));
                await new KsefApiService(settings).TestConnectionAsync();
                _dashboardKsefConnected = true;
                _dashboardKsefMessage = string.Empty;
            }
            catch (Exception ex)
            {
                _dashboardKsefConnected = false;
                _dashboardKsefMessage = ex.Message;
            }
            finally
            {
                _dashboardKsefCheckedAt = DateTime.Now;
                btnDashboardTestKsef.IsEnabled = true;
                btnAppStatusTestKsef.IsEnabled = true;
                RefreshProductionDashboard();
            }
        }

        private void CreateDashboardBackup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new BackupService().CreateManualBackup();
                RefreshProductionDashboard();
                PokazInfoPopup(PopupType.Success, "Backup utworzony", "Utworzono nową kopię zapasową aktywnej firmy.");
            }
            catch (Exception ex)
            {
                PokazInfoPopup(PopupType.Error, "Nie udało się utworzyć backupu", ex.Message);
            }
        }

        /// <summary>
        /// Each call restarts the one-second timer: edits at 0.0 s, 0.4 s and 0.9 s give a single
        /// save at about 1.9 s. Programmatic updates and draft restore are ignored.
        /// </summary>
        private void OznaczFormularzJakoZmieniony()
        {
            if (!_pomijajSledzenieZmian && !_restoringDraft)
            {
                _formularzZmodyfikowany = true;
                _draftSaveTimer.Stop();
                _draftSaveTimer.Start();
            }
        }

        /// <summary>
        /// The snapshot also holds the half-typed item and deposit entry fields, so a restored
        /// draft brings back rows the user had not added yet.
        /// </summary>
        private InvoiceDraft BuildInvoiceDraft()
        {
            return new InvoiceDraft
            {
                ExistingInvoiceId = AktualnaFakturaId,
                EditMode = _trybEdycjiFaktury,
                InvoiceNumber = txtNumerFaktury.Text,
                IssuePlace = txtMiejsceWystawienia.Text,
                IssueDate = dtpDataWystawienia.SelectedDate,
                SaleDate = dtpDataWykonaniaUslugi.SelectedDate,
                PaymentDueDate = dtpTerminPlatnosci.SelectedDate,
                Notes = txtUwagi.Text,
                PaymentMethod = cmbRodzajPlatnosci.Text,
                SellerName = txtSprzedawcaNazwa.Text,
                SellerNip = txtSprzedawcaNip.Text,
                SellerAddress = txtSprzedawcaAdres.Text,
                SellerBank = txtBank.Text,
                SellerAccount = txtKonto.Text,
                BuyerName = txtNabywcaNazwa.Text,
                BuyerNip = txtNabywcaNip.Text,
                BuyerAddress = txtNabywcaAdres.Text,
                Items = pozycje.ToList(),
                Deposits = pozycjeKaucji.ToList(),
                PriceMode = AktualnyTrybCeny,
                PendingItemName = txtPozycjaNazwa.Text,
                PendingItemUnit = txtPozycjaJednostka.Text,
                PendingItemQuantity = txtPozycjaIlosc.Text,
                PendingItemNetPrice = txtPozycjaCenaNetto.Text,
                PendingItemVat = cmbPozycjaVat.Text,
                PendingDepositOperation = cmbOpakowanieOperacja.Text,
                PendingDepositType = cmbOpakowanieRodzaj.Text,
                PendingDepositCapacity = txtOpakowaniePojemnosc.Text,
                PendingDepositQuantity = txtOpakowanieIlosc.Text,
                PendingDepositValue = txtOpakowanieKaucja.Text
            };
        }

        private string CurrentDraftFingerprint()
        {
            return InvoiceDraftService.GetContentFingerprint(BuildInvoiceDraft());
        }

        /// <summary>
        /// The flag alone is not enough: typing a character and deleting it sets the flag, but the
        /// fingerprint still matches the clean state, so this returns false.
        /// </summary>
        private bool HasUnsavedDraftChanges()
        {
            return _formularzZmodyfikowany &&
                   !string.Equals(CurrentDraftFingerprint(), _cleanDraftFingerprint, StringComparison.Ordinal);
        }

        private void CaptureCleanDraftState()
        {
            _cleanDraftFingerprint = CurrentDraftFingerprint();
            _formularzZmodyfikowany = false;
            _draftSaveTimer.Stop();
        }

        /// <summary>
        /// When the edits have returned the form to its clean content, the stored draft is deleted
        /// and the flag is cleared instead of saving an identical draft.
        /// </summary>
        private void SaveInvoiceDraftNow()
        {
            if (!_formularzZmodyfikowany || _restoringDraft) return;

            try
            {
                if (!HasUnsavedDraftChanges())
                {
                    _invoiceDraftService.Delete();
                    _formularzZmodyfikowany = false;
                    return;
                }
                _invoiceDraftService.Save(BuildInvoiceDraft());
            }
            catch
            {
                // Autozapis nie może przerwać wpisywania ani zamykania aplikacji.
            }
        }
    }
}
