// Stand-in for the App-V client and Windows' Appx deployment cmdlets, run by the PowerShell stand-in.
// They do their work on a client state kept as XML files in one folder, named by the environment
// variable PULLAPPS_CLIENT_STATE (default: PullApps-ClientState in the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Windows.Appx.PackageManager.Commands;

namespace Microsoft.PowerShell.Commands
{
    public class AppvClientPackage
    {
        public string Name { get; set; }
        public string PackageId { get; set; }
        public string VersionId { get; set; }
        public string Version { get; set; }
        public string Path { get; set; }
        public bool IsPublishedToUser { get; set; }
        public bool IsPublishedGlobally { get; set; }
        public bool InUse { get; set; }
        public bool InUseByCurrentUser { get; set; }
        public ulong PackageSize { get; set; }
        public uint PercentLoaded { get; set; }
        public bool IsLoading { get; set; }
        public bool HasAssetIntelligence { get; set; }
        public string DeploymentConfigurationPath { get; set; }
        public string UserConfigurationPath { get; set; }

        public string GetDynamicDeploymentConfigurationPath()
        {
            return DeploymentConfigurationPath ?? "";
        }

        public string GetDynamicUserConfigurationPath(bool global)
        {
            return UserConfigurationPath ?? "";
        }
    }

    public class AppvClientConnectionGroup
    {
        public string Name { get; set; }
        public string GroupId { get; set; }
        public string VersionId { get; set; }
        public string Priority { get; set; }
        public bool IsEnabledToUser { get; set; }
        public bool IsEnabledGlobally { get; set; }
        public bool InUse { get; set; }
        public bool InUseByCurrentUser { get; set; }
        public List<string> PackageIds { get; set; } = new List<string>();
    }

    public class ClientState
    {
        public List<AppvClientPackage> AppvPackages { get; set; } = new List<AppvClientPackage>();
        public List<AppvClientConnectionGroup> ConnectionGroups { get; set; } = new List<AppvClientConnectionGroup>();
        public List<AppxPackage> AppxPackages { get; set; } = new List<AppxPackage>();

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ClientState));

        public static string Folder
        {
            get { return Environment.GetEnvironmentVariable("PULLAPPS_CLIENT_STATE") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PullApps-ClientState"); }
        }

        private static string FileName
        {
            get { return System.IO.Path.Combine(Folder, "ClientState.xml"); }
        }

        public static ClientState Load()
        {
            if (!File.Exists(FileName))
            {
                return new ClientState();
            }
            using (FileStream stream = File.OpenRead(FileName))
            {
                return (ClientState)Serializer.Deserialize(stream);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            using (FileStream stream = File.Create(FileName))
            {
                Serializer.Serialize(stream, this);
            }
        }
    }

    public static class ClientCmdlets
    {
        private static readonly object StateLock = new object();

        /// <summary>
        /// Each call reloads the whole state from the XML file under one lock and saves it only
        /// when Run reports a change and did not throw, so a failed cmdlet leaves the file as it
        /// was; the real cmdlets act on the installed client instead.
        /// </summary>
        public static void Invoke(string name, Dictionary<string, object> parameters, List<object> input, List<object> output, List<ErrorRecord> errors)
        {
            lock (StateLock)
            {
                try
                {
                    ClientState state = ClientState.Load();
                    if (Run(name.ToLowerInvariant(), parameters, input, output, state))
                    {
                        state.Save();
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(new ErrorRecord(ex));
                }
            }
        }

        // returns true when the command changed the client state
        private static bool Run(string name, Dictionary<string, object> p, List<object> input, List<object> output, ClientState state)
        {
            switch (name)
            {
                case "out-default":
                    return false;
                case "get-appvclientpackage":
                    // Every package is returned and any filter parameter is ignored, unlike the
                    // real Get-AppvClientPackage, which can select by name or id.
                    output.AddRange(state.AppvPackages);
                    return false;
                case "add-appvclientpackage":
                    output.Add(AddAppv(state, Text(p, "Path"), Text(p, "DynamicDeploymentConfiguration")));
                    return true;
                case "publish-appvclientpackage":
                    foreach (AppvClientPackage package in Targets(state, p, input))
                    {
                        if (p.ContainsKey("Global")) package.IsPublishedGlobally = true; else package.IsPublishedToUser = true;
                        if (p.ContainsKey("DynamicUserConfigurationPath")) package.UserConfigurationPath = Text(p, "DynamicUserConfigurationPath");
                        output.Add(package);
                    }
                    return true;
                case "unpublish-appvclientpackage":
                    foreach (AppvClientPackage package in Targets(state, p, input))
                    {
                        if (p.ContainsKey("Global")) package.IsPublishedGlobally = false; else package.IsPublishedToUser = false;
                        output.Add(package);
                    }
                    return true;
                case "remove-appvclientpackage":
                    foreach (AppvClientPackage package in Targets(state, p, input))
                    {
                        state.AppvPackages.Remove(package);
                    }
                    return true;
                case "get-appvclientconnectiongroup":
                    output.AddRange(state.ConnectionGroups);
                    return false;
                case "add-appvclientconnectiongroup":
                    output.Add(AddGroup(state, Text(p, "Path")));
                    return true;
                case "enable-appvclientconnectiongroup":
                case "disable-appvclientconnectiongroup":
                    // The group is found only by -GroupId and -VersionId; a connection group piped
                    // in, which the real cmdlets accept, is ignored.
                    AppvClientConnectionGroup group = state.ConnectionGroups.FirstOrDefault(g => Same(g.GroupId, Text(p, "GroupId")) && Same(g.VersionId, Text(p, "VersionId")));
                    if (group == null)
                    {
                        throw new ItemNotFoundException("No connection group found with GroupId " + Text(p, "GroupId") + " and VersionId " + Text(p, "VersionId") + ".");
                    }
                    bool enable = name.StartsWith("enable");
                    if (p.ContainsKey("Global")) group.IsEnabledGlobally = enable; else group.IsEnabledToUser = enable;
                    output.Add(group);
                    return true;
                case "get-appxpackage":
                    // Dependencies here are the packages whose MainPackageDependency names this
                    // one, rebuilt on each call; the real Dependencies lists the packages this one
                    // depends on.
                    foreach (AppxPackage package in state.AppxPackages)
                    {
                        package.Dependencies = state.AppxPackages.Where(d => d.MainPackageName == package.Name).ToArray();
                        output.Add(package);
                    }
                    return false;
                case "add-appxpackage":
                case "add-appxprovisionedpackage":
                    // Add-AppxProvisionedPackage is handled like Add-AppxPackage and installs at
                    // once into this state; the real one stages the package for users to get at
                    // sign-in.
                    output.Add(AddAppx(state, Text(p, name == "add-appxpackage" ? "Path" : "FolderPath")));
                    return true;
                case "remove-appxpackage":
                    AppxPackage appx = state.AppxPackages.FirstOrDefault(a => a.PackageFullName == Text(p, "Package"));
                    if (appx == null)
                    {
                        throw new ItemNotFoundException("Package " + Text(p, "Package") + " was not found.");
                    }
                    state.AppxPackages.Remove(appx);
                    return true;
                default:
                    throw new CommandNotFoundException("The term '" + name + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
            }
        }

        private static string Text(Dictionary<string, object> p, string key)
        {
            object value;
            return p.TryGetValue(key, out value) ? value as string : null;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static List<AppvClientPackage> Targets(ClientState state, Dictionary<string, object> p, List<object> input)
        {
            List<AppvClientPackage> targets = new List<AppvClientPackage>();
            // Packages come from piped AppvClientPackage objects and -PackageId with -VersionId;
            // -Name, which the real cmdlets also take, is not read.
            List<Tuple<string, string>> wanted = input.OfType<AppvClientPackage>().Select(i => Tuple.Create(i.PackageId, i.VersionId)).ToList();
            if (p.ContainsKey("PackageId"))
            {
                wanted.Add(Tuple.Create(Text(p, "PackageId"), Text(p, "VersionId")));
            }
            foreach (Tuple<string, string> ids in wanted)
            {
                AppvClientPackage package = state.AppvPackages.FirstOrDefault(a => Same(a.PackageId, ids.Item1) && Same(a.VersionId, ids.Item2));
                if (package == null)
                {
                    throw new ItemNotFoundException("No package found with PackageId " + ids.Item1 + " and VersionId " + ids.Item2 + ".");
                }
                targets.Add(package);
            }
            return targets;
        }

        private static byte[] Download(string path)
        {
            if (path == null)
            {
                throw new ArgumentException("A path is required.");
            }
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadData(path);
                }
            }
            return File.ReadAllBytes(path);
        }

        private static XmlDocument Manifest(string path)
        {
            using (ZipFile zip = new ZipFile(new MemoryStream(Download(path))))
            {
                ZipEntry entry = zip.GetEntry("AppxManifest.xml");
                if (entry == null)
                {
                    throw new InvalidDataException(path + " holds no AppxManifest.xml.");
                }
                XmlDocument manifest = new XmlDocument();
                manifest.Load(zip.GetInputStream(entry));
                return manifest;
            }
        }

        private static string Attribute(XmlElement element, string localName)
        {
            XmlAttribute attribute = element?.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => a.LocalName == localName);
            return attribute?.Value;
        }

        private static XmlElement Element(XmlDocument document, string localName)
        {
            return document.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
        }

        private static AppvClientPackage AddAppv(ClientState state, string path, string deploymentConfiguration)
        {
            XmlDocument manifest = Manifest(path);
            XmlElement identity = Element(manifest, "Identity");
            if (deploymentConfiguration != null)
            {
                // The deployment configuration is only parsed to check that it is XML and is then
                // dropped, so none of its settings take effect as they would on a real client.
                new XmlDocument().Load(new MemoryStream(Download(deploymentConfiguration)));
            }
            AppvClientPackage package = state.AppvPackages.FirstOrDefault(a => Same(a.PackageId, Attribute(identity, "PackageId")) && Same(a.VersionId, Attribute(identity, "VersionId")));
            if (package == null)
            {
                package = new AppvClientPackage();
                state.AppvPackages.Add(package);
            }
            package.Name = Element(manifest, "DisplayName")?.InnerText ?? Attribute(identity, "Name");
            package.PackageId = Attribute(identity, "PackageId");
            package.VersionId = Attribute(identity, "VersionId");
            package.Version = Attribute(identity, "Version");
            package.Path = path;
            package.DeploymentConfigurationPath = deploymentConfiguration;
            package.PercentLoaded = 100;
            return package;
        }

        private static AppvClientConnectionGroup AddGroup(ClientState state, string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(new MemoryStream(Download(path)));
            XmlElement root = document.DocumentElement;
            AppvClientConnectionGroup group = new AppvClientConnectionGroup();
            group.Name = Attribute(root, "DisplayName");
            group.GroupId = Attribute(root, "AppConnectionGroupId");
            group.VersionId = Attribute(root, "VersionId");
            group.Priority = Attribute(root, "Priority");
            foreach (XmlElement member in root.GetElementsByTagName("*").Cast<XmlElement>().Where(e => e.LocalName == "Package"))
            {
                string packageId = Attribute(member, "PackageId");
                if (Attribute(member, "IsOptional") != "true" && !state.AppvPackages.Any(a => Same(a.PackageId, packageId)))
                {
                    throw new ItemNotFoundException("Connection group member package " + packageId + " is not added to this client.");
                }
                group.PackageIds.Add(packageId);
            }
            state.ConnectionGroups.RemoveAll(g => Same(g.GroupId, group.GroupId) && Same(g.VersionId, group.VersionId));
            state.ConnectionGroups.Add(group);
            return group;
        }

        private static AppxPackage AddAppx(ClientState state, string path)
        {
            XmlDocument manifest = Manifest(path);
            XmlElement identity = Element(manifest, "Identity");
            AppxPackage package = new AppxPackage();
            package.Name = Attribute(identity, "Name");
            package.Publisher = Attribute(identity, "Publisher");
            package.Version = Attribute(identity, "Version");
            package.Architecture = Attribute(identity, "ProcessorArchitecture") ?? "neutral";
            package.PublisherId = PublisherId(package.Publisher ?? "");
            package.PackageFamilyName = package.Name + "_" + package.PublisherId;
            package.PackageFullName = package.Name + "_" + package.Version + "_" + package.Architecture + "__" + package.PublisherId;
            package.InstallLocation = System.IO.Path.Combine(ClientState.Folder, "WindowsApps", package.PackageFullName);
            package.MainPackageName = Attribute(Element(manifest, "MainPackageDependency"), "Name");
            state.AppxPackages.RemoveAll(a => a.PackageFullName == package.PackageFullName);
            state.AppxPackages.Add(package);
            return package;
        }

        // the publisher id of a package family name: the first 8 bytes of SHA-256 over the publisher (UTF-16LE) in base32
        private static string PublisherId(string publisher)
        {
            const string alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.Unicode.GetBytes(publisher));
            }
            ulong bits = 0;
            for (int i = 0; i < 8; i++)
            {
                bits = (bits << 8) | hash[i];
            }
            StringBuilder id = new StringBuilder();
            for (int i = 0; i < 13; i++)
            {
                int shift = 59 - 5 * i;
                id.Append(alphabet[(int)((shift >= 0 ? bits >> shift : bits << -shift) & 31)]);
            }
            return id.ToString();
        }
    }
}
