/*
 * Holds one company's application settings and stores them as indented JSON at the active
 * company's settings path. The settings cover company and test identity, invoice numbering, cost
 * and package lists, email accounts, KSeF tokens and reminder dates. Load deserializes the file,
 * decrypts secrets with Windows DPAPI for the current user, migrates older single-token and flat
 * email data, and normalizes lists and patterns; if the file is absent it writes defaults. Save
 * normalizes again, folds the flat Email* fields into EmailAccounts, encrypts each plaintext
 * secret into its Encrypted* counterpart and writes the file, while the plaintext properties carry
 * JsonIgnore. The flat Email* properties mirror one EmailAccounts entry, so provider switches
 * should go through StoreCurrentEmailAccount and then SelectEmailAccount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrinoNex.Services;

namespace PrinoNex.Models;

public class AppSettings
{
    public const string DefaultLicenseRegistryUrl = "https://drive.google.com/file/d/LICENSE_REGISTRY_FILE_ID/view?usp=drive_link";

    /// <summary>
    /// Defaults to a subfolder of the user's Documents folder; Save creates the folder if it is
    /// missing and ignores any error doing so.
    /// </summary>
    public string SavePath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FakturyPDF");

    // Firma
    public string CompanyName { get; set; } = string.Empty;
    public string CompanyNip { get; set; } = string.Empty;
    public string CompanyAddress { get; set; } = string.Empty;
    public string CompanyBankName { get; set; } = string.Empty;
    public string CompanyBankAccount { get; set; } = string.Empty;

    public string DefaultIssuePlace { get; set; } = string.Empty;

    public bool UseAutomaticInvoiceNumbering { get; set; } = true;
    /// <summary>
    /// Save and Load pass this through NormalizeInvoiceNumberPattern, so a stored pattern always
    /// contains the {NR} placeholder.
    /// </summary>
    public string InvoiceNumberPattern { get; set; } = "FV/{NR}/{MM}/{YYYY}";
    public string DefaultInvoiceNotes { get; set; } = string.Empty;
    public List<string> DepositPackageTypes { get; set; } = CreateDefaultDepositPackageTypes();
    public List<string> CostCategories { get; set; } = CreateDefaultCostCategories();
    /// <summary>
    /// Keys are normalized KSeF environment names ("Test", "Demo", "Production"); values are the
    /// yyyy-MM-dd date on which the overdue reminder was last shown there.
    /// </summary>
    public Dictionary<string, string> OverdueReminderDates { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string KodUrzeduSkarbowego { get; set; } = string.Empty;

    // --- Dane właściciela JPK_V7 ---
    public bool IsOsobaFizyczna { get; set; } = true;
    public string OwnerFirstName { get; set; } = string.Empty;
    public string OwnerLastName { get; set; } = string.Empty;
    public string OwnerBirthDate { get; set; } = string.Empty;
    public string JpkEmail { get; set; } = string.Empty;

    // Email
    public string EmailProvider { get; set; } = "WP";
    public string EmailSenderName { get; set; } = string.Empty;
    public string EmailFromAddress { get; set; } = string.Empty;
    public string EmailLogin { get; set; } = string.Empty;

    /// <summary>
    /// Plaintext is kept only in memory; Save copies it into the current EmailAccounts entry and
    /// persists it there in encrypted form.
    /// </summary>
    [JsonIgnore]
    public string EmailPassword { get; set; } = string.Empty;

    /// <summary>
    /// Like EmailPassword, this reaches disk only encrypted, inside the matching EmailAccounts
    /// entry.
    /// </summary>
    [JsonIgnore]
    public string GoogleRefreshToken { get; set; } = string.Empty;

    /// <summary>
    /// Persisted through the EmailAccounts entry (unencrypted there), not as a top-level JSON
    /// property.
    /// </summary>
    [JsonIgnore]
    public string GoogleAccountEmail { get; set; } = string.Empty;

    public string EmailSmtpHost { get; set; } = "smtp.wp.pl";
    public int EmailSmtpPort { get; set; } = 465;
    public string EmailSecurity { get; set; } = "SslOnConnect";
    public string EmailSubjectTemplate { get; set; } = "Faktura {NUMER} od {FIRMA}";
    public string EmailBodyTemplate { get; set; } = "Dzień dobry,\n\nw załączeniu przesyłamy fakturę {NUMER}.\n\nPozdrawiamy,\n{FIRMA}";
    public string PaymentReminderSubjectTemplate { get; set; } = "Przypomnienie o płatności – faktura {NUMER}";
    public string PaymentReminderBodyTemplate { get; set; } = "Dzień dobry,\n\nprzypominamy o płatności za fakturę {NUMER} na kwotę {KWOTA} zł.\nTermin płatności: {TERMIN}.\n\nJeżeli płatność została już wykonana, prosimy zignorować tę wiadomość.\n\nPozdrawiamy,\n{FIRMA}";
    /// <summary>
    /// Keyed by normalized provider name ("WP", "Gmail", "O2", "Interia", "Custom"),
    /// case-insensitively.
    /// </summary>
    public Dictionary<string, EmailAccountSettings> EmailAccounts { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read by Load only so a password stored here by older data can be migrated; Save always
    /// writes it back empty.
    /// </summary>
    public string EncryptedEmailPassword { get; set; } = string.Empty;

    // Firma testowa / sandbox
    public string TestCompanyName { get; set; } = string.Empty;
    public string TestCompanyNip { get; set; } = string.Empty;
    public string TestCompanyAddress { get; set; } = string.Empty;
    public string TestCompanyBankName { get; set; } = string.Empty;
    public string TestCompanyBankAccount { get; set; } = string.Empty;
    public string TestDefaultIssuePlace { get; set; } = string.Empty;

    // Aktualnie aktywny (wybrany) token — zachowuje kompatybilność z dotychczasowym kodem.
    // Źródłem prawdy dla trzech poniższych kontenerów są właściwości Test/Demo/ProductionKsefToken.
    [JsonIgnore]
    public string KsefToken { get; set; } = string.Empty;
    /// <summary>
    /// Encrypted copy of the token for the selected environment, rewritten on every Save from the
    /// per-environment token.
    /// </summary>
    public string EncryptedKsefToken { get; set; } = string.Empty;

    // Osobne tokeny dla każdego środowiska KSeF.
    [JsonIgnore]
    public string TestKsefToken { get; set; } = string.Empty;

    [JsonIgnore]
    public string DemoKsefToken { get; set; } = string.Empty;

    [JsonIgnore]
    public string ProductionKsefToken { get; set; } = string.Empty;

    /// <summary>
    /// Each is empty when the matching plaintext token is blank, because Save uses
    /// EncryptTokenOrEmpty.
    /// </summary>
    public string EncryptedTestKsefToken { get; set; } = string.Empty;
    public string EncryptedDemoKsefToken { get; set; } = string.Empty;
    public string EncryptedProductionKsefToken { get; set; } = string.Empty;

    // Test = TEST KSeF, Demo = DEMO KSeF, Production = PRODUKCJA
    public string KsefEnvironment { get; set; } = string.Empty;
    /// <summary>
    /// Load restores the default when the stored value is blank.
    /// </summary>
    public string LicenseRegistryUrl { get; set; } = DefaultLicenseRegistryUrl;

    public bool SendAnonymousCrashReports { get; set; }

    /// <summary>
    /// Only consulted as the fallback when KsefEnvironment is unrecognized; Save recomputes it from
    /// KsefEnvironment.
    /// </summary>
    public bool IsProductionKsef { get; set; }

    /// <summary>
    /// True only when the provider normalizes to Gmail and a refresh token is present, so Gmail
    /// with only a password falls back to plain SMTP credentials.
    /// </summary>
    [JsonIgnore]
    public bool UsesGoogleOAuth =>
        string.Equals(NormalizeEmailProvider(EmailProvider), "Gmail", StringComparison.Ordinal) &&
        !string.IsNullOrWhiteSpace(GoogleRefreshToken);

    public static AppSettings Load()
    {
        try
        {
            // Both paths come from CompanyManager, so each company has its own settings file
            // inside its own folder.
            var path = CompanyManager.ActiveSettingsPath;
            var activeCompanyFolder = CompanyManager.ActiveCompanyFolder;
            if (!Directory.Exists(activeCompanyFolder))
                Directory.CreateDirectory(activeCompanyFolder);

            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // A file containing JSON null yields default settings instead of a null reference.
                var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();

                // Plaintext KsefToken is JsonIgnore, so it is rebuilt from its encrypted form;
                // decryption failure leaves it empty.
                if (!string.IsNullOrWhiteSpace(settings.EncryptedKsefToken))
                    settings.KsefToken = DecryptTokenSafely(settings.EncryptedKsefToken);

                settings.TestKsefToken = DecryptTokenSafely(settings.EncryptedTestKsefToken);
                settings.DemoKsefToken = DecryptTokenSafely(settings.EncryptedDemoKsefToken);
                settings.ProductionKsefToken = DecryptTokenSafely(settings.EncryptedProductionKsefToken);
                settings.EmailPassword = DecryptTokenSafely(settings.EncryptedEmailPassword);
                // Rebuilt with the case-insensitive comparer so provider lookups ignore case after
                // deserialization; a missing dictionary becomes empty.
                settings.EmailAccounts = new Dictionary<string, EmailAccountSettings>(
                    settings.EmailAccounts ?? new Dictionary<string, EmailAccountSettings>(),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var account in settings.EmailAccounts.Values)
                {
                    // Each account's secrets are decrypted independently, so one unreadable value
                    // empties only that field.
                    account.Password = DecryptTokenSafely(account.EncryptedPassword);
                    account.GoogleRefreshToken = DecryptTokenSafely(account.EncryptedGoogleRefreshToken);
                }

                // Migration for files with no account dictionary: the flat email fields, including
                // the password decrypted from EncryptedEmailPassword above, become the entry for
                // the current provider.
                if (settings.EmailAccounts.Count == 0 && settings.HasCurrentEmailAccountData())
                    settings.StoreCurrentEmailAccount();

                // Copies the saved provider's entry back into the flat Email* fields, creating a
                // default entry if none exists.
                settings.SelectEmailAccount(settings.EmailProvider);

                settings.KsefEnvironment = NormalizeKsefEnvironment(
                    settings.KsefEnvironment,
                    settings.IsProductionKsef);

                // Środowisko aktywnej firmy ma pierwszeństwo przed zapisanym w ustawieniach.
                settings.KsefEnvironment = CompanyManager.ActiveEnvironment;

                // Restores the built-in registry address when the stored one is blank.
                if (string.IsNullOrWhiteSpace(settings.LicenseRegistryUrl))
                    settings.LicenseRegistryUrl = DefaultLicenseRegistryUrl;
                settings.CostCategories = NormalizeCostCategories(settings.CostCategories);
                settings.DepositPackageTypes = NormalizeDepositPackageTypes(settings.DepositPackageTypes);
                // Covers files where the dictionary is written as null.
                settings.OverdueReminderDates ??=
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                settings.InvoiceNumberPattern = NormalizeInvoiceNumberPattern(settings.InvoiceNumberPattern);
                // Addresses are reformatted on both load and save, so the stored and shown forms
                // stay the same.
                settings.CompanyAddress = AddressFormatter.FormatForDisplay(settings.CompanyAddress);
                settings.TestCompanyAddress = AddressFormatter.FormatForDisplay(settings.TestCompanyAddress);

                // Kompatybilność: jeśli był stary token w polu KsefToken (bez szyfrowania)
                if (string.IsNullOrWhiteSpace(settings.KsefToken) && TryGetLegacyToken(json, out var legacyToken))
                    settings.KsefToken = legacyToken;

                // Migration: a legacy single token fills the selected environment's slot only when
                // that slot is still empty, so newer per-environment tokens are never overwritten.
                if (!string.IsNullOrWhiteSpace(settings.KsefToken) &&
                    string.IsNullOrWhiteSpace(settings.GetKsefTokenForSelectedEnvironment()))
                {
                    settings.SetKsefTokenForEnvironment(settings.KsefEnvironment, settings.KsefToken);
                    // Writes the migrated token at once, encrypted into its per-environment field.
                    settings.Save();
                }

                return settings;
            }
        }
        catch when (!File.Exists(CompanyManager.ActiveSettingsPath)) { }

        // Reached when the settings file does not exist; an exception thrown while the file exists
        // is not caught by the filter and propagates to the caller. Defaults are saved right away
        // so the next Load finds a file.
        var defaults = new AppSettings();
        defaults.Save();
        return defaults;
    }

    /// <summary>
    /// Writes these settings to the active company's settings file, encrypting secrets and
    /// normalizing values first; the plaintext secret properties stay in memory usable after the
    /// call.
    /// </summary>
    public void Save()
    {
        try
        {
            // Failure to create the PDF folder must not prevent the settings file from being
            // written, hence the empty catch.
            if (!string.IsNullOrEmpty(SavePath) && !Directory.Exists(SavePath))
                Directory.CreateDirectory(SavePath);
        }
        catch { }

        // Normalization runs before the legacy flag and token are derived, because both depend on
        // the normalized environment name.
        KsefEnvironment = NormalizeKsefEnvironment(KsefEnvironment, IsProductionKsef);
        InvoiceNumberPattern = NormalizeInvoiceNumberPattern(InvoiceNumberPattern);
        CostCategories = NormalizeCostCategories(CostCategories);
        DepositPackageTypes = NormalizeDepositPackageTypes(DepositPackageTypes);
        CompanyAddress = AddressFormatter.FormatForDisplay(CompanyAddress);
        TestCompanyAddress = AddressFormatter.FormatForDisplay(TestCompanyAddress);
        // Keeps the legacy flag consistent with the environment, so an older reader of the file
        // sees the same choice.
        IsProductionKsef = KsefEnvironment == "Production";

        // Utrzymanie kompatybilności z kodem legacy: pole KsefToken zawiera token aktywnego środowiska.
        KsefToken = GetKsefTokenForSelectedEnvironment();

        // Blank tokens are stored as empty strings instead of an encryption of whitespace.
        EncryptedKsefToken = string.IsNullOrWhiteSpace(KsefToken)
            ? string.Empty
            : EncryptToken(KsefToken);

        EncryptedTestKsefToken = EncryptTokenOrEmpty(TestKsefToken);
        EncryptedDemoKsefToken = EncryptTokenOrEmpty(DemoKsefToken);
        EncryptedProductionKsefToken = EncryptTokenOrEmpty(ProductionKsefToken);

        // Must precede encryption so edits made in the flat Email* fields reach the dictionary
        // entry that gets encrypted.
        StoreCurrentEmailAccount();
        foreach (var account in EmailAccounts.Values)
        {
            // Re-encrypted from plaintext on every save, replacing the encrypted values
            // StoreCurrentEmailAccount copied from the previous entry.
            account.EncryptedPassword = EncryptTokenOrEmpty(account.Password);
            account.EncryptedGoogleRefreshToken = EncryptTokenOrEmpty(account.GoogleRefreshToken);
        }

        EncryptedEmailPassword = string.Empty;

        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(CompanyManager.ActiveSettingsPath, json);
        // Passes the real company name and NIP, not the test identity, to CompanyManager.
        CompanyManager.UpdateActiveCompanyIdentity(CompanyName, CompanyNip);
    }

    /// <summary>
    /// UTF-8 bytes are protected with DPAPI in the current-user scope and returned as Base64, so
    /// only the same Windows user can decrypt them.
    /// </summary>
    private static string EncryptToken(string token)
    {
        var plainBytes = Encoding.UTF8.GetBytes(token);
        var encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encryptedBytes);
    }

    /// <summary>
    /// Throws on malformed Base64 or data protected for another user; Load reaches it only through
    /// DecryptTokenSafely.
    /// </summary>
    private static string DecryptToken(string encryptedToken)
    {
        var encryptedBytes = Convert.FromBase64String(encryptedToken);
        var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }

    public string GetKsefTokenForSelectedEnvironment()
    {
        return GetKsefTokenForEnvironment(KsefEnvironment);
    }

    /// <summary>
    /// Test identity fields apply only in the TEST KSeF environment; Demo and Production always use
    /// the real company data.
    /// </summary>
    [JsonIgnore]
    public bool UsesTestCompanyIdentity => KsefEnvironment == "Test";

    [JsonIgnore]
    public string EffectiveCompanyName =>
        UsesTestCompanyIdentity && !string.IsNullOrWhiteSpace(TestCompanyName)
            ? TestCompanyName
            : CompanyName;

    [JsonIgnore]
    public string EffectiveCompanyNip =>
        UsesTestCompanyIdentity && !string.IsNullOrWhiteSpace(TestCompanyNip)
            ? TestCompanyNip
            : CompanyNip;

    [JsonIgnore]
    public string EffectiveCompanyAddress =>
        UsesTestCompanyIdentity && !string.IsNullOrWhiteSpace(TestCompanyAddress)
            ? TestCompanyAddress
            : CompanyAddress;

    [JsonIgnore]
    public string EffectiveCompanyBankName =>
        UsesTestCompanyIdentity && !string.IsNullOrWhiteSpace(TestCompanyBankName)
            ? TestCompanyBankName
            : CompanyBankName;

    [JsonIgnore]
    public string EffectiveCompanyBankAccount =>
        UsesTestCompanyIdentity && !string.IsNullOrWhiteSpace(TestCompanyBankAccount)
            ? TestCompanyBankAccount
            : CompanyBankAccount;

    [JsonIgnore]
    public string EffectiveIssuePlace =>
        UsesTestCompanyIdentity && !string.IsNullOrWhiteSpace(TestDefaultIssuePlace)
            ? TestDefaultIssuePlace
            : DefaultIssuePlace;

    /// <summary>
    /// Null or unrecognized names normalize to "Test" here (the legacy flag is passed as false), so
    /// they return the test token.
    /// </summary>
    public string GetKsefTokenForEnvironment(string environment)
    {
        return NormalizeKsefEnvironment(environment, false) switch
        {
            "Demo" => DemoKsefToken,
            "Production" => ProductionKsefToken,
            _ => TestKsefToken
        };
    }

    /// <summary>
    /// Same environment mapping as GetKsefTokenForEnvironment; a null token is stored as an empty
    /// string.
    /// </summary>
    public void SetKsefTokenForEnvironment(string environment, string token)
    {
        switch (NormalizeKsefEnvironment(environment, false))
        {
            case "Demo":
                DemoKsefToken = token ?? string.Empty;
                break;
            case "Production":
                ProductionKsefToken = token ?? string.Empty;
                break;
            default:
                TestKsefToken = token ?? string.Empty;
                break;
        }
    }

    /// <summary>
    /// Compares dates only: with the stored value "2024-05-10", any time on May 10 returns true and
    /// May 11 returns false.
    /// </summary>
    public bool WasOverdueReminderShownOn(string environment, DateTime date)
    {
        var normalizedEnvironment = NormalizeKsefEnvironment(environment, false);
        return OverdueReminderDates.TryGetValue(normalizedEnvironment, out var storedDate) &&
               string.Equals(
                   storedDate,
                   date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps one date per environment; marking a new day overwrites the previous one.
    /// </summary>
    public void MarkOverdueReminderShown(string environment, DateTime date)
    {
        var normalizedEnvironment = NormalizeKsefEnvironment(environment, false);
        OverdueReminderDates[normalizedEnvironment] =
            date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces: " DEMO " gives "Demo"; null, empty or unknown
    /// values give "Production" only when the legacy flag is set, otherwise "Test".
    /// </summary>
    private static string NormalizeKsefEnvironment(string environment, bool legacyIsProduction)
    {
        return environment?.Trim().ToLowerInvariant() switch
        {
            "demo" => "Demo",
            "production" => "Production",
            "test" => "Test",
            _ => legacyIsProduction ? "Production" : "Test"
        };
    }

    private static string EncryptTokenOrEmpty(string token)
    {
        return string.IsNullOrWhiteSpace(token) ? string.Empty : EncryptToken(token);
    }

    /// <summary>
    /// Blank input gives the default pattern; a pattern lacking {NR} (checked case-insensitively)
    /// gets it appended after trailing slashes are trimmed, so "FV/{MM}/" becomes "FV/{MM}/{NR}".
    /// </summary>
    public static string NormalizeInvoiceNumberPattern(string pattern)
    {
        var normalized = string.IsNullOrWhiteSpace(pattern)
            ? "FV/{NR}/{MM}/{YYYY}"
            : pattern.Trim();

        if (!normalized.Contains("{NR}", StringComparison.OrdinalIgnoreCase))
            normalized = normalized.TrimEnd('/', '\\') + "/{NR}";

        return normalized;
    }

    /// <summary>
    /// Returns empty for blank input or on any decryption failure, so an unreadable secret never
    /// stops settings from loading.
    /// </summary>
    private static string DecryptTokenSafely(string encryptedToken)
    {
        if (string.IsNullOrWhiteSpace(encryptedToken))
            return string.Empty;

        try
        {
            return DecryptToken(encryptedToken);
        }
        catch
        {
            // Token zaszyfrowany na innej maszynie/innym koncie użytkownika — nie psujemy ustawień.
            return string.Empty;
        }
    }

    /// <summary>
    /// KsefToken is JsonIgnore, so the deserializer skips it; the raw JSON is parsed to recover an
    /// unencrypted legacy value.
    /// </summary>
    private static bool TryGetLegacyToken(string json, out string token)
    {
        token = string.Empty;
#pragma warning disable CA1416
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("KsefToken", out var tokenEl)) return false;
        token = tokenEl.GetString() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(token);
#pragma warning restore CA1416
    }

    /// <summary>
    /// Replaces the current provider's entry with the flat Email* fields, keeping that entry's
    /// existing encrypted values; the out variable is null when no entry exists, which the ?.
    /// handles.
    /// </summary>
    public void StoreCurrentEmailAccount()
    {
        EmailProvider = NormalizeEmailProvider(EmailProvider);
        EmailAccounts ??= new Dictionary<string, EmailAccountSettings>(StringComparer.OrdinalIgnoreCase);
        EmailAccounts[EmailProvider] = new EmailAccountSettings
        {
            Provider = EmailProvider,
            SenderName = EmailSenderName ?? string.Empty,
            FromAddress = EmailFromAddress ?? string.Empty,
            Login = EmailLogin ?? string.Empty,
            Password = EmailPassword ?? string.Empty,
            EncryptedPassword = EmailAccounts.TryGetValue(EmailProvider, out var existingAccount)
                ? existingAccount.EncryptedPassword
                : string.Empty,
            GoogleAccountEmail = GoogleAccountEmail ?? string.Empty,
            GoogleRefreshToken = GoogleRefreshToken ?? string.Empty,
            EncryptedGoogleRefreshToken = existingAccount?.EncryptedGoogleRefreshToken ?? string.Empty,
            SmtpHost = EmailSmtpHost ?? string.Empty,
            SmtpPort = EmailSmtpPort,
            Security = EmailSecurity ?? "SslOnConnect"
        };
    }

    /// <summary>
    /// Flat fields not yet stored for the previous provider are overwritten here, so
    /// StoreCurrentEmailAccount should run first when switching.
    /// </summary>
    public void SelectEmailAccount(string provider)
    {
        EmailProvider = NormalizeEmailProvider(provider);
        EmailAccounts ??= new Dictionary<string, EmailAccountSettings>(StringComparer.OrdinalIgnoreCase);
        if (!EmailAccounts.TryGetValue(EmailProvider, out var account))
        {
            account = CreateDefaultEmailAccount(EmailProvider);
            EmailAccounts[EmailProvider] = account;
        }

        EmailSenderName = account.SenderName;
        EmailFromAddress = account.FromAddress;
        EmailLogin = account.Login;
        EmailPassword = account.Password;
        GoogleAccountEmail = account.GoogleAccountEmail;
        GoogleRefreshToken = account.GoogleRefreshToken;
        EmailSmtpHost = account.SmtpHost;
        EmailSmtpPort = account.SmtpPort;
        EmailSecurity = account.Security;
    }

    /// <summary>
    /// " o2.PL " becomes "O2"; null and every unrecognized name map to "WP".
    /// </summary>
    public static string NormalizeEmailProvider(string provider)
    {
        return provider?.Trim().ToLowerInvariant() switch
        {
            "gmail" => "Gmail",
            "o2.pl" or "o2" => "O2",
            "interia" or "interia.pl" => "Interia",
            "custom" or "własny smtp" or "wlasny smtp" => "Custom",
            _ => "WP"
        };
    }

    /// <summary>
    /// Any one of address, login or password counts as data worth migrating; sender name alone does
    /// not.
    /// </summary>
    private bool HasCurrentEmailAccountData()
    {
        return !string.IsNullOrWhiteSpace(EmailFromAddress) ||
               !string.IsNullOrWhiteSpace(EmailLogin) ||
               !string.IsNullOrWhiteSpace(EmailPassword);
    }

    /// <summary>
    /// Presets per provider; Custom has no host and uses port 587 with StartTls, while the rest use
    /// port 465 with SslOnConnect.
    /// </summary>
    private static EmailAccountSettings CreateDefaultEmailAccount(string provider)
    {
        return provider switch
        {
            "Gmail" => new EmailAccountSettings
            {
                Provider = provider,
                SmtpHost = "smtp.gmail.com",
                SmtpPort = 465,
                Security = "SslOnConnect"
            },
            "O2" => new EmailAccountSettings
            {
                Provider = provider,
                SmtpHost = "poczta.o2.pl",
                SmtpPort = 465,
                Security = "SslOnConnect"
            },
            "Interia" => new EmailAccountSettings
            {
                Provider = provider,
                SmtpHost = "poczta.interia.pl",
                SmtpPort = 465,
                Security = "SslOnConnect"
            },
            "Custom" => new EmailAccountSettings
            {
                Provider = provider,
                SmtpPort = 587,
                Security = "StartTls"
            },
            _ => new EmailAccountSettings
            {
                Provider = "WP",
                SmtpHost = "smtp.wp.pl",
                SmtpPort = 465,
                Security = "SslOnConnect"
            }
        };
    }

    /// <summary>
    /// Trims entries, drops blanks and removes case-insensitive duplicates keeping the first: ["
    /// Paliwo ", "paliwo", ""] gives ["Paliwo"]; an empty result falls back to the defaults.
    /// </summary>
    public static List<string> NormalizeCostCategories(IEnumerable<string>? categories)
    {
        var normalized = (categories ?? [])
            .Select(x => x?.Trim() ?? string.Empty)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return normalized.Count > 0 ? normalized : CreateDefaultCostCategories();
    }

    /// <summary>
    /// Same rules as NormalizeCostCategories, falling back to the default package types.
    /// </summary>
    public static List<string> NormalizeDepositPackageTypes(IEnumerable<string>? packageTypes)
    {
        var normalized = (packageTypes ?? [])
            .Select(x => x?.Trim() ?? string.Empty)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return normalized.Count > 0 ? normalized : CreateDefaultDepositPackageTypes();
    }

    private static List<string> CreateDefaultDepositPackageTypes() =>
    [
        "Puszka metalowa",
        "Butelka PET",
        "Butelka szklana",
        "Transporter"
    ];

    private static List<string> CreateDefaultCostCategories() =>
    [
        "Towary handlowe",
        "Materiały",
        "Transport",
        "Paliwo i samochód",
        "Usługi obce",
        "Biuro",
        "Telefon i internet",
        "Pozostałe"
    ];
}
