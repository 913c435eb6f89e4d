using System;
using System.Text.RegularExpressions;

namespace Fakturki_Nowe
{
    /// <summary>
    /// Redaguje dane wrażliwe przed wysłaniem promptu do zewnętrznego providera AI.
    /// Ma charakter best-effort: zmniejsza przypadkowe ryzyko przesyłania tokenów, API key, NIP ani XML faktury.
    /// </summary>
    public static partial class AiSecretRedactor
    {
        [GeneratedRegex("(?i)(\\bNIP\\s*[:=]?\\s*)\\d{10}\\b")]
        private static partial Regex NipNumberRegex();

        /// <summary>
        /// The replacement keeps the keyword and drops the value. A quoted value is removed
        /// together with its quotes.
        /// </summary>
        [GeneratedRegex("(?i)(authorization\\s*:\\s*bearer|bearer|token|secret|api[_-]?key|password|hasło)\"?\\s*[:=]?\\s*(?:\"[^\"]*\"|[^\\s,;]+)")]
        private static partial Regex SecretTokenRegex();

        [GeneratedRegex(@"(?<![A-Za-z0-9_-])eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}(?![A-Za-z0-9_-])")]
        private static partial Regex JwtTokenRegex();

        /// <summary>
        /// Any run of 48 or more characters from this alphabet is replaced, long hex strings
        /// included.
        /// </summary>
        [GeneratedRegex(@"(?<![A-Za-z0-9_+/=-])[A-Za-z0-9_+/=-]{48,}(?![A-Za-z0-9_+/=-])")]
        private static partial Regex Base64BlobRegex();

        [GeneratedRegex("(?is)<(?:Faktura|JPK|Invoice|Podmiot1|Podmiot2)\\b.*?</(?:Faktura|JPK|Invoice|Podmiot1|Podmiot2)>")]
        private static partial Regex InvoiceXmlRegex();

        /// <summary>
        /// Null returns an empty string. The XML pattern runs last, so it matches markup whose
        /// contents earlier steps may already have altered.
        /// </summary>
        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;

            var result = text;

            // NIP.
            result = NipNumberRegex().Replace(result, "$1[nip-redacted]");

            // Token nagłówka Authorization oraz inne pola sekretne.
            result = SecretTokenRegex().Replace(result, "$1: [redacted]");

            // JWT.
            result = JwtTokenRegex().Replace(result, "[jwt-redacted]");

            // Długie tokeny base64/base64url.
            result = Base64BlobRegex().Replace(result, "[long-token-redacted]");

            // XML faktury.
            result = InvoiceXmlRegex().Replace(result, "[xml-redacted]");

            return result;
        }
    }
}
