using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class StorageTests
{
    private static readonly DateTime March = new(2026, 3, 10);

    // Restoring's checks are in SettingsLogicTests; here the copies the program makes by itself and by hand.
    [Fact]
    public void BackupsAreMadeOnceADayAutomaticallyAndOnRequest()
    {
        using var folder = new TempFolder();
        CompanyManager.Initialize();
        var db = new Database();
        db.SaveInvoice(Samples.Invoice("FV/1/03/2026", March, Samples.Item("Sok", 1, 10m)));
        var backups = new BackupService();

        var automatic = backups.CreateAutomaticBackup();
        Assert.Null(backups.CreateAutomaticBackup()); // one automatic copy a day
        db.SaveInvoice(Samples.Invoice("FV/2/03/2026", March, Samples.Item("Sok", 1, 10m)));
        var manual = backups.CreateManualBackup();
        db.SaveInvoice(Samples.Invoice("FV/3/03/2026", March, Samples.Item("Sok", 1, 10m)));

        Assert.StartsWith(Path.Combine(CompanyManager.ActiveBackupFolder, "faktury_auto_"), automatic);
        Assert.StartsWith(Path.Combine(CompanyManager.ActiveBackupFolder, "faktury_reczna_"), manual);
        Assert.NotNull(backups.GetLastBackupDate());

        Assert.Single(new Database(automatic).GetFaktury());
        Assert.Equal(2, new Database(manual).GetFaktury().Count);
        backups.RestoreBackup(automatic!);
        Assert.Equal("FV/1/03/2026", Assert.Single(new Database().GetFaktury()).Numer);
    }

    [Fact]
    public void CompanyProfilesKeepTheirOwnBooksAndCanBeArchived()
    {
        using var folder = new TempFolder();
        CompanyManager.Initialize();
        var first = CompanyManager.ActiveCompany;
        new Database().SaveInvoice(Samples.Invoice("FV/1/03/2026", March, Samples.Item("Sok", 1, 10m)));

        var second = CompanyManager.AddCompany(" Beta ", "7740001454");
        CompanyManager.SelectCompany(second);
        var settings = AppSettings.Load();
        settings.CompanyName = "Beta sp. z o.o.";
        settings.CompanyNip = "7740001454";
        settings.Save();

        Assert.Equal(2, CompanyManager.Companies.Count);
        Assert.Equal("Beta sp. z o.o.", CompanyManager.ActiveCompany.Name);
        Assert.Empty(new Database().GetFaktury());
        Assert.True(Directory.Exists(CompanyManager.GetEnvironmentFolder(CompanyManager.ActiveCompanyFolder, "Production")));
        CompanyManager.Initialize(); // next start opens the last active profile
        Assert.Equal(second.Id, CompanyManager.ActiveCompany.Id);

        var archive = CompanyManager.ArchiveCompany(CompanyManager.ActiveCompany);

        Assert.Equal(first.Id, CompanyManager.ActiveCompany.Id);
        Assert.Single(new Database().GetFaktury());
        Assert.True(File.Exists(Path.Combine(archive, "settings.json")));
        var archived = Assert.Single(CompanyManager.GetArchivedCompanies());
        Assert.Equal("Beta sp. z o.o.", archived.CompanyName);
        Assert.Contains("jedynego", Assert.Throws<InvalidOperationException>(() => CompanyManager.ArchiveCompany(first)).Message);
        Assert.Throws<InvalidOperationException>(() => CompanyManager.PermanentlyDeleteArchivedCompany(".." + Path.DirectorySeparatorChar + "Companies"));

        CompanyManager.PermanentlyDeleteArchivedCompany(archived.FolderName);
        Assert.Empty(CompanyManager.GetArchivedCompanies());
        Assert.False(Directory.Exists(archive));
    }

    [Fact]
    public void UnreadableCompanyListOrSettingsAreReportedAndLeftAsTheyWere()
    {
        using var folder = new TempFolder();
        CompanyManager.Initialize();
        File.WriteAllText(CompanyManager.ActiveSettingsPath, "{ \"CompanyName\": ");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => AppSettings.Load());
        Assert.Equal("{ \"CompanyName\": ", File.ReadAllText(CompanyManager.ActiveSettingsPath));

        var registry = Path.Combine(folder.Path, "data", "Fakturki", "companies.json");
        File.WriteAllText(registry, "[{\"Id\": ");
        Assert.Throws<InvalidOperationException>(CompanyManager.Initialize);
        Assert.Equal("[{\"Id\": ", File.ReadAllText(registry));
    }

    [Fact]
    public void DraftIsSavedRestoredAndDeleted()
    {
        using var folder = new TempFolder();
        CompanyManager.Initialize();
        var drafts = new InvoiceDraftService();
        Assert.Null(drafts.Load());
        var draft = new InvoiceDraft
        {
            InvoiceNumber = "FV/1/03/2026", IssueDate = March, BuyerName = "Gęślarz Józef", PriceMode = "Brutto",
            Items = { new PozycjaFaktury { Nazwa = "Sok", Ilosc = 2, CenaBrutto = 12.30m, TrybCeny = "Brutto", StawkaVat = 23m } },
            Deposits = { new PozycjaKaucji { RodzajOpakowania = "Butelka szklana", Ilosc = 2, KaucjaJednostkowa = 0.5m } },
            PendingItemUnit = "szt", PendingItemVat = "23"
        };

        drafts.Save(draft);

        Assert.True(File.Exists(Path.Combine(CompanyManager.ActiveEnvironmentFolder, "invoice-draft.json")));
        var restored = drafts.Load()!;
        Assert.Equal("Gęślarz Józef", restored.BuyerName);
        Assert.Equal(20m, restored.Items.Single().WartoscNetto);
        Assert.Equal(1m, restored.Deposits.Single().Wartosc);
        Assert.Equal(InvoiceDraftService.GetContentFingerprint(draft), InvoiceDraftService.GetContentFingerprint(restored));
        // An untouched pending line (only its defaults) does not count as a change.
        restored.PendingItemUnit = "kg";
        Assert.Equal(InvoiceDraftService.GetContentFingerprint(draft), InvoiceDraftService.GetContentFingerprint(restored));
        restored.PendingItemName = "Chleb";
        Assert.NotEqual(InvoiceDraftService.GetContentFingerprint(draft), InvoiceDraftService.GetContentFingerprint(restored));

        drafts.Delete();
        Assert.Null(drafts.Load());
        File.WriteAllText(Path.Combine(CompanyManager.ActiveEnvironmentFolder, "invoice-draft.json"), "{ uszkodzony");
        Assert.Null(drafts.Load());
    }

    [Fact]
    public void HelpSearchFindsTopicsByAnyOfTheirText()
    {
        var topics = HelpContentService.GetTopics();
        IEnumerable<string> Search(string query) => topics.Where(t => t.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase)).Select(t => t.Key);

        Assert.Equal(topics.Select(t => t.Key).Distinct().Count(), topics.Count);
        Assert.Contains("vat-jpk", Search("jpk_v7m"));
        Assert.Contains("costs", Search("Do klasyfikacji"));          // a paragraph
        Assert.Contains("ksef", Search("nie wysyłaj go e-mailem"));     // a warning
        Assert.DoesNotContain("warehouse-sale", Search("Gmail"));
        Assert.Empty(Search("żyrafa"));
    }

    [Fact]
    public void CrashLogKeepsNoPersonalDataOrSecrets()
    {
        using var folder = new TempFolder();
        var message = @"Błąd w C:\Users\jan.kowalski\Documents\faktura.pdf dla jan@firma.pl, konto PL61 1090 1014 0000 0712 1981 2874, " +
                      "NIP: 5260250274, PESEL 85010112345, token=abc123, eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0NTY3ODkwIn0.c2lnbmF0dXJlLXN0cmluZw " +
                      "<Faktura><Podmiot1>Żółta Łódka</Podmiot1></Faktura>";

        var clean = CrashReporterService.Sanitize(message);

        Assert.Contains(@"C:\Users\%USER%\Documents", clean);
        Assert.Contains("[EMAIL]", clean);
        Assert.Contains("[IBAN]", clean);
        Assert.Contains("NIP: [NIP]", clean);
        Assert.Contains("[PESEL]", clean);
        Assert.Contains("token [UKRYTO]", clean);
        Assert.Contains("[TOKEN_JWT_UKRYTY]", clean);
        Assert.Contains("[DANE_XML_USUNIĘTE]", clean);
        foreach (var secret in new[] { "jan.kowalski", "jan@firma.pl", "0712", "5260250274", "85010112345", "abc123", "eyJhbGci", "Żółta" })
            Assert.DoesNotContain(secret, clean);
        Assert.EndsWith("… [skrócono]", CrashReporterService.Sanitize(new string('a', 20) + " " + new string('b', 20), 10));

        CrashReporterService.LogException(new InvalidOperationException(message), "Zapis faktury jan@firma.pl");

        var log = File.ReadAllText(CrashReporterService.LocalLogPath);
        Assert.Contains("System.InvalidOperationException", log);
        Assert.Contains("KONTEKST: Zapis faktury [EMAIL]", log);
        Assert.DoesNotContain("jan@firma.pl", log);
        Assert.DoesNotContain("5260250274", log);

        File.SetLastWriteTimeUtc(CrashReporterService.LocalLogPath, DateTime.UtcNow.AddDays(-31));
        CrashReporterService.ApplyLocalRetention();
        Assert.False(CrashReporterService.LocalLogExists);
    }

    [Fact]
    public void AiPromptKeepsNoQuotedSecretValues()
    {
        var prompt = Fakturki_Nowe.AiSecretRedactor.Redact("{\"ksefToken\": \"20260101-EC-7A1B\", \"password\": \"tajne haslo\"}");

        Assert.DoesNotContain("7A1B", prompt);
        Assert.DoesNotContain("tajne", prompt);
    }
}
