/*
 * Checks how the sorted App-V and MSIX family collections merge versions read from a share with
 * versions already on the client. It also checks that families are ordered by name, versions by
 * their numeric version, and that authorization and assignment flags follow the UseAD setting.
 * Each test first rewrites the configuration through TestEnvironment.Configure, because the
 * asserted flags depend on the mode ToolConfig reads. Share items come from the two helpers, so
 * only the name, version and ids vary, while client items are built inline. With UseAD 1, the
 * overload that takes a name and three booleans records AD group entries before the share items
 * are added.
 */
using System.Linq;
using AppV_SelfService;
using Xunit;

namespace PullApps.Tests
{
    public class PackageFamilyTests
    {
        private static PkgItemUNC_AppV ShareAppV(string name, string version, string versionId)
        {
            PkgItemUNC_AppV item = new PkgItemUNC_AppV("http://127.0.0.1/appv/" + name);
            item.AddAppVName(name + ".appv");
            item.PkgInternal_Name = name;
            // The package id is the name plus "-id", so "Foo" gives "Foo-id", which is how the
            // tests look families up below.
            item.PkgInternal_IDGuid = name + "-id";
            item.PkgInternal_VersionIDGuid = versionId;
            item.PkgInternal_Version = version;
            return item;
        }

        private static PkgItemUNC_Msix ShareMsix(string name, string version)
        {
            // Every MSIX item uses the same folder URL, so only the file name, name and version
            // tell items apart.
            PkgItemUNC_Msix item = new PkgItemUNC_Msix("http://127.0.0.1/msix");
            item.AddMsixFileName(name + ".msix");
            item.PkgInternal_Name = name;
            item.PkgInternal_Version = version;
            return item;
        }

        [Fact]
        public void AppV_WithoutAD_GroupsShareAndClientVersionsIntoAuthorizedFamilies()
        {
            // With AD off, the assertions expect every family to be authorized and every version
            // to be assigned somehow, yet to neither machine nor user.
            TestEnvironment.Configure("UseAD", 0);
            SortedAppVPkgFamilies families = new SortedAppVPkgFamilies();

            // Versions go in newest first, so the ascending order asserted below has to come from
            // the family's own sorting.
            families.Add(ShareAppV("Foo", "1.0.0.2", "foo-v2"), 0);
            families.Add(ShareAppV("Foo", "1.0.0.1", "foo-v1"), 0);
            families.Add(ShareAppV("Bar", "2.0.0.1", "bar-v1"), 0);
            // This client item has the same version id as the share's foo-v1, so it merges into
            // that version instead of adding a third Foo version. The merged version is then at
            // the client, in the package store and published globally.
            families.Add(new PkgItem_AppV { Name = "Foo", PackageId = "Foo-id", VersionId = "foo-v1", Version = "1.0.0.1", IsPublishedGlobally = true }, 0);
            // Qux exists only on the client and still forms a family of its own, third in name
            // order.
            families.Add(new PkgItem_AppV { Name = "Qux", PackageId = "Qux-id", VersionId = "qux-v1", Version = "1.0.0.0" }, 0);

            Assert.Equal(new[] { "Bar", "Foo", "Qux" }, families.PkgFamiles.Select(f => f.PkgName));
            // The id is given in upper case against the built "Foo-id", so the lookup has to
            // ignore case.
            AppVPkgFamily foo = families.FindFamilyByPackageId("FOO-ID");
            Assert.Equal(new[] { "1.0.0.1", "1.0.0.2" }, foo.PkgVersions.Select(v => v.Version));
            Assert.True(foo.PkgVersions[0].isNewerVersionAvailable);
            Assert.False(foo.PkgVersions[1].isNewerVersionAvailable);
            Assert.True(foo.PkgVersions[0].isAtClient && foo.PkgVersions[0].isInPackageStore && foo.PkgVersions[0].isPublishedGlobally);
            Assert.True(foo.IsAVersionPublishedGloballyOrToThisUser());
            Assert.All(families.PkgFamiles, f => Assert.True(f.IsAuthorized));
            Assert.All(families.PkgFamiles.SelectMany(f => f.PkgVersions), v => Assert.True(v.isAssignedSomehow && !v.isAssignedToMachine && !v.isAssignedToUser));
        }

        [Fact]
        public void AppV_WithAD_AuthorizesOnlyWhatTheADGroupsAssign()
        {
            TestEnvironment.Configure("UseAD", 1);
            SortedAppVPkgFamilies families = new SortedAppVPkgFamilies();

            // Checked against the assertions below, Foo's entry means the group exists and assigns
            // to machine, while Bar's group exists but assigns nothing.
            families.Add("Foo", true, false, true);
            families.Add("Bar", true, false, false);
            families.Add(ShareAppV("Foo", "1.0.0.1", "foo-v1"), 0);
            families.Add(ShareAppV("Bar", "2.0.0.1", "bar-v1"), 0);
            // Baz has no AD entry, so it is expected to be neither authorized nor backed by a
            // group.
            families.Add(ShareAppV("Baz", "3.0.0.1", "baz-v1"), 0);

            // The share holds one Foo version and the client none, hence Single.
            AllPkgFamilyDisplayItem foo = families.FindFamilyByPackageId("Foo-id").PkgVersions.Single();
            Assert.True(foo.isAssignedToMachine && foo.isAssignedSomehow && foo.didAdGroupExist);
            Assert.False(foo.isAssignedToUser);
            AppVPkgFamily bar = families.FindFamilyByPackageId("Bar-id");
            Assert.False(bar.IsAuthorized);
            Assert.True(bar.DidAdGroupExist);
            Assert.False(bar.PkgVersions.Single().isAssignedSomehow);
            AppVPkgFamily baz = families.FindFamilyByPackageId("Baz-id");
            Assert.False(baz.IsAuthorized || baz.DidAdGroupExist);
        }

        [Fact]
        public void Msix_GroupsShareAndClientVersions_AndAuthorizesByAD()
        {
            TestEnvironment.Configure("UseAD", 1);
            SortedMsixPkgFamilies families = new SortedMsixPkgFamilies();

            families.Add("Contoso.Baz", true, true, false);
            families.Add(ShareMsix("Contoso.Baz", "3.0.0.2"), 0);
            families.Add(ShareMsix("Contoso.Baz", "3.0.0.1"), 0);
            families.Add(ShareMsix("Contoso.Abc", "1.0.0.0"), 0);
            families.Add(new PkgItem_Msix { PackageDisplayName = "Contoso.Baz", Version = "3.0.0.1", PackageFullName = "Contoso.Baz_3.0.0.1_x86__id", IsAtClient = true, IsPublishedToUser = true }, 0);

            Assert.Equal(new[] { "Contoso.Abc", "Contoso.Baz" }, families.PkgFamiles.Select(f => f.PkgName));
            MsixPkgFamily baz = families.PkgFamiles[1];
            Assert.Equal(new[] { "3.0.0.1", "3.0.0.2" }, baz.PkgVersions.Select(v => v.Version));
            Assert.True(baz.PkgVersions[0].isNewerVersionAvailable && baz.PkgVersions[0].isAtClient);
            // The merged version keeps its share item reference after the client item joins it.
            Assert.NotNull(baz.PkgVersions[0].uItem_msix);
            Assert.All(baz.PkgVersions, v => Assert.True(v.isAssignedToUser && v.isAssignedSomehow));
            Assert.True(baz.IsAVersionPublishedGloballyOrToThisUser());
            // Abc has no AD entry, so under UseAD 1 it stays unauthorized.
            Assert.False(families.PkgFamiles[0].IsAuthorized);

            // Configure runs before Clear and the re-add, so the same Abc item is judged under
            // UseAD 0 and becomes authorized.
            TestEnvironment.Configure("UseAD", 0);
            families.Clear();
            families.Add(ShareMsix("Contoso.Abc", "1.0.0.0"), 0);
            Assert.True(families.PkgFamiles[0].IsAuthorized && families.PkgFamiles[0].PkgVersions[0].isAssignedSomehow);
        }

        [Fact]
        public void Versions_AreOrderedAndMarkedOlderByTheirWholeNumber()
        {
            TestEnvironment.Configure("UseAD", 0);
            SortedAppVPkgFamilies appv = new SortedAppVPkgFamilies();
            appv.Add(ShareAppV("Foo", "1.0.0.10", "foo-v10"), 0);
            appv.Add(ShareAppV("Foo", "1.0.0.9", "foo-v9"), 0);
            Assert.Equal(new[] { "1.0.0.9", "1.0.0.10" }, appv.PkgFamiles.Single().PkgVersions.Select(v => v.Version));
            Assert.Equal(new[] { true, false }, appv.PkgFamiles.Single().PkgVersions.Select(v => v.isNewerVersionAvailable));

            SortedMsixPkgFamilies msix = new SortedMsixPkgFamilies();
            msix.Add(ShareMsix("Contoso.Baz", "2.0.0.0"), 0);
            msix.Add(ShareMsix("Contoso.Baz", "1.0.0.0"), 0);
            Assert.Equal(new[] { true, false }, msix.PkgFamiles.Single().PkgVersions.Select(v => v.isNewerVersionAvailable));
        }

        [Fact]
        public void ConnectionGroupFamily_FindsAMemberByItsLowerCaseVersionId()
        {
            ConnectionGroupFamily family = new ConnectionGroupFamily("FooBar", "group-id");
            family.Members.Add(new ConnectionGroupFamilyMember { GroupVersionId = "group-v1" });
            Assert.Same(family.Members[0], family.FindMemberByVersionId("group-v1"));
        }
    }
}
