/*
 * Talks to the KSeF REST API over one shared HttpClient. Public operations first call
 * AuthenticateAsync, which trades the configured KSeF token for a bearer access token cached on
 * the instance. Requests then go through SendAsync or SendRawAsync, which turn non-success
 * responses into a private KsefApiException. Sending encrypts the invoice XML with a fresh AES key
 * wrapped by the server's RSA certificate, uploads it into an online session, polls its status and
 * saves each step as a KsefSubmission through Database. Status checks and UPO downloads find the
 * invoice again by saved references or by paging through recent sessions.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Fakturki.Data;
using Fakturki.Models;
using PrinoNex.Models;
using PrinoNex.Services;

namespace Fakturki.Services;

/// <summary>
/// Klient KSeF API 2.0: uwierzytelnienie tokenem KSeF, wysyłka faktury w sesji interaktywnej, status, UPO,
/// wyszukiwanie metadanych i pobieranie XML. Adres wynika ze środowiska; zmienna FAKTURKI_KSEF_URL go zastępuje.
/// </summary>
public class KsefApiService
{
    /// <summary>
    /// One client is shared by all instances. Its 60-second timeout surfaces as an
    /// OperationCanceledException that is not tied to the caller's token, and
    /// WyslijFaktureKompletnaAsync handles that as a connection failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// With 30 polls two seconds apart, invoice status is awaited for roughly a minute: 29 delays,
    /// about 58 s, plus request time. AuthenticateAsync uses the same pair.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private const int MaxPolls = 30;

    private readonly AppSettings _settings;
    private readonly string _baseUrl;
    /// <summary>
    /// Set by AuthenticateAsync and reused for every later call on this instance; while it stays
    /// null, each public method authenticates again.
    /// </summary>
    private string? _accessToken;

    /// <summary>
    /// Receives short progress texts, invoked synchronously by Report on whatever thread is running
    /// the operation.
    /// </summary>
    public Action<string>? StatusChanged { get; set; }

    public KsefApiService(AppSettings? settings = null)
    {
        _settings = settings ?? AppSettings.Load();
        var overrideUrl = Environment.GetEnvironmentVariable("FAKTURKI_KSEF_URL");
        // A non-blank FAKTURKI_KSEF_URL wins over the environment chosen in settings, and any
        // normalized value other than Production or Demo selects the test API. The trailing slash
        // is trimmed so paths can be joined with a single '/'.
        _baseUrl = (!string.IsNullOrWhiteSpace(overrideUrl) ? overrideUrl : CompanyManager.NormalizeEnvironment(_settings.KsefEnvironment) switch
        {
            "Production" => "https://api.ksef.mf.gov.pl/v2",
            "Demo" => "https://api-demo.ksef.mf.gov.pl/v2",
            _ => "https://api-test.ksef.mf.gov.pl/v2"
        }).TrimEnd('/');
    }

    /// <summary>
    /// Keeps only the digits, so dashes or spaces are ignored, then checks the modulo-11 control
    /// digit using the nine weights over the first nine digits. Example: digits 1 to 9 give
    /// 6+10+21+8+15+24+35+48+63 = 230, and 230 mod 11 = 10, which no tenth digit can equal, so such
    /// a number is rejected. normalizedNip holds the digits even on failure.
    /// </summary>
    public static bool TryNormalizeKsefNip(string? nip, out string normalizedNip, out string error)
    {
        string digits = new string((nip ?? string.Empty).Where(char.IsDigit).ToArray());
        int[] weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];
        normalizedNip = digits;
        error = string.Empty;
        if (digits.Length != 10)
            error = "NIP firmy dla KSeF musi mieć 10 cyfr. Uzupełnij go w ustawieniach.";
        else if (weights.Select((w, i) => w * (digits[i] - '0')).Sum() % 11 != digits[9] - '0')
            error = $"NIP {digits} ma nieprawidłową cyfrę kontrolną.";
        return error.Length == 0;
    }

    /// <summary>
    /// Success means a full authentication with the configured token and NIP went through; any
    /// failure surfaces as the exception thrown by AuthenticateAsync.
    /// </summary>
    public async Task TestConnectionAsync(CancellationToken ct = default)
    {
        await AuthenticateAsync(ct);
    }

    public async Task<string> WyslijFaktureKompletnaAsync(long invoiceId, string invoiceNumber, string xmlPath, CancellationToken ct)
    {
        var db = new Database();
        byte[] xml = File.ReadAllBytes(xmlPath);
        var submission = new KsefSubmission
        {
            InvoiceId = invoiceId,
            Status = "Wysyłanie",
            InvoiceHash = Convert.ToBase64String(SHA256.HashData(xml)),
            XmlPath = xmlPath,
            SubmittedAt = DateTime.Now
        };
        // The row is saved as 'Wysyłanie' before any network call, together with the SHA-256 of
        // the plain XML. A later status check can then match the invoice by hash even if this call
        // never gets a reference back.
        db.SaveKsefSubmission(submission);

        // True only while the invoice upload is in flight or after it succeeded. The catch blocks
        // use it to choose between 'Błąd', which can be resent, and 'Do sprawdzenia', where the
        // invoice may already be in KSeF.
        bool mogloDotrzec = false;
        string? sessionReference = null;
        try
        {
            Report("🔐 Uwierzytelnianie w KSeF…");
            await AuthenticateAsync(ct);

            Report("📂 Otwieranie sesji interaktywnej KSeF…");
            // A fresh 256-bit AES key and 128-bit IV are made for each invoice. The key travels
            // only in RSA-OAEP-SHA256 encrypted form, using the certificate published for
            // symmetric key encryption.
            byte[] key = RandomNumberGenerator.GetBytes(32);
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            using var rsa = await GetPublicKeyAsync("SymmetricKeyEncryption", ct);
            using var session = await SendAsync(HttpMethod.Post, "sessions/online", new
            {
                formCode = new { systemCode = "FA (3)", schemaVersion = "1-0E", value = "FA" },
                encryption = new
                {
                    encryptedSymmetricKey = Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256)),
                    initializationVector = Convert.ToBase64String(iv)
                }
            }, _accessToken, ct);
            // Saved immediately so that finally closes the session and a later
            // SprawdzStatusWysylkiAsync can query it directly.
            sessionReference = session.RootElement.GetProperty("referenceNumber").GetString();
            submission.SessionReference = sessionReference ?? string.Empty;
            db.SaveKsefSubmission(submission);

            using var aes = Aes.Create();
            aes.Key = key;
            // AES-CBC with PKCS7 padding; the request carries both plain and encrypted sizes and
            // SHA-256 hashes.
            byte[] encrypted = aes.EncryptCbc(xml, iv, PaddingMode.PKCS7);
            Report($"📤 Wysyłanie faktury {invoiceNumber} do KSeF…");
            // Cancellation is checked once more before the flag flips, so a cancel up to this
            // point is reported as not sent rather than needing a check.
            ct.ThrowIfCancellationRequested();
            mogloDotrzec = true;
            JsonDocument sent;
            try
            {
                sent = await SendAsync(HttpMethod.Post, $"sessions/online/{sessionReference}/invoices", new
                {
                    invoiceHash = submission.InvoiceHash,
                    invoiceSize = xml.Length,
                    encryptedInvoiceHash = Convert.ToBase64String(SHA256.HashData(encrypted)),
                    encryptedInvoiceSize = encrypted.Length,
                    encryptedInvoiceContent = Convert.ToBase64String(encrypted),
                    offlineMode = false
                }, _accessToken, ct);
            }
            catch (KsefApiException)
            {
                // An error response means KSeF answered and refused the upload, so the invoice did
                // not arrive and the record can end as 'Błąd'.
                mogloDotrzec = false;
                throw;
            }
            using (sent)
                submission.InvoiceReference = sent.RootElement.GetProperty("referenceNumber").GetString() ?? string.Empty;
            // 'Oczekuje' is persisted with the invoice reference before polling, so the state
            // survives a cancel during the wait.
            submission.Status = "Oczekuje";
            db.SaveKsefSubmission(submission);

            Report("⏳ Faktura przekazana do KSeF. Oczekiwanie na przetworzenie…");
            JsonElement invoice = default;
            // The first query runs without delay. Polling stops on any code other than 100 or 150,
            // which this class treats as still processing. If all 30 polls see such a code,
            // ZastosujStatusAsync records 'Oczekuje'.
            for (int i = 0; i < MaxPolls; i++)
            {
                if (i > 0)
                    await Task.Delay(PollInterval, ct);
                using var status = await SendAsync(HttpMethod.Get, $"sessions/{sessionReference}/invoices/{submission.InvoiceReference}", null, _accessToken, ct);
                // Cloned because the document is disposed at the end of each iteration.
                invoice = status.RootElement.Clone();
                if (StatusCode(invoice) is not (100 or 150))
                    break;
            }

            var result = await ZastosujStatusAsync(db, submission, invoiceNumber, invoice, ct);
            // The returned text starts with an icon per outcome; an accepted invoice without UPO
            // is still reported as accepted.
            return result.Status switch
            {
                "Przyjęta" => "✅ " + result.Message + (string.IsNullOrEmpty(result.UpoPath) ? "\n\nUPO nie jest jeszcze dostępne." : "\n\nUPO zapisano:\n" + result.UpoPath),
                "Odrzucona" => "❌ " + result.Message + "\n\n" + submission.LastError,
                _ => "⏳ " + result.Message
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token lands here, and the message depends on
            // whether the upload had started.
            return Przerwij(db, submission, mogloDotrzec,
                "⛔ Wysyłanie zostało przerwane, zanim faktura trafiła do KSeF. Możesz wysłać ją ponownie.",
                "⚠ Przerwano oczekiwanie na KSeF. Faktura mogła już dotrzeć do KSeF, dlatego oznaczono ją jako „Do sprawdzenia”. Użyj przycisku „Sprawdź status w KSeF”.");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Network failures and HttpClient timeouts, which are cancellations not raised by ct,
            // get the same before/after split as a user cancel.
            return Przerwij(db, submission, mogloDotrzec,
                "❌ Nie udało się połączyć z KSeF. Faktura nie została wysłana.\n\n" + ex.Message,
                "⚠ Brak połączenia z KSeF po przekazaniu faktury. Oznaczono ją jako „Do sprawdzenia”. Użyj przycisku „Sprawdź status w KSeF”.\n\n" + ex.Message);
        }
        catch (Exception ex) when (!mogloDotrzec)
        {
            // Any other failure before the upload, such as missing settings or a missing
            // certificate, marks the record 'Błąd'. Failures after the upload are not caught here
            // and propagate to the caller with the last saved status.
            submission.Status = "Błąd";
            submission.LastError = ex.Message;
            db.SaveKsefSubmission(submission);
            return "❌ Faktura nie została wysłana do KSeF.\n\n" + ex.Message;
        }
        finally
        {
            if (sessionReference != null)
            {
                try
                {
                    // The session is closed with its own 10-second timeout, independent of ct, so
                    // closing also runs after a cancel. Any error while closing is ignored so it
                    // cannot replace the result.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    (await SendAsync(HttpMethod.Post, $"sessions/online/{sessionReference}/close", null, _accessToken, timeout.Token)).Dispose();
                }
                catch { }
            }
        }
    }

    public async Task<KsefSubmissionCheckResult> SprawdzStatusWysylkiAsync(KsefSubmission submission, string invoiceNumber, CancellationToken ct = default)
    {
        var db = new Database();
        Report("🔐 Uwierzytelnianie w KSeF…");
        await AuthenticateAsync(ct);

        JsonElement? invoice = null;
        // With both references saved, one direct query suffices. Otherwise the invoice is searched
        // for in online sessions created from one hour before SubmittedAt.
        if (!string.IsNullOrWhiteSpace(submission.SessionReference) && !string.IsNullOrWhiteSpace(submission.InvoiceReference))
        {
            Report("🔎 Sprawdzanie statusu faktury w KSeF…");
            using var status = await SendAsync(HttpMethod.Get, $"sessions/{submission.SessionReference}/invoices/{submission.InvoiceReference}", null, _accessToken, ct);
            invoice = status.RootElement.Clone();
        }
        else
        {
            Report("🔎 Szukanie faktury w sesjach KSeF…");
            await foreach (var session in PobierzSesjeAsync(submission.SubmittedAt.AddHours(-1), ct))
            {
                string path = $"sessions/{session}/invoices?pageSize=100";
                await foreach (var item in PobierzStronyAsync(path, "invoices", ct))
                {
                    // Matching uses the stored plain-XML hash when present and falls back to the
                    // invoice number. The first match is kept, and a later one replaces it only if
                    // its status code is 200, so an accepted copy wins over other attempts.
                    bool pasuje = string.IsNullOrEmpty(submission.InvoiceHash)
                        ? item.GetProperty("invoiceNumber").GetString() == invoiceNumber
                        : item.GetProperty("invoiceHash").GetString() == submission.InvoiceHash;
                    if (pasuje && (invoice == null || StatusCode(item) == 200))
                    {
                        invoice = item;
                        submission.SessionReference = session;
                        submission.InvoiceReference = item.GetProperty("referenceNumber").GetString() ?? string.Empty;
                    }
                }
            }

            // No match in any session means the upload never arrived, so the record is marked
            // 'Błąd' and can be sent again.
            if (invoice == null)
            {
                submission.Status = "Błąd";
                submission.LastError = "Faktura nie dotarła do KSeF. Można wysłać ją ponownie.";
                submission.LastCheckedAt = DateTime.Now;
                db.SaveKsefSubmission(submission);
                return new KsefSubmissionCheckResult("Błąd", $"Faktury {invoiceNumber} nie ma w KSeF — wysyłka nie dotarła. Można wysłać ją ponownie.");
            }
        }

        return await ZastosujStatusAsync(db, submission, invoiceNumber, invoice.Value, ct);
    }

    /// <summary>
    /// The subject type passed to the metadata query decides which invoices are listed, and each
    /// result is tagged 'Sprzedaż' or 'Zakup' accordingly.
    /// </summary>
    public Task<List<FakturaKsef>> PobierzFakturySprzedazAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => PobierzFakturyAsync("Subject1", "Sprzedaż", from, to, ct);

    public Task<List<FakturaKsef>> PobierzFakturyZakupAsync(DateTime from, DateTime to, CancellationToken ct = default)
        => PobierzFakturyAsync("Subject2", "Zakup", from, to, ct);

    public async Task<XDocument> PobierzXmlFakturyAsync(string ksefNumber, CancellationToken ct = default)
    {
        Report("🔐 Uwierzytelnianie w KSeF…");
        await AuthenticateAsync(ct);
        Report($"📄 Pobieranie XML faktury {ksefNumber}…");
        // The KSeF number is escaped as a path segment. The body is loaded as XML straight from
        // the stream, and an error response throws before that.
        using var response = await SendRawAsync(HttpMethod.Get, $"invoices/ksef/{Uri.EscapeDataString(ksefNumber)}", null, _accessToken, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        return XDocument.Load(stream);
    }

    public async Task<string?> PobierzUpoAsync(string ksefNumber, DateTime invoicingDate)
    {
        // Runs with CancellationToken.None throughout, so it cannot be cancelled.
        await AuthenticateAsync(CancellationToken.None);
        // Sessions are searched from two days before the invoicing date; a default date removes
        // the filter and walks all online sessions.
        DateTime? from = invoicingDate == default ? null : invoicingDate.AddDays(-2);
        await foreach (var session in PobierzSesjeAsync(from, CancellationToken.None))
        {
            try
            {
                using var response = await SendRawAsync(HttpMethod.Get,
                    $"sessions/{session}/invoices/ksef/{Uri.EscapeDataString(ksefNumber)}/upo", null, _accessToken, CancellationToken.None);
                // The first session that returns a UPO for the number wins. Error responses just
                // move on to the next session, and null means none had it. Network errors are not
                // caught and propagate.
                return await response.Content.ReadAsStringAsync();
            }
            catch (KsefApiException)
            {
            }
        }
        return null;
    }

    private async Task<KsefSubmissionCheckResult> ZastosujStatusAsync(Database db, KsefSubmission submission, string invoiceNumber, JsonElement invoice, CancellationToken ct)
    {
        // Maps status codes to submission states: 200 is accepted, 100 or 150 is pending, and
        // anything else is rejected. The row is saved in every branch.
        int code = StatusCode(invoice);
        var status = invoice.GetProperty("status");
        submission.LastCheckedAt = DateTime.Now;

        if (code == 200)
        {
            string ksefNumber = invoice.GetProperty("ksefNumber").GetString() ?? string.Empty;
            string? upoPath = null;
            try
            {
                Report("📄 Pobieranie UPO…");
                // UPO is fetched only for accepted invoices and written next to the invoice XML.
                // If KSeF answers with an error, the invoice is still marked accepted, with no UPO
                // path. File write errors are not caught.
                using var upo = await SendRawAsync(HttpMethod.Get,
                    $"sessions/{submission.SessionReference}/invoices/{submission.InvoiceReference}/upo", null, _accessToken, ct);
                byte[] upoXml = await upo.Content.ReadAsByteArrayAsync(ct);
                upoPath = DocumentStorageService.GetUpoPathFromXmlPath(submission.XmlPath, invoiceNumber);
                File.WriteAllBytes(upoPath, upoXml);
            }
            catch (KsefApiException)
            {
                upoPath = null;
            }

            // Stores the KSeF number and UPO path on the invoice itself, apart from the submission
            // row.
            db.UpdateKsefData(submission.InvoiceId, ksefNumber, upoPath);
            submission.Status = "Przyjęta";
            submission.LastError = string.Empty;
            db.SaveKsefSubmission(submission);
            return new KsefSubmissionCheckResult("Przyjęta",
                $"Faktura {invoiceNumber} została zaakceptowana przez KSeF.\n\nNumer KSeF: {ksefNumber}", ksefNumber, upoPath ?? string.Empty);
        }

        if (code is 100 or 150)
        {
            submission.Status = "Oczekuje";
            db.SaveKsefSubmission(submission);
            return new KsefSubmissionCheckResult("Oczekuje",
                $"KSeF nadal przetwarza fakturę {invoiceNumber}. Sprawdź status ponownie za chwilę.");
        }

        // Blank detail lines are dropped. LastError becomes 'code: description' followed by one
        // line per remaining detail.
        var details = status.TryGetProperty("details", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x))
            : [];
        string description = status.GetProperty("description").GetString() ?? string.Empty;
        submission.Status = "Odrzucona";
        submission.LastError = string.Join("\n", new[] { $"{code}: {description}" }.Concat(details!));
        db.SaveKsefSubmission(submission);
        return new KsefSubmissionCheckResult("Odrzucona", $"KSeF odrzucił fakturę {invoiceNumber} ({description}).");
    }

    /// <summary>
    /// Shared by the cancel and connection-failure paths. With mogloDotrzec the record becomes 'Do
    /// sprawdzenia' and the after-upload message is returned; otherwise it becomes 'Błąd' and the
    /// before-upload message is returned.
    /// </summary>
    private string Przerwij(Database db, KsefSubmission submission, bool mogloDotrzec, string przedWyslaniem, string poWyslaniu)
    {
        submission.Status = mogloDotrzec ? "Do sprawdzenia" : "Błąd";
        submission.LastError = mogloDotrzec ? "Wynik wysyłki nieznany — wymaga sprawdzenia w KSeF." : "Wysyłka przerwana przed przekazaniem faktury.";
        db.SaveKsefSubmission(submission);
        return mogloDotrzec ? poWyslaniu : przedWyslaniem;
    }

    private async Task<List<FakturaKsef>> PobierzFakturyAsync(string subjectType, string kierunek, DateTime from, DateTime to, CancellationToken ct)
    {
        Report("🔐 Uwierzytelnianie w KSeF…");
        await AuthenticateAsync(ct);
        var result = new List<FakturaKsef>();
        bool hasMore = true;
        // Pages of 100 are requested by offset, starting at 0, until hasMore is not true; a
        // response without hasMore ends the loop after that page.
        for (int page = 0; hasMore; page++)
        {
            Report($"📥 Pobieranie listy faktur z KSeF (strona {page + 1})…");
            // The range covers whole days of the issue date, from 00:00:00 of from to 23:59:59 of
            // to, with no time zone offset.
            using var response = await SendAsync(HttpMethod.Post, $"invoices/query/metadata?pageOffset={page}&pageSize=100&sortOrder=Asc", new
            {
                subjectType,
                dateRange = new { dateType = "Issue", from = from.Date.ToString("yyyy-MM-dd'T'00:00:00"), to = to.Date.ToString("yyyy-MM-dd'T'23:59:59") }
            }, _accessToken, ct);
            var root = response.RootElement;
            hasMore = root.TryGetProperty("hasMore", out var more) && more.GetBoolean();
            foreach (var x in root.GetProperty("invoices").EnumerateArray())
            {
                // Missing fields become empty strings, zero amounts or default dates instead of
                // failing. invoicingDate is parsed with its offset and converted to local time,
                // while issueDate is parsed as given.
                result.Add(new FakturaKsef
                {
                    KsefNumber = Text(x, "ksefNumber"),
                    InvoiceNumber = Text(x, "invoiceNumber"),
                    IssueDate = DateTime.TryParse(Text(x, "issueDate"), out var issue) ? issue : default,
                    InvoicingDate = DateTimeOffset.TryParse(Text(x, "invoicingDate"), out var invoicing) ? invoicing.LocalDateTime : default,
                    SellerNip = x.TryGetProperty("seller", out var seller) ? Text(seller, "nip") : string.Empty,
                    SellerName = x.TryGetProperty("seller", out seller) ? Text(seller, "name") : string.Empty,
                    BuyerNip = x.TryGetProperty("buyer", out var buyer) && buyer.TryGetProperty("identifier", out var id) ? Text(id, "value") : string.Empty,
                    BuyerName = x.TryGetProperty("buyer", out buyer) ? Text(buyer, "name") : string.Empty,
                    NetAmount = x.TryGetProperty("netAmount", out var net) ? net.GetDecimal() : 0m,
                    VatAmount = x.TryGetProperty("vatAmount", out var vat) ? vat.GetDecimal() : 0m,
                    GrossAmount = x.TryGetProperty("grossAmount", out var gross) ? gross.GetDecimal() : 0m,
                    Currency = Text(x, "currency"),
                    InvoiceType = Text(x, "invoiceType"),
                    InvoiceHash = Text(x, "invoiceHash"),
                    DownloadDate = DateTime.Now,
                    Kierunek = kierunek
                });
            }
        }
        return result;
    }

    private async IAsyncEnumerable<string> PobierzSesjeAsync(DateTime? from, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The optional lower bound is sent as an ISO 8601 round-trip string. A local or
        // unspecified DateTime gets the machine's offset, and the value is URL-escaped because it
        // contains ':' and a sign.
        string path = "sessions?sessionType=Online&pageSize=100" +
            (from.HasValue ? "&dateCreatedFrom=" + Uri.EscapeDataString(new DateTimeOffset(from.Value).ToString("O")) : string.Empty);
        await foreach (var session in PobierzStronyAsync(path, "sessions", ct))
            yield return session.GetProperty("referenceNumber").GetString() ?? string.Empty;
    }

    private async IAsyncEnumerable<JsonElement> PobierzStronyAsync(string path, string listName, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Follows continuation tokens, sent back in the x-continuation-token header, until a
        // response has none or an empty one.
        string? continuation = null;
        do
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/{path}");
            if (continuation != null)
                request.Headers.Add("x-continuation-token", continuation);
            // Goes through SendRequestAsync directly because the continuation header must be set
            // on the request itself. Items are cloned because each page's document is disposed
            // when the loop moves on.
            using var page = await ReadJsonAsync(await SendRequestAsync(request, _accessToken, ct), ct);
            foreach (var item in page.RootElement.GetProperty(listName).EnumerateArray())
                yield return item.Clone();
            continuation = page.RootElement.TryGetProperty("continuationToken", out var next) ? next.GetString() : null;
        }
        while (!string.IsNullOrEmpty(continuation));
    }

    private async Task AuthenticateAsync(CancellationToken ct)
    {
        // Once a token is cached it is reused for the lifetime of the instance and never refreshed
        // here.
        if (_accessToken != null)
            return;

        // Settings are validated before any request, so a missing token or invalid NIP fails
        // without network traffic.
        string token = _settings.GetKsefTokenForSelectedEnvironment();
        string environment = CompanyManager.NormalizeEnvironment(_settings.KsefEnvironment);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException($"Brak tokenu KSeF dla środowiska {environment}. Wpisz token w ustawieniach.");
        if (!TryNormalizeKsefNip(_settings.EffectiveCompanyNip, out string nip, out string error))
            throw new InvalidOperationException(error);

        // The challenge and certificate requests are sent without a bearer.
        using var challenge = await SendAsync(HttpMethod.Post, "auth/challenge", null, null, ct);
        string challengeValue = challenge.RootElement.GetProperty("challenge").GetString() ?? string.Empty;
        long timestampMs = challenge.RootElement.GetProperty("timestampMs").GetInt64();

        using var rsa = await GetPublicKeyAsync("KsefTokenEncryption", ct);
        // The KSeF token and the challenge timestamp are joined as 'token|timestampMs' and
        // RSA-OAEP-SHA256 encrypted with the certificate published for token encryption.
        byte[] encryptedToken = rsa.Encrypt(Encoding.UTF8.GetBytes($"{token.Trim()}|{timestampMs}"), RSAEncryptionPadding.OaepSHA256);
        using var init = await SendAsync(HttpMethod.Post, "auth/ksef-token", new
        {
            challenge = challengeValue,
            contextIdentifier = new { type = "Nip", value = nip },
            encryptedToken = Convert.ToBase64String(encryptedToken)
        }, null, ct);
        string reference = init.RootElement.GetProperty("referenceNumber").GetString() ?? string.Empty;
        // This temporary authentication token is used only to poll the operation and to redeem it.
        string authToken = init.RootElement.GetProperty("authenticationToken").GetProperty("token").GetString() ?? string.Empty;

        // Code 200 finishes and 100 means pending. Any other code, or 100 still seen at i = 30,
        // throws with the description and details. That allows up to 31 status queries with 30
        // two-second delays.
        for (int i = 0; ; i++)
        {
            using var status = await SendAsync(HttpMethod.Get, $"auth/{reference}", null, authToken, ct);
            var state = status.RootElement.GetProperty("status");
            int code = state.GetProperty("code").GetInt32();
            if (code == 200)
                break;
            if (code != 100 || i >= MaxPolls)
            {
                var details = state.TryGetProperty("details", out var list) && list.ValueKind == JsonValueKind.Array
                    ? string.Join("\n", list.EnumerateArray().Select(x => x.GetString()))
                    : string.Empty;
                throw new InvalidOperationException($"KSeF odrzucił uwierzytelnienie ({code}): {state.GetProperty("description").GetString()}\n{details}".Trim());
            }
            await Task.Delay(PollInterval, ct);
        }

        // Redeeming turns the finished authentication into the access token used as bearer by all
        // later calls.
        using var redeem = await SendAsync(HttpMethod.Post, "auth/token/redeem", null, authToken, ct);
        _accessToken = redeem.RootElement.GetProperty("accessToken").GetProperty("token").GetString();
    }

    /// <summary>
    /// Downloads the certificate list on every call and takes the first entry whose usage array
    /// contains the requested usage; First throws if none does. The caller owns and disposes the
    /// returned key.
    /// </summary>
    private async Task<RSA> GetPublicKeyAsync(string usage, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, "security/public-key-certificates", null, null, ct);
        var entry = response.RootElement.EnumerateArray()
            .First(x => x.GetProperty("usage").EnumerateArray().Any(u => u.GetString() == usage));
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(entry.GetProperty("certificate").GetString() ?? string.Empty));
        return certificate.GetRSAPublicKey() ?? throw new InvalidOperationException("Certyfikat KSeF nie zawiera klucza RSA.");
    }

    /// <summary>
    /// ReadJsonAsync disposes the response, so callers own only the returned JsonDocument.
    /// </summary>
    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, string? bearer, CancellationToken ct)
        => await ReadJsonAsync(await SendRawAsync(method, path, body, bearer, ct), ct);

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, string? bearer, CancellationToken ct)
    {
        // Anonymous bodies are serialized with default System.Text.Json settings, so property
        // names go out exactly as written. The request is disposed after sending; the response is
        // returned open and the caller must dispose it.
        var request = new HttpRequestMessage(method, $"{_baseUrl}/{path}");
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using (request)
            return await SendRequestAsync(request, bearer, ct);
    }

    private async Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request, string? bearer, CancellationToken ct)
    {
        // A null bearer sends the request without an Authorization header.
        if (bearer != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            // Connection errors are rethrown as HttpRequestException with the base URL added,
            // keeping the original as inner exception.
            throw new HttpRequestException($"Nie udało się połączyć z KSeF ({_baseUrl}): {ex.Message}", ex);
        }
        if (response.IsSuccessStatusCode)
            return response;

        // For an error status the body is read to build a message. Each entry of
        // exception.exceptionDetailList becomes 'code: description details', or a top-level detail
        // string is used; a body that is not JSON leaves 'HTTP nnn'. Throwing KsefApiException
        // lets callers tell server refusals from network failures.
        using (response)
        {
            string text = await response.Content.ReadAsStringAsync(ct);
            string message = $"HTTP {(int)response.StatusCode}";
            try
            {
                using var json = JsonDocument.Parse(text);
                if (json.RootElement.TryGetProperty("exception", out var exception))
                    message = string.Join("\n", exception.GetProperty("exceptionDetailList").EnumerateArray().Select(x =>
                        $"{x.GetProperty("exceptionCode").GetInt32()}: {x.GetProperty("exceptionDescription").GetString()} " +
                        (x.TryGetProperty("details", out var d) && d.ValueKind == JsonValueKind.Array ? string.Join(" ", d.EnumerateArray().Select(v => v.GetString())) : "")));
                else if (json.RootElement.TryGetProperty("detail", out var detail))
                    message = detail.GetString() ?? message;
            }
            catch (JsonException)
            {
            }
            throw new KsefApiException($"KSeF odpowiedział błędem ({(int)response.StatusCode}): {message.Trim()}");
        }
    }

    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        using (response)
        {
            string text = await response.Content.ReadAsStringAsync(ct);
            // An empty body parses as '{}', so endpoints that return nothing still yield a
            // document.
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        }
    }

    /// <summary>
    /// Throws if status or code is missing; callers use it on invoice status objects.
    /// </summary>
    private static int StatusCode(JsonElement invoice) => invoice.GetProperty("status").GetProperty("code").GetInt32();

    /// <summary>
    /// Returns empty for a missing or non-string property, so JSON null also becomes empty.
    /// </summary>
    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    private void Report(string status) => StatusChanged?.Invoke(status);

    /// <summary>
    /// Private, so it marks KSeF error responses only inside this class; code outside sees it as a
    /// plain Exception.
    /// </summary>
    private sealed class KsefApiException(string message) : Exception(message);
}
