namespace Tests;

/// <summary>
/// Tests that change the process's working directory run here, one at a time and apart from all others.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class WorkingDirectoryCollection
{
    public const string Name = "WorkingDirectory";
}

/// <summary>
/// Makes a fresh temporary folder the working directory and restores the old one on dispose.
/// </summary>
public sealed class TempWorkingDirectory : IDisposable
{
    private readonly string previous = Directory.GetCurrentDirectory();

    public string Path { get; } = Directory.CreateTempSubdirectory("tests-").FullName;

    public TempWorkingDirectory()
    {
        Directory.SetCurrentDirectory(Path);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(previous);
        foreach (var file in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(Path, true);
    }
}
