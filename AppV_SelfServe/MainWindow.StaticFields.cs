/*
 * Static state shared by every MainWindow instance: a cached list of this machine's directory
 * group principals, filled once and then reused, plus event log names and a creation flag.
 */
using AadIfLibrary;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AppV_SelfServe
{
    public partial class MainWindow : Window
    {
        public static List<Principal> MachinesGroupsPrincipalList = new List<Principal>();

        private static bool EventLogCreationState = false;
        private static string eSource2 = "PullApps-SelfServe";
        private static string eLog = "LorroTia-PullApps";

    }
}
