/*
 * Runs the service's timer pass end to end against a served test share and the temp-folder client
 * state, then inspects the client packages and the event log. One test starts the real executable
 * under mono-service. The cleanup tests invoke the timer handler through a subclass that exposes
 * it, and the last test calls the user-scope publish method directly. A pass counts as finished
 * once the number of "END AutoApply" log entries grows past the count taken just before it
 * started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using AppV_SelfService;
using Microsoft.PowerShell.Commands;
using Xunit;

namespace PullApps.Tests
{
    public class ServiceJobTests
    {
        /// <summary>
        /// Deriving from the service gives access to OnTimerElapsed, which is reachable here as a
        /// static member of the base type.
        /// </summary>
        private class TestableService : AppVSelfService
        {
            public static void TimerElapsed()
            {
                // Both sender and arguments are null, as the handler is called directly rather
                // than by a timer.
                OnTimerElapsed(null, null);
            }
        }

        private static int PassesDone()
        {
            // Callers take this count before starting a pass and wait for it to grow, because the
            // pass may finish after the starting call returns.
            return TestEnvironment.EventLogMessages().Count(m => m.Contains("END AutoApply"));
        }

        [Fact]
        public void TimerPass_AddsAndPublishesTheSharesPackages()
        {
            // Starting from empty client state means the installed packages asserted below come
            // only from this pass.
            TestEnvironment.ClearClientState();
            TestShare share = new TestShare();
            share.AddPackage("Foo/v1/Foo.appv", TestShare.AppVManifest("Foo", "foo-id", "foo-v1", "1.0.0.1"));
            // Two Foo versions share one package id; only foo-v2, the newer, is expected on the
            // client afterwards.
            share.AddPackage("Foo/v2/Foo.appv", TestShare.AppVManifest("Foo", "foo-id", "foo-v2", "1.0.0.2"));
            // The deployment configuration sits next to v2 only, and its share URL is expected as
            // that package's DeploymentConfigurationPath.
            share.AddFile("Foo/v2/Foo_DeploymentConfig.xml", "<DeploymentConfiguration PackageId=\"foo-id\" />");
            share.AddPackage("Bar/Bar.appv", TestShare.AppVManifest("Bar", "bar-id", "bar-v1", "2.0.0.1"));
            // The group references foo-v2 and bar-v1, the same versions the pass is expected to
            // publish, and is expected to end up added and enabled globally.
            share.AddFile("Group.AppG", TestShare.AppG("group-id", "group-v1", "FooBar", "foo-id", "foo-v2", "bar-id", "bar-v1"));
            share.AddPackage("Msix/Contoso.Baz.msix", TestShare.MsixManifest("Contoso.Baz", "3.0.0.1"));
            share.Serve();
            // TimerValue 2 keeps the wait short, and with AD off the pass is expected to publish
            // everything to the machine.
            TestEnvironment.Configure("UseAD", 0, "AutoApply", 1, "TimerValue", 2, "EventLogLevel", 3, "URI_AppV", share.Uri, "URI_Msix", share.Uri);
            int passes = PassesDone();

            // the service's own start, as the README runs it: mono-service, which calls OnStart
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // -l puts the pid file in the run's temp root, -d sets the working folder to the test
            // output folder and -m gives the name; the executable is the copy in that same folder.
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(TestEnvironment.Root, "service.pid")
                + " -d:" + folder + " -m:PullApps " + Path.Combine(folder, "AppV_SelfService.exe")) { UseShellExecute = false });
            TestEnvironment.WaitFor(() => PassesDone() > passes);
            // The service is killed once one pass is seen, and the share is stopped only after
            // that.
            service.Kill();
            share.Stop();

            ClientState client = ClientState.Load();
            // Sorting makes the comparison independent of install order; foo-v1 is expected to be
            // absent.
            Assert.Equal(new[] { "bar-v1", "foo-v2" }, client.AppvPackages.Select(p => p.VersionId).OrderBy(v => v));
            Assert.All(client.AppvPackages, p => Assert.True(p.IsPublishedGlobally));
            Assert.Equal(share.Uri + "/Foo/v2/Foo_DeploymentConfig.xml", client.AppvPackages.Single(p => p.Name == "Foo").DeploymentConfigurationPath);
            AppvClientConnectionGroup group = client.ConnectionGroups.Single();
            Assert.Equal("group-v1", group.VersionId);
            Assert.True(group.IsEnabledGlobally);
            Assert.Equal("Contoso.Baz", client.AppxPackages.Single().Name);
            string[] log = TestEnvironment.EventLogMessages();
            Assert.Contains(log, m => m.Contains("Publishing Package to machine anyway Foo Version 1.0.0.2"));
            Assert.Contains(log, m => m.Contains("Publishing Package to machine anyway Bar Version 2.0.0.1"));
            Assert.Contains(log, m => m.Contains("Installing Msix Package to machine Contoso.Baz"));
        }

        // a package published on this client that no AD group authorizes and the share does not hold
        private static AppvClientPackage RunCleanupPass(params object[] settings)
        {
            TestEnvironment.ClearClientState();
            TestShare share = new TestShare();
            // The returned local path of the Old package is what Add-AppvClientPackage installs
            // from.
            string old = share.AddPackage("Old/Old.appv", TestShare.AppVManifest("Old", "old-id", "old-v1", "1.0.0.1"));
            // Old is added and published globally straight through PowerShell, before the pass
            // runs.
            PowerShell.Create().AddCommand("Add-AppvClientPackage").AddParameter("Path", old)
                .AddCommand("Publish-AppvClientPackage").AddParameter("Global").Invoke();
            share.AddPackage("New/New.appv", TestShare.AppVManifest("New", "new-id", "new-v1", "1.0.0.1"));
            share.Serve();
            // The base settings turn on AD and AutoApply. Each caller's cleanup switches are
            // appended as further name-value pairs, and no AD entry is given for Old.
            TestEnvironment.Configure(new object[] { "UseAD", 1, "AutoApply", 1, "EventLogLevel", 3, "URI_AppV", share.Uri }.Concat(settings).ToArray());
            int passes = PassesDone();

            // The handler runs in this process, so the pass sees the M_Configuration that
            // Configure just set.
            TestableService.TimerElapsed();
            TestEnvironment.WaitFor(() => PassesDone() > passes);
            share.Stop();
            // SingleOrDefault yields null once Old has been removed, which the first cleanup test
            // asserts.
            return ClientState.Load().AppvPackages.SingleOrDefault(p => p.PackageId == "old-id");
        }

        [Fact]
        public void CleanupPass_UnpublishesAndRemovesAnUnauthorizedPackage_WhenSetTo()
        {
            Assert.Null(RunCleanupPass("Do_Unpublish", 1, "Do_RemoveMachine", 1, "Do_RemoveMissingFromShare", 1));
            Assert.Contains(TestEnvironment.EventLogMessages(), m => m.Contains("Unpublishing Package from machine: Old Version 1.0.0.1"));
        }

        [Fact]
        public void CleanupPass_LeavesThePackageAlone_WhenNotSetTo()
        {
            AppvClientPackage old = RunCleanupPass();
            // Without Do_Unpublish or the removal switches, Old stays published globally even
            // though it is unauthorized.
            Assert.True(old.IsPublishedGlobally);
        }

        // the user-scope publish of the logon pass and of the pipe's APPVADDU
        [Fact]
        public void PublishToUser_TakesTheUserConfigurationFromThePackagesFolder()
        {
            TestEnvironment.Configure("EventLogLevel", 1);
            TestEnvironment.ClearClientState();
            string foo = new TestShare().AddPackage("Foo/Foo.appv", TestShare.AppVManifest("Foo", "foo-id", "foo-v1", "1.0.0.1"));
            // The package is only added here, so the publish being tested is the only one.
            PowerShell.Create().AddCommand("Add-AppvClientPackage").AddParameter("Path", foo).Invoke();

            // The folder and the user configuration file name are passed separately, and the
            // assertion expects their combination as UserConfigurationPath. With false as the last
            // argument, the package is expected to end up published to the user.
            AppVSelfService.PublishPackage_AppV("foo-id", "foo-v1", Path.GetDirectoryName(foo), "Foo_UserConfig.xml", false);

            AppvClientPackage published = ClientState.Load().AppvPackages.Single();
            Assert.True(published.IsPublishedToUser);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(foo), "Foo_UserConfig.xml"), published.UserConfigurationPath);
        }
    }
}
