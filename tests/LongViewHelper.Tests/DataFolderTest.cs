using Xunit;

// The tests share the process's data folders (XDG_CONFIG_HOME, XDG_DATA_HOME) and its console, so
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheLongView.Helper.Tests;

/// <summary>Points the data folders at a new temporary folder for each test.</summary>
public abstract class DataFolderTest : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("longview-").FullName;

    protected DataFolderTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
    }

    /// <summary>The program's data folder, ApplicationData/TheLongView.</summary>
    protected string DataDirectory => Path.Combine(Folder, "config", "TheLongView");

    /// <summary>What the action writes to standard output, where the stand-ins show their work.</summary>
    protected static string Output(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public virtual void Dispose() => Directory.Delete(Folder, recursive: true);
}
