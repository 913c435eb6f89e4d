/*
 * Builds a March book of sales and purchases in a temporary database, asks JpkV7MService for the
 * JPK_V7M XML, and reads back the header, the declaration amounts, the sales and purchase rows and
 * the saved file, all by element name in the Tns namespace. The other tests set correction and
 * refund parameters, push amounts the declaration must refuse in through reflection, and check the
 * NIP checksum helper. Each test opens its own TempFolder and database, so no data is shared
 * between them.
 */
using System.Text;
using System.Xml.Linq;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class JpkTests
{
    /// <summary>
    /// Every lookup below is qualified with this namespace. An element written in any other
    /// namespace is not found, and Value throws.
    /// </summary>
    private static readonly XNamespace Tns = "http://crd.gov.pl/wzor/2025/12/19/14090/";

    /// <summary>
    /// The NIP is given with dashes, while the first test expects the header to carry only its ten
    /// digits.
    /// </summary>
    private static JpkV7MParams March() => new()
    {
        Rok = 2026, Miesiac = 3, KodUrzedu = "1471", Nip = "526-025-02-74", Email = "biuro@example.pl",
        IsOsobaFizyczna = false, PelnaNazwa = "Żółta Łódka sp. z o.o."
    };

    /// <summary>
    /// Seeds two March sales, one April sale, three KSeF purchases and one manual purchase, then
    /// approves every cost except H/2. Only the March sales, the approved costs and the PLN
    /// purchases are expected in the declaration. The April sale, H/2 and the EUR invoice are there
    /// to be left out.
    /// </summary>
    private static Database Books(TempFolder folder)
    {
        var db = new Database(Path.Combine(folder.Path, "faktury.db"));
        // Sok is 10 × 10 = 100 net. Chleb is 10 × 2 = 20 net with an explicit 8 rate. The asserts
        // count Sok at 23 %.
        var sent = Samples.Invoice("FV/1/03/2026", new DateTime(2026, 3, 10), Samples.Item("Sok", 10, 10m), Samples.Item("Chleb", 10, 2m, 8m));
        // The sale date differs from the issue date, so the test can see which of the two lands in
        // DataSprzedazy.
        sent.DataSprzedazy = new DateTime(2026, 3, 9);
        db.SaveInvoice(sent);
        // Only this sale gets a KSeF number, so the other March sale is the one expected to carry
        // BFK.
        db.UpdateKsefData(sent.Id, "5260250274-20260310-0A0B0C0D0E0F-01", null);
        db.SaveInvoice(Samples.Invoice("FV/2/03/2026", new DateTime(2026, 3, 12), Samples.Item("Sok", 1, 50m)));
        // This sale is dated in April, so its 999 net must not reach any March total.
        db.SaveInvoice(Samples.Invoice("FV/1/04/2026", new DateTime(2026, 4, 1), Samples.Item("Sok", 1, 999m)));

        db.SaveKsefPurchaseInvoices(new[]
        {
            new FakturaKsef { KsefNumber = "7740001454-20260305-010101010101-02", InvoiceNumber = "H/1", IssueDate = new DateTime(2026, 3, 5),
                SellerNip = "7740001454", SellerName = "Hurtownia Ćma", NetAmount = 40m, VatAmount = 9.20m, GrossAmount = 49.20m, Currency = "PLN" },
            new FakturaKsef { KsefNumber = "K-PENDING", InvoiceNumber = "H/2", IssueDate = new DateTime(2026, 3, 6),
                SellerNip = "7740001454", SellerName = "Hurtownia Ćma", NetAmount = 1000m, VatAmount = 230m, GrossAmount = 1230m, Currency = "PLN" },
            new FakturaKsef { KsefNumber = "K-EUR", InvoiceNumber = "E/1", IssueDate = new DateTime(2026, 3, 8),
                SellerNip = "7740001454", SellerName = "Hurtownia Ćma", NetAmount = 100m, VatAmount = 23m, GrossAmount = 123m, Currency = "EUR" }
        });
        db.SaveManualPurchaseCost(new WarehouseReceiptSource { SourceType = "ManualPurchase", DocumentNumber = "PAR/5", DocumentDate = new DateTime(2026, 3, 7), SupplierName = "Stacja", SupplierNip = "1111111111" },
            new[] { new WarehouseImportLine { ProductName = "Paliwo", Quantity = 10, PurchasePriceNet = 5m, VatRate = 23m } });
        // H/2 stays unapproved, which is why it drops out of P_42 and why the unreviewed count
        // below is 1. The EUR purchase is approved too, so its absence from the totals comes from
        // its currency.
        foreach (var cost in db.GetKoszty().Where(x => x.InvoiceNumber != "H/2"))
        {
            cost.Status = "Zatwierdzony";
            // Manual purchases deduct half their VAT. PAR/5 is 10 × 5 = 50 net with 11.50 VAT, so
            // 5.75 is deductible.
            cost.VatDeductionPercent = cost.IsManualPurchase ? 50m : 100m;
            db.UpdateKoszt(cost);
        }
        return db;
    }

    /// <summary>
    /// Single throws when the element is missing or repeated, so each use also checks that there is
    /// exactly one.
    /// </summary>
    private static string Value(XElement parent, string name) => parent.Descendants(Tns + name).Single().Value;

    [Fact]
    public void JpkV7MDeclaresTheMonthAndListsItsSalesAndApprovedPurchases()
    {
        using var folder = new TempFolder();
        var service = new JpkV7MService();

        var document = service.Generate(March(), Books(folder));

        var root = document.Root!;
        Assert.Equal("1471", Value(root, "KodUrzedu"));
        Assert.Equal("5260250274", root.Descendants(Tns + "OsobaNiefizyczna").Single().Element(Tns + "NIP")!.Value);
        var declaration = root.Element(Tns + "Deklaracja")!;
        Assert.Equal("150", Value(declaration, "P_19"));   // 100 + 50 netto 23 %
        Assert.Equal("35", Value(declaration, "P_20"));    // 23 + 11,50
        // Chleb is 20 net at 8 %, which gives 1.60 tax, and P_18 shows it as the whole number 2.
        Assert.Equal("20", Value(declaration, "P_17"));
        Assert.Equal("2", Value(declaration, "P_18"));
        // The output tax total adds the rounded amounts: 35 from P_20 plus 2 from P_18.
        Assert.Equal("37", Value(declaration, "P_38"));
        Assert.Equal("90", Value(declaration, "P_42"));    // 40 + 50, bez dokumentu do sprawdzenia i bez zakupu w EUR
        Assert.Equal("15", Value(declaration, "P_43"));    // 9,20 + 50 % z 11,50
        // The tax to pay is 37 output tax less 15 input tax.
        Assert.Equal("22", Value(declaration, "P_51"));

        var sales = root.Descendants(Tns + "SprzedazWiersz").ToList();
        Assert.Equal(2, sales.Count);
        Assert.Equal("5260250274-20260310-0A0B0C0D0E0F-01", sales[0].Element(Tns + "NrKSeF")!.Value);
        Assert.Equal("2026-03-09", sales[0].Element(Tns + "DataSprzedazy")!.Value);
        Assert.Equal("1", sales[1].Element(Tns + "BFK")!.Value);
        // The control sum uses the unrounded row taxes, 23 + 1.60 + 11.50 = 36.10, unlike the
        // whole numbers in the declaration.
        Assert.Equal("36.10", Value(root.Element(Tns + "Ewidencja")!.Element(Tns + "SprzedazCtrl")!, "PodatekNalezny"));
        var purchases = root.Descendants(Tns + "ZakupWiersz").ToList();
        // The two rows are H/1 and PAR/5. H/2 is unapproved and the EUR purchase is left out.
        Assert.Equal(2, purchases.Count);
        Assert.Equal("7740001454-20260305-010101010101-02", purchases.Single(x => x.Element(Tns + "DowodZakupu")!.Value == "H/1").Element(Tns + "NrKSeF")!.Value);
        var manual = purchases.Single(x => x.Element(Tns + "DowodZakupu")!.Value == "PAR/5");
        Assert.Null(manual.Element(Tns + "NrKSeF"));
        Assert.Equal("1", manual.Element(Tns + "BFK")!.Value);
        Assert.Equal("5.75", manual.Element(Tns + "K_43")!.Value);
        // A second Database on the same file counts what was saved, and only H/2 is still
        // unreviewed.
        Assert.Equal(1, service.GetUnreviewedCostsCount(new Database(Path.Combine(folder.Path, "faktury.db")), 2026, 3));

        var path = Path.Combine(folder.Path, "JPK_V7M_2026_03.xml");
        service.SaveToFile(document, path);
        var bytes = File.ReadAllBytes(path);
        // 0xEF would be the first byte of a UTF-8 byte order mark.
        Assert.NotEqual(0xEF, bytes[0]);
        // The Polish letters must appear literally as UTF-8 text under the tns prefix.
        Assert.Contains("<tns:NazwaKontrahenta>Gęślarz Józef</tns:NazwaKontrahenta>", Encoding.UTF8.GetString(bytes));
    }

    [Fact]
    public void CorrectionDeclarationCarriesItsReasonAndARefundNeedsATerm()
    {
        using var folder = new TempFolder();
        var db = new Database(Path.Combine(folder.Path, "faktury.db"));
        var parameters = March();
        // Purpose 2 marks a correction, which carries its reason in P_ORDZU.
        parameters.CelZlozenia = 2;
        parameters.P_ORDZU = "Pominięta faktura";
        parameters.P_39 = 100m;
        parameters.P_54 = 60m;
        parameters.TerminZwrotu = "P_55";

        var declaration = new JpkV7MService().Generate(parameters, db).Root!.Element(Tns + "Deklaracja")!;

        Assert.Equal("Pominięta faktura", Value(declaration, "P_ORDZU"));
        Assert.Equal("100", Value(declaration, "P_39"));
        // With an empty database the only amount is the 100 carried in through P_39, so P_53 is
        // 100 too.
        Assert.Equal("100", Value(declaration, "P_53"));
        Assert.Equal("60", Value(declaration, "P_54"));
        // TerminZwrotu names which refund-term field to set, and that field is written as 1.
        Assert.Equal("1", Value(declaration, "P_55"));
        // Whatever is not refunded is carried on: 100 − 60 = 40.
        Assert.Equal("40", Value(declaration, "P_62"));

        // A refund without a term must be refused.
        parameters.TerminZwrotu = null;
        Assert.Contains("termin zwrotu", Assert.Throws<InvalidOperationException>(() => new JpkV7MService().Generate(parameters, db)).Message);
    }

    [Theory]
    [InlineData(nameof(JpkV7MParams.P_39), -1, "nie mogą być ujemne")]
    [InlineData(nameof(JpkV7MParams.P_46), 1, "P_46")]
    [InlineData(nameof(JpkV7MParams.P_49), 1, "P_49")]
    [InlineData(nameof(JpkV7MParams.P_54), 1, "P_54 nie może przekraczać P_53")]
    public void JpkV7MRefusesAmountsTheDeclarationDoesNotAllow(string field, int value, string message)
    {
        using var folder = new TempFolder();
        var parameters = March();
        // The boxed int is cast to decimal first, because reflection SetValue does not convert an
        // int for a decimal property and would throw.
        typeof(JpkV7MParams).GetProperty(field)!.SetValue(parameters, (decimal)value);

        // The P_54 case fails because the database is empty. P_53 is then 0, and a refund of 1
        // exceeds it.
        var error = Assert.Throws<InvalidOperationException>(() => new JpkV7MService().Generate(parameters, new Database(Path.Combine(folder.Path, "faktury.db"))));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void NipChecksumIsChecked()
    {
        // Dashes are accepted. Changing the last digit, dropping a digit or passing null all fail.
        Assert.True(JpkV7MService.IsNipChecksumValid("526-025-02-74"));
        Assert.False(JpkV7MService.IsNipChecksumValid("5260250275"));
        Assert.False(JpkV7MService.IsNipChecksumValid("526025027"));
        Assert.False(JpkV7MService.IsNipChecksumValid(null));
    }
}
