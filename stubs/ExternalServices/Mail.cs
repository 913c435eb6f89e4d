// Stand-in for the user's mail server (SMTP), built on the SmtpServer package: listens on 127.0.0.1 at the SmtpPort
// setting (default 2525) without TLS, advertises AUTH PLAIN/LOGIN on the plain connection (EmailService always
// authenticates; any non-empty login and password are accepted) and stores each message as an .eml file in the
// MailFolder setting (default: Mail beside the program).
using System.Buffers;
using System.Net;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

public static class MailStub
{
    public static void MapMail(this WebApplication app, string dataDir)
    {
        var port = app.Configuration.GetValue("SmtpPort", 2525);
        var folder = app.Configuration["MailFolder"] ?? Path.Combine(AppContext.BaseDirectory, "Mail");

        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint
                .Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                .AllowUnsecureAuthentication(true)
                .AuthenticationRequired(true))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new EmlFolderStore(folder));
        services.Add(new NonEmptyCredentials());
        var server = new SmtpServer.SmtpServer(options, services);

        app.Lifetime.ApplicationStarted.Register(() => _ = server.StartAsync(app.Lifetime.ApplicationStopping));
    }

    private sealed class EmlFolderStore(string folder) : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(
            ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.eml");
            await using var file = File.Create(path);
            foreach (var segment in buffer)
                await file.WriteAsync(segment, cancellationToken);
            return SmtpResponse.Ok;
        }
    }

    private sealed class NonEmptyCredentials : IUserAuthenticator
    {
        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken) =>
            Task.FromResult(!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password));
    }
}
