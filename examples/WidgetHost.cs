#:project ../src/LongViewHelper.csproj
// Does the widget host's part, which Windows does for the helper: it creates the provider as
// WidgetProviderFactory does and calls it as the host would. The stand-in widget board prints
// each update. Run it from the project's root with `dotnet run examples/WidgetHost.cs`.
using Microsoft.Windows.Widgets.Providers;
using TheLongView.Helper;

var provider = new WidgetProvider();
var medium = new WidgetContext("1", "WonBackAndToday");
var small = new WidgetContext("2", "WonBack");

provider.CreateWidget(medium);
provider.CreateWidget(small);
provider.OnActionInvoked(new WidgetActionInvokedArgs("open", small));
provider.OnWidgetContextChanged(new WidgetContextChangedArgs(medium));
provider.DeleteWidget(small.Id, string.Empty);
