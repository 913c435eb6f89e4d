/*
 * Builds an FA(3) KSeF e-invoice from a Faktura and writes it to a file in a single pass.
 * ZapiszXmlDoPliku assembles the header and the two parties, then Fa builds the invoice body. Fa
 * totals the items per VAT-rate code, turns each item into FaWiersz rows and cuts the remarks into
 * 256-character descriptions. It also adds the Korekta, Rozliczenie and Platnosc sections. The
 * helpers E, Data, Kwota and Cena place every element in the namespace Ns and write every date and
 * number as invariant-culture text.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Fakturki.Models;
using PrinoNex.Services;

namespace Fakturki.Services;

/// <summary>
/// Zapisuje fakturę jako e-fakturę KSeF w strukturze FA(3). Plik powstaje raz (UTF-8 bez BOM),
/// bo jego skrót SHA-256 jest skrótem faktury w KSeF i w kodzie QR.
/// </summary>
public sealed class KsefXmlGenerator
{
    /// <summary>
    /// Elements get this namespace through E or through Ns + name. Attributes such as kodSystemowy
    /// stay without a namespace.
    /// </summary>
    private static readonly XNamespace Ns = "http://crd.gov.pl/wzor/2025/06/25/13775/";

    /// <summary>
    /// DataWytworzeniaFa takes the current UTC time, so two runs for the same invoice can give
    /// different bytes. A party that is null still produces its section, with BrakID and an empty
    /// name.
    /// </summary>
    public void ZapiszXmlDoPliku(Faktura faktura, string path)
    {
        var document = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(Ns + "Faktura",
            new XElement(Ns + "Naglowek",
                new XElement(Ns + "KodFormularza", new XAttribute("kodSystemowy", "FA (3)"), new XAttribute("wersjaSchemy", "1-0E"), "FA"),
                E("WariantFormularza", "3"),
                E("DataWytworzeniaFa", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                E("SystemInfo", "PrinoNex")),
            Podmiot("Podmiot1", faktura.Sprzedawca?.NIP, faktura.Sprzedawca?.Nazwa, faktura.Sprzedawca?.Adres),
            Podmiot("Podmiot2", faktura.Nabywca?.NIP, faktura.Nabywca?.Nazwa, faktura.Nabywca?.Adres, E("JST", "2"), E("GV", "2")),
            Fa(faktura)));

        // UTF8Encoding(false) writes no byte-order mark. Disposing the writer through using
        // flushes it to the file after Save.
        using var writer = XmlWriter.Create(path, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true });
        document.Save(writer);
    }

    private static XElement Fa(Faktura f)
    {
        var pozycje = f.Pozycje ?? new List<PozycjaFaktury>();
        // For a correction, each item adds its after-minus-before difference, otherwise its plain
        // net and VAT. Two items at 23% with nets 25.00 and 100.00 both fall under code "23" with
        // Netto 125.00. Any rate that KodStawki doesn't list lands under "zw".
        var sumy = pozycje.GroupBy(p => KodStawki(p.StawkaVat)).ToDictionary(g => g.Key, g => f.CzyKorekta
            ? (Netto: g.Sum(p => p.WartoscNettoKorekty(false) - p.WartoscNettoKorekty(true)), Vat: g.Sum(p => p.VatKorekty(false) - p.VatKorekty(true)))
            : (Netto: g.Sum(p => p.WartoscNetto), Vat: g.Sum(p => p.Vat)));
        // Writes a rate's net element, and its VAT element when a VAT name is given. A rate with
        // no items writes nothing, so absent rates leave no empty P_13/P_14 pairs. The 0 KR and zw
        // codes pass null and get only a net total.
        IEnumerable<XElement?> Suma(string kod, string netto, string? vat) => sumy.TryGetValue(kod, out var s)
            ? new[] { E(netto, Kwota(s.Netto)), vat == null ? null : E(vat, Kwota(s.Vat)) }
            : Array.Empty<XElement>();

        var wiersze = new List<XElement>();
        for (int i = 0; i < pozycje.Count; i++)
        {
            var p = pozycje[i];
            // Without Lp the number is the 1-based position, so the third item gets 3. Both
            // correction rows of one item share that number.
            int lp = p.Lp ?? i + 1;
            if (f.CzyKorekta)
            {
                // The before-state row is added first and marked StanPrzed. The value holds gross
                // or net according to the item's price mode, matching the P_11A or P_11 that
                // Wiersz picks.
                wiersze.Add(Wiersz(lp, p, p.IloscPrzedKorekta, p.CenaNettoPrzedKorekta, p.CenaBruttoPrzedKorekta, p.CzyCenaBrutto ? p.WartoscBruttoKorekty(true) : p.WartoscNettoKorekty(true), true));
                wiersze.Add(Wiersz(lp, p, p.IloscPoKorekcie, p.CenaNettoPoKorekcie, p.CenaBruttoPoKorekcie, p.CzyCenaBrutto ? p.WartoscBruttoKorekty(false) : p.WartoscNettoKorekty(false), false));
            }
            else
                wiersze.Add(Wiersz(lp, p, p.Ilosc, p.CenaNetto, p.CenaBrutto, p.CzyCenaBrutto ? p.WartoscBrutto : p.WartoscNetto, false));
        }

        var uwagi = f.Uwagi ?? string.Empty;
        // (Length + 255) / 256 is the chunk count rounded up. 600 characters give chunks of 256,
        // 256 and 88, and empty remarks give none.
        var opisy = Enumerable.Range(0, (uwagi.Length + 255) / 256)
            .Select(i => new XElement(Ns + "DodatkowyOpis", E("Klucz", "Uwagi"), E("Wartosc", uwagi.Substring(i * 256, Math.Min(256, uwagi.Length - i * 256)))));

        // XElement drops null content and flattens nested sequences, so optional parts (the Suma
        // arrays, Korekta, Rozliczenie, payment details) simply vanish. The elements come out in
        // the order listed. A default TerminPlatnosci omits the due date. A RodzajPlatnosci
        // outside the three known texts omits FormaPlatnosci. The account number loses its spaces
        // and dashes.
        return new XElement(Ns + "Fa",
            E("KodWaluty", "PLN"),
            E("P_1", Data(f.DataWystawienia)),
            string.IsNullOrWhiteSpace(f.MiejsceWystawienia) ? null : E("P_1M", f.MiejsceWystawienia),
            E("P_2", f.Numer),
            E("P_6", Data(f.DataSprzedazy)),
            Suma("23", "P_13_1", "P_14_1"), Suma("8", "P_13_2", "P_14_2"), Suma("5", "P_13_3", "P_14_3"),
            Suma("0 KR", "P_13_6_1", null), Suma("zw", "P_13_7", null),
            E("P_15", Kwota(sumy.Values.Sum(s => s.Netto + s.Vat))),
            new XElement(Ns + "Adnotacje",
                E("P_16", "2"), E("P_17", "2"), E("P_18", "2"), E("P_18A", "2"),
                new XElement(Ns + "Zwolnienie", E("P_19N", "1")),
                new XElement(Ns + "NoweSrodkiTransportu", E("P_22N", "1")),
                E("P_23", "2"),
                new XElement(Ns + "PMarzy", E("P_PMarzyN", "1"))),
            E("RodzajFaktury", f.CzyKorekta ? "KOR" : "VAT"),
            f.CzyKorekta ? Korekta(f) : null,
            opisy,
            wiersze,
            Rozliczenie(f),
            new XElement(Ns + "Platnosc",
                f.TerminPlatnosci == default ? null : new XElement(Ns + "TerminPlatnosci", E("Termin", Data(f.TerminPlatnosci))),
                f.RodzajPlatnosci switch { "Gotówka" => E("FormaPlatnosci", "1"), "Karta" => E("FormaPlatnosci", "2"), "Przelew" => E("FormaPlatnosci", "6"), _ => null },
                string.IsNullOrWhiteSpace(f.Sprzedawca?.Konto) ? null : new XElement(Ns + "RachunekBankowy",
                    E("NrRB", f.Sprzedawca.Konto.Replace(" ", "").Replace("-", "")),
                    string.IsNullOrWhiteSpace(f.Sprzedawca.Bank) ? null : E("NazwaBanku", f.Sprzedawca.Bank))));
    }

    /// <summary>
    /// Holds the correction-only elements that follow RodzajFaktury. Without the corrected
    /// invoice's KSeF number it writes NrKSeFN=1, otherwise NrKSeF=1 plus that number. Podmiot2K
    /// carries the buyer's data before correction and appears only when those data were corrected.
    /// </summary>
    private static IEnumerable<XElement?> Korekta(Faktura f) => new[]
    {
        string.IsNullOrWhiteSpace(f.PowodKorekty) ? null : E("PrzyczynaKorekty", f.PowodKorekty),
        new XElement(Ns + "DaneFaKorygowanej",
            f.DataWystawieniaFakturyKorygowanej.HasValue ? E("DataWystFaKorygowanej", Data(f.DataWystawieniaFakturyKorygowanej.Value)) : null,
            E("NrFaKorygowanej", f.NumerFakturyKorygowanej),
            string.IsNullOrWhiteSpace(f.NumerKsefFakturyKorygowanej)
                ? new[] { E("NrKSeFN", "1") }
                : new[] { E("NrKSeF", "1"), E("NrKSeFFaKorygowanej", f.NumerKsefFakturyKorygowanej) }),
        f.CzyKorektaDanychNabywcy ? Podmiot("Podmiot2K", f.NabywcaNipPrzedKorekta, f.NabywcaNazwaPrzedKorekta, f.NabywcaAdresPrzedKorekta) : null
    };

    private static XElement? Rozliczenie(Faktura f)
    {
        // Korekta rozlicza tylko zmianę kaucji (po korekcie mniej przed nią).
        var wydane = f.WartoscOpakowanWydanych - (f.CzyKorekta ? f.WartoscOpakowanWydanychPrzedKorekta : 0m);
        // A correction with 5 issued and 1 returned, against before-values 3 and 1, gives wydane 2
        // and zwrocone 0, so only Obciazenia is written. A negative change is written with its
        // minus sign.
        var zwrocone = f.WartoscOpakowanZwroconych - (f.CzyKorekta ? f.WartoscOpakowanZwroconychPrzedKorekta : 0m);
        if (wydane == 0 && zwrocone == 0)
            return null;
        // A plain invoice states the total as DoZaplaty, or as DoRozliczenia with the sign flipped
        // when negative, so -7.50 becomes DoRozliczenia 7.50. A correction writes neither.
        decimal doZaplaty = f.RazemDoZaplaty;
        return new XElement(Ns + "Rozliczenie",
            wydane == 0 ? null : new[]
            {
                new XElement(Ns + "Obciazenia", E("Kwota", Kwota(wydane)), E("Powod", "Kaucja za opakowania zwrotne wydane")),
                E("SumaObciazen", Kwota(wydane))
            },
            zwrocone == 0 ? null : new[]
            {
                new XElement(Ns + "Odliczenia", E("Kwota", Kwota(zwrocone)), E("Powod", "Kaucja za opakowania zwrotne zwrócone")),
                E("SumaOdliczen", Kwota(zwrocone))
            },
            f.CzyKorekta ? null : doZaplaty >= 0 ? E("DoZaplaty", Kwota(doZaplaty)) : E("DoRozliczenia", Kwota(-doZaplaty)));
    }

    /// <summary>
    /// The quantity keeps up to six decimals without trailing zeros, so 2.500 becomes "2.5". The
    /// price goes to P_9B when it is gross and P_9A when it is net.
    /// </summary>
    private static XElement Wiersz(int lp, PozycjaFaktury p, decimal ilosc, decimal cenaNetto, decimal cenaBrutto, decimal wartosc, bool stanPrzed) =>
        new(Ns + "FaWiersz",
            E("NrWierszaFa", lp.ToString(CultureInfo.InvariantCulture)),
            E("P_7", p.Nazwa),
            string.IsNullOrWhiteSpace(p.JednostkaMiary) ? null : E("P_8A", p.JednostkaMiary),
            E("P_8B", ilosc.ToString("0.######", CultureInfo.InvariantCulture)),
            p.CzyCenaBrutto ? E("P_9B", Cena(cenaBrutto)) : E("P_9A", Cena(cenaNetto)),
            E(p.CzyCenaBrutto ? "P_11A" : "P_11", Kwota(wartosc)),
            E("P_12", KodStawki(p.StawkaVat)),
            stanPrzed ? E("StanPrzed", "1") : null);

    /// <summary>
    /// Only the digits of the NIP are kept, so "774-000-..." loses its dashes. A NIP with no digits
    /// becomes BrakID=1. AdresL2 is left out when the split address has no city part. Extra
    /// elements in dalej follow Adres.
    /// </summary>
    private static XElement Podmiot(string nazwa, string? nip, string? nazwaPodmiotu, string? adres, params XElement[] dalej)
    {
        var (ulica, miasto) = AddressFormatter.SplitForKsef(adres);
        return new XElement(Ns + nazwa,
            new XElement(Ns + "DaneIdentyfikacyjne",
                new string((nip ?? string.Empty).Where(char.IsDigit).ToArray()) is { Length: > 0 } cyfryNip ? E("NIP", cyfryNip) : E("BrakID", "1"),
                E("Nazwa", nazwaPodmiotu)),
            new XElement(Ns + "Adres",
                E("KodKraju", "PL"),
                E("AdresL1", ulica),
                string.IsNullOrWhiteSpace(miasto) ? null : E("AdresL2", miasto)),
            dalej);
    }

    /// <summary>
    /// The match is by decimal value, so 23.00m still gives "23". A rate of 7 or any other unlisted
    /// value gives "zw".
    /// </summary>
    private static string KodStawki(decimal stawka) => stawka switch
    {
        23m => "23",
        8m => "8",
        5m => "5",
        0m => "0 KR",
        _ => "zw"
    };

    /// <summary>
    /// A null value gives an empty element rather than no element, so a missing Numer or Nazwa
    /// still writes its tag.
    /// </summary>
    private static XElement E(string nazwa, string? wartosc) => new(Ns + nazwa, wartosc ?? string.Empty);

    private static string Data(DateTime data) => data.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Midpoints round away from zero, so 2.345 gives "2.35" and -2.345 gives "-2.35". The result
    /// always has two decimals and a dot.
    /// </summary>
    private static string Kwota(decimal kwota) => Math.Round(kwota, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps up to eight decimals with no trailing zeros, so 2.50 gives "2.5" and 10 gives "10".
    /// </summary>
    private static string Cena(decimal cena) => cena.ToString("0.########", CultureInfo.InvariantCulture);
}
