using Xunit;

// Tests point LocalApplicationData (XDG_DATA_HOME) and the user profile (HOME) at a folder of their own,
// so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinoNex.Tests;

/// <summary>A temporary folder of the test's own; LocalApplicationData and HOME point into it until disposed.</summary>
public sealed class TempFolder : IDisposable
{
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");

    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prinonex-tests", Guid.NewGuid().ToString("N"))).FullName;

    public TempFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(System.IO.Path.Combine(Path, "data")).FullName);
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(System.IO.Path.Combine(Path, "home")).FullName);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
