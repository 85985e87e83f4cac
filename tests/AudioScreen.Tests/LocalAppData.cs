namespace AudioScreen;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a new empty folder for one test, so
/// settings and update files never touch the user's own. Tests that use it share a collection,
/// since the variable is process-wide.
/// </summary>
public abstract class LocalAppData : IDisposable
{
    readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    protected readonly string Root = Directory.CreateTempSubdirectory("AudioScreen-tests-").FullName;

    protected LocalAppData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);

    protected string AppFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AudioScreen");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(Root, true);
    }
}
