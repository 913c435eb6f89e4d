/*
 * Checks how KSeF FA(3) invoice XML is read into the program's invoice model, how KsefValidator
 * lists missing or invalid data, and how free-text addresses are split and reformatted. The
 * purchase sample goes through the parser and then through the validator, so the two are tested
 * together on a real-shaped document. The address tests pin down how AdresParser and
 * AddressFormatter handle commas, line breaks, extra spaces, missing parts and empty or null
 * input.
 */
using System.Xml.Linq;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Services;
using Xunit;

namespace PrinoNex.Tests;

public class ParsingTests
{
    // A purchase invoice as another issuer's program sends it to KSeF: own prefix, net prices, one address line.
    private const string PurchaseXml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <fa:Faktura xmlns:fa="http://crd.gov.pl/wzor/2025/06/25/13775/">
          <fa:Naglowek><fa:KodFormularza kodSystemowy="FA (3)" wersjaSchemy="1-0E">FA</fa:KodFormularza></fa:Naglowek>
          <fa:Podmiot1>
            <fa:DaneIdentyfikacyjne><fa:NIP>7740001454</fa:NIP><fa:Nazwa>Hurtownia Ćma S.A.</fa:Nazwa></fa:DaneIdentyfikacyjne>
            <fa:Adres><fa:KodKraju>PL</fa:KodKraju><fa:AdresL1>ul. Składowa 3, 60-001 Poznań</fa:AdresL1></fa:Adres>
          </fa:Podmiot1>
          <fa:Podmiot2>
            <fa:DaneIdentyfikacyjne><fa:NIP>5260250274</fa:NIP><fa:Nazwa>Żółta Łódka sp. z o.o.</fa:Nazwa></fa:DaneIdentyfikacyjne>
          </fa:Podmiot2>
          <fa:Fa>
            <fa:KodWaluty>PLN</fa:KodWaluty>
            <fa:P_1>2026-03-05</fa:P_1>
            <fa:P_2>H/2026/03/117</fa:P_2>
            <fa:P_13_1>52.50</fa:P_13_1>
            <fa:RodzajFaktury>VAT</fa:RodzajFaktury>
            <fa:FaWiersz><fa:NrWierszaFa>1</fa:NrWierszaFa><fa:P_7>Sok jabłkowy 1 l</fa:P_7><fa:P_8A>szt</fa:P_8A><fa:P_8B>12.5</fa:P_8B><fa:P_9A>3.20</fa:P_9A><fa:P_12>23</fa:P_12></fa:FaWiersz>
            <fa:FaWiersz><fa:NrWierszaFa>2</fa:NrWierszaFa><fa:P_7>Paleta</fa:P_7><fa:P_8B>1</fa:P_8B><fa:P_9A>12.50</fa:P_9A><fa:P_12>23</fa:P_12></fa:FaWiersz>
            <fa:Platnosc><fa:TerminPlatnosci><fa:Termin>2026-03-19</fa:Termin></fa:TerminPlatnosci>
              <fa:RachunekBankowy><fa:NrRB> 61109010140000071219812874 </fa:NrRB></fa:RachunekBankowy></fa:Platnosc>
          </fa:Fa>
        </fa:Faktura>
        """;

    [Fact]
    public void KsefXmlOfAPurchaseInvoiceIsReadIntoAnInvoice()
    {
        // Parse takes an XDocument, so the caller loads the XML first.
        var invoice = new KsefXmlParser().Parse(XDocument.Parse(PurchaseXml));

        Assert.Equal("H/2026/03/117", invoice.Numer);
        Assert.Equal(new DateTime(2026, 3, 5), invoice.DataWystawienia);
        Assert.Equal(new DateTime(2026, 3, 5), invoice.DataSprzedazy); // no P_6: sold on the day of issue
        Assert.Equal(new DateTime(2026, 3, 19), invoice.TerminPlatnosci);
        Assert.Equal("Hurtownia Ćma S.A.", invoice.Sprzedawca.Nazwa);
        // The single AdresL1 line is split at its comma into a street line and a postcode-and-town
        // line.
        Assert.Equal("ul. Składowa 3" + Environment.NewLine + "60-001 Poznań", invoice.Sprzedawca.Adres);
        // The spaces around the account number in NrRB are trimmed.
        Assert.Equal("61109010140000071219812874", invoice.Sprzedawca.Konto);
        Assert.Equal("5260250274", invoice.Nabywca.NIP);
        // A buyer with no Adres element gets an empty string, not null.
        Assert.Equal("", invoice.Nabywca.Adres);
        Assert.False(invoice.CzyKorekta);
        // Lp is taken from NrWierszaFa.
        Assert.Equal(new int?[] { 1, 2 }, invoice.Pozycje.Select(x => x.Lp));
        var juice = invoice.Pozycje[0];
        // P_9A holds net unit prices, so the items are read in net mode.
        Assert.Equal("Netto", juice.TrybCeny);
        Assert.Equal(12.5m, juice.Ilosc);
        // 12.5 × 3.20 = 40.
        Assert.Equal(40m, juice.WartoscNetto);
        // The second line has no P_8A, yet its unit is expected as "szt", a default supplied while
        // parsing.
        Assert.Equal("szt", invoice.Pozycje[1].JednostkaMiary);
        Assert.Equal(52.50m, invoice.SumaNetto);
        // 40 + 12.50 = 52.50 net, which matches P_13_1. Adding 23 % VAT (12.075) is asserted to
        // give 64.58 gross.
        Assert.Equal(64.58m, invoice.SumaBrutto);
        // The parsed purchase has to pass the same validation as an invoice the program issues
        // itself.
        Assert.Empty(KsefValidator.Waliduj(invoice));
    }

    [Fact]
    public void KsefXmlWithoutInvoiceDataGivesNoNumberAndNoLines()
    {
        // The root and header are present but there is no Fa element, and parsing still succeeds.
        var invoice = new KsefXmlParser().Parse(XDocument.Parse("<Faktura xmlns=\"http://crd.gov.pl/wzor/2025/06/25/13775/\"><Naglowek/></Faktura>"));

        Assert.True(string.IsNullOrEmpty(invoice.Numer)); // callers report "Nie udało się odczytać danych faktury z XML KSeF"
        Assert.Empty(invoice.Pozycje);
        // A null document throws ArgumentNullException. A document with no root also throws, of
        // any exception type.
        Assert.Throws<ArgumentNullException>(() => new KsefXmlParser().Parse(null!));
        Assert.ThrowsAny<Exception>(() => new KsefXmlParser().Parse(new XDocument()));
    }

    [Fact]
    public void KsefValidatorAcceptsACompleteInvoiceAndListsEachGap()
    {
        var invoice = Samples.Invoice("FV/1/03/2026", new DateTime(2026, 3, 10), Samples.Item("Sok", 2, 5m));
        Assert.Empty(KsefValidator.Waliduj(invoice));

        // A number that is only whitespace and a default date each count as missing.
        var faulty = Samples.Invoice(" ", default,
            Samples.Item("", 1, 5m), Samples.Item("Rabat", 0, -5m));
        faulty.Sprzedawca.NIP = "";
        // A null buyer produces a single buyer error in the list rather than an exception.
        faulty.Nabywca = null!;

        var errors = KsefValidator.Waliduj(faulty);

        // The errors come in this exact order: header fields first, then messages per line. The
        // nameless line has a valid quantity and price, so it yields only the name error. The
        // discount line has zero quantity and a negative price, so it yields two.
        Assert.Equal(new[]
        {
            "Brak numeru faktury.", "Brak daty wystawienia.", "Brak NIP sprzedawcy.", "Brak danych nabywcy.",
            "Pozycja bez nazwy.", "Pozycja 'Rabat' ma niepoprawną ilość.", "Pozycja 'Rabat' ma ujemną cenę."
        }, errors);
        // An invoice with no items at all gets its own message.
        Assert.Contains("Faktura nie zawiera pozycji.", KsefValidator.Waliduj(Samples.Invoice("FV/2", DateTime.Today)));
    }

    /// <summary>
    /// The "ul." prefix is dropped from the street. A street with no number leaves number, postcode
    /// and town empty.
    /// </summary>
    [Theory]
    [InlineData("ul. Piękna 1/3, 00-001 Warszawa", "Piękna", "1/3", "00-001", "Warszawa")]
    [InlineData("Aleje Jerozolimskie 100\n00-807 Warszawa", "Aleje Jerozolimskie", "100", "00-807", "Warszawa")]
    [InlineData("Rynek", "Rynek", "", "", "")]
    [InlineData("", "", "", "", "")]
    public void AddressIsSplitIntoStreetNumberPostcodeAndTown(string address, string street, string number, string postcode, string town)
    {
        var parsed = AdresParser.Parse(address);

        // KodKraju is "PL" in every case, including empty input.
        Assert.Equal((street, number, postcode, town, "PL"), (parsed.Ulica, parsed.NrDomu, parsed.KodPocztowy, parsed.Miejscowosc, parsed.KodKraju));
    }

    [Fact]
    public void AddressIsShownOnTwoLinesAndSplitForKsef()
    {
        var nl = Environment.NewLine;
        // Leading, trailing and repeated spaces are removed. The line break goes before the
        // postcode whether or not a comma precedes it.
        Assert.Equal("ul. Piękna 1" + nl + "00-001 Warszawa", AddressFormatter.FormatForDisplay("  ul. Piękna   1, 00-001 Warszawa "));
        Assert.Equal("ul. Piękna 1" + nl + "00-001 Warszawa", AddressFormatter.FormatForDisplay("ul. Piękna 1 00-001 Warszawa"));
        // A trailing comma and blank lines collapse into one line break.
        Assert.Equal("Rynek 5" + nl + "Kraków", AddressFormatter.FormatForDisplay("Rynek 5,\r\n\r\nKraków"));
        Assert.Equal("Rynek", AddressFormatter.FormatForDisplay("Rynek"));
        // null gives an empty string.
        Assert.Equal("", AddressFormatter.FormatForDisplay(null));

        // The first line stays as the first part, and every further line is joined with ", " into
        // the second part.
        Assert.Equal(("ul. Długa 5", "90-001 Łódź, Polska"), AddressFormatter.SplitForKsef("ul. Długa 5\n90-001 Łódź\nPolska"));
        // Without any line breaks, the split falls at the comma.
        Assert.Equal(("ul. Długa 5", "90-001 Łódź"), AddressFormatter.SplitForKsef("ul. Długa 5, 90-001 Łódź"));
        // Input that is only whitespace gives two empty strings.
        Assert.Equal(("", ""), AddressFormatter.SplitForKsef(" "));
    }
}
