/*
 * Plain containers that mirror the Identity, Properties and Dependencies sections of an MSIX
 * manifest.
 */
namespace AppV_SelfServe.Classes
{
    /// <summary>
    /// What Msix_AppXManifest reads from an AppxManifest.xml.
    /// </summary>
    public class MsixAppXManifest
    {
        /// <summary>
        /// Version is kept as a string, and this class does not parse it.
        /// </summary>
        public class Identity
        {
            public string Name;
            public string Publisher;
            public string Version;
            public string ProcessorArchitecture;
        }

        public class Properties
        {
            public string DisplayName;
            public string PublisherDisplayName;
            public string Description;
            public string Logo;
        }

        public class TargetDeviceFamily
        {
            public string Name;
            public string MinVersion;
            public string MaxVersionTested;
        }

        public class Dependencies
        {
            public TargetDeviceFamily TargetDeviceFamily = new TargetDeviceFamily();
        }

        /// <summary>
        /// Every nested part is created up front, so code can set, say,
        /// Dependencies.TargetDeviceFamily.MinVersion on a new Manifest without null checks.
        /// </summary>
        public class Manifest
        {
            public Identity identity = new Identity();
            public Properties properties = new Properties();
            public Dependencies Dependencies = new Dependencies();
        }
    }
}
