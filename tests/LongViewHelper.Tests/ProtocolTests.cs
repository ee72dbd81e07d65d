/*
 * Calls Program.Main in-process with a thelongview-reminder: URI, checks the request file left
 * under requests in the data directory, and then checks whether the app was started. The
 * constructor writes a shell script at the app's path that records its arguments into a file in
 * the test folder, and Dispose deletes that script. Started polls for the recorded file. While
 * app.lock is held the app is not started, and a malformed snooze key exits 2 before anything is
 * written.
 */
using System.Globalization;
using Xunit;

namespace TheLongView.Helper.Tests;

/// <summary>
/// The thelongview-reminder: URI that a notification button or the widget runs. The Long View is
/// a script two folders above the program's folder that records its arguments.
/// </summary>
public class ProtocolTests : DataFolderTest
{
    private static readonly string App = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "The Long View.exe"));
    private readonly string started;

    public ProtocolTests()
    {
        started = Path.Combine(Folder, "started");
        // The script echoes all its arguments, so no arguments give an empty line and --tray gives
        // that word. Started waits for the trailing newline that echo adds.
        File.WriteAllText(App, $"#!/bin/sh\necho \"$*\" > '{started}'\n");
        // The script needs execute permission to be started as a process, and the Unix file mode
        // call ties these tests to Unix.
        File.SetUnixFileMode(App, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public override void Dispose()
    {
        File.Delete(App);
        base.Dispose();
    }

    /// <summary>The app's arguments, or null when it has not started within the time.</summary>
    private string? Started(int milliseconds = 10_000)
    {
        for (var waited = 0; waited < milliseconds; waited += 50)
        {
            // A file without its final newline may still be half written, so it is read only once
            // complete and then trimmed of that newline.
            if (File.Exists(started) && File.ReadAllText(started).EndsWith('\n')) return File.ReadAllText(started).Trim();
            Thread.Sleep(50);
        }
        return null;
    }

    [Fact]
    public void SnoozeWritesItsRequestAndStartsTheAppInTheTray()
    {
        Assert.Equal(0, Program.Main(["thelongview-reminder:snooze/A1"]));

        var written = DateTimeOffset.Parse(File.ReadAllText(Path.Combine(DataDirectory, "requests", "snooze-A1")), CultureInfo.InvariantCulture);
        // The snooze request holds a UTC time, shown by its zero offset and by its falling within
        // the last minute.
        Assert.Equal(TimeSpan.Zero, written.Offset);
        Assert.InRange(DateTimeOffset.UtcNow - written, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        Assert.Equal("--tray", Started());
    }

    [Fact]
    public void OpenWritesItsRequestAndStartsTheAppWithItsWindow()
    {
        Assert.Equal(0, Program.Main(["thelongview-reminder:open"]));

        Assert.True(File.Exists(Path.Combine(DataDirectory, "requests", "open")));
        Assert.Equal("", Started());
    }

    [Fact]
    public void TheAppIsNotStartedWhileItHoldsItsLock()
    {
        Directory.CreateDirectory(DataDirectory);
        // Opening app.lock with FileShare.None holds the lock for the whole Main call.
        using (new FileStream(Path.Combine(DataDirectory, "app.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Equal(0, Program.Main(["thelongview-reminder:open"]));
        }

        Assert.True(File.Exists(Path.Combine(DataDirectory, "requests", "open")));
        // One second is enough to show the app did not start, while the request file is still
        // written.
        Assert.Null(Started(1000));
    }

    /// <summary>
    /// The refused keys are an empty one, a long run of capitals, lowercase letters and a path that
    /// climbs out of requests.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("a1")]
    [InlineData("../A1")]
    public void ABadSnoozeKeyExits2AndWritesNothing(string key)
    {
        Assert.Equal(2, Program.Main(["thelongview-reminder:snooze/" + key]));

        // Not even the requests folder exists afterwards, so the key is checked before any
        // writing.
        Assert.False(Directory.Exists(Path.Combine(DataDirectory, "requests")));
    }
}
