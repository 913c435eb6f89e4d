using Fakturki.Data;
using Fakturki.Models;
using Microsoft.Data.Sqlite;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

/// <summary>The rules under the settings window: numbering pattern, e-mail configuration, environment selection,
/// moving the documents folder, restoring a backup and clearing or resetting the database.</summary>
public sealed class SettingsLogicTests
{
    // CompanyManager keeps the folders of the first test that used it for the whole process: each test works in a
    // company profile of its own.
    private static TempFolder NewCompany()
    {
        var temp = new TempFolder();
        CompanyManager.Initialize();
        CompanyManager.SelectCompany(CompanyManager.AddCompany("Stolarnia Dąb", ""));
        return temp;
    }

    private static long SaveInvoice(Database db, string number)
    {
        db.SaveInvoice(new Faktura
        {
            Numer = number,
            DataWystawienia = new DateTime(2026, 5, 4),
            DataSprzedazy = new DateTime(2026, 5, 4),
            TerminPlatnosci = new DateTime(2026, 5, 18),
            Pozycje = { new PozycjaFaktury { Nazwa = "Stół dębowy", Ilosc = 1, CenaNetto = 1200m, StawkaVat = 23 } }
        });
        // The id is read back by number, so the tests can refer to the saved row.
        return db.GetFaktury().Single(f => f.Numer == number).Id;
    }

    [Fact]
    public void SavedNumberPattern_GetsItsNumberPlaceholder_AndNumbersFollowIt()
    {
        using var temp = NewCompany();
        var settings = AppSettings.Load();
        // Surrounding spaces are trimmed. Because the pattern has no {NR}, one is appended after
        // the final "/".
        settings.InvoiceNumberPattern = " FS/{YYYY}/ ";
        settings.Save();

        var pattern = AppSettings.Load().InvoiceNumberPattern;
        var db = new Database();
        SaveInvoice(db, "FS/2026/1");

        Assert.Equal("FS/{YYYY}/{NR}", pattern);
        // FS/2026/1 already exists in that year, so the next number is 2.
        Assert.Equal("FS/2026/2", db.GetNextInvoiceNumber(pattern, new DateTime(2026, 5, 4)));
    }

    [Theory]
    [InlineData("  ", "FV/{NR}/{MM}/{YYYY}")]
    [InlineData("FA\\{MM}\\", "FA\\{MM}/{NR}")]
    [InlineData("R-{nr}-{YYYY}", "R-{nr}-{YYYY}")]
    public void NumberPattern_IsNormalized(string pattern, string expected)
    {
        using var temp = new TempFolder();
        Assert.Equal(expected, AppSettings.NormalizeInvoiceNumberPattern(pattern));
    }

    [Fact]
    public async Task EmailConfiguration_ReportsEachMissingSmtpSetting_AndTheConnectionTestRefusesIt()
    {
        using var temp = new TempFolder();
        var settings = new AppSettings
        {
            EmailProvider = "Custom", EmailFromAddress = "biuro@localhost", EmailSmtpHost = " ",
            EmailSmtpPort = 70000, EmailLogin = "", EmailPassword = "", EmailSecurity = "quantum"
        };

        var errors = EmailService.ValidateConfiguration(settings);
        // The connection test refuses the same settings, with the messages joined by new lines.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new EmailService().TestConnectionAsync(settings));

        // There is one message per field, in this fixed order.
        Assert.Equal(
            [
                "Podaj prawidłowy adres e-mail nadawcy.",
                "Podaj adres serwera SMTP.",
                "Port SMTP musi mieścić się w zakresie od 1 do 65535.",
                "Podaj login do skrzynki pocztowej.",
                "Podaj hasło lub hasło aplikacji do skrzynki pocztowej.",
                "Wybierz prawidłowy sposób szyfrowania połączenia."
            ], errors);
        Assert.Equal(string.Join(Environment.NewLine, errors), refused.Message);
    }

    [Fact]
    public void EmailConfiguration_OfAGoogleAccount_NeedsOnlyTheSenderAddress()
    {
        using var temp = new TempFolder();
        // For "gmail", the empty SMTP host, port, login and password raise no errors; only the
        // sender address is checked.
        var settings = new AppSettings { EmailProvider = "gmail", GoogleRefreshToken = "refresh", EmailSmtpHost = "", EmailSmtpPort = 0 };

        // An address without a dot in its domain is refused.
        settings.EmailFromAddress = "stolarnia.dab@gmail";
        var withBadAddress = EmailService.ValidateConfiguration(settings);
        settings.EmailFromAddress = "stolarnia.dab@gmail.com";

        Assert.Equal(["Podaj prawidłowy adres e-mail nadawcy."], withBadAddress);
        Assert.Empty(EmailService.ValidateConfiguration(settings));
    }

    [Fact]
    public void EmailAccounts_AreKeptPerProvider_AndANewProviderStartsFromItsServer()
    {
        using var temp = new TempFolder();
        var settings = new AppSettings
        {
            EmailProvider = "WP", EmailFromAddress = "biuro@wp.pl", EmailLogin = "biuro", EmailPassword = "haslo-wp"
        };

        // The WP account is stored under its provider before switching.
        settings.StoreCurrentEmailAccount();
        // Interia has no stored account yet, so it starts from its server defaults with an empty
        // login and password.
        settings.SelectEmailAccount("Interia");
        var interia = (settings.EmailSmtpHost, settings.EmailSmtpPort, settings.EmailLogin, settings.EmailPassword);
        settings.EmailLogin = "biuro.interia";
        settings.StoreCurrentEmailAccount();
        // "wp" finds the stored "WP" account, so provider names are matched regardless of case,
        // and the SMTP host returns with the account.
        settings.SelectEmailAccount("wp");

        Assert.Equal(("poczta.interia.pl", 465, "", ""), interia);
        Assert.Equal(("WP", "biuro", "haslo-wp", "smtp.wp.pl"),
            (settings.EmailProvider, settings.EmailLogin, settings.EmailPassword, settings.EmailSmtpHost));
        // The changed Interia login was kept under its own key.
        Assert.Equal("biuro.interia", settings.EmailAccounts["Interia"].Login);
    }

    [Fact]
    public void SelectingAnEnvironment_SwitchesToItsOwnDatabase_AndSurvivesARestart()
    {
        using var temp = NewCompany();
        // Each environment has its own database file, so this contractor lives only in the Test
        // database.
        CompanyManager.SelectEnvironment("Test");
        new Database().SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Kontrahent testowy", NIP = "5251000017" });

        var settings = AppSettings.Load();
        settings.KsefEnvironment = "Production";
        CompanyManager.SelectEnvironment(settings.KsefEnvironment);
        // Saving the settings is what lets Initialize reopen Production after a restart.
        settings.Save();
        var productionContractors = new Database().GetKontrahenci();
        // This stands for a restart of the program.
        CompanyManager.Initialize();

        Assert.Empty(productionContractors);
        Assert.Equal("Production", CompanyManager.ActiveEnvironment);
        Assert.Equal("Production", AppSettings.Load().KsefEnvironment);
        Assert.EndsWith(Path.Combine("Environments", "Production", "faktury.db"), CompanyManager.ActiveDatabasePath);
        CompanyManager.SelectEnvironment("Test");
        // Switching back finds the Test database untouched.
        Assert.Single(new Database().GetKontrahenci());
    }

    [Fact]
    public void KsefTokens_AndTheTestCompany_FollowTheSelectedEnvironment()
    {
        using var temp = new TempFolder();
        var settings = new AppSettings { CompanyName = "Stolarnia Dąb", TestCompanyName = "Firma testowa", KsefEnvironment = "Test" };
        // Environment names are matched regardless of case.
        settings.SetKsefTokenForEnvironment("test", "token-test");
        settings.SetKsefTokenForEnvironment("PRODUCTION", "token-prod");

        // EffectiveCompanyName gives the test company name only in Test.
        var test = (settings.GetKsefTokenForSelectedEnvironment(), settings.EffectiveCompanyName);
        settings.KsefEnvironment = "Production";

        Assert.Equal(("token-test", "Firma testowa"), test);
        Assert.Equal(("token-prod", "Stolarnia Dąb"), (settings.GetKsefTokenForSelectedEnvironment(), settings.EffectiveCompanyName));
        // An environment without a token gives "", not null.
        Assert.Equal("", settings.GetKsefTokenForEnvironment("Demo"));
    }

    [Fact]
    public async Task MovingDocuments_CopiesTheFiles_RewritesTheDatabasePaths_AndSavesTheNewRoot()
    {
        using var temp = NewCompany();
        var source = Path.Combine(temp.Path, "stary", "Firma_5251000017");
        var destination = Path.Combine(temp.Path, "nowy", "Firma_5251000017");
        var pdf = Path.Combine(source, "Test", "2026", "PDF", "FV_1_05_2026.pdf");
        var xml = Path.Combine(source, "Test", "2026", "XML", "FV_1_05_2026.xml");
        var upo = Path.Combine(source, "Test", "2026", "UPO", "FV_1_05_2026_UPO.xml");
        foreach (var file in new[] { pdf, xml, upo })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, Path.GetFileName(file));
        }
        var db = new Database();
        var id = SaveInvoice(db, "FV/1/05/2026");
        // The UPO and XML paths stored in the database point into the old folder and must be
        // rewritten by the move.
        db.UpdateKsefData(id, "5251000017-20260504-ABCDEF-01", upo);
        db.SaveKsefSubmission(new KsefSubmission { InvoiceId = id, Status = "Przyjęta", XmlPath = xml, SubmittedAt = DateTime.Now });
        var saved = 0;

        Assert.Equal(3, DocumentStorageMigrationService.CountFiles(source));
        // The callback saves the new root and must run exactly once.
        var result = await DocumentStorageMigrationService.MigrateAsync(source, destination, () => saved++);

        // Three files are copied, the old folder is removed, and there is no warning.
        Assert.Equal((3, true, ""), (result.FileCount, result.PreviousFolderRemoved, result.Warning));
        Assert.Equal(1, saved);
        Assert.False(Directory.Exists(source));
        Assert.Equal("FV_1_05_2026.pdf", File.ReadAllText(Path.Combine(destination, "Test", "2026", "PDF", "FV_1_05_2026.pdf")));
        Assert.Equal(Path.Combine(destination, Path.GetRelativePath(source, upo)), db.GetFaktury().Single().UpoPath);
        Assert.Equal(Path.Combine(destination, Path.GetRelativePath(source, xml)), db.GetKsefSubmission(id).XmlPath);
        // A copy of the database is kept before its paths are rewritten.
        Assert.Single(Directory.GetFiles(CompanyManager.ActiveBackupFolder, "faktury_przed_zmiana_folderu_*.db"));
    }

    [Fact]
    public async Task MovingDocuments_IntoTheMovedFolder_IsRefused_AndNothingIsSaved()
    {
        using var temp = NewCompany();
        var source = Path.Combine(temp.Path, "Firma_5251000017");
        Directory.CreateDirectory(source);
        File.WriteAllText(Path.Combine(source, "FV_1.pdf"), "pdf");
        var saved = false;

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            DocumentStorageMigrationService.MigrateAsync(source, Path.Combine(source, "Archiwum", "Firma_5251000017"), () => saved = true));

        Assert.StartsWith("Nowy folder dokumentów nie może znajdować się wewnątrz", refused.Message);
        Assert.False(saved);
        Assert.True(File.Exists(Path.Combine(source, "FV_1.pdf")));
    }

    [Fact]
    public async Task MovingDocuments_StopsAtADifferentFileInTheNewFolder_AndKeepsTheOldOne()
    {
        using var temp = NewCompany();
        var source = Path.Combine(temp.Path, "stary", "Firma_5251000017");
        var destination = Path.Combine(temp.Path, "nowy", "Firma_5251000017");
        Directory.CreateDirectory(source);
        Directory.CreateDirectory(destination);
        File.WriteAllText(Path.Combine(source, "FV_1.pdf"), "nasza faktura");
        // A file of the same name with different content in the destination stops the move.
        File.WriteAllText(Path.Combine(destination, "FV_1.pdf"), "cudzy plik");
        var saved = false;

        var refused = await Assert.ThrowsAsync<IOException>(() =>
            DocumentStorageMigrationService.MigrateAsync(source, destination, () => saved = true));

        Assert.StartsWith("W nowej lokalizacji istnieje już inny plik", refused.Message);
        // Neither file is touched, and the new root is not saved.
        Assert.False(saved);
        Assert.Equal("nasza faktura", File.ReadAllText(Path.Combine(source, "FV_1.pdf")));
        Assert.Equal("cudzy plik", File.ReadAllText(Path.Combine(destination, "FV_1.pdf")));
    }

    [Fact]
    public void RestoringABackup_BringsBackItsInvoices_AfterKeepingACopyOfTheCurrentDatabase()
    {
        using var temp = NewCompany();
        var db = new Database();
        SaveInvoice(db, "FV/1/05/2026");
        var backup = new BackupService().CreateManualBackup();
        SaveInvoice(db, "FV/2/05/2026");
        for (var i = 0; i < 19; i++) // a full folder: the chosen copy is the oldest one
        {
            // The pause keeps the backups apart in time.
            Thread.Sleep(2);
            new BackupService().CreateManualBackup();
        }

        new BackupService().RestoreBackup(backup);

        Assert.Equal(["FV/1/05/2026"], new Database().GetFaktury().Select(f => f.Numer));
        // The restored backup file itself is kept.
        Assert.True(File.Exists(backup));
        // The database as it was before the restore, still holding both invoices, is saved as its
        // own copy.
        var before = Directory.GetFiles(BackupService.BackupFolder, "faktury_przed_przywroceniem_*.db").Single();
        Assert.Equal(2, new Database(before).GetFaktury().Count);
    }

    [Fact]
    public void RestoringADatabaseWithoutInvoiceTables_IsRefused_AndTheCurrentOneStays()
    {
        using var temp = NewCompany();
        var db = new Database();
        SaveInvoice(db, "FV/1/05/2026");
        var other = Path.Combine(temp.Path, "inna.db");
        // Pooling=False releases the file when the connection is disposed, so RestoreBackup can
        // open it.
        using (var connection = new SqliteConnection($"Data Source={other};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Notatki (Id INTEGER PRIMARY KEY, Tekst TEXT);";
            command.ExecuteNonQuery();
        }

        var refused = Assert.Throws<InvalidDataException>(() => new BackupService().RestoreBackup(other));

        Assert.Equal("Wybrana baza nie zawiera wymaganych tabel faktur.", refused.Message);
        Assert.Single(db.GetFaktury());
        // A refused restore leaves no pre-restore copy behind.
        Assert.Empty(Directory.GetFiles(BackupService.BackupFolder, "faktury_przed_przywroceniem_*.db"));
    }

    [Fact]
    public void ClearingEachScope_RemovesOnlyItsRows_AndRestartsItsNumbering()
    {
        using var temp = NewCompany();
        var db = new Database();
        var id = SaveInvoice(db, "FV/1/05/2026");
        SaveInvoice(db, "FV/2/05/2026");
        db.SaveKsefSubmission(new KsefSubmission { InvoiceId = id, Status = "Przyjęta", SubmittedAt = DateTime.Now });
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Stolarnia Dąb", NIP = "5251000017" });
        db.SavePozycjaKatalogowa(new PozycjaKatalogowa { Nazwa = "Stół dębowy", CenaNetto = 1200m });

        // Clearing invoices also removes their KSeF submissions, but contractors and the catalog
        // stay.
        db.Clear(Database.DataScope.Invoices);
        var afterInvoices = (db.GetFaktury().Count, db.GetKsefSubmission(id), db.GetKontrahenci().Count, db.GetKatalogPozycji().Count);
        var newId = SaveInvoice(db, "FV/1/06/2026");
        db.Clear(Database.DataScope.Contractors);
        var afterContractors = (db.GetKontrahenci().Count, db.GetKatalogPozycji().Count, db.GetFaktury().Count);
        db.Clear(Database.DataScope.Catalog);

        Assert.Equal((0, (KsefSubmission?)null, 1, 1), afterInvoices);
        // Invoice ids start again at 1.
        Assert.Equal(1, newId);
        // Clearing contractors leaves the catalog and the invoices.
        Assert.Equal((0, 1, 1), afterContractors);
        Assert.Empty(db.GetKatalogPozycji());
    }

    [Fact]
    public void ResettingTheDatabase_StartsItEmpty_InTheSameFile()
    {
        using var temp = NewCompany();
        var db = new Database();
        SaveInvoice(db, "FV/1/05/2026");
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Stolarnia Dąb", NIP = "5251000017" });
        db.SaveRegulaKosztu(new RegulaKosztu { SprzedawcaNip = "5251000017", Kategoria = "Materiały", ProcentKosztu = 100, ProcentOdliczeniaVat = 100 });

        // Reset empties every table, cost rules included, but keeps the database file.
        db.Reset();

        Assert.True(File.Exists(CompanyManager.ActiveDatabasePath));
        Assert.Empty(db.GetFaktury());
        Assert.Empty(db.GetKontrahenci());
        Assert.Empty(db.GetRegulyKosztow());
        // Ids restart at 1 after the reset.
        Assert.Equal(1, SaveInvoice(db, "FV/1/05/2026"));
    }
}
