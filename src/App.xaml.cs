/*
 * Startup for the desktop app. Exception handlers are wired first, and a named mutex stops a
 * second instance. Then the license-terms dialog, company setup and, when more than one profile
 * exists, the company picker must each succeed before the main window opens. Refusing any dialog
 * ends the process through Shutdown. OnExit releases the mutex so a later launch can create it
 * afresh.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PrinoNex.Services;

namespace PrinoNex
{
    public partial class App : Application
    {
        private static System.Threading.Mutex? _singleInstanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered before anything else, so failures in the later startup steps also reach
            // the handlers.
            SetupGlobalExceptionHandling();

            // The Global prefix makes the name machine-wide across sessions. createdNew is false
            // when another process already created it, and then initiallyOwned gives this process
            // no ownership.
            _singleInstanceMutex = new System.Threading.Mutex(
                true,
                "Global\\Fakturki_App_SingleInstance_Mutex_35006EDE",
                out bool createdNew);

            if (!createdNew)
            {
                Shutdown();
                return;
            }

            base.OnStartup(e);

            CrashReporterService.ApplyLocalRetention();
            UpdateService.PotwierdzPoprawnyStart();

            if (!LicenseTermsAcceptanceService.IsCurrentVersionAccepted())
            {
                // With the default shutdown mode, closing this dialog, the only open window, would
                // shut the app down before the main window exists; the mode returns to
                // OnMainWindowClose only after the main window is shown.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var licenseWindow = new LicenseTermsWindow();
                bool? licenseResult = licenseWindow.ShowDialog();
                if (licenseResult != true)
                {
                    Shutdown();
                    return;
                }
            }

            Models.CompanyManager.Initialize();

            if (Models.CompanyManager.Companies.Count > 1)
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var selection = new CompanySelectionWindow();
                if (selection.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
            }

            var main = new MainWindow();
            MainWindow = main;
            main.Show();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        private void SetupGlobalExceptionHandling()
        {
            DispatcherUnhandledException += (s, e) =>
            {
                _ = CrashReporterService.ReportExceptionAsync(e.Exception, "Wątek graficzny (UI Dispatcher)", false);

                try
                {
                    var crashWindow = new CrashReportWindow(e.Exception, isFatal: false);
                    crashWindow.ShowDialog();
                }
                catch
                {
                    // Ciche przechwycenie awarii okna Crash Report – nie chcemy blokować zamknięcia samej aplikacji.
                }

                // Marking the exception handled keeps the app running after the report window
                // closes.
                e.Handled = true;
            };

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                {
                    // Krytyczne awarie niezarządzane/domenowe - pewny sync-over-async do wysyłki
                    CrashReporterService.LogException(ex, "Krytyczny błąd domeny aplikacji (AppDomain)");
                    try
                    {
                        // Blocks until sending finishes, because this event cannot stop the
                        // process from terminating once the handler returns.
                        CrashReporterService.ReportExceptionAsync(ex, "Krytyczny błąd domeny aplikacji (AppDomain)", false).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        // Ignorujemy
                    }

                    try
                    {
                        // Okno WPF musi powstać w wątku interfejsu, a wyjątek domeny często pochodzi z wątku w tle.
                        Dispatcher.Invoke(() => new CrashReportWindow(ex, isFatal: true).ShowDialog());
                    }
                    catch
                    {
                        // Ignorujemy błędy przy awarii awaryjnej
                    }
                }
            };

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                _ = CrashReporterService.ReportExceptionAsync(e.Exception, "Zadanie asynchroniczne w tle (TaskScheduler)", false);
                // Marks the task exception observed once the report is queued, so it is not
                // escalated further.
                e.SetObserved();
            };
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_singleInstanceMutex != null)
            {
                // ReleaseMutex throws when this thread does not own the mutex, as in the
                // second-instance path, so the error is swallowed and the handle is still
                // disposed.
                try { _singleInstanceMutex.ReleaseMutex(); } catch { }
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
            }
            base.OnExit(e);
        }
    }
}
