/*
 * Builds a monthly VAT sales register and writes it out as CSV or PDF. GenerateSummary selects
 * invoices whose issue date falls in the given year and month, sorts them by issue date and then
 * number, and numbers them from 1. For each one it reloads the full invoice by id to fill in buyer
 * data, totals and per-rate amounts. A correction invoice contributes only its difference.
 * SalesRegisterSummary keeps no totals of its own; each total is re-summed from Entries when it is
 * read. ExportToCsv and the PDF methods only read a finished summary, so GenerateSummary must run
 * first.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

public class SalesRegisterEntry
{
    /// <summary>
    /// 1-based position in the register, assigned in the sorted order built by GenerateSummary.
    /// </summary>
    public int Lp { get; set; }
    public long Id { get; set; }
    public string Numer { get; set; } = string.Empty;
    public DateTime DataWystawienia { get; set; }
    /// <summary>
    /// Starts as the issue date and is replaced by the full invoice's sale date only when that
    /// invoice loads.
    /// </summary>
    public DateTime DataSprzedazy { get; set; }
    public string NabywcaNazwa { get; set; } = string.Empty;
    public string NabywcaNip { get; set; } = string.Empty;
    
    /// <summary>
    /// Per-rate buckets are summed from the invoice items. Only the 23, 8 and 5 percent rates also
    /// keep a VAT column.
    /// </summary>
    public decimal Netto23 { get; set; }
    public decimal Vat23 { get; set; }
    
    public decimal Netto8 { get; set; }
    public decimal Vat8 { get; set; }
    
    public decimal Netto5 { get; set; }
    public decimal Vat5 { get; set; }
    
    public decimal Netto0 { get; set; }
    /// <summary>
    /// Collects the net amount of every item whose rate is not 23, 8, 5 or 0. The VAT of such items
    /// goes into no column here but still counts in RazemVat.
    /// </summary>
    public decimal NettoZw { get; set; }
    
    /// <summary>
    /// Taken from the invoice totals, or from the correction difference, and not from the rate
    /// buckets above. The buckets and these totals can therefore differ.
    /// </summary>
    public decimal RazemNetto { get; set; }
    public decimal RazemVat { get; set; }
    public decimal RazemBrutto { get; set; }

    public string NumerKSeF { get; set; } = string.Empty;
    public string StatusPlatnosci { get; set; } = string.Empty;
    public bool CzyKorekta { get; set; }
}

/// <summary>
/// Every total is a computed property that re-sums Entries on each access. Adding to Entries
/// changes them at once.
/// </summary>
public class SalesRegisterSummary
{
    public int Year { get; set; }
    public int Month { get; set; }
    /// <summary>
    /// Throws ArgumentOutOfRangeException if Month is outside 1–12. The output is the Polish month
    /// name followed by the year.
    /// </summary>
    public string MonthName => new DateTime(Year, Month, 1).ToString("MMMM yyyy", new CultureInfo("pl-PL"));

    public int TotalInvoiceCount => Entries.Count;
    public decimal TotalNetto => Entries.Sum(x => x.RazemNetto);
    public decimal TotalVat => Entries.Sum(x => x.RazemVat);
    public decimal TotalBrutto => Entries.Sum(x => x.RazemBrutto);

    public decimal Netto23 => Entries.Sum(x => x.Netto23);
    public decimal Vat23 => Entries.Sum(x => x.Vat23);
    /// <summary>
    /// Gross is derived as net plus VAT and is not summed from the entries.
    /// </summary>
    public decimal Brutto23 => Netto23 + Vat23;

    public decimal Netto8 => Entries.Sum(x => x.Netto8);
    public decimal Vat8 => Entries.Sum(x => x.Vat8);
    public decimal Brutto8 => Netto8 + Vat8;

    public decimal Netto5 => Entries.Sum(x => x.Netto5);
    public decimal Vat5 => Entries.Sum(x => x.Vat5);
    public decimal Brutto5 => Netto5 + Vat5;

    public decimal Netto0 => Entries.Sum(x => x.Netto0);
    public decimal NettoZw => Entries.Sum(x => x.NettoZw);

    public List<SalesRegisterEntry> Entries { get; set; } = new();
}

public class SalesRegisterReportService
{
    public SalesRegisterSummary GenerateSummary(int year, int month, Database db)
    {
        var summary = new SalesRegisterSummary { Year = year, Month = month };
        // The filter uses only the issue date, so an invoice whose sale date is in another month
        // still lands in this register.
        var invoices = db.GetFaktury()
            .Where(f => f.DataWystawienia.Year == year && f.DataWystawienia.Month == month)
            .OrderBy(f => f.DataWystawienia)
            .ThenBy(f => f.Numer)
            .ToList();

        var lp = 1;
        foreach (var inv in invoices)
        {
            var entry = new SalesRegisterEntry
            {
                Lp = lp++,
                Id = inv.Id,
                Numer = inv.Numer ?? string.Empty,
                DataWystawienia = inv.DataWystawienia,
                DataSprzedazy = inv.DataWystawienia,
                NabywcaNazwa = inv.NabywcaNazwa ?? string.Empty,
                NumerKSeF = inv.NumerKSeF ?? string.Empty,
                StatusPlatnosci = inv.StatusPlatnosci,
                CzyKorekta = inv.CzyKorekta
            };

            // Any failure while loading or splitting one invoice aborts the whole summary. The
            // error is rethrown with that invoice's number, and the original exception is kept as
            // the inner exception.
            try
            {
                var fullFaktura = db.GetFakturaById(inv.Id);
                if (fullFaktura != null)
                {
                    entry.NabywcaNip = fullFaktura.Nabywca?.NIP ?? string.Empty;
                    entry.DataSprzedazy = fullFaktura.DataSprzedazy;
                    // Buyer name falls back from the full invoice's buyer to the list row, then to
                    // an empty string.
                    entry.NabywcaNazwa = fullFaktura.Nabywca?.Nazwa ?? inv.NabywcaNazwa ?? string.Empty;
                    entry.NumerKSeF = fullFaktura.NumerKSeF ?? inv.NumerKSeF ?? string.Empty;

                    // Korekta wchodzi do rejestru różnicą (po korekcie - przed korektą), jak w jej PDF.
                    entry.RazemNetto = fullFaktura.CzyKorekta ? fullFaktura.Pozycje.Sum(p => p.WartoscNettoKorekty(false) - p.WartoscNettoKorekty(true)) : fullFaktura.SumaNetto;
                    entry.RazemVat = fullFaktura.CzyKorekta ? fullFaktura.Pozycje.Sum(p => p.VatKorekty(false) - p.VatKorekty(true)) : fullFaktura.SumaVat;
                    // Gross is recomputed from the two values just set, not read from the invoice.
                    entry.RazemBrutto = entry.RazemNetto + entry.RazemVat;

                    if (fullFaktura.Pozycje != null)
                    {
                        foreach (var pos in fullFaktura.Pozycje)
                        {
                            var netto = fullFaktura.CzyKorekta ? pos.WartoscNettoKorekty(false) - pos.WartoscNettoKorekty(true) : pos.WartoscNetto;
                            var vat = fullFaktura.CzyKorekta ? pos.VatKorekty(false) - pos.VatKorekty(true) : pos.Vat;
                            var rate = pos.StawkaVat;

                            // Rates are matched by exact decimal equality. 0 percent keeps only
                            // net, and any other rate falls into the exempt bucket.
                            if (rate == 23m) { entry.Netto23 += netto; entry.Vat23 += vat; }
                            else if (rate == 8m) { entry.Netto8 += netto; entry.Vat8 += vat; }
                            else if (rate == 5m) { entry.Netto5 += netto; entry.Vat5 += vat; }
                            else if (rate == 0m) { entry.Netto0 += netto; }
                            else { entry.NettoZw += netto; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Nie udało się odczytać faktury {inv.Numer} do rejestru sprzedaży: {ex.Message}", ex);
            }

            summary.Entries.Add(entry);
        }

        return summary;
    }

    public string ExportToCsv(SalesRegisterSummary summary, string targetFilePath)
    {
        var sb = new StringBuilder();
        // With pl-PL and format F2, 1234.5 prints as "1234,50": a comma decimal and no group
        // separator. This avoids clashing with the semicolon field separator.
        var ci = new CultureInfo("pl-PL");

        // The header and rate blocks are written without quotes. Only the document rows go through
        // QuoteCsv.
        sb.AppendLine("Miesięczny Rejestr Sprzedaży VAT");
        sb.AppendLine($"Okres:;{summary.MonthName}");
        sb.AppendLine($"Liczba dokumentów:;{summary.TotalInvoiceCount}");
        sb.AppendLine($"Razem Netto:;{summary.TotalNetto.ToString("F2", ci)}");
        sb.AppendLine($"Razem VAT:;{summary.TotalVat.ToString("F2", ci)}");
        sb.AppendLine($"Razem Brutto:;{summary.TotalBrutto.ToString("F2", ci)}");
        sb.AppendLine();
        
        sb.AppendLine("PODSUMOWANIE STAWEK VAT");
        sb.AppendLine("Stawka;Netto;VAT;Brutto");
        sb.AppendLine($"23%;{summary.Netto23.ToString("F2", ci)};{summary.Vat23.ToString("F2", ci)};{summary.Brutto23.ToString("F2", ci)}");
        sb.AppendLine($"8%;{summary.Netto8.ToString("F2", ci)};{summary.Vat8.ToString("F2", ci)};{summary.Brutto8.ToString("F2", ci)}");
        sb.AppendLine($"5%;{summary.Netto5.ToString("F2", ci)};{summary.Vat5.ToString("F2", ci)};{summary.Brutto5.ToString("F2", ci)}");
        // 0 percent and exempt rows hard-code VAT as 0,00, with gross equal to net.
        sb.AppendLine($"0%;{summary.Netto0.ToString("F2", ci)};0,00;{summary.Netto0.ToString("F2", ci)}");
        sb.AppendLine($"ZW;{summary.NettoZw.ToString("F2", ci)};0,00;{summary.NettoZw.ToString("F2", ci)}");
        // RAZEM uses the entry totals, so it need not equal the sum of the rate rows above it.
        sb.AppendLine($"RAZEM;{summary.TotalNetto.ToString("F2", ci)};{summary.TotalVat.ToString("F2", ci)};{summary.TotalBrutto.ToString("F2", ci)}");
        sb.AppendLine();
        
        sb.AppendLine("WYKAZ DOKUMENTÓW");
        sb.AppendLine("Lp;Numer faktury;Data wystawienia;Data sprzedaży;Nabywca;NIP nabywcy;Netto 23%;VAT 23%;Netto 8%;VAT 8%;Netto 5%;VAT 5%;Netto 0%;Netto ZW;Razem Netto;Razem VAT;Razem Brutto;Numer KSeF;Status płatności");

        foreach (var entry in summary.Entries)
        {
            // Column order must match the header line at 165 field for field.
            sb.AppendLine(string.Join(";",
                QuoteCsv(entry.Lp),
                QuoteCsv(entry.Numer),
                QuoteCsv(entry.DataWystawienia.ToString("dd.MM.yyyy")),
                QuoteCsv(entry.DataSprzedazy.ToString("dd.MM.yyyy")),
                QuoteCsv(entry.NabywcaNazwa),
                QuoteCsv(entry.NabywcaNip),
                QuoteCsv(entry.Netto23.ToString("F2", ci)),
                QuoteCsv(entry.Vat23.ToString("F2", ci)),
                QuoteCsv(entry.Netto8.ToString("F2", ci)),
                QuoteCsv(entry.Vat8.ToString("F2", ci)),
                QuoteCsv(entry.Netto5.ToString("F2", ci)),
                QuoteCsv(entry.Vat5.ToString("F2", ci)),
                QuoteCsv(entry.Netto0.ToString("F2", ci)),
                QuoteCsv(entry.NettoZw.ToString("F2", ci)),
                QuoteCsv(entry.RazemNetto.ToString("F2", ci)),
                QuoteCsv(entry.RazemVat.ToString("F2", ci)),
                QuoteCsv(entry.RazemBrutto.ToString("F2", ci)),
                QuoteCsv(entry.NumerKSeF),
                QuoteCsv(entry.StatusPlatnosci)
            ));
        }

        // Overwrites any existing file. The encoding writes a UTF-8 byte order mark before the
        // text.
        File.WriteAllText(targetFilePath, sb.ToString(), new UTF8Encoding(true));
        // Returns the same path it was given.
        return targetFilePath;
    }

    /// <summary>
    /// Builds the PDF through MigraDocReportWriter.WriteSales and returns what that call returns.
    /// </summary>
    public string GeneratePdf(SalesRegisterSummary summary, AppSettings settings, string targetFilePath) =>
        MigraDocReportWriter.WriteSales(summary, settings, targetFilePath);

    /// <summary>
    /// Makes the same call as GeneratePdf.
    /// </summary>
    public string GeneratePdfMigraDoc(SalesRegisterSummary summary, AppSettings settings, string targetFilePath) =>
        MigraDocReportWriter.WriteSales(summary, settings, targetFilePath);

    /// <summary>
    /// Wraps any value in double quotes and doubles inner quotes: a"b becomes "a""b". Null becomes
    /// "".
    /// </summary>
    internal static string QuoteCsv(object? value)
    {
        var str = value?.ToString() ?? "";
        return "\"" + str.Replace("\"", "\"\"") + "\"";
    }
}
