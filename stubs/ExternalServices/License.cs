// Stand-in for the licence backend (license-backend.example). It ALWAYS refuses: activation answers 403 and validation
// answers that the licence is not valid. It never issues a token, so no run against it gets past the licence check.
public static class LicenseStub
{
    public static void MapLicense(this WebApplication app, string dataDir)
    {
        app.MapPost("/api/licenses/activate", () =>
            Results.Json(new { message = "Kod nie istnieje, wygasł albo jest przypisany do innego NIP-u." }, statusCode: 403));
        app.MapPost("/api/licenses/validate", () =>
            Results.Json(new { valid = false, license = (object?)null }));
    }
}
