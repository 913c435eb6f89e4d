/*
 * Builds a yearly report with one row per month that sets the sales register summary against the
 * purchase register summary for that month. Generate fills all twelve rows from the two register
 * services. Yearly totals and VAT balances are computed from the rows on each read rather than
 * stored. GeneratePdf hands a finished report to the PDF writer.
 */
using System.Globalization;
using Fakturki.Data;

namespace PrinoNex.Services;

public sealed class AnnualCombinedReportRow
{
    public int Month { get; init; }
    public string MonthName { get; init; } = string.Empty;
    public int SalesCount { get; init; }
    public decimal SalesNet { get; init; }
    public decimal SalesVat { get; init; }
    public decimal SalesGross { get; init; }
    public int PurchaseCount { get; init; }
    public decimal PurchaseNet { get; init; }
    public decimal PurchaseVat { get; init; }
    public decimal PurchaseGross { get; init; }
    public decimal TaxCost { get; init; }
    /// <summary>
    /// Output VAT minus deductible purchase VAT, e.g. 2300 - 1150 = 1150; a negative value means
    /// purchase VAT exceeds sales VAT.
    /// </summary>
    public decimal VatBalance => SalesVat - PurchaseVat;
}

public sealed class AnnualCombinedReport
{
    public int Year { get; init; }
    public List<AnnualCombinedReportRow> Months { get; init; } = new();
    /// <summary>
    /// Each total re-sums Months on every access, so rows added after creation are included.
    /// </summary>
    public decimal SalesNet => Months.Sum(x => x.SalesNet);
    public decimal SalesVat => Months.Sum(x => x.SalesVat);
    public decimal SalesGross => Months.Sum(x => x.SalesGross);
    public decimal PurchaseNet => Months.Sum(x => x.PurchaseNet);
    public decimal PurchaseVat => Months.Sum(x => x.PurchaseVat);
    public decimal PurchaseGross => Months.Sum(x => x.PurchaseGross);
    public decimal TaxCost => Months.Sum(x => x.TaxCost);
    public decimal VatBalance => SalesVat - PurchaseVat;
}

public sealed class AnnualCombinedReportService
{
    public AnnualCombinedReport Generate(int year, Database db)
    {
        var sales = new SalesRegisterReportService();
        var purchase = new PurchaseRegisterReportService();
        var report = new AnnualCombinedReport { Year = year };

        // Each month triggers one sales and one purchase summary, so a year costs 24 summary
        // calls.
        for (var month = 1; month <= 12; month++)
        {
            var salesSummary = sales.GenerateSummary(year, month, db);
            var purchaseSummary = purchase.GenerateSummary(year, month, db);
            // PurchaseVat holds the deductible VAT from the purchase summary, not its total VAT.
            report.Months.Add(new AnnualCombinedReportRow
            {
                Month = month,
                MonthName = new DateTime(year, month, 1).ToString("MMMM", new CultureInfo("pl-PL")),
                SalesCount = salesSummary.TotalInvoiceCount,
                SalesNet = salesSummary.TotalNetto,
                SalesVat = salesSummary.TotalVat,
                SalesGross = salesSummary.TotalBrutto,
                PurchaseCount = purchaseSummary.TotalDocumentCount,
                PurchaseNet = purchaseSummary.TotalNet,
                PurchaseVat = purchaseSummary.TotalDeductibleVat,
                PurchaseGross = purchaseSummary.TotalGross,
                TaxCost = purchaseSummary.TotalTaxCost
            });
        }

        return report;
    }

    public string GeneratePdf(AnnualCombinedReport report, PrinoNex.Models.AppSettings settings, string path)
    {
        // Returns whatever the writer returns for the given report, settings and path.
        return MigraDocReportWriter.WriteAnnualCombined(report, settings, path);
    }
}
