/*
 * Tests the SQLite-backed Database, each test against a fresh database file in its own temporary
 * folder, so no state carries between tests. A typical test saves data through the Database, reads
 * it back both as a full record and as a list row, and checks the derived totals, statuses and the
 * locks that refuse editing or deleting. Samples supplies ready invoices and items. The last test
 * builds an older schema by hand and checks that opening it keeps the old rows and accepts new
 * data.
 */
using Fakturki.Data;
using Fakturki.Models;
using Microsoft.Data.Sqlite;
using Xunit;

namespace PrinoNex.Tests;

public class DatabaseTests
{
    /// <summary>
    /// Each call makes a new database file under the test's folder. The folder is removed when its
    /// using ends.
    /// </summary>
    private static Database Open(TempFolder folder) => new(Path.Combine(folder.Path, "faktury.db"));

    [Fact]
    public void SavedInvoiceReadsBackWithItemsDepositsAndTotals()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        // The invoice mixes a net-priced item, 10 × 2.50 at 23%, with a gross-priced service of
        // 123.00 at 23%. This exercises both price modes in the totals.
        var invoice = Samples.Invoice("FV/1/03/2026", new DateTime(2026, 3, 10),
            Samples.Item("Sok jabłkowy", 10, 2.50m),
            new PozycjaFaktury { Nazwa = "Usługa", Ilosc = 1, CenaBrutto = 123m, TrybCeny = "Brutto", StawkaVat = 23m, JednostkaMiary = "usł" });
        invoice.WartoscOpakowanWydanych = 5m;
        invoice.WartoscOpakowanZwroconych = 1m;
        invoice.Uwagi = "Dostawa do magazynu";

        db.SaveInvoice(invoice);

        var read = db.GetFakturaById(invoice.Id);
        Assert.Equal("FV/1/03/2026", read.Numer);
        Assert.Equal("Gęślarz Józef", read.Nabywca.Nazwa);
        Assert.Equal("PL61109010140000071219812874", read.Sprzedawca.Konto);
        // The due date and seller account come from Samples. The due date lies 14 days after the
        // issue date.
        Assert.Equal(new DateTime(2026, 3, 24), read.TerminPlatnosci);
        Assert.Equal("Dostawa do magazynu", read.Uwagi);
        Assert.Equal(2, read.Pozycje.Count);
        Assert.Equal("Brutto", read.Pozycje[1].TrybCeny);
        Assert.Equal("usł", read.Pozycje[1].JednostkaMiary);
        Assert.Equal(125m, read.SumaNetto);      // 25,00 + 100,00 netto z 123,00 brutto
        Assert.Equal(28.75m, read.SumaVat);      // 5,75 + 23,00
        Assert.Equal(157.75m, read.RazemDoZaplaty); // 153,75 + 5 - 1

        // The list row carries its own stored totals and buyer name. With no KSeF submission yet,
        // the invoice can still be sent.
        var row = Assert.Single(db.GetFaktury());
        Assert.Equal(157.75m, row.RazemDoZaplaty);
        Assert.Equal("Gęślarz Józef", row.NabywcaNazwa);
        Assert.True(row.CanSendToKsef);
        // The number lookup ignores surrounding spaces and letter case. The invoice's own id
        // doesn't count as another invoice with that number.
        Assert.True(db.InvoiceNumberExists(" fv/1/03/2026 "));
        Assert.False(db.InvoiceNumberExistsForOtherInvoice("FV/1/03/2026", invoice.Id));
    }

    [Fact]
    public void CorrectionKeepsStateBeforeAndAfterAndProtectsTheOriginal()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        var original = Samples.Invoice("FV/1/03/2026", new DateTime(2026, 3, 10), Samples.Item("Sok", 10, 2.50m));
        db.SaveInvoice(original);
        // The correction line goes from 10 to 8 units at an unchanged 2.50 net. Ilosc and
        // CenaNetto hold the after-state as well.
        var correction = Samples.Invoice("KOR/FV/1/03/2026", new DateTime(2026, 3, 20), new PozycjaFaktury
        {
            Nazwa = "Sok", StawkaVat = 23m, Ilosc = 8, CenaNetto = 2.50m,
            IloscPrzedKorekta = 10, CenaNettoPrzedKorekta = 2.50m, IloscPoKorekcie = 8, CenaNettoPoKorekcie = 2.50m
        });
        correction.CzyKorekta = true;
        correction.FakturaKorygowanaId = original.Id;
        correction.NumerFakturyKorygowanej = original.Numer;
        correction.DataWystawieniaFakturyKorygowanej = original.DataWystawienia;
        correction.PowodKorekty = "Zwrot 2 szt.";

        db.SaveInvoice(correction);

        var read = db.GetFakturaById(correction.Id);
        Assert.True(read.CzyKorekta);
        Assert.Equal(original.Id, read.FakturaKorygowanaId);
        Assert.Equal("FV/1/03/2026", read.NumerFakturyKorygowanej);
        Assert.Equal(new DateTime(2026, 3, 10), read.DataWystawieniaFakturyKorygowanej);
        Assert.Equal("Zwrot 2 szt.", read.PowodKorekty);
        var line = Assert.Single(read.Pozycje);
        // The net difference is (8 − 10) × 2.50 = −5.00. VAT at 23% of it is −1.15.
        Assert.Equal(-5m, line.WartoscNettoKorekty(false) - line.WartoscNettoKorekty(true));
        Assert.Equal(-1.15m, line.VatKorekty(false) - line.VatKorekty(true));
        // The row total is the net plus VAT difference: −5.00 − 1.15 = −6.15.
        var row = db.GetFaktury().Single(x => x.Id == correction.Id);
        Assert.Equal("Faktura korygująca", row.TypDokumentu);
        Assert.Equal(-6.15m, row.RazemDoZaplaty); // the correction's own amount, not the gross after it
        Assert.Equal("Zapłacona", row.StatusPlatnosci); // nothing to collect, though past the original's due date

        // The original can't be deleted while a correction refers to it. Deleting the correction
        // first frees it.
        var error = Assert.Throws<InvalidOperationException>(() => db.DeleteInvoice(original.Id));
        Assert.Contains("istnieje korekta", error.Message);
        db.DeleteInvoice(correction.Id);
        db.DeleteInvoice(original.Id);
        Assert.Empty(db.GetFaktury());
    }

    [Fact]
    public void NextInvoiceNumberFollowsThePatternAndSkipsUsedNumbers()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        var march = new DateTime(2026, 3, 5);
        Assert.Equal("FV/1/03/2026", db.GetNextInvoiceNumber("FV/{NR}/{MM}/{YYYY}", march));

        db.SaveInvoice(Samples.Invoice("FV/1/03/2026", march, Samples.Item("A", 1, 1)));
        db.SaveInvoice(Samples.Invoice("FV/3/03/2026", march, Samples.Item("A", 1, 1)));

        // With numbers 1 and 3 used, the lowest free number, 2, is given. The month goes in two
        // digits, and a new month starts again at 1.
        Assert.Equal("FV/2/03/2026", db.GetNextInvoiceNumber("FV/{NR}/{MM}/{YYYY}", march));
        Assert.Equal("FV/1/04/2026", db.GetNextInvoiceNumber("FV/{NR}/{MM}/{YYYY}", march.AddMonths(1)));
    }

    [Fact]
    public void PaymentIsRecordedAndTheRemainderFollows()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        var invoice = Samples.Invoice("FV/1/03/2026", new DateTime(2026, 3, 10), Samples.Item("Sok", 10, 10m));
        db.SaveInvoice(invoice);

        // 10 × 10.00 net at 23% is 123.00 gross. Paying 23.00 leaves 100.00 and marks the invoice
        // partly paid with a payment date.
        db.SetPayment(invoice.Id, 23m);
        var row = Assert.Single(db.GetFaktury());
        Assert.Equal(23m, row.KwotaZaplacona);
        Assert.Equal(100m, row.PozostaloDoZaplaty);
        Assert.Equal("Częściowo zapłacona", row.StatusPlatnosci);
        Assert.NotNull(row.DataOstatniejWplaty);

        // Paying the row's full total brings the remainder to zero and the status to paid.
        db.SetPayment(invoice.Id, row.RazemDoZaplaty);
        row = Assert.Single(db.GetFaktury());
        Assert.Equal(0m, row.PozostaloDoZaplaty);
        Assert.Equal("Zapłacona", row.StatusPlatnosci);
    }

    [Fact]
    public void InvoiceInKsefOrPendingThereCannotBeEditedOrDeleted()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        var sent = Samples.Invoice("FV/1/03/2026", new DateTime(2026, 3, 10), Samples.Item("Sok", 1, 10m));
        var pending = Samples.Invoice("FV/2/03/2026", new DateTime(2026, 3, 10), Samples.Item("Sok", 1, 10m));
        db.SaveInvoice(sent);
        db.SaveInvoice(pending);

        // Storing a KSeF number and UPO path makes the submission lookup report the invoice as
        // accepted. A submission saved as Oczekuje counts as pending.
        db.UpdateKsefData(sent.Id, "5260250274-20260310-0102030405-AB", "upo.xml");
        db.SaveKsefSubmission(new KsefSubmission { InvoiceId = pending.Id, Status = "Oczekuje", SubmittedAt = DateTime.Now });

        Assert.Equal(pending.Id, Assert.Single(db.GetPendingKsefSubmissions()).InvoiceId);
        Assert.Equal("Przyjęta", db.GetKsefSubmission(sent.Id).Status);
        var rows = db.GetFaktury();
        Assert.False(rows.Single(x => x.Id == sent.Id).CanSendToKsef);
        Assert.True(rows.Single(x => x.Id == pending.Id).KsefSubmissionPending);

        // The change is made only in the object in memory. The refused update leaves the stored
        // buyer as it was, as the read-back below checks.
        sent.Nabywca.Nazwa = "Zmieniony";
        Assert.Throws<InvalidOperationException>(() => db.UpdateInvoice(sent));
        Assert.Throws<InvalidOperationException>(() => db.UpdateInvoice(pending));
        Assert.Contains("wysłanej do KSeF", Assert.Throws<InvalidOperationException>(() => db.DeleteInvoice(sent.Id)).Message);
        Assert.Contains("wymaga sprawdzenia", Assert.Throws<InvalidOperationException>(() => db.DeleteInvoice(pending.Id)).Message);
        Assert.Equal("Gęślarz Józef", db.GetFakturaById(sent.Id).Nabywca.Nazwa);

        // A later submission with status Odrzucona replaces the pending state, so the invoice can
        // be edited again.
        db.SaveKsefSubmission(new KsefSubmission { InvoiceId = pending.Id, Status = "Odrzucona", SubmittedAt = DateTime.Now });
        pending.Pozycje[0].Ilosc = 3;
        db.UpdateInvoice(pending);
        Assert.Equal(3m, db.GetFakturaById(pending.Id).Pozycje.Single().Ilosc);
    }

    [Fact]
    public void ContractorsAreSavedFoundAsDuplicatesVerifiedAndDeleted()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        // The first contractor has surrounding spaces in its name and dashes in its NIP. The
        // second has no NIP and a two-line address.
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = " Gęślarz Józef ", NIP = "774-000-14-54", Adres = "ul. Długa 5", Email = "jozef@example.pl" });
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Bez NIP", Adres = "Rynek 1\n00-950 Warszawa" });

        var saved = db.GetKontrahenci();
        // Names come back trimmed and sorted by name.
        Assert.Equal(new[] { "Bez NIP", "Gęślarz Józef" }, saved.Select(x => x.Nazwa));
        var jozef = saved[1];
        // A contractor is not its own duplicate. Duplicates match by NIP digits regardless of
        // dashes. Without a NIP they match by name ignoring case and by address ignoring repeated
        // spaces.
        Assert.Null(db.FindDuplicateKontrahent(jozef));
        Assert.Equal(jozef.Id, db.FindDuplicateKontrahent(new KartotekaKontrahenta { Nazwa = "Inna nazwa", NIP = "7740001454" })?.Id);
        Assert.Equal(saved[0].Id, db.FindDuplicateKontrahent(new KartotekaKontrahenta { Nazwa = "bez nip", Adres = "Rynek  1\n00-950 Warszawa" })?.Id);

        var checkedAt = new DateTime(2026, 3, 1, 12, 0, 0);
        // The count is the number of contractors updated for that NIP: one for the saved NIP, none
        // for an unknown number. The risk code Clear shows as the no-warnings label.
        Assert.Equal(1, db.UpdateKontrahentVerification("7740001454", "Czynny", checkedAt, "0000012345", "Clear", "", checkedAt));
        Assert.Equal(0, db.UpdateKontrahentVerification("123", "Czynny", checkedAt, "", "", "", null));
        jozef = db.GetKontrahenci().Single(x => x.Id == jozef.Id);
        Assert.Equal("Czynny", jozef.VatStatus);
        Assert.Equal("✓ Brak ostrzeżeń", jozef.KrsRiskLabel);

        jozef.Telefon = "600100200";
        db.SaveKontrahent(jozef);
        Assert.Equal("600100200", db.GetKontrahenci().Single(x => x.Id == jozef.Id).Telefon);
        db.DeleteKontrahent(jozef.Id);
        Assert.Single(db.GetKontrahenci());
    }

    [Fact]
    public void CatalogItemsAreSavedUpdatedAndDeleted()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        db.SavePozycjaKatalogowa(new PozycjaKatalogowa { Nazwa = "Woda 0,5 l", JednostkaMiary = "szt", CenaNetto = 1.20m, StawkaVat = 8m });
        db.SavePozycjaKatalogowa(new PozycjaKatalogowa { Nazwa = "Transport", JednostkaMiary = "usł", CenaNetto = 50m, StawkaVat = 23m });

        var items = db.GetKatalogPozycji();
        // Catalogue items come back sorted by name.
        Assert.Equal(new[] { "Transport", "Woda 0,5 l" }, items.Select(x => x.Nazwa));
        var water = items[1];
        Assert.Equal(8m, water.StawkaVat);
        // An item not marked as a warehouse item is labelled as a service.
        Assert.Equal("Usługa", water.TypeLabel);

        water.CenaNetto = 1.35m;
        water.IsWarehouseItem = true;
        water.WarehouseProductId = 7;
        // Saving an item that already has an id updates it. Marking it as a warehouse item
        // switches its label to goods.
        db.SavePozycjaKatalogowa(water);
        water = db.GetKatalogPozycji().Single(x => x.Id == water.Id);
        Assert.Equal(1.35m, water.CenaNetto);
        Assert.Equal(7, water.WarehouseProductId);
        Assert.Equal("Towar", water.TypeLabel);

        db.DeletePozycjaKatalogowa(water.Id);
        Assert.Equal("Transport", Assert.Single(db.GetKatalogPozycji()).Nazwa);
    }

    /// <summary>
    /// Builds a KSeF purchase record whose gross is net + VAT, bought by the company the tests use.
    /// </summary>
    private static FakturaKsef Purchase(string ksef, string number, DateTime date, string sellerNip, decimal net, decimal vat, string currency = "PLN") => new()
    {
        KsefNumber = ksef, InvoiceNumber = number, IssueDate = date, InvoicingDate = date, SellerNip = sellerNip,
        SellerName = "Hurtownia Ćma", BuyerNip = "5260250274", BuyerName = "Żółta Łódka", NetAmount = net, VatAmount = vat,
        GrossAmount = net + vat, Currency = currency, InvoiceType = "VAT", InvoiceHash = "aGFzaA=="
    };

    [Fact]
    public void KsefPurchasesBecomeCostsClassifiedByTheSellersRuleWithoutDuplicates()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        // The rule's NIP is stored as digits only. A 50% VAT deduction of 23.00 later gives 11.50
        // deductible.
        db.SaveRegulaKosztu(new RegulaKosztu { SprzedawcaNip = "774-000-14-54", SprzedawcaNazwa = "Hurtownia Ćma", Kategoria = "Towary handlowe", ProcentKosztu = 100, ProcentOdliczeniaVat = 50 });
        var march = new DateTime(2026, 3, 3);

        // The second seller has no rule, so its cost comes out unassigned. The first seller's rule
        // sets its category, and its status stays to be checked.
        db.SaveKsefPurchaseInvoices(new[]
        {
            Purchase("7740001454-20260303-AAAAAA-01", "H/1", march, "774-000-14-54", 100m, 23m),
            Purchase("1111111111-20260303-BBBBBB-02", "X/9", march.AddDays(1), "1111111111", 10m, 2.30m)
        });

        var costs = db.GetKoszty(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        Assert.Equal(2, costs.Count);
        var ruled = costs.Single(x => x.InvoiceNumber == "H/1");
        Assert.Equal("7740001454", ruled.SellerNip);
        Assert.Equal("Towary handlowe", ruled.Category);
        Assert.Equal("Do sprawdzenia", ruled.Status);
        Assert.Equal(11.50m, ruled.DeductibleVat);
        Assert.Equal("Nieprzypisany", costs.Single(x => x.InvoiceNumber == "X/9").Category);

        ruled.Status = "Zatwierdzony";
        ruled.Category = "Materiały";
        ruled.IsPaid = true;
        ruled.PaymentDate = march;
        db.UpdateKoszt(ruled);
        // Re-importing the same KSeF number adds no second cost. It keeps the user's status,
        // category and payment, and the dashless NIP still matches the rule.
        db.SaveKsefPurchaseInvoices(new[] { Purchase("7740001454-20260303-AAAAAA-01", "H/1", march, "7740001454", 100m, 23m) });

        ruled = Assert.Single(db.GetKoszty(), x => x.InvoiceNumber == "H/1");
        Assert.Equal("Zatwierdzony", ruled.Status);
        Assert.Equal("Materiały", ruled.Category);
        Assert.Equal("Zapłacona", ruled.PaymentStatus);
        Assert.Equal(2, db.GetKoszty().Count);
        // With a start date after both purchases and no end date, nothing is returned.
        Assert.Empty(db.GetKoszty(new DateTime(2026, 4, 1), null));
        Assert.Equal("7740001454", Assert.Single(db.GetRegulyKosztow()).SprzedawcaNip);
        Assert.Equal(50m, db.GetRegulaKosztu("7740001454")!.ProcentOdliczeniaVat);
    }

    [Fact]
    public void CostRulesAndClassificationRejectWrongValues()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        // A NIP must have ten digits and a category can't be blank. A percentage above 100 is
        // refused. A failed save stores nothing.
        Assert.Throws<ArgumentException>(() => db.SaveRegulaKosztu(new RegulaKosztu { SprzedawcaNip = "123456789", Kategoria = "Biuro" }));
        Assert.Throws<ArgumentException>(() => db.SaveRegulaKosztu(new RegulaKosztu { SprzedawcaNip = "7740001454", Kategoria = " " }));
        Assert.Throws<ArgumentOutOfRangeException>(() => db.SaveRegulaKosztu(new RegulaKosztu { SprzedawcaNip = "7740001454", Kategoria = "Biuro", ProcentKosztu = 101 }));
        Assert.Empty(db.GetRegulyKosztow());

        db.SaveKsefPurchaseInvoices(new[] { Purchase("K-1", "H/1", new DateTime(2026, 3, 3), "7740001454", 100m, 23m) });
        var cost = Assert.Single(db.GetKoszty());
        // The deduction percentage must lie in range. A cost pointing at a KSeF record id that
        // doesn't exist can't be updated.
        cost.VatDeductionPercent = -1;
        Assert.Throws<ArgumentOutOfRangeException>(() => db.UpdateKoszt(cost));
        cost.VatDeductionPercent = 100;
        cost.FakturaKsefId = 999;
        Assert.Throws<InvalidOperationException>(() => db.UpdateKoszt(cost));
    }

    [Fact]
    public void KsefPurchaseRecordKeepsItsXmlAndMetadata()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        db.SaveKsefPurchaseInvoices(new[] { Purchase("K-1", "H/1", new DateTime(2026, 3, 3), "7740001454", 100m, 23m) });
        // A purchase saved from metadata has no XML until SaveKsefInvoiceXml adds it.
        Assert.Null(db.GetKsefInvoiceXml("K-1"));

        db.SaveKsefInvoiceXml("K-1", "<Faktura><Fa><P_2>H/1</P_2></Fa></Faktura>");

        Assert.Contains("<P_2>H/1</P_2>", db.GetKsefInvoiceXml("K-1"));
        var meta = db.GetKsefInvoiceMetadata("K-1")!;
        Assert.Equal("H/1", meta.InvoiceNumber);
        Assert.Equal(new DateTime(2026, 3, 3), meta.IssueDate);
        Assert.Equal("aGFzaA==", meta.InvoiceHash);
        Assert.Null(db.GetKsefInvoiceMetadata("K-2"));
        // XML can be saved only for a known KSeF number, and blank XML is refused.
        Assert.Throws<InvalidOperationException>(() => db.SaveKsefInvoiceXml("K-2", "<x/>"));
        Assert.Throws<ArgumentException>(() => db.SaveKsefInvoiceXml("K-1", " "));
    }

    [Fact]
    public void ManualPurchaseCostIsSavedOnceAndOnlyItCanBeDeleted()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        var source = new WarehouseReceiptSource { SourceType = "ManualPurchase", DocumentNumber = "P/7", DocumentDate = new DateTime(2026, 3, 4), SupplierName = "Targ", SupplierNip = "7740001454" };
        var lines = new List<WarehouseImportLine>
        {
            new() { ProductName = "Papier", Quantity = 2, PurchasePriceNet = 10m, VatRate = 23m, Unit = "ryza" },
            new() { ProductName = "Pominięta", Quantity = 1, PurchasePriceNet = 5m, VatRate = 23m, Include = false }
        };

        // Only lines with Include set count: 2 × 10.00 net at 23% gives 24.60 gross, and the line
        // keeps its unit. Saving the same source twice is refused.
        var id = db.SaveManualPurchaseCost(source, lines);

        var cost = Assert.Single(db.GetKoszty());
        Assert.True(cost.IsManualPurchase);
        Assert.Equal("Do klasyfikacji", cost.Status);
        Assert.Equal(24.60m, cost.GrossAmount);
        Assert.Equal("ryza", Assert.Single(db.GetManualPurchaseCostLines((int)id)).Unit);
        Assert.Contains("już zapisana", Assert.Throws<InvalidOperationException>(() => db.SaveManualPurchaseCost(source, lines)).Message);

        db.SaveKsefPurchaseInvoices(new[] { Purchase("K-1", "H/1", new DateTime(2026, 3, 3), "7740001454", 100m, 23m) });
        var ksef = db.GetKoszty().Single(x => !x.IsManualPurchase);
        // DeleteManualPurchaseCost refuses a cost that came from KSeF. It removes only the manual
        // one.
        Assert.Throws<InvalidOperationException>(() => db.DeleteManualPurchaseCost(ksef.FakturaKsefId));

        db.DeleteManualPurchaseCost((int)id);
        Assert.Equal("H/1", Assert.Single(db.GetKoszty()).InvoiceNumber);
    }

    [Fact]
    public void PackagingNotesAreNumberedSavedAndSummed()
    {
        using var folder = new TempFolder();
        var db = Open(folder);
        var date = new DateTime(2026, 3, 10);
        // Note numbers run per year as NO/year/four-digit sequence.
        var number = db.GetNextPackagingNoteNumber(date);
        Assert.Equal("NO/2026/0001", number);
        var note = new NotaOpakowaniowa
        {
            Numer = number, DataWystawienia = date, NumerFaktury = "FV/1/03/2026",
            Wystawca = new Kontrahent { Nazwa = "Żółta Łódka", NIP = "5260250274", Adres = "Warszawa" },
            Odbiorca = new Kontrahent { Nazwa = "Gęślarz Józef", NIP = "7740001454", Adres = "Łódź" },
            Pozycje =
            {
                new PozycjaKaucji { RodzajOperacji = "Wydane", RodzajOpakowania = "Butelka szklana", Pojemnosc = "0,5 l", Ilosc = 20, KaucjaJednostkowa = 0.50m },
                new PozycjaKaucji { RodzajOperacji = "Zwrócone", RodzajOpakowania = "Transporter", Ilosc = 2, KaucjaJednostkowa = 2m }
            }
        };

        db.SavePackagingNote(note);

        // Issued packaging is 20 × 0.50 = 10.00 and returned is 2 × 2.00 = 4.00. This note is
        // typed as a debit note.
        var saved = Assert.Single(db.GetPackagingNotes());
        Assert.Equal(number, saved.Numer);
        Assert.Equal(2, saved.LiczbaPozycji);
        Assert.Equal(10m, saved.RazemWydano);
        Assert.Equal(4m, saved.RazemZwrocono);
        Assert.Equal("Nota obciążeniowa", saved.TypDokumentu);
        Assert.Equal("NO/2026/0002", db.GetNextPackagingNoteNumber(date));
        // The sequence rises after a save and starts again at 0001 in the next year.
        Assert.Equal("NO/2027/0001", db.GetNextPackagingNoteNumber(date.AddYears(1)));
        // Saving a note with the same number again fails in SQLite. A note without items or
        // parties is refused before saving.
        Assert.Throws<SqliteException>(() => db.SavePackagingNote(note));
        Assert.Throws<ArgumentException>(() => db.SavePackagingNote(new NotaOpakowaniowa { Numer = "NO/2026/0009" }));
    }
    [Fact]
    public void DatabaseFromAnOlderVersionIsUpgradedWhenOpened()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "faktury.db");
        // Builds two tables the way an older version left them, without the later columns, and
        // adds a row to each.
        using (var old = new SqliteConnection("Data Source=" + path))
        {
            old.Open();
            using var command = old.CreateCommand();
            command.CommandText = """
                CREATE TABLE FakturyKsef (Id INTEGER PRIMARY KEY AUTOINCREMENT, KsefNumber TEXT NOT NULL UNIQUE, InvoiceNumber TEXT,
                    IssueDate TEXT, InvoicingDate TEXT, SellerNip TEXT, SellerName TEXT, BuyerNip TEXT, BuyerName TEXT,
                    NetAmount REAL, VatAmount REAL, GrossAmount REAL, Currency TEXT, InvoiceType TEXT, InvoiceHash TEXT, DownloadDate TEXT);
                INSERT INTO FakturyKsef (KsefNumber, InvoiceNumber, IssueDate) VALUES ('K-OLD', 'H/0', '2025-12-01');
                CREATE TABLE Kontrahenci (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nazwa TEXT NOT NULL, NIP TEXT, Adres TEXT, DataModyfikacji TEXT NOT NULL);
                INSERT INTO Kontrahenci (Nazwa, NIP, Adres, DataModyfikacji) VALUES ('Stary klient', '7740001454', 'Łódź', '2025-12-01T10:00:00');
                """;
            command.ExecuteNonQuery();
        }
        // Closes the pooled connection left by the using block, so the Database opens the file
        // without an old connection still held.
        SqliteConnection.ClearAllPools();

        // Opening the database upgrades the older schema. The old rows must still read back, and
        // new purchases must become costs.
        var db = new Database(path);

        Assert.Equal("Stary klient", Assert.Single(db.GetKontrahenci()).Nazwa);
        Assert.Equal("H/0", db.GetKsefInvoiceMetadata("K-OLD")!.InvoiceNumber);
        db.SaveKsefPurchaseInvoices(new[] { Purchase("K-NEW", "H/1", new DateTime(2026, 3, 3), "7740001454", 100m, 23m) });
        Assert.Equal("H/1", Assert.Single(db.GetKoszty()).InvoiceNumber);
    }
}
