/*
 * Builds a monthly JPK_V7M VAT file as an XDocument and writes it to disk. Generate pulls the
 * month's sales summary and PLN costs from the database and checks the user-entered declaration
 * fields in ValidateParameters, which throws before any XML exists. It then appends the header,
 * taxpayer, declaration and register sections in that order. The declaration reports amounts
 * rounded to whole units, while the register rows keep two decimals. SaveToFile validates against
 * the XSD when the schema file is present and writes UTF-8 without a BOM.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;

namespace PrinoNex.Services;

public class JpkV7MService
{
    /// <summary>
    /// The form's own namespace (tns) and the shared data-type namespace (etd); each element is
    /// created in whichever namespace the schema expects for it.
    /// </summary>
    private static readonly XNamespace tns = "http://crd.gov.pl/wzor/2025/12/19/14090/";
    private static readonly XNamespace etd = "http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2022/09/13/eD/DefinicjeTypy/";

    public XDocument Generate(JpkV7MParams parameters, Database db)
    {
        var salesService = new SalesRegisterReportService();
        var summary = salesService.GenerateSummary(parameters.Rok, parameters.Miesiac, db);
        var monthStart = new DateTime(parameters.Rok, parameters.Miesiac, 1);
        // Adding one month and subtracting one day gives the last day of the month: for month 2 of
        // a leap year, day 1 plus a month minus a day is day 29.
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        // Costs are filtered again by issue year and month, so only documents issued in the
        // reported month are kept, whatever the range query returns, and non-PLN costs are
        // dropped.
        var koszty = db.GetKoszty(monthStart, monthEnd)
            .Where(k => k.IssueDate.Year == parameters.Rok && k.IssueDate.Month == parameters.Miesiac)
            .Where(PurchaseRegisterSummary.IsPln)
            .ToList();

        // Validation runs before any XML is built, so bad parameters end the call with an
        // InvalidOperationException and return no partial document.
        ValidateParameters(parameters, summary, koszty);

        var jpk = new XElement(tns + "JPK",
            new XAttribute(XNamespace.Xmlns + "tns", tns.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "etd", etd.NamespaceName));

        // The sections are appended in this order, and the order is the order they appear in the
        // output.
        jpk.Add(BuildNaglowek(parameters));
        jpk.Add(BuildPodmiot(parameters));
        jpk.Add(BuildDeklaracja(parameters, summary, koszty));
        jpk.Add(BuildEwidencja(summary, koszty));

        return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), jpk);
    }

    private XElement BuildNaglowek(JpkV7MParams p)
    {
        return new XElement(tns + "Naglowek",
            new XElement(tns + "KodFormularza", "JPK_VAT", new XAttribute("kodSystemowy", "JPK_V7M (3)"), new XAttribute("wersjaSchemy", "1-0E")),
            new XElement(tns + "WariantFormularza", "3"),
            new XElement(tns + "DataWytworzeniaJPK", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")),
            new XElement(tns + "NazwaSystemu", "Fakturki"),
            new XElement(tns + "CelZlozenia", p.CelZlozenia, new XAttribute("poz", "P_7")),
            new XElement(tns + "KodUrzedu", p.KodUrzedu),
            new XElement(tns + "Rok", p.Rok),
            new XElement(tns + "Miesiac", p.Miesiac));
    }

    private XElement BuildPodmiot(JpkV7MParams p)
    {
        var podmiot1 = new XElement(tns + "Podmiot1", new XAttribute("rola", "Podatnik"));

        // For a natural person, the NIP, names and birth date go in the etd namespace and Email
        // goes in tns. For any other entity, every child goes in tns.
        if (p.IsOsobaFizyczna)
        {
            var osoba = new XElement(tns + "OsobaFizyczna",
                new XElement(etd + "NIP", CleanNip(p.Nip)),
                new XElement(etd + "ImiePierwsze", p.ImiePierwsze),
                new XElement(etd + "Nazwisko", p.Nazwisko),
                new XElement(etd + "DataUrodzenia", p.DataUrodzenia?.ToString("yyyy-MM-dd")));
            
            if (!string.IsNullOrEmpty(p.Email))
                osoba.Add(new XElement(tns + "Email", p.Email));

            podmiot1.Add(osoba);
        }
        else
        {
            var osobaNiefizyczna = new XElement(tns + "OsobaNiefizyczna",
                new XElement(tns + "NIP", CleanNip(p.Nip)),
                new XElement(tns + "PelnaNazwa", p.PelnaNazwa));
            
            if (!string.IsNullOrEmpty(p.Email))
                osobaNiefizyczna.Add(new XElement(tns + "Email", p.Email));

            podmiot1.Add(osobaNiefizyczna);
        }

        return podmiot1;
    }

    private XElement BuildDeklaracja(JpkV7MParams p, SalesRegisterSummary summary, List<KosztListaItem> koszty)
    {
        var deklaracja = new XElement(tns + "Deklaracja");

        // Naglowek
        deklaracja.Add(new XElement(tns + "Naglowek",
            new XElement(tns + "KodFormularzaDekl", "VAT-7", 
                new XAttribute("kodSystemowy", "VAT-7 (23)"), 
                new XAttribute("kodPodatku", "VAT"), 
                new XAttribute("rodzajZobowiazania", "Z"), 
                new XAttribute("wersjaSchemy", "1-0E")),
            new XElement(tns + "WariantFormularzaDekl", "23")));

        var ps = new XElement(tns + "PozycjeSzczegolowe");

        // SPRZEDAŻ
        // P_10: Dostawa towarów oraz świadczenie usług w kraju zwolnione od podatku
        var nettoZw = RoundAmount(summary.NettoZw);
        // Each field is rounded to whole units first and omitted when the rounded value is zero.
        // P_38 and P_51 are the exceptions and are always written.
        if (nettoZw != 0) ps.Add(new XElement(tns + "P_10", nettoZw.ToString(CultureInfo.InvariantCulture)));

        // P_13: Dostawa towarów oraz świadczenie usług w kraju opodatkowane stawką 0%
        var netto0 = RoundAmount(summary.Netto0);
        if (netto0 != 0) ps.Add(new XElement(tns + "P_13", netto0.ToString(CultureInfo.InvariantCulture)));

        // P_15 / P_16: Dostawa towarów oraz świadczenie usług w kraju opodatkowane stawką 5% i podatek należny
        var netto5 = RoundAmount(summary.Netto5);
        if (netto5 != 0) ps.Add(new XElement(tns + "P_15", netto5.ToString(CultureInfo.InvariantCulture)));
        var vat5 = RoundAmount(summary.Vat5);
        if (vat5 != 0) ps.Add(new XElement(tns + "P_16", vat5.ToString(CultureInfo.InvariantCulture)));

        // P_17 / P_18: Dostawa towarów oraz świadczenie usług w kraju opodatkowane stawką 8% i podatek należny
        var netto8 = RoundAmount(summary.Netto8);
        if (netto8 != 0) ps.Add(new XElement(tns + "P_17", netto8.ToString(CultureInfo.InvariantCulture)));
        var vat8 = RoundAmount(summary.Vat8);
        if (vat8 != 0) ps.Add(new XElement(tns + "P_18", vat8.ToString(CultureInfo.InvariantCulture)));

        // P_19 / P_20: Dostawa towarów oraz świadczenie usług w kraju opodatkowane stawką 23% i podatek należny
        var netto23 = RoundAmount(summary.Netto23);
        if (netto23 != 0) ps.Add(new XElement(tns + "P_19", netto23.ToString(CultureInfo.InvariantCulture)));
        var vat23 = RoundAmount(summary.Vat23);
        if (vat23 != 0) ps.Add(new XElement(tns + "P_20", vat23.ToString(CultureInfo.InvariantCulture)));

        // P_37: Suma netto (P_10, P_13, P_15, P_17, P_19)
        var sumNetto = nettoZw + netto0 + netto5 + netto8 + netto23;
        if (sumNetto != 0) ps.Add(new XElement(tns + "P_37", sumNetto.ToString(CultureInfo.InvariantCulture)));

        // P_38: Suma VAT (P_16, P_18, P_20)
        var sumVat = vat5 + vat8 + vat23;
        ps.Add(new XElement(tns + "P_38", sumVat.ToString(CultureInfo.InvariantCulture)));

        // P_39: Nadwyżka z poprzedniej deklaracji
        var p39 = RoundAmount(p.P_39);
        if (p39 != 0) ps.Add(new XElement(tns + "P_39", p39.ToString(CultureInfo.InvariantCulture)));

        // ZAKUP
        var approvedKoszty = koszty.Where(PurchaseRegisterSummary.IsApproved).ToList();
        
        // P_42: Netto zakupy
        var sumNettoZakup = RoundAmount(approvedKoszty.Sum(k => k.NetAmount));
        if (sumNettoZakup != 0) ps.Add(new XElement(tns + "P_42", sumNettoZakup.ToString(CultureInfo.InvariantCulture)));

        // P_43: Suma podatku naliczonego
        var sumVatZakup = RoundAmount(approvedKoszty.Sum(k => k.DeductibleVat));
        if (sumVatZakup != 0) ps.Add(new XElement(tns + "P_43", sumVatZakup.ToString(CultureInfo.InvariantCulture)));

        // P_44–P_47: korekty podatku naliczonego z parametrów
        var p44 = RoundAmount(p.P_44);
        var p45 = RoundAmount(p.P_45);
        var p46 = RoundAmount(p.P_46);
        var p47 = RoundAmount(p.P_47);

        if (p44 != 0) ps.Add(new XElement(tns + "P_44", p44.ToString(CultureInfo.InvariantCulture)));
        if (p45 != 0) ps.Add(new XElement(tns + "P_45", p45.ToString(CultureInfo.InvariantCulture)));
        if (p46 != 0) ps.Add(new XElement(tns + "P_46", p46.ToString(CultureInfo.InvariantCulture)));
        if (p47 != 0) ps.Add(new XElement(tns + "P_47", p47.ToString(CultureInfo.InvariantCulture)));

        // P_48: Suma odliczeń: P_39, P_43, P_44, P_45, P_46, P_47
        var p48 = p39 + sumVatZakup + p44 + p45 + p46 + p47;
        if (p48 != 0) ps.Add(new XElement(tns + "P_48", p48.ToString(CultureInfo.InvariantCulture)));

        // P_49, P_50, P_52: kwoty z parametrów
        var p49 = RoundAmount(p.P_49);
        var p50 = RoundAmount(p.P_50);
        var p52 = RoundAmount(p.P_52);

        if (p49 != 0) ps.Add(new XElement(tns + "P_49", p49.ToString(CultureInfo.InvariantCulture)));
        if (p50 != 0) ps.Add(new XElement(tns + "P_50", p50.ToString(CultureInfo.InvariantCulture)));

        // P_51: P_38 - P_48 - P_49 - P_50, nie mniej niż zero
        var p51 = Math.Max(0, sumVat - p48 - p49 - p50);
        ps.Add(new XElement(tns + "P_51", p51.ToString(CultureInfo.InvariantCulture)));

        if (p52 != 0) ps.Add(new XElement(tns + "P_52", p52.ToString(CultureInfo.InvariantCulture)));

        // P_53: P_48 + P_49 + P_50 + P_52 - P_38, nie mniej niż zero
        var p53 = Math.Max(0, p48 + p49 + p50 + p52 - sumVat);
        if (p53 != 0)
        {
            ps.Add(new XElement(tns + "P_53", p53.ToString(CultureInfo.InvariantCulture)));

            // P_54: Zwrot z naliczonego i terminy
            var p54 = RoundAmount(p.P_54);
            if (p54 != 0)
            {
                ps.Add(new XElement(tns + "P_54", p54.ToString(CultureInfo.InvariantCulture)));
                // The refund-term choice is used as an element name with the value 1. IsRefundTerm
                // restricts it to the allowed names whenever P_54 is positive.
                ps.Add(new XElement(tns + p.TerminZwrotu, "1"));
            }

            // P_62: Pozostała nadwyżka (P_53 - P_54)
            var p62 = p53 - p54;
            if (p62 != 0) ps.Add(new XElement(tns + "P_62", p62.ToString(CultureInfo.InvariantCulture)));
        }

        // P_ORDZU: uzasadnienie korekty
        if (p.CelZlozenia == 2 && !string.IsNullOrEmpty(p.P_ORDZU))
        {
            ps.Add(new XElement(tns + "P_ORDZU", p.P_ORDZU));
        }

        deklaracja.Add(ps);
        deklaracja.Add(new XElement(tns + "Pouczenia", "1")); // 1 = Potwierdzam

        return deklaracja;
    }

    private XElement BuildEwidencja(SalesRegisterSummary summary, List<KosztListaItem> koszty)
    {
        var ewidencja = new XElement(tns + "Ewidencja");

        // Sprzedaż
        int lpSprzedazy = 1;
        decimal totalPodatekNalezny = 0;
        foreach (var inv in summary.Entries)
        {
            var wiersz = new XElement(tns + "SprzedazWiersz",
                new XElement(tns + "LpSprzedazy", lpSprzedazy.ToString()),
                 new XElement(tns + "NrKontrahenta", string.IsNullOrWhiteSpace(inv.NabywcaNip) ? "BRAK" : CleanNip(inv.NabywcaNip)),
                 new XElement(tns + "NazwaKontrahenta", string.IsNullOrWhiteSpace(inv.NabywcaNazwa) ? "BRAK" : inv.NabywcaNazwa),
                new XElement(tns + "DowodSprzedazy", inv.Numer),
                new XElement(tns + "DataWystawienia", inv.DataWystawienia.ToString("yyyy-MM-dd"))
            );

            // The sale date is written only when its calendar day differs from the issue date;
            // times of day are ignored.
            if (inv.DataSprzedazy.Date != inv.DataWystawienia.Date)
                wiersz.Add(new XElement(tns + "DataSprzedazy", inv.DataSprzedazy.ToString("yyyy-MM-dd")));

            // An invoice with a KSeF number carries it; any other invoice gets the BFK marker
            // instead, so each row has exactly one of the two.
            if (!string.IsNullOrWhiteSpace(inv.NumerKSeF))
                wiersz.Add(new XElement(tns + "NrKSeF", inv.NumerKSeF));
            else
                wiersz.Add(new XElement(tns + "BFK", "1"));

            // Register amounts are not rounded: they are written with two decimals, and zero
            // fields are left out.
            if (inv.NettoZw != 0) wiersz.Add(new XElement(tns + "K_10", FormatAmount(inv.NettoZw)));
            if (inv.Netto0 != 0) wiersz.Add(new XElement(tns + "K_13", FormatAmount(inv.Netto0)));
            
            if (inv.Netto5 != 0) wiersz.Add(new XElement(tns + "K_15", FormatAmount(inv.Netto5)));
            if (inv.Vat5 != 0) wiersz.Add(new XElement(tns + "K_16", FormatAmount(inv.Vat5)));
            
            if (inv.Netto8 != 0) wiersz.Add(new XElement(tns + "K_17", FormatAmount(inv.Netto8)));
            if (inv.Vat8 != 0) wiersz.Add(new XElement(tns + "K_18", FormatAmount(inv.Vat8)));
            
            if (inv.Netto23 != 0) wiersz.Add(new XElement(tns + "K_19", FormatAmount(inv.Netto23)));
            if (inv.Vat23 != 0) wiersz.Add(new XElement(tns + "K_20", FormatAmount(inv.Vat23)));

            // The control total adds the unrounded VAT, so it can differ from P_38. Two invoices
            // with 10.40 VAT each give 20.80 here, while the declaration rounds the summary VAT.
            totalPodatekNalezny += inv.Vat5 + inv.Vat8 + inv.Vat23;

            ewidencja.Add(wiersz);
            lpSprzedazy++;
        }

        ewidencja.Add(new XElement(tns + "SprzedazCtrl",
            new XElement(tns + "LiczbaWierszySprzedazy", summary.Entries.Count.ToString()),
            new XElement(tns + "PodatekNalezny", FormatAmount(totalPodatekNalezny))));

        // Zakup
        var approvedKoszty = koszty.Where(PurchaseRegisterSummary.IsApproved).ToList();
        int lpZakupu = 1;
        decimal totalPodatekNaliczony = 0;
        foreach (var k in approvedKoszty)
        {
            var wiersz = new XElement(tns + "ZakupWiersz",
                new XElement(tns + "LpZakupu", lpZakupu.ToString()),
                 new XElement(tns + "NrDostawcy", string.IsNullOrWhiteSpace(k.SellerNip) ? "BRAK" : CleanNip(k.SellerNip)),
                 new XElement(tns + "NazwaDostawcy", string.IsNullOrWhiteSpace(k.SellerName) ? "BRAK" : k.SellerName),
                new XElement(tns + "DowodZakupu", k.InvoiceNumber),
                 new XElement(tns + "DataZakupu", k.IssueDate.ToString("yyyy-MM-dd"))
            );

            // Manual purchases always get the BFK marker, even when a KSeF number is stored.
            if (!string.IsNullOrWhiteSpace(k.KsefNumber) && !k.IsManualPurchase)
                wiersz.Add(new XElement(tns + "NrKSeF", k.KsefNumber));
            else
                wiersz.Add(new XElement(tns + "BFK", "1"));

            if (k.NetAmount != 0) wiersz.Add(new XElement(tns + "K_42", FormatAmount(k.NetAmount)));
            if (k.DeductibleVat != 0) wiersz.Add(new XElement(tns + "K_43", FormatAmount(k.DeductibleVat)));

            totalPodatekNaliczony += k.DeductibleVat;
            ewidencja.Add(wiersz);
            lpZakupu++;
        }

        ewidencja.Add(new XElement(tns + "ZakupCtrl",
            new XElement(tns + "LiczbaWierszyZakupow", approvedKoszty.Count.ToString()),
            new XElement(tns + "PodatekNaliczony", FormatAmount(totalPodatekNaliczony))));

        return ewidencja;
    }

    public void SaveToFile(XDocument document, string filePath)
    {
        // Schema validation is skipped entirely when the main schema file is missing next to the
        // application; the file is still written.
        var schemaPath = Path.Combine(AppContext.BaseDirectory, "Schemas", "schemat_jpk_v7m.xsd");
        if (File.Exists(schemaPath))
        {
            var schemaSet = new System.Xml.Schema.XmlSchemaSet();
            var depsDir = Path.Combine(AppContext.BaseDirectory, "Schemas", "Dependencies");

            // With no resolver, imported schemas are not fetched. Each dependency is added
            // explicitly from the Dependencies folder under its target namespace before the main
            // schema.
            schemaSet.XmlResolver = null;
            schemaSet.Add("http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2023/09/06/eD/KodyKrajow/", Path.Combine(depsDir, "KodyKrajow_v13-0E.xsd"));
            schemaSet.Add("http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2022/01/05/eD/KodyUrzedowSkarbowych/", Path.Combine(depsDir, "KodyUrzedowSkarbowych_v8-0E.xsd"));
            schemaSet.Add(etd.NamespaceName, Path.Combine(depsDir, "StrukturyDanych_v12-0E.xsd"));
            schemaSet.Add(tns.NamespaceName, schemaPath);

            // The handler throws on the first event of any severity, so warnings stop the save
            // too, and no file is written.
            document.Validate(schemaSet, (o, e) =>
            {
                throw new Exception($"Błąd walidacji XSD: {e.Message}");
            });
        }

        // UTF8Encoding(false) writes no byte-order mark; the writer's encoding takes precedence
        // over the document's declared encoding.
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true
        };

        using (var writer = XmlWriter.Create(filePath, settings))
        {
            document.Save(writer);
        }
    }

    public int GetUnreviewedCostsCount(Database db, int year, int month)
    {
        var monthStart = new DateTime(year, month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        var koszty = db.GetKoszty(monthStart, monthEnd);
        
        // Counts costs in the month that are not yet approved, the ones Generate would leave out
        // of the purchase totals. Unlike Generate, no PLN filter is applied, so non-PLN costs are
        // counted as well.
        return koszty.Count(k => !PurchaseRegisterSummary.IsApproved(k) && k.IssueDate.Year == year && k.IssueDate.Month == month);
    }

    /// <summary>
    /// Keeps only letters and digits, so spaces and dashes are removed while a letter prefix stays.
    /// Null or whitespace gives an empty string.
    /// </summary>
    private static string CleanNip(string? nip)
    {
        if (string.IsNullOrWhiteSpace(nip)) return string.Empty;
        return new string(nip.Where(c => char.IsDigit(c) || char.IsLetter(c)).ToArray());
    }

    /// <summary>
    /// Only digits are read, so separators and a letter prefix are ignored, and exactly 10 digits
    /// are required. Example: "1234567890" gives a weighted sum of 230, and 230 mod 11 = 10, which
    /// is never a valid control digit, so the NIP is rejected.
    /// </summary>
    public static bool IsNipChecksumValid(string? nip)
    {
        if (string.IsNullOrWhiteSpace(nip)) return false;
        var digits = new string(nip.Where(char.IsDigit).ToArray());
        if (digits.Length != 10) return false;

        int[] weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];
        int sum = 0;
        for (int i = 0; i < 9; i++)
        {
            sum += weights[i] * (digits[i] - '0');
        }
        int controlDigit = sum % 11;
        if (controlDigit == 10) return false;

        return controlDigit == (digits[9] - '0');
    }

    private static string FormatAmount(decimal val)
    {
        // Always two decimals with a dot: 1234.5 becomes "1234.50".
        return val.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static decimal RoundAmount(decimal value)
    {
        // Rounds to whole units with halves away from zero: 12.5 becomes 13 and −12.5 becomes −13.
        return Math.Round(value, 0, MidpointRounding.AwayFromZero);
    }

    private static void ValidateParameters(JpkV7MParams parameters, SalesRegisterSummary summary, List<KosztListaItem> koszty)
    {
        // The sign checks use the raw values before rounding, so −0.4 is rejected even though it
        // would round to 0.
        if (parameters.P_39 < 0 ||
            parameters.P_47 < 0 ||
            parameters.P_49 < 0 ||
            parameters.P_50 < 0 ||
            parameters.P_52 < 0 ||
            parameters.P_54 < 0)
        {
            throw new InvalidOperationException("Pola P_39, P_47, P_49, P_50, P_52 i P_54 nie mogą być ujemne.");
        }

        if (parameters.P_46 > 0)
        {
            throw new InvalidOperationException("Pole P_46 może mieć wyłącznie wartość zero lub ujemną.");
        }

        // These figures repeat BuildDeklaracja's arithmetic with the same rounding; the two must
        // stay in step or the checks will not match the written fields.
        var sumVat = RoundAmount(summary.Vat5) + RoundAmount(summary.Vat8) + RoundAmount(summary.Vat23);
        var approvedKoszty = koszty.Where(PurchaseRegisterSummary.IsApproved).ToList();
        var sumVatZakup = RoundAmount(approvedKoszty.Sum(k => k.DeductibleVat));
        var p48 = RoundAmount(parameters.P_39) + sumVatZakup + RoundAmount(parameters.P_44) + RoundAmount(parameters.P_45) + RoundAmount(parameters.P_46) + RoundAmount(parameters.P_47);
        var p49 = RoundAmount(parameters.P_49);
        var p50 = RoundAmount(parameters.P_50);
        var p52 = RoundAmount(parameters.P_52);

        // P_49 may not exceed the tax left after deductions. Example: P_38 = 1000, P_48 = 400
        // allows P_49 up to 600, and P_48 ≥ P_38 allows only 0.
        if (p49 > Math.Max(0, sumVat - p48))
        {
            throw new InvalidOperationException("P_49 nie może przekraczać różnicy między P_38 a P_48.");
        }

        if (p50 > Math.Max(0, sumVat - p48 - p49))
        {
            throw new InvalidOperationException("P_50 nie może przekraczać różnicy między P_38 a sumą P_48 i P_49.");
        }

        var p53 = Math.Max(0, p48 + p49 + p50 + p52 - sumVat);
        var p54 = RoundAmount(parameters.P_54);
        if (p54 > p53)
        {
            throw new InvalidOperationException("P_54 nie może przekraczać P_53.");
        }

        if (p54 > 0 && !IsRefundTerm(parameters.TerminZwrotu))
        {
            throw new InvalidOperationException("Dla P_54 wybierz prawidłowy termin zwrotu.");
        }
    }

    private static bool IsRefundTerm(string? value)
    {
        // The only accepted refund-term element names; BuildDeklaracja uses the chosen one
        // directly as an element name.
        return value is "P_540" or "P_55" or "P_56" or "P_560" or "P_58";
    }
}
