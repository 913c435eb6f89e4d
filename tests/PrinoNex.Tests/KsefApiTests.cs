/*
 * Drives KsefApiService against a stub KSeF server, which KsefStubServer starts once for the whole
 * class. Each test builds company settings from a NIP and a token read from a JSON file, then
 * saves an invoice and writes its FA XML. It sends the invoice and checks the reply text, the
 * submission status, the KSeF number stored in the database and the UPO file on disk. Other tests
 * cover a refused token, a duplicate number, and a send cancelled mid-wait and later resolved by a
 * status check. The rest cover downloading purchases, sales, XML and UPO, and the connection test.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Fakturki.Data;
using Fakturki.Models;
using Fakturki.Services;
using Microsoft.AspNetCore.Builder;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

/// <summary>The local KSeF server on a free loopback port; FAKTURKI_KSEF_URL points the client at it.</summary>
public sealed class KsefStubServer : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync; DisposeAsync relies on that having run.
    /// </summary>
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free loopback port. The SMTP port argument is passed as 0
        // too.
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--SmtpPort", "0"]);
        await _app.StartAsync();
        // Urls holds the real bound port only after StartAsync, so the variable is set after the
        // start.
        Environment.SetEnvironmentVariable("FAKTURKI_KSEF_URL", _app.Urls.First() + "/ksef/v2");
    }

    public async Task DisposeAsync()
    {
        // The variable is cleared first, so nothing later in the process points at a port that is
        // about to close.
        Environment.SetEnvironmentVariable("FAKTURKI_KSEF_URL", null);
        await _app!.DisposeAsync();
    }
}

// The server keeps its invoices for the whole class, so each test uses invoice numbers of its own.
public sealed class KsefApiTests : IClassFixture<KsefStubServer>
{
    /// <summary>
    /// Both NIPs act as companies on the stub: A sends the invoices and B receives them as
    /// purchases.
    /// </summary>
    private const string NipA = "5265877635";
    private const string NipB = "7762811692";
    /// <summary>
    /// Maps each NIP to its tokens. Company takes the first one unless a token is passed in.
    /// </summary>
    private static readonly Dictionary<string, string[]> Tokens = JsonSerializer.Deserialize<Dictionary<string, string[]>>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "ksef-tokens.json")))!;

    [Fact]
    public async Task SendingSavedInvoice_EndsAccepted_WithKsefNumberAndUpoInDatabaseAndOnDisk()
    {
        using var temp = new TempFolder();
        var (db, settings) = Company(temp, NipA);
        var (invoice, xmlPath) = SavedInvoice(db, settings, "FV/1/12/2026", NipB, 100m);

        // The send reads the XML file written by SavedInvoice and records its outcome against the
        // invoice Id.
        var result = await new KsefApiService(settings).WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, CancellationToken.None);

        Assert.Contains("zaakceptowana", result);
        var saved = db.GetFakturaById(invoice.Id);
        // The expected KSeF number shape is the seller's NIP, eight digits, twelve uppercase hex
        // characters, then two more.
        Assert.Matches($"^{NipA}-\\d{{8}}-[0-9A-F]{{12}}-[0-9A-F]{{2}}$", saved.NumerKSeF);
        Assert.Contains("Numer KSeF: " + saved.NumerKSeF, result);
        Assert.Equal("Przyjęta", db.GetKsefSubmission(invoice.Id).Status);
        var row = db.GetFaktury().Single(x => x.Id == invoice.Id);
        // An accepted invoice must no longer be offered for sending.
        Assert.False(row.CanSendToKsef);
        var upo = XDocument.Load(row.UpoPath);
        Assert.Equal(saved.NumerKSeF, upo.Descendants().Single(x => x.Name.LocalName == "NumerKSeFDokumentu").Value);
        // The UPO's document hash must equal the Base64 SHA-256 of the XML file's bytes as they
        // lie on disk.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(xmlPath))),
            upo.Descendants().Single(x => x.Name.LocalName == "SkrotDokumentu").Value);
        // The UPO goes into a UPO folder beside the folder that holds the XML, with the number's
        // slashes turned into underscores: FV/1/12/2026 gives FV_1_12_2026_UPO.xml.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(xmlPath))!, "UPO", "FV_1_12_2026_UPO.xml"), row.UpoPath);
    }

    [Fact]
    public async Task WrongToken_FailsBeforeAnythingIsSent_AndTheInvoiceCanBeSentAgain()
    {
        using var temp = new TempFolder();
        var (db, settings) = Company(temp, NipA);
        var (invoice, xmlPath) = SavedInvoice(db, settings, "FV/2/12/2026", NipB, 50m);
        // These settings use the same NIP with a token the stub does not accept.
        var wrong = Company(temp, NipA, "20260101-EC-0000000000-0000000000-00|nip-5265877635|00").Settings;

        var result = await new KsefApiService(wrong).WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, CancellationToken.None);

        Assert.StartsWith("❌", result);
        // The refusal carries 450, the same code the connection test expects.
        Assert.Contains("450", result);
        Assert.DoesNotContain("zaakceptowana", result, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Numer KSeF", result, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("Błąd", db.GetKsefSubmission(invoice.Id).Status);
        Assert.True(db.GetFaktury().Single(x => x.Id == invoice.Id).CanSendToKsef);
        // Reading the sales list with the valid token shows that nothing from the failed attempt
        // reached the server.
        var sales = await new KsefApiService(settings).PobierzFakturySprzedazAsync(invoice.DataWystawienia, invoice.DataWystawienia);
        Assert.DoesNotContain(sales, x => x.InvoiceNumber == invoice.Numer);

        // Sending again with the valid token succeeds, so a failed attempt does not block a later
        // one.
        var again = await new KsefApiService(settings).WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, CancellationToken.None);
        Assert.Contains("zaakceptowana", again);
    }

    [Fact]
    public async Task SecondInvoiceWithTheSameNumber_IsRejectedAsDuplicate_WithTheServersReason()
    {
        using var temp = new TempFolder();
        var (db, settings) = Company(temp, NipA);
        var (first, firstXml) = SavedInvoice(db, settings, "FV/3/12/2026", NipB, 10m);
        // The second invoice has the same number but a different amount, so only the number can
        // trigger the duplicate.
        var (second, secondXml) = SavedInvoice(db, settings, "FV/3/12/2026", NipB, 20m);
        await new KsefApiService(settings).WyslijFaktureKompletnaAsync(first.Id, first.Numer, firstXml, CancellationToken.None);

        var result = await new KsefApiService(settings).WyslijFaktureKompletnaAsync(second.Id, second.Numer, secondXml, CancellationToken.None);

        Assert.StartsWith("❌", result);
        Assert.Contains("Duplikat faktury", result);
        Assert.DoesNotContain("zaakceptowana", result, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Numer KSeF", result, StringComparison.OrdinalIgnoreCase);
        var submission = db.GetKsefSubmission(second.Id);
        Assert.Equal("Odrzucona", submission.Status);
        // The server's code and reason are stored as "code: reason", and the text names the
        // duplicated number.
        Assert.StartsWith("440: Duplikat faktury", submission.LastError);
        Assert.Contains("FV/3/12/2026", submission.LastError);
        Assert.True(string.IsNullOrEmpty(db.GetFakturaById(second.Id).NumerKSeF));
    }

    [Fact]
    public async Task PendingSubmissionWithoutReferences_IsResolvedByStatusCheck()
    {
        using var temp = new TempFolder();
        var (db, settings) = Company(temp, NipA);
        var (invoice, xmlPath) = SavedInvoice(db, settings, "FV/4/12/2026", NipB, 75m);
        using var cancel = new CancellationTokenSource();
        // Cancels as soon as the service reports that it is waiting, which leaves the submission
        // between the send and its answer.
        var service = new KsefApiService(settings) { StatusChanged = status => { if (status.StartsWith("⏳")) cancel.Cancel(); } };

        var result = await service.WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, cancel.Token);

        Assert.Contains("Do sprawdzenia", result);
        var submission = db.GetKsefSubmission(invoice.Id);
        Assert.Equal("Do sprawdzenia", submission.Status);
        // As a crash before the send's answer would leave it: pending, with no references.
        submission.Status = "Wysyłanie";
        // The chained assignment clears both references.
        submission.SessionReference = submission.InvoiceReference = "";
        db.SaveKsefSubmission(submission);

        var pending = db.GetPendingKsefSubmissions().Single(x => x.InvoiceId == invoice.Id);
        // With no references to follow, the check must still reach an answer and fill in the
        // session reference.
        var check = await new KsefApiService(settings).SprawdzStatusWysylkiAsync(pending, invoice.Numer);

        Assert.Equal("Przyjęta", check.Status);
        Assert.Equal(check.KsefNumber, db.GetFakturaById(invoice.Id).NumerKSeF);
        // Once accepted, the submission leaves the pending list, so it is not checked again.
        Assert.DoesNotContain(db.GetPendingKsefSubmissions(), x => x.InvoiceId == invoice.Id);
        Assert.NotEmpty(db.GetKsefSubmission(invoice.Id).SessionReference);
        Assert.True(File.Exists(check.UpoPath));
    }

    [Fact]
    public async Task InvoiceSentByA_IsAPurchaseOfB_AndItsXmlDownloadsAndParses()
    {
        using var temp = new TempFolder();
        var (dbA, settingsA) = Company(temp, NipA);
        var (invoice, xmlPath) = SavedInvoice(dbA, settingsA, "FV/5/12/2026", NipB, 200m);
        await new KsefApiService(settingsA).WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, CancellationToken.None);
        string ksefNumber = dbA.GetFakturaById(invoice.Id).NumerKSeF;
        // B gets its own database file, so its costs stay apart from A's records.
        var dbB = new Database(Path.Combine(temp.Path, "b.db"));
        var serviceB = new KsefApiService(Company(temp, NipB).Settings);

        // The range starts a day early, so the issue date is inside it.
        var purchases = await serviceB.PobierzFakturyZakupAsync(invoice.DataWystawienia.AddDays(-1), invoice.DataWystawienia);
        // Saving the downloaded purchases is what makes them show up among B's costs below.
        dbB.SaveKsefPurchaseInvoices(purchases);

        var purchase = Assert.Single(purchases, x => x.KsefNumber == ksefNumber);
        // The gross 246 is the 200 net plus 46 of 23 % VAT.
        Assert.Equal(("Zakup", NipA, NipB, "FV/5/12/2026", 246m), (purchase.Kierunek, purchase.SellerNip, purchase.BuyerNip, purchase.InvoiceNumber, purchase.GrossAmount));
        // The hash reported for the purchase matches the file A sent.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(xmlPath))), purchase.InvoiceHash);
        Assert.Contains(dbB.GetKoszty(), x => x.KsefNumber == ksefNumber);
        var xml = await serviceB.PobierzXmlFakturyAsync(ksefNumber);
        var parsed = new KsefXmlParser().Parse(xml);
        Assert.Equal(("FV/5/12/2026", NipA, NipB), (parsed.Numer, parsed.Sprzedawca.NIP, parsed.Nabywca.NIP));
        Assert.Equal(200m, Assert.Single(parsed.Pozycje).CenaNetto);
        // The same invoice must not appear among A's own purchases.
        Assert.DoesNotContain(await new KsefApiService(settingsA).PobierzFakturyZakupAsync(invoice.DataWystawienia, invoice.DataWystawienia),
            x => x.KsefNumber == ksefNumber);
    }

    [Fact]
    public async Task SalesList_ShowsTheSentInvoice_AndItsUpoIsFoundInKsef()
    {
        using var temp = new TempFolder();
        var (db, settings) = Company(temp, NipA);
        var (invoice, xmlPath) = SavedInvoice(db, settings, "FV/6/12/2026", NipB, 30m);
        await new KsefApiService(settings).WyslijFaktureKompletnaAsync(invoice.Id, invoice.Numer, xmlPath, CancellationToken.None);
        var service = new KsefApiService(settings);

        var sale = Assert.Single(await service.PobierzFakturySprzedazAsync(invoice.DataWystawienia, invoice.DataWystawienia), x => x.InvoiceNumber == invoice.Numer);
        // The UPO is looked up by the KSeF number and invoicing date that the sales list reported.
        var upo = await service.PobierzUpoAsync(sale.KsefNumber, sale.InvoicingDate);

        Assert.NotEqual("Zakup", sale.Kierunek);
        Assert.Equal(sale.KsefNumber, XDocument.Parse(upo!).Descendants().Single(x => x.Name.LocalName == "NumerKSeFDokumentu").Value);
        // An unknown KSeF number gives null rather than an exception.
        Assert.Null(await service.PobierzUpoAsync(NipA + "-20261201-000000000000-00", sale.InvoicingDate));
    }

    [Fact]
    public async Task ConnectionTest_PassesWithTheToken_AndShowsTheRefusal()
    {
        using var temp = new TempFolder();

        // B connecting with its own token passes without throwing.
        await new KsefApiService(Company(temp, NipB).Settings).TestConnectionAsync();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new KsefApiService(Company(temp, NipB, Tokens[NipA][0]).Settings).TestConnectionAsync());

        Assert.Contains("450", refused.Message);
        // This NIP differs from NipA only in its last digit, so it is the checksum that rejects
        // it.
        Assert.False(KsefApiService.TryNormalizeKsefNip("526-587-76-36", out _, out var error));
        Assert.Contains("kontrolną", error);
    }

    private static (Database Db, AppSettings Settings) Company(TempFolder temp, string nip, string? token = null)
    {
        // CompanyManager.Initialize runs before the Database is built, and the Database here is
        // opened without a path.
        CompanyManager.Initialize();
        // SavePath under the temp folder keeps the XML and UPO files inside it. The test
        // environment reads TestKsefToken.
        var settings = new AppSettings
        {
            CompanyName = "Firma " + nip, CompanyNip = nip, KsefEnvironment = "Test",
            TestKsefToken = token ?? Tokens[nip][0], SavePath = Path.Combine(temp.Path, "docs")
        };
        return (new Database(), settings);
    }

    private static (Faktura Invoice, string XmlPath) SavedInvoice(Database db, AppSettings settings, string number, string buyerNip, decimal net)
    {
        // Fixed dates in December 2026 and a single 23 % line, so a net of 100 gives a gross of
        // 123.
        var invoice = new Faktura
        {
            Numer = number, DataWystawienia = new DateTime(2026, 12, 1), DataSprzedazy = new DateTime(2026, 12, 1),
            TerminPlatnosci = new DateTime(2026, 12, 15), RodzajPlatnosci = "Przelew", MiejsceWystawienia = "Warszawa",
            Sprzedawca = new Kontrahent { Nazwa = settings.CompanyName, NIP = settings.CompanyNip, Adres = "ul. Prosta 1, 00-001 Warszawa" },
            Nabywca = new Kontrahent { Nazwa = "Firma " + buyerNip, NIP = buyerNip, Adres = "ul. Krzywa 2, 30-001 Kraków" },
            Pozycje = [new PozycjaFaktury { Nazwa = "Usługa", Ilosc = 1, CenaNetto = net, StawkaVat = 23 }]
        };
        // The invoice is saved before its XML path is derived and the file written, and the tests
        // later pass invoice.Id to the send.
        db.SaveInvoice(invoice);
        // The path comes from the settings' SavePath and the invoice, and the UPO location assert
        // is derived from it.
        var xmlPath = DocumentStorageService.GetInvoiceXmlPath(settings, invoice);
        new KsefXmlGenerator().ZapiszXmlDoPliku(invoice, xmlPath);
        return (invoice, xmlPath);
    }
}
