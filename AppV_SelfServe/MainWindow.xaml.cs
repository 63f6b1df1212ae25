/*
 * Runs one refresh pass of the self-service package window. The constructor loads configuration
 * and resolves the user and machine. RunAPass then resets the column labels, creates three fresh
 * ManualResetEvents, and starts background workers for directory lookups, share content, client
 * state and rationalization. The directory and content stages set events 0 and 1 when they
 * complete, so later stages can wait on them. Lookup helpers search the share lists
 * (M_UNC_Packages) and client lists (M_Client_Packages) by name or by package and version ids. The
 * add and upgrade menu handlers install the newest share copy of the selected row, enable any
 * dependent connection groups, and start another pass.
 */
using AppV_SelfServe.AD;
using AppV_SelfServe.Classes;
using AppV_SelfServe.Lists;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO.Packaging;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using AadIfLibrary;
using Microsoft.Windows.Appx.PackageManager.Commands;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace AppV_SelfServe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region BACKGROUND_AD_PROCESSING

        /// <summary>
        /// Starts the directory stage on a new BackgroundWorker unless the previous one is still
        /// busy. Its progress goes to BG_ProgressChanged, which is shared with the other stages,
        /// and the user state 1 marks this stage.
        /// </summary>
        private void RunBackground_AD()
        {
            // if already running, ignore.
            if (BGAD_BackgroundWorker != null && BGAD_BackgroundWorker.IsBusy)
            {
                // The busy worker's completion handler reads RemediationWaitFors only when it
                // runs, so it still sets event 0 of the newest pass.
                return;
            }

            // A new worker is built for each pass, and every handler is attached before
            // RunWorkerAsync so no event can be missed.
            BGAD_BackgroundWorker = new BackgroundWorker();
            BGAD_BackgroundWorker.WorkerSupportsCancellation = false;
            BGAD_BackgroundWorker.WorkerReportsProgress = true;
            BGAD_BackgroundWorker.DoWork += BGAD_DoWork;
            // RunWorkerAsync is called from the UI thread, so ProgressChanged and
            // RunWorkerCompleted are raised back on that thread and may touch controls.
            BGAD_BackgroundWorker.ProgressChanged += BG_ProgressChanged;
            BGAD_BackgroundWorker.RunWorkerCompleted += BGAD_RunWorkerCompleted;
            BGAD_BackgroundWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Runs on a worker thread. With directory use on, it builds ADUtils, resolves the machine
        /// identity, caches the machine's group principals, and builds the OU assignment list. With
        /// cloud directory use on, it creates AadSecurityGroups. An exception is logged at level 1
        /// and not rethrown, so RunWorkerCompleted still runs with whatever fields had been set by
        /// then.
        /// </summary>
        private void BGAD_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                DumpToEventlog(7, "BACKGROUNDAD: START");

                // The same worker as sender; the cast lets this method report progress.
                BackgroundWorker bw = sender as BackgroundWorker;

                if (M_Configuration.R_UseAD)
                {
                    // Progress values climb from 5 to 100, and each carries user state 1 so
                    // BG_ProgressChanged can tell this stage apart.
                    bw.ReportProgress(5, 1);

                    // Rebuilt on every pass from the configured OU and log level; the completion
                    // handler reads MyAdEntryObject and CurrentDomainName from it.
                    M_adu = new ADUtils(M_Configuration.R_OU, M_Configuration.R_EventLogLevel);
                    DumpToEventlog(7, "BACKGROUNDAD: ADUTIL done");

                    bw.ReportProgress(30, 1);

                    // Optionally Get this machines group list.
                    M_CurrentMachineWindowsIdentity = M_adu.GetMachineIdentity(M_CurrentMachineName);
                    // M_CurrentMachineName must already be set by InitialzeIdentity, which the
                    // constructor calls before the first RunAPass.
                    DumpToEventlog(7, "BACKGROUNDAD: GETMACHINEIDENTITY done");

                    bw.ReportProgress(40, 1);

                    // The list is static and filled only while it is empty, so later passes reuse
                    // the groups found on the first successful lookup instead of querying again.
                    if (MachinesGroupsPrincipalList.Count == 0)
                    {
                        MachinesGroupsPrincipalList = M_adu.GetMachineGroupsPrincipals(M_CurrentMachineWindowsIdentity);
                    }
                    DumpToEventlog(7, "BACKGROUNDAD: GetMachineGroupsPrincipals done");

                    bw.ReportProgress(50, 1);

                    // Get the AD assignment list for this machine.
                    M_AD_Ou_AppItems = new List_AD_Ou_AppItems(M_adu, M_aadSecurityGroups, M_CurrentMachineWindowsIdentity, M_CurrentUserWindowsIdentity, M_Configuration.R_EventLogLevel);
                    DumpToEventlog(7, "BACKGROUNDAD: List_AD_OU_AppItems done");
                }

                // Runs independently of the directory block, so both, either or neither may run
                // depending on configuration.
                if (M_Configuration.R_UseAAD)
                {
                    bw.ReportProgress(60, 1);

                    M_aadSecurityGroups = new AadSecurityGroups(M_Configuration.R_AadDomain, "YOUR_AAD_APP_ID", M_Configuration.R_AadAppSecret, 999);
                    DumpToEventlog(7, "BACKGROUNDAD: AADUTIL done");
                }

                // Reported even when neither directory option is on, so this stage's progress
                // reaches 100 unless an exception was thrown earlier.
                bw.ReportProgress(100, 1);

                DumpToEventlog(7, "BACKGROUNDAD: END");
            }
            catch (Exception err)
            {
                // Catching here leaves e.Error null in the completion handler, so a failure
                // appears only in the event log.
                DumpToEventlog(1, "InitializeADBackground: " + err.Message);
            }
        }
        /// <summary>
        /// Runs on the UI thread after BGAD_DoWork. It hides the no-directory label when a
        /// directory entry object exists, logs the assigned and unassigned package counts, and
        /// finally sets RemediationWaitFors[0] to release stages waiting on the directory data.
        /// </summary>
        private void BGAD_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (M_Configuration.R_UseAD)
            {
                if (M_adu != null && M_adu.MyAdEntryObject != null)
                {
                    G_AvailableLabelNoAD.Visibility = Visibility.Hidden;
                }

                // An item adds to both counters when both flags are set. Example: items flagged
                // (user), (user and machine) and (none) give ua=2 and ma=1.
                int ua = 0, ma = 0;
                foreach (AD_Ou_AppItem ai in M_AD_Ou_AppItems.itemsAssigned)
                {
                    if (ai.IsUserAuthorized){ ua++; }
                    if (ai.IsMachineAuthorized) { ma++; }
                }

                // Logged at level 2 with the domain, OU and the assigned count split into user and
                // machine authorizations.
                DumpToEventlog(2, "Domain " + M_adu.CurrentDomainName + " OU " + M_Configuration.R_OU + " has " + M_AD_Ou_AppItems.itemsAssigned.Count.ToString() + " packages assigned. User/Machine=" + ua.ToString() + "/" + ma.ToString());
                DumpToEventlog(2, "Domain " + M_adu.CurrentDomainName + " OU " + M_Configuration.R_OU + " has " + M_AD_Ou_AppItems.itemsNotAssigned.Count.ToString() + " additional packages not assigned.");
            }
            else
            {
                // When directory use is off, the handler only logs; the event below is still set
                // so waiting stages are not held.
                DumpToEventlog(2, "Product is configured to ignore AD.");
            }

            // Allow next stage of background processing to complete
            RemediationWaitFors[0].Set();
        }
        #endregion

        #region CONTENT_LIST
        /// <summary>
        /// Starts the share content stage on its own worker, following the same busy check and
        /// handler setup as RunBackground_AD, with user state 2.
        /// </summary>
        private void RunBackground_Content()
        {
            // if already running, ignore.
            if (BGContent_BackgroundWorker != null && BGContent_BackgroundWorker.IsBusy)
            {
                return;
            }

            BGContent_BackgroundWorker = new BackgroundWorker();
            BGContent_BackgroundWorker.WorkerSupportsCancellation = false;
            BGContent_BackgroundWorker.WorkerReportsProgress = true;
            BGContent_BackgroundWorker.DoWork += BGContent_DoWork;
            BGContent_BackgroundWorker.ProgressChanged += BG_ProgressChanged;
            BGContent_BackgroundWorker.RunWorkerCompleted += BGContent_RunWorkerCompleted;
            BGContent_BackgroundWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Runs on a worker thread and reads the configured AppV and MSIX share locations into
        /// M_UNC_Packages, then reads the AppV connection groups into M_UNC_ConnGroups. Failures
        /// are logged at level 1 and swallowed, so the completion handler still runs.
        /// </summary>
        private void BGContent_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                (sender as BackgroundWorker).ReportProgress(5, 2);

                // bw is the same worker that the line above reached with a direct cast.
                BackgroundWorker bw = sender as BackgroundWorker;
                // One object holds both share listings; the Find*_Unc* helpers search its
                // pList_AppV and pList_Msix.
                M_UNC_Packages = new List_All_UNC_Packages(M_Configuration.R_URI_AppV, M_Configuration.R_URI_Msix, M_Configuration.R_EventLogLevel);

                bw.ReportProgress(50, 2);    

                // Connection groups are read only from the AppV location.
                M_UNC_ConnGroups = new List_UNC_AppVConnGroups(M_Configuration.R_URI_AppV, M_Configuration.R_EventLogLevel);
                bw.ReportProgress(100, 2);
            }
            catch (Exception err)
            {
                DumpToEventlog(1, "InitializeContentBG: " + err.Message);
            }

        }
        /// <summary>
        /// Runs on the UI thread and logs how many AppV and MSIX packages each location holds, then
        /// signals event 1.
        /// </summary>
        private void BGContent_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DumpToEventlog(2, "URI " + M_Configuration.R_URI_AppV + " has " + M_UNC_Packages.pList_AppV.Count.ToString() + " packages in storage.");
            DumpToEventlog(2, "URI " + M_Configuration.R_URI_Msix + " has " + M_UNC_Packages.pList_Msix.Count.ToString() + " packages in storage.");

            // Releases stages that need the share listings before they can continue.
            RemediationWaitFors[1].Set();
        }
        #endregion

        #region Rationalization
        /// <summary>
        /// The properties available to bind with our display controls
        /// </summary>
        // ---------------------------------------
        // Authorized and available packages
        public ObservableCollection<AllPkgFamilyDisplayItem> _fAvailablePackages { get { return (M_fAvailablePackages); } }

        // ---------------------------------------
        // Authorized and upgradable packages
        public ObservableCollection<AllPkgFamilyDisplayItem> _fUpgradablePackages { get { return (M_fUpgradablePackages); } }

        // ---------------------------------------
        // Authornized and current packages
        public ObservableCollection<AllPkgFamilyDisplayItem> _fCurrentPackages { get { return (M_fCurrentPackages); } }

        // ---------------------------------------
        // Unauthorized but available packages
        public ObservableCollection<AllPkgFamilyDisplayItem> _fUnauthorizedPackages { get { return (M_fUnauthorizedPackages); } }

        // ---------------------------------------
        // Unauthorized and unavailable packages
        public ObservableCollection<AllPkgFamilyDisplayItem> _fUnavailablePackages { get { return (M_fUnavailablePackages); } }

        /// <summary>
        /// Member Variables for Rationalization processing
        /// </summary>
        Mutex Mutex_Rationalize = new Mutex(false);

        /// <summary>
        /// One size holder for each of the five display columns.
        /// </summary>
        DisplayComponentSize Sz_Available = new DisplayComponentSize();
        DisplayComponentSize Sz_Upgrade = new DisplayComponentSize();
        DisplayComponentSize Sz_Current = new DisplayComponentSize();
        DisplayComponentSize Sz_Unauthorized = new DisplayComponentSize();
        DisplayComponentSize Sz_UnAvailable = new DisplayComponentSize();

        /// <summary>
        /// Name-sorted package and connection group families. GetCGsforPkg and
        /// CheckForDependentConnGroupAndAddEnable walk M_ConnectionGroupsSortedByName.Families.
        /// </summary>
        AppV_SelfServe.Classes.SortedAppVPkgFamilies M_AppVPkgsSortedByName = new AppV_SelfServe.Classes.SortedAppVPkgFamilies();
        AppV_SelfServe.Classes.SortedMsixPkgFamilies M_MsixPkgsSortedByName = new AppV_SelfServe.Classes.SortedMsixPkgFamilies();
        AppV_SelfServe.Classes.SortedConnectionGroupFamilies M_ConnectionGroupsSortedByName = new AppV_SelfServe.Classes.SortedConnectionGroupFamilies();

        // ---------------------------------------
        // Authorized but available packages
        public ObservableCollection<AllPkgFamilyDisplayItem> M_fAvailablePackages = new ObservableCollection<AllPkgFamilyDisplayItem>();

        // ---------------------------------------
        // Authorized but upgradable packages
        public ObservableCollection<AllPkgFamilyDisplayItem> M_fUpgradablePackages = new ObservableCollection<AllPkgFamilyDisplayItem>();

        // ---------------------------------------
        // Authorized and current packages
        public ObservableCollection<AllPkgFamilyDisplayItem> M_fCurrentPackages = new ObservableCollection<AllPkgFamilyDisplayItem>();

        // ---------------------------------------
        // Unauthorized but available packages
        public ObservableCollection<AllPkgFamilyDisplayItem> M_fUnauthorizedPackages = new ObservableCollection<AllPkgFamilyDisplayItem>();

        // ---------------------------------------
        // Unauthorized and unavailable packages
        public ObservableCollection<AllPkgFamilyDisplayItem> M_fUnavailablePackages = new ObservableCollection<AllPkgFamilyDisplayItem>();

        /// <summary>
        /// Stage-completion events. RunAPass replaces all three with unsignaled events on every
        /// pass. Index 0 is set when the directory stage completes and index 1 when the content
        /// stage completes.
        /// </summary>
        public ManualResetEvent[] RemediationWaitFors = new ManualResetEvent[3];
        #endregion
        #region Initialization

        /// <summary>
        /// The order of calls matters. InitializeComponent must create the controls before
        /// InitializeMyGraphics binds them. Configuration must be loaded before it is logged or
        /// read for the menu checks. Identity must be resolved before RunAPass starts the directory
        /// stage, which reads the machine name and user identity.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            try
            {
                // PROCESSOR_ARCHITECTURE describes the running process. If the variable is
                // missing, ToUpper throws on null, and the empty catch leaves IsThisAnX64OS at its
                // earlier value.
                if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").ToUpper().Equals("AMD64"))
                {
                    IsThisAnX64OS = true;
                }
            }
            catch { }

            InitializeMyGraphics();
            InitializeFromRegistry();
            DumpToEventlog(99, "PullApps_SelfServe GUI starting");

            // The menu check marks start from the configured defaults for showing the unauthorized
            // and unavailable columns.
            if (M_Configuration.R_ShowUnauthorized) { MiShowUnauthorized.IsChecked = true; }
            if (M_Configuration.R_ShowUnavailable) { MiShowUnavailable.IsChecked = true; }

            InitialzeIdentity();

            DumpToEventlog(99, " Ready to RunAPass()");
            // Starts the first pass; the constructor returns while the background stages are still
            // running.
            RunAPass();
            DumpToEventlog(99, " RunAPass() completed.");
        }

        /// <summary>
        /// Puts every column into its processing state, creates fresh events, and then starts the
        /// four stages. Each Initialize call only launches a worker and returns, so this method
        /// never waits for results. Each start has its own try, so a stage that fails to launch is
        /// logged and the others still start.
        /// </summary>
        public void RunAPass()
        {
            // Set initial column states
            G_AvailableLabelProcessing.Visibility = Visibility.Visible;
            G_AvailableLabelNone.Visibility = Visibility.Hidden;
            G_UpgradeLabelProcessing.Visibility = Visibility.Visible;
            G_UpgradeLabelNone.Visibility = Visibility.Hidden;
            G_CurrentLabelProcessing.Visibility = Visibility.Visible;
            G_CurrentLabelNone.Visibility = Visibility.Hidden;
            G_UnauthorizedLabelProcessing.Visibility = Visibility.Visible;
            G_UnauthorizedLabelNone.Visibility = Visibility.Hidden;

            // Both optional columns are shown during processing, whatever the menu settings are.
            TempShowUnauthorized = true;
            G_UnauthorizedPackages.Visibility = Visibility.Visible;
            G_UnauthorizedLabelProcessing.Visibility = Visibility.Visible;
            G_UnauthorizedLabelNone.Visibility = Visibility.Hidden;

            TempShowUnavailable = true;
            G_UnavailablePackages.Visibility = Visibility.Visible;
            G_UnavailableLabelProcessing.Visibility = Visibility.Visible;
            G_UnavailableLabelNone.Visibility = Visibility.Hidden;

            // The events are created before any worker starts, so each completion handler sets an
            // event that belongs to this pass.
            for (int i=0; i<3; i++) { RemediationWaitFors[i]= new ManualResetEvent(false);           }
            

            // set initial column heights for processing
            UpdateComponentHeights();
            DumpToEventlog(99, "Start background tasks.");

            try
            {
                InitializeAD();
            }
            catch (Exception er)
            {
                DumpToEventlog(1, "InitializeAD: " + er.Message);
            }
            try
            {
                InitializeContentList();
            }
            catch (Exception er)
            {
                DumpToEventlog(1, "InitializeContentList: " + er.Message);
            }
            try
            {
                InitializeClientList();
            }
            catch (Exception er)
            {
                DumpToEventlog(1, "InitializeClientList: " + er.Message);
            }

            try
            {
                RationalizeTheLists();
            }
            catch (Exception er)
            {
                DumpToEventlog(1, "Rationalize: " + er.Message);
            }
        }

        /// <summary>
        /// Hides all five lists and binds each one to its ObservableCollection instance. Adding to
        /// or removing from those collections later updates the lists through collection change
        /// notifications.
        /// </summary>
        public void InitializeMyGraphics()
        {
            // Begin with all boxes invisible, that will avoid display issues later.
            AvailablePackages.Visibility = Visibility.Hidden;
            UpgradePackages.Visibility = Visibility.Hidden;
            CurrentPackages.Visibility = Visibility.Hidden;
            UnauthorizedPackages.Visibility = Visibility.Hidden;
            UnavailablePackages.Visibility = Visibility.Hidden;

            // link package lists to their data:
            this.AvailablePackages.ItemsSource = this._fAvailablePackages;
            this.UpgradePackages.ItemsSource = this._fUpgradablePackages;
            this.CurrentPackages.ItemsSource = this._fCurrentPackages;
            this.UnauthorizedPackages.ItemsSource = this._fUnauthorizedPackages;
            this.UnavailablePackages.ItemsSource = this._fUnavailablePackages;
        }
        /// <summary>
        /// Creates ToolConfig and logs its settings as one multi-line message at level 2. The OU
        /// line appears only when directory use is on, and the domain line only when cloud
        /// directory use is on.
        /// </summary>
        public void InitializeFromRegistry()
        {
            M_Configuration = new ToolConfig();

            // GetEntryAssembly returns the launched executable, so the logged version is the
            // application's version.
            string dumpmessage = "\r\n\r\nStarting PullApps_SelfServe  " + Assembly.GetEntryAssembly().GetName().Version.ToString() + "\r\n" +
                "PullApps Configuration\r\n" +
                 "        UseAD=" + M_Configuration.R_UseAD.ToString() + "\r\n";
            if (M_Configuration.R_UseAD) { dumpmessage = dumpmessage + "     ADApp_OU=" + M_Configuration.R_OU + "\r\n"; }
            dumpmessage = dumpmessage + "       UseAAD=" + M_Configuration.R_UseAAD.ToString() + "\r\n";
            if (M_Configuration.R_UseAAD) { dumpmessage = dumpmessage + "    AADDomain=" + M_Configuration.R_AadDomain + "\r\n"; }
            dumpmessage = dumpmessage +
                 "    AutoStart=" + M_Configuration.R_AutoApply.ToString() + "\r\n" +
                 "     TimerSec=" + M_Configuration.R_TimerValue.ToString() + " sec\r\n" +
                 "  URIPathAppV=" + M_Configuration.R_URI_AppV + "\r\n" +
                 "  URIPathMsix=" + M_Configuration.R_URI_Msix + "\r\n" +
                 "     EventLog=" + M_Configuration.R_EventLogLevel.ToString() + "\r\n" +
                 "    Unpublish=" + M_Configuration.R_Do_Unpublish.ToString() + "\r\n" +
                 "    RemoveUser=" + M_Configuration.R_Do_RemoveUser.ToString() + "\r\n" +
                 "    RemoveMach=" + M_Configuration.R_Do_RemoveMachine.ToString();

            DumpToEventlog(2, dumpmessage);
        }
        /// <summary>
        /// Stores the current user's identity and the machine name that the directory stage uses
        /// later. Errors are logged rather than thrown, so the constructor still reaches RunAPass.
        /// A failure while creating the cloud UserCredential is logged by its own inner catch.
        /// </summary>
        public void InitialzeIdentity()
        {
            try
            {
                DumpToEventlog(99, "InitializeIdentity()");
                WindowsIdentityUtils wiu = new WindowsIdentityUtils();
                if (wiu != null)
                {
                    M_CurrentUserWindowsIdentity = wiu.UserIdentity;
                    if (M_CurrentUserWindowsIdentity != null)
                    {
                        // A null identity is logged at level 1, but the machine name is still
                        // recorded below.
                        DumpToEventlog(2, "UserName = " + M_CurrentUserWindowsIdentity.Name);
                    }
                    else
                    {
                        DumpToEventlog(1, "WindowsIdentityUtils returned null identity.");
                    }
                    // Environment.MachineName is the name passed to GetMachineIdentity in the
                    // directory stage.
                    M_CurrentMachineName = Environment.MachineName;
                    DumpToEventlog(2, "MachineName = " + M_CurrentMachineName);

                    if (M_Configuration.R_UseAAD)
                    {
                        try
                        {
                            DumpToEventlog(99, "InitilizeIdendity with AAD");
                            UserCredential ucred = new UserCredential();
                        }
                        catch (Exception err)
                        {
                            DumpToEventlog(1, "Exception creating AAD UserCredential. " + err.Message);
                        }
                    }
                }
                else
                {
                    DumpToEventlog(1, "WindowsIdentityUtils returned null.");
                }

            }
            catch (Exception ere)
            {
                DumpToEventlog(1, "InitializeIdentity error: " + ere.Message);
            }

            DumpToEventlog(99, "End InitializeIdentity()");
        }
        /// <summary>
        /// Each Initialize wrapper only starts its background worker and returns at once.
        /// </summary>
        public void InitializeAD()
        {
            RunBackground_AD();
        }

        public void InitializeContentList()
        {
            RunBackground_Content();
        }
        /// <summary>
        /// Starts the stage that reads client state.
        /// </summary>
        public void InitializeClientList()
        {
            RunBackground_Client();
        }

        /// <summary>
        /// Starts the rationalization stage.
        /// </summary>
        public void RationalizeTheLists()
        {
            RunBackground_Rationalize();
        }
        #endregion
        #region Content Search and Sort Routines


        /// <summary>
        /// Searches the client AppV packages in order and returns the first whose Name equals the
        /// argument exactly (ordinal, case-sensitive), or null. An item with a null Name throws
        /// inside the try and is skipped.
        /// </summary>
        public AppV_SelfServe.Classes.PkgItem_AppV Find_PkgItemByName(string name)
        {
            foreach (PkgItem_AppV pi in M_Client_Packages.pList_AppV)
            {
                try
                {
                    if (pi.Name.Equals(name))
                    {
                        return pi;
                    }
                }
                catch { }
            }
            return null;
        }
        /// <summary>
        /// Like Find_PkgItemByName, but returns only a same-named item that is published to the
        /// user or globally. Unpublished copies are passed over and the search continues.
        /// </summary>
        public AppV_SelfServe.Classes.PkgItem_AppV Find_PublishedPkgItemByName(string name)
        {
            foreach (PkgItem_AppV pi in M_Client_Packages.pList_AppV)
            {
                try
                {
                    if (pi.Name.Equals(name))
                    {
                        if (pi.IsPublishedToUser || pi.IsPublishedGlobally)
                        {
                            return pi;
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        public AppV_SelfServe.Classes.PkgItemUNC_AppV FindNeweR_URIItemByNameId(string name, string PkgId, string PkgVerId, string Version)
        {
            PkgItemUNC_AppV retVal = null;
            int tNumVer;

            try
            {
                tNumVer = Convert.ToInt32(Version.Substring(6));
                foreach (PkgItemUNC_AppV pi in M_UNC_Packages.pList_AppV)
                {
                    DumpToEventlog(12, "CMP " + name + " VS " + pi.PkgInternal_Name);
                    try
                    {
                        if (pi.PkgInternal_Name.Equals(name))
                        {
                            DumpToEventlog(12, "CMP " + PkgId + " VS " + pi.PkgInternal_IDGuid);
                            if (pi.PkgInternal_IDGuid.Equals(PkgId))
                            {
                                DumpToEventlog(12, "CMP " + PkgVerId + " VS " + pi.PkgInternal_VersionIDGuid);
                                // A share item with the same version id is the version the caller
                                // already has, so it is skipped.
                                if (!pi.PkgInternal_VersionIDGuid.Equals(PkgVerId))
                                {
                                    DumpToEventlog(12, "CMP " + Version + " VS " + pi.PkgInternal_Version);

                                    int tTempVer = Convert.ToInt32(pi.PkgInternal_Version.Substring(6));
                                    // tNumVer is raised to each better candidate, so when the loop
                                    // ends retVal holds the highest version found.
                                    if (tTempVer > tNumVer)
                                    {
                                        retVal = pi;
                                        tNumVer = tTempVer;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e2) { DumpToEventlog(11, "CMP ERROR " + e2.Message); }
                }
            }
            catch (Exception e1) { DumpToEventlog(11, "CMP ERROR " + e1.Message); }
            return retVal;
        }
        public AppV_SelfServe.Classes.PkgItemUNC_AppV FindNewest_UncItemByName_AppV(string name)
        {
            PkgItemUNC_AppV retVal = null;
            string rVersion = null;

            foreach (PkgItemUNC_AppV pi in M_UNC_Packages.pList_AppV)
            {
                try
                {
                    if (pi.PkgInternal_Name.Equals(name))
                    {
                        // A null rVersion means no match has been seen yet.
                        if (rVersion == null)
                        {
                            retVal = pi;
                            rVersion = pi.PkgInternal_Version;
                        }
                        else
                        {
                            // A version with a different part count or a non-numeric part never
                            // counts as newer, so the earlier pick stays.
                            if (IsNewerVersion(rVersion, pi.PkgInternal_Version))
                            {
                                retVal = pi;
                                rVersion = pi.PkgInternal_Version;
                            }
                        }
                    }
                }
                catch { }
            }
            return retVal;
        }

        /// <summary>
        /// The MSIX counterpart of FindNewest_UncItemByName_AppV, run over the MSIX share list with
        /// the same first-then-newer rule.
        /// </summary>
        public AppV_SelfServe.Classes.PkgItemUNC_Msix FindNewest_UncItemByName_Msix(string name)
        {
            PkgItemUNC_Msix retVal = null;
            string rVersion = null;

            foreach (PkgItemUNC_Msix pi in M_UNC_Packages.pList_Msix)
            {
                try
                {
                    if (pi.PkgInternal_Name.Equals(name))
                    {
                        if (rVersion == null)
                        {
                            retVal = pi;
                            rVersion = pi.PkgInternal_Version;
                        }
                        else
                        {
                            if (IsNewerVersion(rVersion, pi.PkgInternal_Version))
                            {
                                retVal = pi;
                                rVersion = pi.PkgInternal_Version;
                            }
                        }
                    }
                }
                catch { }
            }
            return retVal;
        }
        /// <summary>
        /// Returns the first share AppV item whose package id and version id both match exactly, or
        /// null.
        /// </summary>
        public AppV_SelfServe.Classes.PkgItemUNC_AppV Find_UncItemByIds(string PkgId, string PkgVerId)
        {
            PkgItemUNC_AppV retVal = null;

            foreach (PkgItemUNC_AppV pi in M_UNC_Packages.pList_AppV)
            {
                try
                {
                    if (pi.PkgInternal_IDGuid.Equals(PkgId) && pi.PkgInternal_VersionIDGuid.Equals(PkgVerId))
                    {
                        return pi;
                    }
                }
                catch { }
            }
            return retVal;
        }
        /// <summary>
        /// Returns every client AppV item with the given Name. The result is an empty list, not
        /// null, when nothing matches.
        /// </summary>
        public List<PkgItem_AppV> FindClientItemsbyName_AppV(string name)
        {
            List<PkgItem_AppV> retVal = new List<PkgItem_AppV>();

            foreach (PkgItem_AppV pi in M_Client_Packages.pList_AppV)
            {
                try
                {
                    if (pi.Name.Equals(name))
                    {
                        retVal.Add(pi);
                    }
                }
                catch { }
            }
            return retVal;
        }

        /// <summary>
        /// MSIX client items are matched on PackageDisplayName rather than on a Name property.
        /// </summary>
        public List<PkgItem_Msix> FindClientItemsbyName_Msix(string name)
        {
            List<PkgItem_Msix> retVal = new List<PkgItem_Msix>();

            foreach (PkgItem_Msix pi in M_Client_Packages.pList_Msix)
            {
                try
                {
                    if (pi.PackageDisplayName.Equals(name))
                    {
                        retVal.Add(pi);
                    }
                }
                catch { }
            }
            return retVal;
        }
        /// <summary>
        /// Returns the first client AppV package matching both ids, or null.
        /// CheckForDependentConnGroupAndAddEnable uses it to test whether a sibling package is
        /// present.
        /// </summary>
        public PkgItem_AppV Find_ClientItembyIds(string PkgId, string PkgVerId)
        {
            PkgItem_AppV retVal = null;

            foreach (PkgItem_AppV pi in M_Client_Packages.pList_AppV)
            {
                try
                {
                    if (pi.PackageId.Equals(PkgId) && pi.VersionId.Equals(PkgVerId))
                    {
                        return pi;
                    }
                }
                catch { }
            }
            return retVal;
        }
        /// <summary>
        /// Returns the first client connection group matching both the group id and the version id,
        /// or null.
        /// </summary>
        public ClientConnGroup_AppV Find_ClientCGbyIds(string GroupId, string GroupVerId)
        {
            ClientConnGroup_AppV retVal = null;

            foreach (ClientConnGroup_AppV pi in M_Client_ConnGroups.ccg_appvList)
            {
                try
                {
                    if (pi.AppConnectionGroupId.Equals(GroupId) && pi.VersionId.Equals(GroupVerId))
                    {
                        return pi;
                    }
                }
                catch { }
            }
            return retVal;
        }

        /// <summary>
        /// For each client group enabled in the requested scope, adds that group once for every
        /// sorted family member whose package list holds the given ids. The member is not compared
        /// with the group itself, and the same group can appear more than once in the result.
        /// </summary>
        private List<ClientConnGroup_AppV> GetCGsforPkg(string PackageId, string VersionId, bool asGlobal)
        {
            List<ClientConnGroup_AppV> retVal = new List<ClientConnGroup_AppV>();

            // Loop to look at each client Connection group
            foreach (ClientConnGroup_AppV cg in M_Client_ConnGroups.ccg_appvList)
            {
                // if group is enabled in the scope for which we are interested:
                if ((asGlobal && cg.IsEnabledGlobally) || (!asGlobal && cg.IsEnabledToUser)) 
                {
                    // loop through each connection group family to find this connection group
                    foreach (ConnectionGroupFamily family in M_ConnectionGroupsSortedByName.Families)
                    {
                        foreach (ConnectionGroupFamilyMember member in family.Members)
                        {
                            foreach (ConnectionGroupFamilyMemberPackage pkg in member.Packages)
                            {
                                if (pkg.PackageId.Equals(PackageId) && pkg.VersionId.Equals(VersionId))
                                {
                                    retVal.Add(cg);
                                    // break leaves only the package loop of the current member;
                                    // the scan goes on with the next member.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return (retVal);
        }

        /// <summary>
        /// For each Available-bucket member of every connection group family that holds the given
        /// share package, checks whether every other package in that member is already on the
        /// client and published in the chosen scope. If so, and the group is missing on the client
        /// or not enabled in that scope, it is added through AddAppVConnGroup.
        /// </summary>
        private void CheckForDependentConnGroupAndAddEnable(PkgItemUNC_AppV uncItem, bool asGlobal)
        {
            foreach (ConnectionGroupFamily family in M_ConnectionGroupsSortedByName.Families)
            {
                foreach (ConnectionGroupFamilyMember member in family.Members)
                {
                    bool memberHasPackage = false;
                    // Only the flag for the chosen scope starts true; the other starts false and
                    // is not read in the test below.
                    bool allPackagesArePublishedGlobally = asGlobal;
                    bool allPackagesArePublishedToUser = !asGlobal;
                    // Members outside the Available bucket keep memberHasPackage false and are
                    // skipped.
                    if (member.GroupMemberBucket == ConnGroupBuckets.Available)
                    {
                        foreach (ConnectionGroupFamilyMemberPackage pkg in member.Packages)
                        {
                            if (pkg.PackageId.Equals(uncItem.PkgInternal_IDGuid) && pkg.VersionId.Equals(uncItem.PkgInternal_VersionIDGuid))
                            {
                                // This member has this package
                                memberHasPackage = true;
                            }
                            else
                            {
                                // The package just added is matched by its ids against uncItem, so
                                // only its siblings need to be found in the client list.
                                PkgItem_AppV localPackage = Find_ClientItembyIds(pkg.PackageId, pkg.VersionId);
                                // if other packages in the connection group are already present on the client
                                // and published to the user or published globally, (track that)
                                if (localPackage != null)
                                {
                                    // Example: with asGlobal true, a sibling that is on the client
                                    // but published only to the user sets
                                    // allPackagesArePublishedGlobally false, and the group is not
                                    // added.
                                    if ((asGlobal && localPackage.IsPublishedGlobally == false))
                                        allPackagesArePublishedGlobally = false;
                                    else if ((!asGlobal && localPackage.IsPublishedToUser == false))
                                        allPackagesArePublishedToUser = false;
                                }
                                else
                                {
                                    // A sibling missing from the client blocks the group in either
                                    // scope.
                                    allPackagesArePublishedGlobally = false;
                                    allPackagesArePublishedToUser = false;
                                }
                            }
                        }
                    }

                    // if this member exists and we don't have it yet, add it as available.
                    // NOTE: We don't check for settings - added as available.
                    if (memberHasPackage)
                    {
                        // & on bools evaluates both sides but gives the same result as && here.
                        if ((asGlobal & allPackagesArePublishedGlobally) || (!asGlobal & allPackagesArePublishedToUser))
                        {
                            ClientConnGroup_AppV cg = Find_ClientCGbyIds(member.ConnectionGroupId, member.GroupVersionId);
                            if (cg == null || (asGlobal && cg.IsEnabledGlobally == false) || (!asGlobal && cg.IsEnabledToUser == false))
                            {
                                // Reached both when the group is absent from the client and when
                                // it exists but is disabled in this scope.
                                AddAppVConnGroup(
                                    member.SharePath,
                                    member.GroupIsAtClient,
                                    member.ConnectionGroupId,
                                    member.GroupVersionId,
                                    asGlobal);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true only when check is strictly newer. The dot-separated parts are compared
        /// numerically from the left, and the first part that differs decides. Equal versions,
        /// different part counts or a non-numeric part give false. Example: existing 2.10.0 and
        /// check 2.9.5 stop at part 1, where 9 &lt; 10, so the result is false. A null argument
        /// throws from Split before the try.
        /// </summary>
        public bool IsNewerVersion(string existing, string check)
        {
            bool retVal = false;

            string[] existingSplit = existing.Split('.');
            string[] checkSplit = check.Split('.');

            // Versions with different part counts are never compared and fall through to false.
            if (existingSplit.Length == checkSplit.Length)
            {
                for (int i = 0; i < existingSplit.Length; i++)
                {
                    try
                    {
                        int existingnum = Convert.ToInt32(existingSplit[i]);
                        int checknum = Convert.ToInt32(checkSplit[i]);

                        if (checknum > existingnum)
                        {
                            return true;
                        }
                        else if (checknum < existingnum)
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        // Also reached when a part does not fit in an Int32.
                        return false;
                    }
                }
            }

            return retVal;
        }
        #endregion
        #region Add and Remove Routines

        /// <summary>
        /// Menu entry for a per-user add; it passes asGlobal false.
        /// </summary>
        private void AvailableMi_AddU_MouseDoubleClick_1(object sender, RoutedEventArgs e)
        {
            AvailableMi_Add_MouseDoubleClick_1(sender, e, false);
        }

        /// <summary>
        /// Menu entry for a machine-wide add; it passes asGlobal true.
        /// </summary>
        private void AvailableMi_AddM_MouseDoubleClick_1(object sender, RoutedEventArgs e)
        {
            AvailableMi_Add_MouseDoubleClick_1(sender, e, true);
        }

        /// <summary>
        /// Uses the selected row's DisplayName to find the newest share AppV package and tries MSIX
        /// only when no AppV match exists. With no selection, SelectedIndex is -1, the indexer
        /// throws, and the catch logs the error.
        /// </summary>
        private void AvailableMi_Add_MouseDoubleClick_1(object sender, RoutedEventArgs e, bool asGlobal)
        {
            try
            {
                int i = AvailablePackages.SelectedIndex;

                PkgItemUNC_AppV pkgUNCItm_AppV = FindNewest_UncItemByName_AppV(M_fAvailablePackages[i].DisplayName);
                if (pkgUNCItm_AppV != null)
                {
                    DumpToEventlog(3, "Request to add available package " + pkgUNCItm_AppV.UNC_Folder + "\\" + pkgUNCItm_AppV.AppV_Filename);

                    AddPackage_AppV(pkgUNCItm_AppV.UNC_Folder, pkgUNCItm_AppV.AppV_Filename, pkgUNCItm_AppV.PkgInternal_IDGuid, pkgUNCItm_AppV.PkgInternal_VersionIDGuid, pkgUNCItm_AppV.DepCfg_Filename, pkgUNCItm_AppV.UserCfg_Filename, asGlobal);
                    // Runs after the add so that groups whose other packages are already published
                    // in this scope are enabled as well.
                    CheckForDependentConnGroupAndAddEnable(pkgUNCItm_AppV, asGlobal);
                    // A full pass rebuilds every column, so the added package moves out of the
                    // available list.
                    RunAPass();
                }
                else
                {
                    PkgItemUNC_Msix pkgUNCItm_Msix = FindNewest_UncItemByName_Msix(M_fAvailablePackages[i].DisplayName);
                    if (pkgUNCItm_Msix != null)
                    {
                        DumpToEventlog(3, "Request to add available package " + pkgUNCItm_Msix.UNC_Folder + "\\" + pkgUNCItm_Msix.Msix_Filename);
                        // The MSIX path has no connection group step, only the add and a new pass.
                        AddPackage_Msix(pkgUNCItm_Msix.UNC_Folder, pkgUNCItm_Msix.Msix_Filename, asGlobal);
                        RunAPass();
                    }
                    else
                    {
                        DumpToEventlog(1, "Request to add package unable to locate???");
                    }
                }
            }
            catch (Exception err)
            {
                DumpToEventlog(1, "Error requesting package add: " + err.Message);
            }
        }

        /// <summary>
        /// Per-user upgrade; it passes false.
        /// </summary>
        private void UpgradeMi_AddU_MouseDoubleClick_1(object sender, RoutedEventArgs e)
        {
            UpgradeMi_Add_MouseDoubleClick_1(sender, e, false);
        }

        /// <summary>
        /// Machine-wide upgrade; it passes true.
        /// </summary>
        private void UpgradeMi_AddM_MouseDoubleClick_1(object sender, RoutedEventArgs e)
        {
            UpgradeMi_Add_MouseDoubleClick_1(sender, e, true);
        }

        /// <summary>
        /// Follows the same flow as the add handler, working on the selected row of the upgrade
        /// column. The newest share copy is added in the chosen scope, with AppV tried before MSIX.
        /// </summary>
        private void UpgradeMi_Add_MouseDoubleClick_1(object sender, RoutedEventArgs e, bool AsGlobal)
        {
            try
            {
                int i = UpgradePackages.SelectedIndex;

                List<PkgItem_AppV> pkgUpgr = FindClientItemsbyName_AppV(M_fUpgradablePackages[i].DisplayName);

                PkgItemUNC_AppV pkgUNCItm_AppV = FindNewest_UncItemByName_AppV(M_fUpgradablePackages[i].DisplayName);
                if (pkgUNCItm_AppV != null)
                {
                    DumpToEventlog(3, "Request to upgrade available package " + pkgUNCItm_AppV.UNC_Folder + "\\" + pkgUNCItm_AppV.AppV_Filename);

                    AddPackage_AppV(pkgUNCItm_AppV.UNC_Folder, pkgUNCItm_AppV.AppV_Filename, pkgUNCItm_AppV.PkgInternal_IDGuid, pkgUNCItm_AppV.PkgInternal_VersionIDGuid, pkgUNCItm_AppV.DepCfg_Filename, pkgUNCItm_AppV.UserCfg_Filename, AsGlobal);
                    CheckForDependentConnGroupAndAddEnable(pkgUNCItm_AppV, AsGlobal);
                    RunAPass();
                }
                else
                {
                    List<PkgItem_Msix> pkgUpgr_Msix = FindClientItemsbyName_Msix(M_fUpgradablePackages[i].DisplayName);

                    PkgItemUNC_Msix pkgUNCItm_Msix = FindNewest_UncItemByName_Msix(M_fUpgradablePackages[i].DisplayName);
                    if (pkgUNCItm_Msix != null)
                    {
                        DumpToEventlog(3, "Request to upgrade available package " + pkgUNCItm_Msix.UNC_Folder + "\\" + pkgUNCItm_Msix.Msix_Filename);
                        AddPackage_Msix(pkgUNCItm_Msix.UNC_Folder, pkgUNCItm_Msix.Msix_Filename, (AsGlobal));
                        RunAPass();
                    }
                    else
                    {
                        DumpToEventlog(1, "Request to upgrade package unable to locate???");
                    }
                }
            }
            catch (Exception err)
            {
                DumpToEventlog(1, "Error requesting package upgrade: " + err.Message);
            }
        }

        /// <summary>
        /// Per-user removal; it passes false to the shared remove handler.
        /// </summary>
        private void CurrentMi_RemoveU_MouseDoubleClick_1(object sender, RoutedEventArgs e)
        {
            CurrentMi_Remove_MouseDoubleClick_1(sender, e, false);
        }
        #endregion

    }
}
