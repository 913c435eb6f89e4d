/*
 * Keeps one licence record per company NIP as a JSON file under the user's local application data
 * folder, with the activation token encrypted for the current Windows user. Activation posts a key
 * and a normalized NIP to the licence backend, maps the returned licence into a LicenseInfo and
 * saves it. Online validation sends the stored token as a Bearer header and rewrites the record
 * when the server confirms it. LoadLicense always picks the file by the active company's NIP, so a
 * licence saved for another NIP is not seen until that company is active. Offline checks accept a
 * record only if it was validated within the last seven days.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PrinoNex.Models;

namespace PrinoNex.Services
{
    public sealed class LicenseService
    {
        /// <summary>
        /// The environment variable overrides the built-in address and is read on every access, so
        /// a change takes effect on the next request.
        /// </summary>
        public static string BackendUrl => Environment.GetEnvironmentVariable("FAKTURKI_LICENSE_URL") ?? "https://license-backend.example";
        
        /// <summary>
        /// Longest time since LastValidatedAt that IsLicenseActivated still accepts the saved
        /// record without a new online check.
        /// </summary>
        private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);

        /// <summary>
        /// One client is shared by all requests; a request longer than 20 seconds throws, and the
        /// callers' catch blocks handle that like any connection failure.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        private static readonly string LicenseFolder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Fakturki");

        private sealed class ActivationResponse
        {
            public string Token { get; set; }
            public LicenseDto License { get; set; }
        }

        private sealed class ValidationResponse
        {
            public bool Valid { get; set; }
            public LicenseDto License { get; set; }
        }

        /// <summary>
        /// Licence as the backend sends it; FromResponse maps it into the stored LicenseInfo.
        /// </summary>
        private sealed class LicenseDto
        {
            public string Id { get; set; }
            public string Nip { get; set; }
            public string ClientName { get; set; }
            public string Email { get; set; }
            public string Type { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public string Status { get; set; }
            public List<string> Features { get; set; }
        }

        /// <summary>
        /// A null nip means the active company's NIP. Anything that does not normalize to exactly
        /// 10 digits goes to a shared "unknown" file, while "123-456-78-90" maps to
        /// license-1234567890.json.
        /// </summary>
        private static string LicenseFileForNip(string nip)
        {
            string normalized = NormalizeNip(nip ?? CompanyManager.ActiveCompany.Nip);
            string fileName = normalized.Length == 10 ? normalized : "unknown";
            return Path.Combine(LicenseFolder, $"license-{fileName}.json");
        }

        public LicenseInfo LoadLicense()
        {
            try
            {
                // Any read or parse error falls to the catch and yields null.
                string file = LicenseFileForNip(null);
                if (!File.Exists(file)) return null;

                LicenseInfo license =
                    JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(file));

                // Decrypt returns "" when it fails, so an unreadable token gives a record with an
                // empty ActivationToken rather than a null record.
                if (license != null)
                    license.ActivationToken = Decrypt(license.EncryptedActivationToken);

                return license;
            }
            catch
            {
                return null;
            }
        }

        public void SaveLicense(LicenseInfo license)
        {
            // Creates the folder on first save; an existing file for the same NIP is overwritten.
            Directory.CreateDirectory(LicenseFolder);

            // The token is encrypted before serializing, so the JSON carries the protected form; a
            // blank token is stored as "".
            license.EncryptedActivationToken =
                Encrypt(license.ActivationToken);

            string file = LicenseFileForNip(license.Nip);
            File.WriteAllText(file,
                JsonSerializer.Serialize(license, new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
        }

        public bool IsLicenseActivated()
        {
            LicenseInfo l = LoadLicense();
            // Every condition must hold: activated, token present, lifetime or a future expiry,
            // and validated within the grace period. A lifetime licence last validated eight days
            // ago returns false.
            if (l != null && l.IsActivated && !string.IsNullOrWhiteSpace(l.ActivationToken) &&
                (l.IsLifetime || (l.ExpiresAt.HasValue && l.ExpiresAt.Value > DateTime.Now)) &&
                l.LastValidatedAt >= DateTime.Now.Subtract(OfflineGracePeriod))
            {
                return true;
            }
            return false;
        }

        public async Task<(bool success, string message)> ActivateLicenseAsync(string licenseKey, string nip)
        {
            // Non-digits are stripped first, so a formatted NIP still passes the 10-digit check.
            string normalizedNip = NormalizeNip(nip);
            if (normalizedNip.Length != 10)
                return (false, "Profil firmy musi mieć prawidłowy, 10-cyfrowy NIP.");

            try
            {
                using HttpResponseMessage response =
                    await Http.PostAsJsonAsync(
                        $"{BackendUrl}/api/licenses/activate",
                        new { licenseKey, nip = normalizedNip });

                // The body is parsed before the status is checked, so an error reply that is not
                // JSON throws and ends in the catch.
                ActivationResponse result =
                    await response.Content.ReadFromJsonAsync<ActivationResponse>();

                // Only 403 gets the specific message about a wrong, expired or reassigned code;
                // every other failure gets the general one.
                if (!response.IsSuccessStatusCode || result?.License == null || string.IsNullOrWhiteSpace(result.Token))
                    return (false, response.StatusCode == HttpStatusCode.Forbidden
                        ? "Kod nie istnieje, wygasł albo jest przypisany do innego NIP-u."
                        : "Nie udało się aktywować licencji przez serwer.");

                LicenseInfo license = FromResponse(result.License, result.Token);
                SaveLicense(license);

                return (true, license.IsLifetime
                    ? $"Licencja Lifetime została aktywowana dla NIP {license.Nip}."
                    : $"Licencja została aktywowana do {license.ExpiresAt:dd.MM.yyyy} dla NIP {license.Nip}.");
            }
            catch (Exception ex)
            {
                return (false, "Nie udało się połączyć z serwerem licencji: " + ex.Message);
            }
        }

        /// <summary>
        /// Weryfikuje online licencję dla podanego NIP i zwraca wynik (true = ważna).
        /// </summary>
        public async Task<bool> ValidateOnlineAsync(string nip)
        {
            LicenseInfo current = LoadLicense();

            // The stored Nip is already digits-only from FromResponse, so only the argument needs
            // normalizing.
            if (current == null ||
                string.IsNullOrWhiteSpace(current.ActivationToken) ||
                current.Nip != NormalizeNip(nip))
            {
                return false;
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{BackendUrl}/api/licenses/validate");

                request.Content = JsonContent.Create(new { nip = current.Nip });
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", current.ActivationToken);

                using HttpResponseMessage response = await Http.SendAsync(request);

                // On 5xx the result falls back to the offline check, so during a backend outage
                // the licence stays valid until the grace period runs out. 4xx replies go on to
                // parsing.
                if ((int)response.StatusCode >= 500)
                    return IsLicenseActivated() && current.Nip == NormalizeNip(nip);

                ValidationResponse result =
                    await response.Content.ReadFromJsonAsync<ValidationResponse>();

                if (!response.IsSuccessStatusCode || result?.Valid != true || result.License == null)
                    return false;

                // The validation reply has no token, so the existing one is kept. Saving resets
                // LastValidatedAt to now and restarts the seven-day window.
                LicenseInfo license = FromResponse(result.License, current.ActivationToken);
                SaveLicense(license);
                return true;
            }
            catch
            {
                // Timeouts, network errors and unparseable bodies fall back to the same offline
                // check as server errors.
                return IsLicenseActivated() && current.Nip == NormalizeNip(nip);
            }
        }

        public string GetActivationTokenForNip(string nip)
        {
            LicenseInfo license = LoadLicense();
            // Returns the token only when the stored licence belongs to the given NIP and also
            // passes the offline checks.
            if (license == null || license.Nip != NormalizeNip(nip) || !IsLicenseActivated())
                return null;
            return license.ActivationToken;
        }

        /// <summary>
        /// Deletes only the active company's file, and any file-system error is ignored.
        /// </summary>
        public void RemoveLicense()
        {
            try
            {
                string file = LicenseFileForNip(null);
                if (File.Exists(file))
                    File.Delete(file);
            }
            catch
            {
            }
        }

        public string GetLicenseFilePath()
        {
            return LicenseFileForNip(null);
        }

        private static string NormalizeNip(string value)
        {
            // Keeps digits only, and null becomes empty, so "PL 123-456" gives "123456".
            return new string((value ?? "").Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Both "lifetime" and "developer" count as lifetime, and only Status "active" marks the
        /// licence activated. ExpiresAt is converted to local time so it compares with
        /// DateTime.Now. Features drop blank entries and case-insensitive duplicates, and null
        /// becomes an empty list.
        /// </summary>
        private static LicenseInfo FromResponse(LicenseDto dto, string token)
        {
            return new LicenseInfo
            {
                LicenseId = dto.Id ?? "",
                Nip = NormalizeNip(dto.Nip ?? ""),
                ClientName = dto.ClientName ?? "",
                Email = dto.Email ?? "",
                IsLifetime = dto.Type == "lifetime" || dto.Type == "developer",
                IsDeveloper = dto.Type == "developer",
                ExpiresAt = dto.ExpiresAt?.ToLocalTime(),
                IsActivated = dto.Status == "active",
                LastValidatedAt = DateTime.Now,
                ActivationToken = token,
                Features = dto.Features?
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>()
            };
        }

        /// <summary>
        /// Uses DPAPI with CurrentUser scope and no extra entropy, so only the same Windows user
        /// can decrypt it. The bytes are Base64-encoded to fit in JSON.
        /// </summary>
        private static string Encrypt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            byte[] encrypted =
                ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(value),
                    null,
                    DataProtectionScope.CurrentUser);

            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// A failure from bad Base64 or data protected by another user returns "", which
        /// IsLicenseActivated then treats as not activated.
        /// </summary>
        private static string Decrypt(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                    return "";

                byte[] bytes =
                    ProtectedData.Unprotect(
                        Convert.FromBase64String(value),
                        null,
                        DataProtectionScope.CurrentUser);

                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return "";
            }
        }
    }
}
