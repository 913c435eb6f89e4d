using System.IO;
using System.Xml.Linq;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace PrinoNex.Services;

public sealed class KsefOfficialPdfData
{
    public string NrKSeF { get; set; } = string.Empty;
    public string? AcquisitionDate { get; set; }
    public string? QrCode { get; set; }
}

/// <summary>
/// Wizualizacja faktury z KSeF: XML FA(3) czytany przez <see cref="KsefXmlParser"/> i rysowany tym samym
/// rendererem co faktury sprzedaży, z numerem KSeF, datą przyjęcia i kodem QR weryfikacji.
/// </summary>
public static class KsefOfficialPdfService
{
    public static Task GenerateAsync(string xml, KsefOfficialPdfData data, string pdfPath) => Task.Run(() =>
    {
        var faktura = new KsefXmlParser().Parse(XDocument.Parse(xml));
        faktura.NumerKSeF = data.NrKSeF;

        // Link QR ma postać https://qr[-test|-demo].ksef.mf.gov.pl/invoice/{NIP}/{data}/{skrót}; renderer składa go ponownie.
        string? hash = null, environment = null;
        if (Uri.TryCreate(data.QrCode, UriKind.Absolute, out var qr))
        {
            hash = qr.Segments[^1];
            environment = qr.Host.StartsWith("qr.") ? "production" : qr.Host.StartsWith("qr-demo.") ? "demo" : "test";
        }
        new PdfGenerator().GenerujPdf(faktura, pdfPath, true, hash, environment);

        if (string.IsNullOrWhiteSpace(data.AcquisitionDate))
            return;
        using var pdf = PdfReader.Open(new MemoryStream(File.ReadAllBytes(pdfPath)), PdfDocumentOpenMode.Modify);
        var page = pdf.Pages[0];
        using (var gfx = XGraphics.FromPdfPage(page))
        {
            var font = new XFont("Segoe UI", 8, XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            gfx.DrawString($"Data przyjęcia w KSeF: {data.AcquisitionDate}", font, XBrushes.Gray,
                new XRect(0, 10, page.Width.Point - 22, 12), XStringFormats.TopRight);
        }
        pdf.Save(pdfPath);
    });
}
