/*
 * Builds a monthly purchase register from cost documents and writes it either as a
 * semicolon-separated CSV or as a PDF. GenerateSummary loads one month of costs from the database
 * and passes them to BuildSummary. BuildSummary keeps only the entries dated in that month, sorts
 * them, and totals approved PLN entries per category. The export methods work from that summary,
 * reading its totals and included entries from the summary's own properties.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

public sealed class PurchaseRegisterReportService
{
    public PurchaseRegisterSummary GenerateSummary(int year, int month, Database db)
    {
        var fromDate = new DateTime(year, month, 1);
        // The end date is the last day of the month. For month 2 of a leap year, the 1st plus one
        // month minus one day gives day 29. The DateTime constructor throws for a month outside
        // 1–12.
        var toDate = fromDate.AddMonths(1).AddDays(-1);

        var costs = db.GetKoszty(fromDate, toDate);

        return BuildSummary(year, month, costs);
    }

    public PurchaseRegisterSummary BuildSummary(int year, int month, IEnumerable<KosztListaItem> costs)
    {
        var summary = new PurchaseRegisterSummary
        {
            Year = year,
            Month = month
        };

        // The filter runs again here, so entries outside the month are dropped even when callers
        // pass costs to BuildSummary directly. Entries are ordered by issue date, then by invoice
        // number.
        summary.Entries = costs
            .Where(x => x.IssueDate.Year == year && x.IssueDate.Month == month)
            .OrderBy(x => x.IssueDate)
            .ThenBy(x => x.InvoiceNumber)
            .ToList();

        // Only entries passing both IsApproved and IsPln are totalled. Blank categories fall under
        // "Nieprzypisany". Names are trimmed and grouped case-insensitively, so "Paliwo" and
        // "paliwo " share a group keyed by whichever spelling comes first. Groups are sorted by
        // tax cost, highest first, with ties broken by name.
        summary.Categories = summary.Entries
            .Where(x => PurchaseRegisterSummary.IsApproved(x) && PurchaseRegisterSummary.IsPln(x))
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Category) ? "Nieprzypisany" : x.Category!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new PurchaseRegisterCategorySummary
            {
                Category = group.Key,
                DocumentCount = group.Count(),
                NetAmount = group.Sum(x => x.NetAmount),
                GrossAmount = group.Sum(x => x.GrossAmount),
                VatAmount = group.Sum(x => x.VatAmount),
                TaxCost = group.Sum(x => x.TaxCost),
                DeductibleVat = group.Sum(x => x.DeductibleVat)
            })
            .OrderByDescending(x => x.TaxCost)
            .ThenBy(x => x.Category)
            .ToList();

        return summary;
    }

    public string ExportToCsv(PurchaseRegisterSummary summary, string targetFilePath)
    {
        // The pl-PL culture writes decimals with a comma, which is why fields are separated with
        // semicolons.
        var ci = new CultureInfo("pl-PL");
        var sb = new StringBuilder();

        sb.AppendLine("Miesięczny Rejestr Zakupów");
        sb.AppendLine($"Okres:;{summary.MonthName}");
        sb.AppendLine($"Dokumenty ujęte w raporcie:;{summary.TotalDocumentCount}");
        sb.AppendLine($"Dokumenty pobrane:;{summary.ImportedDocumentCount}");
        sb.AppendLine($"Pominięte - do sprawdzenia:;{summary.PendingCount}");
        sb.AppendLine($"Razem Netto PLN:;{summary.TotalNet.ToString("F2", ci)}");
        sb.AppendLine($"Razem VAT PLN:;{summary.TotalVat.ToString("F2", ci)}");
        sb.AppendLine($"Razem Brutto PLN:;{summary.TotalGross.ToString("F2", ci)}");
        sb.AppendLine($"Koszt podatkowy (zatwierdzone PLN):;{summary.TotalTaxCost.ToString("F2", ci)}");
        sb.AppendLine($"VAT do odliczenia (zatwierdzone PLN):;{summary.TotalDeductibleVat.ToString("F2", ci)}");
        sb.AppendLine();

        sb.AppendLine("WYKAZ DOKUMENTÓW");
        sb.AppendLine("Lp;Data wystawienia;Numer faktury;Numer KSeF;Sprzedawca;NIP;Kategoria;Netto;VAT;Brutto;Waluta;Koszt %;Koszt podatkowy;Odliczenie VAT %;VAT do odliczenia;Płatność;Status;Notatka");

        var lp = 1;
        // Rows come from IncludedEntries rather than every entry. The lp counter starts at 1 and
        // increments after each use.
        foreach (var entry in summary.IncludedEntries)
        {
            sb.AppendLine(string.Join(";",
                QuoteCsv(lp++),
                QuoteCsv(entry.IssueDate.ToString("dd.MM.yyyy")),
                QuoteCsv(entry.InvoiceNumber),
                QuoteCsv(entry.KsefNumber),
                QuoteCsv(entry.SellerName),
                QuoteCsv(entry.SellerNip),
                QuoteCsv(entry.Category),
                QuoteCsv(entry.NetAmount.ToString("F2", ci)),
                QuoteCsv(entry.VatAmount.ToString("F2", ci)),
                QuoteCsv(entry.GrossAmount.ToString("F2", ci)),
                QuoteCsv(entry.Currency),
                QuoteCsv(entry.CostPercent.ToString("0.##", ci)),
                QuoteCsv(entry.TaxCost.ToString("F2", ci)),
                QuoteCsv(entry.VatDeductionPercent.ToString("0.##", ci)),
                QuoteCsv(entry.DeductibleVat.ToString("F2", ci)),
                QuoteCsv(entry.PaymentStatus),
                QuoteCsv(entry.Status),
                QuoteCsv(entry.Note)));
        }

        // UTF8Encoding(true) writes a byte-order mark before the text. Any existing file at the
        // path is replaced.
        File.WriteAllText(targetFilePath, sb.ToString(), new UTF8Encoding(true));
        return targetFilePath;
    }

    /// <summary>
    /// Both PDF methods forward the same arguments to the same writer.
    /// </summary>
    public string GeneratePdf(PurchaseRegisterSummary summary, AppSettings settings, string targetFilePath) =>
        MigraDocReportWriter.WritePurchase(summary, settings, targetFilePath);

    public string GeneratePdfMigraDoc(PurchaseRegisterSummary summary, AppSettings settings, string targetFilePath) =>
        MigraDocReportWriter.WritePurchase(summary, settings, targetFilePath);

    /// <summary>
    /// Every value is wrapped in double quotes, and inner quotes are doubled, so a"b becomes
    /// "a""b". A null value yields an empty quoted field.
    /// </summary>
    internal static string QuoteCsv(object? value) => "\"" + (value?.ToString() ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
