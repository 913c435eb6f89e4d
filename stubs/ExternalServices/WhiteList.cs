// Stand-in for the Ministry of Finance VAT white list API (wl-api.mf.gov.pl): GET api/search/nip/{nip}?date= and
// api/search/nips/{nips}?date= answered from Data/WhiteList/subjects.json, in the API's shapes and with its error form.
using System.Globalization;
using System.Text.Json.Nodes;

public static class WhiteListStub
{
    private static readonly int[] NipWeights = [6, 5, 7, 2, 3, 4, 5, 6, 7];

    public static void MapWhiteList(this WebApplication app, string dataDir)
    {
        var subjects = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "WhiteList", "subjects.json")))!.AsArray();
        // Find ignores the requested date, so every valid date gets the same entry from
        // subjects.json; the Ministry of Finance white list API instead answers with the subject's
        // registry state on that day.
        JsonNode? Find(string nip) => subjects.FirstOrDefault(x => (string?)x!["nip"] == nip);

        app.MapGet("/api/search/nip/{nip}", (string nip, string? date) =>
            Validate(nip, date) ?? Results.Json(new { result = new { subject = Find(nip), requestDateTime = Now(), requestId = NewRequestId() } }));

        app.MapGet("/api/search/nips/{nips}", (string nips, string? date) =>
        {
            var list = nips.Split(',');
            if (list.Length > 30)
                return Error("WL-130", "Przekroczono maksymalną liczbę 30 numerów NIP w jednym zapytaniu.");
            return list.Select(x => Validate(x, date)).FirstOrDefault(x => x is not null)
                ?? Results.Json(new
                {
                    result = new
                    {
                        entries = list.Select(x => new { identifier = x, subjects = Find(x) is { } subject ? new[] { subject } : [] }),
                        requestDateTime = Now(),
                        requestId = NewRequestId()
                    }
                });
        });
    }

    private static IResult? Validate(string nip, string? date)
    {
        if (string.IsNullOrWhiteSpace(date))
            return Error("WL-101", "Pole 'data' nie może być puste.");
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return Error("WL-102", "Pole 'data' ma nieprawidłowy format.");
        if (day > DateTime.Today)
            return Error("WL-103", "Data nie może być datą przyszłą.");
        if (nip.Length != 10)
            return Error("WL-112", "Pole 'NIP' ma nieprawidłową długość. Wymagane 10 znaków (NNNNNNNNNN).");
        if (!nip.All(char.IsAsciiDigit))
            return Error("WL-113", "Pole 'NIP' zawiera niedozwolone znaki. Wymagane tylko cyfry.");
        if (NipWeights.Select((w, i) => w * (nip[i] - '0')).Sum() % 11 != nip[9] - '0')
            return Error("WL-114", "Pole 'NIP' ma nieprawidłową sumę kontrolną.");
        return null;
    }

    private static IResult Error(string code, string message) => Results.Json(new { code, message }, statusCode: 400);

    private static string Now() => DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);

    private static string NewRequestId() => Guid.NewGuid().ToString("N")[..10];
}
