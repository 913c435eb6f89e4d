/*
 * Small models for company selection: CompanyProfile names a company, and ArchivedCompanyInfo
 * describes an archived company folder.
 */
using System;

namespace PrinoNex.Models;

public sealed class CompanyProfile
{
    /// <summary>
    /// New profiles get a random GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Nip { get; set; } = string.Empty;

    public override string ToString() =>
        string.IsNullOrWhiteSpace(Nip) ? Name : $"{Name} (NIP: {Nip})";
}

public sealed class ArchivedCompanyInfo
{
    public string FolderName { get; init; } = string.Empty;
    public string CompanyName { get; init; } = "Nieznana firma";
    public string Nip { get; init; } = string.Empty;
    public DateTime ArchivedAt { get; init; }

    /// <summary>
    /// The archive time uses the current culture's short date and time format.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Nip)
            ? $"{CompanyName} — {ArchivedAt:g}"
            : $"{CompanyName} (NIP: {Nip}) — {ArchivedAt:g}";
}
