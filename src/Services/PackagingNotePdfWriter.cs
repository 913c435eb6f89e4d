/*
 * Builds a printable PDF packaging note (a returnable-packaging record) from a NotaOpakowaniowa
 * with MigraDocCore, saves it, and returns the saved path. Write lays out the document top to
 * bottom: title, number and date line, a two-column issuer/recipient table filled by AddParty, the
 * linked invoice line, the item table, totals, a notice, and signature lines. It then renders and
 * saves to the path from GetPath. GetPath turns the note number into a file name and places it in
 * the PDF folder that the storage service picks for the note's date.
 */
using System.IO;
using Fakturki.Models;
using PrinoNex.Models;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

namespace PrinoNex.Services;

public static class PackagingNotePdfWriter
{
    /// <summary>
    /// The target path is worked out first and returned after saving, so callers get the file
    /// location only once Save has run.
    /// </summary>
    public static string Write(NotaOpakowaniowa note)
    {
        string path = GetPath(note.Numer, note.DataWystawienia);
        var document = new Document(); document.Info.Title = note.TypDokumentu + " " + note.Numer;
        var style = document.Styles["Normal"]; style.Font.Name = "Arial"; style.Font.Size = 9;
        var section = document.AddSection(); section.PageSetup.TopMargin = Unit.FromMillimeter(15); section.PageSetup.BottomMargin = Unit.FromMillimeter(15); section.PageSetup.LeftMargin = Unit.FromMillimeter(16); section.PageSetup.RightMargin = Unit.FromMillimeter(16);
        var title = section.AddParagraph(note.TypDokumentu.ToUpperInvariant()); title.Format.Font.Size = 18; title.Format.Font.Bold = true; title.Format.Alignment = ParagraphAlignment.Center;
        var number = section.AddParagraph($"Nr {note.Numer}   •   Data: {note.DataWystawienia:dd.MM.yyyy}"); number.Format.Alignment = ParagraphAlignment.Center; number.Format.SpaceAfter = Unit.FromMillimeter(8);
        // The two 8.8 cm columns total 17.6 cm, which sits inside the page between the 16 mm side
        // margins set above.
        var parties = section.AddTable(); parties.Borders.Width = 0.5; parties.AddColumn(Unit.FromCentimeter(8.8)); parties.AddColumn(Unit.FromCentimeter(8.8));
        var partyRow = parties.AddRow(); AddParty(partyRow.Cells[0], "WYSTAWCA", note.Wystawca); AddParty(partyRow.Cells[1], "ODBIORCA", note.Odbiorca);
        // A null, empty or whitespace-only invoice number prints as "brak" instead of an empty
        // label.
        var linked = section.AddParagraph("Dokument powiązany: " + (string.IsNullOrWhiteSpace(note.NumerFaktury) ? "brak" : note.NumerFaktury)); linked.Format.SpaceBefore = Unit.FromMillimeter(7); linked.Format.SpaceAfter = Unit.FromMillimeter(4); linked.Format.Font.Bold = true;
        var table = section.AddTable(); table.Borders.Width = 0.5;
        // The seven widths total 17.0 cm, and their order must match both the headers array and
        // each row's values array, because cells are filled by index.
        foreach (double width in new[] { 0.8, 2.2, 5.2, 2.1, 1.7, 2.5, 2.5 }) table.AddColumn(Unit.FromCentimeter(width));
        var header = table.AddRow(); header.Shading.Color = new Color(226, 232, 240);
        string[] headers = { "Lp.", "Operacja", "Rodzaj opakowania", "Pojemność", "Ilość", "Kaucja jedn.", "Wartość" };
        for (int i = 0; i < headers.Length; i++) { header.Cells[i].AddParagraph(headers[i]); header.Cells[i].Format.Font.Bold = true; }
        // The running number starts at 1 and is post-incremented per item, so the first row shows
        // "1".
        int no = 1;
        foreach (var item in note.Pozycje)
        {
            var row = table.AddRow();
            // The amounts use the "N2" format of the current culture with " zł" appended. For
            // example, 12.5 becomes "12.50 zł" under invariant formatting.
            string[] values = { (no++).ToString(), item.RodzajOperacji, item.RodzajOpakowania, item.Pojemnosc, item.Ilosc.ToString("N2"), item.KaucjaJednostkowa.ToString("N2") + " zł", item.Wartosc.ToString("N2") + " zł" };
            for (int i = 0; i < values.Length; i++) row.Cells[i].AddParagraph(values[i]);
        }
        // The totals come straight from the note's own properties and are not recomputed from the
        // rows printed above.
        var total = section.AddParagraph($"Wydano: {note.RazemWydano:N2} zł    Zwrócono: {note.RazemZwrocono:N2} zł    Saldo kaucji: {note.Saldo:N2} zł"); total.Format.Alignment = ParagraphAlignment.Right; total.Format.Font.Bold = true; total.Format.Font.Size = 11; total.Format.SpaceBefore = Unit.FromMillimeter(6);
        var notice = section.AddParagraph("Dokument ewidencyjny opakowań zwrotnych. Nie jest fakturą VAT ani fakturą korygującą."); notice.Format.SpaceBefore = Unit.FromMillimeter(5); notice.Format.Font.Color = Colors.Gray;
        // The narrow middle column only separates the two signature blocks; this table sets no
        // borders.
        var signatures = section.AddTable(); signatures.AddColumn(Unit.FromCentimeter(8)); signatures.AddColumn(Unit.FromCentimeter(1.6)); signatures.AddColumn(Unit.FromCentimeter(8)); signatures.Format.SpaceBefore = Unit.FromMillimeter(18);
        var sig = signatures.AddRow(); sig.Cells[0].AddParagraph("................................................\nwydający"); sig.Cells[2].AddParagraph("................................................\nprzyjmujący"); sig.Cells[2].Format.Alignment = ParagraphAlignment.Right;
        // The renderer is built with unicode enabled so Polish characters such as "ł" and "ą" in
        // the text render correctly.
        var renderer = new PdfDocumentRenderer(unicode: true) { Document = document }; renderer.RenderDocument(); renderer.PdfDocument.Save(path); return path;
    }

    /// <summary>
    /// Replaces every character invalid in file names, plus '/' and '\\', with '_'. For example,
    /// "NO/3" gives "NOTA_OPAKOWANIOWA_NO_3.pdf". Settings are loaded again on every call.
    /// </summary>
    public static string GetPath(string number, DateTime date)
    {
        string safe = string.Concat(number.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '/' || c == '\\' ? '_' : c));
        return Path.Combine(DocumentStorageService.GetFolder(AppSettings.Load(), DocumentKind.Pdf, date), "NOTA_OPAKOWANIOWA_" + safe + ".pdf");
    }

    /// <summary>
    /// Writes a bold label followed by the party's name, address and NIP, each on its own
    /// paragraph, and top-aligns the cell so both party columns start level.
    /// </summary>
    private static void AddParty(Cell cell, string label, Kontrahent party)
    {
        var heading = cell.AddParagraph(label); heading.Format.Font.Bold = true; heading.Format.SpaceAfter = Unit.FromMillimeter(2);
        cell.AddParagraph(party.Nazwa); cell.AddParagraph(party.Adres); cell.AddParagraph("NIP: " + party.NIP); cell.VerticalAlignment = VerticalAlignment.Top;
    }
}
