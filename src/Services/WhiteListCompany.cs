/*
 * Immutable, init-only record of one counterparty for an invoice form: identity fields, VAT status
 * and bank accounts, plus flags showing whether GUS and KRS data were applied and whether the GUS
 * lookup failed, and the KRS risk level with its details and check time. Strings default to empty
 * and the risk level to NotChecked.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace PrinoNex.Services
{
    /// <summary>
    /// Lekki kontrahent zwracany do formularza faktury.
    /// </summary>
    public sealed class WhiteListCompany
    {
        public string Name { get; init; } = string.Empty;
        public string Nip { get; init; } = string.Empty;
        public string Address { get; init; } = string.Empty;
        public string VatStatus { get; init; } = string.Empty;
        public IReadOnlyList<string> AccountNumbers { get; init; } = Array.Empty<string>();
        public bool GusDataApplied { get; init; }
        public bool GusLookupFailed { get; init; }
        public bool KrsDataApplied { get; init; }
        public bool KrsAddressApplied { get; init; }
        public string Krs { get; init; } = string.Empty;
        public string Regon { get; init; } = string.Empty;
        public string KrsRiskLevel { get; init; } = KrsRiskLevels.NotChecked;
        public string KrsRiskDetails { get; init; } = string.Empty;
        public DateTime? KrsRiskCheckedAt { get; init; }
    }
}
