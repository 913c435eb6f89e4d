using System.Text.Json.Nodes;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class StartupTests
{
    [Fact]
    public void LicenceTermsStayAcceptedOnlyForTheTextThatWasAccepted()
    {
        using var folder = new TempFolder();
        Assert.Contains("działalności gospodarczej", LicenseTermsAcceptanceService.GetTermsText());
        Assert.False(LicenseTermsAcceptanceService.IsCurrentVersionAccepted());

        LicenseTermsAcceptanceService.RecordAcceptance();

        Assert.True(LicenseTermsAcceptanceService.IsCurrentVersionAccepted());
        var path = Path.Combine(folder.Path, "data", "Fakturki", "accepted-license-terms.json");
        var record = JsonNode.Parse(File.ReadAllText(path))!;
        record["DocumentSha256"] = new string('0', 64); // the terms have changed since
        File.WriteAllText(path, record.ToJsonString());
        Assert.False(LicenseTermsAcceptanceService.IsCurrentVersionAccepted());
        File.WriteAllText(path, "{");
        Assert.False(LicenseTermsAcceptanceService.IsCurrentVersionAccepted());
    }

    [Fact]
    public void DashboardReportsWhatNeedsTheUsersAttention()
    {
        using var folder = new TempFolder();
        var db = new Database(Path.Combine(folder.Path, "faktury.db"));
        var now = new DateTime(2026, 4, 20, 9, 0, 0);
        var overdue = Samples.Invoice("FV/1/03/2026", new DateTime(2026, 3, 10), Samples.Item("Sok", 10, 10m));
        var sent = Samples.Invoice("FV/2/03/2026", new DateTime(2026, 3, 11), Samples.Item("Sok", 1, 10m));
        var pending = Samples.Invoice("FV/3/04/2026", new DateTime(2026, 4, 19), Samples.Item("Sok", 1, 10m));
        foreach (var invoice in new[] { overdue, sent, pending }) db.SaveInvoice(invoice);
        db.SetPayment(overdue.Id, 23m);
        db.SetPayment(sent.Id, 12.30m);
        db.UpdateKsefData(sent.Id, "K-2", null);
        db.SaveKsefSubmission(new KsefSubmission { InvoiceId = pending.Id, Status = "Do sprawdzenia", SubmittedAt = now });
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Gęślarz Józef", NIP = "7740001454", VatStatus = "Czynny", VatStatusCheckedAt = now.AddDays(-31) });
        db.SaveKontrahent(new KartotekaKontrahenta { Nazwa = "Osoba prywatna" });
        var settings = new AppSettings
        {
            CompanyName = "Żółta Łódka", CompanyNip = "526-025-02-74", CompanyAddress = "Warszawa", DefaultIssuePlace = "Warszawa",
            CompanyBankAccount = "PL61109010140000071219812874", KsefEnvironment = "Production", ProductionKsefToken = "token-w-pamieci"
        };

        var ready = ProductionDashboardService.Build(settings, db.GetFaktury(), db.GetKontrahenci(), now.AddHours(-2), true, now);

        Assert.Equal((7, 7), (ready.ConfigurationReadyCount, ready.ConfigurationTotalCount));
        Assert.False(ready.HasCriticalIssues);
        Assert.Equal((1, 1, 1, 1), (ready.UnsentInvoiceCount, ready.PendingKsefSubmissionCount, ready.PendingUpoCount, ready.OverdueInvoiceCount));
        Assert.Equal(100m, ready.OverdueAmount);
        Assert.Equal(1, ready.StaleVatContractorCount);
        Assert.Equal(5, ready.Warnings.Count);

        settings.KsefEnvironment = "Test";
        var notReady = ProductionDashboardService.Build(settings, db.GetFaktury(), db.GetKontrahenci(), now.AddDays(-2), false, now);

        Assert.True(notReady.HasCriticalIssues);
        Assert.Equal(5, notReady.ConfigurationReadyCount);
        Assert.Contains("Brak tokenu dla wybranego środowiska KSeF.", notReady.Warnings);
        Assert.Contains("Folder zapisu faktur jest niedostępny.", notReady.Warnings);
        Assert.Contains("Aktywne środowisko KSeF: TEST — to nie jest produkcja.", notReady.Warnings);
        Assert.Contains("Ostatnia kopia zapasowa ma więcej niż 24 godziny.", notReady.Warnings);
        Assert.Contains("Nie znaleziono żadnej kopii zapasowej aktywnej firmy.", ProductionDashboardService.Build(settings, [], [], null, true, now).Warnings);
    }
}
