/*
 * Holds the process-wide test setup. It fixes a temp root and its subfolders, points Mono's
 * registry, event log and the client state at them through environment variables, and offers
 * helpers to rewrite the service configuration, clear client state, read logs, find a free port
 * and poll for a condition.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AppV_SelfService;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PullApps.Tests
{
    // Each run gets its own Mono machine registry, event log and App-V/MSIX client state in a temp folder.
    public static class TestEnvironment
    {
        /// <summary>
        /// A new GUID per test process keeps separate runs from sharing state.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "PullApps.Tests." + Guid.NewGuid().ToString("N"));
        public static readonly string EventLogFolder = Path.Combine(Root, "eventlog");
        public static readonly string ClientStateFolder = Path.Combine(Root, "client");
        private const string KeyPath = @"SOFTWARE\LorroTia\PullApps";

        static TestEnvironment()
        {
            // These are set in the static constructor, which runs before any member of this class
            // is used, so they are in place before Configure first touches the registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            Environment.SetEnvironmentVariable("PULLAPPS_CLIENT_STATE", ClientStateFolder);
        }

        // writes the service's configuration (name, value pairs) in place of what was there
        public static void Configure(params object[] nameValues)
        {
            // false means no error when the key does not exist yet; deleting first keeps values
            // from an earlier test from carrying over.
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                // Names sit at even positions with their values after them; an odd-length list
                // fails with an index error on the last name.
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    key.SetValue((string)nameValues[i], nameValues[i + 1]);
                }
            }
            // Replacing M_Configuration lets service code running in this process see the new
            // values without a restart.
            AppVSelfService.M_Configuration = new ToolConfig();
        }

        public static void ClearClientState()
        {
            if (Directory.Exists(ClientStateFolder))
            {
                Directory.Delete(ClientStateFolder, true);
            }
        }

        public static string[] EventLogMessages()
        {
            if (!Directory.Exists(EventLogFolder))
            {
                return new string[0];
            }
            // Each entry is the whole text of one log file, so one entry can hold several
            // messages.
            return Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();
        }

        // a port on 127.0.0.1 that nothing listens on
        public static int FreePort()
        {
            // Binding to port 0 gets a free port, and stopping the probe releases it for the
            // caller to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 200 ms for up to 60 seconds; on timeout the failure message carries all
            // event log text.
            DateTime until = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out: " + string.Join("\n", EventLogMessages()));
                Thread.Sleep(200);
            }
        }
    }
}
