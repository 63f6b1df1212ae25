// Stand-in for Windows' Appx module type (Microsoft.Windows.Appx.PackageManager.Commands.AppxPackage), which
// is not on NuGet: a package as Get-AppxPackage returns it. Used only when not building on Windows.
namespace Microsoft.Windows.Appx.PackageManager.Commands
{
    public class AppxPackage
    {
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string PublisherId { get; set; }
        public string Architecture { get; set; }
        public string Version { get; set; }
        public string PackageFullName { get; set; }
        public string PackageFamilyName { get; set; }
        public string InstallLocation { get; set; }
        public string MainPackageName { get; set; }
        public AppxPackage[] Dependencies { get; set; }
    }
}
