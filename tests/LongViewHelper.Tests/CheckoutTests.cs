/*
 * Runs the built helper as its own process with the checkout command, a URL and the window title.
 * It checks the exit code, the standard output and a signal file whose path is passed in
 * TLV_CHECKOUT_SIGNAL. Exit 3 means the page was shown and then closed, 0 means a success address
 * was reached without a window, and 2 means the address was refused.
 */
using System.Diagnostics;
using Xunit;

namespace TheLongView.Helper.Tests;

/// <summary>
/// checkout keeps static state, so each run is a process of the built program, on the user32 and
/// WebView2 stand-ins. The window stand-in closes the window when its standard input ends.
/// </summary>
public class CheckoutTests : DataFolderTest
{
    private readonly string signal;

    public CheckoutTests() => signal = Path.Combine(Folder, "signal.txt");

    private (int Exit, string Output) Checkout(string url)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LongViewHelper"), ["checkout", url, "Subscribe"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["TLV_CHECKOUT_SIGNAL"] = signal },
        };
        using var process = Process.Start(start)!;
        // Input is closed before output is read, so the child never waits on it. Reading all
        // output before WaitForExit keeps a full pipe from blocking the child.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        // The 30-second limit turns a hung window into a failed assertion rather than a stuck test
        // run.
        Assert.True(process.WaitForExit(30_000));
        return (process.ExitCode, output);
    }

    [Fact]
    public void TheCheckoutPageIsShownCentredAndExits3WhenClosed()
    {
        var (exit, output) = Checkout("https://checkout.stripe.com/c/pay/cs_test_1");

        Assert.Equal(3, exit);
        // Only the start of the output is checked, so later lines printed by the window do not
        // matter.
        Assert.StartsWith("window \"Subscribe\" shown at 680,150, 560x780", output);
        Assert.Equal("loaded", File.ReadAllText(signal));
    }

    [Fact]
    public void TheSuccessAddressExits0WithoutShowingTheWindow()
    {
        var (exit, output) = Checkout("https://app.example/billing-success?session_id=1");

        Assert.Equal(0, exit);
        Assert.Equal("", output);
        Assert.False(File.Exists(signal));
    }

    [Theory]
    [InlineData("http://checkout.stripe.com/c/pay/cs_test_1")]
    [InlineData("https://checkout.stripe.com.example/")]
    public void AnotherAddressExits2(string url)
    {
        // Both a plain http scheme and a host that merely begins with the checkout host are
        // refused.
        Assert.Equal(2, Checkout(url).Exit);
    }
}
