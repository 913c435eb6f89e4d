/*
 * Looks up a company by NIP in the GUS BIR SOAP service and returns its name, REGON and a two-line
 * address, or null when nothing is found. FindByNipAsync logs in with the key from
 * FAKTURKI_GUS_KEY, runs the search with the returned session id and logs out in finally.
 * CallAsync builds each SOAP 1.2 envelope and extracts the operation's result text.
 */
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PrinoNex.Services;

public sealed class GusCompany
{
    public string Name { get; init; } = string.Empty;
    public string Regon { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
}

// Wyszukiwarka REGON GUS, usługa BIR 1.1 (SOAP 1.2): logowanie kluczem użytkownika, szukanie po NIP, wylogowanie.
public sealed class GusBirService
{
    private const string BirNamespace = "http://CIS/BIR/PUBL/2014/07";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// FAKTURKI_GUS_URL replaces only the host part; the service path is appended either way.
    /// </summary>
    private static string ServiceUrl =>
        (Environment.GetEnvironmentVariable("FAKTURKI_GUS_URL") ?? "https://wyszukiwarkaregon.stat.gov.pl").TrimEnd('/') + "/wsBIR/UslugaBIRzewnPubl.svc";

    public async Task<GusCompany?> FindByNipAsync(string nip)
    {
        var key = Environment.GetEnvironmentVariable("FAKTURKI_GUS_KEY");
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("Brak klucza użytkownika usługi GUS BIR (FAKTURKI_GUS_KEY).");

        // Login returns the session id used on the following calls, and an empty result means the
        // key was refused.
        var sid = await CallAsync("Zaloguj", $"<ns:pKluczUzytkownika>{SecurityElement.Escape(key.Trim())}</ns:pKluczUzytkownika>", null);
        if (string.IsNullOrWhiteSpace(sid))
            throw new InvalidOperationException("GUS odrzucił klucz użytkownika.");

        try
        {
            var data = await CallAsync(
                "DaneSzukajPodmioty",
                $"<ns:pParametryWyszukiwania><dat:Nip>{SecurityElement.Escape(nip)}</dat:Nip></ns:pParametryWyszukiwania>",
                sid);
            if (string.IsNullOrWhiteSpace(data))
                return null;

            // The search result is itself XML text. A missing dane element, or one carrying
            // ErrorCode, is treated as not found.
            var dane = XDocument.Parse(data).Root?.Element("dane");
            if (dane is null || dane.Element("ErrorCode") is not null)
                return null;

            string Field(string name) => dane.Element(name)?.Value.Trim() ?? string.Empty;
            // Example: building number 5 and flat 3 give '5/3'. Without a street the town name
            // takes its place, and the postal town is preferred on the second line.
            var number = Field("NrNieruchomosci") + (Field("NrLokalu").Length > 0 ? "/" + Field("NrLokalu") : string.Empty);
            var street = $"{(Field("Ulica").Length > 0 ? Field("Ulica") : Field("Miejscowosc"))} {number}".Trim();
            var city = $"{Field("KodPocztowy")} {(Field("MiejscowoscPoczty").Length > 0 ? Field("MiejscowoscPoczty") : Field("Miejscowosc"))}".Trim();

            return new GusCompany
            {
                Name = Field("Nazwa"),
                Regon = Field("Regon"),
                Address = string.Join(Environment.NewLine, new[] { street, city }.Where(x => x.Length > 0))
            };
        }
        finally
        {
            // Logout runs even after a failed search, and its errors are ignored so they cannot
            // replace the result.
            try { await CallAsync("Wyloguj", $"<ns:pIdentyfikatorSesji>{SecurityElement.Escape(sid)}</ns:pIdentyfikatorSesji>", sid); }
            catch { }
        }
    }

    private static async Task<string> CallAsync(string operation, string parameters, string? sid)
    {
        // The WS-Addressing To and Action headers name the target endpoint and the operation.
        var envelope =
            $"<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:ns=\"{BirNamespace}\" xmlns:dat=\"{BirNamespace}/DataContract\">" +
            $"<soap:Header xmlns:wsa=\"http://www.w3.org/2005/08/addressing\"><wsa:To>{ServiceUrl}</wsa:To>" +
            $"<wsa:Action>{BirNamespace}/IUslugaBIRzewnPubl/{operation}</wsa:Action></soap:Header>" +
            $"<soap:Body><ns:{operation}>{parameters}</ns:{operation}></soap:Body></soap:Envelope>";

        using var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml")
        };
        // Calls after login carry the session id in the sid HTTP header.
        if (sid is not null)
            request.Headers.Add("sid", sid);

        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();

        // Odpowiedź bywa w kopercie MTOM; wynik to tekst elementu <{operation}Result>.
        var match = Regex.Match(await response.Content.ReadAsStringAsync(), $@"<{operation}Result>(.*?)</{operation}Result>", RegexOptions.Singleline);
        // The Result element holds escaped XML, so wrapping the matched text in a root element and
        // taking Value decodes it back; no match gives an empty string.
        return match.Success ? XElement.Parse($"<r>{match.Groups[1].Value}</r>").Value : string.Empty;
    }
}
