/*
 * Builds a one-shot production health summary for the active company from settings, an already
 * loaded invoice list, contractor records, the last backup date and a folder-availability flag,
 * reading no files itself. Build evaluates configuration checks and counts invoice and contractor
 * states, then turns problems into Polish warning messages. The summary is marked critical only
 * for a failed required setting or a missing or day-old backup. The caller supplies now, so every
 * date comparison uses the same instant.
 */
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Kompaktowy widok stanu produkcyjnego.
/// Celowo nie przeszukuje plików faktur ani zleceń KSeF: panel ma być szybki i nie blokować UI.
/// </summary>
public sealed class ProductionDashboardSummary
{
    public int UnsentInvoiceCount { get; init; }
    public int PendingUpoCount { get; init; }
    public int PendingKsefSubmissionCount { get; init; }
    public int OverdueInvoiceCount { get; init; }
    public decimal OverdueAmount { get; init; }
    public int StaleVatContractorCount { get; init; }
    public int ConfigurationReadyCount { get; init; }
    public int ConfigurationTotalCount { get; init; }
    public DateTime? LastBackupDate { get; init; }
    public bool HasCriticalIssues { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public static class ProductionDashboardService
{
    public static ProductionDashboardSummary Build(
        AppSettings settings,
        IReadOnlyCollection<FakturaListaItem> invoices,
        IReadOnlyCollection<KartotekaKontrahenta> contractors,
        DateTime? lastBackupDate,
        bool saveFolderAvailable,
        DateTime now)
    {
        // Keeps only digits, so a formatted NIP such as "123-456-32-18" still has length 10 and
        // passes the check below.
        string nip = new(settings.CompanyNip.Where(char.IsDigit).ToArray());
        // Order matters: the Require calls read this array by index, so inserting a check shifts
        // their positions; ConfigurationReadyCount counts true entries against its length of
        // seven.
        var checks = new[]
        {
            !string.IsNullOrWhiteSpace(settings.CompanyName),
            nip.Length == 10,
            !string.IsNullOrWhiteSpace(settings.CompanyAddress),
            !string.IsNullOrWhiteSpace(settings.DefaultIssuePlace),
            !string.IsNullOrWhiteSpace(settings.CompanyBankAccount),
            saveFolderAvailable,
            !string.IsNullOrWhiteSpace(settings.GetKsefTokenForSelectedEnvironment())
        };

        // An invoice without a KSeF number whose submission is pending is counted only in
        // pendingSubmission, never also as unsent.
        int unsent = invoices.Count(x => string.IsNullOrWhiteSpace(x.NumerKSeF) && !x.KsefSubmissionPending);
        int pendingSubmission = invoices.Count(x => x.KsefSubmissionPending);
        int pendingUpo = invoices.Count(x => !string.IsNullOrWhiteSpace(x.NumerKSeF) && string.IsNullOrWhiteSpace(x.UpoPath));
        // The 0.005m threshold ignores remainders below half a grosz; comparing dates only means
        // an invoice due today becomes overdue tomorrow.
        var overdue = invoices.Where(x => x.PozostaloDoZaplaty > 0.005m && x.TerminPlatnosci.Date < now.Date).ToList();
        // Only contractors whose NIP has ten digits count; one checked 31 days before now, or
        // never checked, is stale, while one checked 29 days before is not.
        int staleVat = contractors.Count(x => NormalizeNip(x.NIP).Length == 10 && (!x.VatStatusCheckedAt.HasValue || x.VatStatusCheckedAt.Value < now.AddDays(-30)));

        var warnings = new List<string>();
        bool critical = false;
        // Each failed configuration check both adds its message and makes the whole summary
        // critical.
        void Require(bool isValid, string message)
        {
            if (!isValid) { warnings.Add(message); critical = true; }
        }

        Require(checks[0], "Uzupełnij nazwę aktywnej firmy.");
        Require(checks[1], "Uzupełnij prawidłowy NIP aktywnej firmy.");
        Require(checks[2], "Uzupełnij adres aktywnej firmy.");
        Require(checks[3], "Ustaw domyślne miejsce wystawienia faktury.");
        Require(checks[4], "Uzupełnij rachunek bankowy firmy.");
        Require(checks[5], "Folder zapisu faktur jest niedostępny.");
        Require(checks[6], "Brak tokenu dla wybranego środowiska KSeF.");

        // A non-production KSeF environment adds a warning but does not set critical.
        if (!string.Equals(settings.KsefEnvironment, "Production", StringComparison.OrdinalIgnoreCase))
            warnings.Add("Aktywne środowisko KSeF: " + settings.KsefEnvironment.ToUpperInvariant() + " — to nie jest produkcja.");
        // Both a missing backup and one older than 24 hours are critical, e.g. a backup made 25
        // hours before now.
        if (!lastBackupDate.HasValue)
        {
            warnings.Add("Nie znaleziono żadnej kopii zapasowej aktywnej firmy.");
            critical = true;
        }
        else if (lastBackupDate.Value < now.AddDays(-1))
        {
            warnings.Add("Ostatnia kopia zapasowa ma więcej niż 24 godziny.");
            critical = true;
        }
        // Invoice and contractor counts produce warnings only and never set critical.
        if (unsent > 0) warnings.Add($"Faktury zapisane bez numeru KSeF: {unsent}.");
        if (pendingSubmission > 0) warnings.Add($"Wysyłki oczekujące na końcowy status KSeF: {pendingSubmission}.");
        if (pendingUpo > 0) warnings.Add($"Faktury z numerem KSeF bez lokalnego UPO: {pendingUpo}.");
        if (overdue.Count > 0) warnings.Add($"Faktury po terminie płatności: {overdue.Count}.");
        if (staleVat > 0) warnings.Add($"Kontrahenci bez aktualnego sprawdzenia VAT: {staleVat}.");

        return new ProductionDashboardSummary
        {
            UnsentInvoiceCount = unsent,
            PendingKsefSubmissionCount = pendingSubmission,
            PendingUpoCount = pendingUpo,
            OverdueInvoiceCount = overdue.Count,
            OverdueAmount = overdue.Sum(x => x.PozostaloDoZaplaty),
            StaleVatContractorCount = staleVat,
            ConfigurationReadyCount = checks.Count(x => x),
            ConfigurationTotalCount = checks.Length,
            LastBackupDate = lastBackupDate,
            HasCriticalIssues = critical,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Null becomes an empty string, so a contractor with no NIP has length 0 and is left out of
    /// the stale VAT count.
    /// </summary>
    private static string NormalizeNip(string nip) => new((nip ?? string.Empty).Where(char.IsDigit).ToArray());
}
