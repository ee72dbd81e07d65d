// A stand-in for the parts of the Windows Runtime that the helper calls (Windows.Foundation,
// Windows.Data.Xml.Dom, Windows.UI.Notifications, Windows.ApplicationModel and
// Windows.Management.Deployment), compiled only where Windows is not. Its notification centre
// writes each notification to standard output; this host has no package identity and no package
// deployment.

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);
}

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        internal System.Xml.XmlDocument Content { get; } = new();

        /// <summary>Throws System.Xml.XmlException on XML that is not well formed.</summary>
        public void LoadXml(string xml) => Content.LoadXml(xml);
    }
}

namespace Windows.UI.Notifications
{
    using Windows.ApplicationModel;
    using Windows.Data.Xml.Dom;

    public sealed class ToastNotification(XmlDocument content)
    {
        internal XmlDocument Content { get; } = content;
        public string Tag { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
    }

    public static class ToastNotificationManager
    {
        /// <summary>The notifier of the calling package, so it throws in a process with no package identity.</summary>
        public static ToastNotifier CreateToastNotifier() => CreateToastNotifier(Package.Current.Id.FullName);

        public static ToastNotifier CreateToastNotifier(string applicationId) => new(applicationId);
    }

    /// <summary>The stand-in notification centre: each notification is written to standard output.</summary>
    public sealed class ToastNotifier
    {
        private readonly string applicationId;

        internal ToastNotifier(string applicationId) => this.applicationId = applicationId;

        public void Show(ToastNotification notification)
        {
            Console.WriteLine($"notification for {applicationId}, group {notification.Group}, tag {notification.Tag}:");
            Console.WriteLine(notification.Content.Content.OuterXml);
        }
    }
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private Package() { }

        /// <summary>A process here has no package identity, like an unpackaged one on Windows.</summary>
        public static Package Current => throw new InvalidOperationException("The process has no package identity.");

        public PackageId Id { get; } = new();
    }

    public sealed class PackageId
    {
        public string Name { get; } = string.Empty;
        public string FullName { get; } = string.Empty;
        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public ushort Major, Minor, Build, Revision;
    }
}

namespace Windows.Management.Deployment
{
    using Windows.ApplicationModel;

    /// <summary>This host has no package deployment: no package is installed and none can be added or removed.</summary>
    public sealed class PackageManager
    {
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId) => [];

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName) => [];

        public Task<DeploymentResult> RemovePackageAsync(string packageFullName) => Task.FromResult(Unsupported());

        public Task<DeploymentResult> AddPackageByUriAsync(Uri packageUri, AddPackageOptions options) => Task.FromResult(Unsupported());

        private static DeploymentResult Unsupported() =>
            new() { ExtendedErrorCode = new PlatformNotSupportedException("This host has no package deployment.") };
    }

    public sealed class AddPackageOptions
    {
        public Uri? ExternalLocationUri { get; set; }
    }

    public sealed class DeploymentResult
    {
        public Exception? ExtendedErrorCode { get; init; }
    }
}
