/*
 * Round-trips FA(3) invoices through KsefXmlGenerator and KsefXmlParser. Each test writes a sample
 * invoice or correction to a temp file and parses it back. It then compares a projection of both,
 * or inspects the raw XML for the byte order mark, element order, deposits and a buyer without a
 * NIP. Two more tests render a UPO and an FA XML to PDF and read the text back with the external
 * pdftotext tool.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml.Linq;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class KsefDocumentsTests
{
    /// <summary>
    /// The FA(3) namespace; every element lookup in these tests is qualified with it.
    /// </summary>
    private static readonly XNamespace Fa3 = "http://crd.gov.pl/wzor/2025/06/25/13775/";

    /// <summary>
    /// Prices are gross at 23, 5 and 0 %, and both addresses span two lines. The note of 9 × 37 =
    /// 333 characters is long enough that the XML holds it in two DodatkowyOpis elements.
    /// </summary>
    private static Faktura Faktura() => new()
    {
        Numer = "FV/3/2026",
        DataWystawienia = new DateTime(2026, 3, 2),
        DataSprzedazy = new DateTime(2026, 2, 27),
        TerminPlatnosci = new DateTime(2026, 3, 16),
        MiejsceWystawienia = "Łódź",
        RodzajPlatnosci = "Przelew",
        Sprzedawca = new Kontrahent { Nazwa = "Prino Sp. z o.o.", NIP = "5265877635", Adres = "ul. Długa 1" + Environment.NewLine + "90-001 Łódź", Bank = "PKO BP", Konto = "61109010140000071219812874" },
        Nabywca = new Kontrahent { Nazwa = "Sklep & Spółka", NIP = "7740001454", Adres = "Rynek 5" + Environment.NewLine + "00-950 Warszawa" },
        Uwagi = string.Concat(Enumerable.Repeat("Dostawa w dni robocze do godziny 15. ", 9)),
        Pozycje =
        {
            new PozycjaFaktury { Lp = 1, Nazwa = "Woda 1,5 l", JednostkaMiary = "zgrz", Ilosc = 12, CenaBrutto = 9.99m, TrybCeny = "Brutto", StawkaVat = 23 },
            new PozycjaFaktury { Lp = 2, Nazwa = "Chleb", Ilosc = 2.5m, CenaBrutto = 6.40m, TrybCeny = "Brutto", StawkaVat = 5 },
            new PozycjaFaktury { Lp = 3, Nazwa = "Eksport usługi", Ilosc = 1, CenaBrutto = 100m, TrybCeny = "Brutto", StawkaVat = 0 }
        }
    };

    /// <summary>
    /// Both lines lower the amount: crates go from 10 to 8 at 52.10 net, and transport goes from
    /// 100 to 80 net. The deposits, 45 issued and 12.5 returned, have no before values here.
    /// </summary>
    private static Faktura Korekta() => new()
    {
        Numer = "KOR/1/2026",
        DataWystawienia = new DateTime(2026, 3, 20),
        DataSprzedazy = new DateTime(2026, 2, 27),
        TerminPlatnosci = new DateTime(2026, 4, 3),
        MiejsceWystawienia = "Łódź",
        Sprzedawca = Faktura().Sprzedawca,
        Nabywca = Faktura().Nabywca,
        CzyKorekta = true,
        NumerFakturyKorygowanej = "FV/3/2026",
        DataWystawieniaFakturyKorygowanej = new DateTime(2026, 3, 2),
        NumerKsefFakturyKorygowanej = "5265877635-20260302-0200A0D6723E-C2",
        PowodKorekty = "Zwrot części towaru",
        CzyKorektaDanychNabywcy = true, NabywcaNazwaPrzedKorekta = "Sklep Stary", NabywcaNipPrzedKorekta = "7740001454", NabywcaAdresPrzedKorekta = "Rynek 1",
        WartoscOpakowanWydanych = 45m,
        WartoscOpakowanZwroconych = 12.5m,
        Pozycje =
        {
            new PozycjaFaktury { Lp = 1, Nazwa = "Skrzynka piwa", Ilosc = 8, CenaNetto = 52.10m, StawkaVat = 23,
                IloscPrzedKorekta = 10, CenaNettoPrzedKorekta = 52.10m, IloscPoKorekcie = 8, CenaNettoPoKorekcie = 52.10m },
            new PozycjaFaktury { Lp = 2, Nazwa = "Transport", JednostkaMiary = "usł", Ilosc = 1, CenaNetto = 80m, StawkaVat = 8,
                IloscPrzedKorekta = 1, CenaNettoPrzedKorekta = 100m, IloscPoKorekcie = 1, CenaNettoPoKorekcie = 80m }
        }
    };

    // What KsefXmlParser reads back (the corrected invoice's KSeF number is not read).
    private static object Widok(Faktura f) => new
    {
        f.Numer, f.DataWystawienia, f.DataSprzedazy, f.TerminPlatnosci, f.RodzajPlatnosci, f.MiejsceWystawienia, Uwagi = f.Uwagi ?? "",
        Sprzedawca = new { f.Sprzedawca.Nazwa, f.Sprzedawca.NIP, f.Sprzedawca.Adres, f.Sprzedawca.Bank, f.Sprzedawca.Konto },
        Nabywca = new { f.Nabywca.Nazwa, f.Nabywca.NIP, f.Nabywca.Adres },
        f.CzyKorekta, f.PowodKorekty, f.CzyKorektaDanychNabywcy, f.NabywcaNazwaPrzedKorekta, f.NabywcaNipPrzedKorekta, f.NabywcaAdresPrzedKorekta, f.NumerFakturyKorygowanej, f.DataWystawieniaFakturyKorygowanej,
        f.WartoscOpakowanWydanych, f.WartoscOpakowanZwroconych,
        f.Pozycje
    };

    /// <summary>
    /// Parsing the saved file rather than an in-memory document checks what was actually written.
    /// </summary>
    private static (string Path, Faktura Parsed) ZapiszIWczytaj(Faktura faktura, string folder)
    {
        var path = Path.Combine(folder, "faktura.xml");
        new KsefXmlGenerator().ZapiszXmlDoPliku(faktura, path);
        return (path, new KsefXmlParser().Parse(XDocument.Load(path)));
    }

    [Fact]
    public void Invoice_xml_parses_back_to_the_same_invoice_without_bom()
    {
        using var temp = new TempFolder();
        var faktura = Faktura();
        var (path, parsed) = ZapiszIWczytaj(faktura, temp.Path);

        // strict: true compares every member both ways, including each PozycjaFaktury in full.
        Assert.Equivalent(Widok(faktura), Widok(parsed), strict: true);
        // The first byte is '<', so no byte order mark stands in front of the markup.
        Assert.Equal((byte)'<', File.ReadAllBytes(path)[0]);
        var fa = XDocument.Load(path).Root!.Element(Fa3 + "Fa")!;
        // The long note is split across two elements.
        Assert.Equal(2, fa.Elements(Fa3 + "DodatkowyOpis").Count());
        // The zero-rate line is written as "0 KR" rather than a plain 0.
        Assert.Equal("0 KR", fa.Elements(Fa3 + "FaWiersz").Last().Element(Fa3 + "P_12")!.Value);
        // P_15 is the gross total with a dot and two decimals, whatever the current culture.
        Assert.Equal(faktura.SumaBrutto.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), fa.Element(Fa3 + "P_15")!.Value);
    }

    [Fact]
    public void Buyer_without_a_nip_is_marked_brak_id_and_parses_back_without_one()
    {
        using var temp = new TempFolder();
        var faktura = Faktura();
        // An empty NIP, not null, marks a buyer without one.
        faktura.Nabywca.NIP = "";
        var (path, parsed) = ZapiszIWczytaj(faktura, temp.Path);

        var dane = XDocument.Load(path).Root!.Element(Fa3 + "Podmiot2")!.Element(Fa3 + "DaneIdentyfikacyjne")!;
        // Exactly these two children in this order, with no NIP element written.
        Assert.Equal(["BrakID", "Nazwa"], dane.Elements().Select(x => x.Name.LocalName));
        Assert.Equal("1", dane.Element(Fa3 + "BrakID")!.Value);
        Assert.Equal("", parsed.Nabywca.NIP);
    }

    [Fact]
    public void Correction_with_deposits_parses_back_to_the_same_invoice()
    {
        using var temp = new TempFolder();
        var korekta = Korekta();
        var (path, parsed) = ZapiszIWczytaj(korekta, temp.Path);

        Assert.Equivalent(Widok(korekta), Widok(parsed), strict: true);
        var fa = XDocument.Load(path).Root!.Element(Fa3 + "Fa")!;
        // Each of the two positions is written as a before row and an after row.
        Assert.Equal(4, fa.Elements(Fa3 + "FaWiersz").Count());
        Assert.Equal("-149.77", fa.Element(Fa3 + "P_15")!.Value); // gross: 128.17 less at 23%, 21.60 less at 8%
        // The corrected invoice's KSeF number is written even though the parser does not read it
        // back.
        Assert.Equal(korekta.NumerKsefFakturyKorygowanej, fa.Descendants(Fa3 + "NrKSeFFaKorygowanej").Single().Value);
    }

    [Fact]
    public void Correction_with_unchanged_deposits_settles_no_deposits_again()
    {
        using var temp = new TempFolder();
        var korekta = Korekta();
        // With before values equal to the current ones, there is no deposit change to settle.
        korekta.WartoscOpakowanWydanychPrzedKorekta = korekta.WartoscOpakowanWydanych;
        korekta.WartoscOpakowanZwroconychPrzedKorekta = korekta.WartoscOpakowanZwroconych;

        var (path, _) = ZapiszIWczytaj(korekta, temp.Path);

        // No Rozliczenie element is written at all.
        Assert.Empty(XDocument.Load(path).Descendants(Fa3 + "Rozliczenie"));
    }

    [Fact]
    public void Xml_has_the_fa3_shape_and_the_schema_order_of_the_fa_part()
    {
        using var temp = new TempFolder();
        var (path, _) = ZapiszIWczytaj(Korekta(), temp.Path);
        var root = XDocument.Load(path).Root!;

        Assert.Equal(Fa3 + "Faktura", root.Name);
        // The root has only these four children, in this order.
        Assert.Equal(new[] { "Naglowek", "Podmiot1", "Podmiot2", "Fa" }, root.Elements().Select(x => x.Name.LocalName));
        var kod = root.Element(Fa3 + "Naglowek")!.Element(Fa3 + "KodFormularza")!;
        // The form code value is checked together with its system code and schema version
        // attributes.
        Assert.Equal(("FA", "FA (3)", "1-0E"), (kod.Value, (string?)kod.Attribute("kodSystemowy"), (string?)kod.Attribute("wersjaSchemy")));
        string[] order = ["KodWaluty", "P_1", "P_1M", "P_2", "P_6", "P_13_1", "P_14_1", "P_13_2", "P_14_2", "P_13_3", "P_14_3", "P_13_6_1", "P_13_7",
            "P_15", "Adnotacje", "RodzajFaktury", "PrzyczynaKorekty", "DaneFaKorygowanej", "Podmiot2K", "DodatkowyOpis", "FaWiersz", "Rozliczenie", "Platnosc"];
        // Maps each child to its place in the schema order; -1 means an element the list does not
        // know.
        var indexes = root.Element(Fa3 + "Fa")!.Elements().Select(x => Array.IndexOf(order, x.Name.LocalName)).ToList();
        Assert.DoesNotContain(-1, indexes);
        // If the indexes equal their sorted copy, the document keeps the schema order. Equal
        // indexes allow repeated elements such as FaWiersz.
        Assert.Equal(indexes.Order(), indexes);
    }

    [Fact]
    public void Upo_renders_to_a_pdf_with_its_ksef_number()
    {
        using var temp = new TempFolder();
        var path = Path.Combine(temp.Path, "upo.xml");
        // The raw string drops the indentation up to its closing quotes, so the file holds plain
        // UPO XML.
        File.WriteAllText(path, """
            <Potwierdzenie xmlns="http://upo.schematy.mf.gov.pl/KSeF/v4-3">
              <NazwaPodmiotuPrzyjmujacego>Ministerstwo Finansów</NazwaPodmiotuPrzyjmujacego>
              <NumerReferencyjnySesji>20260302-SE-2B6C7A1F00-6E1D9A0B6F-4C</NumerReferencyjnySesji>
              <Uwierzytelnienie><IdKontekstu><Nip>5265877635</Nip></IdKontekstu></Uwierzytelnienie>
              <NazwaStrukturyLogicznej>Schemat_FA(3)_v1-0E.xsd</NazwaStrukturyLogicznej>
              <KodFormularza>FA (3)</KodFormularza>
              <Dokument>
                <NipSprzedawcy>5265877635</NipSprzedawcy>
                <NumerKSeFDokumentu>5265877635-20260302-0200A0D6723E-C2</NumerKSeFDokumentu>
                <NumerFaktury>FV/3/2026</NumerFaktury>
                <DataWystawieniaFaktury>2026-03-02</DataWystawieniaFaktury>
                <DataPrzeslaniaDokumentu>2026-03-02T11:05:40.841+01:00</DataPrzeslaniaDokumentu>
                <DataNadaniaNumeruKSeF>2026-03-02T11:05:41.045+01:00</DataNadaniaNumeruKSeF>
                <SkrotDokumentu>GZMGNVzs3krF6URKgvaw77OOeG3nJ+WGziT5xguliQ8=</SkrotDokumentu>
                <TrybWysylki>Online</TrybWysylki>
              </Dokument>
            </Potwierdzenie>
            """);

        var pdf = new UpoPdfGenerator().Generate(path);

        // The PDF is written next to the XML with the extension changed.
        Assert.Equal(Path.Combine(temp.Path, "upo.pdf"), pdf);
        Assert.Contains("5265877635-20260302-0200A0D6723E-C2", PdfText(pdf));
    }

    [Fact]
    public async Task Fa3_xml_renders_to_a_pdf_with_the_ksef_number_and_acquisition_date()
    {
        using var temp = new TempFolder();
        var (path, parsed) = ZapiszIWczytaj(Faktura(), temp.Path);
        // The hash of the exact file bytes goes into the verification link used for the QR code.
        var hash = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(path)));
        var pdf = Path.Combine(temp.Path, "podglad.pdf");

        // The PDF is rendered from the XML text plus the KSeF number, acquisition date and QR
        // link, which are passed in separately.
        await KsefOfficialPdfService.GenerateAsync(File.ReadAllText(path), new KsefOfficialPdfData
        {
            NrKSeF = "5265877635-20260302-0200A0D6723E-C2",
            AcquisitionDate = "03.03.2026",
            QrCode = PdfGenerator.ZbudujLinkWeryfikacyjnyKsef(parsed, hash, "test")
        }, pdf);

        var text = PdfText(pdf);
        Assert.Contains("Numer KSeF: 5265877635-20260302-0200A0D6723E-C2", text);
        Assert.Contains("Data przyjęcia w KSeF: 03.03.2026", text);
        // The ampersand, escaped in the XML, must come out as plain text.
        Assert.Contains("Sklep & Spółka", text);
    }

    private static string PdfText(string pdf)
    {
        // pdftotext must be on the PATH. -raw keeps the text in content-stream order, and - sends
        // it to standard output.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-raw", pdf, "-"]) { RedirectStandardOutput = true })!;
        // Output is read to the end before waiting, so a full pipe cannot block the child process.
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text.Replace("-\n", "-"); // a KSeF number wraps after a hyphen in narrow cells
    }
}
