/*
 * Generates PDFs for an invoice, a correction, a KSeF-accepted invoice and a packaging note, then
 * checks where each is saved and what text it shows, read back through Pdf.Text. The static
 * builders for the bank payment code text and the KSeF verification link are tested directly, for
 * both their formats and their refusal cases. The amount-in-words helper is checked for the
 * grammatical form of the currency word. The two tests that let the program choose the archive
 * location call CompanyManager.Initialize first; the others pass an explicit path.
 */
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class PdfTests
{
    [Fact]
    public void InvoicePdfGoesToTheArchiveFolderAndSaysWhatTheInvoiceSays()
    {
        using var folder = new TempFolder();
        CompanyManager.Initialize();
        var invoice = Samples.Invoice("FV/7/03/2026", new DateTime(2026, 3, 10), Samples.Item("Sok jabłkowy", 10, 2.50m));
        // One issued item of 4 × 0.5 deposit, which is the 2.00 set as WartoscOpakowanWydanych on
        // the next line.
        invoice.OpisOpakowan = """[{"RodzajOperacji":"Wydane","RodzajOpakowania":"Butelka szklana","Ilosc":4,"KaucjaJednostkowa":0.5}]""";
        invoice.WartoscOpakowanWydanych = 2m;

        // With no path given, the PDF goes where DocumentStorageService places it according to the
        // saved settings.
        var path = new PdfGenerator().GenerujPdf(invoice);

        Assert.Equal(DocumentStorageService.GetInvoicePdfPath(AppSettings.Load(), invoice), path);
        // The file sits under the issue year and a PDF folder, and the slashes in the invoice
        // number become underscores in its name.
        Assert.EndsWith(Path.Combine("2026", "PDF", "FV_7_03_2026.pdf"), path);
        var text = Pdf.Text(path);
        Assert.Contains("FAKTURA VAT", text);
        Assert.Contains("FV/7/03/2026", text);
        Assert.Contains("Żółta Łódka sp. z o.o.", text);
        Assert.Contains("Gęślarz Józef", text);
        Assert.Contains("Sok jabłkowy", text);
        Assert.Contains("Butelka szklana", text);
        Assert.Contains("32,75 PLN", text);  // 25,00 + 5,75 VAT + 2,00 kaucji
        // The total in words spells out the same 32,75.
        Assert.Contains("trzydzieści dwa złote 75/100", text);
        Assert.Contains("Zapłać", text);     // kod płatności ZBP dla konta z 26+ znakami
    }

    [Fact]
    public void CorrectionPdfShowsTheStatesBeforeAndAfterAndTheDifference()
    {
        using var folder = new TempFolder();
        // The quantity drops from 10 to 8 at an unchanged price. Ilosc and CenaNetto repeat the
        // after-correction state.
        var correction = Samples.Invoice("KOR/1/2026", new DateTime(2026, 3, 20), new PozycjaFaktury
        {
            Nazwa = "Sok", StawkaVat = 23m, Ilosc = 8, CenaNetto = 2.50m,
            IloscPrzedKorekta = 10, CenaNettoPrzedKorekta = 2.50m, IloscPoKorekcie = 8, CenaNettoPoKorekcie = 2.50m
        });
        correction.CzyKorekta = true;
        correction.NumerFakturyKorygowanej = "FV/1/03/2026";
        correction.DataWystawieniaFakturyKorygowanej = new DateTime(2026, 3, 10);
        correction.PowodKorekty = "Zwrot towaru";

        var text = Pdf.Text(new PdfGenerator().GenerujPdf(correction, Path.Combine(folder.Path, "kor.pdf")));

        Assert.Contains("FAKTURA KORYGUJĄCA", text);
        Assert.Contains("Dotyczy faktury: FV/1/03/2026", text);
        Assert.Contains("Powód korekty: Zwrot towaru", text);
        Assert.Contains("PRZED KOREKTĄ", text);
        Assert.Contains("PO KOREKCIE", text);
        Assert.Contains("-6,15 PLN", text);   // -5,00 netto -1,15 VAT
        // The reduction is spelled out from its absolute amount, without the minus sign.
        Assert.Contains("Kwota zmniejszenia słownie: sześć złotych 15/100", text);
    }

    [Theory]
    [InlineData(1, "jeden złoty 00/100")]
    [InlineData(1001, "tysiąc jeden złotych 00/100")]
    public void AmountInWordsTakesZlotyOnlyForExactlyOne(decimal amount, string words)
    {
        // The grosze always come last, written as "nn/100".
        Assert.Equal(words, Fakturki.Services.NumberToWordsPL.Convert(amount));
    }

    [Fact]
    public void AcceptedInvoicePdfCarriesTheKsefNumberAndVerificationCode()
    {
        using var folder = new TempFolder();
        var invoice = Samples.Invoice("FV/8/03/2026", new DateTime(2026, 3, 10), Samples.Item("Sok", 1, 10m));
        invoice.NumerKSeF = "5260250274-20260310-010203040506-AB";

        // Called with true, a hash and the environment name, the generator is expected to print
        // the KSeF number and a verification prompt.
        var text = Pdf.Text(new PdfGenerator().GenerujPdf(invoice, Path.Combine(folder.Path, "ksef.pdf"), true, "q83vEjRWeJA+/w==", "Production"));

        Assert.Contains("Numer KSeF: 5260250274-20260310-010203040506-AB", text);
        Assert.Contains("Sprawdź w KSeF", text);
    }

    [Fact]
    public void PaymentCodeAndVerificationLinkFollowTheirFormats()
    {
        // Spaces and hyphens are stripped from the account. The amount 123 becomes 012300, which
        // is grosze padded to six digits. The "|" in the title becomes a space so it cannot split
        // a field.
        Assert.Equal("||61109010140000071219812874|012300|Żółta Łódka|Faktura FV 1|||",
            PdfGenerator.ZbudujTekstKoduPlatnosciZbp("6110 9010-1400 0007 1219 8128 74", 123m, "Żółta Łódka", "Faktura FV|1"));
        // An account of only five digits gives an empty string, and so does a zero amount.
        Assert.Equal(string.Empty, PdfGenerator.ZbudujTekstKoduPlatnosciZbp("12345", 123m, "A", "B"));
        Assert.Equal(string.Empty, PdfGenerator.ZbudujTekstKoduPlatnosciZbp("61109010140000071219812874", 0m, "A", "B"));

        var invoice = Samples.Invoice("FV/1", new DateTime(2026, 3, 10));
        // The link path carries the seller NIP, the issue date as day-month-year separated by
        // hyphens, and the hash with "+" and "/" turned into "-" and "_" and its "=" padding
        // dropped.
        Assert.Equal("https://qr.ksef.mf.gov.pl/invoice/5260250274/10-03-2026/q83vEjRWeJA-_w",
            PdfGenerator.ZbudujLinkWeryfikacyjnyKsef(invoice, "q83vEjRWeJA+/w==", "Production"));
        // "demo" selects the demo host; a null environment falls back to the test host.
        Assert.StartsWith("https://qr-demo.ksef.mf.gov.pl/", PdfGenerator.ZbudujLinkWeryfikacyjnyKsef(invoice, "x", "demo"));
        Assert.StartsWith("https://qr-test.ksef.mf.gov.pl/", PdfGenerator.ZbudujLinkWeryfikacyjnyKsef(invoice, "x", null!));
    }

    [Fact]
    public void PackagingNotePdfIsWrittenToTheDocumentsFolder()
    {
        using var folder = new TempFolder();
        CompanyManager.Initialize();
        var note = new NotaOpakowaniowa
        {
            Numer = "NO/2026/0001", DataWystawienia = new DateTime(2026, 3, 10), NumerFaktury = "FV/1/03/2026",
            Wystawca = new Kontrahent { Nazwa = "Żółta Łódka", NIP = "5260250274", Adres = "Warszawa" },
            Odbiorca = new Kontrahent { Nazwa = "Gęślarz Józef", NIP = "7740001454", Adres = "Łódź" },
            Pozycje = { new PozycjaKaucji { RodzajOperacji = "Zwrócone", RodzajOpakowania = "Transporter", Ilosc = 3, KaucjaJednostkowa = 2.50m } }
        };

        // Write picks both the file name and the folder itself, from the note number and the issue
        // date.
        var path = PackagingNotePdfWriter.Write(note);

        // The NOTA_OPAKOWANIOWA_ prefix is followed by the number with its slashes turned into
        // underscores.
        Assert.Equal("NOTA_OPAKOWANIOWA_NO_2026_0001.pdf", Path.GetFileName(path));
        Assert.Equal(DocumentStorageService.GetFolder(AppSettings.Load(), DocumentKind.Pdf, note.DataWystawienia), Path.GetDirectoryName(path));
        var text = Pdf.Text(path);
        Assert.Contains("NOTA UZNANIOWA", text);
        Assert.Contains("Nr NO/2026/0001", text);
        Assert.Contains("Gęślarz Józef", text);
        Assert.Contains("Dokument powiązany: FV/1/03/2026", text);
        // Three returned transporters at 2.50 each mean 7.50 goes back, so the balance is
        // negative. Only "-7" is matched because the decimal separator depends on the culture.
        Assert.Contains("Saldo kaucji: -7", text); // kwoty w kulturze bieżącej
    }
}
