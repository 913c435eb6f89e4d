/*
 * Builds PDF reports with MigraDoc: monthly purchase and sales registers, a monthly VAT
 * settlement, an annual sales, purchase and VAT summary, and a printable view of a KSeF receipt
 * (UPO) read from XML. Each public Write method follows the same path. CreateDocument makes a
 * one-section A4 document, the method fills that section through the shared table and paragraph
 * helpers, and Render saves the PDF and returns the path. Column widths are passed as relative
 * numbers and scaled to a fixed printable width chosen from the section's orientation. Amounts use
 * the Polish culture in Pl.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf;

namespace PrinoNex.Services;

/// <summary>
/// Renderer PDF oparty na MigraDoc. Dokument jest układem tabelarycznym, nie ekranem WPF.
/// </summary>
internal static class MigraDocReportWriter
{
    /// <summary>
    /// Used only for the large title in AddTwoColumnHeader.
    /// </summary>
    private static readonly Color HeaderBlue = new Color(30, 58, 138);
    /// <summary>
    /// Shades table header rows, the per-period total rows of the registers and the label cells of
    /// the UPO info table.
    /// </summary>
    private static readonly Color HeaderBackground = new Color(241, 245, 249);
    /// <summary>
    /// Marks grand-total rows: the rate summary total, the VAT settlement result and the annual
    /// total.
    /// </summary>
    private static readonly Color TotalBackground = new Color(238, 242, 255);
    /// <summary>
    /// Gives N2 amounts a decimal comma and space-grouped thousands, and upper-cases month names by
    /// Polish rules.
    /// </summary>
    private static readonly CultureInfo Pl = new("pl-PL");

    /// <summary>
    /// Lays out the purchase register in landscape: header, summary row, optional warning, one row
    /// per included entry with a totals row, an optional per-category table and a closing note.
    /// </summary>
    public static string WritePurchase(PurchaseRegisterSummary summary, Models.AppSettings settings, string targetPath)
    {
        var document = CreateDocument(true, 7.5);
        var section = document.LastSection;
        AddTwoColumnHeader(section, "REJESTR ZAKUPÓW", "Okres rozliczeniowy: " + summary.MonthName.ToUpper(Pl),
            settings.EffectiveCompanyName, $"NIP: {settings.EffectiveCompanyNip}\nData sporządzenia: {DateTime.Now:dd.MM.yyyy HH:mm}");
        var summaryTable = AddTable(section, [2.3, 2.5, 2.5, 2.5, 2.7, 2.7, 2.3],
            "Ujęte dokumenty", "Netto PLN", "VAT z faktur", "Brutto PLN", "Koszt podatkowy", "VAT do odliczenia", "Pominięte");
        // With rightFrom 1, every value after the document count is right-aligned, including the
        // skipped count in the last column.
        AddRow(summaryTable, [summary.TotalDocumentCount.ToString(), summary.TotalNet.ToString("N2", Pl), summary.TotalVat.ToString("N2", Pl),
            summary.TotalGross.ToString("N2", Pl), summary.TotalTaxCost.ToString("N2", Pl), summary.TotalDeductibleVat.ToString("N2", Pl), summary.PendingCount.ToString()], true, 1);

        if (summary.PendingCount > 0 || summary.ForeignCurrencyCount > 0)
        {
            // When nothing is pending but foreign documents exist, notes starts with the leading
            // space of the second sentence; Trim below removes it.
            var notes = (summary.PendingCount > 0
                ? $"Pominięte dokumenty do sprawdzenia: {summary.PendingCount}. Nie są uwzględnione w kwotach raportu."
                : string.Empty);
            if (summary.ForeignCurrencyCount > 0)
            {
                notes += $" Dokumenty w walutach innych niż PLN: {summary.ForeignCurrencyCount}; nie są sumowane z PLN.";
            }
            var warning = section.AddParagraph(notes.Trim());
            warning.Format.Font.Color = new Color(146, 64, 14);
            warning.Format.SpaceBefore = Unit.FromPoint(5);
        }

        // The twelve widths sum to 20.1, so each is scaled by 27.5 / 20.1 ≈ 1.368; the seller
        // column 3.1 becomes about 4.24 cm.
        var table = AddTable(section,
            [0.7, 1.4, 2.0, 3.1, 1.7, 2.0, 1.4, 1.4, 1.4, 1.6, 1.6, 1.8],
            "Lp", "Data", "Numer", "Sprzedawca", "NIP", "Kategoria", "Netto", "VAT", "Brutto", "Koszt pod.", "VAT odlicz.", "Status");
        int number = 1;
        foreach (var entry in summary.IncludedEntries)
        {
            // Only the net column carries the currency code. With rightFrom 6, every column from
            // Netto on is right-aligned, Status included.
            AddRow(table,
                [number++.ToString(), entry.IssueDate.ToString("dd.MM.yyyy"), entry.InvoiceNumber, entry.SellerName, entry.SellerNip,
                entry.Category, $"{entry.NetAmount.ToString("N2", Pl)} {entry.Currency}", entry.VatAmount.ToString("N2", Pl), entry.GrossAmount.ToString("N2", Pl),
                entry.TaxCost.ToString("N2", Pl), entry.DeductibleVat.ToString("N2", Pl), entry.Status], false, 6);
        }

        // The empty case is decided by TotalDocumentCount, not by counting IncludedEntries; the
        // message row spans all twelve columns.
        if (summary.TotalDocumentCount == 0)
        {
            AddSpanningRow(table, "Brak zatwierdzonych faktur zakupowych w PLN w wybranym miesiącu.");
        }
        else
        {
            var totalRow = table.AddRow();
            // MergeRight 5 joins cells 0 to 5 so the label spans Lp to Kategoria; amounts go in 6
            // to 10 and Status (11) stays blank.
            totalRow.Cells[0].MergeRight = 5;
            SetCell(totalRow.Cells[0], "RAZEM ZA OKRES:", true, ParagraphAlignment.Right);
            SetCell(totalRow.Cells[6], summary.TotalNet.ToString("N2", Pl), true, ParagraphAlignment.Right);
            SetCell(totalRow.Cells[7], summary.TotalVat.ToString("N2", Pl), true, ParagraphAlignment.Right);
            SetCell(totalRow.Cells[8], summary.TotalGross.ToString("N2", Pl), true, ParagraphAlignment.Right);
            SetCell(totalRow.Cells[9], summary.TotalTaxCost.ToString("N2", Pl), true, ParagraphAlignment.Right);
            SetCell(totalRow.Cells[10], summary.TotalDeductibleVat.ToString("N2", Pl), true, ParagraphAlignment.Right);
            // Shade walks every cell of the row, so the merged label cell and the blank Status
            // cell are coloured too.
            Shade(totalRow, HeaderBackground);
        }

        // Podsumowanie per kategoria. Tabela jest tylko informacyjna, nie wlicza
        // się do sumy rejestru powyżej.
        if (summary.Categories.Count > 0)
        {
            var catHeader = section.AddParagraph("Podsumowanie zatwierdzonych kosztów według kategorii");
            catHeader.Format.Font.Bold = true;
            catHeader.Format.Font.Size = Unit.FromPoint(10);
            catHeader.Format.SpaceBefore = Unit.FromPoint(9);
            // Category rows are not bold and get no totals row of their own.
            var catTable = AddTable(section,
                [3.8, 1.6, 2.2, 2.2, 2.2, 2.5, 2.5],
                "Kategoria", "Dokumenty", "Netto PLN", "VAT z faktur", "Brutto PLN", "Koszt podatkowy", "VAT do odliczenia");
            foreach (var c in summary.Categories)
            {
                AddRow(catTable, [c.Category, c.DocumentCount.ToString(),
                    c.NetAmount.ToString("N2", Pl), c.VatAmount.ToString("N2", Pl), c.GrossAmount.ToString("N2", Pl),
                    c.TaxCost.ToString("N2", Pl), c.DeductibleVat.ToString("N2", Pl)], false, 1);
            }
        }

        AddFooter(section, "Raport pomocniczy. Kwoty podatkowe obejmują wyłącznie zatwierdzone dokumenty w PLN.");
        return Render(document, targetPath);
    }

    /// <summary>
    /// Lays out the sales register in landscape: header with the seller address, a VAT-rate
    /// summary, one row per invoice and a totals row.
    /// </summary>
    public static string WriteSales(SalesRegisterSummary summary, Models.AppSettings settings, string targetPath)
    {
        var document = CreateDocument(true, 7.5);
        var section = document.LastSection;
        // Replacing "\r\n" first turns a two-line address into one line joined by ", "; replacing
        // "\n" first would leave a stray "\r".
        var sellerAddress = settings.EffectiveCompanyAddress.Replace("\r\n", ", ").Replace("\n", ", ");
        AddTwoColumnHeader(section, "REJESTR SPRZEDAŻY VAT", "Okres rozliczeniowy: " + summary.MonthName.ToUpper(Pl),
            settings.EffectiveCompanyName, $"NIP: {settings.EffectiveCompanyNip} | {sellerAddress}\nData sporządzenia: {DateTime.Now:dd.MM.yyyy HH:mm}");

        // Tabela 1: Podsumowanie stawek VAT.
        var rates = AddTable(section,
            [3, 3, 3, 3, 2.4, 3],
            "Stawka VAT", "Wartość netto", "Kwota VAT", "Wartość brutto", "Liczba faktur", "Średnia / fakturę");
        // Decimal division by zero throws, so with no invoices the average is 0. Example: gross 12
        // 300,00 over 3 invoices gives 4 100,00.
        decimal avg = summary.TotalInvoiceCount > 0 ? summary.TotalBrutto / summary.TotalInvoiceCount : 0m;
        // The 23% row is always printed, even at zero, and is the only rate row holding the
        // invoice count and average; both are whole-period figures.
        AddRow(rates,
            ["Podstawowa 23%",
            summary.Netto23.ToString("N2", Pl), summary.Vat23.ToString("N2", Pl), summary.Brutto23.ToString("N2", Pl),
            summary.TotalInvoiceCount.ToString(), avg.ToString("N2", Pl)], false, 1);
        AddVatRow(rates, "Obniżona 8%", summary.Netto8, summary.Vat8, summary.Brutto8);
        AddVatRow(rates, "Obniżona 5%", summary.Netto5, summary.Vat5, summary.Brutto5);
        // For 0% and exempt sales the net amount is passed as gross, since there is no VAT.
        AddVatRow(rates, "Stawka 0%", summary.Netto0, 0m, summary.Netto0);
        AddVatRow(rates, "Zwolniona (ZW)", summary.NettoZw, 0m, summary.NettoZw);
        // The totals row is bold and, unlike the rate rows, shaded with TotalBackground.
        var ratesTotal = AddRow(rates, ["ŁĄCZNIE RAZEM",
            summary.TotalNetto.ToString("N2", Pl), summary.TotalVat.ToString("N2", Pl), summary.TotalBrutto.ToString("N2", Pl),
            summary.TotalInvoiceCount.ToString(), avg.ToString("N2", Pl)], true, 1);
        Shade(ratesTotal, TotalBackground);

        var table = AddTable(section,
            [0.8, 2.8, 1.7, 1.7, 3.8, 2.0, 1.8, 1.8, 1.9, 3.2],
            "Lp", "Numer faktury", "Data wyst.", "Data sprz.", "Nabywca", "NIP", "Netto", "VAT", "Brutto", "Numer KSeF / status");
        foreach (var entry in summary.Entries)
        {
            // A blank buyer NIP prints as "-", and a missing KSeF number prints a label marking
            // the invoice as local only.
            AddRow(table,
                [entry.Lp.ToString(),
                // Faktura korygująca: dopisek "(KOR)" przy numerze,
                // żeby na raporcie było widać, która to korekta.
                entry.Numer + (entry.CzyKorekta ? " (KOR)" : ""),
                entry.DataWystawienia.ToString("dd.MM.yyyy"), entry.DataSprzedazy.ToString("dd.MM.yyyy"),
                entry.NabywcaNazwa,
                string.IsNullOrWhiteSpace(entry.NabywcaNip) ? "-" : entry.NabywcaNip,
                entry.RazemNetto.ToString("N2", Pl), entry.RazemVat.ToString("N2", Pl), entry.RazemBrutto.ToString("N2", Pl),
                string.IsNullOrWhiteSpace(entry.NumerKSeF) ? "Lokalna (brak w KSeF)" : entry.NumerKSeF], false, 6);
        }

        // Emptiness here is taken from Entries.Count, whereas the purchase register uses its
        // document total.
        if (summary.Entries.Count == 0)
        {
            AddSpanningRow(table, "Brak wystawionych faktur w wybranym miesiącu.");
        }
        else
        {
            var totalRow = table.AddRow();
            // Same six-cell merge as the purchase register; cell 9 (KSeF number) is left blank on
            // the totals row.
            totalRow.Cells[0].MergeRight = 5;
            SetCell(totalRow.Cells[0], "RAZEM ZA OKRES:", true, ParagraphAlignment.Right);
            SetCell(totalRow.Cells[6], summary.TotalNetto.ToString("N2", Pl), true, ParagraphAlignment.Right);
            SetCell(totalRow.Cells[7], summary.TotalVat.ToString("N2", Pl), true, ParagraphAlignment.Right);
            SetCell(totalRow.Cells[8], summary.TotalBrutto.ToString("N2", Pl), true, ParagraphAlignment.Right);
            Shade(totalRow, HeaderBackground);
        }
        return Render(document, targetPath);
    }

    /// <summary>
    /// Builds a portrait VAT summary from one sales and one purchase summary. The period label
    /// comes from the sales summary only.
    /// </summary>
    public static string WriteVatSettlement(SalesRegisterSummary sales, PurchaseRegisterSummary purchases, Models.AppSettings settings, string targetPath)
    {
        var document = CreateDocument(false, 9);
        var section = document.LastSection;
        AddTwoColumnHeader(section, "RAPORT VAT", "Okres: " + sales.MonthName.ToUpper(Pl), settings.EffectiveCompanyName,
            $"NIP: {settings.EffectiveCompanyNip}\nData sporządzenia: {DateTime.Now:dd.MM.yyyy HH:mm}");
        // A positive balance is tax payable and a negative one is surplus. Example: 2 300,00 due
        // minus 3 000,00 deductible gives -700, printed as 0,00 payable and 700,00 surplus.
        decimal vatBalance = sales.TotalVat - purchases.TotalDeductibleVat;
        var summaryTable = AddTable(section, [4.7, 4.7, 4.7, 4.7],
            "VAT należny", "VAT do odliczenia", "VAT do zapłaty", "Nadwyżka VAT");
        // rightFrom 0 right-aligns all four bold amounts.
        AddRow(summaryTable, [sales.TotalVat.ToString("N2", Pl), purchases.TotalDeductibleVat.ToString("N2", Pl),
            Math.Max(vatBalance, 0m).ToString("N2", Pl), Math.Max(-vatBalance, 0m).ToString("N2", Pl)], true, 0);
        // The header is row 0, so the last row is the single result row just added.
        Shade(summaryTable.Rows[summaryTable.Rows.Count - 1], TotalBackground);

        // Sprzedaż ogółem oraz rozbicie netto/VAT/brutto per stawka VAT.
        var salesHeading = section.AddParagraph("Sprzedaż");
        salesHeading.Format.Font.Bold = true;
        salesHeading.Format.Font.Size = Unit.FromPoint(11);
        salesHeading.Format.SpaceBefore = Unit.FromPoint(10);
        var saleTable = AddTable(section, [4.7, 4.7, 4.7, 4.7], "Dokumenty", "Netto", "VAT należny", "Brutto");
        AddRow(saleTable, [sales.TotalInvoiceCount.ToString(), sales.TotalNetto.ToString("N2", Pl),
            sales.TotalVat.ToString("N2", Pl), sales.TotalBrutto.ToString("N2", Pl)], false, 1);
        var rateTable = AddTable(section, [4.7, 4.7, 4.7, 4.7], "Stawka", "Netto", "VAT", "Brutto");
        // Gross is computed here as net + VAT rather than read from the summary, and all five
        // rates print even when zero, unlike in the sales register.
        void Rate(string label, decimal net, decimal vat) =>
            AddRow(rateTable, [label, net.ToString("N2", Pl), vat.ToString("N2", Pl), (net + vat).ToString("N2", Pl)], false, 1);
        Rate("23%", sales.Netto23, sales.Vat23);
        Rate("8%", sales.Netto8, sales.Vat8);
        Rate("5%", sales.Netto5, sales.Vat5);
        Rate("0%", sales.Netto0, 0m);
        Rate("ZW", sales.NettoZw, 0m);

        var purchasesHeading = section.AddParagraph("Zakupy zatwierdzone w PLN");
        purchasesHeading.Format.Font.Bold = true;
        purchasesHeading.Format.Font.Size = Unit.FromPoint(11);
        purchasesHeading.Format.SpaceBefore = Unit.FromPoint(10);
        var buyTable = AddTable(section, [3.7, 3.7, 3.7, 3.7, 3.7],
            "Dokumenty", "Netto", "VAT z faktur", "VAT do odliczenia", "Brutto");
        AddRow(buyTable, [purchases.TotalDocumentCount.ToString(), purchases.TotalNet.ToString("N2", Pl),
            purchases.TotalVat.ToString("N2", Pl), purchases.TotalDeductibleVat.ToString("N2", Pl),
            purchases.TotalGross.ToString("N2", Pl)], false, 1);
        // The note gives both counts whenever either is non-zero, so one of them may read 0.
        if (purchases.PendingCount > 0 || purchases.ForeignCurrencyCount > 0)
        {
            var warning = section.AddParagraph(
                $"Uwaga: dokumenty wymagające sprawdzenia: {purchases.PendingCount}; dokumenty w walutach innych niż PLN: {purchases.ForeignCurrencyCount}. Nie zostały ujęte w wyniku.");
            warning.Format.Font.Color = new Color(146, 64, 14);
            warning.Format.SpaceBefore = Unit.FromPoint(7);
        }
        AddFooter(section, "Raport pomocniczy. Szacunkowy wynik stanowi VAT należny ze sprzedaży pomniejszony o VAT do odliczenia z zatwierdzonych zakupów w PLN. Korekty, ulgi i kwoty z poprzednich okresów mogą zmienić rozliczenie.");
        return Render(document, targetPath);
    }

    /// <summary>
    /// Prints one landscape row per month of the annual report, then a bold, shaded total row.
    /// </summary>
    public static string WriteAnnualCombined(AnnualCombinedReport report, Models.AppSettings settings, string targetPath)
    {
        var document = CreateDocument(true, 7.5);
        var section = document.LastSection;
        AddTwoColumnHeader(section, "ROCZNE ZESTAWIENIE SPRZEDAŻY, ZAKUPÓW I VAT", $"Rok: {report.Year}",
            settings.EffectiveCompanyName, $"NIP: {settings.EffectiveCompanyNip}\nData sporządzenia: {DateTime.Now:dd.MM.yyyy HH:mm}");
        var table = AddTable(section,
            [2.0, 1.1, 2.0, 1.7, 2.0, 1.1, 2.0, 1.7, 2.0, 2.0, 2.0],
            "Miesiąc", "Sprz. dok.", "Sprzedaż netto", "VAT należny", "Sprzedaż brutto", "Zak. dok.", "Zakupy netto", "VAT do odlicz.", "Zakupy brutto", "Koszt podatkowy", "Bilans VAT");
        // Each month's figures, the VAT balance included, are printed as the report supplies them.
        foreach (var row in report.Months)
        {
            AddRow(table, [row.MonthName, row.SalesCount.ToString(), row.SalesNet.ToString("N2", Pl), row.SalesVat.ToString("N2", Pl), row.SalesGross.ToString("N2", Pl),
                row.PurchaseCount.ToString(), row.PurchaseNet.ToString("N2", Pl), row.PurchaseVat.ToString("N2", Pl), row.PurchaseGross.ToString("N2", Pl),
                row.TaxCost.ToString("N2", Pl), row.VatBalance.ToString("N2", Pl)], false, 1);
        }
        // Document counts are summed from the month rows here, while the amount totals come from
        // the report's own total properties. AddRow returns the row, so it can be shaded directly.
        Shade(AddRow(table, ["RAZEM", report.Months.Sum(x => x.SalesCount).ToString(), report.SalesNet.ToString("N2", Pl), report.SalesVat.ToString("N2", Pl), report.SalesGross.ToString("N2", Pl),
            report.Months.Sum(x => x.PurchaseCount).ToString(), report.PurchaseNet.ToString("N2", Pl), report.PurchaseVat.ToString("N2", Pl), report.PurchaseGross.ToString("N2", Pl),
            report.TaxCost.ToString("N2", Pl), report.VatBalance.ToString("N2", Pl)], true, 1), TotalBackground);
        AddFooter(section, "Raport pomocniczy. Zakupy obejmują wyłącznie zatwierdzone dokumenty w PLN. Bilans VAT to VAT należny pomniejszony o VAT do odliczenia; nie uwzględnia automatycznie wszystkich korekt, ulg i przeniesień.");
        return Render(document, targetPath);
    }

    /// <summary>
    /// Renders a receipt for a KSeF submission: a title block, a two-column info table read from
    /// root, and one row per element in documents.
    /// </summary>
    public static string WriteUpo(XElement root, IReadOnlyList<XElement> documents, string targetPath)
    {
        // Matches on local name only, so XML namespaces are ignored. It searches the whole subtree
        // in document order and returns the first match trimmed, or "" when none exists.
        string Value(XContainer node, string name) => node.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value?.Trim() ?? "";
        var document = CreateDocument(true, 8);
        var section = document.LastSection;
        var title = section.AddParagraph("Krajowy System e-Faktur");
        title.Format.Font.Size = Unit.FromPoint(18);
        title.Format.Font.Bold = true;
        var subtitle = section.AddParagraph("Urzędowe poświadczenie odbioru dokumentu elektronicznego KSeF");
        subtitle.Format.Font.Size = Unit.FromPoint(16);
        subtitle.Format.Font.Bold = true;
        subtitle.Format.SpaceAfter = Unit.FromPoint(8);
        // No headers are passed, so this two-column table has no heading row; widths 5 and 18
        // scale to about 5.98 and 21.52 cm.
        var info = AddTable(section, [5, 18]);
        // Each call appends one row with a bold, shaded label cell and a plain value cell.
        void Info(string label, string value)
        {
            var row = info.AddRow();
            SetCell(row.Cells[0], label, true);
            row.Cells[0].Shading.Color = HeaderBackground;
            SetCell(row.Cells[1], value);
        }
        Info("Nazwa podmiotu przyjmującego:", Value(root, "NazwaPodmiotuPrzyjmujacego"));
        Info("Numer referencyjny sesji:", Value(root, "NumerReferencyjnySesji"));
        // The count comes from the documents list, not from the XML, and uses invariant digits.
        Info("Liczba dokumentów:", documents.Count.ToString(CultureInfo.InvariantCulture));
        // Because Value searches all descendants of root, this takes the first Nip element
        // anywhere in the receipt.
        Info("Identyfikator kontekstu:", Value(root, "Nip"));
        Info("Struktura logiczna:", Value(root, "NazwaStrukturyLogicznej"));
        Info("Kod formularza:", Value(root, "KodFormularza"));
        var table = AddTable(section, [0.7, 4.1, 2.2, 2.2, 2.2, 2.7, 2.7, 5.0, 1.6],
            "Lp.", "Numer KSeF", "Numer faktury", "NIP sprzedawcy", "Data wystawienia", "Data przesłania", "Data nadania numeru", "Skrót dokumentu", "Tryb");
        // Lp is 1-based, so the first document is numbered 1.
        for (int i = 0; i < documents.Count; i++)
        {
            var item = documents[i];
            // The issue date is shown as a date only; submission and number-assignment dates
            // include the time.
            AddRow(table, [(i + 1).ToString(), Value(item, "NumerKSeFDokumentu"), Value(item, "NumerFaktury"), Value(item, "NipSprzedawcy"),
                FormatDate(Value(item, "DataWystawieniaFaktury")), FormatDate(Value(item, "DataPrzeslaniaDokumentu"), true), FormatDate(Value(item, "DataNadaniaNumeruKSeF"), true),
                Value(item, "SkrotDokumentu"), Value(item, "TrybWysylki")]);
        }
        AddFooter(section, "Dokument PDF jest wizualizacją UPO. Dokumentem źródłowym pozostaje podpisany plik XML otrzymany z KSeF.");
        return Render(document, targetPath);
    }

    /// <summary>
    /// Creates the document and its only section, which callers then reach through LastSection. It
    /// sets A4, orientation, margins, base font size and a page-number footer.
    /// </summary>
    private static Document CreateDocument(bool landscape, double fontSize)
    {
        var document = new Document { Info = { Author = "Fakturki" } };
        // Font settings on Normal apply to every paragraph that does not set its own font.
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = "Segoe UI";
        normal.Font.Size = Unit.FromPoint(fontSize);
        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.Orientation = landscape ? Orientation.Landscape : Orientation.Portrait;
        // A4 portrait is 21 cm wide, so 9 mm side margins leave 19.2 cm, the width the table
        // helpers assume for portrait.
        section.PageSetup.TopMargin = Unit.FromMillimeter(10); section.PageSetup.BottomMargin = Unit.FromMillimeter(10);
        section.PageSetup.LeftMargin = Unit.FromMillimeter(9); section.PageSetup.RightMargin = Unit.FromMillimeter(9);
        section.PageSetup.FooterDistance = Unit.FromMillimeter(5);
        // The page and page-count fields are filled in at render time, giving "Strona n z m" on
        // each page.
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.Format.Font.Name = "Segoe UI"; footer.Format.Font.Size = Unit.FromPoint(7); footer.Format.Font.Color = Colors.Gray;
        footer.AddText("Strona "); footer.AddPageField(); footer.AddText(" z "); footer.AddNumPagesField();
        return document;
    }

    /// <summary>
    /// Places the title and subtitle on the left and company data on the right in a borderless
    /// two-column table split 62:38.
    /// </summary>
    private static void AddTwoColumnHeader(Section section, string title, string subtitle, string company, string details)
    {
        var table = section.AddTable();
        // For landscape this gives 17.05 cm and 10.45 cm columns; for portrait 11.9 cm and 7.3 cm.
        double printableWidthCm = section.PageSetup.Orientation == Orientation.Landscape ? 27.5 : 19.2;
        table.AddColumn(Unit.FromCentimeter(printableWidthCm * 0.62));
        table.AddColumn(Unit.FromCentimeter(printableWidthCm * 0.38));
        var row = table.AddRow();
        var titlePar = row.Cells[0].AddParagraph(title);
        titlePar.Format.Font.Size = Unit.FromPoint(14); titlePar.Format.Font.Bold = true; titlePar.Format.Font.Color = HeaderBlue;
        var subtitlePar = row.Cells[0].AddParagraph(subtitle); subtitlePar.Format.Font.Size = Unit.FromPoint(11); subtitlePar.Format.Font.Bold = true;
        var companyPar = row.Cells[1].AddParagraph(company); companyPar.Format.Font.Bold = true; companyPar.Format.Alignment = ParagraphAlignment.Right;
        row.Cells[1].AddParagraph(details).Format.Alignment = ParagraphAlignment.Right;
        // Spacing is set on the table format, not on any single paragraph.
        table.Format.SpaceAfter = Unit.FromPoint(7);
    }

    /// <summary>
    /// Adds a bordered table whose column widths keep their ratios but together fill the printable
    /// width. If any headers are given, a bold, centred, shaded heading row is added.
    /// </summary>
    private static Table AddTable(Section section, double[] relativeWidths, params string[] headers)
    {
        var table = section.AddTable();
        table.Borders.Width = Unit.FromPoint(0.45); table.Borders.Color = new Color(203, 213, 225);
        double total = relativeWidths.Sum();
        double printableWidthCm = section.PageSetup.Orientation == Orientation.Landscape ? 27.5 : 19.2;
        // The guard keeps the raw widths when all are zero and avoids dividing by zero. Example:
        // four 4.7 widths in portrait sum to 18.8, scale 19.2 / 18.8 ≈ 1.021, so each is 4.8 cm.
        double scale = total > 0 ? printableWidthCm / total : 1;
        foreach (double width in relativeWidths) table.AddColumn(Unit.FromCentimeter(width * scale));
        if (headers.Length > 0)
        {
            // HeadingFormat makes MigraDoc repeat this row at the top of every page a long table
            // spans.
            var row = table.AddRow(); row.HeadingFormat = true; row.VerticalAlignment = VerticalAlignment.Center; row.Shading.Color = HeaderBackground;
            for (int i = 0; i < headers.Length; i++) SetCell(row.Cells[i], headers[i], true, ParagraphAlignment.Center);
        }
        table.Format.SpaceBefore = Unit.FromPoint(7);
        return table;
    }

    /// <summary>
    /// Appends a row and fills cells in order. Values at index rightFrom or higher are
    /// right-aligned; the int.MaxValue default leaves them all left.
    /// </summary>
    private static Row AddRow(Table table, string[] values, bool bold = false, int rightFrom = int.MaxValue)
    {
        var row = table.AddRow();
        // The number of values should not exceed the table's columns, since each value is written
        // to the cell with the same index.
        for (int i = 0; i < values.Length; i++) SetCell(row.Cells[i], values[i], bold, i >= rightFrom ? ParagraphAlignment.Right : ParagraphAlignment.Left);
        return row;
    }

    /// <summary>
    /// Dodaje wiersz stawki VAT tylko gdy ma wartość — w rejestrze sprzedaży
    /// większość firm nie używa wszystkich stawek.
    /// </summary>
    private static void AddVatRow(Table table, string label, decimal net, decimal vat, decimal gross)
    {
        // A rate with zero net and zero VAT is omitted entirely.
        if (net == 0m && vat == 0m) return;
        // Count and average are shown as "-" because they are not split by rate.
        AddRow(table, [label, net.ToString("N2", Pl), vat.ToString("N2", Pl), gross.ToString("N2", Pl), "-", "-"], rightFrom: 1);
    }

    private static void AddSpanningRow(Table table, string text)
    {
        // MergeRight is one less than the column count, so for twelve columns the first cell
        // absorbs the other eleven.
        var row = table.AddRow(); row.Cells[0].MergeRight = table.Columns.Count - 1; SetCell(row.Cells[0], text, alignment: ParagraphAlignment.Center);
    }

    /// <summary>
    /// Each call appends a new paragraph to the cell rather than replacing its content, so a cell
    /// should be set only once. A null value is written as empty text.
    /// </summary>
    private static void SetCell(Cell cell, string? value, bool bold = false, ParagraphAlignment alignment = ParagraphAlignment.Left)
    {
        cell.VerticalAlignment = VerticalAlignment.Center;
        var paragraph = cell.AddParagraph(value ?? string.Empty);
        paragraph.Format.Font.Bold = bold; paragraph.Format.Alignment = alignment; paragraph.Format.SpaceBefore = Unit.FromPoint(1.5); paragraph.Format.SpaceAfter = Unit.FromPoint(1.5);
    }

    /// <summary>
    /// Cell shading is set per cell and overrides the row shading used for header rows.
    /// </summary>
    private static void Shade(Row row, Color color) { foreach (Cell cell in row.Cells) cell.Shading.Color = color; }

    /// <summary>
    /// Adds a small grey note after the content in the body, not in the page footer created by
    /// CreateDocument.
    /// </summary>
    private static void AddFooter(Section section, string text)
    {
        var paragraph = section.AddParagraph(text); paragraph.Format.Font.Size = Unit.FromPoint(7); paragraph.Format.Font.Color = Colors.Gray; paragraph.Format.SpaceBefore = Unit.FromPoint(7);
    }

    /// <summary>
    /// Creates the target directory when the path includes one; a bare file name saves into the
    /// working directory.
    /// </summary>
    private static string Render(Document document, string targetPath)
    {
        var dir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        // Unicode mode is needed so Polish diacritics in the text are encoded correctly in the
        // PDF.
        var renderer = new PdfDocumentRenderer(unicode: true) { Document = document };
        renderer.RenderDocument();
        // PdfDocument exists only after RenderDocument, so the layout must be set between
        // rendering and saving.
        renderer.PdfDocument.PageLayout = PdfPageLayout.SinglePage;
        renderer.PdfDocument.Save(targetPath);
        return targetPath;
    }

    /// <summary>
    /// Parses with invariant rules and surrounding whitespace allowed. On success it shows the
    /// day-month-year form, adding seconds when time is true; on failure, empty input included, it
    /// returns the text unchanged.
    /// </summary>
    internal static string FormatDate(string value, bool time = false) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dto)
        ? dto.ToString(time ? "dd.MM.yyyy HH:mm:ss" : "dd.MM.yyyy")
        : value;
}
