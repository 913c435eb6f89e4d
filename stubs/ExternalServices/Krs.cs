// Stand-in for the Ministry of Justice open KRS API (api-krs.ms.gov.pl): GET api/krs/OdpisAktualny/{krs}?rejestr=P|S
// answers the current extract kept in Data/Krs/{krs}.json, 404 for a number (or register) it doesn't hold.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class KrsStub
{
    public static void MapKrs(this WebApplication app, string dataDir)
    {
        app.MapGet("/api/krs/OdpisAktualny/{krs}", (string krs, string? rejestr) =>
        {
            if (rejestr is not ("P" or "S"))
                return Results.BadRequest("Parametr rejestr musi mieć wartość P albo S.");
            var path = Path.Combine(dataDir, "Krs", $"{krs}.json");
            if (!Regex.IsMatch(krs, @"^\d{10}$") || !File.Exists(path))
                return Results.NotFound();

            var extract = JsonNode.Parse(File.ReadAllText(path))!;
            var header = extract["odpis"]!["naglowekA"]!;
            if ((string?)header["rejestr"] != "Rej" + rejestr)
                return Results.NotFound();
            header["dataCzasOdpisu"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            header["stanZDnia"] = DateTime.Today.ToString("dd.MM.yyyy");
            return Results.Text(extract.ToJsonString(), "application/json");
        });
    }
}
