/*
 * Fetches an entity's current extract from the KRS open API by its number and turns it into a
 * KrsCompany with name, NIP, address and risk alerts. FindByKrsAsync normalizes the number, tries
 * register P and then S, and passes the "odpis.dane" JSON node to ReadCompany. ReadCompany reads
 * that node through Child and Text, which yield a default element or an empty string instead of
 * throwing, so missing nodes just leave fields empty. Entries with content in sections 4–6 become
 * alerts graded against KnownEntries, and the highest grade sets the company's overall risk.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace PrinoNex.Services;

// Otwarte API KRS Ministerstwa Sprawiedliwości: odpis aktualny (JSON) po numerze KRS.
public sealed class KrsService
{
    /// <summary>
    /// One client is shared by all instances, and each request throws once the 20-second timeout
    /// passes.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// The variable is read on every access, so a changed override applies to the next request. The
    /// trailing slash is trimmed because the request path below adds its own.
    /// </summary>
    private static string BaseUrl => (Environment.GetEnvironmentVariable("FAKTURKI_KRS_URL") ?? "https://api-krs.ms.gov.pl").TrimEnd('/');

    // Wpisy działu 6 (i działów 4–5), które obniżają wiarygodność kontrahenta; pozostałe wpisy to „Attention”.
    private static readonly (string Key, string Title, string Explanation, string Level)[] KnownEntries =
    [
        ("likwidacja", "Likwidacja", "Podmiot jest w likwidacji.", KrsRiskLevels.High),
        ("postepowanieUpadlosciowe", "Upadłość", "W KRS wpisano postępowanie upadłościowe.", KrsRiskLevels.High),
        ("postepowanieRestrukturyzacyjne", "Restrukturyzacja", "W KRS wpisano postępowanie restrukturyzacyjne.", KrsRiskLevels.High),
        ("postepowanieUkladowe", "Postępowanie układowe", "W KRS wpisano postępowanie układowe.", KrsRiskLevels.High),
        ("postepowanieNaprawcze", "Postępowanie naprawcze", "W KRS wpisano postępowanie naprawcze.", KrsRiskLevels.High),
        ("rozwiazanieUniewaznienie", "Rozwiązanie spółki", "W KRS wpisano rozwiązanie lub unieważnienie spółki.", KrsRiskLevels.Attention),
        ("polaczeniePodzialPrzeksztalcenie", "Połączenie, podział lub przekształcenie", "Podmiot uczestniczy w połączeniu, podziale lub przekształceniu.", KrsRiskLevels.Attention),
        ("zaleglosci", "Zaległości", "W KRS wpisano zaległości wobec Skarbu Państwa lub ZUS.", KrsRiskLevels.Attention),
        ("wierzytelnosci", "Wierzytelności", "W KRS wpisano niezaspokojone wierzytelności.", KrsRiskLevels.Attention),
        ("kurator", "Kurator", "Dla podmiotu ustanowiono kuratora.", KrsRiskLevels.Attention)
    ];

    public async Task<KrsCompany> FindByKrsAsync(string krs)
    {
        // Non-digits are dropped and the result is left-padded to ten digits, so "KRS 12345"
        // becomes "0000012345". Longer input is not truncated, and null becomes ten zeros.
        var number = new string((krs ?? string.Empty).Where(char.IsDigit).ToArray()).PadLeft(10, '0');
        // Register P is queried first and S only if P reports no entity; the first successful
        // answer is returned.
        foreach (var register in new[] { "P", "S" })
        {
            using var response = await Http.GetAsync($"{BaseUrl}/api/krs/OdpisAktualny/{number}?rejestr={register}&format=json");
            // 404 or 204 means "not in this register" and moves on to the next one. Any other
            // failure status throws at EnsureSuccessStatusCode without trying S.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent)
                continue;
            response.EnsureSuccessStatusCode();

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Unlike the lenient helpers below, GetProperty throws if "odpis" or "dane" is
            // missing.
            return ReadCompany(number, document.RootElement.GetProperty("odpis").GetProperty("dane"));
        }

        // Reached only when both registers answered 404 or 204.
        throw new InvalidOperationException($"W KRS nie ma podmiotu o numerze {number}.");
    }

    private static KrsCompany ReadCompany(string krs, JsonElement dane)
    {
        var dzial1 = Child(dane, "dzial1");
        var podmiot = Child(dzial1, "danePodmiotu");
        var adres = Child(Child(dzial1, "siedzibaIAdres"), "adres");
        // Example: ulica "Długa", nrDomu "5", nrLokalu "3" gives "Długa 5/3", and without nrLokalu
        // it gives "Długa 5". Trim removes the leading space when there is no street.
        var street = $"{Text(adres, "ulica")} {Text(adres, "nrDomu")}{(Text(adres, "nrLokalu").Length > 0 ? "/" + Text(adres, "nrLokalu") : string.Empty)}".Trim();
        // The postal town (poczta) wins over the locality (miejscowosc), for example "00-001
        // Warszawa".
        var city = $"{Text(adres, "kodPocztowy")} {(Text(adres, "poczta").Length > 0 ? Text(adres, "poczta") : Text(adres, "miejscowosc"))}".Trim();

        var alerts = new List<KrsRiskAlert>();
        foreach (var section in new[] { "dzial4", "dzial5", "dzial6" })
        {
            var part = Child(dane, section);
            // A section that is absent or not an object yields no alerts.
            if (part.ValueKind != JsonValueKind.Object)
                continue;
            // Entries whose value holds only nulls, false, blanks or empty containers are skipped.
            foreach (var entry in part.EnumerateObject().Where(x => HasContent(x.Value)))
            {
                // Matching is by case-insensitive prefix, and the first match in array order wins.
                // With no match the default tuple has null strings, so the ?? fallbacks below use
                // the raw entry name and the Attention level.
                var known = KnownEntries.FirstOrDefault(x => entry.Name.StartsWith(x.Key, StringComparison.OrdinalIgnoreCase));
                alerts.Add(new KrsRiskAlert
                {
                    Section = $"Dział {section[^1]}",
                    Title = known.Title ?? entry.Name,
                    Explanation = known.Explanation ?? $"Wpis „{entry.Name}” w dziale {section[^1]} odpisu KRS.",
                    Level = known.Level ?? KrsRiskLevels.Attention
                });
            }
        }

        return new KrsCompany
        {
            Krs = krs,
            Name = Text(podmiot, "nazwa"),
            Nip = Text(Child(podmiot, "identyfikatory"), "nip"),
            Address = string.Join(Environment.NewLine, new[] { street, city }.Where(x => x.Length > 0)),
            HasCompleteAddress = Text(adres, "nrDomu").Length > 0 && Text(adres, "kodPocztowy").Length > 0
                && (Text(adres, "ulica").Length > 0 || Text(adres, "miejscowosc").Length > 0),
            RiskLevel = alerts.Any(x => x.Level == KrsRiskLevels.High) ? KrsRiskLevels.High
                : alerts.Count > 0 ? KrsRiskLevels.Attention
                : KrsRiskLevels.Clear,
            RiskAlerts = alerts
        };
    }

    /// <summary>
    /// Returns a default element (ValueKind Undefined) when the input is not an object or lacks the
    /// property, so chained calls never throw.
    /// </summary>
    private static JsonElement Child(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var child) ? child : default;

    /// <summary>
    /// Only string values count; numbers and other kinds give an empty string.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        Child(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString()!.Trim() : string.Empty;

    /// <summary>
    /// Recursive check: a container counts if any nested value does. Numbers and true count through
    /// the default branch.
    /// </summary>
    private static bool HasContent(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().Any(x => HasContent(x.Value)),
        JsonValueKind.Array => element.EnumerateArray().Any(HasContent),
        JsonValueKind.String => !string.IsNullOrWhiteSpace(element.GetString()),
        JsonValueKind.Null or JsonValueKind.Undefined or JsonValueKind.False => false,
        _ => true
    };
}
