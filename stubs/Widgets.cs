// A stand-in for the Windows App SDK's widget provider API (Microsoft.Windows.Widgets.Providers),
// compiled only where Windows is not. The widget host that would call a provider is not here: a
// host (see examples/WidgetHost.cs) creates the contexts and arguments itself, and the stand-in
// widget board writes each update to standard output.

namespace Microsoft.Windows.Widgets.Providers;

public interface IWidgetProvider
{
    void CreateWidget(WidgetContext widgetContext);
    void DeleteWidget(string widgetId, string customState);
    void OnActionInvoked(WidgetActionInvokedArgs actionInvokedArgs);
    void OnWidgetContextChanged(WidgetContextChangedArgs contextChangedArgs);
    void Activate(WidgetContext widgetContext);
    void Deactivate(string widgetId);
}

public sealed class WidgetContext(string id, string definitionId)
{
    public string Id { get; } = id;
    public string DefinitionId { get; } = definitionId;
}

public sealed class WidgetActionInvokedArgs(string verb, WidgetContext widgetContext)
{
    public string Verb { get; } = verb;
    public WidgetContext WidgetContext { get; } = widgetContext;
}

public sealed class WidgetContextChangedArgs(WidgetContext widgetContext)
{
    public WidgetContext WidgetContext { get; } = widgetContext;
}

public sealed class WidgetUpdateRequestOptions(string widgetId)
{
    public string WidgetId { get; } = widgetId;
    public string? Template { get; set; }
    public string? Data { get; set; }
}

/// <summary>The stand-in widget board: each update is written to standard output.</summary>
public sealed class WidgetManager
{
    private static readonly WidgetManager Board = new();

    public static WidgetManager GetDefault() => Board;

    public void UpdateWidget(WidgetUpdateRequestOptions options)
    {
        Console.WriteLine($"widget {options.WidgetId} updated");
        Console.WriteLine("template: " + options.Template);
        Console.WriteLine("data: " + options.Data);
    }
}
