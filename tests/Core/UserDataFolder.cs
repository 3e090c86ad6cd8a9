namespace KingsValley.Tests.Core;

/// <summary>Tests that point KINGSVALLEY_USER_DATA somewhere share this collection, so they never run at once.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UserDataCollection
{
    public const string Name = "KINGSVALLEY_USER_DATA";
}

/// <summary>A temporary folder set as KINGSVALLEY_USER_DATA until disposed.</summary>
internal sealed class UserDataFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("KINGSVALLEY_USER_DATA");
    public string Path { get; } = Directory.CreateTempSubdirectory("kv-tests-").FullName;

    public UserDataFolder() => Environment.SetEnvironmentVariable("KINGSVALLEY_USER_DATA", Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("KINGSVALLEY_USER_DATA", _previous);
        Directory.Delete(Path, recursive: true);
    }
}
