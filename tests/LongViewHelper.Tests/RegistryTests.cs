/*
 * Runs register and unregister through Program.Main against a registry kept as folders. Each key
 * is a folder under data/registry in the test folder, and each value is a text file named after
 * the value. Key maps a backslash path onto nested folders, and Value reads one value's text.
 */
using Xunit;

namespace TheLongView.Helper.Tests;

/// <summary>register and unregister, on the registry stand-in: a key is a folder under
/// LocalApplicationData/registry and a value a text file in it.</summary>
public class RegistryTests : DataFolderTest
{
    private string Key(string path) => Path.Combine([Folder, "data", "registry", .. path.Split('\\')]);

    private string Value(string key, string name) => File.ReadAllText(Path.Combine(Key(key), name));

    [Fact]
    public void RegisterWritesTheProtocolHandlerAndTheNotificationName()
    {
        Assert.Equal(0, Program.Main(["register"]));

        const string classes = @"HKEY_CURRENT_USER\Software\Classes\";
        Assert.Equal("URL:The Long View reminder", Value(classes + "thelongview-reminder", "(Default)"));
        // URL Protocol is present with empty text, which marks the key as a URL protocol handler.
        Assert.Equal("", Value(classes + "thelongview-reminder", "URL Protocol"));
        // The open command quotes both the helper's own path and %1, so the whole URI reaches Main
        // as one argument.
        Assert.Equal($"\"{Environment.ProcessPath}\" \"%1\"", Value(classes + @"thelongview-reminder\shell\open\command", "(Default)"));
        Assert.Equal("The Long View", Value(classes + @"AppUserModelId\JalbeNor.TheLongView", "DisplayName"));
    }

    [Fact]
    public void UnregisterDeletesTheKeysFromEveryUserHive()
    {
        Assert.Equal(0, Program.Main(["register"]));
        // A second user's hive is added by hand to show that unregister also walks HKEY_USERS,
        // while the _Classes hive beside it must be left in place.
        Directory.CreateDirectory(Key(@"HKEY_USERS\S-1-5-21-7\Software\Classes\thelongview-reminder"));
        Directory.CreateDirectory(Key(@"HKEY_USERS\S-1-5-21-7_Classes\thelongview-reminder"));

        Assert.Equal(0, Program.Main(["unregister"]));

        Assert.False(Directory.Exists(Key(@"HKEY_CURRENT_USER\Software\Classes\thelongview-reminder")));
        Assert.False(Directory.Exists(Key(@"HKEY_CURRENT_USER\Software\Classes\AppUserModelId\JalbeNor.TheLongView")));
        Assert.False(Directory.Exists(Key(@"HKEY_USERS\S-1-5-21-7\Software\Classes\thelongview-reminder")));
        Assert.True(Directory.Exists(Key(@"HKEY_USERS\S-1-5-21-7_Classes\thelongview-reminder")));
        // helper.log in the data directory records, for each hive, that the protocol key was there
        // and is now gone, followed by a final done line.
        var log = File.ReadAllText(Path.Combine(DataDirectory, "helper.log"));
        Assert.Contains(@"unregister: HKEY_CURRENT_USER\Software\Classes, protocol was there, now gone", log);
        Assert.Contains(@"unregister: HKEY_USERS\S-1-5-21-7\Software\Classes, protocol was there, now gone", log);
        Assert.Contains("unregister: done", log);
    }
}
