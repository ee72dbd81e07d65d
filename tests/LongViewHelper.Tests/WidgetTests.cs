/*
 * Drives WidgetProvider as the widget host would and reads back each printed update: the card
 * template comes first and the data JSON follows a data: line. Write puts widget.json in the data
 * directory, Data asks for a small widget and parses its data, and Ago gives an ISO time some
 * hours back. The tests cover which template each definition id gets, the fallbacks for a missing
 * or broken file, how values are typed and escaped, when the card counts as stale, and the
 * factory's refusal of an outer object.
 */
using System.Text.Json;
using Microsoft.Windows.Widgets.Providers;
using Xunit;

namespace TheLongView.Helper.Tests;

/// <summary>The widget provider as the widget host calls it; the stand-in widget board prints each update.</summary>
public class WidgetTests : DataFolderTest
{
    private readonly WidgetProvider provider = new();

    /// <summary>
    /// Each call creates widget 7 anew and returns everything printed meanwhile, so the update
    /// reflects widget.json as it stands at that moment.
    /// </summary>
    private string Update(string definitionId) => Output(() => provider.CreateWidget(new WidgetContext("7", definitionId)));

    /// <summary>
    /// Seven is the length of the newline plus "data: ", so parsing starts right at the JSON, which
    /// must run to the end of the update.
    /// </summary>
    private static JsonElement DataOf(string update) => JsonDocument.Parse(update[(update.IndexOf("\ndata: ") + 7)..]).RootElement;

    private void Write(string file)
    {
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(Path.Combine(DataDirectory, "widget.json"), file);
    }

    /// <summary>The data a small widget gets when widget.json holds the file, or when there is none.</summary>
    private JsonElement Data(string? file)
    {
        if (file is not null) Write(file);
        return DataOf(Update("WonBack"));
    }

    /// <summary>
    /// The round-trip "o" format matches a freshly written updatedAt. For example, Ago(7) gives a
    /// time seven hours before now.
    /// </summary>
    private static string Ago(double hours) => DateTimeOffset.UtcNow.AddHours(-hours).ToString("o");

    [Fact]
    public void TheMediumDefinitionGetsTheMediumCardAndAnyOtherTheSmallOne()
    {
        Write($$"""{"state":"ready","label":"Won back","heroValue":"3.5","updatedAt":"{{Ago(0)}}","rtl":false}""");

        var medium = Update("WonBackAndToday");
        var small = Update("WonBack");

        Assert.StartsWith("widget 7 updated", medium);
        // The medium template shows the value together with its unit, while the small one binds
        // only the value.
        Assert.Contains("${heroValue} ${heroUnit}", medium);
        Assert.DoesNotContain("${heroValue} ${heroUnit}", small);
        Assert.Contains("\"text\": \"${heroValue}\"", small);
        foreach (var data in new[] { DataOf(medium), DataOf(small) })
        {
            Assert.Equal("Won back", data.GetProperty("label").GetString());
            Assert.Equal("3.5", data.GetProperty("heroValue").GetString());
            // A state of ready gives ready true and notReady false.
            Assert.True(data.GetProperty("ready").GetBoolean());
            Assert.False(data.GetProperty("notReady").GetBoolean());
            Assert.False(data.GetProperty("stale").GetBoolean());
            Assert.False(data.GetProperty("rtl").GetBoolean());
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"state\":")]
    public void WithoutAReadableFileTheCardAsksToOpenTheApp(string? file)
    {
        // Cut-off JSON is handled the same as a missing file, giving the setup card.
        var data = Data(file);

        Assert.Equal("setup", data.GetProperty("state").GetString());
        Assert.Equal("Almost there", data.GetProperty("title").GetString());
        Assert.True(data.GetProperty("notReady").GetBoolean());
        Assert.False(data.GetProperty("ready").GetBoolean());
    }

    [Fact]
    public void TheEarlierProviderAlsoAsksToOpenTheAppWithoutAFile()
    {
        var update = Output(() => new EarlierWidgetProvider().CreateWidget(new WidgetContext("7", "WonBack")));

        Assert.Equal("Almost there", DataOf(update).GetProperty("title").GetString());
    }

    [Fact]
    public void ValuesAreStringsWithFallbacksAndEscapedControlCharacters()
    {
        var data = Data("""{"state":"setup","todayCount":2,"asOf":"9:40","supporting":"a \"b\" \\ c\nd\te\u0001"}""");

        // A todayCount given as a JSON number comes out as empty text, because every data value is
        // a string.
        Assert.Equal("", data.GetProperty("todayCount").GetString());
        // asOf 9:40 becomes "As of 9:40", and a missing todayLabel falls back to TODAY.
        Assert.Equal("As of 9:40", data.GetProperty("asOfText").GetString());
        Assert.Equal("TODAY", data.GetProperty("todayLabel").GetString());
        // Quotes, backslash, newline, tab and U+0001 all survive, so the printed data must escape
        // them to stay valid JSON.
        Assert.Equal("a \"b\" \\ c\nd\te\u0001", data.GetProperty("supporting").GetString());
        Assert.False(data.GetProperty("ready").GetBoolean());
        Assert.True(data.GetProperty("notReady").GetBoolean());
    }

    [Theory]
    [InlineData("true", "True")]
    [InlineData("\"true\"", "Null")]
    public void RtlIsSetOnlyByAJsonBoolean(string rtl, string expected)
    {
        // Only a JSON true sets rtl; the string "true" leaves rtl null.
        Assert.Equal(expected, Data($$"""{"rtl":{{rtl}}}""").GetProperty("rtl").ValueKind.ToString());
    }

    [Theory]
    [InlineData("last week", true)]
    [InlineData(7.0, true)]
    [InlineData(5.0, false)]
    public void TheCardIsStaleWithoutAnUpdateInSixHours(object updatedAt, bool stale)
    {
        // Numbers are hours ago and text passes through as written. An unparseable time counts as
        // stale, as 7 hours does, while 5 hours does not.
        var time = updatedAt is double hours ? Ago(hours) : updatedAt;

        Assert.Equal(stale, Data($$"""{"updatedAt":"{{time}}"}""").GetProperty("stale").GetBoolean());
    }

    [Fact]
    public void TheFactoryRefusesAnOuterUnknown()
    {
        var unknown = new Guid("00000000-0000-0000-C000-000000000046");

        // A nonzero outer pointer is refused with this error code and a zero instance.
        Assert.Equal(unchecked((int)0x80040110), new WidgetProviderFactory().CreateInstance(new IntPtr(1), ref unknown, out var instance));
        Assert.Equal(IntPtr.Zero, instance);
    }
}
