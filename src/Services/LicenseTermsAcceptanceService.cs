/*
 * Decides whether the user has accepted the current license terms, and records that acceptance as
 * JSON under local application data. The terms bytes come from a file beside the executable, or
 * from an embedded resource if that file is absent. At acceptance the SHA-256 of those bytes is
 * stored, and every check recomputes it, so changing the terms text voids an earlier acceptance. A
 * check passes only when the version, the hash and the business-use flag all match.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrinoNex.Services;

public static class LicenseTermsAcceptanceService
{
    public const string CurrentTermsVersion = "2026-08-22";
    private const string TermsResourceName = "PrinoNex.SOFTWARE_LICENSE_TERMS_PL.txt";
    private static readonly string AcceptancePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Fakturki",
        "accepted-license-terms.json");

    public static string TermsDocumentPath =>
        Path.Combine(AppContext.BaseDirectory, "SOFTWARE_LICENSE_TERMS_PL.txt");

    public static string GetTermsText()
    {
        return Encoding.UTF8.GetString(GetTermsBytes());
    }

    public static bool IsCurrentVersionAccepted()
    {
        try
        {
            if (!File.Exists(AcceptancePath))
                return false;

            var record = JsonSerializer.Deserialize<AcceptanceRecord>(File.ReadAllText(AcceptancePath));
            // The hash is compared ignoring case, so a lowercase hex value stored in the file
            // still matches the uppercase output of Convert.ToHexString.
            return record is not null
                && string.Equals(record.TermsVersion, CurrentTermsVersion, StringComparison.Ordinal)
                && string.Equals(record.DocumentSha256, CalculateDocumentSha256(), StringComparison.OrdinalIgnoreCase)
                && record.BusinessUseConfirmed;
        }
        catch
        {
            // Any failure here, such as an unreadable record, malformed JSON or missing terms,
            // counts as not accepted instead of throwing.
            return false;
        }
    }

    public static void RecordAcceptance()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AcceptancePath)!);
        var record = new AcceptanceRecord
        {
            TermsVersion = CurrentTermsVersion,
            DocumentSha256 = CalculateDocumentSha256(),
            AcceptedAtUtc = DateTime.UtcNow,
            BusinessUseConfirmed = true
        };
        // This replaces any earlier record.
        File.WriteAllText(AcceptancePath, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string CalculateDocumentSha256()
    {
        return Convert.ToHexString(SHA256.HashData(GetTermsBytes()));
    }

    private static byte[] GetTermsBytes()
    {
        // The file beside the executable takes priority, so the stored hash depends on which
        // source was found.
        if (File.Exists(TermsDocumentPath))
            return File.ReadAllBytes(TermsDocumentPath);

        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(TermsResourceName)
            ?? throw new FileNotFoundException("Nie znaleziono warunków licencji.", TermsDocumentPath);
        using var memory = new MemoryStream();
        resource.CopyTo(memory);
        return memory.ToArray();
    }

    private sealed class AcceptanceRecord
    {
        public string TermsVersion { get; set; } = string.Empty;
        public string DocumentSha256 { get; set; } = string.Empty;
        public DateTime AcceptedAtUtc { get; set; }
        public bool BusinessUseConfirmed { get; set; }
    }
}
