// Local stand-ins for the outside servers that PrinoNex talks to (KSeF, white list, GUS, KRS,
// licence, update, crash reports, mail). Listens on loopback only; one file per replaced server.
// dotnet run --project stubs/ExternalServices -- --urls http://127.0.0.1:5080
StubServer.Build(args).Run();

public static class StubServer
{
    /// <summary>Builds the stand-ins; the tests start it in-process on a free loopback port (--urls http://127.0.0.1:0).</summary>
    public static WebApplication Build(string[] args, string? dataDir = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        dataDir ??= Path.Combine(AppContext.BaseDirectory, "Data");

        app.MapGet("/", () => "PrinoNex local stand-ins");
        // One line per replaced server; each server's file says at its top what it stands in for.
        app.MapWhiteList(dataDir);
        app.MapGus(dataDir);
        app.MapKrs(dataDir);
        app.MapLicense(dataDir);
        app.MapUpdate(dataDir);
        app.MapCrashReports(dataDir);
        app.MapMail(dataDir);
        app.MapKsef(dataDir);

        return app;
    }
}
