// AppPaths is static and the roaming folder comes from the environment, so no two tests may run
// at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelbera.Tests;

/// <summary>
/// Points the roaming folder (XDG_CONFIG_HOME on Linux) at a new temporary folder for one test,
/// so tests never touch the real one.
/// </summary>
public sealed class TempRoaming : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public string Root { get; } = Directory.CreateTempSubdirectory("pelbera-tests-").FullName;

    public TempRoaming() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);

    public string PathOf(params string[] parts) => Path.Combine([Root, .. parts]);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        Directory.Delete(Root, true);
    }
}
