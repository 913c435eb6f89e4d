/*
 * Checks a remote version manifest, downloads and verifies a Windows installer, then hands
 * installation to a detached cmd script that waits for this process to exit.
 * SprawdzAktualizacjeAsync validates version.json. PobierzIUruchomAktualizacjeAsync re-checks the
 * URL and hash, streams the installer into a per-attempt temp folder, checks its size, content
 * type, MZ header and SHA-256, then writes rollback.json and starts the runner. The runner backs
 * up the install directory, runs the installer silently and starts the new executable, restoring
 * the backup if no startup marker appears within about 30 seconds. The new build must call
 * PotwierdzPoprawnyStart at startup to write that marker; PobierzDostepnyRollback and
 * UruchomRollback reuse rollback.json and the backup for a manual restore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace PrinoNex.Services
{
    public class UpdateService
    {
        /// <summary>
        /// Shared root for the startup marker, the rollback metadata and the "previous" backup
        /// folder, under the user's local application data directory; the batch scripts below embed
        /// these paths verbatim.
        /// </summary>
        private static readonly string RollbackRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Fakturki",
            "UpdateRollback");

        /// <summary>
        /// The update runner deletes this marker before installing and then polls for it, so the
        /// new build writing it via PotwierdzPoprawnyStart is what stops the automatic restore.
        /// </summary>
        private static readonly string StartupMarkerPath = Path.Combine(
            RollbackRoot,
            "startup-ok.marker");

        /// <summary>
        /// Holds the serialized RollbackInfo; a restore is offered only while this file exists.
        /// </summary>
        private static readonly string RollbackMetadataPath = Path.Combine(
            RollbackRoot,
            "rollback.json");

        /// <summary>
        /// The base URL comes from an environment variable when set, otherwise from the built-in
        /// default; "/version.json" is appended either way.
        /// </summary>
        private static string VersionJsonUrl => (Environment.GetEnvironmentVariable("FAKTURKI_UPDATE_URL") ?? "https://updates.example") + "/version.json";
        private static string ReleasesJsonUrl => (Environment.GetEnvironmentVariable("FAKTURKI_UPDATE_URL") ?? "https://updates.example") + "/releases.json";

        /// <summary>
        /// One static client is shared by every instance, so default headers added in the
        /// constructor affect all requests.
        /// </summary>
        private readonly static HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Set only by PobierzIUruchomAktualizacjeAsync: cleared at its start and filled with a
        /// user-facing message on each false return.
        /// </summary>
        public string LastError { get; private set; } = string.Empty;

        public UpdateService()
        {
            // The client is static, so without this check every new UpdateService would append
            // another copy of the same User-Agent token.
            if (!_httpClient.DefaultRequestHeaders.UserAgent.ToString().Contains("Fakturki-App"))
            {
                _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Fakturki-App");
            }
        }

        /// <summary>
        /// Lists change notes for every release after the running version up to and including the
        /// offered one, each prefixed with its version. Example: current "1.0.0", latest "1.2.0",
        /// releases 1.0.0, 1.1.0, 1.2.0, 1.3.0 gives lines "1.1.0: …" then "1.2.0: …". Any failure
        /// in fetching or parsing falls back to the offered release's own notes.
        /// </summary>
        public async Task<string[]> PobierzZmianyOdWersjiAsync(string currentVersion, UpdateInfo latest)
        {
            try
            {
                string json = await _httpClient.GetStringAsync(ReleasesJsonUrl);

                var releases = JsonSerializer.Deserialize<List<ReleaseInfo>>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<ReleaseInfo>();

                var current = ParseVersion(currentVersion);
                var target = ParseVersion(latest.Version);

                // Versions are compared through ParseVersion, so "v1.1" and "1.1.0" are equal and
                // ordering is numeric rather than textual.
                return releases
                    .Where(x => ParseVersion(x.Version) > current && ParseVersion(x.Version) <= target)
                    .OrderBy(x => ParseVersion(x.Version))
                    .SelectMany(x => x.Changes.Select(change => $"{x.Version}: {change}"))
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();
            }
            catch
            {
                // Fallback for network, JSON or parsing failures: only the latest release's notes,
                // without version prefixes.
                return latest.Changes
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToArray();
            }
        }

        /// <summary>
        /// Records a successful start by writing the marker the update runner waits for. If
        /// rollback.json names the version now running, the metadata is deleted so no restore is
        /// offered any more. Every failure is swallowed.
        /// </summary>
        public static void PotwierdzPoprawnyStart()
        {
            try
            {
                Directory.CreateDirectory(RollbackRoot);
                // The content is a round-trip UTC timestamp; the runner only tests that the file
                // exists.
                File.WriteAllText(StartupMarkerPath, DateTime.UtcNow.ToString("O"));

                if (File.Exists(RollbackMetadataPath))
                {
                    RollbackInfo? rollback = JsonSerializer.Deserialize<RollbackInfo>(
                        File.ReadAllText(RollbackMetadataPath));
                    // ToString(3) gives major.minor.build, the same form the updater stores in
                    // RollbackInfo.Version, so the comparison below matches.
                    string currentVersion = Assembly.GetExecutingAssembly()
                        .GetName().Version?.ToString(3) ?? "0.0.0";

                    if (rollback != null &&
                        string.Equals(rollback.Version?.Trim(), currentVersion,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // Start nowej wersji został potwierdzony; kopia nie jest potrzebna do przywracania.
                        File.Delete(RollbackMetadataPath);
                    }
                }
            }
            catch
            {
                // Brak możliwości zapisu markera nie może blokować startu aplikacji.
            }
        }

        /// <summary>
        /// Returns the rollback metadata only when a restore is meaningful: the file exists, its
        /// recorded version differs from the running one, the backup folder exists and it contains
        /// a file named like the recorded executable. Any read or parse error yields null.
        /// </summary>
        public static RollbackInfo? PobierzDostepnyRollback()
        {
            try
            {
                if (!File.Exists(RollbackMetadataPath))
                {
                    return null;
                }

                RollbackInfo? rollback = JsonSerializer.Deserialize<RollbackInfo>(
                    File.ReadAllText(RollbackMetadataPath));
                string currentVersion = Assembly.GetExecutingAssembly()
                    .GetName().Version?.ToString(3) ?? "0.0.0";

                // The recorded version is the one running before the update; matching it means the
                // old build is already running, so there is nothing to restore.
                if (rollback != null &&
                    string.Equals(rollback.Version?.Trim(), currentVersion,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return rollback != null &&
                       Directory.Exists(rollback.BackupDirectory) &&
                       File.Exists(Path.Combine(rollback.BackupDirectory, Path.GetFileName(rollback.AppPath)))
                    ? rollback : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Starts a detached script that restores the backup over the install directory and
        /// relaunches the app. Returns true once the script is launched, not when the restore
        /// succeeds; error is non-empty only on a false return.
        /// </summary>
        public static bool UruchomRollback(out string error)
        {
            error = string.Empty;

            try
            {
                RollbackInfo? rollback = PobierzDostepnyRollback();
                if (rollback == null)
                {
                    error = "Brak poprzedniej wersji do przywrócenia.";
                    return false;
                }

                string? targetDirectory = Path.GetDirectoryName(rollback.AppPath);
                string runnerPath = Path.Combine(Path.GetTempPath(), "FakturkiUpdate", "rollback_runner.cmd");
                Directory.CreateDirectory(Path.GetDirectoryName(runnerPath)!);

                // The script waits 2 seconds, force-kills the app by image name, mirrors the
                // backup into the install directory, and stops on robocopy exit codes 8 and above,
                // which signal copy failure. Only after a successful copy does it delete
                // rollback.json and start the app.
                File.WriteAllText(runnerPath, $"""
@echo off
setlocal
timeout /t 2 /nobreak >nul
taskkill /F /IM "{Path.GetFileName(rollback.AppPath)}" >nul 2>&1
robocopy "{rollback.BackupDirectory}" "{targetDirectory}" /MIR /R:2 /W:1 >nul
if errorlevel 8 exit /b %errorlevel%
if exist "{RollbackMetadataPath}" del /f /q "{RollbackMetadataPath}"
start "" "{rollback.AppPath}"
exit /b 0
""");

                // UseShellExecute launches cmd.exe as an independent process, so the script keeps
                // running after this app is killed by it.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{runnerPath}\"")
                {
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fetches version.json and returns it only if it names a version, an absolute https
        /// download URL and a SHA-256 of exactly 64 hex characters. A non-success status, a
        /// malformed document, any missing field or any exception all return null, so callers
        /// cannot tell "no update" from "check failed".
        /// </summary>
        public async Task<UpdateInfo?> SprawdzAktualizacjeAsync()
        {
            try
            {
                using var response = await _httpClient.GetAsync(VersionJsonUrl);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync();
                var info = JsonSerializer.Deserialize<UpdateInfo>(
                    json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (info == null)
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(info.Version))
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(info.DownloadUrl) ||
                    string.IsNullOrWhiteSpace(info.Sha256))
                {
                    return null;
                }
                if (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var updateUri) ||
                    updateUri.Scheme != Uri.UriSchemeHttps ||
                    !IsSha256(info.Sha256))
                {
                    return null;
                }

                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Progress value sent to the caller; Percentage is meaningful only for Downloading and
        /// stays 0 for the other phases.
        /// </summary>
        public sealed record UpdateProgress(UpdatePhase Phase, int Percentage = 0);

        /// <summary>
        /// Reported by PobierzIUruchomAktualizacjeAsync in declaration order, with Downloading
        /// possibly repeated with growing percentages.
        /// </summary>
        public enum UpdatePhase
        {
            Connecting,
            Downloading,
            Verifying,
            Installing
        }

        /// <summary>
        /// One entry of releases.json, matched case-insensitively; only Version and Changes are
        /// used for the change list.
        /// </summary>
        public sealed class ReleaseInfo
        {
            public string Version { get; set; } = "";
            public string ReleasedAt { get; set; } = "";
            public string[] Changes { get; set; } = Array.Empty<string>();
        }

        /// <summary>
        /// Serialized to rollback.json before the update runner starts; Version is the pre-update
        /// version and AppPath the executable that the scripts kill and relaunch.
        /// </summary>
        public sealed class RollbackInfo
        {
            public string Version { get; set; } = "";
            public string AppPath { get; set; } = "";
            public string BackupDirectory { get; set; } = "";
            public DateTime CreatedAt { get; set; }
        }

        public static bool CzyNowszaWersja(string nowaWersja)
        {
            try
            {
                var currentVersion = ParseVersion(
                    Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0");
                var availableVersion = ParseVersion(nowaWersja);

                return availableVersion > currentVersion;
            }
            catch
            {
                return false;
            }
        }

        private static Version ParseVersion(string version)
        {
            version = version.TrimStart('v', 'V');

            var parts = version.Split('.', StringSplitOptions.RemoveEmptyEntries);

            int major = parts.Length > 0 && int.TryParse(parts[0], out var v1) ? v1 : 0;
            int minor = parts.Length > 1 && int.TryParse(parts[1], out var v2) ? v2 : 0;
            int build = parts.Length > 2 && int.TryParse(parts[2], out var v3) ? v3 : 0;

            return new Version(major, minor, build);
        }

        /// <summary>
        /// Downloads and verifies the installer, records rollback data and launches the update
        /// runner; it returns true as soon as the runner process starts. The runner waits for this
        /// process to exit before installing, so the caller has to shut the app down for the update
        /// to proceed. Every failure returns false with LastError set.
        /// </summary>
        public async Task<bool> PobierzIUruchomAktualizacjeAsync(
            string downloadUrl,
            string expectedSha256,
            IProgress<UpdateProgress>? progress = null)
        {
            LastError = string.Empty;
            try
            {
                // The arguments are validated again here because this method is public and can be
                // called without SprawdzAktualizacjeAsync.
                if (string.IsNullOrWhiteSpace(downloadUrl) ||
                    !IsSha256(expectedSha256) ||
                    !Uri.TryCreate(downloadUrl, UriKind.Absolute, out var updateUri) ||
                    updateUri.Scheme != Uri.UriSchemeHttps)
                {
                    LastError = "Dane publikacji aktualizacji są nieprawidłowe.";
                    return false;
                }

                var tempRoot = Path.Combine(Path.GetTempPath(), "FakturkiUpdate");
                Directory.CreateDirectory(tempRoot);
                TryCleanupOldUpdateAttempts(tempRoot);

                // A UTC timestamp plus a 32-digit GUID keeps concurrent or repeated attempts in
                // separate folders, and each attempt's installer and logs stay together.
                string tempFolder = Path.Combine(tempRoot, $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempFolder);

                var installerPath = Path.Combine(tempFolder, "FakturkiSetup.exe");

                // Links carrying an id= parameter are rewritten to a direct-download form; other
                // URLs pass through unchanged.
                var downloadUrlDrive = PrzygotujLinkGoogleDrive(downloadUrl);

                progress?.Report(new UpdateProgress(UpdatePhase.Connecting));

                // ResponseHeadersRead lets the body be streamed to disk in chunks instead of
                // buffered whole in memory.
                using var response = await _httpClient.GetAsync(
                    downloadUrlDrive,
                    HttpCompletionOption.ResponseHeadersRead);

                if (!response.IsSuccessStatusCode)
                {
                    LastError = $"Serwer aktualizacji zwrócił błąd HTTP {(int)response.StatusCode}.";
                    return false;
                }

                var contentType = response.Content.Headers.ContentType?.MediaType;

                using var input = await response.Content.ReadAsStreamAsync();
                using var output = new FileStream(
                    installerPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None);

                long downloadedBytes = 0;
                var totalBytes = response.Content.Headers.ContentLength;
                var buffer = new byte[1024 * 80];
                progress?.Report(new UpdateProgress(UpdatePhase.Downloading));
                int bytesRead;

                while ((bytesRead = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, bytesRead));
                    downloadedBytes += bytesRead;

                    // Percentages are reported only when the server sent a positive
                    // Content-Length; otherwise only the start and final 100 reports appear.
                    // Example: 40,960 of 81,920 bytes gives 50.
                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        int percentage = (int)Math.Min(100, downloadedBytes * 100 / totalBytes.Value);
                        progress?.Report(new UpdateProgress(UpdatePhase.Downloading, percentage));
                    }
                }

                await output.FlushAsync();
                progress?.Report(new UpdateProgress(UpdatePhase.Downloading, 100));

                // The stream was opened with FileShare.None, so it must be closed here before
                // CzyPlikExe and the hash step reopen the file; disposal at scope end would be too
                // late.
                output.Close();
                progress?.Report(new UpdateProgress(UpdatePhase.Verifying));

                if (!File.Exists(installerPath))
                {
                    LastError = "Pobrany instalator nie został zapisany na dysku.";
                    return false;
                }
                var fileInfo = new FileInfo(installerPath);

                if (fileInfo.Length == 0)
                {
                    LastError = "Serwer zwrócił pusty plik instalatora.";
                    return false;
                }

                // An HTML content type is rejected even if the body happened to pass the later
                // checks; empty or HTML downloads fail before the cheaper MZ check and the full
                // hash.
                if (contentType != null && contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(installerPath);
                    LastError = "Serwer zwrócił stronę internetową zamiast instalatora.";
                    return false;
                }

                if (!CzyPlikExe(installerPath))
                {
                    File.Delete(installerPath);
                    LastError = "Pobrany plik nie jest prawidłowym instalatorem Windows.";
                    return false;
                }

                // The whole installer is read into memory to hash it. FixedTimeEquals also returns
                // false when lengths differ; the 64-hex-character check guarantees the expected
                // value decodes to 32 bytes.
                var actualHash = SHA256.HashData(await File.ReadAllBytesAsync(installerPath));
                if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expectedSha256), actualHash))
                {
                    File.Delete(installerPath);
                    LastError = "Plik został pobrany, ale nie przeszedł kontroli integralności (SHA-256). " +
                        "Dane publikacji muszą zostać zaktualizowane przez administratora.";
                    return false;
                }

                progress?.Report(new UpdateProgress(UpdatePhase.Installing));

                // Pauses 8 seconds after reporting the Installing phase, before any rollback data
                // is written or the runner started.
                await Task.Delay(8000);

                var installLogPath = Path.Combine(tempFolder, "install.log");

                // ProcessPath is the running executable; when it is unavailable or missing a fixed
                // location under local application data is used instead, and that folder must
                // exist or the method fails below.
                var targetAppPath = Environment.ProcessPath ?? "";

                if (string.IsNullOrWhiteSpace(targetAppPath) || !File.Exists(targetAppPath))
                {
                    targetAppPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Programs",
                        "Fakturki",
                        "Fakturki_Nowe.exe");
                }

                var targetDirectory = Path.GetDirectoryName(targetAppPath);

                if (string.IsNullOrWhiteSpace(targetDirectory) ||
                    !Directory.Exists(targetDirectory))
                {
                    LastError = "Nie można ustalić katalogu, w którym jest zainstalowana aplikacja.";
                    return false;
                }

                string currentVersion = Assembly.GetExecutingAssembly()
                    .GetName().Version?.ToString(3) ?? "0.0.0";
                string backupDirectory = Path.Combine(RollbackRoot, "previous");
                Directory.CreateDirectory(RollbackRoot);
                var rollbackInfo = new RollbackInfo
                {
                    Version = currentVersion,
                    AppPath = targetAppPath,
                    BackupDirectory = backupDirectory,
                    CreatedAt = DateTime.Now
                };
                // Written before the runner starts so that the version recorded is the one being
                // replaced; PobierzDostepnyRollback and the post-update startup check depend on
                // it.
                await File.WriteAllTextAsync(
                    RollbackMetadataPath,
                    JsonSerializer.Serialize(rollbackInfo, new JsonSerializerOptions { WriteIndented = true }));

                var runnerScriptPath = Path.Combine(tempFolder, "update_runner.cmd");
                var runnerLogPath = Path.Combine(tempFolder, "update-runner.log");
                // The runner polls for this PID, so the install starts only after this process has
                // exited.
                int currentProcessId = Environment.ProcessId;

                // Script flow: poll tasklist about once a second (ping -n 2) until the PID is
                // gone; findstr requires spaces around the PID so 123 does not match 1234. Then
                // mirror the install directory into a fresh backup, delete the startup marker, run
                // the installer silently into the same directory and start the new executable. If
                // the marker does not reappear within 30 one-second checks, kill the app, mirror
                // the backup back, delete rollback.json and restart. Installer or backup failures
                // exit early and write to the runner log.
                var runnerScript = $@"@echo off
setlocal
set ""RUNNER_LOG={runnerLogPath}""
echo Start aktualizacji %date% %time% > ""%RUNNER_LOG%""
:wait_for_app
tasklist /FI ""PID eq {currentProcessId}"" /NH | findstr /R /C:""[ ]{currentProcessId}[ ]"" >nul
if not errorlevel 1 (
  echo Oczekiwanie na zamkniecie aplikacji... >> ""%RUNNER_LOG%""
  ping 127.0.0.1 -n 2 >nul
  goto wait_for_app
)
echo Aplikacja zamknieta. Tworzenie kopii. >> ""%RUNNER_LOG%""
if exist ""{backupDirectory}"" rmdir /s /q ""{backupDirectory}""
mkdir ""{backupDirectory}""
robocopy ""{targetDirectory}"" ""{backupDirectory}"" /MIR /R:2 /W:1 >nul
if errorlevel 8 (echo Blad kopii: %errorlevel% >> ""%RUNNER_LOG%"" & exit /b %errorlevel%)
if exist ""{StartupMarkerPath}"" del /f /q ""{StartupMarkerPath}""
echo Uruchamianie instalatora. >> ""%RUNNER_LOG%""
""{installerPath}"" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL /CLOSEAPPLICATIONS /SP- /DIR=""{targetDirectory}"" /LOG=""{installLogPath}""
set ""INSTALL_EXIT=%errorlevel%""
echo Kod instalatora: %INSTALL_EXIT% >> ""%RUNNER_LOG%""
if not ""%INSTALL_EXIT%""==""0"" exit /b %INSTALL_EXIT%
if not exist ""{targetAppPath}"" exit /b 2
echo Uruchamianie nowej wersji. >> ""%RUNNER_LOG%""
start """" ""{targetAppPath}""
for /L %%i in (1,1,30) do (
  if exist ""{StartupMarkerPath}"" (echo Start potwierdzony. >> ""%RUNNER_LOG%"" & exit /b 0)
  ping 127.0.0.1 -n 2 >nul
)
echo Brak potwierdzenia startu. Przywracanie kopii. >> ""%RUNNER_LOG%""
taskkill /F /IM ""{Path.GetFileName(targetAppPath)}"" >nul 2>&1
robocopy ""{backupDirectory}"" ""{targetDirectory}"" /MIR /R:2 /W:1 >nul
if exist ""{RollbackMetadataPath}"" del /f /q ""{RollbackMetadataPath}""
start """" ""{targetAppPath}""
exit /b 0
";

                await File.WriteAllTextAsync(runnerScriptPath, runnerScript);

                var startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{runnerScriptPath}\"",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                };

                // Only the launch is checked here; the installer's outcome is visible only in the
                // runner log and install.log in the attempt folder.
                var process = Process.Start(startInfo);
                if (process == null)
                {
                    LastError = "Windows nie uruchomił procesu aktualizacji.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Some exceptions carry an empty message, so a generic text keeps LastError
                // non-empty on failure.
                LastError = string.IsNullOrWhiteSpace(ex.Message)
                    ? "Wystąpił nieznany błąd aktualizacji."
                    : ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Best-effort cleanup: deletes attempt folders last written more than 7 days ago and
        /// removes an installer file left directly in the update root. Each deletion fails
        /// independently and nothing is rethrown, so cleanup never stops an update.
        /// </summary>
        private static void TryCleanupOldUpdateAttempts(string updateRoot)
        {
            try
            {
                foreach (var directory in Directory.EnumerateDirectories(updateRoot))
                {
                    try
                    {
                        var info = new DirectoryInfo(directory);

                        if (info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7))
                        {
                            info.Delete(true);
                        }
                    }
                    catch
                    {
                        // Nie przerywamy aktualizacji, jeżeli stary katalog jest zablokowany.
                    }
                }

                var oldInstaller = Path.Combine(updateRoot, "FakturkiSetup.exe");

                try
                {
                    if (File.Exists(oldInstaller))
                    {
                        File.Delete(oldInstaller);
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds a Google Drive direct-download URL from the value after the first "id="
        /// occurrence, matched case-insensitively and cut at the next '&amp;'. Example:
        /// "...?id=abc&amp;usp=x" yields id "abc". With no "id=" or an empty id the original URL is
        /// returned.
        /// </summary>
        private static string PrzygotujLinkGoogleDrive(string url)
        {
            try
            {
                var idIndex = url.IndexOf("id=", StringComparison.OrdinalIgnoreCase);

                if (idIndex < 0)
                {
                    return url;
                }

                var fileId = url.Substring(idIndex + 3);

                var ampIndex = fileId.IndexOf('&');

                if (ampIndex >= 0)
                {
                    fileId = fileId.Substring(0, ampIndex);
                }

                if (string.IsNullOrWhiteSpace(fileId))
                {
                    return url;
                }

                return
                    $"https://drive.usercontent.google.com/download?id={fileId}&export=download&confirm=t";
            }
            catch
            {
                return url;
            }
        }
        /// <summary>
        /// Checks only the first two bytes for the "MZ" signature that Windows executables start
        /// with; short, unreadable or missing files count as not executable.
        /// </summary>
        private static bool CzyPlikExe(string path)
        {
            try
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                if (stream.Length < 2)
                {
                    return false;
                }

                int first = stream.ReadByte();
                int second = stream.ReadByte();

                return first == 'M' && second == 'Z';
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case, which Convert.FromHexString later turns
        /// into 32 bytes.
        /// </summary>
        private static bool IsSha256(string value) =>
            value.Length == 64 && value.All(Uri.IsHexDigit);

        /// <summary>
        /// The version.json document, read case-insensitively; SprawdzAktualizacjeAsync requires
        /// Version, DownloadUrl and Sha256 to be filled.
        /// </summary>
        public class UpdateInfo
        {
            public string Version { get; set; } = "";
            public string DownloadUrl { get; set; } = "";
            public string Sha256 { get; set; } = "";
            public string ReleasedAt { get; set; } = "";
            public string[] Changes { get; set; } = Array.Empty<string>();
        }
    }
}
