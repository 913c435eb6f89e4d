using System.Globalization;

namespace PrinoNex.Models;

/// <summary>Kultura, w której program pokazuje kwoty i daty (polska).</summary>
public static class DisplayCulture
{
    public static CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("pl-PL");
    public static string IetfLanguageTag => Culture.IetfLanguageTag;
}
