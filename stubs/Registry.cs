// A stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled only
// where Windows is not: .NET has no registry there. A key is a folder under the "registry" folder
// in the user's local application data folder (~/.local/share/registry here), its path split at
// backslashes, so HKEY_CURRENT_USER\Software\Classes is registry/HKEY_CURRENT_USER/Software/Classes.
// Each value is a plain text file in its key's folder, named after the value, "(Default)" for the
// unnamed one.

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
    public static readonly RegistryKey Users = new("HKEY_USERS");
}

public sealed class RegistryKey : IDisposable
{
    internal RegistryKey(string name) => Name = name;

    /// <summary>The full path, as HKEY_CURRENT_USER\Software\Classes.</summary>
    public string Name { get; }

    private string Folder => Path.Combine(
        [Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "registry",
            .. Name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

    public RegistryKey CreateSubKey(string subkey)
    {
        var key = SubKey(subkey);
        Directory.CreateDirectory(key.Folder);
        return key;
    }

    /// <summary>Null when the key is missing.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var key = SubKey(name);
        return Directory.Exists(key.Folder) ? key : null;
    }

    public void SetValue(string name, object value) =>
        File.WriteAllText(Path.Combine(Folder, name.Length == 0 ? "(Default)" : name), value.ToString());

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        var folder = SubKey(subkey).Folder;
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
        else if (throwOnMissingSubKey)
        {
            throw new ArgumentException($"The subkey {subkey} does not exist.", nameof(subkey));
        }
    }

    /// <summary>A hive that nothing has been written to yet is empty.</summary>
    public string[] GetSubKeyNames() => Directory.Exists(Folder)
        ? new DirectoryInfo(Folder).GetDirectories().Select(folder => folder.Name).ToArray()
        : [];

    public void Dispose()
    {
    }

    private RegistryKey SubKey(string name) => new(Name + "\\" + name);
}
