/*
 * Holds one month of purchase-cost entries and per-category summaries that callers fill in, and
 * derives counts and totals from the entries. The money totals include only entries whose status
 * is "Zatwierdzony" and whose currency is PLN or blank. The counts report every imported entry
 * split by approval and by currency.
 */
using Fakturki.Models;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrinoNex.Services;

/// <summary>
/// Per-category totals container; nothing in this file fills or checks it against Entries.
/// </summary>
public sealed class PurchaseRegisterCategorySummary
{
    public string Category { get; set; } = string.Empty;
    public int DocumentCount { get; set; }
    public decimal NetAmount { get; set; }
    public decimal GrossAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal TaxCost { get; set; }
    public decimal DeductibleVat { get; set; }
}

public sealed class PurchaseRegisterSummary
{
    public int Year { get; set; }
    public int Month { get; set; }
    /// <summary>
    /// A Year or Month outside DateTime's valid range throws, including the default of 0 for both.
    /// </summary>
    public string MonthName => new DateTime(Year, Month, 1).ToString("MMMM yyyy", new CultureInfo("pl-PL"));
    public List<KosztListaItem> Entries { get; set; } = new();
    public List<PurchaseRegisterCategorySummary> Categories { get; set; } = new();
    /// <summary>
    /// Evaluated anew on every access, so every total reflects the current Entries list.
    /// </summary>
    public IEnumerable<KosztListaItem> IncludedEntries => Entries.Where(x => IsApproved(x) && IsPln(x));
    public int TotalDocumentCount => IncludedEntries.Count();
    public int ImportedDocumentCount => Entries.Count;
    public int ApprovedCount => Entries.Count(IsApproved);
    /// <summary>
    /// Any status other than a case-insensitive "Zatwierdzony", including null, counts as pending.
    /// </summary>
    public int PendingCount => Entries.Count(x => !IsApproved(x));
    /// <summary>
    /// Counted regardless of status, so an approved foreign-currency entry raises ApprovedCount but
    /// is left out of every total.
    /// </summary>
    public int ForeignCurrencyCount => Entries.Count(x => !IsPln(x));
    public decimal TotalNet => IncludedEntries.Sum(x => x.NetAmount);
    public decimal TotalVat => IncludedEntries.Sum(x => x.VatAmount);
    public decimal TotalGross => IncludedEntries.Sum(x => x.GrossAmount);
    public decimal TotalTaxCost => IncludedEntries.Sum(x => x.TaxCost);
    public decimal TotalDeductibleVat => IncludedEntries.Sum(x => x.DeductibleVat);
    public static bool IsApproved(KosztListaItem item) => string.Equals(item.Status, "Zatwierdzony", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A null or whitespace currency is treated as PLN.
    /// </summary>
    public static bool IsPln(KosztListaItem item) => string.IsNullOrWhiteSpace(item.Currency) || string.Equals(item.Currency, "PLN", StringComparison.OrdinalIgnoreCase);
}
