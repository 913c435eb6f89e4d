/*
 * Builds a small SQLite set of books, with sales invoices and imported KSeF purchase costs, and
 * checks the monthly sales and purchase registers, the VAT settlement and the annual summary, both
 * as numbers and as CSV or PDF output. Books writes the documents through Database and then
 * approves and categorises some of the costs. Each test builds a fresh database in its own
 * temporary folder. The register summaries feed the VAT and annual reports, so a change in how a
 * register counts a document shows up in all of them.
 */
using Fakturki.Data;
using Fakturki.Models;
using Microsoft.Data.Sqlite;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class ReportsTests
{
    /// <summary>
    /// Shared by all tests and passed only to the GeneratePdf calls, where it supplies the company
    /// header.
    /// </summary>
    private static readonly AppSettings Settings = new() { CompanyName = "Żółta Łódka sp. z o.o.", CompanyNip = "5260250274", CompanyAddress = "ul. Piękna 1\n00-001 Warszawa", KsefEnvironment = "Production" };

    /// <summary>March 2026: sales at 23 %, 8 % and 0 %, a correction, an April invoice; purchases approved, pending and in EUR.</summary>
    private static Database Books(TempFolder folder)
    {
        // The file name matters: the sales test reopens this same file with its own connection,
        // and the purchase test opens it again through a new Database.
        var db = new Database(Path.Combine(folder.Path, "faktury.db"));
        var march = new DateTime(2026, 3, 10);
        // The third Item argument is the VAT rate, 8 % for the bread. Items without it end up in
        // the 23 % totals.
        var original = Samples.Invoice("FV/1/03/2026", march, Samples.Item("Sok", 10, 10m), Samples.Item("Chleb", 4, 5m, 8m));
        db.SaveInvoice(original);
        db.SaveInvoice(Samples.Invoice("FV/2/03/2026", march.AddDays(5), Samples.Item("Eksport", 1, 200m, 0m)));
        // Correction from 10 to 8 units at 10 net, a change of -20 net at 23 %.
        var correction = Samples.Invoice("KOR/1/03/2026", march.AddDays(10), new PozycjaFaktury
        {
            Nazwa = "Sok", StawkaVat = 23m, Ilosc = 8, CenaNetto = 10m,
            IloscPrzedKorekta = 10, CenaNettoPrzedKorekta = 10m, IloscPoKorekcie = 8, CenaNettoPoKorekcie = 10m
        });
        correction.CzyKorekta = true;
        // Links the correction to the original through the Id it received when it was saved.
        correction.FakturaKorygowanaId = original.Id;
        db.SaveInvoice(correction);
        // Falls in the following month, so it stays out of the March totals and appears only in
        // April.
        db.SaveInvoice(Samples.Invoice("FV/1/04/2026", march.AddMonths(1), Samples.Item("Sok", 1, 1000m)));

        // VAT is always 23 % of net, and every purchase is issued in March.
        FakturaKsef Buy(string ksef, string currency, decimal net) => new()
        {
            KsefNumber = ksef, InvoiceNumber = "Z/" + ksef, IssueDate = march, InvoicingDate = march, SellerNip = "7740001454",
            SellerName = "Hurtownia Ćma", NetAmount = net, VatAmount = net * 0.23m, GrossAmount = net * 1.23m, Currency = currency
        };
        // K-1 and K-2 are in PLN; K-3 is in EUR.
        db.SaveKsefPurchaseInvoices(new[] { Buy("K-1", "PLN", 100m), Buy("K-2", "PLN", 50m), Buy("K-3", "EUR", 10m) });
        // Every cost except K-2 is approved with 50 % VAT deduction, which leaves K-2 pending. K-3
        // is approved, but it is in EUR.
        foreach (var cost in db.GetKoszty().Where(x => x.KsefNumber != "K-2"))
        {
            cost.Status = "Zatwierdzony";
            cost.Category = cost.KsefNumber == "K-1" ? "Towary handlowe" : "Usługi obce";
            cost.VatDeductionPercent = 50m;
            db.UpdateKoszt(cost);
        }
        return db;
    }

    [Fact]
    public void SalesRegisterSumsTheMonthByVatRateAndCountsACorrectionByItsDifference()
    {
        using var folder = new TempFolder();
        var service = new SalesRegisterReportService();
        var books = Books(folder);

        var summary = service.GenerateSummary(2026, 3, books);

        // The April invoice is absent, and the correction is listed as a document of its own.
        Assert.Equal(new[] { "FV/1/03/2026", "FV/2/03/2026", "KOR/1/03/2026" }, summary.Entries.Select(x => x.Numer));
        Assert.Equal("7740001454", summary.Entries[0].NabywcaNip);
        Assert.Equal(80m, summary.Netto23);     // 100 sprzedaży - 20 korekty
        // 80 × 23 % = 18.40.
        Assert.Equal(18.40m, summary.Vat23);
        Assert.Equal(20m, summary.Netto8);
        // 20 × 8 % = 1.60.
        Assert.Equal(1.60m, summary.Vat8);
        Assert.Equal(200m, summary.Netto0);
        // 80 + 20 + 200.
        Assert.Equal(300m, summary.TotalNetto);
        // -20 net plus -4.60 VAT.
        Assert.Equal(-24.60m, summary.Entries[2].RazemBrutto);

        var csv = File.ReadAllText(service.ExportToCsv(summary, Path.Combine(folder.Path, "rejestr.csv")));
        Assert.Contains("Liczba dokumentów:;3", csv);
        // The CSV uses semicolons and decimal commas. For the 23 % row, 80 + 18.40 = 98.40 gross.
        Assert.Contains("23%;80,00;18,40;98,40", csv);
        // Document numbers are written in quotes.
        Assert.Contains("\"KOR/1/03/2026\"", csv);

        // An invoice whose lines cannot be read stops the register instead of being booked at 23 %.
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(folder.Path, "faktury.db")}"))
        {
            // A separate connection drops the item table so that invoice lines can no longer be
            // read. The using block closes it before the register runs again.
            connection.Open();
            using var drop = connection.CreateCommand();
            drop.CommandText = "DROP TABLE Pozycje;";
            drop.ExecuteNonQuery();
        }
        // The exception message must name the invoice that could not be read.
        Assert.Contains("FV/1/03/2026", Assert.Throws<InvalidOperationException>(() => service.GenerateSummary(2026, 3, books)).Message);
    }

    [Fact]
    public void PurchaseRegisterCountsOnlyApprovedPlnCostsByCategory()
    {
        using var folder = new TempFolder();
        var service = new PurchaseRegisterReportService();

        var summary = service.GenerateSummary(2026, 3, Books(folder));

        // All three imported documents are counted, but only K-1 is both approved and in PLN.
        Assert.Equal(3, summary.ImportedDocumentCount);
        Assert.Equal(1, summary.TotalDocumentCount);
        Assert.Equal(1, summary.PendingCount);
        Assert.Equal(1, summary.ForeignCurrencyCount);
        Assert.Equal(100m, summary.TotalNet);
        // 100 × 23 % gives 23 VAT, of which 50 %, that is 11.50, is deductible.
        Assert.Equal(11.50m, summary.TotalDeductibleVat);
        // The only category left is K-1's; K-3's category drops out together with its EUR amount.
        Assert.Equal("Towary handlowe", Assert.Single(summary.Categories).Category);
        // None of the costs falls in April, so the April register has no entries.
        Assert.Empty(service.GenerateSummary(2026, 4, new Database(Path.Combine(folder.Path, "faktury.db"))).Entries);

        var csv = File.ReadAllText(service.ExportToCsv(summary, Path.Combine(folder.Path, "zakupy.csv")));
        // The pending K-2 is reported as skipped.
        Assert.Contains("Pominięte - do sprawdzenia:;1", csv);
        Assert.Contains("\"Z/K-1\"", csv);
        // The EUR document is not listed at all.
        Assert.DoesNotContain("Z/K-3", csv);
    }

    [Fact]
    public void RegisterPdfsSayTheirTotals()
    {
        using var folder = new TempFolder();
        var db = Books(folder);
        var sales = new SalesRegisterReportService().GenerateSummary(2026, 3, db);
        var purchases = new PurchaseRegisterReportService().GenerateSummary(2026, 3, db);

        var salesText = Pdf.Text(new SalesRegisterReportService().GeneratePdf(sales, Settings, Path.Combine(folder.Path, "s.pdf")));
        Assert.Contains("REJESTR SPRZEDAŻY VAT", salesText);
        Assert.Contains("MARZEC 2026", salesText);
        Assert.Contains("Żółta Łódka sp. z o.o.", salesText);
        // Corrections carry a "(KOR)" suffix after their number.
        Assert.Contains("KOR/1/03/2026 (KOR)", salesText);
        Assert.Contains("Lokalna (brak w KSeF)", salesText);

        var purchaseText = Pdf.Text(new PurchaseRegisterReportService().GeneratePdf(purchases, Settings, Path.Combine(folder.Path, "z.pdf")));
        Assert.Contains("REJESTR ZAKUPÓW", purchaseText);
        Assert.Contains("Hurtownia Ćma", purchaseText);
        Assert.Contains("Pominięte dokumenty do sprawdzenia: 1", purchaseText);
    }

    [Fact]
    public void VatSettlementPdfSubtractsDeductibleVatFromOutputVat()
    {
        using var folder = new TempFolder();
        var db = Books(folder);
        var sales = new SalesRegisterReportService().GenerateSummary(2026, 3, db);
        var purchases = new PurchaseRegisterReportService().GenerateSummary(2026, 3, db);

        var text = Pdf.Text(new VatSettlementReportService().GeneratePdf(sales, purchases, Settings, Path.Combine(folder.Path, "vat.pdf")));

        Assert.Contains("RAPORT VAT", text);
        // Output VAT is 18.40 + 1.60 + 0 = 20.00. Less 11.50 deductible, that leaves 8.50 to pay
        // and no surplus.
        Assert.Matches(@"20,00\s+11,50\s+8,50\s+0,00", text); // należny, do odliczenia, do zapłaty, nadwyżka
        Assert.Contains("Zakupy zatwierdzone w PLN", text);
    }

    [Fact]
    public void AnnualReportTakesEachMonthFromTheRegisters()
    {
        using var folder = new TempFolder();
        var db = Books(folder);

        var report = new AnnualCombinedReportService().Generate(2026, db);

        // Months always holds 12 entries indexed from zero, so March is Months[2].
        Assert.Equal(12, report.Months.Count);
        var march = report.Months[2];
        Assert.Equal("marzec", march.MonthName);
        Assert.Equal(3, march.SalesCount);
        Assert.Equal(300m, march.SalesNet);
        Assert.Equal(1, march.PurchaseCount);
        Assert.Equal(11.50m, march.PurchaseVat);
        // The same 20.00 − 11.50 as in the VAT report.
        Assert.Equal(8.50m, march.VatBalance);
        Assert.Equal(1000m, report.Months[3].SalesNet);
        // 300 in March plus 1000 in April.
        Assert.Equal(1300m, report.SalesNet);

        var text = Pdf.Text(new AnnualCombinedReportService().GeneratePdf(report, Settings, Path.Combine(folder.Path, "rok.pdf")));
        Assert.Contains("ROCZNE ZESTAWIENIE SPRZEDAŻY, ZAKUPÓW I VAT", text);
        Assert.Contains("Rok: 2026", text);
        // April's row shows one invoice, 1 000,00 net with a space as the thousands separator, and
        // 230,00 VAT, which is 23 % of 1000.
        Assert.Matches(@"kwiecień\s+1\s+1 000,00\s+230,00", text);
        Assert.Contains("RAZEM", text);
    }
}
