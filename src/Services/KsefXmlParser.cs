/*
 * Builds a Faktura model from a structured e-invoice XML document. Parse reads the header from the
 * Fa element, the seller and buyer from Podmiot1 and Podmiot2, correction data, line items,
 * packaging totals, and payment and bank details. Every lookup matches elements by local name
 * only, so namespace prefixes never affect matching. The private helpers turn missing or
 * unparsable values into defaults (empty string, zero, or today's date) rather than throwing.
 * Parse throws only when the document or its root is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Fakturki.Models;

namespace PrinoNex.Services
{
    public class KsefXmlParser
    {
        private readonly XNamespace ns = "http://crd.gov.pl/wzor/2025/06/25/13775/";

        public Fakturki.Models.Faktura Parse(XDocument xml)
        {
            // A document without a root element is rejected separately below, because every later
            // lookup starts from the root.
            if (xml == null)
                throw new ArgumentNullException(nameof(xml));

            var root = xml.Root;
            if (root == null)
                throw new Exception("Brak głównego elementu XML");

            var f = new Fakturki.Models.Faktura();

            // Fa may be null here; every later use goes through null-conditional helpers, so a
            // missing Fa gives default header values instead of an exception.
            var fa = Element(root, "Fa");

            // =========================
            // NAGŁÓWEK FAKTURY
            // =========================
            f.Numer = fa?.Elements()
                .FirstOrDefault(x => x.Name.LocalName == "P_2")
                ?.Value;

            // DateTime.TryParse here and on the next lines uses the current culture; PobierzDate
            // falls back to today, while the sale date falls back to the issue date just computed.
            f.DataWystawienia = PobierzDate(Element(fa, "P_1")?.Value);
            f.MiejsceWystawienia = Element(fa, "P_1M")?.Value ?? string.Empty;
            f.DataSprzedazy = DateTime.TryParse(Element(fa, "P_6")?.Value, out var dataSprzedazy) ? dataSprzedazy : f.DataWystawienia;

            // Joins the Wartosc of every DodatkowyOpis whose trimmed Klucz equals "Uwagi" in any
            // letter case, with no separator: two such entries "A" and "B" give "AB".
            f.Uwagi = fa == null
                ? string.Empty
                : string.Concat(fa.Elements()
                    .Where(x => x.Name.LocalName == "DodatkowyOpis")
                    .Where(x => string.Equals(WartoscElementu(x, "Klucz")?.Trim(), "Uwagi", StringComparison.OrdinalIgnoreCase))
                    .Select(x => WartoscElementu(x, "Wartosc") ?? string.Empty));

            // =========================
            // SPRZEDAWCA
            // =========================
            var podmiot1 = Element(root, "Podmiot1");

            // NIP and Nazwa both come from DaneIdentyfikacyjne and become empty strings when any
            // step of the path is missing; the address is joined by PobierzAdresPodmiotu.
            f.Sprzedawca = new Kontrahent
            {
                NIP = podmiot1?
                    .Elements()
                    .FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")?
                    .Elements()
                    .FirstOrDefault(x => x.Name.LocalName == "NIP")
                    ?.Value ?? "",

                Nazwa = podmiot1?
                    .Elements()
                    .FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")?
                    .Elements()
                    .FirstOrDefault(x => x.Name.LocalName == "Nazwa")
                    ?.Value ?? "",

                Adres = PobierzAdresPodmiotu(podmiot1)
            };

            // =========================
            // NABYWCA
            // =========================
            var podmiot2 = Element(root, "Podmiot2");

            // The buyer is read exactly like the seller, but from Podmiot2.
            f.Nabywca = new Kontrahent
            {
                NIP = podmiot2?
                    .Elements()
                    .FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")?
                    .Elements()
                    .FirstOrDefault(x => x.Name.LocalName == "NIP")
                    ?.Value ?? "",

                Nazwa = podmiot2?
                    .Elements()
                    .FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")?
                    .Elements()
                    .FirstOrDefault(x => x.Name.LocalName == "Nazwa")
                    ?.Value ?? "",

                Adres = PobierzAdresPodmiotu(podmiot2)
            };

            // =========================
            // KOREKTA
            // =========================
            f.CzyKorekta = string.Equals(Element(fa, "RodzajFaktury")?.Value, "KOR", StringComparison.OrdinalIgnoreCase);
            // Correction-only fields are filled only when RodzajFaktury equals "KOR" in any letter
            // case; otherwise they keep their model defaults.
            if (f.CzyKorekta)
            {
                f.PowodKorekty = Element(fa, "PrzyczynaKorekty")?.Value ?? "";
                XElement? daneKorygowanej = Element(fa, "DaneFaKorygowanej");
                f.NumerFakturyKorygowanej = Element(daneKorygowanej, "NrFaKorygowanej")?.Value ?? "";
                // The corrected invoice's date stays null when it is missing or unparsable, unlike
                // the issue date, which falls back to today.
                f.DataWystawieniaFakturyKorygowanej = DateTime.TryParse(Element(daneKorygowanej, "DataWystFaKorygowanej")?.Value, out var dataKorygowanej) ? dataKorygowanej : null;

                // Podmiot2K is looked up under Fa, not under the root; its presence alone marks
                // the correction as one that changes buyer data.
                var podmiot2k = Element(fa, "Podmiot2K");
                if (podmiot2k != null)
                {
                    f.CzyKorektaDanychNabywcy = true;
                    f.NabywcaNazwaPrzedKorekta = podmiot2k
                        .Elements()
                        .FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")?
                        .Elements()
                        .FirstOrDefault(x => x.Name.LocalName == "Nazwa")
                        ?.Value ?? "";
                    f.NabywcaNipPrzedKorekta = podmiot2k
                        .Elements()
                        .FirstOrDefault(x => x.Name.LocalName == "DaneIdentyfikacyjne")?
                        .Elements()
                        .FirstOrDefault(x => x.Name.LocalName == "NIP")
                        ?.Value ?? "";
                    // Only the first address line, AdresL1, is kept for the buyer's address before
                    // the correction.
                    f.NabywcaAdresPrzedKorekta = podmiot2k
                        .Elements()
                        .FirstOrDefault(x => x.Name.LocalName == "Adres")?
                        .Elements()
                        .FirstOrDefault(x => x.Name.LocalName == "AdresL1")
                        ?.Value ?? "";
                }
            }

            // =========================
            // POZYCJE
            // =========================
            f.Pozycje = new();
            // Descendants searches the whole document at any depth and keeps document order, so
            // FaWiersz elements are found wherever they are nested.
            List<XElement> pozycje = root.Descendants()
                .Where(x => x.Name.LocalName == "FaWiersz")
                .ToList();

            if (f.CzyKorekta)
            {
                // Rows are grouped by NrWierszaFa; rows with a missing or non-numeric number all
                // land in group 0 and are merged into one item.
                foreach (var group in pozycje.GroupBy(x => PobierzInt(WartoscElementu(x, "NrWierszaFa"))))
                {
                    // In each group, the first row with StanPrzed "1" is the before state. The
                    // first other row is the after state, and the before row is used when no other
                    // row exists. With only a before row, the before and after values are equal.
                    XElement? przed = group.FirstOrDefault(x => WartoscElementu(x, "StanPrzed") == "1");
                    XElement? po = group.FirstOrDefault(x => WartoscElementu(x, "StanPrzed") != "1") ?? przed;
                    if (po == null)
                        continue;

                    // When a group has no before row, przed is null, so the three
                    // before-correction values parse from null and become 0.
                    f.Pozycje.Add(new PozycjaFaktury
                    {
                        Lp = group.Key,
                        Nazwa = WartoscElementu(po, "P_7"),
                        JednostkaMiary = WartoscElementu(po, "P_8A") ?? "szt",
                        Ilosc = PobierzDecimal(WartoscElementu(po, "P_8B")),
                        CenaNetto = PobierzDecimal(WartoscElementu(po, "P_9A")),
                        CenaBrutto = PobierzDecimal(WartoscElementu(po, "P_9B")),
                        TrybCeny = string.IsNullOrWhiteSpace(WartoscElementu(po, "P_9B")) ? "Netto" : "Brutto",
                        StawkaVat = PobierzDecimal(WartoscElementu(po, "P_12")),

                        IloscPrzedKorekta = PobierzDecimal(WartoscElementu(przed, "P_8B")),
                        CenaNettoPrzedKorekta = PobierzDecimal(WartoscElementu(przed, "P_9A")),
                        CenaBruttoPrzedKorekta = PobierzDecimal(WartoscElementu(przed, "P_9B")),

                        IloscPoKorekcie = PobierzDecimal(WartoscElementu(po, "P_8B")),
                        CenaNettoPoKorekcie = PobierzDecimal(WartoscElementu(po, "P_9A")),
                        CenaBruttoPoKorekcie = PobierzDecimal(WartoscElementu(po, "P_9B"))
                    });
                }
            }
            else
            {
                foreach (var p in pozycje)
                {
                    // Each row becomes its own item in document order; Lp is whatever NrWierszaFa
                    // parses to, so it can repeat or be 0.
                    f.Pozycje.Add(new PozycjaFaktury
                    {
                        Lp = PobierzInt(WartoscElementu(p, "NrWierszaFa")),
                        Nazwa = WartoscElementu(p, "P_7") ?? "",
                        JednostkaMiary = WartoscElementu(p, "P_8A") ?? "szt",
                        Ilosc = PobierzDecimal(WartoscElementu(p, "P_8B")),
                        CenaNetto = PobierzDecimal(WartoscElementu(p, "P_9A")),
                        CenaBrutto = PobierzDecimal(WartoscElementu(p, "P_9B")),
                        TrybCeny = string.IsNullOrWhiteSpace(WartoscElementu(p, "P_9B")) ? "Netto" : "Brutto",
                        StawkaVat = PobierzDecimal(WartoscElementu(p, "P_12"))
                    });
                }
            }

            // =========================
            // OPAKOWANIA
            // =========================
            f.WartoscOpakowanWydanych = PobierzDecimal(
                root.Descendants().Where(x => x.Name.LocalName == "SumaObciazen").FirstOrDefault()?.Value);
            // Both packaging totals take the first matching element anywhere in the document, and
            // each becomes 0 when that element is absent.
            f.WartoscOpakowanZwroconych = PobierzDecimal(
                root.Descendants().Where(x => x.Name.LocalName == "SumaOdliczen").FirstOrDefault()?.Value);

            // =========================
            // DATA PŁATNOŚCI
            // =========================
            f.TerminPlatnosci = PobierzDate(
                root.Descendants().Where(x => x.Name.LocalName == "Termin").FirstOrDefault()?.Value);
            // Only the codes 1, 2 and 6 are mapped to names; any other code, or a missing
            // FormaPlatnosci, gives an empty string.
            f.RodzajPlatnosci =
                root.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "FormaPlatnosci")
                ?.Value?.Trim() switch { "1" => "Gotówka", "2" => "Karta", "6" => "Przelew", _ => string.Empty };

            // =========================
            // KONTO BANKOWE
            // =========================
            f.Sprzedawca.Konto =
                root.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "NrRB")
                ?.Value?.Trim() ?? string.Empty;
            // The bank account and bank name are assigned onto the seller object created above,
            // from the first matching element anywhere in the document.
            f.Sprzedawca.Bank =
                root.Descendants()
                .FirstOrDefault(x => x.Name.LocalName == "NazwaBanku")
                ?.Value?.Trim() ?? string.Empty;

            return f;
        }

        // =========================
        // HELPERY
        // =========================

        private DateTime PobierzDate(string? value)
        {
            // Uses the current culture; any null or unparsable input gives today's date.
            return DateTime.TryParse(value, out var d)
                ? d
                : DateTime.Today;
        }

        private decimal PobierzDecimal(string? value)
        {
            // Parses with the invariant culture, so "." is the decimal point and "," is a group
            // separator: "1,234.50" gives 1234.50. Null or unparsable input gives 0.
            return decimal.TryParse(
                value,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var d)
                ? d
                : 0;
        }

        /// <summary>
        /// Returns the text of the first direct child with the given local name, or null when the
        /// parent or child is missing.
        /// </summary>
        private static string? WartoscElementu(XElement? parent, string nazwa)
        {
            return parent?
                .Elements()
                .FirstOrDefault(x => x.Name.LocalName == nazwa)
                ?.Value;
        }

        /// <summary>
        /// Łączy AdresL1 + AdresL2 jeżeli istnieje drugi wiersz.
        /// </summary>
        private static string PobierzAdresPodmiotu(XElement? podmiot)
        {
            // Blank address lines are dropped before joining. AdresL1 "ul. A 1" and an empty
            // AdresL2 give just "ul. A 1", with no trailing newline.
            var adresNode = Element(podmiot, "Adres");
            var l1 = WartoscElementu(adresNode, "AdresL1") ?? string.Empty;
            var l2 = WartoscElementu(adresNode, "AdresL2") ?? string.Empty;

            return AddressFormatter.FormatForDisplay(string.Join(
                Environment.NewLine,
                new[] { l1, l2 }.Where(x => !string.IsNullOrWhiteSpace(x))));
        }

        /// <summary>
        /// Only direct children are searched, unlike the Descendants lookups in Parse, which search
        /// at any depth.
        /// </summary>
        private static XElement? Element(XElement? parent, string nazwa)
        {
            return parent?
                .Elements()
                .FirstOrDefault(x => x.Name.LocalName == nazwa);
        }

        private static int PobierzInt(string? value)
        {
            // Missing or non-integer text gives 0, which Parse uses both as Lp and as the key for
            // grouping correction rows.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
                ? result
                : 0;
        }
    }
}
