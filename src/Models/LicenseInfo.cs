/*
 * Holds a license record's identity, dates, online, lifetime and developer flags and its feature
 * list, and answers feature checks through HasFeature. System.Text.Json serializes every property
 * except the plain ActivationToken, so only the encrypted token survives a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrinoNex.Models;

public class LicenseInfo
{
    public string LicenseId { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string Nip { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTime IssuedAt { get; set; }
    public DateTime ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsOnlineLicense { get; set; }
    public List<string> Features { get; set; } = new();
    public bool IsLifetime { get; set; }
    public bool IsDeveloper { get; set; }
    /// <summary>
    /// A developer license passes every feature check. Otherwise the name must match an entry
    /// ignoring case: with Features ["Export"], "export" gives true, and an empty list gives false.
    /// </summary>
    public bool HasFeature(string feature) => IsDeveloper || Features.Any(value => string.Equals(value, feature, StringComparison.OrdinalIgnoreCase));
    public DateTime LastValidatedAt { get; set; }
    public bool IsActivated { get; set; }

    public string Signature { get; set; } = "";

    // Tajny token zachowujemy wyłącznie zaszyfrowany przez Windows DPAPI.
    // Właściwość jawna służy tylko do bieżącego procesu aktywacji.
    [System.Text.Json.Serialization.JsonIgnore]
    public string ActivationToken { get; set; } = "";
    /// <summary>
    /// This is the serialized form of the token; ActivationToken comes back empty after
    /// deserialization.
    /// </summary>
    public string EncryptedActivationToken { get; set; } = "";

    public string RegistryPayload { get; set; } = "";
    public string RegistrySignature { get; set; } = "";
}
