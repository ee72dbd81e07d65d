// A stand-in for WebView2 (Microsoft.Web.WebView2.Core) as Checkout.cs uses it, compiled only
// where Windows is not: a browser with no network and no script engine. Every page it loads is
// blank. Its calls complete asynchronously, and its events are raised through the
// SynchronizationContext that was current when Navigate was called, as WebView2 raises them on
// the window's thread. It never navigates by itself.

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2EnvironmentOptions
{
}

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    public static Task<CoreWebView2Environment> CreateWithOptionsAsync(
        string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) =>
        Task.Run(() =>
        {
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        });

    public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(CoreWebView2ControllerWindowReference parentWindow) =>
        Task.Run(() => new CoreWebView2Controller());
}

public sealed class CoreWebView2ControllerWindowReference
{
    private CoreWebView2ControllerWindowReference() { }

    public static CoreWebView2ControllerWindowReference CreateFromWindowHandle(ulong windowHandle) => new();
}

public sealed class CoreWebView2Controller
{
    internal CoreWebView2Controller() { }

    public CoreWebView2 CoreWebView2 { get; } = new();
    public global::Windows.Foundation.Rect Bounds { get; set; }
    public bool IsVisible { get; set; }

    public void NotifyParentWindowPositionChanged()
    {
    }

    /// <summary>A closed browser raises no more events.</summary>
    public void Close() => CoreWebView2.Closed = true;
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
}

public sealed class CoreWebView2
{
    internal CoreWebView2() { }

    internal bool Closed { get; set; }
    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    /// <summary>A blank page asks for no new window.</summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested
    {
        add { }
        remove { }
    }

    public void Navigate(string uri)
    {
        var context = SynchronizationContext.Current ?? new SynchronizationContext();
        context.Post(_ =>
        {
            if (Closed) return;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            context.Post(_ =>
            {
                if (!Closed) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
            }, null);
        }, null);
    }

    /// <summary>A blank page gives no result.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.Run(() => "null");

    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.Run(() => "{}");
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    private CoreWebView2NewWindowRequestedEventArgs() { }

    public string Uri { get; } = string.Empty;
    public bool Handled { get; set; }
}
