/*
 * Defines the KRS risk levels as string constants rather than an enum. Each value equals its own
 * name through nameof, so Clear is the text "Clear" wherever it is stored or compared.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrinoNex.Services;

public static class KrsRiskLevels
{
    /// <summary>
    /// This is the default state, before any check has been made.
    /// </summary>
    public const string NotChecked = nameof(NotChecked);
    public const string OutsideKrs = nameof(OutsideKrs);
    public const string Clear = nameof(Clear);
    public const string Attention = nameof(Attention);
    public const string High = nameof(High);
}
