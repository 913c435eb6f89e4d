/*
 * Runs the program's company look-up, e-mail, licence and update services against a local HTTP and
 * SMTP server and checks what each one returns or delivers. OutsideStubs is an xUnit class
 * fixture. It picks an SMTP port and a mail folder, starts the server before the first test,
 * points the FAKTURKI_* environment variables at it, and undoes all of this after the last test.
 * OutsideServicesTests receives that single shared fixture, so every test here talks to the same
 * server and writes into the same mail folder. PDFs produced along the way are read back as text
 * through the external pdftotext tool.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Fakturki.Models;
using Microsoft.AspNetCore.Builder;
using MimeKit;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

/// <summary>The local stand-ins on free loopback ports, started once for these tests; the FAKTURKI_* knobs point the
/// program at them (WhiteListService reads its address once per process).</summary>
public sealed class OutsideStubs : IAsyncLifetime
{
    /// <summary>
    /// Every URL variable gets the same base address, so all six services are sent to the one local
    /// server.
    /// </summary>
    private static readonly string[] Knobs =
        ["FAKTURKI_WHITELIST_URL", "FAKTURKI_GUS_URL", "FAKTURKI_KRS_URL", "FAKTURKI_LICENSE_URL", "FAKTURKI_UPDATE_URL", "FAKTURKI_CRASH_URL"];

    /// <summary>
    /// Stays null until InitializeAsync runs; DisposeAsync relies on it having been set.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// Created when the fixture is constructed, handed to the server as --MailFolder, and searched
    /// for *.eml files by the e-mail test; DisposeAsync deletes it recursively with its contents.
    /// </summary>
    public string MailFolder { get; } = Directory.CreateTempSubdirectory("prinonex-mail-").FullName;
    /// <summary>
    /// Chosen when the fixture is constructed, before the server starts, because it has to go into
    /// the server's command-line arguments.
    /// </summary>
    public int SmtpPort { get; } = FreePort();

    public async Task InitializeAsync()
    {
        // Port 0 in --urls lets Kestrel choose a free port. The real address is known only after
        // StartAsync, which is why the variables are set afterwards from _app.Urls.
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--SmtpPort", SmtpPort.ToString(), "--MailFolder", MailFolder]);
        await _app.StartAsync();
        foreach (var knob in Knobs)
            Environment.SetEnvironmentVariable(knob, _app.Urls.First());
        // The GUS key is set together with the URLs and cleared together with them in
        // DisposeAsync.
        Environment.SetEnvironmentVariable("FAKTURKI_GUS_KEY", "abcde12345abcde12345");
    }

    public async Task DisposeAsync()
    {
        // The key variable is not part of Knobs, so it is appended here to be cleared as well.
        foreach (var knob in Knobs.Append("FAKTURKI_GUS_KEY"))
            Environment.SetEnvironmentVariable(knob, null);
        await _app!.DisposeAsync();
        // The folder is deleted only after the server has been disposed.
        Directory.Delete(MailFolder, true);
    }

    /// <summary>
    /// Binds a listener to loopback port 0 so the operating system assigns an unused port, reads
    /// the assigned number, and then releases the port so the SMTP server can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

// Each look-up uses NIPs of its own: WhiteListService keeps a per-day cache for the whole process.
public sealed class OutsideServicesTests(OutsideStubs stubs) : IClassFixture<OutsideStubs>
{
    [Fact]
    public async Task CompanyLookupByNip_JoinsGusWhiteListAndKrs()
    {
        using var temp = new TempFolder();

        // The NIP is passed with hyphens. The result is expected to combine the GUS name, address
        // and REGON with the white-list VAT status and account and with the KRS number and risk
        // check.
        var company = await new WhiteListService().FindByNipAsync("525-100-00-17", "Demo");

        Assert.Equal("ZIELONY OGRÓD SPÓŁKA Z OGRANICZONĄ ODPOWIEDZIALNOŚCIĄ", company.Name);
        // The expected address is joined with Environment.NewLine, so the assertion holds whatever
        // the platform's line ending is.
        Assert.Equal($"ul. Kwiatowa 12/3{Environment.NewLine}00-950 Warszawa", company.Address);
        Assert.Equal("140010017", company.Regon);
        Assert.True(company.GusDataApplied);
        Assert.Equal("Czynny", company.VatStatus);
        Assert.Equal(["12105000997603123456789123"], company.AccountNumbers);
        Assert.Equal("0000100017", company.Krs);
        Assert.True(company.KrsDataApplied);
        Assert.Equal(KrsRiskLevels.Clear, company.KrsRiskLevel);
        Assert.NotNull(company.KrsRiskCheckedAt);
    }

    [Fact]
    public async Task CompanyInBankruptcy_IsHighRisk()
    {
        using var temp = new TempFolder();

        var company = await new WhiteListService().FindByNipAsync("5272000028", "Demo");

        Assert.Equal(KrsRiskLevels.High, company.KrsRiskLevel);
        // The risk details are expected to name both the cause and the register section it was
        // found in.
        Assert.Contains("Upadłość", company.KrsRiskDetails);
        Assert.Contains("(Dział 6)", company.KrsRiskDetails);
    }

    [Fact]
    public async Task NipUnknownToGus_SetsGusLookupFailed_AndKeepsTheWhiteListVerification()
    {
        using var temp = new TempFolder();

        // GUS does not know this NIP, but the white list does. The result keeps the VAT status,
        // leaves the name empty and flags the GUS failure instead of throwing.
        var company = await new WhiteListService().FindByNipAsync("9514000041", "Demo");

        Assert.True(company.GusLookupFailed);
        Assert.False(company.GusDataApplied);
        Assert.Equal(string.Empty, company.Name);
        Assert.Equal("Zwolniony", company.VatStatus);
        Assert.Equal(KrsRiskLevels.OutsideKrs, company.KrsRiskLevel);
    }

    [Fact]
    public async Task BulkLookup_ReturnsKnownNips_WithKrsRiskFromEitherRegister()
    {
        using var temp = new TempFolder();

        // Four NIPs go in. The last one is unknown, and it is simply missing from the result.
        var companies = await new WhiteListService().FindManyByNipsAsync(["7343000032", "6765000054", "1136000069", "8427000072"], "Demo");

        // The keys are sorted before the comparison because a dictionary guarantees no order.
        Assert.Equal(["1136000069", "6765000054", "7343000032"], companies.Keys.Order());
        Assert.Equal("JAN KOWALSKI USŁUGI TRANSPORTOWE", companies["7343000032"].Name);
        Assert.Equal($"ZAKOPIAŃSKA 44{Environment.NewLine}33-300 NOWY SĄCZ", companies["7343000032"].Address);
        Assert.Equal(KrsRiskLevels.OutsideKrs, companies["7343000032"].KrsRiskLevel);
        Assert.Equal(KrsRiskLevels.Attention, companies["6765000054"].KrsRiskLevel);
        Assert.Equal(KrsRiskLevels.High, companies["1136000069"].KrsRiskLevel); // foundation: register S

        // The same day's single look-up reuses the KRS check, but keeps its own GUS data.
        var single = await new WhiteListService().FindByNipAsync("6765000054", "Demo");
        Assert.True(single.GusDataApplied);
        Assert.Equal("356500054", single.Regon);
        Assert.Equal(KrsRiskLevels.Attention, single.KrsRiskLevel);
    }

    [Fact]
    public async Task InvoiceEmail_ArrivesAtTheSmtpServer_WithThePdfAttached()
    {
        using var temp = new TempFolder();
        // Plain, unencrypted SMTP to the fixture's loopback port, with a login and password that
        // the server receives.
        var settings = new AppSettings
        {
            CompanyName = "Zielony Ogród",
            EmailProvider = "Custom",
            EmailSmtpHost = "127.0.0.1",
            EmailSmtpPort = stubs.SmtpPort,
            EmailSecurity = "None",
            EmailLogin = "biuro",
            EmailPassword = "haslo",
            EmailFromAddress = "biuro@zielony-ogrod.pl"
        };
        var invoice = new Faktura
        {
            Numer = "FV/7/12/2026",
            DataWystawienia = new DateTime(2026, 12, 1),
            DataSprzedazy = new DateTime(2026, 12, 1),
            TerminPlatnosci = new DateTime(2026, 12, 15),
            RodzajPlatnosci = "Przelew",
            Sprzedawca = new Kontrahent { Nazwa = "Zielony Ogród", NIP = "5251000017", Adres = "ul. Kwiatowa 12/3, 00-950 Warszawa" },
            Nabywca = new Kontrahent { Nazwa = "Stolarnia Dąb", NIP = "9514000041", Adres = "Leśna 7, 05-800 Pruszków" },
            Pozycje = [new PozycjaFaktury { Nazwa = "Sadzonki tui", Ilosc = 10, CenaNetto = 12.50m, StawkaVat = 8 }]
        };
        // GenerujPdf returns the path it wrote to, and that path is passed on as the attachment.
        var pdf = new PdfGenerator().GenerujPdf(invoice, Path.Combine(temp.Path, "FV_7_12_2026.pdf"));

        // The subject and body come from the default templates in AppSettings, filled in with the
        // invoice and the settings. The asserted subject shows the number and the company name in
        // place.
        await new EmailService().SendInvoiceAsync(settings, "ksiegowosc@stolarnia-dab.pl",
            EmailService.RenderTemplate(settings.EmailSubjectTemplate, invoice, settings),
            EmailService.RenderTemplate(settings.EmailBodyTemplate, invoice, settings), pdf);

        // Assert.Single requires exactly one .eml file in the shared mail folder, so a second test
        // in this class that sends mail would break this check.
        var message = await MimeMessage.LoadAsync(Assert.Single(Directory.GetFiles(stubs.MailFolder, "*.eml")));
        Assert.Equal("Faktura FV/7/12/2026 od Zielony Ogród", message.Subject);
        Assert.Equal("ksiegowosc@stolarnia-dab.pl", Assert.Single(message.To.Mailboxes).Address);
        var attachment = Assert.IsType<MimePart>(Assert.Single(message.Attachments));
        Assert.Equal("FV_7_12_2026.pdf", attachment.FileName);
        var received = Path.Combine(temp.Path, "received.pdf");
        // The attachment is decoded from its MIME transfer encoding into a file, so pdftotext can
        // show that the received PDF still contains the invoice number.
        await using (var file = File.Create(received))
            await attachment.Content.DecodeToAsync(file);
        Assert.Contains("FV/7/12/2026", PdfText(received));
    }

    [Fact]
    public async Task LicenceActivation_IsRefusedWithTheServersMessage_AndLeavesNoLicence()
    {
        using var temp = new TempFolder();
        var service = new LicenseService();

        // The server rejects this code for this NIP. The method returns false together with the
        // server's message instead of throwing.
        var (success, message) = await service.ActivateLicenseAsync("PNX-2026-ABCD", "5251000017");

        Assert.False(success);
        Assert.Equal("Kod nie istnieje, wygasł albo jest przypisany do innego NIP-u.", message);
        // A refused activation must leave no activated licence behind.
        Assert.False(service.IsLicenseActivated());
    }

    [Fact]
    public async Task UpdateCheck_ReadsTheVersion_AndTheChangesSinceTheCurrentOne()
    {
        using var temp = new TempFolder();
        var service = new UpdateService();

        // SprawdzAktualizacjeAsync may return null, hence the null-forgiving operators; here the
        // server is expected to offer a newer version.
        var latest = await service.SprawdzAktualizacjeAsync();
        var changes = await service.PobierzZmianyOdWersjiAsync("9.0.0", latest!);

        Assert.Equal("9.2.0", latest!.Version);
        // Each entry is prefixed with its version. The list runs from the first version after
        // 9.0.0 up to the latest one.
        Assert.Equal(
            ["9.1.0: Raport JPK_V7M z kontrolą schematu.", "9.1.0: Szybsze wyszukiwanie kontrahentów.",
             "9.2.0: Wysyłka przypomnień o płatności do wielu odbiorców naraz.", "9.2.0: Poprawione pobieranie danych kontrahenta z GUS."],
            changes);
    }

    /// <summary>
    /// Needs pdftotext on the PATH. -layout keeps the page's column layout, and "-" sends the text
    /// to standard output.
    /// </summary>
    private static string PdfText(string path)
    {
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", path, "-"]) { RedirectStandardOutput = true })!;
        // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
        // block the child process while the test waits for it to exit.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
