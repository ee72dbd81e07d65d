/*
 * Calls the toast command through Program.Main with its output captured, then parses what it
 * prints: a header line naming the app id, group and tag, followed by the toast XML on one line.
 * Title and body text reach the XML escaped. Only choices written as key=label with a nonempty key
 * become buttons, each running the snooze URI for its key.
 */
using System.Xml.Linq;
using Xunit;

namespace TheLongView.Helper.Tests;

public class ToastTests : DataFolderTest
{
    [Fact]
    public void ToastShowsOneNotificationWithAButtonPerChoice()
    {
        var exit = 0;
        var output = Output(() => exit = Program.Main(
            ["toast", "Check in", "Tom & Jerry <3", "A1=Later", "B2=Say \"when\"", "=Skip", "X"]));

        Assert.Equal(0, exit);
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.Equal("notification for JalbeNor.TheLongView, group reminder, tag checkin:", lines[0]);
        // XElement.Parse would fail on an unescaped & or <, so parsing this line also shows the
        // body text was escaped.
        var toast = XElement.Parse(lines[1]);
        Assert.Equal("thelongview-reminder:open", toast.Attribute("launch")?.Value);
        Assert.Equal(["Check in", "Tom & Jerry <3"], toast.Descendants("text").Select(text => text.Value));
        // A choice with no '=' or with an empty key gives no button.
        Assert.Equal(
            ["Later thelongview-reminder:snooze/A1", "Say \"when\" thelongview-reminder:snooze/B2"],
            toast.Descendants("action").Select(action => action.Attribute("content")?.Value + " " + action.Attribute("arguments")?.Value));
    }

    [Fact]
    public void MissingOrUnknownArgumentsExit2()
    {
        // No arguments, toast with only a title, and an unknown command all exit 2.
        Assert.Equal(2, Program.Main([]));
        Assert.Equal(2, Program.Main(["toast", "Check in"]));
        Assert.Equal(2, Program.Main(["show"]));
    }
}
