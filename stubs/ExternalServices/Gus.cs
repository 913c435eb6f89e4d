// Stand-in for the GUS REGON search service BIR 1.1 (wyszukiwarkaregon.stat.gov.pl/wsBIR/UslugaBIRzewnPubl.svc):
// SOAP 1.2 Zaloguj (user key from Data/Gus/gus.json), DaneSzukajPodmioty by NIP with the session id in the `sid`
// header, and Wyloguj, over the companies in the same file.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Xml.Linq;

public static class GusStub
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Addressing = "http://www.w3.org/2005/08/addressing";
    private static readonly XNamespace Bir = "http://CIS/BIR/PUBL/2014/07";

    public static void MapGus(this WebApplication app, string dataDir)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "Gus", "gus.json")))!;
        var keys = data["keys"]!.AsArray().Select(x => (string)x!).ToHashSet();
        var companies = data["companies"]!.AsArray().Select(x => x!.AsObject()).ToList();
        var sessions = new ConcurrentDictionary<string, DateTime>();

        app.MapPost("/wsBIR/UslugaBIRzewnPubl.svc", async (HttpRequest request) =>
        {
            var call = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync())
                .Descendants(Soap + "Body").Elements().FirstOrDefault();
            string Parameter(string name) => call?.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim() ?? string.Empty;

            var operation = call?.Name.LocalName ?? string.Empty;
            string? result = operation switch
            {
                "Zaloguj" when keys.Contains(Parameter("pKluczUzytkownika")) => NewSession(sessions),
                "Zaloguj" => string.Empty,
                "DaneSzukajPodmioty" when sessions.ContainsKey(request.Headers["sid"].ToString()) => Search(companies, Parameter("Nip")),
                "DaneSzukajPodmioty" => string.Empty,
                "Wyloguj" => sessions.TryRemove(Parameter("pIdentyfikatorSesji"), out _) ? "true" : "false",
                _ => null
            };
            if (result is null)
                return Results.BadRequest($"Nieznana operacja: {operation}");

            var envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XAttribute(XNamespace.Xmlns + "a", Addressing),
                new XElement(Soap + "Header", new XElement(Addressing + "Action", $"{Bir}/IUslugaBIRzewnPubl/{operation}Response")),
                new XElement(Soap + "Body", new XElement(Bir + $"{operation}Response", new XElement(Bir + $"{operation}Result", result))));
            return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8");
        });
    }

    private static string NewSession(ConcurrentDictionary<string, DateTime> sessions)
    {
        var sid = Guid.NewGuid().ToString("N")[..20];
        // Sessions here never expire, because the stored time is never checked. A session id stays
        // valid until Wyloguj, whereas BIR ends a session after a period of inactivity.
        sessions[sid] = DateTime.Now;
        return sid;
    }

    // The result is an XML document carried as text, as BIR returns it.
    private static string Search(List<JsonObject> companies, string nip)
    {
        var company = companies.FirstOrDefault(x => (string?)x["Nip"] == nip);
        var dane = company is null
            ? new XElement("dane",
                new XElement("ErrorCode", "4"),
                new XElement("ErrorMessagePl", "Nie znaleziono podmiotu dla podanych kryteriów wyszukiwania."),
                new XElement("ErrorMessageEn", "No data found for the specified search criteria."),
                new XElement("Nip", nip))
            : new XElement("dane", company.Select(x => new XElement(x.Key, (string?)x.Value ?? string.Empty)));
        return new XElement("root", dane).ToString(SaveOptions.DisableFormatting);
    }
}
