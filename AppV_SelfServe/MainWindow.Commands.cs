/*
 * Drives the main window's client-side actions and layout. It builds a three-level tree of
 * connection groups (family, version, package) from M_ConnectionGroupsSortedByName, with
 * colour-coded tooltips. It runs the client inventory on a BackgroundWorker that signals
 * RemediationWaitFors[2] when done. Package and group changes go one of two ways: when
 * M_Configuration.R_AutoApply is set they run as in-process PowerShell pipelines, otherwise a
 * caret-delimited request goes to a local named pipe through ProcessPipeCommunication. Window
 * resizing spreads the free height among the package grids that aren't minimised.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AppV_SelfServe.Lists;

namespace AppV_SelfServe
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clears and rebuilds the whole tree each call, so calling it again does not duplicate
        /// entries. Headers show identity, and each header's tooltip carries a bordered status
        /// panel built with AddFormatedLabelData.
        /// </summary>
        public void RationalizeDisplayByConnGroup()
        {
            this.AllDetectedConnGroups.Items.Clear();
            // Both margins are shared by every label/data row in every tooltip: setting3 for the
            // label, setting4 for the value.
            Thickness marg_setting3 = new Thickness(2, 2, 0, 0);
            Thickness marg_setting4 = new Thickness(7, 0, 10, 2);
            MyGridColors mc_good = new MyGridColors();
            mc_good.Background = new SolidColorBrush(Colors.White);
            mc_good.ForegroundLabel = new SolidColorBrush(Colors.Black);
            mc_good.ForegroundData = new SolidColorBrush(Colors.MidnightBlue);
            // The two colour sets differ only in the data foreground. MidnightBlue marks a normal
            // value and Maroon marks a problem value.
            MyGridColors mc_bad = new MyGridColors();
            mc_bad.Background = new SolidColorBrush(Colors.White);
            mc_bad.ForegroundLabel = new SolidColorBrush(Colors.Black);
            mc_bad.ForegroundData = new SolidColorBrush(Colors.Maroon);
            foreach (Classes.ConnectionGroupFamily cgFamily in M_ConnectionGroupsSortedByName.Families)
            {
                TreeViewItem tvi_names = new TreeViewItem();
                // For a family named Office with two members, the header reads "Office   [2
                // versions]".
                tvi_names.Header = cgFamily.ConnectionGroupName + "   [" + cgFamily.Members.Count.ToString() + " versions]";
                foreach (Classes.ConnectionGroupFamilyMember cgFamilyMember in cgFamily.Members)
                {
                    // Only the Background of these colours is used, for the version header border.
                    // The label keeps its default foreground.
                    MyGridColors c1 = DetermineCGGridColors(cgFamilyMember);

                    TreeViewItem tvi_versions = new TreeViewItem();
                    Border b_group = new Border() { BorderBrush = new SolidColorBrush(Colors.DarkGray), Background = c1.Background, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(2) };
                    StackPanel sp_Overall = new StackPanel() { Orientation = Orientation.Horizontal };
                    Label la_version = new Label();
                    // The label holds name, group id, version id and priority on one line, for
                    // example "Office  {id}   {ver} Priority=10".
                    la_version.Content = cgFamily.ConnectionGroupName + "  " + cgFamilyMember.ConnectionGroupId + "   " + cgFamilyMember.GroupVersionId + " Priority=" + cgFamilyMember.GroupPriority;
                    sp_Overall.Children.Add(la_version);
                    b_group.Child = sp_Overall;
                    tvi_versions.Header = b_group;
                    //~~
                    Border b_version = new Border() { BorderBrush = new SolidColorBrush(Colors.Black), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(2) };
                    StackPanel sp_version = new StackPanel();
                    sp_version.Orientation = Orientation.Vertical;

                    AddFormatedLabelData(sp_version, "Group is at client:", cgFamilyMember.GroupIsAtClient.ToString(), marg_setting3, marg_setting4, mc_good);
                    // The share row is drawn in the problem colour only when the group is neither
                    // at the client nor in the share.
                    if (cgFamilyMember.GroupIsAtClient || cgFamilyMember.GroupIsInShare)
                    {
                        AddFormatedLabelData(sp_version, "Group is in share:", cgFamilyMember.GroupIsInShare.ToString(), marg_setting3, marg_setting4, mc_good);
                    }
                    else
                    {
                        AddFormatedLabelData(sp_version, "Group is in share:", cgFamilyMember.GroupIsInShare.ToString(), marg_setting3, marg_setting4, mc_bad);
                    }
                    // The file path row appears only for groups found in the share. Otherwise
                    // SharePath is not shown.
                    if (cgFamilyMember.GroupIsInShare)
                    {
                        AddFormatedLabelData(sp_version, "File:", cgFamilyMember.SharePath, marg_setting3, marg_setting4, mc_good);
                    }
                    AddFormatedLabelData(sp_version, "Is Enabled Globally:", cgFamilyMember.GroupIsEnabledGlobally.ToString(), marg_setting3, marg_setting4, mc_good);
                    AddFormatedLabelData(sp_version, "Is Enabled To User:", cgFamilyMember.GroupIsEnabledToUser.ToString(), marg_setting3, marg_setting4, mc_good);

                    b_version.Child = sp_version;
                    tvi_versions.ToolTip = b_version;

                    tvi_versions.IsExpanded = true;

                    // Zero-based package index shown in each package header. It restarts at 0 for
                    // every version.
                    int pkgcnt = 0;
                    foreach (Classes.ConnectionGroupFamilyMemberPackage cgPackage in cgFamilyMember.Packages)
                    {
                        // PackageBucket selects the package header's background and label
                        // foreground.
                        MyGridColors c2 = DeterminePackageGridColors(cgPackage.PackageBucket);
                        TreeViewItem tvi_pkgs = new TreeViewItem();
                        Border b_pkg = new Border() { BorderBrush = new SolidColorBrush(Colors.DarkGray), Background = c2.Background, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(2) };
                        StackPanel sp_OverallPkg = new StackPanel() { Orientation = Orientation.Horizontal };
                        Label la_pkgversion = new Label();
                        la_pkgversion.Content = "[Pkg " + pkgcnt.ToString() + "] " + cgPackage.DisplayName + "    " + cgPackage.PackageId + " " + cgPackage.VersionId;
                        la_pkgversion.Foreground = c2.ForegroundData;
                        sp_OverallPkg.Children.Add(la_pkgversion);
                        b_pkg.Child = sp_OverallPkg;
                        tvi_pkgs.Header = b_pkg;
                        //~~
                        Border b_pkgVersion = new Border() { BorderBrush = new SolidColorBrush(Colors.Black), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(2) };
                        StackPanel sp_pkgversion = new StackPanel();
                        sp_pkgversion.Orientation = Orientation.Vertical;

                        AddFormatedLabelData(sp_pkgversion, "Package version at client:", cgPackage.IsPackageVersionAtClient + "", marg_setting3, marg_setting4, mc_good);
                        // This extra row appears only when the exact version is missing but some
                        // other version of the same package is on the client.
                        if (!cgPackage.IsPackageVersionAtClient && cgPackage.IsPackageAtClient)
                        {
                            AddFormatedLabelData(sp_pkgversion, "Different package version at client:", cgPackage.IsPackageAtClient.ToString(), marg_setting3, marg_setting4, mc_bad);
                        }
                        // Published state is reduced to one string. Not published to this user or
                        // globally gives "False". Otherwise machine plus user gives "To Machine
                        // and User", machine alone gives "To Machine", and anything else gives "To
                        // User".
                        String is_enabled = "";
                        if (!cgPackage.IsPackageVersionPublishedGloballyOrToThisUser)
                        {
                            is_enabled = "False";
                        }
                        else
                        {
                            if (cgPackage.IsPackageVersionPublishedToMachine)
                            {
                                if (cgPackage.IsPackageVersionPublishedToUser)
                                {
                                    is_enabled = "To Machine and User";
                                }
                                else
                                {
                                    is_enabled = "To Machine";
                                }
                            }
                            else
                            {
                                is_enabled = "To User";
                            }
                        }
                        AddFormatedLabelData(sp_pkgversion, "Package published:", is_enabled, marg_setting3, marg_setting4, mc_good);

                        b_pkgVersion.Child = sp_pkgversion;
                        tvi_pkgs.ToolTip = b_pkgVersion;

                        pkgcnt++;
                        tvi_versions.Items.Add(tvi_pkgs);
                    }
                    tvi_names.Items.Add(tvi_versions);
                    // Version nodes and the family node are expanded, so the whole tree shows open
                    // without clicks.
                    tvi_names.IsExpanded = true;
                }
                this.AllDetectedConnGroups.Items.Add(tvi_names);
            }
            // Once the tree is built, the processing label is hidden. Then either the tree or the
            // "none" label is shown, depending on whether any family was added. Neither branch
            // hides the other element.
            this.AllDetectedConnGroups.Items.Refresh();
            G_AllDetectedGCLabelProcessing.Visibility = Visibility.Hidden;
            if (this.AllDetectedConnGroups.Items.Count > 0)
            {
                AllDetectedConnGroups.Visibility = Visibility.Visible;
            }
            else
            {
                G_AllDetectedGCLabelNone.Visibility = Visibility.Visible;
            }
        }

        // Background actions
        private void RunBackground_Client()
        {
            // A second request while the worker is busy is ignored. A fresh worker is created each
            // run, so handlers are never attached twice to the same instance.
            if (BGClient_BackgroundWorker != null && BGClient_BackgroundWorker.IsBusy) { return; }
            BGClient_BackgroundWorker = new System.ComponentModel.BackgroundWorker();
            BGClient_BackgroundWorker.WorkerSupportsCancellation = false;
            BGClient_BackgroundWorker.WorkerReportsProgress = true;
            BGClient_BackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(BGClient_DoWork);
            // Progress reports go to BG_ProgressChanged. Every report in BGClient_DoWork passes 3
            // as its UserState.
            BGClient_BackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(BG_ProgressChanged);
            BGClient_BackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BGClient_RunWorkerCompleted);
            BGClient_BackgroundWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Runs off the UI thread and fills the shared M_Client_Packages and M_Client_ConnGroups.
        /// The order is App-V packages, then connection groups, then MSIX packages, reporting 5,
        /// 10, 20, 30 and 100 percent. An exception is logged and skips the remaining steps, but
        /// RunWorkerCompleted still fires.
        /// </summary>
        private void BGClient_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                (sender as System.ComponentModel.BackgroundWorker).ReportProgress(5, 3);
                System.ComponentModel.BackgroundWorker worker = sender as System.ComponentModel.BackgroundWorker;
                // Get Client AppV Packages
                M_Client_Packages = new List_All_Client_Pkgs();
                worker.ReportProgress(10, 3);

                M_Client_Packages.GetAppVCollection();
                worker.ReportProgress(20, 3);

                // Get Client AppV Conn Groups
                M_Client_ConnGroups = new List_ClientAppVConnGroups();
                worker.ReportProgress(30, 3);

                // Get Client MSIX Packages
                M_Client_Packages.GetMsixCollection();
                worker.ReportProgress(100, 3);
            }
            catch (Exception ex)
            {
                DumpToEventlog(1, "InitializeClientBG: " + ex.Message);
            }
        }
        private void BGClient_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
        }
        /// <summary>
        /// Runs once DoWork has finished. It logs the counts, then sets slot 2 of
        /// RemediationWaitFors to release anything waiting for the client inventory.
        /// </summary>
        private void BGClient_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            DumpToEventlog(2, "The Client currently has " + M_Client_Packages.pList_AppV.Count.ToString() + " App-V packages and " + M_Client_Packages.pList_Msix.Count.ToString() + " MSIX packages published. ");
            RemediationWaitFors[2].Set();
        }

        /// <summary>
        /// Installs an MSIX file located at Folder\MsixFile. asGlobal is used only on the pipe
        /// path, where it picks the M or U suffix. The PowerShell path runs Add-AppXPackage without
        /// it. Errors are logged, never thrown.
        /// </summary>
        internal static void AddPackage_Msix(string Folder, string MsixFile, bool asGlobal)
        {
            string tempCmdText = "";
            string errorText;

            try
            {
                if (M_Configuration.R_AutoApply)
                {
                    // Each call creates and opens its own runspace and pipeline.
                    Runspace runspace = RunspaceFactory.CreateRunspace(System.Management.Automation.Runspaces.RunspaceConfiguration.Create());
                    runspace.Open();
                    Pipeline pipeline = runspace.CreatePipeline();
                    DumpToEventlog(5, "Pipeline created for " + Folder + "\\" + MsixFile);
                    Command cmd = new Command("Add-AppXPackage");
                    cmd.Parameters.Add("Path", Folder + "\\" + MsixFile);
                    pipeline.Commands.Add(cmd);
                    // This text is built only for the log line. The command itself gets its path
                    // through the Parameters collection.
                    tempCmdText = cmd.CommandText + " -Path " + Folder + "\\" + MsixFile;
                    DumpToEventlog(5, "cmd1 created " + tempCmdText);
                    // out-default ends the pipeline, and its error stream is merged into output so
                    // errors travel with results.
                    Command cmd2 = new Command("out-default");
                    cmd2.MergeMyResults(System.Management.Automation.Runspaces.PipelineResultTypes.Error, System.Management.Automation.Runspaces.PipelineResultTypes.Output);
                    pipeline.Commands.Add(cmd2);

                    var results = pipeline.Invoke();
                    DumpToEventlog(5, "DetermineIfAddPublish_Worked_ViaPS:  num results=" + results.Count.ToString());
                    // When the pipeline reports errors, every object on its error stream is logged
                    // at level 1 until the stream ends. Otherwise each result is logged at level
                    // 6.
                    if (pipeline.HadErrors)
                    {
                        while (!pipeline.Error.EndOfPipeline)
                        {
                            var error = pipeline.Error.Read() as PSObject;
                            if (error != null)
                            {
                                DumpToEventlog(1, "AddPackage_Msix Error Result=" + error.ToString());
                            }
                        }
                    }
                    else
                    {
                        foreach (var result in results)
                        {
                            DumpToEventlog(6, "Result=" + result.ToString());
                        }
                    }
                }
                else
                {
                    // Builds a message such as "MSIXADDM^\\srv\apps^tool.msix".
                    // ProcessPipeCommunication then puts the session id in front of it.
                    string pipemsg = "MSIXADD";
                    if (asGlobal) { pipemsg += "M^"; } else { pipemsg += "U^"; }
                    string recvmsg = ProcessPipeCommunication(pipemsg + Folder + "^" + MsixFile);
                }
            }
            catch (Exception ex)
            {
                errorText = "ERROR in AddPackage_Msix: " + ex.Message;
                DumpToEventlog(1, errorText);
            }
        }

        /// <summary>
        /// Disables one connection group version, for the machine when asGlobal is true or for the
        /// user otherwise. Its structure matches the other action methods: PowerShell when
        /// auto-apply is on, the named pipe when it is off.
        /// </summary>
        public void DisableAppVConnGroup (string GroupID, string GroupVersionId, bool asGlobal)
        {
            string tempCmdText = "";
            string errorText = "";

            try
            {
                if (M_Configuration.R_AutoApply)
                {
                    Runspace runspace = RunspaceFactory.CreateRunspace(System.Management.Automation.Runspaces.RunspaceConfiguration.Create());
                    runspace.Open();
                    Pipeline pipeline = runspace.CreatePipeline();
                    Command cmd = new Command("Disable-AppvClientConnectionGroup");                    
                    cmd.Parameters.Add("GroupId", GroupID);
                    cmd.Parameters.Add("VersionId", GroupVersionId);
                    if (asGlobal)
                    {
                        // Global is added as a switch with no value, which is why the log loop
                        // below prints nothing after "-Global".
                        cmd.Parameters.Add("Global");
                    }
                    pipeline.Commands.Add(cmd);
                    tempCmdText = cmd.CommandText;
                    // Rebuilds a readable command line from the actual parameters, for example
                    // "Disable-AppvClientConnectionGroup -GroupId {g} -VersionId {v} -Global ".
                    foreach(CommandParameter cp in cmd.Parameters)
                    {
                        tempCmdText += " -" + cp.Name + " " + (cp.Value==null ? "" : cp.Value.ToString());
                    }
                    DumpToEventlog(5, "cmd1 created " + tempCmdText);

                    Command cmd2 = new Command("out-default");
                    cmd2.MergeMyResults(System.Management.Automation.Runspaces.PipelineResultTypes.Error, System.Management.Automation.Runspaces.PipelineResultTypes.Output);
                    pipeline.Commands.Add(cmd2);

                    var results = pipeline.Invoke();
                    DumpToEventlog(5, "DetermineIfAddDisabled_Worked_ViaPS:  num results=" + results.Count.ToString());
                    if (pipeline.HadErrors)
                    {
                        while (!pipeline.Error.EndOfPipeline)
                        {
                            var error = pipeline.Error.Read() as PSObject;
                            if (error != null)
                            {
                                DumpToEventlog(1, "DisableAppVConnGroup Error Result=" + error.ToString());
                            }
                        }
                    }
                    else
                    {
                        foreach (var result in results)
                        {
                            DumpToEventlog(6, "Result=" + result.ToString());
                        }
                    }
                }
                else
                {
                    // Produces "APPVCGDISABLEM^{GroupID}^{GroupVersionId}" or the U form for the
                    // user.
                    string pipemsg = "APPVCGDISABLE";
                    if (asGlobal) { pipemsg += "M^"; } else { pipemsg += "U^"; }
                    string recvmsg = ProcessPipeCommunication(pipemsg + GroupID + "^" + GroupVersionId);
                }
            }
            catch (Exception ex)
            {
                errorText = "ERROR in DisableAppVConnGroup: " + ex.Message;
                DumpToEventlog(1, errorText);
            }

        }

        /// <summary>
        /// Sends one request to the local "PullApps" pipe server and returns its one reply. The
        /// result is an empty string if connecting, writing or reading throws. Every outgoing
        /// message is "{sessionId}^{message}", for example "2^APPVREMOVEU^{pkg}^{ver}".
        /// </summary>
        private static string ProcessPipeCommunication (string message)
        {
            String retval = "";

            // Open the named pipe.
            var pipe_name = "PullApps";
            var server = ".";
            // "." is the local machine. Impersonation level lets the server impersonate this
            // client while serving the request.
            var pipe = new NamedPipeClientStream(server, pipe_name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation, System.IO.HandleInheritability.Inheritable);
            if (pipe == null) { DumpToEventlog(5, "Pipe is null"); }else { DumpToEventlog(5, "PipeCreated"); }
            try
            {
                // Waits up to 2000 ms for the server. On timeout an exception is thrown and caught
                // below, so the caller receives "".
                pipe.Connect(2000);
                DumpToEventlog(5, "Connected");
                // The caller's Windows session id leads the message, so the server can tell which
                // session made the request.
                int mysessionid = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                string tempmessage = mysessionid + "^" + message;
                // AVSS_Messaging does the framing on the pipe. One WriteString is followed by
                // exactly one ReadString, so the server must answer each request.
                AVSS_Messaging temp = new AVSS_Messaging(pipe);
                DumpToEventlog(5, "Send: " + tempmessage);
                temp.WriteString(tempmessage);
                retval = temp.ReadString();
                DumpToEventlog(5, "Received: " + retval);
                pipe.Close();
            }
            catch (Exception ex)
            {
                DumpToEventlog(1, "Error sending to service: " + ex.Message);
            }
            return retval;
        }

        /// <summary>
        /// Removes an MSIX package identified by its full package name. AsGlobal only picks the
        /// pipe message type. The PowerShell path ignores it.
        /// </summary>
        internal static void UninstallPackage_Msix (string PackageFullName, bool AsGlobal)
        {
            string tempCmdText = "";
            string errorText;

            try
            {
                if (M_Configuration.R_AutoApply)
                {
                    Runspace runspace = RunspaceFactory.CreateRunspace(System.Management.Automation.Runspaces.RunspaceConfiguration.Create());
                    runspace.Open();
                    Pipeline pipeline = runspace.CreatePipeline();
                    DumpToEventlog(5, "Pipeline created for uninstall of " + PackageFullName);
                    Command cmd = new Command("Remove-AppXPackage");
                    cmd.Parameters.Add("Package", PackageFullName);
                    pipeline.Commands.Add(cmd);
                    tempCmdText = cmd.CommandText + " -Package " + PackageFullName;
                    DumpToEventlog(5, "cmd1 created " + tempCmdText);
                    Command cmd2 = new Command("out-default");
                    cmd2.MergeMyResults(System.Management.Automation.Runspaces.PipelineResultTypes.Error, System.Management.Automation.Runspaces.PipelineResultTypes.Output);
                    pipeline.Commands.Add(cmd2);

                    var results = pipeline.Invoke();
                    DumpToEventlog(5, "DetermineIfUninstall_Worked_ViaPS:  num results=" + results.Count.ToString());
                    if (pipeline.HadErrors)
                    {
                        while (!pipeline.Error.EndOfPipeline)
                        {
                            var error = pipeline.Error.Read() as PSObject;
                            if (error != null)
                            {
                                DumpToEventlog(1, "Uninstall_Msix Error Result=" + error.ToString());
                            }
                        }
                    }
                    else
                    {
                        foreach (var result in results)
                        {
                            DumpToEventlog(6, "Result=" + result.ToString());
                        }
                    }
                }
                else
                {
                    string pipemsg;
                    if (AsGlobal)
                    {
                        // Here the type letter is part of the literal, and the caret is added at
                        // the call, giving for example "MSIXUNINSTALLM^{PackageFullName}".
                        pipemsg = "MSIXUNINSTALLM";
                    }
                    else
                    {
                        pipemsg = "MSIXUNINSTALLU";
                    }

                    string recvmsg = ProcessPipeCommunication(pipemsg + "^" + PackageFullName);
                }
            }
            catch (Exception ex)
            {
                errorText = "ERROR in UninstallPackage_Msix: " + ex.Message;
                DumpToEventlog(1, errorText);
            }

        }

        /// <summary>
        /// Unpublishes one App-V package version, globally when AsGlobal is set or for the current
        /// user otherwise, without removing it from the client.
        /// </summary>
        private void UnpublishPackage_AppV (string PackageId, string VersionId, bool AsGlobal)
        {
            string tempCmdText = "";
            string errorText;

            try
            {
                if (M_Configuration.R_AutoApply)
                {
                    Runspace runspace = RunspaceFactory.CreateRunspace(System.Management.Automation.Runspaces.RunspaceConfiguration.Create());
                    runspace.Open();
                    Pipeline pipeline = runspace.CreatePipeline();
                    DumpToEventlog(5, "Pipeline created for unpublish of " + PackageId + " " + VersionId);
                    Command cmd = new Command("UnPublish-AppvClientPackage");
                    cmd.Parameters.Add("PackageId", PackageId);
                    cmd.Parameters.Add("VersionId", VersionId);

                    if (AsGlobal)
                    {
                        cmd.Parameters.Add("Global");
                    }

                    pipeline.Commands.Add(cmd);
                    // The log text is written out by hand and adds "-Global" under the same
                    // condition as the parameter above.
                    tempCmdText = cmd.CommandText + " -PackageId " + PackageId + " -VersionId " + VersionId;
                    if (AsGlobal)
                    {
                        tempCmdText += " -Global";
                    }
                    DumpToEventlog(5, "cmd1 created " + tempCmdText);

                    Command cmd2 = new Command("out-default");
                    cmd2.MergeMyResults(System.Management.Automation.Runspaces.PipelineResultTypes.Error, System.Management.Automation.Runspaces.PipelineResultTypes.Output);
                    pipeline.Commands.Add(cmd2);

                    var results = pipeline.Invoke();
                    DumpToEventlog(5, "DetermineIfUnPublishRemove_Worked_ViaPS:  num results=" + results.Count.ToString());
                    if (pipeline.HadErrors)
                    {
                        while (!pipeline.Error.EndOfPipeline)
                        {
                            var error = pipeline.Error.Read() as PSObject;
                            if (error != null)
                            {
                                DumpToEventlog(1, "UnpublishPackage_AppV Error Result=" + error.ToString());
                            }
                        }
                    }
                    else
                    {
                        foreach (var result in results)
                        {
                            DumpToEventlog(6, "Result=" + result.ToString());
                        }
                    }
                }
                else
                {
                    string pipemsg;
                    if (AsGlobal)
                    {
                        // Produces "APPVUNPUBLISHM^{PackageId}^{VersionId}" or the U form.
                        pipemsg = "APPVUNPUBLISHM" + "^";
                    }
                    else
                    {
                        pipemsg = "APPVUNPUBLISHU" + "^";
                    }

                    string recvmsg = ProcessPipeCommunication(pipemsg + PackageId + "^" + VersionId);
                }
            }
            catch (Exception ex)
            {
                errorText = "ERROR in UnpublishPackage_AppV: " + ex.Message;
                DumpToEventlog(1, errorText);
            }
        }

        /// <summary>
        /// Unpublishes and then removes an App-V package version in a single pipeline. On the pipe
        /// path the server receives "APPVREMOVEM" or "APPVREMOVEU" with the ids.
        /// </summary>
        internal static void RemovePackage_AppV (string PackageId, string VersionId, bool AsGlobal)
        {
            string tempCmdText = "";
            string tempCmdText2 = "";
            string errorText;

            try
            {
                if (M_Configuration.R_AutoApply)
                {
                    Runspace runspace = RunspaceFactory.CreateRunspace(System.Management.Automation.Runspaces.RunspaceConfiguration.Create());
                    runspace.Open();

                    Pipeline pipeline = runspace.CreatePipeline();
                    DumpToEventlog(5, "Pipeline created for removal of " + PackageId + " " + VersionId);
                    Command cmd = new Command("UnPublish-AppvClientPackage");
                    cmd.Parameters.Add("PackageId", PackageId);
                    cmd.Parameters.Add("VersionId", VersionId);
                    if (AsGlobal)
                    {
                        cmd.Parameters.Add("Global");
                    }

                    pipeline.Commands.Add(cmd);
                    tempCmdText = cmd.CommandText + " -PackageId " + PackageId + " -VersionId " + VersionId;
                    if (AsGlobal)
                    {
                        tempCmdText += " -Global";
                    }
                    DumpToEventlog(5, "cmd1 created " + tempCmdText);

                    // Remove-AppvClientPackage is given no parameters. It acts only on what the
                    // unpublish command writes into the pipeline, so it depends on that command
                    // producing output.
                    Command cmd2 = new Command("Remove-AppvClientPackage");
                    pipeline.Commands.Add(cmd2);
                    tempCmdText2 = cmd2.CommandText;
                    DumpToEventlog(5, "cmd2 created " + tempCmdText2);
                    // This third command merges errors into output like the others and ends the
                    // chain.
                    Command cmd3 = new Command("out-default");
                    cmd3.MergeMyResults(System.Management.Automation.Runspaces.PipelineResultTypes.Error, System.Management.Automation.Runspaces.PipelineResultTypes.Output);
                    pipeline.Commands.Add(cmd3);

                    var results = pipeline.Invoke();
                    DumpToEventlog(5,"DetermineIfUnPublishRemove_Worked_ViaPS:  num results=" + results.Count.ToString());
                    if (pipeline.HadErrors)
                    {
                        while (!pipeline.Error.EndOfPipeline)
                        {
                            var error = pipeline.Error.Read() as PSObject;
                            if (error != null)
                            {
                                DumpToEventlog(1, "RemovePackage_AppV Error Result=" + error.ToString());
                            }
                        }
                    }
                    else
                    {
                        foreach (var result in results)
                        {
                            DumpToEventlog(6, "Result=" + result.ToString());
                        }
                    }
                }
                else
                {
                    string pipemsg;
                    if (AsGlobal)
                    {
                        pipemsg = "APPVREMOVEM" + "^";
                    }
                    else
                    {
                        pipemsg = "APPVREMOVEU" + "^";
                    }

                    string recvmsg = ProcessPipeCommunication(pipemsg + PackageId + "^" + VersionId);

                }
            }
            catch (Exception ex)
            {
                errorText = "ERROR in RemovePackage_AppV: " + ex.Message;
                DumpToEventlog(1, errorText);
            }

        }

        /// <summary>
        /// Widths and heights are both recomputed from the window's new ActualWidth and
        /// ActualHeight on every resize.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateComponentWidths();
            UpdateComponentHeights();
        }
        /// <summary>
        /// Shares the window height among the package grids. A minimised grid is fixed at 80 and
        /// its height is added to the reserved offset. The others split what is left evenly, with a
        /// floor of 25. Example: ActualHeight 700, Available minimised, Upgrade and Current open,
        /// Unauthorized shown and open, Unavailable hidden. Then rowstop = 58 + 80 = 138, three
        /// rows to update, and each gets (700 - 138) / 3 ≈ 187.3.
        /// </summary>
        private void UpdateComponentHeights()
        {
            try
            {
                int rowstoupdate = 0;
                // 58 is reserved before any rows are counted. Each minimised row adds its 80 to
                // this.
                double rowstop = 58; // offset

                // Only Sz_Available is tested. The other size holders are assumed to exist
                // whenever it does.
                if (Sz_Available != null)
                {                    
                    if (Sz_Available.is_minimized)
                    {
                        Sz_Available.current_height = 80;
                        AvailablePackages.Height = 80;
                        GridViewByStatus.RowDefinitions[0].Height = new GridLength(80);
                        rowstop += Sz_Available.current_height;
                    }
                    else
                    {
                        rowstoupdate++;
                    }
                    if (Sz_Upgrade.is_minimized)
                    {
                        Sz_Upgrade.current_height = 80;
                        UpgradePackages.Height = 80;
                        G_UpgradePackages.Height = 80;
                        GridViewByStatus.RowDefinitions[1].Height = new GridLength(80);
                        rowstop += Sz_Upgrade.current_height;
                    }
                    else
                    {
                        rowstoupdate++;
                    }
                    if (Sz_Current.is_minimized)
                    {
                        Sz_Current.current_height = 80;
                        CurrentPackages.Height = 80;
                        GridViewByStatus.RowDefinitions[2].Height = new GridLength(80);
                        rowstop += Sz_Current.current_height;
                    }
                    else
                    {
                        rowstoupdate++;
                    }
                }
                // The Unauthorized and Unavailable rows take part only when configured or
                // temporarily enabled. Hidden rows get height 0 and are not counted.
                if (M_Configuration != null)
                {
                    if (M_Configuration.R_ShowUnauthorized || TempShowUnauthorized)
                    {
                        G_UnauthorizedPackages.Visibility = Visibility.Visible;
                        if (Sz_Unauthorized.is_minimized)
                        {
                            Sz_Unauthorized.current_height = 80;
                            UnauthorizedPackages.Height = 80;
                            GridViewByStatus.RowDefinitions[3].Height = new GridLength(80);
                            rowstop += Sz_Unauthorized.current_height;
                        }
                        else
                        {
                            rowstoupdate++;
                        }
                    }
                    else
                    {
                        G_UnauthorizedPackages.Visibility = Visibility.Hidden;
                        GridViewByStatus.RowDefinitions[3].Height = new GridLength(0);
                    }
                    if (M_Configuration.R_ShowUnavailable || TempShowUnavailable)
                    {
                        G_UnavailablePackages.Visibility = Visibility.Visible;
                        if (Sz_UnAvailable.is_minimized)
                        {
                            Sz_UnAvailable.current_height = 80;
                            UnavailablePackages.Height = 80;
                            GridViewByStatus.RowDefinitions[4].Height = new GridLength(80);
                            rowstop += Sz_UnAvailable.current_height;
                        }
                        else
                        {
                            rowstoupdate++;
                        }
                    }
                    else
                    {
                        G_UnavailablePackages.Visibility = Visibility.Hidden;
                        GridViewByStatus.RowDefinitions[4].Height = new GridLength(0);
                    }
                }

                // With no open rows there is nothing to share. With a null M_Configuration the
                // accesses below throw, and the empty catch ends the update silently with some
                // sizes already applied.
                if (rowstoupdate > 0)
                {
                    double concheight = ((this.ActualHeight - rowstop) / rowstoupdate);
                    // Stops open rows from collapsing or going negative when minimised rows and
                    // the offset take up most of the window.
                    if (concheight < 25) { concheight = 25; }
                    if (!Sz_Available.is_minimized)
                    {
                        Sz_Available.current_height = concheight;
                        AvailablePackages.Height = concheight;
                        GridViewByStatus.RowDefinitions[0].Height = new GridLength(concheight);
                    }
                    if (!Sz_Upgrade.is_minimized)
                    {
                        Sz_Upgrade.current_height = concheight;
                        UpgradePackages.Height = concheight;
                        G_UpgradePackages.Height = concheight;
                        GridViewByStatus.RowDefinitions[1].Height = new GridLength(concheight);
                    }
                    if (!Sz_Current.is_minimized)
                    {
                        Sz_Current.current_height = concheight;
                        CurrentPackages.Height = concheight;
                        GridViewByStatus.RowDefinitions[2].Height = new GridLength(concheight);
                    }
                    if (M_Configuration.R_ShowUnauthorized || TempShowUnauthorized)
                    {
                        if (!Sz_Unauthorized.is_minimized)
                        {
                            Sz_Unauthorized.current_height = concheight;
                            UnauthorizedPackages.Height = concheight;
                            GridViewByStatus.RowDefinitions[3].Height = new GridLength(concheight);
                        }
                    }
                    if (M_Configuration.R_ShowUnavailable || TempShowUnavailable)
                    {
                        if (!Sz_UnAvailable.is_minimized)
                        {
                            Sz_UnAvailable.current_height = concheight;
                            UnavailablePackages.Height = concheight;
                            GridViewByStatus.RowDefinitions[4].Height = new GridLength(concheight);
                        }
                    }
                }
                // The two tree views get the full height less 95, whatever the grid rows are
                // doing.
                if (AllDetectedPackages != null) { AllDetectedPackages.Height = (this.ActualHeight - 95); }
                if (AllDetectedConnGroups != null) { AllDetectedConnGroups.Height = (this.ActualHeight - 95); }
            }
            catch { }
        }
        private void UpdateComponentWidths()
        {
            try
            {
                // All grids take the window width less 28. The Unavailable grid is 10 narrower
                // still, so at width 1000 it gets 962 while the others get 972.
                double conwidth = (this.ActualWidth - 28);
                if (AvailablePackages != null) { AvailablePackages.Width = conwidth; }
                if (UpgradePackages != null) { UpgradePackages.Width = conwidth; }
                if (CurrentPackages != null) { CurrentPackages.Width = conwidth; }
                if (UnauthorizedPackages != null) { UnauthorizedPackages.Width = conwidth; }
                if (UnavailablePackages != null) { UnavailablePackages.Width = (conwidth - 10); }
                if (AllDetectedPackages != null) { AllDetectedPackages.Width = (this.ActualWidth - 28); }
                if (AllDetectedConnGroups != null) { AllDetectedConnGroups.Width = (this.ActualWidth - 28); }
            }
            catch { }
        }
    }
}
