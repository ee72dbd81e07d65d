/*
 * Shows a checkout page in a hidden Win32 window that hosts WebView2, then returns an exit code
 * that tells how the session ended. Run checks the URL, creates the window and installs
 * WindowContext so that awaited continuations resume on this thread through WM_APP. It then starts
 * StartAsync and pumps messages until WM_DESTROY posts quit. Finish records a code in the static
 * result and posts WM_CLOSE, which closes the controller and destroys the window. If the user
 * closes the window, result keeps its initial Closed value.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.Web.WebView2.Core;

namespace TheLongView.Helper;

[SupportedOSPlatform("windows10.0.17763.0")]
static class Checkout
{
    /// <summary>
    /// Exit codes returned by Run, alongside 2 for a rejected URL and 1 for an unexpected setup
    /// failure.
    /// </summary>
    internal const int Paid = 0;
    internal const int Closed = 3;
    internal const int NoRuntime = 4;
    const int RuntimeMissing = unchecked((int)0x80070002);
    const string SuccessPrefix = "https://app.example/billing-success";
    /// <summary>
    /// Callbacks queued by WindowContext.Post and run on the window thread when WM_APP arrives.
    /// </summary>
    static readonly ConcurrentQueue<Action> Pending = new();
    static readonly IntPtr IDC_ARROW = new(32512);
    /// <summary>
    /// Starts as Closed, so a window closed by the user without Finish reports Closed.
    /// </summary>
    static int result = Closed;
    static IntPtr window;
    static CoreWebView2Controller? controller;
    /// <summary>
    /// Holds the window procedure delegate so the garbage collector cannot reclaim it while native
    /// code calls its function pointer.
    /// </summary>
    static WndProc? keepAlive;
    /// <summary>
    /// Set on the first successful navigation so that the window is revealed once.
    /// </summary>
    static bool shown;
    const uint WM_SIZE = 0x0005;
    const uint WM_DESTROY = 0x0002;
    const uint WM_CLOSE = 0x0010;
    const uint WM_APP = 0x8000;
    const uint WS_OVERLAPPEDWINDOW = 0x00CF0000;
    const int SW_SHOW = 5;
    const int SM_CXSCREEN = 0;
    const int SM_CYSCREEN = 1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern ushort RegisterClassExW(ref WNDCLASSEX windowClass);

    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr handle, out RECT rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateWindowExW(uint exStyle, string className, string windowName,
        uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu,
        IntPtr instance, IntPtr param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool SetWindowTextW(IntPtr handle, string text);

    [DllImport("user32.dll")]
    static extern IntPtr DefWindowProcW(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern int GetMessageW(out MSG message, IntPtr handle, uint min, uint max);

    [DllImport("user32.dll")]
    static extern bool TranslateMessage(ref MSG message);

    [DllImport("user32.dll")]
    static extern IntPtr DispatchMessageW(ref MSG message);

    [DllImport("user32.dll")]
    static extern bool PostMessageW(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll")]
    static extern bool DestroyWindow(IntPtr handle);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr handle, int command);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr handle);

    [DllImport("user32.dll")]
    static extern bool GetClientRect(IntPtr handle, out RECT rect);

    [DllImport("user32.dll")]
    static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    static extern IntPtr LoadCursorW(IntPtr instance, IntPtr name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr GetModuleHandleW(string? moduleName);

    public static int Run(string url, string title)
    {
        // Ordinal comparison, so prefixes match case-sensitively. A rejected URL returns 2 before
        // any window exists.
        if (!url.StartsWith("https://checkout.stripe.com/", StringComparison.Ordinal)
            && !url.StartsWith(SuccessPrefix, StringComparison.Ordinal))
        {
            return 2;
        }
        window = CreateMainWindow(title);
        // Must be set before StartAsync so its awaits resume here through Pending rather than on a
        // thread-pool thread.
        SynchronizationContext.SetSynchronizationContext(new WindowContext());
        // The task is discarded because StartAsync catches its own exceptions and reports them
        // through Finish.
        _ = StartAsync(url);
        // GetMessageW returns 0 for WM_QUIT and -1 on error, so the loop ends on either.
        while (GetMessageW(out var message, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessageW(ref message);
        }
        return result;
    }

    static async Task StartAsync(string url)
    {
        try
        {
            // A fixed user data folder under local app data, so WebView2 profile data persists
            // between runs.
            var folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "TheLongView", "Checkout");
            // Passing an empty browser folder makes WebView2 use the installed runtime.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                string.Empty, folder, new CoreWebView2EnvironmentOptions());
            controller = await environment.CreateCoreWebView2ControllerAsync(
                CoreWebView2ControllerWindowReference.CreateFromWindowHandle((ulong)window));
            // Sizes the view to the client area while the window is still hidden.
            Resize();
            var view = controller.CoreWebView2;
            view.Settings.AreDevToolsEnabled = false;
            view.NavigationStarting += (_, e) =>
            {
                // The success page is never loaded: navigation is cancelled and Finish(Paid)
                // closes the window.
                if (e.Uri.StartsWith(SuccessPrefix, StringComparison.Ordinal))
                {
                    e.Cancel = true;
                    Finish(Paid);
                }
            };
            view.NewWindowRequested += (_, e) =>
            {
                // Pop-ups are loaded into the same view instead of opening another window.
                e.Handled = true;
                view.Navigate(e.Uri);
            };
            view.NavigationCompleted += (_, e) =>
            {
                // Failed navigations leave the window hidden, and later successes do nothing once
                // shown is set.
                if (shown || !e.IsSuccess)
                {
                    return;
                }
                shown = true;
                ShowWindow(window, SW_SHOW);
                SetForegroundWindow(window);
                if (controller != null)
                {
                    controller.IsVisible = true;
                    Resize();
                    controller.NotifyParentWindowPositionChanged();
                }
                // When this variable names a path, "loaded" is written there after the first page
                // shows. Write errors are ignored.
                var signal = Environment.GetEnvironmentVariable("TLV_CHECKOUT_SIGNAL");
                if (!string.IsNullOrEmpty(signal))
                {
                    try { File.WriteAllText(signal, "loaded"); } catch { }
                }
            };
            // Runs only when the variable is exactly "1".
            if (Environment.GetEnvironmentVariable("TLV_CHECKOUT_AUTOCLICK") == "1")
            {
                _ = AutoClickAsync(view);
            }
            view.Navigate(url);
        }
        catch (COMException failure) when (failure.HResult == RuntimeMissing)
        {
            // RuntimeMissing maps to NoRuntime. Any other exception is logged and ends with code
            // 1.
            Finish(NoRuntime);
        }
        catch (Exception failure)
        {
            Program.Log(failure.ToString());
            Finish(1);
        }
    }

    static async Task AutoClickAsync(CoreWebView2 view)
    {
        // Returns '' when no enabled submit or matching button exists. Otherwise it scrolls the
        // button into view and returns its centre as "x,y" in viewport pixels.
        const string script = """
            (()=>{const b=document.querySelector('.SubmitButton,button[type=submit]')||[...document.querySelectorAll('button')].find(x=>/subscribe|pay|start trial/i.test(x.innerText));if(!b||b.disabled)return '';b.scrollIntoView({block:'center'});const r=b.getBoundingClientRect();return Math.round(r.left+r.width/2)+','+Math.round(r.top+r.height/2)})()
            """;
        // Up to 25 tries 3 seconds apart, about 75 seconds. Any exception skips to the next try.
        for (var attempt = 0; attempt < 25; attempt++)
        {
            await Task.Delay(3000);
            try
            {
                // ExecuteScriptAsync returns JSON, so a string arrives quoted: "\"280,412\""
                // becomes 280,412.
                var location = (await view.ExecuteScriptAsync(script)).Trim('"');
                if (location.Length == 0)
                {
                    continue;
                }
                var values = location.Split(',');
                var x = double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture);
                var y = double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture);
                await Task.Delay(800);
                // Move, press and release at the same point form one left click. After the
                // sequence is dispatched, the method returns.
                foreach (var type in new[] { "mouseMoved", "mousePressed", "mouseReleased" })
                {
                    var detail = "{\"type\":\"" + type
                        + "\",\"x\":" + x.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ",\"y\":" + y.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ",\"button\":\"left\",\"clickCount\":1}";
                    await view.CallDevToolsProtocolMethodAsync(
                        "Input.dispatchMouseEvent", detail);
                }
                return;
            }
            catch { }
        }
    }

    /// <summary>
    /// The code is stored before WM_CLOSE is posted. Teardown then runs from the message loop after
    /// the current handler returns. A later call overwrites the code.
    /// </summary>
    static void Finish(int code)
    {
        result = code;
        PostMessageW(window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
    }

    static void Resize()
    {
        // WM_SIZE can arrive before the controller exists.
        if (controller == null)
        {
            return;
        }
        GetClientRect(window, out var rect);
        // Fills the whole client area. A client rect of 0,0,544,741 gives bounds of 544 by 741.
        controller.Bounds = new Rect(
            0, 0, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    static IntPtr CreateMainWindow(string title)
    {
        keepAlive = Procedure;
        var instance = GetModuleHandleW(null);
        var windowClass = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(keepAlive),
            hInstance = instance,
            hCursor = LoadCursorW(IntPtr.Zero, IDC_ARROW),
            lpszClassName = "TheLongViewCheckout"
        };
        RegisterClassExW(ref windowClass);
        // Centred on the primary screen by default. With a 1920-pixel width, left is (1920-560)/2
        // = 680. Max(0) keeps it on smaller screens.
        var (width, height) = (560, 780);
        var left = Math.Max(0, (GetSystemMetrics(SM_CXSCREEN) - width) / 2);
        var top = Math.Max(0, (GetSystemMetrics(SM_CYSCREEN) - height) / 2);
        // Centres over the current foreground window, clamped to the screen. An owner spanning 100
        // to 900 gives left = (1000-560)/2 = 220.
        var owner = GetForegroundWindow();
        if (owner != IntPtr.Zero && GetWindowRect(owner, out var ownerRect))
        {
            left = Math.Max(0, Math.Min(GetSystemMetrics(SM_CXSCREEN) - width,
                (ownerRect.Left + ownerRect.Right - width) / 2));
            top = Math.Max(0, Math.Min(GetSystemMetrics(SM_CYSCREEN) - height,
                (ownerRect.Top + ownerRect.Bottom - height) / 2));
        }
        // Created without WS_VISIBLE. It stays hidden until NavigationCompleted shows it.
        var handle = CreateWindowExW(0, windowClass.lpszClassName!, title, WS_OVERLAPPEDWINDOW,
            left, top, width, height, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
        SetWindowTextW(handle, title);
        return handle;
    }

    static IntPtr Procedure(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam)
    {
        switch (message)
        {
            case WM_APP:
                // Drains the whole queue, so one message may run several callbacks and later
                // WM_APP messages may find it empty.
                while (Pending.TryDequeue(out var action))
                {
                    action();
                }
                return IntPtr.Zero;
            case WM_SIZE:
                Resize();
                return IntPtr.Zero;
            // Closes the controller before destroying the window. WM_DESTROY then posts quit,
            // which ends Run's loop.
            case WM_CLOSE:
                controller?.Close();
                DestroyWindow(handle);
                return IntPtr.Zero;
            case WM_DESTROY:
                PostQuitMessage(0);
                return IntPtr.Zero;
            default:
                return DefWindowProcW(handle, message, wParam, lParam);
        }
    }

    /// <summary>
    /// Post queues the callback and wakes the loop with WM_APP. CreateCopy returns the same
    /// instance, so every capture shares Pending.
    /// </summary>
    sealed class WindowContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state)
        {
            Pending.Enqueue(() => callback(state));
            PostMessageW(window, WM_APP, IntPtr.Zero, IntPtr.Zero);
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    delegate IntPtr WndProc(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Field order matches Win32 WNDCLASSEXW. The Unicode charset marshals the strings as UTF-16
    /// pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASSEX
    {
        public uint cbSize, style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public IntPtr hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName, lpszClassName;
        public IntPtr hIconSm;
    }

    /// <summary>
    /// Matches Win32 MSG, with the POINT member split into ptX and ptY.
    /// </summary>
    struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int ptX, ptY; }
    struct RECT { public int Left, Top, Right, Bottom; }
}
