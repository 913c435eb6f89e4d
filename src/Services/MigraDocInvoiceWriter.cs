/*
 * Renders one invoice or correction invoice into an A4 PDF at the given path using MigraDoc, and
 * returns that path. Write builds the page from top to bottom in a fixed order: title, metadata,
 * parties, items, deposits, summary, and then a payment footer with optional QR codes and
 * signature lines. SelectLayout computes one set of vertical gaps from the invoice's length, and
 * the section helpers read it, so short invoices spread out and long ones stay compact. For
 * corrections, AddSummary returns its table and AddPaymentAndQr appends the footer inside it. QR
 * images go to temporary PNG files that Write deletes at the end.
 */
using System.IO;
using System.Globalization;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using QRCoder;
using Color = MigraDocCore.DocumentObjectModel.Color;
using DocumentTable = MigraDocCore.DocumentObjectModel.Tables.Table;
using DocumentUnit = MigraDocCore.DocumentObjectModel.Unit;
using Faktura = Fakturki.Models.Faktura;

namespace PrinoNex.Services;

internal static class MigraDocInvoiceWriter
{
    /// <summary>
    /// Polish culture is used for all number formatting, so F2 amounts print with a decimal comma:
    /// 1234.5 becomes "1234,50".
    /// </summary>
    private static readonly CultureInfo Pl = new("pl-PL");
    private static readonly Color BorderColor = Colors.Black;
    private static readonly Color HeaderBackground = Colors.White;
    /// <summary>
    /// Gray used for secondary text: the page footer, the KSeF numbers and the informational notes.
    /// </summary>
    private static readonly Color Muted = new Color(75, 85, 99);
    /// <summary>
    /// Light tint used to shade total rows and the highlighted difference row.
    /// </summary>
    private static readonly Color AccentBackground = new Color(239, 246, 255);

    /// <summary>
    /// Vertical gaps, in points, inserted around the parties, items, summary, payment footer and
    /// signatures. SelectLayout picks one of three presets.
    /// </summary>
    private sealed record InvoiceLayout(
        double PartiesAfter,
        double ItemsBefore,
        double SummaryBefore,
        double PaymentBefore,
        double SignaturesBefore);

    /// <summary>
    /// Returns the same path it was given, once the PDF has been saved there. Missing parent
    /// directories are created first.
    /// </summary>
    public static string Write(
        Faktura invoice,
        string path,
        bool ksefVisualization,
        string ksefInvoiceHash,
        string ksefEnvironment)
    {
        // Path.GetDirectoryName gives null or empty for a bare file name, so nothing is created
        // and the file lands relative to the current directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // AddQr fills this list with the PNG files it writes. It is declared outside the try block
        // so the finally block can delete them.
        var temporaryImages = new List<string>();
        try
        {
            // The helpers below append to the single section in document order, so calling them in
            // a different order changes the page.
            var document = CreateDocument();
            var section = document.LastSection;
            var layout = SelectLayout(invoice);
            AddTitle(section, invoice, ksefVisualization);
            AddInvoiceMetadata(section, invoice);
            AddParties(section, invoice, layout);
            AddItems(section, invoice, layout);
            AddDeposits(section, invoice);
            // This is non-null only for correction invoices. AddPaymentAndQr then nests the
            // payment footer in this table so the footer is kept with the summary.
            var correctionSummary = AddSummary(section, invoice, layout);
            AddPaymentAndQr(section, invoice, ksefVisualization, ksefInvoiceHash, ksefEnvironment, temporaryImages, layout, correctionSummary);

            // Unicode mode lets letters outside Latin-1, such as the Polish ą and ę in labels and
            // data, render correctly.
            var renderer = new PdfDocumentRenderer(unicode: true) { Document = document };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(path);
            return path;
        }
        finally
        {
            // This runs after a successful save and also when any step throws, so temporary QR
            // images are removed in both cases.
            foreach (var item in temporaryImages)
            {
                try
                {
                    // A failed delete is swallowed, so the remaining files are still tried and the
                    // returned path or the original exception passes through unchanged.
                    File.Delete(item);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Weighs how much content will be printed and picks tighter gaps as the weight grows.
    /// </summary>
    private static InvoiceLayout SelectLayout(Faktura invoice)
    {
        var rowCount = invoice.Pozycje?.Count ?? 0;
        // Line-item corrections print each position in three tables (before, after and
        // difference), so they count triple. Buyer-data corrections keep a factor of 1.
        var correctionFactor = invoice.CzyKorekta && !invoice.CzyKorektaDanychNabywcy ? 3 : 1;
        var depositCount = invoice.PozycjeKaucji?.Count ?? 0;
        // Adds roughly one unit per 45 characters of notes, rounding up. A 100-character note
        // gives (100 + 44) / 45 = 3.
        var noteWeight = string.IsNullOrWhiteSpace(invoice.Uwagi) ? 0 : Math.Max(1, (invoice.Uwagi.Length + 44) / 45);
        // Two ordinary items, one deposit and that 100-character note weigh 2 + 1 + 3 = 6, which
        // still selects the most spacious preset. Four corrected items weigh 12 and get the middle
        // preset.
        var weightedCount = rowCount * correctionFactor + depositCount + noteWeight;
        return weightedCount switch
        {
            <= 6 => new InvoiceLayout(18, 20, 16, 24, 10),
            <= 12 => new InvoiceLayout(12, 12, 10, 14, 6),
            _ => new InvoiceLayout(7, 4, 6, 8, 2)
        };
    }

    /// <summary>
    /// Sets the base font, an A4 page with narrow margins, and a right-aligned page-number footer.
    /// </summary>
    private static Document CreateDocument()
    {
        var document = new Document { Info = { Author = "Fakturki" } };
        var style = document.Styles["Normal"];
        style.Font.Name = "Segoe UI";
        style.Font.Size = 12;

        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = DocumentUnit.FromPoint(28);
        section.PageSetup.BottomMargin = DocumentUnit.FromPoint(20);
        section.PageSetup.LeftMargin = DocumentUnit.FromPoint(22);
        section.PageSetup.RightMargin = DocumentUnit.FromPoint(22);
        section.PageSetup.FooterDistance = DocumentUnit.FromPoint(10);

        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.Format.Font.Name = "Segoe UI";
        footer.Format.Font.Size = 8;
        footer.Format.Font.Color = Muted;
        footer.AddText("Strona ");
        // The page and page-count fields are filled in at render time, producing "Strona 1 z 2" on
        // each page.
        footer.AddPageField();
        footer.AddText(" z ");
        footer.AddNumPagesField();

        return document;
    }

    /// <summary>
    /// Prints the document title. Depending on the flags, it also prints the KSeF number, the
    /// reference to the corrected invoice and a before/after buyer table.
    /// </summary>
    private static void AddTitle(Section section, Faktura invoice, bool ksefVisualization)
    {
        var title = section.AddParagraph(invoice.CzyKorekta ? "FAKTURA KORYGUJĄCA" : "FAKTURA VAT");
        title.Format.Font.Size = 20;
        title.Format.Font.Bold = true;
        title.Format.Alignment = ParagraphAlignment.Center;
        title.Format.SpaceAfter = DocumentUnit.FromPoint(13);

        if (ksefVisualization)
        {
            // In KSeF mode this line is printed even when NumerKSeF is null, leaving the value
            // after the label empty.
            var ksef = section.AddParagraph($"Numer KSeF: {invoice.NumerKSeF}");
            ksef.Format.Alignment = ParagraphAlignment.Center;
            ksef.Format.Font.Size = 8;
            ksef.Format.Font.Color = Muted;
            ksef.Format.SpaceAfter = DocumentUnit.FromPoint(15);
        }

        if (invoice.CzyKorekta)
        {
            // The original issue date is appended only when known. Otherwise the reference ends at
            // the corrected invoice number.
            var originalDate = invoice.DataWystawieniaFakturyKorygowanej.HasValue
                ? $" z dnia {invoice.DataWystawieniaFakturyKorygowanej:dd.MM.yyyy}"
                : string.Empty;
            var correction = section.AddParagraph($"Dotyczy faktury: {invoice.NumerFakturyKorygowanej}{originalDate}");
            correction.Format.Alignment = ParagraphAlignment.Center;
            correction.Format.Font.Bold = true;
            correction.Format.Font.Size = 11;
            var reason = section.AddParagraph($"Powód korekty: {invoice.PowodKorekty}");
            reason.Format.Alignment = ParagraphAlignment.Center;
            reason.Format.SpaceAfter = DocumentUnit.FromPoint(5);
            if (!string.IsNullOrWhiteSpace(invoice.NumerKsefFakturyKorygowanej))
            {
                var originalKsef = section.AddParagraph($"Numer KSeF faktury korygowanej: {invoice.NumerKsefFakturyKorygowanej}");
                originalKsef.Format.Alignment = ParagraphAlignment.Center;
                originalKsef.Format.Font.Size = 8;
                originalKsef.Format.Font.Color = Muted;
                originalKsef.Format.SpaceAfter = DocumentUnit.FromPoint(5);
            }
        }

        if (invoice.CzyKorektaDanychNabywcy)
        {
            section.AddParagraph("Korygowane dane nabywcy").Format.Font.Bold = true;
            // Shows buyer name, NIP and address before and after the correction side by side. The
            // int.MaxValue alignment threshold passed to AddRow keeps both cells left-aligned.
            var table = AddTable(section, [9.3, 9.3], ["Przed korektą", "Po korekcie"]);
            AddRow(table,
            [
                $"{invoice.NabywcaNazwaPrzedKorekta}\nNIP: {invoice.NabywcaNipPrzedKorekta}\n" +
                $"{AddressFormatter.FormatForDisplay(invoice.NabywcaAdresPrzedKorekta)}",
                $"{invoice.Nabywca?.Nazwa}\nNIP: {invoice.Nabywca?.NIP}\n" +
                $"{AddressFormatter.FormatForDisplay(invoice.Nabywca?.Adres)}"
            ], int.MaxValue);
        }
    }
    /// <summary>
    /// Builds two columns: number, place and service date on the left; issue date, due date and
    /// payment form on the right.
    /// </summary>
    private static void AddInvoiceMetadata(Section section, Faktura invoice)
    {
        var table = section.AddTable();
        table.AddColumn(DocumentUnit.FromCentimeter(9.8));
        table.AddColumn(DocumentUnit.FromCentimeter(9.8));
        var row = table.AddRow();
        // No culture is passed to these date formats, so the "/" in the pattern is replaced by the
        // current culture's date separator.
        SetCell(row.Cells[0], $"Numer: {invoice.Numer}\nMiejsce wystawienia: {invoice.MiejsceWystawienia}\nData wykonania usługi: {invoice.DataSprzedazy:dd/MM/yyyy}", false, ParagraphAlignment.Left);
        // The cast truncates the day difference. A due date 14 days after issue prints "14 dni",
        // the same day prints "natychmiast", and 13.5 days prints 13.
        var paymentDays = (int)(invoice.TerminPlatnosci - invoice.DataWystawienia).TotalDays;
        SetCell(row.Cells[1], $"Data wystawienia: {invoice.DataWystawienia:dd/MM/yyyy}\nTermin płatności: {invoice.TerminPlatnosci:dd/MM/yyyy} ({(paymentDays == 0 ? "natychmiast" : $"{paymentDays} dni")})\nForma płatności: {invoice.RodzajPlatnosci}", false, ParagraphAlignment.Right);
        // Exact 21.5 pt spacing matches AddCellLines, so these lines use the same line pitch as
        // the party columns below.
        SetExactLineSpacing(row.Cells[0], 21.5);
        SetExactLineSpacing(row.Cells[1], 21.5);
        table.Format.SpaceBefore = DocumentUnit.FromPoint(7);
        AddVerticalSpace(section, invoice.CzyKorekta ? 51 : 39);
    }

    /// <summary>
    /// Puts the seller on the left and the buyer on the right in one row. Missing buyer data prints
    /// as empty text, such as a bare "NIP: ".
    /// </summary>
    private static void AddParties(Section section, Faktura invoice, InvoiceLayout layout)
    {
        var table = section.AddTable();
        table.AddColumn(DocumentUnit.FromCentimeter(9.8));
        table.AddColumn(DocumentUnit.FromCentimeter(9.8));
        var row = table.AddRow();
        row.Cells[0].VerticalAlignment = VerticalAlignment.Top;
        row.Cells[1].VerticalAlignment = VerticalAlignment.Top;
        AddCellLines(row.Cells[0], ParagraphAlignment.Left,
            ("Sprzedawca", true), (invoice.Sprzedawca.Nazwa, false),
            (AddressFormatter.FormatForDisplay(invoice.Sprzedawca.Adres), false),
            ($"NIP: {invoice.Sprzedawca.NIP}", false), (invoice.Sprzedawca.Bank, false),
            ($"Konto: {FormatAccount(invoice.Sprzedawca.Konto)}", false));
        AddCellLines(row.Cells[1], ParagraphAlignment.Right,
            ("Nabywca", true), (invoice.Nabywca?.Nazwa, false),
            (AddressFormatter.FormatForDisplay(invoice.Nabywca?.Adres), false),
            ($"NIP: {invoice.Nabywca?.NIP}", false));
        AddVerticalSpace(section, layout.PartiesAfter);
    }

    /// <summary>
    /// Produces one of four outputs: a note for buyer-data corrections, before/after/difference
    /// tables for item corrections, a note for corrections without positions, or the normal item
    /// table.
    /// </summary>
    private static void AddItems(Section section, Faktura invoice, InvoiceLayout layout)
    {
        AddVerticalSpace(section, layout.ItemsBefore);

        if (invoice.CzyKorektaDanychNabywcy)
        {
            var paragraph = section.AddParagraph("Korekta nie zmienia pozycji ani wartości faktury.");
            paragraph.Format.Font.Bold = true;
            paragraph.Format.Font.Color = Muted;
            paragraph.Format.SpaceAfter = DocumentUnit.FromPoint(5);
            return;
        }

        if (invoice.CzyKorekta && invoice.Pozycje.Any())
        {
            // The first position's gross/net flag decides the price column for every row of both
            // state tables.
            var correctionUsesGross = invoice.Pozycje.First().CzyCenaBrutto;
            AddCorrectionStateTable(section, invoice.Pozycje, true, correctionUsesGross, "PRZED KOREKTĄ");
            AddCorrectionStateTable(section, invoice.Pozycje, false, correctionUsesGross, "PO KOREKCIE");

            var title = section.AddParagraph("WARTOŚĆ KOREKTY");
            title.Format.Font.Bold = true;
            title.Format.SpaceBefore = DocumentUnit.FromPoint(11);
            title.Format.SpaceAfter = DocumentUnit.FromPoint(5);
            var table = AddTable(section, [6, 2.925, 2.925, 2.925, 2.925],
                ["Nazwa", "Netto", "VAT %", "VAT", "Brutto"]);
            table.TopPadding = DocumentUnit.FromPoint(2);
            table.BottomPadding = DocumentUnit.FromPoint(2);
            foreach (var item in invoice.Pozycje)
            {
                // Each row shows after minus before: net 100.00 before and 80.00 after gives
                // -20,00. Rounding happens after the subtraction.
                var net = item.WartoscNettoKorekty(before: false) - item.WartoscNettoKorekty(before: true);
                var vat = item.VatKorekty(before: false) - item.VatKorekty(before: true);
                AddRow(table,
                [
                    item.Nazwa ?? "", Round(net).ToString("F2", Pl), $"{item.StawkaVat:0.##}%",
                    Round(vat).ToString("F2", Pl), Round(net + vat).ToString("F2", Pl)
                ], 1);
            }
            // Appends per-rate rows and a grand-total row below the per-item differences.
            AddCorrectionDifferenceTotals(table, invoice.Pozycje);
            return;
        }

        if (invoice.CzyKorekta)
        {
            // A correction with no positions prints only this note.
            section.AddParagraph("Korekta nie obejmuje pozycji towarowych.").Format.Font.Color = Muted;
            return;
        }

        // With no positions, the header falls back to the net price label and the table keeps only
        // its header row.
        var usesGross = invoice.Pozycje.FirstOrDefault()?.CzyCenaBrutto ?? false;
        var itemsTable = AddTable(section, [6.86, 1.57, 2.94, 2.16, 1.57, 1.96, 2.55],
            ["Nazwa", "Ilość", usesGross ? "Cena brutto" : "Cena netto", "Netto", "VAT %", "VAT", "Brutto"]);
        foreach (var item in invoice.Pozycje)
        {
            // A rightFrom value of 1 right-aligns every numeric column while the name stays left.
            AddRow(itemsTable,
            [
                item.Nazwa ?? "", item.Ilosc.ToString("0.##", Pl),
                Round(item.CenaZrodlowa).ToString("F2", Pl),
                Round(item.WartoscNetto).ToString("F2", Pl), $"{item.StawkaVat:0.##}%",
                Round(item.Vat).ToString("F2", Pl), Round(item.WartoscBrutto).ToString("F2", Pl)
            ], 1);
        }
    }

    /// <summary>
    /// Builds one eight-column table that shows every position either before or after the
    /// correction, followed by its totals.
    /// </summary>
    private static void AddCorrectionStateTable(
        Section section,
        IEnumerable<Fakturki.Models.PozycjaFaktury> positions,
        bool before,
        bool gross,
        string title)
    {
        var heading = section.AddParagraph(title);
        heading.Format.Font.Bold = true;
        // The first table gets no extra space above it, because the ItemsBefore gap already
        // precedes it. The second is set off by 11 pt.
        heading.Format.SpaceBefore = DocumentUnit.FromPoint(before ? 0 : 11);
        heading.Format.SpaceAfter = DocumentUnit.FromPoint(5);
        var table = AddTable(section, [5.4, 1.5, 1.2, 2.0, 2.1, 1.2, 2.0, 2.3],
            ["Nazwa", "Ilość", "J.m.", gross ? "Cena brutto" : "Cena netto", "Netto", "VAT %", "VAT", "Brutto"]);
        table.TopPadding = DocumentUnit.FromPoint(2);
        table.BottomPadding = DocumentUnit.FromPoint(2);
        foreach (var item in positions)
        {
            var quantity = before ? item.IloscPrzedKorekta : item.IloscPoKorekcie;
            // The price comes from the gross or net field pair that matches the header the caller
            // chose.
            var price = gross
                ? before ? item.CenaBruttoPrzedKorekta : item.CenaBruttoPoKorekcie
                : before ? item.CenaNettoPrzedKorekta : item.CenaNettoPoKorekcie;
            // Net and VAT come from the position's own before/after calculation. Gross is their
            // rounded sum, not a stored value.
            var net = item.WartoscNettoKorekty(before);
            var vat = item.VatKorekty(before);
            AddRow(table,
            [
                item.Nazwa ?? "", quantity.ToString("0.##", Pl), item.JednostkaMiary ?? "szt",
                Round(price).ToString("F2", Pl), Round(net).ToString("F2", Pl),
                $"{item.StawkaVat:0.##}%", Round(vat).ToString("F2", Pl),
                Round(net + vat).ToString("F2", Pl)
            ], 1);
        }
        AddCorrectionStateTotals(table, positions, before);
    }

    /// <summary>
    /// Adds one subtotal row per VAT rate, highest rate first, then a shaded RAZEM row.
    /// </summary>
    private static void AddCorrectionStateTotals(
        DocumentTable table,
        IEnumerable<Fakturki.Models.PozycjaFaktury> positions,
        bool before)
    {
        // The positions are materialized once, because they are enumerated for every group and
        // again for the grand total.
        var allItems = positions.ToList();
        // Positions at 23%, 8% and 23% produce a 23% row covering two positions, followed by an 8%
        // row.
        foreach (var group in allItems.GroupBy(x => x.StawkaVat).OrderByDescending(x => x.Key))
        {
            // Values are summed unrounded and rounded once per group, so a subtotal can differ by
            // a cent from adding up the rounded item rows.
            var net = Round(group.Sum(x => x.WartoscNettoKorekty(before)));
            var vat = Round(group.Sum(x => x.VatKorekty(before)));
            var row = table.AddRow();
            // Merging cells 0 through 3 spans name, quantity, unit and price, leaving cells 4
            // through 7 under the net, rate, VAT and gross headers.
            row.Cells[0].MergeRight = 3;
            SetCell(row.Cells[0], $"Suma dla stawki {group.Key:0.##}%", false, ParagraphAlignment.Right);
            SetCell(row.Cells[4], net.ToString("F2", Pl), false, ParagraphAlignment.Right);
            SetCell(row.Cells[5], $"{group.Key:0.##}%", false, ParagraphAlignment.Right);
            SetCell(row.Cells[6], vat.ToString("F2", Pl), false, ParagraphAlignment.Right);
            SetCell(row.Cells[7], Round(net + vat).ToString("F2", Pl), false, ParagraphAlignment.Right);
        }

        var totalNet = Round(allItems.Sum(x => x.WartoscNettoKorekty(before)));
        var totalVat = Round(allItems.Sum(x => x.VatKorekty(before)));
        var total = table.AddRow();
        total.Cells[0].MergeRight = 3;
        SetCell(total.Cells[0], "RAZEM", true, ParagraphAlignment.Right);
        SetCell(total.Cells[4], totalNet.ToString("F2", Pl), true, ParagraphAlignment.Right);
        SetCell(total.Cells[5], "x", true, ParagraphAlignment.Center);
        SetCell(total.Cells[6], totalVat.ToString("F2", Pl), true, ParagraphAlignment.Right);
        SetCell(total.Cells[7], Round(totalNet + totalVat).ToString("F2", Pl), true, ParagraphAlignment.Right);
        total.Shading.Color = AccentBackground;
    }

    /// <summary>
    /// Uses the same grouping as the state totals, but over after-minus-before differences. It
    /// writes into the five-column difference table, so the label sits in the name column.
    /// </summary>
    private static void AddCorrectionDifferenceTotals(
        DocumentTable table,
        IEnumerable<Fakturki.Models.PozycjaFaktury> positions)
    {
        var allItems = positions.ToList();
        foreach (var group in allItems.GroupBy(x => x.StawkaVat).OrderByDescending(x => x.Key))
        {
            var net = Round(group.Sum(x => x.WartoscNettoKorekty(false) - x.WartoscNettoKorekty(true)));
            var vat = Round(group.Sum(x => x.VatKorekty(false) - x.VatKorekty(true)));
            AddRow(table,
            [
                $"Suma dla stawki {group.Key:0.##}%", net.ToString("F2", Pl), $"{group.Key:0.##}%",
                vat.ToString("F2", Pl), Round(net + vat).ToString("F2", Pl)
            ], 1);
        }

        // Grand totals are summed over all positions, not built from the rounded group rows.
        var totalNet = Round(allItems.Sum(x => x.WartoscNettoKorekty(false) - x.WartoscNettoKorekty(true)));
        var totalVat = Round(allItems.Sum(x => x.VatKorekty(false) - x.VatKorekty(true)));
        var total = table.AddRow();
        SetCell(total.Cells[0], "RAZEM", true, ParagraphAlignment.Left);
        SetCell(total.Cells[1], totalNet.ToString("F2", Pl), true, ParagraphAlignment.Right);
        SetCell(total.Cells[2], "x", true, ParagraphAlignment.Right);
        SetCell(total.Cells[3], totalVat.ToString("F2", Pl), true, ParagraphAlignment.Right);
        SetCell(total.Cells[4], Round(totalNet + totalVat).ToString("F2", Pl), true, ParagraphAlignment.Right);
        total.Shading.Color = AccentBackground;
    }

    /// <summary>
    /// Lists returnable packaging deposits, which are outside VAT. Does nothing when the list is
    /// null or empty.
    /// </summary>
    private static void AddDeposits(Section section, Faktura invoice)
    {
        if (invoice.PozycjeKaucji?.Any() != true)
        {
            return;
        }

        var heading = section.AddParagraph("OPAKOWANIA ZWROTNE - KAUCJA (POZA VAT)");
        heading.Format.Font.Bold = true;
        heading.Format.Font.Size = 10;
        heading.Format.SpaceBefore = DocumentUnit.FromPoint(5);
        var table = AddTable(section, [2.5, 5.4, 2.2, 1.8, 3.0, 3.7],
            ["Operacja", "Opakowanie", "Pojemność", "Ilość", "Kaucja/szt.", "Wpływ na zapłatę"]);
        foreach (var item in invoice.PozycjeKaucji!)
        {
            // Only an operation equal to "Wydane" after trimming, ignoring case, counts as issued.
            // Any other value, including null, prints as returned with a minus sign.
            var issued = string.Equals(item.RodzajOperacji?.Trim(), "Wydane", StringComparison.OrdinalIgnoreCase);
            // Columns from quantity onward are right-aligned, and the impact is signed with a
            // currency suffix, for example "+ 12,00 zł".
            AddRow(table,
            [
                issued ? "Wydane" : "Zwrócone", item.RodzajOpakowania, item.Pojemnosc ?? "",
                item.Ilosc.ToString("0.##", Pl), item.KaucjaJednostkowa.ToString("F2", Pl),
                (issued ? "+ " : "- ") + item.Wartosc.ToString("F2", Pl) + " zł"
            ], 3);
        }
    }

    /// <summary>
    /// For corrections, builds a before/after/difference summary table and returns it. For ordinary
    /// invoices, draws a totals block beside the notes and returns null.
    /// </summary>
    private static MigraDocCore.DocumentObjectModel.Tables.Table? AddSummary(Section section, Faktura invoice, InvoiceLayout layout)
    {
        AddVerticalSpace(section, layout.SummaryBefore);
        if (invoice.CzyKorekta)
        {
            // Each total is rounded once, after summing the unrounded position values.
            var oldNet = Round(invoice.Pozycje.Sum(item => item.WartoscNettoKorekty(before: true)));
            var oldVat = Round(invoice.Pozycje.Sum(item => item.VatKorekty(before: true)));
            var currentNet = Round(invoice.Pozycje.Sum(item => item.WartoscNettoKorekty(before: false)));
            var currentVat = Round(invoice.Pozycje.Sum(item => item.VatKorekty(before: false)));
            var oldGross = Round(oldNet + oldVat);
            var currentGross = Round(currentNet + currentVat);
            // The amount due adds issued deposits to gross and subtracts returned ones.
            var oldToPay = Round(oldGross + invoice.WartoscOpakowanWydanychPrzedKorekta - invoice.WartoscOpakowanZwroconychPrzedKorekta);
            var currentToPay = Round(currentGross + invoice.WartoscOpakowanWydanych - invoice.WartoscOpakowanZwroconych);

            var title = section.AddParagraph("PODSUMOWANIE CAŁEJ FAKTURY");
            title.Format.Font.Bold = true;
            title.Format.SpaceAfter = DocumentUnit.FromPoint(5);
            // KeepWithNext keeps this heading on the same page as the table below it.
            title.Format.KeepWithNext = true;
            var table = AddTable(section, [5.2, 3.4, 3.4, 3.4, 4.2],
                        ["Stan dokumentu", "Netto", "VAT", "Brutto", "Do zapłaty"]);
            var beforeRow = AddRow(table, ["Przed korektą", Money(oldNet), Money(oldVat), Money(oldGross), Money(oldToPay)], 1);
            AddRow(table, ["Po korekcie", Money(currentNet), Money(currentVat), Money(currentGross), Money(currentToPay)], 1);
            var difference = AddRow(table,
            [
                "Różnica (wartość korekty)",
                Money(currentNet - oldNet), Money(currentVat - oldVat),
                Money(currentGross - oldGross), Money(currentToPay - oldToPay)
            ], 1);
            difference.Shading.Color = AccentBackground;
            difference.Format.Font.Bold = true;

            // Before gross 123,00 plus a 10,00 issued deposit gives 133,00. After gross 98,40 with
            // the same deposit gives 108,40. The adjustment is therefore -24,60, and the reduction
            // prefix is chosen.
            var adjustment = Round(currentToPay - oldToPay);
            var wordsRow = table.AddRow();
            wordsRow.Cells[0].MergeRight = 4;
            var wordsPrefix = adjustment < 0 ? "Kwota zmniejszenia słownie"
                : adjustment > 0 ? "Kwota zwiększenia słownie" : "Wartość korekty słownie";
            // NumberToWordsPL receives the absolute value, and the prefix carries the sign. Zero
            // gets the neutral prefix.
            SetCell(wordsRow.Cells[0], $"{wordsPrefix}: {Fakturki.Services.NumberToWordsPL.Convert(Math.Abs(adjustment))}",
                false, ParagraphAlignment.Right);
            wordsRow.Cells[0].Format.Font.Size = 9;
            if (!string.IsNullOrWhiteSpace(invoice.Uwagi))
            {
                var notes = table.AddRow();
                notes.Cells[0].MergeRight = 4;
                SetCell(notes.Cells[0], $"Uwagi: {invoice.Uwagi}", false, ParagraphAlignment.Left);
            }

            // Keep the summary rows, the amount in words and the notes together
            // as one printable block.
            beforeRow.KeepWith = string.IsNullOrWhiteSpace(invoice.Uwagi) ? 4 : 5;
            // The table is returned open because AddPaymentAndQr appends one more row. The
            // KeepWith count set above covers the rows after the before row (4, or 5 with notes),
            // which ends exactly at that appended row, so the footer stays on the same page as the
            // summary.
            return table;
        }
        // For ordinary invoices, totals come from the invoice's own sums rather than from the
        // positions.
        var net = invoice.SumaNetto;
        var vat = invoice.SumaVat;
        var gross = net + vat;
        // This is the net deposit balance. The payable total below is gross plus this balance:
        // 123,00 + 10,00 - 4,00 = 129,00.
        var toPay = invoice.WartoscOpakowanWydanych - invoice.WartoscOpakowanZwroconych;
        var summary = section.AddTable();
        summary.AddColumn(DocumentUnit.FromCentimeter(9.3));
        summary.AddColumn(DocumentUnit.FromCentimeter(6.4));
        summary.AddColumn(DocumentUnit.FromCentimeter(3.9));
        var labels = new[]
        {
            "Suma netto", "VAT", "Brutto faktury (bez kaucji)", "Kaucja wydana (+)", "Kaucja zwrócona (-)", "Razem do zapłaty"
        };
        var values = new[]
        {
            Money(net), Money(vat), Money(gross), Money(invoice.WartoscOpakowanWydanych),
            Money(invoice.WartoscOpakowanZwroconych), Money(gross + toPay)
        };
        for (var index = 0; index < labels.Length; index++)
        {
            var row = summary.AddRow();
            if (index == 0)
            {
                // The first cell spans all six rows, so the notes fill the left side next to the
                // whole totals column. Without notes the merged cell stays empty.
                row.Cells[0].MergeDown = labels.Length - 1;
                row.Cells[0].VerticalAlignment = VerticalAlignment.Top;
                if (!string.IsNullOrWhiteSpace(invoice.Uwagi))
                {
                    AddCellLines(row.Cells[0], ParagraphAlignment.Left, 10, ("Uwagi", true), (invoice.Uwagi, false));
                }
            }
            // Only the last row, the total to pay, is bold, with a heavier top rule and accent
            // shading.
            SetCell(row.Cells[1], labels[index], index == labels.Length - 1, ParagraphAlignment.Right);
            SetCell(row.Cells[2], values[index], index == labels.Length - 1, ParagraphAlignment.Right);
            row.Cells[1].Borders.Visible = false;
            row.Cells[2].Borders.Visible = false;
            if (index == labels.Length - 1)
            {
                row.Cells[1].Borders.Top.Width = DocumentUnit.FromPoint(0.8);
                row.Cells[2].Borders.Top.Width = DocumentUnit.FromPoint(0.8);
                row.Cells[1].Shading.Color = AccentBackground;
                row.Cells[2].Shading.Color = AccentBackground;
            }
        }

        // Null tells AddPaymentAndQr to add its footer as a standalone table in the section.
        return null;
    }

    /// <summary>
    /// Rounds half away from zero, then formats with a decimal comma: -24.6 becomes "-24,60 PLN".
    /// </summary>
    private static string Money(decimal value) => Round(value).ToString("F2", Pl) + " PLN";

    /// <summary>
    /// Draws the payment area: up to two QR codes, the amount line and the signature lines. It goes
    /// either nested in the correction summary or directly in the section.
    /// </summary>
    private static void AddPaymentAndQr(
        Section section,
        Faktura invoice,
        bool ksefVisualization,
        string? hash,
        string? environment,
        List<string> temporaryImages,
        InvoiceLayout layout,
        MigraDocCore.DocumentObjectModel.Tables.Table? correctionSummary)
    {
        if (!invoice.CzyKorekta)
        {
            AddVerticalSpace(section, layout.PaymentBefore);
        }

        // For a correction, the amount is the gross change of all positions plus the change in the
        // net deposit balance. For an ordinary invoice, it is the invoice's total due.
        var paymentAmount = invoice.CzyKorekta
            ? Round(invoice.Pozycje.Sum(item => item.WartoscBruttoKorekty(before: false) - item.WartoscBruttoKorekty(before: true))
                + (invoice.WartoscOpakowanWydanych - invoice.WartoscOpakowanZwroconych)
                - (invoice.WartoscOpakowanWydanychPrzedKorekta - invoice.WartoscOpakowanZwroconychPrzedKorekta))
            : Round(invoice.RazemDoZaplaty);
        // Spaces and dashes are stripped before the length check and before the account goes into
        // the payment code.
        var account = (invoice.Sprzedawca.Konto ?? "").Replace(" ", "").Replace("-", "");
        // The payment code appears only for an account of at least 26 characters and a positive
        // amount, so reductions and zero-value corrections get none.
        var showPayment = account.Length >= 26 && paymentAmount > 0;
        // The verification code needs both KSeF mode and a non-blank hash.
        var showQrCode = ksefVisualization && !string.IsNullOrWhiteSpace(hash);
        var qrCount = (showPayment ? 1 : 0) + (showQrCode ? 1 : 0);
        DocumentTable footer;
        // Nesting puts the footer in the summary table's final row, which the summary's KeepWith
        // count covers.
        if (invoice.CzyKorekta && correctionSummary is not null)
        {
            var summaryRow = correctionSummary.AddRow();
            // MergeRight = 4 spans all five summary columns. Hidden borders make the nested table
            // look free-standing.
            summaryRow.Cells[0].MergeRight = 4;
            summaryRow.Cells[0].Borders.Visible = false;
            summaryRow.TopPadding = DocumentUnit.FromPoint(5);
            footer = summaryRow.Cells[0].Elements.AddTable();
        }
        else
        {
            footer = section.AddTable();
        }
        // KeepTogether stops the footer table from splitting across pages.
        footer.KeepTogether = true;
        // Column widths always total 19.6 cm. One code gets 6.53 + 13.07, two get 4.30 + 4.30 +
        // 11.00, and none leaves a single 19.6 cm column.
        var qrWidth = qrCount == 1 ? 6.53 : 4.30;
        for (var index = 0; index < qrCount; index++)
        {
            footer.AddColumn(DocumentUnit.FromCentimeter(qrWidth));
        }
        footer.AddColumn(DocumentUnit.FromCentimeter(qrCount == 0 ? 19.6 : 19.6 - qrCount * qrWidth));

        var row = footer.AddRow();
        var cellIndex = 0;
        if (showPayment)
        {
            // The payment payload is built from the stripped account, the rounded amount, the
            // seller name, and "Faktura" plus the invoice number.
            var payload = PdfGenerator.ZbudujTekstKoduPlatnosciZbp(
                account, paymentAmount, invoice.Sprzedawca.Nazwa ?? "", "Faktura " + invoice.Numer);
            // cellIndex advances only when a code is drawn, so the amount always lands in the last
            // column.
            AddQr(row.Cells[cellIndex++], payload, "Zapłać", temporaryImages, invoice.CzyKorekta ? 1.8 : 2.7);
        }
        if (showQrCode)
        {
            var verification = PdfGenerator.ZbudujLinkWeryfikacyjnyKsef(invoice, hash!, environment);
            // The caption shows the KSeF number, or "OFFLINE" when there is none.
            AddQr(row.Cells[cellIndex++], verification, "Sprawdź w KSeF" + "\n" + (invoice.NumerKSeF ?? "OFFLINE"),
                temporaryImages, invoice.CzyKorekta ? 1.8 : 2.7);
        }

        // The in-words text uses the absolute amount and appears only on ordinary invoices. A
        // correction shows the signed amount in bold instead.
        var words = Fakturki.Services.NumberToWordsPL.Convert(Math.Abs(paymentAmount));
        var wordsPrefix = invoice.CzyKorekta
            ? (paymentAmount < 0 ? "Kwota zmniejszenia słownie" : "Kwota zwiększenia słownie")
            : "Słownie";
        var amountCell = row.Cells[cellIndex];
        // Ordinary invoices get a thin gray rule above the amount.
        if (!invoice.CzyKorekta)
        {
            amountCell.Borders.Top.Width = DocumentUnit.FromPoint(0.8);
            amountCell.Borders.Top.Color = Muted;
        }
        SetCell(amountCell, invoice.CzyKorekta ? "Kwota korekty: " + Money(paymentAmount) : $"{wordsPrefix}: {words}",
            invoice.CzyKorekta, ParagraphAlignment.Right);
        amountCell.Format.Font.Size = 11;

        var signatures = footer.AddRow();
        // Merging across qrCount extra cells spans every column, however many codes were drawn.
        signatures.Cells[0].MergeRight = qrCount;
        signatures.Cells[0].Borders.Visible = false;
        // Corrections use a fixed 26 pt gap, while ordinary invoices use the layout preset.
        signatures.TopPadding = DocumentUnit.FromPoint(invoice.CzyKorekta ? 26 : layout.SignaturesBefore);
        var signatureTable = signatures.Cells[0].Elements.AddTable();
        signatureTable.AddColumn(DocumentUnit.FromCentimeter(9.55));
        signatureTable.AddColumn(DocumentUnit.FromCentimeter(9.55));
        var signatureRow = signatureTable.AddRow();
        SetCell(signatureRow.Cells[0], "Wystawił(a):\n________________________", false, ParagraphAlignment.Left);
        SetCell(signatureRow.Cells[1], "Odebrał(a):\n________________________", false, ParagraphAlignment.Right);
    }

    /// <summary>
    /// Encodes the payload as a QR PNG in the temp folder, registers the file for later deletion,
    /// and places the image with a small caption in the cell.
    /// </summary>
    private static void AddQr(Cell cell, string payload, string label, List<string> images, double sizeCm)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        // Renders 8 pixels per module with a quiet zone. The printed size is set by the image
        // width below, and the locked aspect ratio keeps the code square.
        var bytes = new PngByteQRCode(data).GetGraphic(8, true);
        // A GUID file name keeps concurrent calls from overwriting each other's images.
        var path = Path.Combine(Path.GetTempPath(), $"fakturki-qr-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, bytes);
        images.Add(path);
        var paragraph = cell.AddParagraph();
        // The image source implementation is process-wide. It is installed on first use and left
        // as it is afterwards.
        ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
        var image = paragraph.AddImage(ImageSource.FromFile(path));
        image.Width = DocumentUnit.FromCentimeter(sizeCm);
        image.LockAspectRatio = true;
        paragraph.Format.Alignment = ParagraphAlignment.Left;
        // The same indent on the image and the caption keeps them aligned.
        paragraph.Format.LeftIndent = DocumentUnit.FromCentimeter(0.65);
        var caption = cell.AddParagraph(label);
        caption.Format.Alignment = ParagraphAlignment.Left;
        caption.Format.LeftIndent = DocumentUnit.FromCentimeter(0.65);
        caption.Format.Font.Size = 7;
    }

    /// <summary>
    /// Inserts an empty paragraph whose exact line height equals the requested points. A 1 pt font
    /// keeps text metrics from enlarging it, and zero or negative requests add nothing.
    /// </summary>
    private static void AddVerticalSpace(Section section, double points)
    {
        if (points <= 0)
        {
            return;
        }

        var filler = section.AddParagraph();
        filler.Format.Font.Size = 1;
        filler.Format.LineSpacingRule = LineSpacingRule.Exactly;
        filler.Format.LineSpacing = DocumentUnit.FromPoint(points);
        filler.Format.SpaceBefore = 0;
        filler.Format.SpaceAfter = 0;
    }

    /// <summary>
    /// Creates a bordered 9 pt table with one column per width in centimetres and an optional bold,
    /// centered header row.
    /// </summary>
    private static DocumentTable AddTable(Section section, double[] widthsCm, string[] headers)
    {
        var table = section.AddTable();
        table.Borders.Width = DocumentUnit.FromPoint(0.5);
        table.Borders.Color = BorderColor;
        table.Format.Font.Size = 9;
        foreach (var width in widthsCm)
        {
            table.AddColumn(DocumentUnit.FromCentimeter(width));
        }

        // Headers must not outnumber widths, because each header indexes a cell of the new row.
        if (headers.Length > 0)
        {
            var row = table.AddRow();
            // HeadingFormat makes MigraDoc repeat this row at the top of each page the table
            // spans.
            row.HeadingFormat = true;
            row.Shading.Color = HeaderBackground;
            for (var index = 0; index < headers.Length; index++)
            {
                SetCell(row.Cells[index], headers[index], true, ParagraphAlignment.Center);
                row.Cells[index].Format.Font.Size = 9.5;
            }
        }

        table.Format.SpaceBefore = DocumentUnit.FromPoint(4);
        return table;
    }

    /// <summary>
    /// Fills one new row, one value per cell in order. Columns at index rightFrom and above are
    /// right-aligned, so rightFrom 1 keeps only the first column left.
    /// </summary>
    private static Row AddRow(DocumentTable table, string[] values, int rightFrom = int.MaxValue)
    {
        var row = table.AddRow();
        for (var index = 0; index < values.Length; index++)
        {
            SetCell(row.Cells[index], values[index], false, index >= rightFrom ? ParagraphAlignment.Right : ParagraphAlignment.Left);
        }

        return row;
    }

    /// <summary>
    /// Adds a paragraph rather than replacing existing content, so two calls on one cell stack two
    /// paragraphs. Null text becomes empty.
    /// </summary>
    private static void SetCell(Cell cell, string text, bool bold = false, ParagraphAlignment alignment = ParagraphAlignment.Left)
    {
        cell.VerticalAlignment = VerticalAlignment.Center;
        var paragraph = cell.AddParagraph(text ?? string.Empty);
        paragraph.Format.Font.Bold = bold;
        paragraph.Format.Alignment = alignment;
        paragraph.Format.SpaceBefore = DocumentUnit.FromPoint(1.5);
        paragraph.Format.SpaceAfter = DocumentUnit.FromPoint(1.5);
    }

    /// <summary>
    /// This overload keeps the inherited font size.
    /// </summary>
    private static void AddCellLines(
        Cell cell,
        ParagraphAlignment alignment,
        params (string Text, bool Bold)[] lines) => AddCellLines(cell, alignment, null, lines);

    /// <summary>
    /// Each line becomes its own top-aligned paragraph at an exact 21.5 pt pitch with no extra
    /// spacing. Null text prints as an empty line, so the line count stays fixed.
    /// </summary>
    private static void AddCellLines(
        Cell cell,
        ParagraphAlignment alignment,
        double? fontSize,
        params (string Text, bool Bold)[] lines)
    {
        cell.VerticalAlignment = VerticalAlignment.Top;
        foreach (var line in lines)
        {
            var paragraph = cell.AddParagraph(line.Text ?? string.Empty);
            paragraph.Format.Font.Bold = line.Bold;
            paragraph.Format.Alignment = alignment;
            if (fontSize.HasValue)
            {
                paragraph.Format.Font.Size = fontSize.Value;
            }

            paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
            paragraph.Format.LineSpacing = DocumentUnit.FromPoint(21.5);
            paragraph.Format.SpaceBefore = 0;
            paragraph.Format.SpaceAfter = 0;
        }
    }

    /// <summary>
    /// Applies exact spacing only to paragraphs directly inside the cell. A multi-line SetCell
    /// paragraph gets that pitch on every line.
    /// </summary>
    private static void SetExactLineSpacing(Cell cell, double points)
    {
        foreach (DocumentObject element in cell.Elements)
        {
            if (element is MigraDocCore.DocumentObjectModel.Paragraph paragraph)
            {
                paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
                paragraph.Format.LineSpacing = DocumentUnit.FromPoint(points);
            }
        }
    }

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35, where default banker's rounding would give 2.34.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Groups an account number in blocks of four after removing spaces. (length + 3) / 4 rounds
    /// the block count up, so 26 characters give six full blocks and a final pair. Dashes are kept,
    /// and null or empty input gives an empty string.
    /// </summary>
    private static string FormatAccount(string? value)
    {
        var clean = (value ?? string.Empty).Replace(" ", "");
        return string.Join(" ", Enumerable.Range(0, (clean.Length + 3) / 4)
            .Select(index => clean.Substring(index * 4, Math.Min(4, clean.Length - index * 4))));
    }
}
