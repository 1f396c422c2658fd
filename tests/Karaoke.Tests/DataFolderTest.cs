using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Karaoke.Tests;

/// <summary>
/// Points the program's data folder (LocalApplicationData, $XDG_DATA_HOME on Linux) at a fresh
/// temporary folder for each test.
/// </summary>
public abstract class DataFolderTest : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    protected DataFolderTest()
    {
        Root = Directory.CreateTempSubdirectory("karaoke-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    protected string Root { get; }

    protected string WriteFile(string relativePath, string text)
    {
        string path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>Records progress reports as they are made, on the reporting thread.</summary>
public sealed class ProgressLog<T> : IProgress<T>
{
    public List<T> Reports { get; } = [];
    public void Report(T value) => Reports.Add(value);
}
