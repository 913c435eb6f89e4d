// Local stand-in for the KSeF API 2.0 (Krajowy System e-Faktur, Ministry of Finance: api[-test|-demo].ksef.mf.gov.pl/v2),
// served under /ksef/v2. It does the API's work for the calls PrinoNex makes: its own RSA key and self-signed certificate
// (published for token and symmetric-key encryption), challenge, KSeF-token authentication (tokens per NIP from
// Data/ksef-tokens.json), online sessions with AES-256-CBC invoices, FA(3) checks, KSeF numbers, invoice status,
// UPO v4-3, session lists, the metadata query and the invoice XML. State lives in memory.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

public static class KsefStub
{
    private const string Fa3Namespace = "http://crd.gov.pl/wzor/2025/06/25/13775/";
    private static readonly XNamespace Upo = "http://upo.schematy.mf.gov.pl/KSeF/v4-3";

    private sealed class Auth
    {
        public string Reference = "", Nip = "", AuthToken = "", Description = "";
        public int Code;
        public string[] Details = [];
        public bool Redeemed;
        public DateTimeOffset Started;
    }

    private sealed class Session
    {
        public string Reference = "", Nip = "";
        public byte[] Key = [], Iv = [];
        public bool Closed;
        public DateTimeOffset Created, Updated;
        public List<Invoice> Invoices = new();
    }

    private sealed class Invoice
    {
        public string Reference = "", SessionReference = "", InvoiceNumber = "", KsefNumber = "", Hash = "", Description = "";
        public string SellerNip = "", SellerName = "", BuyerNip = "", BuyerName = "", Currency = "PLN", InvoiceType = "", IssueDate = "";
        public int Ordinal, Code, Size;
        public string[] Details = [];
        public Dictionary<string, string>? Extensions;
        public decimal Net, Vat, Gross;
        public DateTimeOffset Acquired;
        public byte[] Xml = [];
    }

    public static void MapKsef(this WebApplication app, string dataDir)
    {
        var tokensPath = Path.Combine(dataDir, "ksef-tokens.json");
        // A new RSA key and self-signed certificate are made at every start, unlike KSeF's
        // published certificates. A client that caches the certificate across a restart encrypts
        // for a key that no longer exists, and decryption fails with 21405.
        var rsa = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=KSeF lokalny serwer, O=PrinoNex stub", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        var gate = new object();
        var challenges = new Dictionary<string, long>();
        var auths = new Dictionary<string, Auth>();
        var accessTokens = new Dictionary<string, string>();
        var sessions = new Dictionary<string, Session>();
        var accepted = new Dictionary<string, Invoice>();
        var api = app.MapGroup("/ksef/v2");

        string? Bearer(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ") ? value[7..].Trim() : null;
        string? ContextNip(HttpRequest request) { lock (gate) return Bearer(request) is { } t && accessTokens.TryGetValue(t, out var nip) ? nip : null; }

        api.MapPost("/auth/challenge", () =>
        {
            var now = DateTimeOffset.UtcNow;
            var challenge = Reference("CR");
            lock (gate) challenges[challenge] = now.ToUnixTimeMilliseconds();
            return Results.Json(new { challenge, timestamp = now.ToString("O"), timestampMs = now.ToUnixTimeMilliseconds(), clientIp = "127.0.0.1" });
        });

        api.MapGet("/security/public-key-certificates", () =>
        {
            var der = Convert.ToBase64String(certificate.RawData);
            return Results.Json(new[] { "KsefTokenEncryption", "SymmetricKeyEncryption" }.Select(usage => new
            {
                certificate = der,
                validFrom = certificate.NotBefore.ToUniversalTime().ToString("O"),
                validTo = certificate.NotAfter.ToUniversalTime().ToString("O"),
                usage = new[] { usage }
            }));
        });

        api.MapPost("/auth/ksef-token", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var challenge = (string?)body?["challenge"] ?? "";
            var nip = (string?)body?["contextIdentifier"]?["value"] ?? "";
            long issuedMs;
            lock (gate)
            {
                if (!challenges.Remove(challenge, out issuedMs))
                    return Error(400, 21405, "Błąd walidacji danych wejściowych.", "Nieznane lub już użyte wyzwanie (challenge).");
            }
            string plain;
            try { plain = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String((string?)body?["encryptedToken"] ?? ""), RSAEncryptionPadding.OaepSHA256)); }
            catch (Exception) { return Error(400, 21405, "Błąd walidacji danych wejściowych.", "Nie można odszyfrować tokenu (RSA-OAEP SHA-256)."); }
            var separator = plain.LastIndexOf('|');
            var token = separator < 0 ? plain : plain[..separator];
            var tokenValid = separator > 0 && plain[(separator + 1)..] == issuedMs.ToString()
                && ReadTokens(tokensPath).TryGetValue(nip, out var known) && known.Contains(token);
            // The outcome is decided at once, inside this request, so GET /auth/{reference} never
            // shows an in-progress status as KSeF does. A wrong token or timestamp still gives 202
            // here and only shows up later as code 450.
            var auth = new Auth
            {
                Reference = Reference("AU"), Nip = nip, AuthToken = RandomToken(), Started = DateTimeOffset.UtcNow,
                Code = tokenValid ? 200 : 450,
                Description = tokenValid ? "Uwierzytelnianie zakończone sukcesem" : "Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego tokenu",
                Details = tokenValid ? [] : [$"Token KSeF nie jest aktywny dla kontekstu Nip {nip} albo jego znacznik czasu nie odpowiada wyzwaniu."]
            };
            lock (gate) auths[auth.Reference] = auth;
            return Results.Json(new { referenceNumber = auth.Reference, authenticationToken = new { token = auth.AuthToken, validUntil = DateTimeOffset.UtcNow.AddMinutes(15).ToString("O") } }, statusCode: 202);
        });

        api.MapGet("/auth/{reference}", (string reference, HttpRequest request) =>
        {
            lock (gate)
            {
                if (!auths.TryGetValue(reference, out var auth) || auth.AuthToken != Bearer(request))
                    return Results.Unauthorized();
                return Results.Json(new { startDate = auth.Started.ToString("O"), authenticationMethod = "Token", status = new { code = auth.Code, description = auth.Description, details = auth.Details } });
            }
        });

        api.MapPost("/auth/token/redeem", (HttpRequest request) =>
        {
            lock (gate)
            {
                var auth = auths.Values.FirstOrDefault(x => x.AuthToken == Bearer(request));
                if (auth is null)
                    return Results.Unauthorized();
                if (auth.Code != 200 || auth.Redeemed)
                    return Error(400, 21301, "Brak autoryzacji.", auth.Redeemed ? "Tokeny zostały już pobrane." : auth.Description);
                auth.Redeemed = true;
                var access = RandomToken();
                // Access tokens here never expire: validUntil is reported but never checked, and
                // only a restart clears them. The refresh token is not stored anywhere, so it
                // cannot be exchanged later as it can in KSeF.
                accessTokens[access] = auth.Nip;
                var validUntil = DateTimeOffset.UtcNow.AddMinutes(15).ToString("O");
                return Results.Json(new { accessToken = new { token = access, validUntil }, refreshToken = new { token = RandomToken(), validUntil = DateTimeOffset.UtcNow.AddDays(7).ToString("O") } });
            }
        });

        api.MapPost("/sessions/online", async (HttpRequest request) =>
        {
            if (ContextNip(request) is not { } nip)
                return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body);
            // Only systemCode is checked here. The schemaVersion and value of formCode are not
            // checked.
            if ((string?)body?["formCode"]?["systemCode"] != "FA (3)")
                return Error(400, 21405, "Błąd walidacji danych wejściowych.", "Obsługiwany jest tylko formularz FA (3).");
            var session = new Session { Reference = Reference("SO"), Nip = nip, Created = DateTimeOffset.UtcNow, Updated = DateTimeOffset.UtcNow };
            try
            {
                session.Key = rsa.Decrypt(Convert.FromBase64String((string?)body?["encryption"]?["encryptedSymmetricKey"] ?? ""), RSAEncryptionPadding.OaepSHA256);
                session.Iv = Convert.FromBase64String((string?)body?["encryption"]?["initializationVector"] ?? "");
            }
            catch (Exception) { return Error(400, 21405, "Błąd walidacji danych wejściowych.", "Nie można odszyfrować klucza symetrycznego."); }
            if (session.Key.Length != 32 || session.Iv.Length != 16)
                return Error(400, 21405, "Błąd walidacji danych wejściowych.", "Klucz AES musi mieć 256 bitów, a wektor IV 128 bitów.");
            lock (gate) sessions[session.Reference] = session;
            // validUntil is reported but not enforced, so a session here stays open until it is
            // closed or the stub restarts.
            return Results.Json(new { referenceNumber = session.Reference, validUntil = session.Created.AddHours(12).ToString("O") }, statusCode: 201);
        });

        api.MapPost("/sessions/online/{reference}/invoices", async (string reference, HttpRequest request) =>
        {
            var nip = ContextNip(request);
            Session? session;
            lock (gate) sessions.TryGetValue(reference, out session);
            if (nip is null || session is null || session.Nip != nip)
                return nip is null ? Results.Unauthorized() : Error(404, 21405, "Nie znaleziono sesji.", reference);
            if (session.Closed)
                return Error(400, 21180, "Status sesji nie pozwala na wykonanie operacji.", "Sesja jest zamknięta.");
            var body = await JsonNode.ParseAsync(request.Body);
            byte[] encrypted;
            try { encrypted = Convert.FromBase64String((string?)body?["encryptedInvoiceContent"] ?? ""); }
            catch (FormatException) { return Error(400, 21405, "Błąd walidacji danych wejściowych.", "encryptedInvoiceContent nie jest w Base64."); }
            if ((string?)body?["encryptedInvoiceHash"] != Convert.ToBase64String(SHA256.HashData(encrypted)) || (int?)body?["encryptedInvoiceSize"] != encrypted.Length)
                return Error(400, 21405, "Błąd walidacji danych wejściowych.", "Skrót lub rozmiar zaszyfrowanej faktury nie zgadza się z treścią.");

            var invoice = new Invoice { Reference = Reference("EE"), SessionReference = reference, Acquired = DateTimeOffset.UtcNow,
                Hash = (string?)body?["invoiceHash"] ?? "", Size = (int?)body?["invoiceSize"] ?? 0 };
            lock (gate)
            {
                invoice.Ordinal = session.Invoices.Count + 1;
                session.Invoices.Add(invoice);
                session.Updated = invoice.Acquired;
                // The invoice is decrypted and checked while this request is still being handled,
                // so its status is already final when the reference comes back. KSeF instead
                // reports a pending status first.
                Process(invoice, session, encrypted);
            }
            return Results.Json(new { referenceNumber = invoice.Reference }, statusCode: 202);
        });

        void Process(Invoice invoice, Session session, byte[] encrypted)
        {
            byte[] xml;
            try
            {
                using var aes = Aes.Create();
                aes.Key = session.Key;
                xml = aes.DecryptCbc(encrypted, session.Iv, PaddingMode.PKCS7);
            }
            catch (CryptographicException)
            {
                Fail(invoice, 435, "Błąd odszyfrowania pliku", "Nie można odszyfrować faktury kluczem sesji.");
                return;
            }
            if (Convert.ToBase64String(SHA256.HashData(xml)) != invoice.Hash || xml.Length != invoice.Size)
            {
                Fail(invoice, 430, "Błąd weryfikacji pliku faktury", "Skrót SHA-256 lub rozmiar faktury nie zgadza się z przesłanym plikiem.");
                return;
            }
            XElement root;
            try { root = XDocument.Parse(Encoding.UTF8.GetString(xml)).Root!; }
            catch (Exception ex)
            {
                Fail(invoice, 450, "Błąd weryfikacji semantyki dokumentu faktury", "Plik nie jest poprawnym XML: " + ex.Message);
                return;
            }
            string Value(XContainer? node, params string[] path)
            {
                foreach (var name in path)
                    node = node?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
                return (node as XElement)?.Value.Trim() ?? "";
            }
            decimal Sum(string prefix) => root.Elements().Where(x => x.Name.LocalName == "Fa").Elements()
                .Where(x => x.Name.LocalName.StartsWith(prefix)).Sum(x => decimal.TryParse(x.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m);
            var formCode = root.Elements().FirstOrDefault(x => x.Name.LocalName == "Naglowek")?.Elements().FirstOrDefault(x => x.Name.LocalName == "KodFormularza");
            // There is no XSD validation here, unlike KSeF. Only the root element, kodSystemowy,
            // P_2, a date that parses in P_1 and the seller NIP are checked, so a file that breaks
            // the FA(3) schema in other ways is still accepted.
            if (root.Name != XName.Get("Faktura", Fa3Namespace) || (string?)formCode?.Attribute("kodSystemowy") != "FA (3)")
            {
                Fail(invoice, 450, "Błąd weryfikacji semantyki dokumentu faktury", $"Dokument nie jest fakturą FA (3) w przestrzeni nazw {Fa3Namespace}.");
                return;
            }
            invoice.InvoiceNumber = Value(root, "Fa", "P_2");
            invoice.IssueDate = Value(root, "Fa", "P_1");
            invoice.SellerNip = Value(root, "Podmiot1", "DaneIdentyfikacyjne", "NIP");
            invoice.SellerName = Value(root, "Podmiot1", "DaneIdentyfikacyjne", "Nazwa");
            invoice.BuyerNip = Value(root, "Podmiot2", "DaneIdentyfikacyjne", "NIP");
            invoice.BuyerName = Value(root, "Podmiot2", "DaneIdentyfikacyjne", "Nazwa");
            invoice.Currency = Value(root, "Fa", "KodWaluty") is { Length: > 0 } currency ? currency : "PLN";
            invoice.InvoiceType = Value(root, "Fa", "RodzajFaktury") switch { "KOR" => "Kor", "ZAL" => "Zal", "ROZ" => "Roz", _ => "Vat" };
            invoice.Net = Sum("P_13_");
            invoice.Vat = Sum("P_14_");
            invoice.Gross = Sum("P_15");
            if (invoice.InvoiceNumber.Length == 0 || !DateOnly.TryParse(invoice.IssueDate, out _))
            {
                Fail(invoice, 450, "Błąd weryfikacji semantyki dokumentu faktury", "Brak numeru faktury (P_2) lub poprawnej daty wystawienia (P_1).");
                return;
            }
            if (invoice.SellerNip != session.Nip)
            {
                Fail(invoice, 410, "Nieprawidłowy zakres uprawnień", $"NIP sprzedawcy {invoice.SellerNip} nie odpowiada kontekstowi sesji {session.Nip}.");
                return;
            }
            var original = accepted.Values.FirstOrDefault(x => x.SellerNip == invoice.SellerNip && x.InvoiceNumber == invoice.InvoiceNumber);
            if (original is not null)
            {
                Fail(invoice, 440, "Duplikat faktury", $"Faktura o numerze {invoice.InvoiceNumber} została już prawidłowo przesłana do systemu w sesji {original.SessionReference}.");
                invoice.Extensions = new() { ["originalSessionReferenceNumber"] = original.SessionReference, ["originalKsefNumber"] = original.KsefNumber };
                return;
            }
            invoice.Xml = xml;
            invoice.Code = 200;
            invoice.Description = "Sukces";
            invoice.KsefNumber = KsefNumber(invoice.SellerNip, invoice.Acquired);
            accepted[invoice.KsefNumber] = invoice;
        }

        object InvoiceJson(Invoice x, HttpRequest request) => new
        {
            ordinalNumber = x.Ordinal, referenceNumber = x.Reference, invoiceNumber = x.InvoiceNumber,
            ksefNumber = x.Code == 200 ? x.KsefNumber : null, invoiceHash = x.Hash,
            acquisitionDate = x.Acquired.ToString("O"), invoicingDate = x.Acquired.ToString("O"), permanentStorageDate = x.Code == 200 ? x.Acquired.ToString("O") : null,
            upoDownloadUrl = x.Code == 200 ? $"{request.Scheme}://{request.Host}/ksef/v2/sessions/{x.SessionReference}/invoices/{x.Reference}/upo" : null,
            status = new { code = x.Code, description = x.Description, details = x.Details, extensions = x.Extensions }
        };

        api.MapGet("/sessions/{reference}/invoices/{invoiceReference}", (string reference, string invoiceReference, HttpRequest request) =>
        {
            lock (gate)
            {
                if (ContextNip(request) is not { } nip)
                    return Results.Unauthorized();
                var invoice = sessions.TryGetValue(reference, out var s) && s.Nip == nip ? s.Invoices.FirstOrDefault(x => x.Reference == invoiceReference) : null;
                return invoice is null ? Error(404, 21405, "Nie znaleziono faktury.", invoiceReference) : Results.Json(InvoiceJson(invoice, request));
            }
        });

        api.MapGet("/sessions/{reference}/invoices", (string reference, HttpRequest request, int? pageSize) =>
        {
            lock (gate)
            {
                if (ContextNip(request) is not { } nip)
                    return Results.Unauthorized();
                if (!sessions.TryGetValue(reference, out var s) || s.Nip != nip)
                    return Error(404, 21405, "Nie znaleziono sesji.", reference);
                var (page, next) = Page(s.Invoices, request, pageSize);
                return Results.Json(new { continuationToken = next, invoices = page.Select(x => InvoiceJson(x, request)) });
            }
        });

        api.MapGet("/sessions", (HttpRequest request, string? sessionType, DateTimeOffset? dateCreatedFrom, DateTimeOffset? dateCreatedTo, int? pageSize) =>
        {
            lock (gate)
            {
                if (ContextNip(request) is not { } nip)
                    return Results.Unauthorized();
                // Only Online sessions exist here, so any other sessionType, including Batch,
                // which KSeF lists, is rejected with 400.
                if (sessionType != "Online")
                    return Error(400, 21405, "Błąd walidacji danych wejściowych.", "sessionType: obsługiwany jest typ Online.");
                var list = sessions.Values.Where(x => x.Nip == nip && (dateCreatedFrom is null || x.Created >= dateCreatedFrom) && (dateCreatedTo is null || x.Created <= dateCreatedTo))
                    .OrderByDescending(x => x.Created).ToList();
                var (page, next) = Page(list, request, pageSize);
                return Results.Json(new
                {
                    continuationToken = next,
                    sessions = page.Select(x => new
                    {
                        referenceNumber = x.Reference, dateCreated = x.Created.ToString("O"), dateUpdated = x.Updated.ToString("O"), validUntil = x.Created.AddHours(12).ToString("O"),
                        status = x.Closed ? new { code = 200, description = "Sesja interaktywna przetworzona pomyślnie" } : new { code = 100, description = "Sesja interaktywna otwarta" },
                        totalInvoiceCount = x.Invoices.Count, successfulInvoiceCount = x.Invoices.Count(i => i.Code == 200), failedInvoiceCount = x.Invoices.Count(i => i.Code != 200)
                    })
                });
            }
        });

        api.MapPost("/sessions/online/{reference}/close", (string reference, HttpRequest request) =>
        {
            lock (gate)
            {
                if (ContextNip(request) is not { } nip)
                    return Results.Unauthorized();
                if (!sessions.TryGetValue(reference, out var s) || s.Nip != nip)
                    return Error(404, 21405, "Nie znaleziono sesji.", reference);
                // Closing only sets the flag here; UPO needs no close, as it is served for each
                // accepted invoice as soon as it is accepted. The session list then shows code 200
                // at once, with no processing stage in between.
                s.Closed = true;
                s.Updated = DateTimeOffset.UtcNow;
                return Results.NoContent();
            }
        });

        IResult UpoFor(string reference, HttpRequest request, Func<Invoice, bool> match)
        {
            lock (gate)
            {
                if (ContextNip(request) is not { } nip)
                    return Results.Unauthorized();
                var invoice = sessions.TryGetValue(reference, out var s) && s.Nip == nip ? s.Invoices.FirstOrDefault(x => x.Code == 200 && match(x)) : null;
                if (invoice is null)
                    return Error(404, 21178, "Nie znaleziono UPO dla podanych kryteriów.", reference);
                // This UPO carries no signature, unlike KSeF's signed UPO.
                // SkrotDokumentuUwierzytelniajacego is a SHA-256 of the session reference, not of
                // any authentication document.
                var document = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(Upo + "Potwierdzenie",
                    new XElement(Upo + "NazwaPodmiotuPrzyjmujacego", "Ministerstwo Finansów - lokalny serwer KSeF (stub)"),
                    new XElement(Upo + "NumerReferencyjnySesji", s!.Reference),
                    new XElement(Upo + "Uwierzytelnienie",
                        new XElement(Upo + "IdKontekstu", new XElement(Upo + "Nip", s.Nip)),
                        new XElement(Upo + "SkrotDokumentuUwierzytelniajacego", Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(s.Reference))))),
                    new XElement(Upo + "NazwaStrukturyLogicznej", "Schemat_FA(3)_v1-0E.xsd"),
                    new XElement(Upo + "KodFormularza", "FA (3)"),
                    new XElement(Upo + "Dokument",
                        new XElement(Upo + "NipSprzedawcy", invoice.SellerNip),
                        new XElement(Upo + "NumerKSeFDokumentu", invoice.KsefNumber),
                        new XElement(Upo + "NumerFaktury", invoice.InvoiceNumber),
                        new XElement(Upo + "DataWystawieniaFaktury", invoice.IssueDate),
                        new XElement(Upo + "DataPrzeslaniaDokumentu", invoice.Acquired.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz")),
                        new XElement(Upo + "DataNadaniaNumeruKSeF", invoice.Acquired.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz")),
                        new XElement(Upo + "SkrotDokumentu", invoice.Hash),
                        new XElement(Upo + "TrybWysylki", "Online"))));
                return Results.Text(document.Declaration + "\n" + document.Root, "application/xml", Encoding.UTF8);
            }
        }

        api.MapGet("/sessions/{reference}/invoices/{invoiceReference}/upo", (string reference, string invoiceReference, HttpRequest request) =>
            UpoFor(reference, request, x => x.Reference == invoiceReference));
        api.MapGet("/sessions/{reference}/invoices/ksef/{ksefNumber}/upo", (string reference, string ksefNumber, HttpRequest request) =>
            UpoFor(reference, request, x => x.KsefNumber == ksefNumber));

        api.MapPost("/invoices/query/metadata", async (HttpRequest request, int? pageOffset, int? pageSize, string? sortOrder) =>
        {
            if (ContextNip(request) is not { } nip)
                return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body);
            var subject = (string?)body?["subjectType"];
            var range = body?["dateRange"];
            // Only Subject1 and Subject2 are accepted here, and every filter in the body other
            // than subjectType and dateRange is ignored. A dateRange.to that is missing or does
            // not parse means no upper bound.
            if (subject is not ("Subject1" or "Subject2") || !DateTime.TryParse((string?)range?["from"], out var from))
                return Error(400, 21405, "Błąd walidacji danych wejściowych.", "Wymagane subjectType (Subject1|Subject2) i dateRange.from.");
            var to = DateTime.TryParse((string?)range?["to"], out var parsedTo) ? parsedTo : DateTime.MaxValue;
            var byIssue = (string?)range?["dateType"] == "Issue";
            DateTime DateOf(Invoice x) => byIssue ? DateTime.Parse(x.IssueDate) : x.Acquired.LocalDateTime;
            int size = Math.Clamp(pageSize ?? 10, 10, 250), offset = Math.Max(pageOffset ?? 0, 0);
            lock (gate)
            {
                var found = accepted.Values.Where(x => (subject == "Subject1" ? x.SellerNip : x.BuyerNip) == nip && DateOf(x) >= from && DateOf(x) <= to);
                var ordered = (sortOrder == "Desc" ? found.OrderByDescending(DateOf) : found.OrderBy(DateOf)).ToList();
                // isTruncated is always false here, and permanentStorageHwmDate is simply the
                // current time. For example, with 25 matches and size 10, offset 1 returns items
                // 11 to 20 and hasMore is true, because 25 > 20.
                return Results.Json(new
                {
                    hasMore = ordered.Count > (offset + 1) * size,
                    isTruncated = false,
                    permanentStorageHwmDate = DateTimeOffset.UtcNow.ToString("O"),
                    invoices = ordered.Skip(offset * size).Take(size).Select(x => new
                    {
                        ksefNumber = x.KsefNumber, invoiceNumber = x.InvoiceNumber, issueDate = x.IssueDate,
                        invoicingDate = x.Acquired.ToString("O"), acquisitionDate = x.Acquired.ToString("O"), permanentStorageDate = x.Acquired.ToString("O"),
                        seller = new { nip = x.SellerNip, name = x.SellerName },
                        buyer = new { identifier = new { type = "Nip", value = x.BuyerNip }, name = x.BuyerName },
                        netAmount = x.Net, grossAmount = x.Gross, vatAmount = x.Vat, currency = x.Currency,
                        invoicingMode = "Online", invoiceType = x.InvoiceType,
                        formCode = new { systemCode = "FA (3)", schemaVersion = "1-0E", value = "FA" },
                        isSelfInvoicing = false, hasAttachment = false, invoiceHash = x.Hash
                    })
                });
            }
        });

        api.MapGet("/invoices/ksef/{ksefNumber}", (string ksefNumber, HttpRequest request) =>
        {
            lock (gate)
            {
                if (ContextNip(request) is not { } nip)
                    return Results.Unauthorized();
                return accepted.TryGetValue(ksefNumber, out var x) && (x.SellerNip == nip || x.BuyerNip == nip)
                    ? Results.Bytes(x.Xml, "application/xml")
                    : Error(404, 21164, "Faktura o podanym identyfikatorze nie istnieje.", ksefNumber);
            }
        });
    }

    private static void Fail(Invoice invoice, int code, string description, string detail)
    {
        invoice.Code = code;
        invoice.Description = description;
        invoice.Details = [detail];
    }

    private static (List<T> Page, string? Next) Page<T>(List<T> items, HttpRequest request, int? pageSize)
    {
        int size = Math.Clamp(pageSize ?? 10, 10, 1000);
        int start = int.TryParse(request.Headers["x-continuation-token"], out var token) ? token : 0;
        return (items.Skip(start).Take(size).ToList(), start + size < items.Count ? (start + size).ToString() : null);
    }

    private static Dictionary<string, string[]> ReadTokens(string path) =>
        JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(path)) ?? new();

    private static IResult Error(int status, int code, string description, string detail) => Results.Json(new
    {
        exception = new
        {
            exceptionDetailList = new[] { new { exceptionCode = code, exceptionDescription = description, details = new[] { detail } } },
            referenceNumber = (string?)null, serviceCode = Hex(16), timestamp = DateTimeOffset.UtcNow.ToString("O")
        }
    }, statusCode: status);

    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

    private static string RandomToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static string Reference(string type) => $"{DateTime.UtcNow:yyyyMMdd}-{type}-{Hex(5)}-{Hex(5)}-{Hex(1)}";

    /// <summary>NIP-YYYYMMDD-12 hex-CRC-8 (polynomial 0x07, initial 0x00) over the first 32 characters.</summary>
    private static string KsefNumber(string nip, DateTimeOffset date)
    {
        var head = $"{nip}-{date:yyyyMMdd}-{Hex(6)}";
        byte crc = 0;
        foreach (var b in Encoding.ASCII.GetBytes(head))
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
        }
        return $"{head}-{crc:X2}";
    }
}
