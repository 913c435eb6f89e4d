/*
 * Produces invoice PDFs and two text helpers. GenerujPdf runs under a process-wide lock: it first
 * turns an old free-text deposit description into structured deposit rows on the invoice itself,
 * then picks the target path and hands off to MigraDocInvoiceWriter, returning whatever the writer
 * returns. GenerujPdfMigraDoc only forwards to it. The static helpers build the payment QR text
 * and the public KSeF verification link, and neither touches the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Globalization;
using System.Text.Json.Serialization;
using Fakturki.Models;

namespace PrinoNex.Services
{
    /// <summary>
    /// Generuje faktury PDF za pomocą MigraDoc, opcjonalnie z wizualizacją KSeF.
    /// </summary>
    public sealed class PdfGenerator
    {
        /// <summary>
        /// Static, so it is shared by all instances: only one PDF in the process is generated at a
        /// time.
        /// </summary>
        private static readonly object PdfGenerationLock = new object();

        public string GenerujPdf(Fakturki.Models.Faktura faktura, string? docelowaSciezka = null, bool wizualizacjaKsef = false, string? ksefInvoiceHash = null, string? ksefEnvironment = null)
        {
            lock (PdfGenerationLock)
            {
                // Must run before the writer so that the writer sees structured deposit rows. It
                // changes the caller's invoice object.
                MigrateLegacyDeposits(faktura);
                // A null or blank target falls back to the storage service path, and the settings
                // are loaded again on each call.
                var outputPath = string.IsNullOrWhiteSpace(docelowaSciezka)
                    ? DocumentStorageService.GetInvoicePdfPath(PrinoNex.Models.AppSettings.Load(), faktura)
                    : docelowaSciezka;
                return MigraDocInvoiceWriter.Write(faktura, outputPath, wizualizacjaKsef, ksefInvoiceHash, ksefEnvironment);
            }
        }

        /// <summary>Jawnie wybiera generator PDF MigraDoc, opcjonalnie z wizualizacją KSeF.</summary>
        public string GenerujPdfMigraDoc(Fakturki.Models.Faktura faktura, string docelowaSciezka, bool wizualizacjaKsef = false, string? ksefInvoiceHash = null, string? ksefEnvironment = null)
        {
            return GenerujPdf(faktura, docelowaSciezka, wizualizacjaKsef, ksefInvoiceHash, ksefEnvironment);
        }

        private static void MigrateLegacyDeposits(Fakturki.Models.Faktura faktura)
        {
            // Migrates only when there are no structured rows yet and old text exists, so rows
            // that are already present are never overwritten.
            if ((faktura.PozycjeKaucji?.Count ?? 0) > 0 || string.IsNullOrWhiteSpace(faktura.OpisOpakowan))
                return;
            try
            {
                // A JSON null literal deserialises to null and becomes an empty list.
                faktura.PozycjeKaucji = JsonSerializer.Deserialize<List<PozycjaKaucji>>(faktura.OpisOpakowan) ?? new List<PozycjaKaucji>();
            }
            catch
            {
                // Old databases could contain arbitrary text. Preserve the printable invoice
                // and ignore non-structured package descriptions.
                faktura.PozycjeKaucji = new List<PozycjaKaucji>();
            }
        }

        /// <summary>Buduje tekst kodu płatności ZBP.</summary>
        /// <remarks>Metoda usuwa odstępy i myślniki, więc konto zapisane w ustawieniach może
        /// mieć format czytelny dla człowieka.</remarks>
        public static string ZbudujTekstKoduPlatnosciZbp(string konto, decimal kwota, string nazwa, string tytul)
        {
            var account = (konto ?? "").Replace(" ", "").Replace("-", "");
            // Example: "12 3456-7890..." becomes digits only. Anything shorter than 26 characters
            // after that, or a zero or negative amount, yields an empty string.
            if (account.Length < 26 || kwota <= 0) return string.Empty;
            // Converts the amount to grosze, rounding halves away from zero: 123.455 becomes
            // 12345.5 and then 12346. It is formatted with at least six digits as "012346", and
            // larger amounts keep all their digits.
            var amount = Math.Max(0m, decimal.Round(kwota * 100m, 0, MidpointRounding.AwayFromZero));
            var amountText = amount.ToString("000000", CultureInfo.InvariantCulture);
            return $"||{account}|{amountText}|{CleanQrField(nazwa, 70)}|{CleanQrField(tytul, 140)}|||";
        }

        /// <summary>Buduje adres wizualizacji publicznej z numeru NIP i zakodowanego skrótu XML.</summary>
        public static string ZbudujLinkWeryfikacyjnyKsef(Fakturki.Models.Faktura faktura, string invoiceHash, string environment)
        {
            // A null environment matches no case and falls to the test host. Matching ignores case
            // and surrounding spaces, so only "production" and "demo" select other hosts.
            var host = environment?.Trim().ToLowerInvariant() switch
            {
                "production" => "https://qr.ksef.mf.gov.pl",
                "demo" => "https://qr-demo.ksef.mf.gov.pl",
                _ => "https://qr-test.ksef.mf.gov.pl"
            };
            // Keeps digits only, so "123-456-78-90" becomes "1234567890".
            var nip = new string((faktura.Sprzedawca?.NIP ?? string.Empty).Where(char.IsDigit).ToArray());
            // Turns standard Base64 into the URL-safe form: the '=' padding is dropped, '+'
            // becomes '-' and '/' becomes '_'.
            var encodedHash = invoiceHash.Trim().TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return $"{host}/invoice/{nip}/{faktura.DataWystawienia:dd-MM-yyyy}/{encodedHash}";
        }

        private static string CleanQrField(string value, int maximumLength)
        {
            // Pipes and line breaks would split the '|'-separated QR fields, so they become
            // spaces. A null value becomes empty, and text is cut to the limit and then trimmed
            // again.
            var clean = (value ?? "").Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
            return clean.Length <= maximumLength ? clean : clean.Substring(0, maximumLength).Trim();
        }
    }
}
