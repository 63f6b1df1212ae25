/*
 * Builds a throwaway package share under the run's temp root. AddPackage writes zip files holding
 * a single AppxManifest.xml, AddFile writes plain files, and the static builders return manifest
 * and connection group XML as strings. Serve starts the share server and sets Uri, so it comes
 * after the files whose URLs tests need and before Stop.
 */
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using PullApps.Stubs;

namespace PullApps.Tests
{
    // A package share made by the test and served by stubs/share on 127.0.0.1.
    public class TestShare
    {
        /// <summary>
        /// A random name per instance keeps several shares in one run apart.
        /// </summary>
        public readonly string Folder = Path.Combine(TestEnvironment.Root, "share" + Path.GetRandomFileName());
        /// <summary>
        /// Null until Serve runs; tests build package URLs by appending "/" and a share-relative
        /// path.
        /// </summary>
        public string Uri;
        private ShareServer server;

        public void Serve()
        {
            int port = TestEnvironment.FreePort();
            server = new ShareServer(Folder, port);
            server.Start();
            Uri = "http://127.0.0.1:" + port;
        }

        public void Stop()
        {
            server.Stop();
        }

        public static string AppVManifest(string name, string packageId, string versionId, string version)
        {
            // The App-V manifest carries the package and version ids as appv-namespace attributes
            // on Identity, which is where the reader tests expect them to be read from.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Package xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\" xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\">"
                + "<Identity Name=\"" + name + "\" Publisher=\"CN=Test\" Version=\"" + version + "\" appv:PackageId=\"" + packageId + "\" appv:VersionId=\"" + versionId + "\" />"
                + "<Properties><DisplayName>" + name + "</DisplayName></Properties><appv:TargetOSes SequencingStationProcessorArchitecture=\"x86\" /></Package>";
        }

        public static string MsixManifest(string name, string version)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">"
                + "<Identity Name=\"" + name + "\" Publisher=\"CN=Contoso\" Version=\"" + version + "\" ProcessorArchitecture=\"x86\" />"
                + "<Properties><DisplayName>" + name + "</DisplayName></Properties></Package>";
        }

        /// <summary>
        /// The trailing arguments are package id and version id pairs, e.g. ("foo-id", "foo-v1",
        /// "bar-id", "*") gives two members.
        /// </summary>
        public static string AppG(string groupId, string versionId, string name, params string[] packageAndVersionIds)
        {
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<appv:AppConnectionGroup xmlns:appv=\"http://schemas.microsoft.com/appv/2010/virtualapplicationconnectiongroup\" AppConnectionGroupId=\""
                + groupId + "\" VersionId=\"" + versionId + "\" Priority=\"0\" DisplayName=\"" + name + "\"><appv:Packages>");
            for (int i = 0; i < packageAndVersionIds.Length; i += 2)
            {
                // i counts by two, so the display names are p0, p2 and so on; they are only
                // placeholders.
                xml.Append("<appv:Package DisplayName=\"p" + i + "\" PackageId=\"" + packageAndVersionIds[i] + "\" VersionId=\"" + packageAndVersionIds[i + 1] + "\" />");
            }
            return xml.Append("</appv:Packages></appv:AppConnectionGroup>").ToString();
        }

        // writes a package (a zip holding AppxManifest.xml) at the share-relative path
        public string AddPackage(string relativePath, string manifest)
        {
            string path = PathOf(relativePath);
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                zip.PutNextEntry(new ZipEntry("AppxManifest.xml"));
                byte[] bytes = Encoding.UTF8.GetBytes(manifest);
                zip.Write(bytes, 0, bytes.Length);
            }
            // The full local path is returned so tests can install the package straight from disk.
            return path;
        }

        public void AddFile(string relativePath, string content)
        {
            File.WriteAllText(PathOf(relativePath), content);
        }

        private string PathOf(string relativePath)
        {
            string path = Path.Combine(Folder, relativePath);
            // Parent folders are created first so nested share-relative paths can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }
    }
}
