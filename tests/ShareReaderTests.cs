/*
 * Serves a test share, runs the App-V, MSIX and connection group readers against it, and checks
 * the fields each one extracts from package manifests, neighbouring configuration files and group
 * files. Each reader is filled while it is constructed, so the share can be stopped right after.
 */
using System.Linq;
using AppV_SelfService;
using Xunit;

namespace PullApps.Tests
{
    public class ShareReaderTests
    {
        [Fact]
        public void AppVReader_ReadsManifestsAndConfigs_FollowsFolders_AndSkipsWhatIsNoZip()
        {
            TestEnvironment.Configure("EventLogLevel", 1);
            TestShare share = new TestShare();
            // Placing Foo two folders deep checks that the reader follows subfolders, with
            // UNC_Folder set to the package's own folder.
            share.AddPackage("Foo/v1/Foo.appv", TestShare.AppVManifest("Foo", "foo-id", "foo-v1", "1.0.0.1"));
            share.AddFile("Foo/v1/Foo_DeploymentConfig.xml", "<DeploymentConfiguration />");
            share.AddFile("Foo/v1/Foo_UserConfig.xml", "<UserConfiguration />");
            share.AddPackage("Bar/Bar.appv", TestShare.AppVManifest("Bar", "bar-id", "bar-v1", "2.0.0.1"));
            // A file with the .appv extension that is not a zip is expected to be skipped with an
            // error logged, while the other packages are still read.
            share.AddFile("Broken/Broken.appv", "this is no zip");
            share.Serve();

            List_UNC_AppVPackages packages = new List_UNC_AppVPackages(0, share.Uri, 1);
            share.Stop();

            // Sorting is needed because the order the reader walks folders is not asserted.
            Assert.Equal(new[] { "Bar", "Foo" }, packages.pList_AppV.Select(p => p.PkgInternal_Name).OrderBy(n => n));
            PkgItemUNC_AppV foo = packages.pList_AppV.Single(p => p.PkgInternal_Name == "Foo");
            Assert.Equal("foo-id", foo.PkgInternal_IDGuid);
            Assert.Equal("foo-v1", foo.PkgInternal_VersionIDGuid);
            Assert.Equal("1.0.0.1", foo.PkgInternal_Version);
            // The folder is a URL under the share with no trailing slash, and the file name is
            // held separately.
            Assert.Equal(share.Uri + "/Foo/v1", foo.UNC_Folder);
            Assert.Equal("Foo.appv", foo.AppV_Filename);
            // Both configuration files are picked up from Foo's folder by their name prefix and
            // suffix; Bar's folder has none, so its field stays null.
            Assert.Equal("Foo_DeploymentConfig.xml", foo.DepCfg_Filename);
            Assert.Equal("Foo_UserConfig.xml", foo.UserCfg_Filename);
            Assert.Null(packages.pList_AppV.Single(p => p.PkgInternal_Name == "Bar").DepCfg_Filename);
            Assert.Contains(TestEnvironment.EventLogMessages(), m => m.Contains("Error Processing APPV file " + share.Uri + "/Broken/Broken.appv"));
        }

        [Fact]
        public void MsixAndConnectionGroupReaders_ReadTheirFiles()
        {
            TestEnvironment.Configure("EventLogLevel", 1);
            TestShare share = new TestShare();
            share.AddPackage("Msix/Contoso.Baz.msix", TestShare.MsixManifest("Contoso.Baz", "3.0.0.1"));
            // Bar's version id is "*", which the group reader is expected to turn into an
            // optional-version member.
            share.AddFile("Group.AppG", TestShare.AppG("group-id", "group-v1", "FooBar", "foo-id", "foo-v1", "bar-id", "*"));
            share.Serve();

            List_UNC_MsixPackages msix = new List_UNC_MsixPackages(0, share.Uri, 1);
            List_UNC_AppVConnGroups groups = new List_UNC_AppVConnGroups(0, share.Uri, 1);
            share.Stop();

            PkgItemUNC_Msix baz = msix.pList_Msix.Single();
            Assert.Equal("Contoso.Baz", baz.PkgInternal_Name);
            Assert.Equal("3.0.0.1", baz.PkgInternal_Version);
            // The architecture comes from the ProcessorArchitecture attribute that MsixManifest
            // writes.
            Assert.Equal("x86", baz.PkgInternalArchitecture);
            Assert.Equal("Contoso.Baz.msix", baz.Msix_Filename);
            AppVConnGroupUNC group = groups.pList_AppV.Single();
            Assert.Equal("group-id", group.AppConnectionGroupId);
            Assert.Equal("group-v1", group.VersionId);
            Assert.Equal("FooBar", group.DisplayName);
            // Member order follows the order of the pairs given to AppG.
            Assert.Equal(new[] { "foo-id", "bar-id" }, group.Packages.Select(p => p.PackageId));
            Assert.True(group.Packages[1].IsOptionalPackageVersion);
        }
    }
}
