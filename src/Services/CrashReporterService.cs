/*
 * Writes crash and error records to a log file under the local application data folder and may
 * post a shorter copy to a crash-report endpoint. Every text field passes through Sanitize, which
 * masks personal data and secrets. Both public report methods append to the log first, then send
 * only if the caller passes userApproved or the settings enable automatic reports. Sending needs
 * an activation token for the active company's NIP. Without a token, or on any failure, the send
 * returns null instead of throwing, and most file errors are swallowed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PrinoNex.Services
{
    public static partial class CrashReporterService
    {
        public static string LocalLogPath => LogFilePath;
        public static bool LocalLogExists => File.Exists(LogFilePath);

        public static void DeleteLocalLog()
        {
            if (File.Exists(LogFilePath)) File.Delete(LogFilePath);
        }

        public static void ApplyLocalRetention()
        {
            // Rotation errors are ignored, so a locked or unreadable log stays in place until a
            // later call rotates it.
            try { RotateLocalLog(); } catch { }
        }

        public static bool IsAutomaticReportingEnabled()
        {
            // Any failure loading settings counts as opt-out, so automatic sending stays off.
            try { return Models.AppSettings.Load().SendAnonymousCrashReports; } catch { return false; }
        }

        /// <summary>
        /// Each entry is a block that opens with an 80-character '=' rule. For an inner exception,
        /// only the first level's type and message are written, not its stack trace.
        /// </summary>
        public static void LogException(Exception ex, string? context = null)
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                // Rotation runs before the append, so an oversized or stale log is deleted and
                // this entry starts a new file.
                RotateLocalLog();
                var sb = new StringBuilder();
                sb.AppendLine(new string('=', 80));
                sb.AppendLine($"DATA I GODZINA: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"WERSJA APLIKACJI: {GetAppVersion()}");
                sb.AppendLine($"SYSTEM OPERACYJNY: {Sanitize(Environment.OSVersion.ToString(), 8000)}");
                if (!string.IsNullOrWhiteSpace(context)) sb.AppendLine($"KONTEKST: {Sanitize(context, 8000)}");
                sb.AppendLine($"TYP BŁĘDU: {ex.GetType().FullName}");
                sb.AppendLine($"KOMUNIKAT: {Sanitize(ex.Message, 8000)}");
                sb.AppendLine("ŚLAD STOSU:");
                sb.AppendLine(Sanitize(ex.StackTrace, 8000));
                if (ex.InnerException != null) sb.AppendLine($"INNER: {ex.InnerException.GetType().FullName}: {Sanitize(ex.InnerException.Message, 8000)}");
                File.AppendAllText(LogFilePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// The log is always written, whatever the consent. The result is null when sending is not
        /// allowed, when the send fails, or when the server returns no reportId.
        /// </summary>
        public static Task<string?> ReportExceptionAsync(Exception ex, string? context = null, bool userApproved = false)
        {
            LogException(ex, context);
            if (!userApproved && !IsAutomaticReportingEnabled()) return Task.FromResult<string?>(null);
            // The raw message and stack go to SendAsync, which applies its own shorter per-field
            // limits.
            return SendAsync(ex.GetType().FullName ?? ex.GetType().Name, ex.Message, context, ex.StackTrace);
        }

        public static Task<string?> ReportErrorAsync(string title, string message, string? context = null, string? stackTrace = null, bool userApproved = false)
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                RotateLocalLog();
                // Uses a one-line header format, unlike LogException's block. A null context or
                // stack trace becomes an empty string through Sanitize.
                File.AppendAllText(LogFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{Sanitize(title, 8000)}] Context: {Sanitize(context, 8000)} | Message: {Sanitize(message, 8000)}\n{Sanitize(stackTrace, 8000)}\n\n", Encoding.UTF8);
            }
            catch { }
            if (!userApproved && !IsAutomaticReportingEnabled()) return Task.FromResult<string?>(null);
            return SendAsync(title, message, context, stackTrace);
        }

        private static async Task<string?> SendAsync(string errorType, string message, string? context, string? stackTrace)
        {
            try
            {
                // With no active company, an empty NIP is passed to the token lookup. A blank
                // token cancels the send.
                var nip = Models.CompanyManager.ActiveCompany?.Nip ?? string.Empty;
                var token = new LicenseService().GetActivationTokenForNip(nip);
                if (string.IsNullOrWhiteSpace(token)) return null;
                var body = new
                {
                    installationId = GetInstallationId(),
                    appVersion = GetAppVersion(),
                    operatingSystem = Sanitize(Environment.OSVersion.ToString(), 200),
                    context = Sanitize(context, 200),
                    errorType = Sanitize(errorType, 200),
                    message = Sanitize(message, 1000),
                    stackTrace = Sanitize(stackTrace, 6000)
                };
                // An environment variable can override the base address, and "/crash-report" is
                // appended to it.
                using var request = new HttpRequestMessage(HttpMethod.Post, (Environment.GetEnvironmentVariable("FAKTURKI_CRASH_URL") ?? "https://crash-reports.example") + "/crash-report");
                request.Content = JsonContent.Create(body);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The shared client times out after 8 seconds. The resulting exception is caught
                // below and turns into null.
                using var response = await Http.SendAsync(request);
                if (!response.IsSuccessStatusCode) return null;
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // A JSON null yields null. A non-string reportId makes GetString throw, which also
                // ends in null.
                return json.RootElement.TryGetProperty("reportId", out var id) ? id.GetString() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Order matters: JWTs are replaced before the generic 48-character rule so they get their
        /// own label, and a "Bearer" prefix is caught first by the secret rule. For example, "NIP:
        /// 1234567890" becomes "NIP: [NIP]". Blank input returns an empty string. Truncation
        /// appends a suffix after maximumLength characters, so a 250-character result with a limit
        /// of 200 comes back longer than 200.
        /// </summary>
        public static string Sanitize(string? value, int maximumLength = 8000)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var result = WindowsUserPathRegex().Replace(value, @"C:\Users\%USER%\");
            result = EmailRegex().Replace(result, "[EMAIL]");
            result = IbanRegex().Replace(result, "[IBAN]");
            result = PeselRegex().Replace(result, "[PESEL]");
            result = NipLabelRegex().Replace(result, "$1[NIP]");
            result = SecretRegex().Replace(result, "$1 [UKRYTO]");
            result = JwtRegex().Replace(result, "[TOKEN_JWT_UKRYTY]");
            result = OpaqueSecretRegex().Replace(result, "[DŁUGI_SEKRET_UKRYTY]");
            result = XmlDocumentRegex().Replace(result, "[DANE_XML_USUNIĘTE]");
            return result.Length <= maximumLength ? result : result[..maximumLength] + "… [skrócono]";
        }

        private static string GetInstallationId()
        {
            try
            {
                Directory.CreateDirectory(AppDataFolder);
                // A missing or unparsable file is replaced by a new GUID. The GUID is saved so
                // later reports reuse it, and "unknown" is used if file access fails.
                if (File.Exists(InstallationIdPath) && Guid.TryParse(File.ReadAllText(InstallationIdPath).Trim(), out var existing)) return existing.ToString("D");
                var created = Guid.NewGuid().ToString("D");
                File.WriteAllText(InstallationIdPath, created, Encoding.ASCII);
                return created;
            }
            catch { return "unknown"; }
        }

        private static void RotateLocalLog()
        {
            if (!File.Exists(LogFilePath)) return;
            var info = new FileInfo(LogFilePath);
            // The whole file is deleted, with no copy kept, once it is over 2 MiB (2,097,152
            // bytes) or was last written more than 30 days ago.
            if (info.Length > 2 * 1024 * 1024 || info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30)) File.Delete(LogFilePath);
        }

        private static string GetAppVersion() => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>
        /// A single static client is reused by every send.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
        private static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fakturki");
        private static readonly string LogFilePath = Path.Combine(AppDataFolder, "crash.log");
        private static readonly string InstallationIdPath = Path.Combine(AppDataFolder, "installation-id.txt");

        [GeneratedRegex(@"(?i)[A-Z]:\\Users\\[^\\\r\n]+\\")]
        private static partial Regex WindowsUserPathRegex();
        [GeneratedRegex(@"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b")]
        private static partial Regex EmailRegex();
        /// <summary>
        /// Matches "PL" followed by 26 digits, which may be separated by spaces or hyphens.
        /// </summary>
        [GeneratedRegex(@"(?i)\bPL\s*\d(?:[\s-]*\d){25}\b")]
        private static partial Regex IbanRegex();
        /// <summary>
        /// Matches any 11-digit run that has no digits on either side. Because IbanRegex runs
        /// earlier, digits inside an account number are already masked.
        /// </summary>
        [GeneratedRegex(@"(?<!\d)\d{11}(?!\d)")]
        private static partial Regex PeselRegex();
        [GeneratedRegex(@"(?i)(\bNIP\s*[:=]?\s*)\d{10}\b")]
        private static partial Regex NipLabelRegex();
        [GeneratedRegex(@"(?i)(authorization\s*:\s*bearer|bearer|token|secret|api[_-]?key|password|hasło)\s*[:=]?\s*[^\s,;]+")]
        private static partial Regex SecretRegex();
        [GeneratedRegex(@"(?<![A-Za-z0-9_-])eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}(?![A-Za-z0-9_-])")]
        private static partial Regex JwtRegex();
        /// <summary>
        /// Matches runs of 48 or more base64 or URL-safe characters that are not part of a longer
        /// run.
        /// </summary>
        [GeneratedRegex(@"(?<![A-Za-z0-9_+/=-])[A-Za-z0-9_+/=-]{48,}(?![A-Za-z0-9_+/=-])")]
        private static partial Regex OpaqueSecretRegex();
        /// <summary>
        /// The lazy, singleline match removes everything from a listed opening element up to the
        /// nearest closing tag of any listed name.
        /// </summary>
        [GeneratedRegex(@"(?is)<(?:Faktura|JPK|Invoice|Podmiot1|Podmiot2)\b.*?</(?:Faktura|JPK|Invoice|Podmiot1|Podmiot2)>")]
        private static partial Regex XmlDocumentRegex();
    }
}
