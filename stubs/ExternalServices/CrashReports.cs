// Stand-in for the crash-report endpoint (crash-reports.example/crash-report): takes a report sent with a Bearer
// token, stores it as JSON in the CrashReportFolder setting (default: CrashReports beside the program) and answers its reportId.
using System.Text.Json;
using System.Text.Json.Nodes;

public static class CrashReportsStub
{
    public static void MapCrashReports(this WebApplication app, string dataDir)
    {
        var folder = app.Configuration["CrashReportFolder"] ?? Path.Combine(AppContext.BaseDirectory, "CrashReports");

        app.MapPost("/crash-report", async (HttpRequest request) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length <= "Bearer ".Length)
                return Results.Json(new { message = "Brak tokenu licencji." }, statusCode: 401);

            var report = await JsonNode.ParseAsync(request.Body) as JsonObject;
            if (report?["errorType"] is null)
                return Results.Json(new { message = "Nieprawidłowy raport błędu." }, statusCode: 400);

            var reportId = $"CR-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}";
            report["receivedAt"] = DateTime.UtcNow.ToString("O");
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(Path.Combine(folder, reportId + ".json"), report.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return Results.Json(new { reportId });
        });
    }
}
