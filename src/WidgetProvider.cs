/*
 * Hosts a Windows widget provider as a COM local server. WidgetServer.Run registers a
 * WidgetProviderFactory under the provider's CLSID, blocks in Program.Park, and revokes the
 * registration when that returns. Each factory CreateInstance builds a new WidgetProvider and
 * hands back the requested interface. The create, activate, context-change and action callbacks
 * all go through Update, which picks the small or medium AdaptiveCard template by definition id.
 * Update pushes that template with a data string rebuilt from widget.json in
 * Program.DataDirectory, and Data adds the derived ready, notReady, stale and rtl flags the
 * templates bind to.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Windows.Widgets.Providers;

namespace TheLongView.Helper
{
    /// <summary>
    /// Drives our home-screen widget through the Widget Providers surface: one provider,
    /// two AdaptiveCard sizes (Small and Medium), bound to the data the app writes to
    /// data\widget.json.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="WidgetServer.Run"/> registers <see cref="WidgetProviderFactory"/> for this
    /// CLSID and parks until the process ends.
    /// </para>
    /// <para>
    /// The template is chosen from the widget's definition id; every widget id shares the
    /// same Data blob, and the templates read the ready/notReady/stale/rtl flags from it.
    /// </para>
    /// <para>
    /// The "open" verb launches the app through its <c>thelongview-reminder:open</c> route.
    /// Callbacks run off the UI thread; no WinForms controls here.
    /// </para>
    /// </remarks>
    [ComVisible(true)]
    [Guid(ClassId)]
    public sealed class WidgetProvider : IWidgetProvider
    {
        /// <summary>
        /// Shared by the class's Guid attribute and by WidgetServer.Run, so the class object
        /// registered is the one activated under this CLSID; changing it here changes both.
        /// </summary>
        internal const string ClassId = "5E3B6C2A-8F14-4D7B-9A61-2C0F4B7D9E35";

        // Shown while the app has not written usable data yet.
        private const string NotReadyBlock =
            "{ \"type\": \"Container\", \"isVisible\": \"${notReady}\", \"verticalContentAlignment\": \"Center\", \"items\": [\r\n" +
            "  { \"type\": \"TextBlock\", \"text\": \"${title}\", \"weight\": \"Bolder\", \"wrap\": true },\r\n" +
            "  { \"type\": \"TextBlock\", \"text\": \"${message}\", \"isSubtle\": true, \"size\": \"Small\", \"wrap\": true }\r\n" +
            "] }";
        /// <summary>
        /// Both templates put NotReadyBlock first and a ready container after it; Data always
        /// writes ${ready} and ${notReady} as opposite booleans, so exactly one of the two is
        /// visible. The asOfText line shows only while ${stale} is true.
        /// </summary>
        private static readonly string SmallTemplate =
            "{\r\n" +
            "  \"type\": \"AdaptiveCard\", \"$schema\": \"http://adaptivecards.io/schemas/adaptive-card.json\", \"version\": \"1.5\", \"rtl\": \"${rtl}\",\r\n" +
            "  \"selectAction\": { \"type\": \"Action.Execute\", \"verb\": \"open\" },\r\n" +
            "  \"body\": [\r\n" +
            NotReadyBlock + ",\r\n" +
            "    { \"type\": \"Container\", \"isVisible\": \"${ready}\", \"horizontalAlignment\": \"Center\", \"items\": [\r\n" +
            "      { \"type\": \"TextBlock\", \"text\": \"${label}\", \"size\": \"Small\", \"weight\": \"Bolder\", \"isSubtle\": true, \"wrap\": true, \"maxLines\": 2, \"horizontalAlignment\": \"Center\" },\r\n" +
            "      { \"type\": \"TextBlock\", \"text\": \"${heroValue}\", \"size\": \"ExtraLarge\", \"weight\": \"Bolder\", \"color\": \"Accent\", \"horizontalAlignment\": \"Center\", \"spacing\": \"None\" },\r\n" +
            "      { \"type\": \"TextBlock\", \"text\": \"${heroUnit}\", \"isSubtle\": true, \"horizontalAlignment\": \"Center\", \"spacing\": \"None\" },\r\n" +
            "      { \"type\": \"TextBlock\", \"text\": \"${supporting}\", \"size\": \"Small\", \"isSubtle\": true, \"wrap\": true, \"maxLines\": 2, \"horizontalAlignment\": \"Center\" },\r\n" +
            "      { \"type\": \"TextBlock\", \"text\": \"${asOfText}\", \"size\": \"Small\", \"isSubtle\": true, \"wrap\": true, \"maxLines\": 2, \"isVisible\": \"${stale}\", \"horizontalAlignment\": \"Center\", \"spacing\": \"Small\" }\r\n" +
            "    ] }\r\n" +
            "  ]\r\n}";
        /// <summary>
        /// Joins value and unit on one line and adds a second column for the today fields; the
        /// small card never reads todayLabel, todayCount or todayState.
        /// </summary>
        private static readonly string MediumTemplate =
            "{\r\n" +
            "  \"type\": \"AdaptiveCard\", \"$schema\": \"http://adaptivecards.io/schemas/adaptive-card.json\", \"version\": \"1.5\", \"rtl\": \"${rtl}\",\r\n" +
            "  \"selectAction\": { \"type\": \"Action.Execute\", \"verb\": \"open\" },\r\n" +
            "  \"body\": [\r\n" +
            NotReadyBlock + ",\r\n" +
            "    { \"type\": \"ColumnSet\", \"isVisible\": \"${ready}\", \"columns\": [\r\n" +
            "      { \"type\": \"Column\", \"width\": \"stretch\", \"items\": [\r\n" +
            "        { \"type\": \"TextBlock\", \"text\": \"${label}\", \"size\": \"Small\", \"weight\": \"Bolder\", \"isSubtle\": true },\r\n" +
            "        { \"type\": \"TextBlock\", \"text\": \"${heroValue} ${heroUnit}\", \"size\": \"ExtraLarge\", \"weight\": \"Bolder\", \"color\": \"Accent\", \"spacing\": \"None\" },\r\n" +
            "        { \"type\": \"TextBlock\", \"text\": \"${supporting}\", \"size\": \"Small\", \"isSubtle\": true, \"wrap\": true, \"maxLines\": 2 }\r\n" +
            "      ] },\r\n" +
            "      { \"type\": \"Column\", \"width\": \"stretch\", \"separator\": true, \"items\": [\r\n" +
            "        { \"type\": \"TextBlock\", \"text\": \"${todayLabel}\", \"size\": \"Small\", \"weight\": \"Bolder\", \"isSubtle\": true, \"wrap\": true, \"maxLines\": 2 },\r\n" +
            "        { \"type\": \"TextBlock\", \"text\": \"${todayCount}\", \"size\": \"Large\", \"weight\": \"Bolder\", \"spacing\": \"Small\" },\r\n" +
            "        { \"type\": \"TextBlock\", \"text\": \"${todayState}\", \"size\": \"Small\", \"isSubtle\": true, \"wrap\": true, \"maxLines\": 2 },\r\n" +
            "        { \"type\": \"TextBlock\", \"text\": \"${asOfText}\", \"size\": \"Small\", \"isSubtle\": true, \"wrap\": true, \"maxLines\": 2, \"isVisible\": \"${stale}\" }\r\n" +
            "      ] }\r\n" +
            "    ] }\r\n" +
            "  ]\r\n}";

        // Definition id of the medium widget; every other definition gets the small card.
        private const string Medium = "WonBackAndToday";

        /// <summary>
        /// Pushes a card at once, so a new widget does not wait for a later callback to get
        /// content.
        /// </summary>
        public void CreateWidget(WidgetContext widgetContext)
        {
            Update(widgetContext);
        }
        /// <summary>
        /// The provider keeps no per-widget state, so there is nothing to remove here.
        /// </summary>
        public void DeleteWidget(string widgetId, string customState)
        {
        }
        /// <summary>
        /// Only "open" launches anything, but every invoked verb ends in a refresh of the invoking
        /// widget.
        /// </summary>
        public void OnActionInvoked(WidgetActionInvokedArgs actionInvokedArgs)
        {
            if (actionInvokedArgs.Verb == "open")
            {
                // The app's own route brings it up, whether or not it already runs.
                try
                {
                    // UseShellExecute makes the shell resolve the URI scheme through its
                    // registered handler; without it, Process.Start would try to run the string as
                    // an executable. A failed launch throws Win32Exception, which is swallowed so
                    // the refresh below still runs.
                    Process.Start(new ProcessStartInfo("thelongview-reminder:open") { UseShellExecute = true });
                }
                catch (Win32Exception) { }
            }
            Update(actionInvokedArgs.WidgetContext);
        }
        public void OnWidgetContextChanged(WidgetContextChangedArgs contextChangedArgs)
        {
            Update(contextChangedArgs.WidgetContext);
        }
        public void Activate(WidgetContext widgetContext)
        {
            Update(widgetContext);
        }
        /// <summary>
        /// Nothing to stop, since updates are pushed only from callbacks and no timer or per-widget
        /// resource exists.
        /// </summary>
        public void Deactivate(string widgetId)
        {
        }

        // Rebuilds the widget from the app's data file, choosing the template by definition id.
        private static void Update(WidgetContext context)
        {
            // Exact, case-sensitive match; any other definition id, including an unknown one, gets
            // the small card.
            bool medium = context.DefinitionId == Medium;
            // Data() re-reads the file on every call, so each callback shows whatever the app last
            // wrote.
            WidgetManager.GetDefault().UpdateWidget(new WidgetUpdateRequestOptions(context.Id)
            {
                Template = medium ? MediumTemplate : SmallTemplate,
                Data = Data()
            });
        }

        private static string Data()
        {
            // Order matters: index 0 must stay "state" because the ready test and the setup
            // fallback use indexes 0 to 2. "updatedAt" must stay last because IsStale reads
            // values[values.Length - 1].
            string[] names = { "state", "title", "message", "label", "heroValue", "heroUnit",
                               "supporting", "todayCount", "todayState",
                               "spoken", "asOf", "asOfText", "todayLabel", "updatedAt" };
            string[] values = new string[names.Length];
            // Every value starts empty, so a missing or malformed file leaves no value null.
            Array.Fill(values, string.Empty);
            // Stays null unless the file holds a JSON boolean, and is then written as JSON null.
            bool? rtl = null;
            try
            {
                // A missing file or folder raises an IOException and bad JSON raises a
                // JsonException; both land in the catch below.
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(Path.Combine(Program.DataDirectory, "widget.json"))))
                {
                    JsonElement flag;
                    // Only the JSON literals true and false count; a string "true" or the number 1
                    // leaves rtl null.
                    if (document.RootElement.TryGetProperty("rtl", out flag)
                        && (flag.ValueKind == JsonValueKind.True || flag.ValueKind == JsonValueKind.False))
                    {
                        rtl = flag.GetBoolean();
                    }
                    for (int index = 0; index < names.Length; index++)
                    {
                        JsonElement element;
                        // Only string values are taken; a non-string value becomes empty, so
                        // "todayCount": 3 shows nothing and must be written as "3".
                        values[index] = document.RootElement.TryGetProperty(names[index], out element)
                                        && element.ValueKind == JsonValueKind.String
                            ? element.GetString() ?? string.Empty : string.Empty;
                    }
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException)
            {
                // The read or parse failed before any field was read, so the rest stay empty;
                // state "setup" is not "ready", which makes notReady true and shows this title and
                // message.
                values[0] = "setup";
                values[1] = "Almost there";
                values[2] = "Open The Long View to see your numbers here.";
            }
            // A blank asOfText is derived from asOf, e.g. asOf "9:41" gives "As of 9:41".
            int asOfText = Array.IndexOf(names, "asOfText");
            if (string.IsNullOrWhiteSpace(values[asOfText]))
            {
                values[asOfText] = "As of " + values[Array.IndexOf(names, "asOf")];
            }
            int todayLabel = Array.IndexOf(names, "todayLabel");
            if (string.IsNullOrWhiteSpace(values[todayLabel]))
            {
                values[todayLabel] = "TODAY";
            }
            // Each field is written with a trailing comma, which stays valid JSON because the
            // ready flag always follows.
            StringBuilder json = new StringBuilder("{");
            for (int index = 0; index < names.Length; index++)
            {
                json.Append('"').Append(names[index]).Append("\":").Append(JsonString(values[index])).Append(',');
            }
            // Ready only when state is exactly "ready"; an empty, "setup" or any other state shows
            // the not-ready block.
            json.Append("\"ready\":").Append(values[0] == "ready" ? "true" : "false");
            json.Append(",\"notReady\":").Append(values[0] == "ready" ? "false" : "true");
            json.Append(",\"stale\":").Append(IsStale(values[values.Length - 1]) ? "true" : "false");
            json.Append(",\"rtl\":").Append(rtl == null ? "null" : rtl.Value ? "true" : "false");
            return json.Append('}').ToString();
        }

        /// <summary>
        /// Stale when updatedAt is empty or unparsable, or more than six hours old. Updated seven
        /// hours ago gives true, five hours ago gives false, and a future time gives a negative age
        /// and so false.
        /// </summary>
        private static bool IsStale(string updatedAt)
        {
            DateTimeOffset updated;
            return !DateTimeOffset.TryParse(updatedAt, System.Globalization.CultureInfo.InvariantCulture,
                                            System.Globalization.DateTimeStyles.RoundtripKind, out updated)
                || DateTimeOffset.UtcNow - updated > TimeSpan.FromHours(6);
        }

        /// <summary>
        /// Wraps the value in quotes and escapes what JSON forbids raw in a string; all other
        /// characters, non-ASCII included, are copied as they are.
        /// </summary>
        private static string JsonString(string value)
        {
            StringBuilder escaped = new StringBuilder(value.Length + 2).Append('"');
            foreach (char source in value)
            {
                switch (source)
                {
                    case '"': escaped.Append("\\\""); break;
                    case '\\': escaped.Append("\\\\"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\t': escaped.Append("\\t"); break;
                    default:
                        if (source < 0x20)
                        {
                            escaped.Append("\\u").Append(((int)source).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            escaped.Append(source);
                        }
                        break;
                }
            }
            return escaped.Append('"').ToString();
        }
    }

    /// <summary>
    /// The class factory registered for the provider's CLSID; each CreateInstance hands out
    /// a new <see cref="WidgetProvider"/>.
    /// </summary>
    [ComVisible(true)]
    internal sealed class WidgetProviderFactory : IClassFactory
    {
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);

        /// <summary>
        /// Aggregation is refused outright, so instance is zeroed first for that early return.
        /// </summary>
        public int CreateInstance(IntPtr outer, ref Guid riid, out IntPtr instance)
        {
            instance = IntPtr.Zero;
            if (outer != IntPtr.Zero)
            {
                return CLASS_E_NOAGGREGATION;
            }
            // GetIUnknownForObject adds one reference and a successful QueryInterface adds
            // another. The finally releases the first, leaving the caller owning only the returned
            // pointer. Any QueryInterface failure is reported as E_NOINTERFACE.
            IntPtr unknown = Marshal.GetIUnknownForObject(new WidgetProvider());
            try
            {
                return Marshal.QueryInterface(unknown, in riid, out instance) == 0 ? 0 : E_NOINTERFACE;
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Lock counts are ignored; the server's lifetime is set by Program.Park in
        /// WidgetServer.Run, not by locks.
        /// </summary>
        public int LockServer(bool doLock)
        {
            return 0;
        }
    }

    internal static class WidgetServer
    {
        private const uint CLSCTX_LOCAL_SERVER = 0x4;
        private const uint REGCLS_MULTIPLEUSE = 0x1;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(
            ref Guid rclsid,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnk,
            uint dwClsContext,
            uint flags,
            out uint lpdwRegister);

        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint dwRegister);

        /// <summary>
        /// Registers the provider's class factory as a local, multiple-use COM server and
        /// parks until the process ends; returns 1 if registration fails.
        /// </summary>
        internal static int Run()
        {
            Guid clsid = new Guid(WidgetProvider.ClassId);
            WidgetProviderFactory factory = new WidgetProviderFactory();
            // With multiple-use registration, one registered factory serves every activation while
            // the process is parked.
            int hr = CoRegisterClassObject(ref clsid, factory, CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE, out uint cookie);
            if (hr != 0)
            {
                // Logs the HRESULT as eight hex digits and returns 1 without parking.
                Program.Log($"widget server: CoRegisterClassObject 0x{hr:x8}");
                return 1;
            }
            try
            {
                // The class object stays registered only while this call blocks.
                Program.Park();
            }
            finally
            {
                // Revoking in finally drops the registration even if Park throws.
                CoRevokeClassObject(cookie);
            }
            return 0;
        }
    }
}
