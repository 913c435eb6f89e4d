using System.IO;
using System.Xml.Linq;
using PrinoNex.Services;

namespace Fakturki.Services;

/// <summary>Tworzy PDF z urzędowego poświadczenia odbioru (UPO KSeF, v4-3) obok pliku XML.</summary>
public sealed class UpoPdfGenerator
{
    public string Generate(string upoXmlPath)
    {
        var root = XDocument.Load(upoXmlPath).Root ?? throw new InvalidDataException("Plik UPO jest pusty.");
        var documents = root.Descendants().Where(x => x.Name.LocalName == "Dokument").ToList();
        return MigraDocReportWriter.WriteUpo(root, documents, Path.ChangeExtension(upoXmlPath, ".pdf"));
    }
}
