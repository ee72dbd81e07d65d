/*
 * A command-line helper for the desktop app that acts on its first argument. It registers or
 * removes the protocol handler, the notification identity and an identity package; shows a
 * reminder notification; turns a notification button's URI into a request file for the app; or
 * hands off to a widget COM server. The helper and the app share the data directory, which holds
 * the requests folder, app.lock, widget.json and helper.log. EarlierWidgetProvider renders each
 * widget from widget.json into an Adaptive Card template. Registration has to happen before a
 * notification's buttons can route back to this executable. Unregistration stops the processes
 * first, then removes the package, then deletes the registry keys.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Windows.ApplicationModel;
using Windows.Data.Xml.Dom;
using Windows.Management.Deployment;
using Windows.UI.Notifications;
using Microsoft.Win32;

namespace TheLongView.Helper;

public static class Program
{
    /// <summary>
    /// The protocol name is used as the registry key, as the prefix of every notification launch
    /// and button URI, as the match in Main, and by the widget's open action, so changing it needs
    /// a fresh register.
    /// </summary>
    internal const string Scheme = "thelongview-reminder";

    /// <summary>
    /// Used both as the AppUserModelId registry key and as the notifier id when the process has no
    /// package identity; DeleteOurClasses removes the same key.
    /// </summary>
    private const string Aumid = "JalbeNor.TheLongView";
    /// <summary>
    /// Compared ordinally against installed package names, and passed to Get-AppxPackage on
    /// removal.
    /// </summary>
    private const string PackageName = "JalbeNor.TheLongView.Identity";

    /// <summary>
    /// The folder shared with the app: request files, the lock file, widget.json and the helper log
    /// all live here.
    /// </summary>
    internal static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TheLongView");

    /// <summary>
    /// Resolved two directories above the helper's base directory; HandleButton starts it only if
    /// the file exists there.
    /// </summary>
    private static string AppExecutable => Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "..", "..", "The Long View.exe"));

    [STAThread]
    public static int Main(string[] args)
    {
        // Exit codes are 0 for success, 1 for an exception caught here, 2 for missing or
        // unrecognised arguments, and 3 when Register cannot install the identity package.
        if (args.Length == 0)
        {
            return 2;
        }

        try
        {
            var first = args[0];
            // Matched anywhere in the first argument and case-insensitively, and checked before
            // the protocol prefix and the verbs.
            if (first.Contains("RegisterProcessAsComServer", StringComparison.OrdinalIgnoreCase))
            {
                return WidgetServer.Run();
            }
            // Protocol activation arrives as one argument holding the whole URI, as set by the
            // "%1" in Register's command line.
            if (first.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
            {
                return HandleButton(first);
            }
            // A toast needs a title and a body, and every further argument is a key=label choice;
            // with exactly three arguments, args[3..] is empty and the notification gets no
            // buttons.
            return first switch
            {
                "register" => Register(),
                "unregister" => Unregister(),
                "toast" when args.Length >= 3 => ShowToast(args[1], args[2], args[3..]),
                "checkout" when args.Length >= 3 => Checkout.Run(args[1], args[2]),
                _ => 2,
            };
        }
        catch (Exception ex)
        {
            // Log swallows its own IO and permission failures, so a failing log write does not
            // replace the exit code.
            Log(ex.ToString());
            return 1;
        }
    }

    /// <summary>
    /// The notification XML is assembled as text, with every caller-supplied piece passed through
    /// Escape. For example, the choice "LATER=Remind me later" gives a button labelled "Remind me
    /// later" whose arguments are thelongview-reminder:snooze/LATER. Keys are not checked here.
    /// HandleButton accepts only 1 to 32 uppercase ASCII letters, digits or underscores, so a
    /// button with any other key returns 2 when pressed.
    /// </summary>
    private static int ShowToast(string title, string body, string[] choices)
    {
        var xml = new StringBuilder();
        xml.Append("<toast activationType=\"protocol\" launch=\"").Append(Scheme).Append(":open\">");
        xml.Append("<visual><binding template=\"ToastGeneric\">");
        xml.Append("<text>").Append(Escape(title)).Append("</text>");
        xml.Append("<text>").Append(Escape(body)).Append("</text>");
        xml.Append("</binding></visual><actions>");
        foreach (var choice in choices)
        {
            // key=label
            var separator = choice.IndexOf('=');
            // An index of -1 (no '=') or 0 (empty key) skips the choice; an empty label is still
            // added.
            if (separator <= 0) continue;
            xml.Append("<action activationType=\"protocol\" content=\"")
                .Append(Escape(choice[(separator + 1)..]))
                .Append("\" arguments=\"").Append(Scheme).Append(":snooze/")
                .Append(Escape(choice[..separator])).Append("\"/>");
        }
        xml.Append("</actions></toast>");

        // LoadXml throws if the built text is not well-formed XML, and Main turns that into exit
        // code 1.
        var document = new XmlDocument();
        document.LoadXml(xml.ToString());
        var notification = new ToastNotification(document)
        {
            // One notification replaces the next rather than stacking a pile.
            Tag = "checkin",
            Group = "reminder",
        };
        Notifier().Show(notification);
        return 0;
    }

    /// <summary>
    /// Package.Current throws InvalidOperationException when the process has no package identity.
    /// In that case the notifier falls back to the AppUserModelId that Register writes to the
    /// registry.
    /// </summary>
    private static ToastNotifier Notifier()
    {
        try
        {
            _ = Package.Current;
            return ToastNotificationManager.CreateToastNotifier();
        }
        catch (InvalidOperationException)
        {
            return ToastNotificationManager.CreateToastNotifier(Aumid);
        }
    }

    private static int HandleButton(string uri)
    {
        var action = uri[(Scheme.Length + 1)..].Trim('/');
        string request;
        if (action.StartsWith("snooze/", StringComparison.OrdinalIgnoreCase))
        {
            var choice = action["snooze/".Length..];
            // The choice becomes a file name, and IsName limits it to uppercase letters, digits
            // and underscores, so it cannot hold dots or path separators.
            if (choice.Length == 0 || choice.Length > 32 || !IsName(choice)) return 2;
            request = "snooze-" + choice;
        }
        else if (action.Equals("open", StringComparison.OrdinalIgnoreCase))
        {
            request = "open";
        }
        else
        {
            return 2;
        }

        // Each request is a file named after the request and holding the UTC time in round-trip
        // format. Pressing the same button again overwrites that file, so only the latest time is
        // kept.
        var requests = Path.Combine(DataDirectory, "requests");
        Directory.CreateDirectory(requests);
        File.WriteAllText(Path.Combine(requests, request), DateTimeOffset.UtcNow.ToString("o"));

        // A button says what to do about the reminder already on the screen, and has to work while
        // The Long View is quit. `open` always shows the window; a snooze stays in the tray.
        if (!AppIsRunning() && File.Exists(AppExecutable))
        {
            // When the app is already running, only the request file is written; otherwise it is
            // launched through the shell.
            var start = new ProcessStartInfo(AppExecutable) { UseShellExecute = true };
            if (request != "open")
            {
                start.Arguments = "--tray";
            }
            Process.Start(start);
        }
        return 0;
    }

    // The app holds an exclusive lock on this file for its whole life.
    private static bool AppIsRunning()
    {
        // Opening with FileShare.None fails while the app holds its handle. The probe's own handle
        // closes at the end of the using, so the probe does not keep the app from starting. Any
        // IOException, sharing violation or not, counts as running. OpenOrCreate creates the file
        // when it is absent, and HandleButton has already created the data directory.
        var lockFile = Path.Combine(DataDirectory, "app.lock");
        try
        {
            using FileStream probe = new(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Everything is written under the current user's hive, so no elevation is needed for the
    /// registry part. The exe path falls back to the base directory only when the process path is
    /// unavailable.
    /// </summary>
    private static int Register()
    {
        var executable = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "LongViewHelper.exe");

        // A notification button's arguments are its own protocol URI, and Windows hands over the whole
        // thing as one argument. This handler is what makes the buttons work with the app quit.
        using (var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme))
        {
            // An empty-named default value plus an empty "URL Protocol" value is what marks a key
            // as a URL protocol handler.
            protocol.SetValue("", "URL:The Long View reminder");
            protocol.SetValue("URL Protocol", "");
            using var command = protocol.CreateSubKey(@"shell\open\command")!;
            // Both the executable and %1 are quoted, so paths and URIs with spaces arrive as
            // single arguments.
            command.SetValue("", $"\"{executable}\" \"%1\"");
        }

        using (var aumid = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + Aumid))
        {
            aumid.SetValue("DisplayName", "The Long View");
            // Without this Windows reads the icon out of the executable's embedded resources.
            var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "Square44x44Logo.png");
            if (File.Exists(icon)) aumid.SetValue("IconUri", icon);
        }

        // The MSIX supplies the real identity and its notification extension.
        var package = Path.Combine(AppContext.BaseDirectory, "TheLongViewIdentity.msix");
        // Without the package beside the helper, registration stops after the registry entries,
        // and notifications go through the registered AppUserModelId.
        if (!File.Exists(package))
        {
            return 0;
        }

        try
        {
            // Main is synchronous on an STA thread, so the async install is blocked on here. Only
            // the exception message is logged, and the exit code is 3.
            RegisterIdentityPackage(package, AppContext.BaseDirectory).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log("identity package: " + ex.Message);
            return 3;
        }
        return 0;
    }

    /// <summary>
    /// Below Windows build 22000 this returns without doing anything. Otherwise it installs the
    /// runtime, reads the wanted version from the sidecar file, and checks the user's packages for
    /// this name. An equal version ends the method, and a different one is removed first. The
    /// package is then added with the helper's base directory as its external location.
    /// </summary>
    private static async Task RegisterIdentityPackage(string msix, string externalLocation)
    {
        var manager = new PackageManager();

        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0))
        {
            return;
        }

        // The runtime the identity package depends on is installed first.
        await EnsureWindowsAppRuntime(manager);

        // A missing .version file or text that is not a version throws here, and Register reports
        // that as exit code 3.
        var wanted = Version.Parse(ReadPackageVersion(msix));
        foreach (var package in manager.FindPackagesForUser(string.Empty))
        {
            if (!package.Id.Name.Equals(PackageName, StringComparison.Ordinal)) continue;

            var version = package.Id.Version;
            var installed = new Version(version.Major, version.Minor, version.Build, version.Revision);
            // A different version is removed and installed again, so an update actually updates
            // rather than leaving the old identity in place.
            if (installed == wanted) return;
            await manager.RemovePackageAsync(package.Id.FullName);
        }

        var options = new AddPackageOptions { ExternalLocationUri = new Uri(externalLocation) };
        var result = await manager.AddPackageByUriAsync(new Uri(msix), options);
        // A non-null extended error code is how the deployment result reports failure; it is
        // rethrown to Register.
        if (result.ExtendedErrorCode is not null)
        {
            throw result.ExtendedErrorCode;
        }
    }

    /// <summary>
    /// The loop returns on the first matching package, so it is an existence check and nothing is
    /// downloaded when the runtime is present. Otherwise the installer is downloaded whole into
    /// memory, written to the temp folder, verified, run quietly and deleted in the finally block
    /// whatever the outcome.
    /// </summary>
    private static async Task EnsureWindowsAppRuntime(PackageManager manager)
    {
        foreach (var _ in manager.FindPackagesForUser(string.Empty, "Microsoft.WindowsAppRuntime.1.6_8wekyb3d8bbwe"))
        {
            return;
        }

        var installer = Path.Combine(Path.GetTempPath(), "windowsappruntimeinstall-x64.exe");
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
        {
            var bytes = await http.GetByteArrayAsync("https://aka.ms/windowsappsdk/1.6/latest/windowsappruntimeinstall-x64.exe");
            await File.WriteAllBytesAsync(installer, bytes);
        }

        try
        {
            // The downloaded installer has to be the vendor's own executable before it is allowed to run at all.
            // Its signature has to match its contents and chain to a trusted root, and name the vendor.
            if (!IsSignatureTrusted(installer))
            {
                throw new InvalidOperationException("the Windows App Runtime installer's signature is not valid or not trusted");
            }
            // Checked after WinVerifyTrust, so the subject read here comes from a signature
            // already verified for this file.
            var signed = X509Certificate.CreateFromSignedFile(installer);
            if (!signed.Subject.Contains("O=Microsoft Corporation", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("the Windows App Runtime installer is not signed by Microsoft: " + signed.Subject);
            }

            // No window and no shell; a non-zero exit code is thrown, which ends registration with
            // exit code 3.
            var start = new ProcessStartInfo(installer, "--quiet") { UseShellExecute = false, CreateNoWindow = true };
            using var run = Process.Start(start) ?? throw new InvalidOperationException("the Windows App Runtime installer did not start");
            await run.WaitForExitAsync();
            if (run.ExitCode != 0)
            {
                throw new InvalidOperationException($"the Windows App Runtime installer exited {run.ExitCode}");
            }
        }
        finally
        {
            File.Delete(installer);
        }
    }

    /// <summary>
    /// Values for the WINTRUST_DATA fields: no verification UI, and the union holds a file
    /// description.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_CHOICE_FILE = 1;

    /// <summary>
    /// Returns 0 when the signature and its chain are trusted, and an error code otherwise.
    /// </summary>
    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>
    /// The field order has to match the native structure, since the struct is passed by pointer and
    /// its size goes into cbStruct.
    /// </summary>
    private struct WINTRUST_FILE_INFO { public uint cbStruct; public IntPtr pcwszFilePath, hFile, pgKnownSubject; }

    /// <summary>
    /// The field order and types have to match the native layout; fields left unset stay zero.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    // WinVerifyTrust returns 0 only when the file's signature matches its contents and its
    // certificate chains to a trusted root. A state action of 0 leaves no state to close.
    private static bool IsSignatureTrusted(string file)
    {
        // The path is copied to unmanaged memory, and the file info is pinned so its address stays
        // valid during the native call. Both are released in the finally block even if the call
        // throws.
        var path = Marshal.StringToHGlobalUni(file);
        var info = GCHandle.Alloc(new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        }, GCHandleType.Pinned);
        try
        {
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = info.AddrOfPinnedObject(),
            };
            // WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode policy for a signed file.
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            info.Free();
            Marshal.FreeHGlobal(path);
        }
    }

    // The version written beside the package when this build was placed on the machine.
    private static string ReadPackageVersion(string msix) =>
        File.ReadAllText(Path.ChangeExtension(msix, ".version")).Trim();

    /// <summary>
    /// Processes are stopped first so nothing running still holds the package or the registry
    /// entries, then the package is removed, then the keys. Each step logs its own failures instead
    /// of changing the exit code.
    /// </summary>
    private static int Unregister()
    {
        StopTheApp();
        RemoveIdentityPackage();
        DeleteOurClasses();

        Log("unregister: done");
        return 0;
    }

    // Synchronous on purpose.
    private static void RemoveIdentityPackage()
    {
        // -ErrorAction Stop makes a removal error terminate the command, so it shows up as a
        // non-zero exit code in the log.
        try
        {
            using var removal = Process.Start(new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                ArgumentList =
                {
                    "-NoProfile",
                    "-NonInteractive",
                    "-Command",
                    $"Get-AppxPackage {PackageName} | Remove-AppxPackage -ErrorAction Stop",
                },
            });
            // Process.Start returns null when no process is started; that is logged and the keys
            // are still deleted afterwards.
            if (removal is null)
            {
                Log("unregister: could not start powershell");
                return;
            }

            // Read the error stream before waiting, so a full pipe cannot hold up the exit.
            var error = removal.StandardError.ReadToEnd().Trim();
            // The 60-second limit covers a removal that keeps running after its stream closes;
            // the tree is killed and waited for, since Kill returns before it exits, so ExitCode
            // can be read afterwards.
            if (!removal.WaitForExit(60_000))
            {
                removal.Kill(true);
                removal.WaitForExit();
            }
            Log($"unregister: identity package, powershell exited {removal.ExitCode}{(error.Length == 0 ? "" : ", " + error)}");
        }
        catch (Exception ex)
        {
            Log("unregister: removing the identity package failed, " + ex);
        }
    }

    /// <summary>
    /// Each classes root is disposed after use. An exception on one root is logged and the
    /// remaining roots are still processed. Missing keys are skipped without error.
    /// </summary>
    private static void DeleteOurClasses()
    {
        foreach (var root in ClassesKeys())
        {
            using (root)
            {
                try
                {
                    // OpenSubKey returns null when the key is absent; an opened key is closed at once.
                    bool hadProtocol;
                    using (var protocol = root.OpenSubKey(Scheme)) hadProtocol = protocol is not null;
                    root.DeleteSubKeyTree(Scheme, throwOnMissingSubKey: false);
                    root.DeleteSubKeyTree(@"AppUserModelId\" + Aumid, throwOnMissingSubKey: false);
                    // Checked before and after, so the log tells which keys were actually removed.
                    var gone = root.OpenSubKey(Scheme) is null;
                    Log($"unregister: {root.Name}, protocol was {(hadProtocol ? "there" : "absent")}, now {(gone ? "gone" : "STILL THERE")}");
                }
                catch (Exception ex)
                {
                    Log("unregister: " + root.Name + " refused, " + ex.Message);
                }
            }
        }
    }

    // The classes of the current user, of the machine and of every user hive that is loaded.
    private static List<RegistryKey> ClassesKeys()
    {
        // Keys are de-duplicated by their Name text, case-insensitively, and a duplicate is
        // disposed at once. The caller owns the returned keys and must dispose them.
        var keys = new List<RegistryKey>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(RegistryKey? key)
        {
            if (key is null) return;
            if (seen.Add(key.Name)) keys.Add(key);
            else key.Dispose();
        }

        Add(Open(Registry.CurrentUser, @"Software\Classes"));
        Add(Open(Registry.LocalMachine, @"Software\Classes"));

        // Which account is removing them. The other users' hives are reached through HKEY_USERS.
        Log("unregister: running as " + Environment.UserName);
        string[] others;
        try
        {
            others = Registry.Users.GetSubKeyNames();
        }
        catch (Exception ex)
        {
            Log("unregister: cannot read HKEY_USERS, " + ex.Message);
            // On failure the current-user and machine roots gathered so far are still returned.
            return keys;
        }
        foreach (var sid in others)
        {
            // Entries ending in _Classes are skipped; only each SID root's Software\Classes is
            // opened.
            if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
            Add(Open(Registry.Users, sid + @"\Software\Classes"));
        }
        return keys;
    }

    // Stopped before their registrations are removed, so nothing running still holds them.
    private static void StopTheApp()
    {
        // The current process is excluded so the unregistering helper does not kill itself; every
        // other helper instance and app instance is stopped.
        Process[] running;
        try
        {
            var self = Environment.ProcessId;
            running = Process.GetProcessesByName("The Long View")
                .Concat(Process.GetProcessesByName("LongViewHelper"))
                .Where(p => p.Id != self)
                .ToArray();
        }
        catch (Exception ex)
        {
            Log("unregister: cannot list processes, " + ex.Message);
            return;
        }

        foreach (var process in running)
        {
            using (process)
            {
                try
                {
                    // Name and id are read before Kill, because ProcessName throws once the
                    // process has exited.
                    var name = process.ProcessName;
                    var id = process.Id;
                    process.Kill(entireProcessTree: true);
                    // Waits at most ten seconds, and the stop is logged either way.
                    process.WaitForExit(10_000);
                    Log($"unregister: stopped {name}, pid {id}");
                }
                catch (Exception ex)
                {
                    Log($"unregister: could not stop pid {process.Id}, {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Opened writable so subtrees can be deleted. Permission and IO failures give null just like
    /// an absent key, and Add skips null.
    /// </summary>
    private static RegistryKey? Open(RegistryKey hive, string path)
    {
        try
        {
            return hive.OpenSubKey(path, writable: true);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// An empty string returns true, so callers check the length separately. "SNOOZE_1H" passes;
    /// "later" fails on its lowercase letters.
    /// </summary>
    private static bool IsName(string value)
    {
        foreach (var character in value)
        {
            if (!char.IsAsciiLetterUpper(character) && !char.IsAsciiDigit(character) && character != '_') return false;
        }
        return true;
    }

    /// <summary>
    /// Escapes text for the notification's XML, both its own text and a choice's label and key.
    /// </summary>
    internal static string Escape(string value) => SecurityElement.Escape(value) ?? string.Empty;

    // Written both to the user's data folder and to a shared one.
    internal static void Log(string message)
    {
        // Local time with its offset; each directory is tried on its own, and IO or permission
        // failures there are ignored.
        var line = $"[{DateTimeOffset.Now:o}] {message}{Environment.NewLine}";
        var directories = new[] { DataDirectory, SharedLogDirectory };
        foreach (var directory in directories)
        {
            try
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "helper.log"), line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The machine-wide application data folder, used alongside the per-user one.
    /// </summary>
    private static string SharedLogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TheLongView");

    /// <summary>
    /// Blocks the calling thread indefinitely: the event is local and unreferenced, so nothing can
    /// set it.
    /// </summary>
    internal static void Park() => new ManualResetEvent(false).WaitOne();
}

/// <summary>
/// The Guid attribute exposes the class to COM under ClassId. Every callback except delete and
/// deactivate re-renders the widget from disk, and no state is kept between calls.
/// </summary>
[Guid(ClassId)]
[ComVisible(true)]
public sealed class EarlierWidgetProvider : Microsoft.Windows.Widgets.Providers.IWidgetProvider
{
    internal const string ClassId = "5E3B6C2A-8F14-4D7B-9A61-2C0F4B7D9E35";
    /// <summary>
    /// Only this definition id gets the medium template; any other id gets the small one.
    /// </summary>
    private const string Medium = "WonBackAndToday";

    // Shown in both templates while the app's data is not ready; isVisible picks it or the figures.
    private const string NotReadyBlock = """
        { "type": "Container", "isVisible": "${notReady}", "verticalContentAlignment": "Center", "items": [
          { "type": "TextBlock", "text": "${title}", "weight": "Bolder", "wrap": true },
          { "type": "TextBlock", "text": "${message}", "isSubtle": true, "size": "Small", "wrap": true }
        ] }
        """;
    /// <summary>
    /// In the $$ raw string, {{NotReadyBlock}} is interpolated and single braces stay literal JSON.
    /// The ${...} names are Adaptive Card bindings filled from Data(), and the card's select action
    /// sends the verb "open" to OnActionInvoked.
    /// </summary>
    private static readonly string SmallTemplate = $$"""
        {
          "type": "AdaptiveCard", "$schema": "http://adaptivecards.io/schemas/adaptive-card.json", "version": "1.5",
          "selectAction": { "type": "Action.Execute", "verb": "open" },
          "body": [
        {{NotReadyBlock}},
            { "type": "Container", "isVisible": "${ready}", "horizontalAlignment": "Center", "items": [
              { "type": "TextBlock", "text": "${label}", "size": "Small", "weight": "Bolder", "isSubtle": true, "horizontalAlignment": "Center" },
              { "type": "TextBlock", "text": "${heroValue}", "size": "ExtraLarge", "weight": "Bolder", "color": "Accent", "horizontalAlignment": "Center", "spacing": "None" },
              { "type": "TextBlock", "text": "${heroUnit}", "isSubtle": true, "horizontalAlignment": "Center", "spacing": "None" },
              { "type": "TextBlock", "text": "${supporting}", "size": "Small", "isSubtle": true, "wrap": true, "maxLines": 2, "horizontalAlignment": "Center" },
              { "type": "TextBlock", "text": "As of ${asOf}", "size": "Small", "isSubtle": true, "isVisible": "${stale}", "horizontalAlignment": "Center", "spacing": "Small" }
            ] }
          ]
        }
        """;

    /// <summary>
    /// Adds a second column for today's count and state, and shows the value and unit on one line.
    /// </summary>
    private static readonly string MediumTemplate = $$"""
        {
          "type": "AdaptiveCard", "$schema": "http://adaptivecards.io/schemas/adaptive-card.json", "version": "1.5",
          "selectAction": { "type": "Action.Execute", "verb": "open" },
          "body": [
        {{NotReadyBlock}},
            { "type": "ColumnSet", "isVisible": "${ready}", "columns": [
              { "type": "Column", "width": "stretch", "items": [
                { "type": "TextBlock", "text": "${label}", "size": "Small", "weight": "Bolder", "isSubtle": true },
                { "type": "TextBlock", "text": "${heroValue} ${heroUnit}", "size": "ExtraLarge", "weight": "Bolder", "color": "Accent", "spacing": "None" },
                { "type": "TextBlock", "text": "${supporting}", "size": "Small", "isSubtle": true, "wrap": true, "maxLines": 2 }
              ] },
              { "type": "Column", "width": "stretch", "separator": true, "items": [
                { "type": "TextBlock", "text": "TODAY", "size": "Small", "weight": "Bolder", "isSubtle": true },
                { "type": "TextBlock", "text": "${todayCount}", "size": "Large", "weight": "Bolder", "spacing": "Small" },
                { "type": "TextBlock", "text": "${todayState}", "size": "Small", "isSubtle": true, "wrap": true, "maxLines": 2 },
                { "type": "TextBlock", "text": "As of ${asOf}", "size": "Small", "isSubtle": true, "isVisible": "${stale}" }
              ] }
            ] }
          ]
        }
        """;

    public void CreateWidget(Microsoft.Windows.Widgets.Providers.WidgetContext widgetContext)
    {
        Update(widgetContext);
    }

    /// <summary>
    /// Nothing is stored per widget, so there is nothing to remove.
    /// </summary>
    public void DeleteWidget(string widgetId, string customState)
    {
    }

    /// <summary>
    /// The open verb launches the protocol URI through the shell, which routes to the registered
    /// handler. A Win32Exception, as when launching fails, is ignored, and the widget is refreshed
    /// either way.
    /// </summary>
    public void OnActionInvoked(Microsoft.Windows.Widgets.Providers.WidgetActionInvokedArgs actionInvokedArgs)
    {
        if (actionInvokedArgs.Verb == "open")
        {
            try
            {
                Process.Start(new ProcessStartInfo(Program.Scheme + ":open") { UseShellExecute = true });
            }
            catch (Win32Exception) { }
        }
        Update(actionInvokedArgs.WidgetContext);
    }

    public void OnWidgetContextChanged(Microsoft.Windows.Widgets.Providers.WidgetContextChangedArgs contextChangedArgs)
    {
        Update(contextChangedArgs.WidgetContext);
    }

    public void Activate(Microsoft.Windows.Widgets.Providers.WidgetContext widgetContext)
    {
        Update(widgetContext);
    }

    public void Deactivate(string widgetId)
    {
    }

    private static void Update(Microsoft.Windows.Widgets.Providers.WidgetContext context)
    {
        // Template and data are rebuilt on every call, so the widget always reflects widget.json
        // as it is now.
        var medium = context.DefinitionId == Medium;
        Microsoft.Windows.Widgets.Providers.WidgetManager.GetDefault().UpdateWidget(
            new Microsoft.Windows.Widgets.Providers.WidgetUpdateRequestOptions(context.Id)
            {
                Template = medium ? MediumTemplate : SmallTemplate,
                Data = Data(),
            });
    }

    private static string Data()
    {
        // Positions matter: values[0] must stay "state" and the last entry "updatedAt", since the
        // flags below index them directly.
        string[] keys = ["state", "title", "message", "label", "heroValue", "heroUnit",
            "supporting", "todayCount", "todayState", "spoken", "asOf", "updatedAt"];
        var values = new string[keys.Length];
        // Every value starts empty, so a missing or unparsable file leaves no value null.
        Array.Fill(values, string.Empty);
        try
        {
            var path = Path.Combine(Program.DataDirectory, "widget.json");
            // A missing file, a permission error or invalid JSON falls into the catch below.
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            for (var index = 0; index < keys.Length; index++)
            {
                // A property that is absent or not a string becomes an empty string.
                values[index] = document.RootElement.TryGetProperty(keys[index], out var value)
                    && value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? value.GetString() ?? string.Empty
                        : string.Empty;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Any state other than "ready" sets ready false and notReady true, so the card shows
            // this title and message instead of the figures.
            values[0] = "setup";
            values[1] = "Almost there";
            values[2] = "Open The Long View to see your numbers here.";
        }

        // Every key is followed by a comma, which stays valid because the three flags always
        // follow. Example:
        // {"state":"ready",...,"updatedAt":"...","ready":true,"notReady":false,"stale":false}.
        var data = new StringBuilder("{");
        for (var index = 0; index < keys.Length; index++)
        {
            data.Append('"').Append(keys[index]).Append("\":").Append(JsonString(values[index])).Append(',');
        }
        data.Append("\"ready\":").Append(values[0] == "ready" ? "true" : "false");
        data.Append(",\"notReady\":").Append(values[0] == "ready" ? "false" : "true");
        data.Append(",\"stale\":").Append(IsStale(values[^1]) ? "true" : "false");
        return data.Append('}').ToString();
    }

    /// <summary>
    /// Stale when updatedAt is empty or unparsable, or more than six hours old. For example, seven
    /// hours ago gives true and shows "As of ...". A time in the future gives a negative difference
    /// and counts as fresh.
    /// </summary>
    private static bool IsStale(string updatedAt) =>
        !DateTimeOffset.TryParse(
            updatedAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var updated)
        || DateTimeOffset.UtcNow - updated > TimeSpan.FromHours(6);

    // Escapes a value as a JSON string for the widget's data.
    private static string JsonString(string value)
    {
        var builder = new StringBuilder(value.Length + 2);
        builder.Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (character < 0x20)
                    {
                        builder.Append("\\u").Append(((int)character).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        builder.Append(character);
                    }
                    break;
            }
        }
        return builder.Append('"').ToString();
    }
}
