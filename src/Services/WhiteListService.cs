/*
 * Looks up a counterparty by NIP in public registers and merges the answers, building a new
 * WhiteListCompany at each step. A single lookup asks GusBirService for name, address and REGON,
 * then the white-list API for VAT status, KRS number and accounts, then KrsService for a risk
 * assessment; the batch lookup skips GUS. White-list and KRS results sit in a static dictionary
 * shared by both lookups.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace PrinoNex.Services;

public sealed class WhiteListService
{
    // Proste cache dzienny – drugi klik na ten sam NIP nie trafia ponownie w limit.
    private static readonly ConcurrentDictionary<string, WhiteListCompany> DailyCache = new();
    /// <summary>
    /// Shared by all calls; FAKTURKI_WHITELIST_URL overrides the base address, and requests give up
    /// after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("FAKTURKI_WHITELIST_URL") ?? "https://wl-api.mf.gov.pl/"),
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// GUS and white-list failures do not throw; the caller gets whatever was assembled before the
    /// failure. Throws for the Test environment, a null nip, or a NIP that isn't 10 digits after
    /// stripping.
    /// </summary>
    public async Task<WhiteListCompany> FindByNipAsync(string nip, string ksefEnvironment, bool enrichFromKrs = true)
    {
        if (string.Equals(ksefEnvironment, "Test", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pobieranie danych z Białej listy jest wyłączone w środowisku KSeF Test.");

        // "123-456-32-18" becomes "1234563218".
        var normalizedNip = new string(nip.Where(char.IsDigit).ToArray());
        if (normalizedNip.Length != 10)
            throw new ArgumentException("NIP musi zawierać dokładnie 10 cyfr.");

        var mfCacheKey = $"{DateTime.Today:yyyy-MM-dd}:{normalizedNip}:mf";
        var company = new WhiteListCompany { Nip = normalizedNip };

        try
        {
            // GUS runs first so its data is the base the white-list answer merges into; a null
            // answer or an exception only sets GusLookupFailed.
            var gus = await new GusBirService().FindByNipAsync(normalizedNip);
            company = gus is null ? MarkGusLookupFailed(company) : ApplyGusData(company, gus);
        }
        catch
        {
            company = MarkGusLookupFailed(company);
        }

        try
        {
            WhiteListCompany mfCompany;
            // A cached answer for today skips the HTTP call.
            if (DailyCache.TryGetValue(mfCacheKey, out var cachedCompany))
            {
                mfCompany = cachedCompany;
            }
            else
            {
                var url = $"api/search/nip/{normalizedNip}?date={DateTime.Today:yyyy-MM-dd}";
                using var response = await Http.GetAsync(url);
                var json = await response.Content.ReadAsStringAsync();
                // A failed status or a missing subject returns the GUS-only company without
                // caching it, so the next call retries.
                if (!response.IsSuccessStatusCode)
                    return company;

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var subject = JsonSerializer.Deserialize<WhiteListResponse>(json, options)?.Result?.Subject;
                if (subject is null)
                    return company;

                mfCompany = CreateMfCompany(subject, normalizedNip);
                DailyCache[mfCacheKey] = mfCompany;
            }

            // Name, address and REGON stay from the GUS step; VAT status, KRS, risk fields and
            // accounts come from the white-list record.
            company = ApplyMfVerification(company, mfCompany);
        }
        catch
        {
            return company;
        }

        if (!enrichFromKrs || string.IsNullOrWhiteSpace(company.Krs))
            return company;

        return await EnrichFromKrsAsync(company, normalizedNip);
    }

    /// <summary>
    /// Returns mfCompany unchanged when KrsService throws or reports another NIP; a blank NIP in
    /// its answer counts as a match. Only successful enrichments are cached, under a key separate
    /// from the white-list one.
    /// </summary>
    private static async Task<WhiteListCompany> EnrichFromKrsAsync(WhiteListCompany mfCompany, string normalizedNip)
    {
        var krsCacheKey = $"{DateTime.Today:yyyy-MM-dd}:{normalizedNip}:krs";
        if (DailyCache.TryGetValue(krsCacheKey, out var cachedKrsCompany))
            return ApplyMfVerification(mfCompany, cachedKrsCompany);

        try
        {
            var krsCompany = await new KrsService().FindByKrsAsync(mfCompany.Krs);

            // Digits only, so a formatted NIP still compares equal.
            var krsNip = new string(krsCompany.Nip.Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(krsNip) || krsNip == normalizedNip)
            {
                var enriched = new WhiteListCompany
                {
                    Name = mfCompany.Name,
                    Nip = mfCompany.Nip,
                    Address = mfCompany.Address,
                    VatStatus = mfCompany.VatStatus,
                    Krs = mfCompany.Krs,
                    KrsDataApplied = true,
                    Regon = mfCompany.Regon,
                    GusDataApplied = mfCompany.GusDataApplied,
                    GusLookupFailed = mfCompany.GusLookupFailed,
                    KrsAddressApplied = false,
                    KrsRiskLevel = krsCompany.RiskLevel,
                    KrsRiskDetails = krsCompany.RiskDetails,
                    KrsRiskCheckedAt = DateTime.Now,
                    AccountNumbers = mfCompany.AccountNumbers
                };

                DailyCache[krsCacheKey] = enriched;
                return enriched;
            }
        }
        catch
        {
        }

        return mfCompany;
    }

    /// <summary>
    /// Duplicates and malformed NIPs are dropped silently; the result holds only NIPs the
    /// white-list answered for, keyed by their 10-digit form. Unlike FindByNipAsync, an HTTP error
    /// here throws.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, WhiteListCompany>> FindManyByNipsAsync(
        IEnumerable<string> nips,
        string ksefEnvironment)
    {
        if (string.Equals(ksefEnvironment, "Test", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Pobieranie danych z Białej listy jest wyłączone w środowisku KSeF Test.");

        var normalized = nips
            .Select(x => new string((x ?? string.Empty).Where(char.IsDigit).ToArray()))
            .Where(x => x.Length == 10)
            .Distinct()
            .ToArray();

        if (normalized.Length == 0)
            return new Dictionary<string, WhiteListCompany>();
        // Checked after deduplication, so 40 inputs reducing to 30 distinct NIPs pass.
        if (normalized.Length > 30)
            throw new ArgumentException("Jedno zapytanie grupowe może zawierać maksymalnie 30 numerów NIP.");

        var result = new Dictionary<string, WhiteListCompany>();
        var missing = new List<string>();
        foreach (var nip in normalized)
        {
            var key = $"{DateTime.Today:yyyy-MM-dd}:{nip}:mf";
            if (DailyCache.TryGetValue(key, out var cached))
                result[nip] = cached;
            else
                missing.Add(nip);
        }

        // All uncached NIPs share one request, e.g.
        // "api/search/nips/1111111111,2222222222?date=...".
        if (missing.Count > 0)
        {
            var url = $"api/search/nips/{string.Join(',', missing)}?date={DateTime.Today:yyyy-MM-dd}";
            using var response = await Http.GetAsync(url);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(TryReadError(json) ?? $"API Ministerstwa Finansów zwróciło błąd HTTP {(int)response.StatusCode}.");

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var payload = JsonSerializer.Deserialize<WhiteListBatchResponse>(json, options);
            var entries = payload?.Result?.Entries ?? Array.Empty<WhiteListEntry>();
            foreach (var item in entries)
            {
                var identifier = new string((item.Identifier ?? string.Empty).Where(char.IsDigit).ToArray());
                // The subject whose digit-only NIP equals the entry's identifier is preferred;
                // otherwise the first subject is used.
                var subject = item.Subjects?.FirstOrDefault(x => new string((x.Nip ?? string.Empty).Where(char.IsDigit).ToArray()) == identifier)
                              ?? item.Subjects?.FirstOrDefault();
                if (identifier.Length != 10 || subject is null)
                    continue;
                var company = CreateMfCompany(subject, identifier);
                result[identifier] = company;
                DailyCache[$"{DateTime.Today:yyyy-MM-dd}:{identifier}:mf"] = company;
            }
        }

        // Loops over a copy of the keys so writing enriched values back does not disturb
        // enumeration.
        foreach (var nip in result.Keys.ToArray())
        {
            var company = result[nip];
            if (!string.IsNullOrWhiteSpace(company.Krs))
                result[nip] = await EnrichFromKrsAsync(company, nip);
        }

        return result;
    }

    /// <summary>
    /// With no KRS the risk is settled as OutsideKrs and stamped now; otherwise it stays NotChecked
    /// without a timestamp until EnrichFromKrsAsync runs.
    /// </summary>
    private static WhiteListCompany CreateMfCompany(WhiteListSubject subject, string normalizedNip)
    {
        var krs = new string((subject.Krs ?? string.Empty).Where(char.IsDigit).ToArray());
        return new WhiteListCompany
        {
            Name = subject.Name ?? string.Empty,
            Nip = subject.Nip ?? normalizedNip,
            Address = AddressFormatter.FormatForDisplay(SelectBestAddress(subject.ResidenceAddress, subject.WorkingAddress)),
            VatStatus = subject.StatusVat ?? string.Empty,
            Krs = krs,
            KrsRiskLevel = string.IsNullOrWhiteSpace(krs) ? KrsRiskLevels.OutsideKrs : KrsRiskLevels.NotChecked,
            KrsRiskCheckedAt = string.IsNullOrWhiteSpace(krs) ? DateTime.Now : null,
            AccountNumbers = subject.AccountNumbers ?? Array.Empty<string>()
        };
    }

    /// <summary>
    /// GUS name and address win when non-blank; REGON always comes from GUS.
    /// </summary>
    private static WhiteListCompany ApplyGusData(WhiteListCompany company, GusCompany gus) => new()
    {
        Name = string.IsNullOrWhiteSpace(gus.Name) ? company.Name : gus.Name,
        Nip = company.Nip,
        Regon = gus.Regon,
        Address = string.IsNullOrWhiteSpace(gus.Address) ? company.Address : gus.Address,
        VatStatus = company.VatStatus,
        Krs = company.Krs,
        GusDataApplied = true,
        GusLookupFailed = false,
        KrsRiskLevel = company.KrsRiskLevel,
        KrsRiskDetails = company.KrsRiskDetails,
        KrsRiskCheckedAt = company.KrsRiskCheckedAt,
        AccountNumbers = company.AccountNumbers
    };

    private static WhiteListCompany ApplyMfVerification(WhiteListCompany company, WhiteListCompany mf) => new()
    {
        Name = company.Name,
        Nip = company.Nip,
        Address = company.Address,
        Regon = company.Regon,
        GusDataApplied = company.GusDataApplied,
        GusLookupFailed = company.GusLookupFailed,
        VatStatus = mf.VatStatus,
        Krs = mf.Krs,
        KrsDataApplied = mf.KrsDataApplied,
        KrsRiskLevel = mf.KrsRiskLevel,
        KrsRiskDetails = mf.KrsRiskDetails,
        KrsRiskCheckedAt = mf.KrsRiskCheckedAt,
        AccountNumbers = mf.AccountNumbers
    };

    /// <summary>
    /// Copies every field and flips only the two GUS flags.
    /// </summary>
    private static WhiteListCompany MarkGusLookupFailed(WhiteListCompany company) => new()
    {
        Name = company.Name,
        Nip = company.Nip,
        Address = company.Address,
        Regon = company.Regon,
        VatStatus = company.VatStatus,
        Krs = company.Krs,
        GusDataApplied = false,
        GusLookupFailed = true,
        KrsDataApplied = company.KrsDataApplied,
        KrsAddressApplied = company.KrsAddressApplied,
        KrsRiskLevel = company.KrsRiskLevel,
        KrsRiskDetails = company.KrsRiskDetails,
        KrsRiskCheckedAt = company.KrsRiskCheckedAt,
        AccountNumbers = company.AccountNumbers
    };

    /// <summary>
    /// Ties go to the residence address; the working address wins only with a strictly higher
    /// score.
    /// </summary>
    private static string SelectBestAddress(string residenceAddress, string workingAddress)
    {
        var residence = (residenceAddress ?? string.Empty).Trim();
        var working = (workingAddress ?? string.Empty).Trim();

        return AddressScore(working) > AddressScore(residence) ? working : residence;
    }

    /// <summary>
    /// 1 for non-blank text, +10 if not incomplete, +5 if a digit precedes the postal code, +2 if
    /// an NN-NNN postal code exists. "ul. Długa 5, 00-001 Warszawa" scores 1+10+5+2 = 18; "-,
    /// 00-001 Warszawa" scores 1+2 = 3.
    /// </summary>
    private static int AddressScore(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return 0;

        var score = 1;
        if (!IsIncompleteAddress(address))
            score += 10;

        // With no postal code the split returns the whole string, so any digit anywhere counts.
        var prefix = Regex.Split(address, @"\b\d{2}-\d{3}\b")[0];
        if (Regex.IsMatch(prefix, @"\d"))
            score += 5;

        if (Regex.IsMatch(address, @"\b\d{2}-\d{3}\b"))
            score += 2;

        return score;
    }

    /// <summary>
    /// A lone dash bounded by start or whitespace on the left and whitespace, a comma or end on the
    /// right, as in "Warszawa -, 00-001", marks the address incomplete; the dash inside a postal
    /// code does not.
    /// </summary>
    public static bool IsIncompleteAddress(string address) =>
        !string.IsNullOrWhiteSpace(address) && Regex.IsMatch(address, @"(?:^|\s)-(?:\s|,|$)");

    /// <summary>
    /// Malformed JSON, a missing "message" or a non-string value all yield null.
    /// </summary>
    private static string? TryReadError(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("message", out var message)
                ? message.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Single-NIP response shape: result.subject.
    /// </summary>
    private sealed class WhiteListResponse
    {
        [JsonPropertyName("result")]
        public WhiteListResult? Result { get; set; }
    }

    private sealed class WhiteListResult
    {
        [JsonPropertyName("subject")]
        public WhiteListSubject? Subject { get; set; }
    }

    private sealed class WhiteListSubject
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("nip")]
        public string? Nip { get; set; }

        [JsonPropertyName("statusVat")]
        public string? StatusVat { get; set; }

        [JsonPropertyName("krs")]
        public string? Krs { get; set; }

        [JsonPropertyName("residenceAddress")]
        public string? ResidenceAddress { get; set; }

        [JsonPropertyName("workingAddress")]
        public string? WorkingAddress { get; set; }

        [JsonPropertyName("accountNumbers")]
        public string[]? AccountNumbers { get; set; }
    }

    /// <summary>
    /// Batch response shape: result.entries, each pairing an identifier with its subjects.
    /// </summary>
    private sealed class WhiteListBatchResponse
    {
        [JsonPropertyName("result")]
        public WhiteListBatchResult? Result { get; set; }
    }

    private sealed class WhiteListBatchResult
    {
        [JsonPropertyName("entries")]
        public WhiteListEntry[]? Entries { get; set; }
    }

    private sealed class WhiteListEntry
    {
        [JsonPropertyName("identifier")]
        public string? Identifier { get; set; }

        [JsonPropertyName("subjects")]
        public WhiteListSubject[]? Subjects { get; set; }
    }
}
