/*
 * Holds the company data and risk alerts for a KRS entry as init-only records. A company with no
 * alerts defaults to the Clear level, and RiskDetails formats each alert as one bulleted line.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace PrinoNex.Services;

public sealed class KrsCompany
{
    public string Krs { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Nip { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public bool HasCompleteAddress { get; init; }
    public string RiskLevel { get; init; } = KrsRiskLevels.Clear;
    public IReadOnlyList<KrsRiskAlert> RiskAlerts { get; init; } = [];
    /// <summary>
    /// Each line takes the form "• Title — Explanation (Section)", joined with the platform
    /// newline; no alerts gives an empty string.
    /// </summary>
    public string RiskDetails => string.Join(Environment.NewLine, RiskAlerts.Select(x => $"• {x.Title} — {x.Explanation} ({x.Section})"));
}

public sealed class KrsRiskAlert
{
    public string Section { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
    public string Level { get; init; } = KrsRiskLevels.Attention;
}
