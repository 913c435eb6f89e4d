// STAND-IN for Google sign-in (OAuth 2.0) and sending through the Gmail API: Google's sign-in service cannot be
// had in this build, so nothing here signs in or sends. Every call fails with a message that tells the user to use
// the Gmail preset with an app password (SMTP smtp.gmail.com:465) instead.
using System.Threading;
using MimeKit;

namespace PrinoNex.Services;

public sealed class GoogleOAuthService
{
    private const string UnavailableMessage =
        "Logowanie przez Google nie jest dostępne w tej wersji programu. " +
        "Wybierz dostawcę Gmail i wpisz hasło aplikacji Google (Konto Google → Bezpieczeństwo → Hasła aplikacji).";

    public Task<string> SignInAsync(CancellationToken cancellationToken = default) =>
        Task.FromException<string>(new InvalidOperationException(UnavailableMessage));

    public Task TestConnectionAsync(string refreshToken, CancellationToken cancellationToken) =>
        Task.FromException(new InvalidOperationException(UnavailableMessage));

    public Task SendMessageAsync(string refreshToken, MimeMessage message, CancellationToken cancellationToken) =>
        Task.FromException(new InvalidOperationException(UnavailableMessage));
}
