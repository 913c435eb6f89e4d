/*
 * Turns free-form address text into display lines and into a street/city pair. FormatForDisplay
 * keeps multi-line input line by line; a single line is split in two where a token of two digits,
 * a hyphen and three digits begins. SplitForKsef reuses that output, so both methods split the
 * same way.
 */
using System.Text.RegularExpressions;

namespace PrinoNex.Services;

public static class AddressFormatter
{
    /// <summary>
    /// Street is matched lazily, so the split falls at the first comma or whitespace followed by
    /// the digit token, e.g. "Długa 5, 00-950 Warszawa" gives "Długa 5" and "00-950 Warszawa".
    /// </summary>
    private static readonly Regex PostalLinePattern = new(
        @"^(?<street>.+?)(?:,\s*|\s+)(?<city>\d{2}-\d{3}(?:\s+.+)?)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static string FormatForDisplay(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return string.Empty;

        var lines = address.Replace("\r\n", "\n").Replace('\r', '\n').Trim()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeLine)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

        // Input that already has several lines is returned as those lines, with no regex split.
        if (lines.Length > 1)
            return string.Join(Environment.NewLine, lines);

        var line = lines.Length == 0 ? string.Empty : lines[0];
        var match = PostalLinePattern.Match(line);
        if (!match.Success)
            return line;

        var street = NormalizeLine(match.Groups["street"].Value);
        var city = NormalizeLine(match.Groups["city"].Value);
        return string.Join(Environment.NewLine, new[] { street, city }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    public static (string Street, string City) SplitForKsef(string? address)
    {
        var lines = FormatForDisplay(address)
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeLine)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

        if (lines.Length == 0)
            return (string.Empty, string.Empty);

        // Extra lines are folded into the second value, e.g. lines "A", "B", "C" give ("A", "B,
        // C").
        return (lines[0], lines.Length > 1 ? string.Join(", ", lines.Skip(1)) : string.Empty);
    }

    /// <summary>
    /// Trims, drops trailing commas, then collapses runs of spaces or tabs into one space.
    /// </summary>
    private static string NormalizeLine(string value) =>
        Regex.Replace(value.Trim().TrimEnd(','), @"[ \t]+", " ");
}
