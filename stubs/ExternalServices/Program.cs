// Local stand-ins for the outside servers that PrinoNex talks to (KSeF, white list, GUS, KRS,
// licence, update, crash reports, mail). Listens on loopback only; one file per replaced server.
// dotnet run --project stubs/ExternalServices -- --urls http://127.0.0.1:5080
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string dataDir = Path.Combine(AppContext.BaseDirectory, "Data");

app.MapGet("/", () => "PrinoNex local stand-ins");
// Each server's file adds one line here: app.MapXxx(dataDir);

app.Run();
