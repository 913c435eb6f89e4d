/*
 * Sends invoice PDFs by email and checks mail settings, either over SMTP with MailKit or through
 * GoogleOAuthService when the settings use Google OAuth. Each public send or test call first runs
 * ValidateConfiguration through ThrowIfInvalid and only then touches the network. The SMTP path
 * gets a connected, authenticated client from CreateConnectedClientAsync, which retries once
 * without certificate revocation checking when the revocation status can't be obtained. The caller
 * owns that client and disposes it. Static helpers parse and validate recipient lists, fill
 * message templates and map provider names to preset server settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrinoNex.Models;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace PrinoNex.Services
{
    public sealed class EmailService
    {
        public sealed record ProviderPreset(string Provider, string Host, int Port, string Security, string Hint);
        public sealed record ConnectionTestResult(bool RevocationCheckSkipped);

        /// <summary>
        /// Input is trimmed and lower-cased before matching, so " Gmail " selects the Gmail preset.
        /// Null or any unrecognised name falls through to the WP preset, never to Custom.
        /// </summary>
        public static ProviderPreset GetProviderPreset(string? provider)
            => provider?.Trim().ToLowerInvariant() switch
            {
                "gmail" => new ProviderPreset("Gmail", "smtp.gmail.com", 465, "SslOnConnect", "Najwygodniej połącz konto przyciskiem Google. Hasło aplikacji poniżej pozostaje opcją awaryjną."),
                "o2.pl" or "o2" => new ProviderPreset("O2", "poczta.o2.pl", 465, "SslOnConnect", "Bez logowania dwustopniowego wpisz zwykłe hasło do O2. Jeśli logowanie dwustopniowe jest włączone, wpisz hasło do programu pocztowego."),
                "interia" or "interia.pl" => new ProviderPreset("Interia", "poczta.interia.pl", 465, "SslOnConnect", "Wpisz zwykłe hasło do poczty Interia. Przed testem włącz na koncie opcję „Korzystam z programu pocztowego”."),
                "custom" or "własny smtp" or "wlasny smtp" => new ProviderPreset("Custom", string.Empty, 587, "StartTls", "Wpisz parametry SMTP otrzymane od operatora poczty lub administratora domeny."),
                _ => new ProviderPreset("WP", "smtp.wp.pl", 465, "SslOnConnect", "Bez logowania dwustopniowego wpisz zwykłe hasło do WP. Jeśli logowanie dwustopniowe jest włączone, wpisz hasło do programu pocztowego.")
            };

        /// <summary>
        /// Returns every problem found rather than stopping at the first one; an empty list means
        /// the settings are usable.
        /// </summary>
        public static IReadOnlyList<string> ValidateConfiguration(AppSettings settings)
        {
            var errors = new List<string>();
            if (!IsValidInternetAddress(settings.EmailFromAddress))
                errors.Add("Podaj prawidłowy adres e-mail nadawcy.");
            // With Google OAuth only the sender address is checked, because host, port, login,
            // password and security are not used on that path.
            if (settings.UsesGoogleOAuth)
                return errors;
            if (string.IsNullOrWhiteSpace(settings.EmailSmtpHost))
                errors.Add("Podaj adres serwera SMTP.");
            if (settings.EmailSmtpPort is < 1 or > 65535)
                errors.Add("Port SMTP musi mieścić się w zakresie od 1 do 65535.");
            if (string.IsNullOrWhiteSpace(settings.EmailLogin))
                errors.Add("Podaj login do skrzynki pocztowej.");
            if (string.IsNullOrWhiteSpace(settings.EmailPassword))
                errors.Add("Podaj hasło lub hasło aplikacji do skrzynki pocztowej.");
            if (NormalizeSecurity(settings.EmailSecurity) is null)
                errors.Add("Wybierz prawidłowy sposób szyfrowania połączenia.");
            return errors;
        }

        /// <summary>
        /// The returned flag tells the caller whether the successful connection was made with
        /// revocation checking turned off. The OAuth path always reports false.
        /// </summary>
        public async Task<ConnectionTestResult> TestConnectionAsync(AppSettings settings, CancellationToken cancellationToken = default)
        {
            ThrowIfInvalid(settings);
            if (settings.UsesGoogleOAuth)
            {
                await new GoogleOAuthService().TestConnectionAsync(settings.GoogleRefreshToken, cancellationToken);
                return new ConnectionTestResult(false);
            }
            var (client, revocationSkipped) = await CreateConnectedClientAsync(settings, cancellationToken);
            using (client)
            {
                // Passing true sends QUIT before closing, so the server sees a clean logout.
                await client.DisconnectAsync(true, cancellationToken);
                return new ConnectionTestResult(revocationSkipped);
            }
        }

        public async Task SendInvoiceAsync(
            AppSettings settings,
            string recipients,
            string subject,
            string body,
            string pdfPath,
            CancellationToken cancellationToken = default)
        {
            // Settings, subject and the PDF's existence are checked before any message is built or
            // any connection is opened.
            ThrowIfInvalid(settings);
            if (string.IsNullOrWhiteSpace(subject))
                throw new ArgumentException("Temat wiadomości nie może być pusty.", nameof(subject));
            if (!File.Exists(pdfPath))
                throw new FileNotFoundException("Nie znaleziono pliku PDF faktury.", pdfPath);

            var message = new MimeMessage();
            // When no sender name is set, the display name is the raw, untrimmed sender address.
            message.From.Add(new MailboxAddress(
                string.IsNullOrWhiteSpace(settings.EmailSenderName) ? settings.EmailFromAddress : settings.EmailSenderName.Trim(),
                settings.EmailFromAddress.Trim()));
            // MailboxAddress.Parse throws on an entry it can't parse. TryValidateRecipients
            // applies the stricter checks when it is run first.
            foreach (var recipient in ParseRecipients(recipients))
                message.To.Add(MailboxAddress.Parse(recipient));
            // Reached when the list is empty or holds only separators, for example ";, ;".
            if (message.To.Count == 0)
                throw new ArgumentException("Podaj co najmniej jeden prawidłowy adres odbiorcy.", nameof(recipients));

            message.Subject = subject.Trim();
            // A null body becomes an empty text part, so the message still carries the PDF
            // attachment.
            var builder = new BodyBuilder { TextBody = body ?? string.Empty };
            builder.Attachments.Add(pdfPath);
            message.Body = builder.ToMessageBody();

            if (settings.UsesGoogleOAuth)
            {
                await new GoogleOAuthService().SendMessageAsync(settings.GoogleRefreshToken, message, cancellationToken);
                return;
            }

            // The revocation flag is discarded here; only TestConnectionAsync reports it.
            var (client, _) = await CreateConnectedClientAsync(settings, cancellationToken);
            using (client)
            {
                await client.SendAsync(message, cancellationToken);
                await client.DisconnectAsync(true, cancellationToken);
            }
        }

        /// <summary>
        /// Placeholders match case-insensitively, so "{numer}" is replaced too. The amount uses the
        /// override when given, for example 1234.5m gives "1234.50". The decimal separator follows
        /// the current culture. A null template yields an empty string.
        /// </summary>
        public static string RenderTemplate(string template, Fakturki.Models.Faktura invoice, AppSettings settings, decimal? amountOverride = null)
            => (template ?? string.Empty)
                .Replace("{NUMER}", invoice.Numer ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("{FIRMA}", settings.EffectiveCompanyName, StringComparison.OrdinalIgnoreCase)
                .Replace("{NABYWCA}", invoice.Nabywca?.Nazwa ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("{KWOTA}", (amountOverride ?? invoice.RazemDoZaplaty).ToString("0.00"), StringComparison.OrdinalIgnoreCase)
                .Replace("{TERMIN}", invoice.TerminPlatnosci.ToString("dd.MM.yyyy"), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Stops at the first invalid address and names it in the error, so later bad addresses are
        /// not reported.
        /// </summary>
        public static bool TryValidateRecipients(string recipients, out string error)
        {
            error = string.Empty;
            var parsed = ParseRecipients(recipients).ToList();
            if (parsed.Count == 0)
            {
                error = "Podaj adres e-mail odbiorcy.";
                return false;
            }
            foreach (var recipient in parsed)
            {
                if (!IsValidInternetAddress(recipient))
                {
                    error = $"Adres „{recipient}” jest nieprawidłowy.";
                    return false;
                }
            }
            return true;
        }

        private static IEnumerable<string> ParseRecipients(string recipients)
            => (recipients ?? string.Empty).Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>
        /// Stricter than MailboxAddress.TryParse alone. The address must contain exactly one '@', a
        /// non-empty local part and a domain with an inner dot. So "user@localhost" and "user@.pl"
        /// are rejected.
        /// </summary>
        private static bool IsValidInternetAddress(string? address)
            => MailboxAddress.TryParse(address?.Trim(), out var mailbox)
                && mailbox.Address.Split('@') is [var local, var domain]
                && local.Length > 0
                && domain.Contains('.', StringComparison.Ordinal)
                && !domain.StartsWith('.')
                && !domain.EndsWith('.');

        /// <summary>
        /// Walks the whole InnerException chain and compares lower-cased message text with known
        /// revocation-failure phrases. Detection depends on that wording.
        /// </summary>
        public static bool IsRevocationAvailabilityError(Exception exception)
        {
            for (Exception? current = exception; current is not null; current = current.InnerException)
            {
                var message = current.Message.ToLowerInvariant();
                if (message.Contains("revocation function was unable to check revocation")
                    || message.Contains("revocation status unknown")
                    || message.Contains("revocation server was offline")
                    || message.Contains("unable to check revocation for the certificate"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Timeout is in milliseconds, so each SMTP operation may wait up to 30 seconds.
        /// </summary>
        private static SmtpClient CreateClient(bool checkCertificateRevocation)
            => new()
            {
                Timeout = 30_000,
                CheckCertificateRevocation = checkCertificateRevocation
            };

        /// <summary>
        /// The first attempt checks revocation. Only an SslHandshakeException recognised by
        /// IsRevocationAvailabilityError leads to a second attempt on a fresh client with the check
        /// off. Any other failure disposes the client and rethrows. A failure of the second attempt
        /// is rethrown as well.
        /// </summary>
        private static async Task<(SmtpClient Client, bool RevocationSkipped)> CreateConnectedClientAsync(
            AppSettings settings,
            CancellationToken cancellationToken)
        {
            var client = CreateClient(checkCertificateRevocation: true);
            var revocationFallback = false;
            try
            {
                await ConnectAndAuthenticateAsync(client, settings, cancellationToken);
                return (client, revocationFallback);
            }
            catch (SslHandshakeException exception) when (IsRevocationAvailabilityError(exception))
            {
                // Serwer odpowiedział, ale nie dało się sprawdzić odwołania certyfikatu;
                // ponawiamy połączenie bez tego sprawdzenia.
                revocationFallback = true;
            }
            catch
            {
                client.Dispose();
                throw;
            }

            // Reached only after the revocation fallback was chosen, because the other paths have
            // already returned or thrown. The failed client is discarded and not reused.
            client.Dispose();
            var fallbackClient = CreateClient(checkCertificateRevocation: false);
            try
            {
                await ConnectAndAuthenticateAsync(fallbackClient, settings, cancellationToken);
                return (fallbackClient, revocationFallback);
            }
            catch
            {
                fallbackClient.Dispose();
                throw;
            }
        }

        private static async Task ConnectAndAuthenticateAsync(SmtpClient client, AppSettings settings, CancellationToken cancellationToken)
        {
            // Throws when the security setting is not recognised, so an unrecognised value never
            // reaches ConnectAsync.
            var security = NormalizeSecurity(settings.EmailSecurity)
                ?? throw new InvalidOperationException("Nieprawidłowe ustawienie szyfrowania SMTP.");
            await client.ConnectAsync(settings.EmailSmtpHost.Trim(), settings.EmailSmtpPort, security, cancellationToken);
            // The login is trimmed but the password is passed as entered, since spaces may belong
            // to it.
            await client.AuthenticateAsync(settings.EmailLogin.Trim(), settings.EmailPassword, cancellationToken);
        }

        /// <summary>
        /// Accepts English aliases and the Polish "brak" for no encryption. Null or unknown text
        /// gives null, which ValidateConfiguration reports as an error.
        /// </summary>
        private static SecureSocketOptions? NormalizeSecurity(string security)
            => security?.Trim().ToLowerInvariant() switch
            {
                "sslonconnect" or "ssl" => SecureSocketOptions.SslOnConnect,
                "starttls" or "tls" => SecureSocketOptions.StartTls,
                "none" or "brak" => SecureSocketOptions.None,
                _ => null
            };

        /// <summary>
        /// All validation messages are joined one per line into a single InvalidOperationException.
        /// </summary>
        private static void ThrowIfInvalid(AppSettings settings)
        {
            var errors = ValidateConfiguration(settings);
            if (errors.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
        }
    }
}
