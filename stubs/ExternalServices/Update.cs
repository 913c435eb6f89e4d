// Stand-in for the update server (updates.example): serves version.json and releases.json from Data/Update.
// The installer itself is not served: UpdateService downloads it only over https.
public static class UpdateStub
{
    public static void MapUpdate(this WebApplication app, string dataDir)
    {
        var folder = Path.GetFullPath(Path.Combine(dataDir, "Update"));
        app.MapGet("/version.json", () => Results.File(Path.Combine(folder, "version.json"), "application/json"));
        app.MapGet("/releases.json", () => Results.File(Path.Combine(folder, "releases.json"), "application/json"));
    }
}
