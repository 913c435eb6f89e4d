using Xunit;

// Tests point LocalApplicationData (XDG_DATA_HOME) and the user profile (HOME) at a folder of their own,
// so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinoNex.Tests;

/// <summary>A temporary folder of the test's own; LocalApplicationData and HOME point into it until disposed.</summary>
public sealed class TempFolder : IDisposable
{
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");

    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prinonex-tests", Guid.NewGuid().ToString("N"))).FullName;

    // The program keeps LocalApplicationData in static fields (CompanyManager, CrashReporterService, ...), read once
    // per process; they see this one link, which each TempFolder points at its own folder.
    private static readonly string Current = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prinonex-tests", "current-" + Environment.ProcessId);

    public TempFolder()
    {
        var root = Path;
        if (!OperatingSystem.IsWindows())
        {
            if (new FileInfo(Current).LinkTarget != null) File.Delete(Current);
            Directory.CreateSymbolicLink(Current, Path);
            root = Current;
        }
        Directory.CreateDirectory(System.IO.Path.Combine(Path, "data"));
        Directory.CreateDirectory(System.IO.Path.Combine(Path, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("HOME", System.IO.Path.Combine(root, "home"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}


/// <summary>Reads what a PDF says through pdftotext (Debian poppler-utils).</summary>
public static class Pdf
{
    public static string Text(string path)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", new[] { "-layout", path, "-" })
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        // Polish number formats group thousands with a no-break space.
        return text.Replace('\u00A0', ' ').Replace('\u202F', ' ');
    }
}

/// <summary>Invoices as the form makes them, for the tests of several areas.</summary>
public static class Samples
{
    public static Fakturki.Models.Faktura Invoice(string number, DateTime date, params Fakturki.Models.PozycjaFaktury[] items) => new()
    {
        Numer = number,
        DataWystawienia = date,
        DataSprzedazy = date,
        TerminPlatnosci = date.AddDays(14),
        MiejsceWystawienia = "Łódź",
        RodzajPlatnosci = "Przelew",
        Sprzedawca = new() { Nazwa = "Żółta Łódka sp. z o.o.", NIP = "5260250274", Adres = "ul. Piękna 1\n00-001 Warszawa", Bank = "PKO BP", Konto = "PL61109010140000071219812874" },
        Nabywca = new() { Nazwa = "Gęślarz Józef", NIP = "7740001454", Adres = "ul. Długa 5\n90-001 Łódź" },
        Pozycje = items.ToList()
    };

    public static Fakturki.Models.PozycjaFaktury Item(string name, decimal quantity, decimal netPrice, decimal vat = 23m, long? productId = null) => new()
    {
        Nazwa = name, Ilosc = quantity, CenaNetto = netPrice, StawkaVat = vat, WarehouseProductId = productId
    };
}
