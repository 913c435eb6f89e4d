/*
 * Exercises the warehouse repository against a real database file, with an invoice database opened
 * on the same path so catalog, invoice and cost data can be checked alongside the stock. Each test
 * builds its state through public calls: purchase receipts, linked sale invoices, corrections,
 * manual movements and cancellations. It then asserts quantities, moving-average values, generated
 * documents and the rejections with their messages. The helpers build receipt sources and import
 * lines with defaults that each test overrides only where a case needs it.
 */
using Fakturki.Data;
using Fakturki.Models;
using Fakturki.Services;
using Xunit;

namespace PrinoNex.Tests;

public class WarehouseTests
{
    private static readonly DateTime March = new(2026, 3, 2);

    /// <summary>
    /// Both objects point at one file inside the temporary folder, so rows written through one are
    /// visible to the other.
    /// </summary>
    private static (Database Db, WarehouseRepository Repo) Open(TempFolder folder)
    {
        var path = Path.Combine(folder.Path, "faktury.db");
        return (new Database(path), new WarehouseRepository(path));
    }

    /// <summary>
    /// The document number is derived from the key, so "K-1" gives "H/K-1".
    /// </summary>
    private static WarehouseReceiptSource Source(string key, DateTime date) => new()
    {
        SourceType = "KSeF", SourceKey = key, DocumentNumber = "H/" + key, DocumentDate = date, SupplierName = "Hurtownia Ćma", SupplierNip = "7740001454"
    };

    /// <summary>
    /// The line key defaults to "1", so a second line in the same import is given key "2" to keep
    /// the source lines distinct.
    /// </summary>
    private static WarehouseImportLine Line(string name, decimal quantity, decimal price, decimal original = 0, string key = "1", string sku = "", long? productId = null) => new()
    {
        SourceLineKey = key, SourceName = name, ProductName = name, Quantity = quantity, OriginalQuantity = original, PurchasePriceNet = price, VatRate = 23m, Unit = "szt",
        Sku = sku, WarehouseProductId = productId
    };

    [Fact]
    public void ReceiptFromAPurchaseInvoiceAddsStockAtMovingAverageAndLinksTheCatalog()
    {
        using var folder = new TempFolder();
        var (db, repo) = Open(folder);
        db.SavePozycjaKatalogowa(new PozycjaKatalogowa { Nazwa = "Sok jabłkowy", JednostkaMiary = "szt", CenaNetto = 4m, StawkaVat = 23m });

        // The first import takes only 6 of the 10 invoiced units. The juice is matched to the
        // existing catalog entry, so the catalog still holds two entries at the end.
        repo.ImportReceipt(Source("K-1", March), new[] { Line("Sok jabłkowy", 6, 2m, original: 10), Line("Woda", 5, 1m, key: "2") });
        var id = repo.GetProducts().Single(x => x.Name == "Sok jabłkowy").Id;
        // A second import from the same source and line adds the remaining 4, passing the product
        // id so it lands on the same stock item.
        repo.ImportReceipt(Source("K-1", March), new[] { Line("Sok jabłkowy", 4, 2m, original: 10, productId: id) });
        repo.ImportReceipt(Source("K-2", March.AddDays(1)), new[] { Line("Sok jabłkowy", 10, 3m, sku: "MAG-000001") });

        Assert.Equal(2, repo.GetProducts().Count);
        var juice = repo.GetProducts().Single(x => x.Id == id);
        Assert.Equal("MAG-000001", juice.Sku);
        // Quantity is 6 + 4 + 10 = 20 and value is 6·2 + 4·2 + 10·3 = 50, so the moving average is
        // 50 / 20 = 2.5. The last price is taken from the newest receipt.
        Assert.Equal(20m, juice.Quantity);
        Assert.Equal(50m, juice.StockValueNet);
        Assert.Equal(2.5m, juice.AveragePurchasePriceNet);
        Assert.Equal(3m, juice.LastPurchasePriceNet);
        Assert.Equal("Hurtownia Ćma", juice.LastSupplierName);
        // Both partial receipts of line "1" are summed, 6 + 4 = 10.
        Assert.Equal(10m, repo.GetImportedQuantities("KSeF", "K-1")["1"]);
        Assert.True(repo.HasImported("KSeF", "K-2"));

        var catalog = db.GetKatalogPozycji();
        Assert.Equal(2, catalog.Count);
        Assert.Equal(juice.Id, catalog.Single(x => x.Nazwa == "Sok jabłkowy").WarehouseProductId);
        Assert.True(catalog.Single(x => x.Nazwa == "Woda").IsWarehouseItem);
        var documents = repo.GetDocuments();
        // Only two receipt documents exist although three imports ran, because the repeated K-1
        // import is added to its first document.
        Assert.Equal(new[] { "PZ", "PZ" }, documents.Select(x => x.Type));
        // 6 juice + 5 water + 4 juice = 15 on the K-1 document.
        Assert.Equal(15m, documents.Single(x => x.Number == "PZ/1/2026").Quantity);
        Assert.Equal(3, repo.GetProductHistory(juice.Id).Count);
    }

    [Fact]
    public void ReceiptCannotExceedTheInvoiceOrUseAMissingProduct()
    {
        using var folder = new TempFolder();
        var (_, repo) = Open(folder);
        repo.ImportReceipt(Source("K-1", March), new[] { Line("Sok", 8, 2m, original: 10) });

        var error = Assert.Throws<InvalidOperationException>(() => repo.ImportReceipt(Source("K-1", March), new[] { Line("Sok", 3, 2m, original: 10) }));
        // 8 of 10 are already received, so taking 3 more is refused and the message reports the 2
        // remaining.
        Assert.Contains("Pozostało do przyjęcia: 2", error.Message);
        Assert.Throws<InvalidOperationException>(() => repo.ImportReceipt(Source("K-2", March), new[] { Line("Sok", 1, 2m, productId: 99) }));
        Assert.Throws<InvalidOperationException>(() => repo.ImportReceipt(Source("K-3", March), new[] { Line("Sok", 0, 2m) }));
        // None of the three rejected imports changed the stock, which remains at the first 8
        // units.
        Assert.Equal(8m, Assert.Single(repo.GetProducts()).Quantity);
    }

    [Fact]
    public void InvoiceIssueTakesGoodsOffStockAndCanBeWithdrawn()
    {
        using var folder = new TempFolder();
        var (db, repo) = Open(folder);
        repo.ImportReceipt(Source("K-1", March), new[] { Line("Sok", 10, 2m) });
        var product = Assert.Single(repo.GetProducts()).Id;
        // Only the first item is linked to a stock product; the service line has no product and is
        // not checked against stock.
        var invoice = Samples.Invoice("FV/1/03/2026", March.AddDays(1), Samples.Item("Sok", 4, 5m, productId: product), Samples.Item("Usługa", 1, 50m));
        db.SaveInvoice(invoice);

        Assert.Empty(repo.GetSaleShortages(invoice.Pozycje));
        repo.SetSaleEffect(invoice.Id, true);
        repo.SyncSale(invoice.Id, invoice.Numer, invoice.DataSprzedazy, invoice.Pozycje, invoice.Nabywca.Nazwa, invoice.Nabywca.NIP);

        Assert.True(repo.GetSaleEffect(invoice.Id));
        Assert.Equal(6m, Assert.Single(repo.GetProducts()).Quantity);
        var wz = repo.GetDocuments().Single(x => x.Type == "WZ");
        Assert.True(wz.IsInvoiceGenerated);
        Assert.Equal("Gęślarz Józef", wz.ContractorName);
        // The issue is valued at cost, not at the sale price: 4 × 2.00 = 8.
        Assert.Equal(8m, wz.ValueNet); // 4 szt. po średnim koszcie 2,00
        var shortage = Assert.Single(repo.GetSaleShortages(new[] { Samples.Item("Sok", 7, 5m, productId: product) }));
        Assert.Equal(6m, shortage.Available);
        Assert.Equal(1m, shortage.Missing);
        // Excluding the invoice's own issue returns its 4 units to the available quantity, so 6 +
        // 4 = 10 is enough.
        Assert.Empty(repo.GetSaleShortages(new[] { Samples.Item("Sok", 10, 5m, productId: product) }, invoice.Id));
        // An issue generated from an invoice cannot be cancelled directly; removing the sale is
        // what reverses it.
        Assert.Contains("pochodzi z faktury", Assert.Throws<InvalidOperationException>(() => repo.CancelDocument(wz.Id, "błąd")).Message);

        repo.RemoveSale(invoice.Id);
        Assert.Equal(10m, Assert.Single(repo.GetProducts()).Quantity);
        Assert.Equal("Anulowany", repo.GetDocuments().Single(x => x.Type == "WZ").Status);
    }

    [Fact]
    public void CorrectionOfASaleReturnsTheDifferenceToStock()
    {
        using var folder = new TempFolder();
        var (db, repo) = Open(folder);
        repo.ImportReceipt(Source("K-1", March), new[] { Line("Sok", 10, 2m) });
        var product = Assert.Single(repo.GetProducts()).Id;
        var invoice = Samples.Invoice("FV/1/03/2026", March, Samples.Item("Sok", 5, 5m, productId: product));
        db.SaveInvoice(invoice);
        repo.SetSaleEffect(invoice.Id, true);
        repo.SyncSale(invoice.Id, invoice.Numer, March, invoice.Pozycje);
        // The correction lowers the sold quantity from 5 to 3 at an unchanged price.
        var line = new PozycjaFaktury { Nazwa = "Sok", StawkaVat = 23m, Ilosc = 3, CenaNetto = 5m, IloscPrzedKorekta = 5, CenaNettoPrzedKorekta = 5m, IloscPoKorekcie = 3, CenaNettoPoKorekcie = 5m, WarehouseProductId = product };

        repo.SyncSaleCorrection(99, "KOR/1", March.AddDays(2), invoice.Id, invoice.Numer, new[] { line });

        // The difference of 2 goes back on stock: 10 − 5 + 2 = 7.
        Assert.Equal(7m, Assert.Single(repo.GetProducts()).Quantity);
        // The correction document is listed first, ahead of the earlier documents.
        Assert.Equal("KOR", repo.GetDocuments()[0].Type);
        Assert.Contains(repo.GetProductHistory(product), x => x.MovementType == "PZK" && x.Quantity == 2m);
        // A correction that returns goods needs no stock, so it reports no shortage.
        Assert.Empty(repo.GetCorrectionShortages(99, new[] { line }));
    }

    [Fact]
    public void ManualMovementsReceiveIssueAndCountStock()
    {
        using var folder = new TempFolder();
        var (_, repo) = Open(folder);
        var product = repo.EnsureProduct(null, "Karton", "", "szt");
        // The first product created in an empty database receives this generated code.
        Assert.Equal("MAG-000001", product.Sku);

        repo.AddManualMovement(product.Id, "receipt", 10, 1.5m, "Znalezione na magazynie", March);
        repo.AddManualMovement(product.Id, "issue", 4, 0, "Zużycie własne", March.AddDays(1));
        // The count sets the quantity to 5 instead of adding 5: 10 − 4 = 6 becomes 5. The value
        // becomes 5 × 1.5 = 7.5.
        repo.AddManualMovement(product.Id, "correction", 5, 0, "Inwentaryzacja", March.AddDays(2));

        var stock = Assert.Single(repo.GetProducts());
        Assert.Equal(5m, stock.Quantity);
        Assert.Equal(7.5m, stock.StockValueNet);
        // Documents come back newest first, so the count appears before the issue and the receipt.
        Assert.Equal(new[] { "INW", "RW", "PW" }, repo.GetDocuments().Select(x => x.Type));
        Assert.Contains("Dostępne: 5", Assert.Throws<InvalidOperationException>(() => repo.AddManualMovement(product.Id, "issue", 6, 0, "x", March)).Message);
        // A second count of 5 on the same product is rejected.
        Assert.Throws<InvalidOperationException>(() => repo.AddManualMovement(product.Id, "correction", 5, 0, "x", March));
        Assert.Throws<InvalidOperationException>(() => repo.AddManualMovement(product.Id, "receipt", 0, 1, "x", March));
        // A blank note is rejected, as are a zero receipt quantity and a blank product name.
        Assert.Throws<InvalidOperationException>(() => repo.AddManualMovement(product.Id, "receipt", 1, 1, " ", March));
        Assert.Throws<InvalidOperationException>(() => repo.EnsureProduct(null, " ", "", "szt"));
    }

    [Fact]
    public void CancellingADocumentMayNotLeaveStockNegative()
    {
        using var folder = new TempFolder();
        var (_, repo) = Open(folder);
        repo.ImportReceipt(Source("K-1", March), new[] { Line("Sok", 10, 2m) });
        var product = Assert.Single(repo.GetProducts()).Id;
        repo.AddManualMovement(product, "issue", 6, 0, "Zużycie", March.AddDays(1));
        var receipt = repo.GetDocuments().Single(x => x.Type == "PZ");
        var issue = repo.GetDocuments().Single(x => x.Type == "RW");

        // With 6 of the 10 received units already issued, cancelling the receipt would leave −6,
        // so it is refused.
        Assert.Contains("stan ujemny", Assert.Throws<InvalidOperationException>(() => repo.CancelDocument(receipt.Id, "pomyłka")).Message);
        Assert.Throws<InvalidOperationException>(() => repo.CancelDocument(issue.Id, " "));

        // Cancelling in reverse order works: the issue restores 10, then the receipt takes stock
        // back to 0.
        repo.CancelDocument(issue.Id, "pomyłka");
        repo.CancelDocument(receipt.Id, "pomyłka");

        Assert.Equal(0m, Assert.Single(repo.GetProducts()).Quantity);
        Assert.All(repo.GetDocuments(), x => Assert.Equal("Anulowany", x.Status));
        // After the receipt is cancelled the source no longer counts as imported.
        Assert.False(repo.HasImported("KSeF", "K-1"));
        Assert.Contains("już anulowany", Assert.Throws<InvalidOperationException>(() => repo.CancelDocument(issue.Id, "znowu")).Message);
    }

    [Fact]
    public void ReportShowsMarginOfSoldGoodsAndLowStock()
    {
        using var folder = new TempFolder();
        var (db, repo) = Open(folder);
        repo.ImportReceipt(Source("K-1", March), new[] { Line("Sok", 10, 2m), Line("Woda", 1, 1m, key: "2") });
        var juice = repo.GetProducts().Single(x => x.Name == "Sok").Id;
        var invoice = Samples.Invoice("FV/1/03/2026", March.AddDays(3), Samples.Item("Sok", 4, 5m, productId: juice));
        db.SaveInvoice(invoice);
        repo.SetSaleEffect(invoice.Id, true);
        repo.SyncSale(invoice.Id, invoice.Numer, invoice.DataSprzedazy, invoice.Pozycje);

        // Covers all of March with a low-stock threshold of 2.
        var report = repo.GetWarehouseReport(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), 2m);

        var row = Assert.Single(report.ProfitRows);
        Assert.Equal("Sok", row.ProductName);
        Assert.Equal(4m, row.QuantitySold);
        Assert.Equal(20m, row.SalesNet);
        // Sales are 4 × 5 = 20 and cost of goods is 4 × 2 = 8, so the margin is (20 − 8) / 20 =
        // 60%.
        Assert.Equal(8m, row.CostOfGoodsNet);
        Assert.Equal(60m, row.MarginPercent);
        // Only the water, with 1 unit, is below the threshold; the juice has 6 left.
        Assert.Equal("Woda", Assert.Single(report.StockAlerts).ProductName);
        // A period with no sales gives no profit rows, and a range ending before it starts throws.
        Assert.Empty(repo.GetWarehouseReport(new DateTime(2026, 4, 1), new DateTime(2026, 4, 30), 0m).ProfitRows);
        Assert.Throws<InvalidOperationException>(() => repo.GetWarehouseReport(March, March.AddDays(-1), 0m));
    }

    [Fact]
    public void PurchaseFromOutsideKsefCanBookTheCostAndTheReceiptTogether()
    {
        using var folder = new TempFolder();
        var (db, repo) = Open(folder);
        var source = new WarehouseReceiptSource { SourceType = "ManualPurchase", SourceKey = "7740001454|P/1", DocumentNumber = "P/1", DocumentDate = March, SupplierName = "Targ", SupplierNip = "7740001454" };
        var goods = Line("Sok", 5, 2m);
        var service = Line("Dowóz", 1, 10m, key: "2");

        // Only the goods line enters stock, while costs are booked from both lines: 5 × 2 + 1 × 10
        // = 20.
        repo.ImportReceipt(source, new[] { goods }, addManualPurchaseToCosts: true, manualCostLines: new[] { goods, service });

        Assert.Equal(5m, Assert.Single(repo.GetProducts()).Quantity);
        var cost = Assert.Single(db.GetKoszty());
        Assert.True(cost.IsManualPurchase);
        Assert.Equal(20m, cost.NetAmount);
        Assert.True(repo.HasActiveSourceDocument("ManualPurchase", "7740001454|P/1"));
        // The cost tied to the receipt cannot be deleted on its own; the error message points to
        // cancelling instead.
        Assert.Contains("anuluj", Assert.Throws<InvalidOperationException>(() => db.DeleteManualPurchaseCost(cost.FakturaKsefId)).Message);
        // Booking a purchase cost is refused when the source is a KSeF document.
        Assert.Throws<InvalidOperationException>(() => repo.ImportReceipt(Source("K-9", March), new[] { goods }, addManualPurchaseToCosts: true));
    }
}
