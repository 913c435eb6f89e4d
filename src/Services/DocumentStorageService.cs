/*
 * Builds, and mostly creates, the folders and file paths used to save invoices, downloaded
 * documents, UPO receipts and sales-register reports. Every folder follows
 * root/company/environment/year/kind. BuildFolder assembles that path from the save path, the
 * company that CompanyManager reports as active, the KSeF environment setting and a year. The path
 * getters create their folder before returning, so callers can write to the result at once;
 * GetCompanyRoot and BuildFolder only compute a path. File names pass through SanitizeFileName,
 * and default dates are replaced by today.
 */
using System;
using System.IO;
using System.Linq;
using PrinoNex.Models;

namespace PrinoNex.Services
{
    /// <summary>
    /// BuildFolder maps each kind to a folder name. Any value outside the four named ones also
    /// lands in "UPO".
    /// </summary>
    public enum DocumentKind { Pdf, Xml, Upo, Reports }

    public static class DocumentStorageService
    {
        public static string GetFolder(AppSettings settings, DocumentKind kind, DateTime documentDate)
        {
            // Example: SavePath "D:\Docs", NIP "12-34", environment Production and a Pdf document
            // give D:\Docs\Firma_1234\Produkcja\<year>\PDF.
            var folder = BuildFolder(
                settings.SavePath,
                CompanyManager.ActiveCompany?.Id,
                CompanyManager.ActiveCompany?.Nip,
                settings.KsefEnvironment,
                documentDate.Year,
                kind);
            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // already exists.
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetEnvironmentRoot(AppSettings settings)
        {
            var root = GetRoot(settings.SavePath);
            // This stops at the environment level, so it has no year or kind segment.
            var company = GetCompanyFolderName(CompanyManager.ActiveCompany?.Id, CompanyManager.ActiveCompany?.Nip);
            var environment = GetEnvironmentFolderName(settings.KsefEnvironment);
            var path = Path.Combine(root, company, environment);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Unlike the getters above, this does not create the directory.
        /// </summary>
        public static string GetCompanyRoot(string rootPath, string companyId, string companyNip)
            => Path.Combine(GetRoot(rootPath), GetCompanyFolderName(companyId, companyNip));

        public static string GetInvoicePdfPath(AppSettings settings, Fakturki.Models.Faktura invoice)
        {
            // An empty number becomes "faktura". The prefix check ignores case, so "fv-1" stays
            // "fv-1.pdf", while "12/2" becomes "FV_12_2.pdf".
            var invoiceNumber = SanitizeFileName(invoice.Numer, "faktura");
            var fileName = invoiceNumber.StartsWith("FV_", StringComparison.OrdinalIgnoreCase)
                || invoiceNumber.StartsWith("FV-", StringComparison.OrdinalIgnoreCase)
                    ? invoiceNumber + ".pdf"
                    : "FV_" + invoiceNumber + ".pdf";
            // The year folder comes from the issue date; an unset date files the invoice under the
            // current year.
            return Path.Combine(GetFolder(settings, DocumentKind.Pdf, EffectiveDate(invoice.DataWystawienia)), fileName);
        }

        public static string GetInvoiceXmlPath(AppSettings settings, Fakturki.Models.Faktura invoice)
            => Path.Combine(
                GetFolder(settings, DocumentKind.Xml, EffectiveDate(invoice.DataWystawienia)),
                SanitizeFileName(invoice.Numer, "faktura") + ".xml");

        /// <summary>
        /// Both parts are sanitized on their own and then joined with an underscore. For example,
        /// "1/2" and an empty KSeF number give "1_2_ksef.xml".
        /// </summary>
        public static string GetDownloadedXmlPath(AppSettings settings, DateTime documentDate, string invoiceNumber, string ksefNumber)
            => Path.Combine(
                GetFolder(settings, DocumentKind.Xml, EffectiveDate(documentDate)),
                SanitizeFileName(invoiceNumber, "faktura") + "_" + SanitizeFileName(ksefNumber, "ksef") + ".xml");

        public static string GetDownloadedPdfPath(AppSettings settings, DateTime documentDate, string invoiceNumber, string ksefNumber)
            => Path.Combine(
                GetFolder(settings, DocumentKind.Pdf, EffectiveDate(documentDate)),
                SanitizeFileName(invoiceNumber, "faktura") + "_" + SanitizeFileName(ksefNumber, "ksef") + ".pdf");

        public static string GetUpoPath(AppSettings settings, DateTime documentDate, string invoiceNumber, string? ksefNumber = null)
        {
            // With a blank KSeF number the suffix is dropped, giving "<number>_UPO.xml".
            var suffix = string.IsNullOrWhiteSpace(ksefNumber)
                ? string.Empty
                : "_" + SanitizeFileName(ksefNumber, "ksef");
            return Path.Combine(
                GetFolder(settings, DocumentKind.Upo, EffectiveDate(documentDate)),
                SanitizeFileName(invoiceNumber, "faktura") + suffix + "_UPO.xml");
        }

        public static string GetUpoPathFromXmlPath(string xmlPath, string invoiceNumber)
        {
            var xmlFolder = Path.GetDirectoryName(xmlPath);
            var sanitized = SanitizeFileName(invoiceNumber, "faktura");
            // A receipt is placed in the sibling UPO folder of the same year folder only when the
            // XML sits in a folder named XML, compared without case. It then lands beside its
            // invoice without reading settings.
            if (!string.IsNullOrWhiteSpace(xmlFolder)
                && string.Equals(Path.GetFileName(xmlFolder), "XML", StringComparison.OrdinalIgnoreCase))
            {
                var yearFolder = Path.GetDirectoryName(xmlFolder);
                if (!string.IsNullOrWhiteSpace(yearFolder))
                {
                    var upoFolder = Path.Combine(yearFolder, "UPO");
                    Directory.CreateDirectory(upoFolder);
                    return Path.Combine(upoFolder, sanitized + "_UPO.xml");
                }
            }

            // In any other case, the path falls back to freshly loaded settings and today's year,
            // with no KSeF suffix.
            return GetUpoPath(AppSettings.Load(), DateTime.Today, invoiceNumber);
        }

        public static string GetReportsFolder(AppSettings settings, int year)
        {
            // A year of zero or less is replaced by the current year.
            var folder = BuildFolder(
                settings.SavePath,
                CompanyManager.ActiveCompany?.Id,
                CompanyManager.ActiveCompany?.Nip,
                settings.KsefEnvironment,
                year > 0 ? year : DateTime.Today.Year,
                DocumentKind.Reports);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// D2 pads the month, so month 3 becomes "_03".
        /// </summary>
        public static string GetSalesRegisterPdfPath(AppSettings settings, int year, int month)
            => Path.Combine(GetReportsFolder(settings, year), $"Rejestr_Sprzedazy_VAT_{year}_{month:D2}.pdf");

        public static string GetSalesRegisterCsvPath(AppSettings settings, int year, int month)
            => Path.Combine(GetReportsFolder(settings, year), $"Rejestr_Sprzedazy_VAT_{year}_{month:D2}.csv");

        public static string BuildFolder(string rootPath, string? companyId, string? companyNip, string environment, int year, DocumentKind kind)
        {
            var root = GetRoot(rootPath);
            var companyName = GetCompanyFolderName(companyId, companyNip);
            var environmentName = GetEnvironmentFolderName(environment);
            var kindName = kind switch
            {
                DocumentKind.Pdf => "PDF",
                DocumentKind.Xml => "XML",
                DocumentKind.Reports => "Raporty",
                _ => "UPO"
            };
            // The "0000" format pads the year, so year 7 becomes "0007".
            return Path.Combine(root, companyName, environmentName, year.ToString("0000"), kindName);
        }

        private static string GetRoot(string rootPath)
        {
            // GetFullPath resolves a relative save path against the process's current directory.
            if (!string.IsNullOrWhiteSpace(rootPath))
                return Path.GetFullPath(rootPath.Trim());

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FakturyPDF");
        }

        private static string GetCompanyFolderName(string? companyId, string? companyNip)
        {
            // Digits of the NIP take priority over the id. For example, "PL 12-34" gives
            // "Firma_1234".
            var digits = new string((companyNip ?? string.Empty).Where(char.IsDigit).ToArray());
            if (!string.IsNullOrWhiteSpace(digits))
                return "Firma_" + digits;

            // Without NIP digits, the name uses the id's letters and digits, cut to at most 12
            // characters. If none remain, it becomes "bez_nip".
            var safeId = new string((companyId ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrWhiteSpace(safeId))
                safeId = "bez_nip";
            return "Firma_" + safeId[..Math.Min(12, safeId.Length)];
        }

        /// <summary>
        /// Any normalized name other than Production or Demo falls back to "Test".
        /// </summary>
        private static string GetEnvironmentFolderName(string environment)
            => CompanyManager.NormalizeEnvironment(environment) switch
            {
                "Production" => "Produkcja",
                "Demo" => "Demo",
                _ => "Test"
            };

        private static string SanitizeFileName(string? value, string fallback)
        {
            var cleaned = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            // The invalid-character set depends on the platform, so slashes and backslashes are
            // replaced explicitly afterwards to keep the value a single file name.
            foreach (char invalid in Path.GetInvalidFileNameChars())
                cleaned = cleaned.Replace(invalid, '_');
            return cleaned.Replace('/', '_').Replace('\\', '_');
        }

        /// <summary>
        /// default(DateTime) is treated as an unset date.
        /// </summary>
        private static DateTime EffectiveDate(DateTime date)
            => date == default ? DateTime.Today : date;
    }
}
