/*
 * A Windows service that keeps App-V packages, MSIX packages and App-V connection groups on this
 * computer in line with directory assignments and a package share, driving the client through
 * PowerShell cmdlets. OnStart reads the configuration and resolves the computer's directory
 * identity. It then either starts a named-pipe request listener, or runs one pass at once and then
 * on a timer; each logon also starts a pass. A pass gathers directory, share and client lists
 * while impersonating the session user, sorts every version and group into buckets, then applies
 * them, impersonating only for per-user steps. Static fields share the configuration, the latest
 * logon session and identities across threads, and logging needs M_Configuration set first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using System.Linq;
using System.Collections.ObjectModel;
using System.Timers;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO.Pipes;
using System.Security.AccessControl;
using Microsoft.Windows.Appx.PackageManager.Commands;
using AadIfLibrary;


namespace AppV_SelfService
{
    /// <summary>
    /// Keeps most shared state in static fields, so the service callbacks, the timer thread, the
    /// listeners and each background pass read the same configuration, session id and identities.
    /// </summary>
    public class AppVSelfService : ServiceBase
    {
        /// <summary>
        /// Information classes for WTSQuerySessionInformation. The members take implicit values
        /// counting up from 0 and must stay in the native order: WTSUserName is 5 and WTSDomainName
        /// is 7, the only two this class queries.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession,
        }

        /// <summary>
        /// Reads one piece of session information into a buffer that the system allocates. No
        /// CharSet is given, so the runtime binds the ANSI form of the function, which is why
        /// callers decode the buffer with Marshal.PtrToStringAnsi. IntPtr.Zero as the server handle
        /// means the local machine.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        public static extern bool WTSQuerySessionInformation(
            IntPtr pServer,
            int iSessionID,
            WTS_INFO_CLASS oInfoClass,
            out IntPtr pBuffer,
            out uint iBytesReturned
        );

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Gets the primary token of the user logged on to a session. Windows grants this only to
        /// callers that hold the Tcb privilege, such as a service running as LocalSystem. Failure
        /// returns false, and callers then skip the steps that need the user's identity.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

        /// <summary>
        /// Turns the session's primary token into an impersonation token and returns nonzero on
        /// success, which callers test with != 0. The second argument is an impersonation level.
        /// Callers pass TOKEN_DUPLICATE, whose value 2 is the SecurityImpersonation level, so
        /// WindowsIdentity.Impersonate can use the copy.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool RevertToSelf();
        /// <summary>
        /// Passed as the impersonation level to DuplicateToken; its value 2 is what selects full
        /// impersonation there.
        /// </summary>
        public const int TOKEN_DUPLICATE = 0X0002;
        public const int TOKEN_QUERY = 0X0008;
        public const int TOKEN_IMPERSONATE = 0X0004;

        /// <summary>
        /// Releases the token handles from WTSQueryUserToken and DuplicateToken. Callers close the
        /// duplicate first and the session token second, after the work that impersonates through
        /// them has finished.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32", SetLastError = true)]
        private static extern int OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);





        /// <summary>
        /// Held only while RunWorkerAsync is called in RunBackground_ProcLogon, so it orders the
        /// starting of passes. The passes themselves run outside the lock and can overlap when a
        /// timer tick and a logon arrive close together.
        /// </summary>
        private static object lockit = new object();

        /// <summary>
        /// Directory group principals of this computer. It starts as an empty list, and OnStart
        /// asks the directory for it only when the field is null.
        /// </summary>
        public static List<Principal> MachinesGroupsPrincipalList = new List<Principal>();

        /// <summary>
        /// Set true once InitializeEventLogs has got through its source setup; after that the
        /// delete-and-recreate steps are not repeated. It stays false when deleting a source
        /// throws, so the next log call tries the setup again.
        /// </summary>
        private static bool EventLogCreationState = false;
        /// <summary>
        /// Source name under which every DumpToEventLog entry is written; it is registered in the
        /// custom log named by eLog.
        /// </summary>
        private static string eSource = "PullApps-Service";
        /// <summary>
        /// Second source, registered in the same custom log by InitializeEventLogs; DumpToEventLog
        /// does not write to it.
        /// </summary>
        private static string eSource2 = "PullApps-SelfServe";
        /// <summary>
        /// Name of the custom event log in which both sources are created.
        /// </summary>
        private static string eLog = "LorroTia-PullApps";
        /// <summary>
        /// Creation data that pairs each source with eLog; InitializeEventLogs builds it again each
        /// time it runs its setup.
        /// </summary>
        private static EventSourceCreationData mySourceData;
        private static EventSourceCreationData mySourceData2;



        /// <summary>
        /// Worker that hosts the named-pipe listener. RunBackgroundListener checks IsBusy on it, so
        /// a second listener is not started while the first is still running.
        /// </summary>
        private BackgroundWorker BackgroundWorker;

        /// <summary>
        /// Loopback TCP listener created by InitializeProtocolListener; that method's finally block
        /// stops it however the loop ends.
        /// </summary>
        private TcpListener server;

        /// <summary>
        /// Directory helper that OnStart creates only when the configuration enables directory use.
        /// Otherwise it stays null, and the situation builders pass that null on to the directory
        /// lookup.
        /// </summary>
        private static ADUtils M_adu;
        public AadSecurityGroups M_aadSecurityGroups;

        /// <summary>
        /// Configuration read once in OnStart. DumpToEventLog reads its log level before anything
        /// else, so no logging call may run before this is assigned.
        /// </summary>
        public static ToolConfig M_Configuration;
        /// <summary>
        /// Session id of the most recent logon, set by OnSessionChange. It is -1 until the first
        /// logon event. The TCP listener refuses requests while it is -1, and the start-up pass and
        /// the timer passes use whatever value it holds.
        /// </summary>
        public static int CurrentSessionId = -1;

        /// <summary>
        /// Identity of the user most recently impersonated by a background pass or by the TCP
        /// listener. Each of those overwrites it, so it reflects whichever ran last.
        /// </summary>
        public static WindowsIdentity M_CurrentUserWindowsIdentity = null;
        /// <summary>
        /// Directory computer principal of this machine. OnStart resolves it when directory use is
        /// on, and it is copied into every LogonData; it stays null when directory use is off.
        /// </summary>
        public static ComputerPrincipal M_CurrentMachineWindowsIdentity = null;
        public static string M_CurrentMachineName;
        /// <summary>
        /// Set in OnStart from PROCESSOR_ARCHITECTURE, which reports the bitness the process runs
        /// as. The bucket logic marks 64-bit packages Unavailable while this is false.
        /// </summary>
        public static bool IsThisAnX64OS = false;

        /// <summary>
        /// Timer that starts periodic passes. OnStart creates it only when auto-apply is on and
        /// TimerValue is nonzero; OnStop disposes it and sets it back to null.
        /// </summary>
        public static System.Timers.Timer CheckTimer;

        /// <summary>
        /// Designer container, released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;


        /// <summary>
        /// Starts one pass for the given session on a new BackgroundWorker, so the calling service
        /// callback or timer thread returns at once. Each call builds its own worker and keeps no
        /// reference to it.
        /// </summary>
        private static void RunBackground_ProcLogon(LogonData logonondata)
        {
            BackgroundWorker a_BackgroundWorkerPL = new BackgroundWorker();
            a_BackgroundWorkerPL.WorkerSupportsCancellation = false;    // only will be launching one at a time, and concurrency might have some risk
            a_BackgroundWorkerPL.WorkerReportsProgress = true;
            // BGPL_DoWork receives the LogonData passed to RunWorkerAsync through e.Argument.
            a_BackgroundWorkerPL.DoWork += new DoWorkEventHandler(BGPL_DoWork);
            a_BackgroundWorkerPL.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGPL_RunWorkerCompleted);
            lock (lockit)
            {
                a_BackgroundWorkerPL.RunWorkerAsync(logonondata);
            }
        }

        /// <summary>
        /// Runs one pass for a session. It reads the session's user and domain names. When both are
        /// non-empty it impersonates the user to gather the situation, falls back to gathering for
        /// the machine alone if that throws, then applies the results as the service. When either
        /// name is empty it gathers and applies for the machine alone. If either name query fails,
        /// or the user token cannot be obtained or duplicated, the pass does nothing.
        /// </summary>
        private static void BGPL_DoWork(object sender, DoWorkEventArgs e)
        {
            LogonData logondata = e.Argument as LogonData;
            // Fresh container for this pass only. The situation builders fill it and
            // ServiceAutoApply reads it, so passes that overlap each work on their own lists.
            UserStructures UserStructs = new UserStructures();

            // Pointers that receive the native buffers filled by WTSQuerySessionInformation.
            IntPtr ppSessionInfo = IntPtr.Zero;
            IntPtr ppDomainInfo = IntPtr.Zero;
            UInt32 bytesReturned = 0;

            // get username and domain
            if (WTSQuerySessionInformation(IntPtr.Zero, logondata.SessionId, WTS_INFO_CLASS.WTSUserName, out ppSessionInfo, out bytesReturned) == true)
            {
                // Left empty when decoding throws, which then sends the pass down the machine-only
                // branch further on.
                string sUserName = "";
                string sDomainName = "";

                try
                {
                    // Decodes the ANSI buffer up to its first null character.
                    sUserName = Marshal.PtrToStringAnsi(ppSessionInfo);
                }
                catch { }

                ppSessionInfo = IntPtr.Zero;

                // The domain query runs only after the user-name query succeeded; if it fails, the
                // pass ends with nothing gathered or applied.
                if (WTSQuerySessionInformation(IntPtr.Zero, logondata.SessionId, WTS_INFO_CLASS.WTSDomainName, out ppDomainInfo, out bytesReturned) == true)
                {
                    try
                    {
                        sDomainName = Marshal.PtrToStringAnsi(ppDomainInfo);
                    }
                    catch { }

                    ppDomainInfo = IntPtr.Zero;

                    // Both names must be non-empty for the user path. If either comes back empty,
                    // the else branch below treats the run as a machine-only pass, with no user
                    // token and no impersonation.
                    if (sDomainName.Length > 0 && sUserName.Length > 0)
                    {
                        // Level 3 entry that names the domain and user the pass acts for.
                        DumpToEventLog(3, PrintSessionId(logondata.SessionId) + " Domain\\User=" + sDomainName + "\\" + sUserName);

                        IntPtr userToken;

                        // If the token query fails, the pass ends here with nothing gathered or
                        // applied, unlike the empty-name case, which still does the machine-only
                        // work.
                        if (WTSQueryUserToken(logondata.SessionId, out userToken))
                        {
                            IntPtr tempToken = IntPtr.Zero;
                            if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                            {
                                // Builds the managed identity used both for the impersonation
                                // below and, later, for the per-user steps inside
                                // ServiceAutoApply.
                                WindowsIdentity userWindowsIdentity = new WindowsIdentity(tempToken);

                                // From here until Undo the thread runs as the session user, so the
                                // directory lookups and share listings made by
                                // Calculate_UserSituation are checked against that user's rights.
                                WindowsImpersonationContext userWindowsImpersonationContext = userWindowsIdentity.Impersonate();
                                if (userWindowsImpersonationContext != null)
                                {
                                    try
                                    {


                                        // Records whether the gathering in the user's context
                                        // finished, so a failure can be retried below in the
                                        // service's own context.
                                        bool didCalculateSitua = false;
                                        DumpToEventLog(8, PrintSessionId(logondata.SessionId) + " Impersonation As User Worked.");

                                        // Stored in a static field shared with other threads; a
                                        // later pass or TCP request replaces it.
                                        M_CurrentUserWindowsIdentity = userWindowsIdentity;

                                        try
                                        {
                                            // Fills UserStructs and buckets every item. It returns
                                            // without touching UserStructs when auto-apply is off
                                            // in the configuration, and in that case
                                            // didCalculateSitua still becomes true.
                                            Calculate_UserSituation(logondata.SessionId, logondata.CurrentMachineWindowsIdentity, userWindowsIdentity, UserStructs);
                                            didCalculateSitua = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            DumpToEventLog(8, PrintSessionId(logondata.SessionId) + " Problem Processing as user: " + ex.Message);
                                        }

                                        // Undo must come before the machine fallback and before
                                        // ServiceAutoApply. Both run as the service, and
                                        // ServiceAutoApply impersonates again only around the
                                        // per-user steps.
                                        userWindowsImpersonationContext.Undo();
                                        DumpToEventLog(8, PrintSessionId(logondata.SessionId) + " Impersonation As User Cleared.");

                                        // Taken only when the gathering in the user's context
                                        // threw. The lists are rebuilt from scratch, with null
                                        // passed as the user identity to the directory lookup.
                                        if (!didCalculateSitua)
                                        {
                                            // if error getting user then evaluate machine
                                            try
                                            {
                                                Calculate_MachineSituation(logondata.SessionId, logondata.CurrentMachineWindowsIdentity, UserStructs);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(logondata.SessionId) + " Problem Processing as machine: " + ex.Message);
                                            }
                                        }


                                    }
                                    catch (Exception ex)
                                    {
                                        DumpToEventLog(1, PrintSessionId(logondata.SessionId) + " Error Processing user: " + ex.Message);
                                    }
                                }

                                // push any resulting actions for user

                                try
                                {
                                    // user and/or machine
                                    ServiceAutoApply(logondata.SessionId, userWindowsIdentity, UserStructs);
                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, PrintSessionId(logondata.SessionId) + " Error Applying to user: " + ex.Message);
                                }

                                // The duplicate is closed only now, after ServiceAutoApply has
                                // finished impersonating through the identity built from it.
                                CloseHandle(tempToken);
                            }
                            // The session token is released last, on every path where
                            // WTSQueryUserToken succeeded.
                            CloseHandle(userToken);
                        }
                    }
                    else
                    {
                        // Machine-only branch: no user token is taken and ServiceAutoApply
                        // receives a null identity. Gathering and applying have separate catches,
                        // so a gathering failure still lets the apply step run on whatever
                        // UserStructs holds.
                        try
                        {
                            DumpToEventLog(8, PrintSessionId(logondata.SessionId) + " timer situation without login...");
                            // infra-initiated timer-driven situation without login
                             Calculate_MachineSituation(logondata.SessionId, logondata.CurrentMachineWindowsIdentity, UserStructs);
                        }
                        catch (Exception ex)
                        {
                            DumpToEventLog(1, PrintSessionId(logondata.SessionId) + " Problem Processing as machine without logons: " + ex.Message);
                        }

                        try
                        {
                            // With a null identity, any per-user step inside ServiceAutoApply
                            // fails at its Impersonate call. The App-V and MSIX loops log such
                            // failures for each item and continue with the next.
                            ServiceAutoApply(logondata.SessionId, null, UserStructs);
                        }
                        catch (Exception ex)
                        {
                            DumpToEventLog(1, PrintSessionId(logondata.SessionId) + " Error Applying to machine: " + ex.Message);
                        }
                    }
                }
            }
        }
        private static void BGPL_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }


        /// <summary>
        /// Builds the situation for a pass in the user's context, in this order: directory
        /// assignments for the computer and the user, App-V and MSIX packages on the configured
        /// shares, connection group XML files on the App-V share, then the App-V packages, MSIX
        /// packages and connection groups the client knows. RationalizeX must come last because it
        /// reads all seven lists. Nothing happens when auto-apply is off.
        /// </summary>
        private static void Calculate_UserSituation(int sessionId, ComputerPrincipal CurrentMachineWindowsIdentity, WindowsIdentity CurrentUserWindowsIdentity, UserStructures UserStructs)
        {
            if (M_Configuration.R_AutoApply)
            {
                // lookup AD authorizations
                DumpToEventLog(8, PrintSessionId(sessionId) + " Calculate UserSituation: Look At AD");
                // The directory helper may be null here when directory use is off in the
                // configuration.
                UserStructs.AD_Ou_AppItems = new List_AD_Ou_AppItems(sessionId, M_adu, CurrentMachineWindowsIdentity, CurrentUserWindowsIdentity, M_Configuration.R_EventLogLevel);

                // grab all the URI Packages Available
                DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate UserSituation: Look At AppV URI packages");
                UserStructs.appv.UNC_AppVPackages = new List_UNC_AppVPackages(sessionId, M_Configuration.R_URI_AppV, M_Configuration.R_EventLogLevel);

                DumpToEventLog(9, PrintSessionId(sessionId) + " " + UserStructs.appv.UNC_AppVPackages.pList_AppV.Count().ToString() + " App-V packages found.");

                // grab all the URI Msix Packages Available
                DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate UserSituation: Look At Msix URI Packages");
                UserStructs.msix.UNC_MsixPackages = new List_UNC_MsixPackages(sessionId, M_Configuration.R_URI_Msix, M_Configuration.R_EventLogLevel);
                DumpToEventLog(9, PrintSessionId(sessionId) + " " + UserStructs.msix.UNC_MsixPackages.pList_Msix.Count().ToString() + " Msix packages found.");

                // grab all the ConnGroupXML Available at URI Paths
                DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate UserSituation: Look At AppV URI CG XMLs");
                // Connection group XML files are searched for under the same App-V share path as
                // the packages.
                UserStructs.appv.UNC_AppVConnGroups = new List_UNC_AppVConnGroups(sessionId, M_Configuration.R_URI_AppV, M_Configuration.R_EventLogLevel);

                // grab client list (package assignments)
                DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate UserSituation: Look At AppV Client Packages");
                UserStructs.appv.Client_AppV_Packages = new List_AppV_Client_Pkgs(sessionId);

                // grab client list (MSIX Package assignments)
                DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate UserSituation: Look At Msix Client Packages");
                UserStructs.msix.Client_Msix_Packages = new List_Msix_Client_Pkgs(sessionId);

                // grab client list (those ConnGroups that are set)
                DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate UserSituation: Look At AppV Client CGs");
                UserStructs.appv.Client_ConnGroups = new List_ClientConnGroups(sessionId);


                DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate UserSituation: Rationalize");
                // Sorts the seven lists into families and buckets. ServiceAutoApply later acts
                // only on those buckets, so any list added above has to be fed in there to have an
                // effect.
                RationalizeX(sessionId, UserStructs);
                DumpToEventLog(8, PrintSessionId(sessionId) + " Calculate UserSituation: Done");

            }
        }


        /// <summary>
        /// Machine-context counterpart of Calculate_UserSituation, with the same seven steps in the
        /// same order, except that the directory lookup gets no user identity. Unlike the user
        /// version, it runs whatever the auto-apply setting is.
        /// </summary>
        private static void Calculate_MachineSituation(int sessionId, ComputerPrincipal CurrentMachineWindowsIdentity, UserStructures UserStructs)
        {


            // lookup AD authorizations
            DumpToEventLog(8, PrintSessionId(sessionId) + " Calculate MachineSituation: Look At AD");
            // Only the computer principal is supplied; null takes the place of the user identity.
            UserStructs.AD_Ou_AppItems = new List_AD_Ou_AppItems(sessionId, M_adu, CurrentMachineWindowsIdentity, null, M_Configuration.R_EventLogLevel);

            // grab all the URI Packages Available
            DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate MachineSituation: Look At AppV URI Packages");
            UserStructs.appv.UNC_AppVPackages = new List_UNC_AppVPackages(sessionId, M_Configuration.R_URI_AppV, M_Configuration.R_EventLogLevel);

            // grab all the URI Msix Packages Available
            DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate MachineSituation: Look At Msix URI Packages");
            UserStructs.msix.UNC_MsixPackages = new List_UNC_MsixPackages(sessionId, M_Configuration.R_URI_Msix, M_Configuration.R_EventLogLevel);

            // grab all the ConnGroupXML Available at URI Paths
            DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate MachineSituation: Look At AppV URI CGs");
            UserStructs.appv.UNC_AppVConnGroups = new List_UNC_AppVConnGroups(sessionId, M_Configuration.R_URI_AppV, M_Configuration.R_EventLogLevel);


            // grab client list (package assignments)
            DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate MachineSituation: Look At AppV Client Packages");
            UserStructs.appv.Client_AppV_Packages = new List_AppV_Client_Pkgs(sessionId);

            // grab client list (MSIX Package assignments)
            DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate MachineSituation: Look At Msix Client Packages");
            UserStructs.msix.Client_Msix_Packages = new List_Msix_Client_Pkgs(sessionId);

            // grab client list (those ConnGroups that are set)
            DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate MachineSituation: Look At AppV-Client CGs");
            UserStructs.appv.Client_ConnGroups = new List_ClientConnGroups(sessionId);


            DumpToEventLog(9, PrintSessionId(sessionId) + " Calculate MachineSituation: Rationalize");
            // Must run after every list above has been rebuilt, because it clears the sorted
            // families and repopulates them from these lists.
            RationalizeX(sessionId, UserStructs);
            DumpToEventLog(8, PrintSessionId(sessionId) + " Calculate MachineSituation: Done.");

        }



        /// <summary>
        /// Formats a session id as a log prefix: 3 becomes the digit 3 wrapped in angle brackets,
        /// and the start-up pass before any logon shows -1 the same way.
        /// </summary>
        public static string PrintSessionId(int SessionId)
        {
            return "<" + SessionId.ToString() + ">";
        }
        /// <summary>
        /// Registers a connection group on the client from its XML file. It runs
        /// Add-AppvClientConnectionGroup with -Path in a new runspace and appends Out-Default.
        /// Failures are logged and not returned, so callers cannot tell whether the group was
        /// added.
        /// </summary>
        private static void AddAppVConnGroup(int SessionId, string SharePath, string GroupID, string GroupVersionId)
        {
            string cmdDetail = "";
            string sPSErrTxt = "";

            try
            {
                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();

                Pipeline pipeL = runspace.CreatePipeline();


                Command aCmd2 = new Command("Add-AppvClientConnectionGroup");
                aCmd2.Parameters.Add("Path", SharePath);
                pipeL.Commands.Add(aCmd2);
                cmdDetail = aCmd2.CommandText;
                // Rebuilds a readable command line for the log from the parameter collection: the
                // cmdlet name, then -Path and the XML path.
                foreach (CommandParameter cp in aCmd2.Parameters)
                {
                    cmdDetail += " -" + cp.Name + " " + cp.Value?.ToString();
                }
                DumpToEventLog(5, PrintSessionId(SessionId) + "cmd1 created " + cmdDetail);

                Command aCmd3 = new Command("out-default");
                // MergeMyResults changes only the error records of Out-Default itself. Errors
                // written earlier by the cmdlet still reach the pipeline's Error reader, which is
                // checked below.
                aCmd3.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                pipeL.Commands.Add(aCmd3);

                // Invoke runs the pipeline synchronously. A terminating error, such as the cmdlet
                // not being found, throws into the catch below instead of setting HadErrors.
                Collection<PSObject> psOutputL = pipeL.Invoke();


                DumpToEventLog(5, "DetermineIfAddCG_Worked_ViaPS:  num results=" + psOutputL.Count.ToString());


                // Non-terminating errors are drained from the pipeline's Error reader until it
                // reports end of pipeline, each logged at level 1; otherwise each output object is
                // logged at level 6.
                if (pipeL.HadErrors)
                {
                    while (pipeL.Error.EndOfPipeline == false)
                    {
                        PSObject oErr = pipeL.Error.Read() as PSObject;
                        if (oErr != null)
                        {
                            sPSErrTxt = "";
                            DumpToEventLog(1, PrintSessionId(SessionId) + "AddAppVConnGroup Error Result=" + oErr.ToString());
                        }
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutputL)
                    {
                        DumpToEventLog(6, PrintSessionId(SessionId) + "Result=" + psResult.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including failure to open the runspace, is logged and swallowed
                // here.
                sPSErrTxt = "ERROR in AddAppVConnGroup: " + ex.Message;
                DumpToEventLog(1, PrintSessionId(SessionId) + sPSErrTxt);
            }
        }

        /// <summary>
        /// Enables a client connection group by group id and version id, adding -Global when
        /// asGlobal is true. Without it, the group is enabled for whatever identity the thread runs
        /// as, which is why ProcessConnectionGroups impersonates the user before calling this with
        /// false. Errors are logged, not returned.
        /// </summary>
        public static void EnableAppVConnGroupAuto(int SessionId, string GroupID, string GroupVersionId, bool asGlobal)
        {
            string cmdDetail = "";
            string sPSErrTxt = "";

            try
            {
                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();

                Pipeline pipeL = runspace.CreatePipeline();


                // Cmdlet names are not case sensitive in PowerShell, so the mixed capitalisation
                // of command names in this class does not affect which cmdlet runs.
                Command aCmd1 = new Command("enable-AppvClientConnectionGroup");

                aCmd1.Parameters.Add("GroupId", GroupID);
                aCmd1.Parameters.Add("VersionId", GroupVersionId);

                // Added as a switch with no value, so the logged text ends with -Global and an
                // empty value, for example enable-AppvClientConnectionGroup -GroupId g -VersionId
                // v -Global.
                if (asGlobal)
                    aCmd1.Parameters.Add("Global");

                pipeL.Commands.Add(aCmd1);
                cmdDetail = aCmd1.CommandText;
                foreach (CommandParameter cp in aCmd1.Parameters)
                {
                    cmdDetail += " -" + cp.Name + " " + cp.Value?.ToString();
                }
                DumpToEventLog(5, PrintSessionId(SessionId) + "cmd2 created " + cmdDetail);

                Command aCmd3 = new Command("out-default");
                aCmd3.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                pipeL.Commands.Add(aCmd3);

                Collection<PSObject> psOutputL = pipeL.Invoke();


                // The count is of objects left after Out-Default; success is judged by HadErrors,
                // not by this number.
                DumpToEventLog(5, PrintSessionId(SessionId) + "DetermineIfEnable_Worked_ViaPS:  num results=" + psOutputL.Count.ToString());


                if (pipeL.HadErrors)
                {
                    while (pipeL.Error.EndOfPipeline == false)
                    {
                        PSObject oErr = pipeL.Error.Read() as PSObject;
                        if (oErr != null)
                        {
                            sPSErrTxt = "";
                            DumpToEventLog(1, PrintSessionId(SessionId) + "EnableAppVConnGroup Error Result=" + oErr.ToString());
                        }
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutputL)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                sPSErrTxt = "ERROR in EnableAppVConnGroup: " + ex.Message;
                DumpToEventLog(1, PrintSessionId(SessionId) + sPSErrTxt);
            }
        }




        /// <summary>
        /// Provisions an MSIX package machine-wide into the running Windows image with
        /// Add-AppXProvisionedPackage -Online, rather than installing it for the caller. It returns
        /// the last object the cmdlet emitted, or null when the cmdlet reported errors, emitted
        /// nothing or threw.
        /// </summary>
        private static PSObject AddProvisionedPackage_Msix(string Folder, string MsixFile, string LicensePath = null)
        {
            string psLine;
            PSObject returnResult = null;
            try
            {
                string pathSep;
                // A folder starting with a backslash, as a UNC share path does, is joined to the
                // file name with a backslash; any other folder, such as a drive-letter path, is
                // joined with a forward slash.
                if (Folder.StartsWith("\\"))
                {
                    pathSep = "\\";
                }
                else
                {
                    pathSep = "/";
                }
                PowerShell ps = PowerShell.Create();

                // psLine is only for the log. The command that actually runs is built by
                // AddCommand and AddParameter, so the quotes added by EncaseInQuotes never reach
                // the cmdlet.
                psLine = "Add-AppXProvisionedPackage -FolderPath " + EncaseInQuotes(Folder + pathSep + MsixFile);
                ps.AddCommand("Add-AppXProvisionedPackage").AddParameter("FolderPath", Folder + pathSep + MsixFile);
                if (LicensePath != null && LicensePath.Length > 0)
                {
                    psLine += " -LicensePath " + LicensePath;
                    ps.AddParameter("LicensePath", LicensePath);
                }
                psLine += " -Online";
                // A parameter added without a value acts as a switch.
                ps.AddParameter("Online");

                DumpToEventLog(5, "cmd created " + psLine );

                // Non-terminating errors are collected in ps.Streams.Error and set HadErrors;
                // terminating errors throw into the catch.
                Collection<PSObject> psOutput = ps.Invoke();

                DumpToEventLog(5, "DetermineIfAddPackage_Worked_ViaPS:  num results=" + psOutput.Count.ToString());

                if (ps.HadErrors)
                {
                    foreach (var errorRecord in ps.Streams.Error)
                    {
                        DumpToEventLog(1, "AddAppXPkg Error Result = " + errorRecord.ToString());
                    }
                }
                else
                {
                    // When several objects come back, the last one becomes the return value.
                    foreach (PSObject psResult in psOutput)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                        returnResult = psResult;
                    }
                }
            }
            catch (Exception ex)
            {
                string summaryErrLines = "ERROR in AddPackage_Msix: " + ex.Message;
                DumpToEventLog(1, summaryErrLines);
            }


            return returnResult;
        }
        /// <summary>
        /// Installs an MSIX package for whatever identity the thread runs as, using Add-AppXPackage
        /// -Path. Each of the three flags adds its switch only when true, and Volume is added only
        /// when non-empty. Its callers here pass false for all three flags and impersonate the
        /// session user first, except the dependency pass in ServiceAutoApply. It returns the last
        /// emitted object, or null on errors, no output or an exception.
        /// </summary>
        private static PSObject AddPackage_Msix(string Folder, string MsixFile, bool ForceApplicationShutdown, bool ForceTargetApplicationShutdown, bool InstallAllResources, string Volume = null)
        {
            string psLine;
            PSObject returnResult = null;
            try
            {
                string pathSep;
                if (Folder.StartsWith("\\"))
                {
                    pathSep = "\\";
                }
                else
                {
                    pathSep = "/";
                }
                // A new PowerShell instance is created on each call, so calls share no session
                // state.
                PowerShell ps = PowerShell.Create();

                psLine = "Add-AppXPackage -Path " + EncaseInQuotes(Folder + pathSep + MsixFile);
                ps.AddCommand("Add-AppXPackage").AddParameter("Path", Folder + pathSep + MsixFile);
                if (ForceApplicationShutdown)
                {
                    psLine += " -ForceApplicationShutdown";
                    ps.AddParameter("ForceApplicationShutdown");
                }
                if (ForceTargetApplicationShutdown)
                {
                    psLine += " -ForceTargetApplicationShutdown";
                    ps.AddParameter("ForceTargetApplicationShutdown");
                }
                if (InstallAllResources)
                {
                    psLine += " -InstallAllResources";
                    ps.AddParameter("InstallAllResources");
                }
                if (Volume != null && Volume.Length > 0)
                {
                    psLine += " -Volume " + Volume;
                    ps.AddParameter("Volume", Volume);
                }

                DumpToEventLog(5, "cmd created " + psLine );

                // Non-terminating errors only set HadErrors and fill Streams.Error; they do not
                // throw.
                Collection<PSObject> psOutput = ps.Invoke();

                DumpToEventLog(5, "DetermineIfAddPackage_Worked_ViaPS:  num results=" + psOutput.Count.ToString());

                if (ps.HadErrors)
                {
                    foreach (var errorRecord in ps.Streams.Error)
                    {
                        DumpToEventLog(1, "AddAppXPkg Error Result = " + errorRecord.ToString());
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutput)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                        returnResult = psResult;
                    }
                }
            }
            catch (Exception ex)
            {
                string summaryErrLines = "ERROR in AddPackage_Msix: " + ex.Message;
                DumpToEventLog(1, summaryErrLines);
            }


            return returnResult;
        }

        /// <summary>
        /// Uninstalls an MSIX package by its full package name with Remove-AppXPackage, for
        /// whatever identity the thread runs as, adding -PreserveApplicationData only when
        /// PreserveData is true. Nothing is returned; the outcome appears only in the log.
        /// </summary>
        private static void RemovePackage_Msix(string PackageFullName, bool PreserveData)
        {
            string psLine;
            try
            {
                PowerShell ps = PowerShell.Create();

                psLine = "Remove-AppXPackage -Package " + PackageFullName;
                ps.AddCommand("Remove-AppXPackage").AddParameter("Package", PackageFullName);
                if (PreserveData)
                {
                    psLine += " -PreserveApplicationData";
                    ps.AddParameter("PreserveApplicationData");
                }

                DumpToEventLog(5, "cmd created " + psLine );

                Collection<PSObject> psOutput = ps.Invoke();

                DumpToEventLog(5, "DetermineIfRemove_Worked_ViaPS:  num results=" + psOutput.Count.ToString());

                if (ps.HadErrors)
                {
                    foreach (var errorRecord in ps.Streams.Error)
                    {
                        DumpToEventLog(1, "Remove Error Result = " + errorRecord.ToString());
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutput)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                string summaryErrLines = "ERROR in RemovePackage_Msix: " + ex.Message;
                DumpToEventLog(1, summaryErrLines);
            }
        }

        /// <summary>
        /// Registers both event sources under the custom log. On its first successful run it
        /// deletes any existing registration of either source and creates them again, so both end
        /// up bound to eLog even if they were registered elsewhere before, and a note about each is
        /// written to the Application log. These calls need administrative rights. A failure while
        /// deleting is logged to the Application log and leaves EventLogCreationState false, so the
        /// next log call retries.
        /// </summary>
        public static void InitializeEventLogs()
        {
            try
            {
                if (!EventLogCreationState)
                {
                    // Deleting first means SourceExists below is normally false for both sources,
                    // so the create branch runs.
                    if (EventLog.SourceExists(eSource)) EventLog.DeleteEventSource(eSource);
                    if (EventLog.SourceExists(eSource2)) EventLog.DeleteEventSource(eSource2);

                    mySourceData = new EventSourceCreationData(eSource, eLog);
                    mySourceData2 = new EventSourceCreationData(eSource2, eLog);


                    try
                    {
                        // Each source has its own try, so failure to create one does not stop the
                        // other; both failures are dropped without a log entry.
                        if (!EventLog.SourceExists(mySourceData.Source))
                        {
                            EventLog.WriteEntry("Application", "AppVSelfService Event Source " + eSource + " does not exist, create it.");
                            EventLog.CreateEventSource(mySourceData);
                        }
                        else
                        {
                            EventLog.WriteEntry("Application", "AppVSelfService Event Source " + eSource + " exists.");
                        }

                    }
                    catch
                    {
                    }

                    try
                    {
                        if (!EventLog.SourceExists(mySourceData2.Source))
                        {
                            EventLog.WriteEntry("Application", "AppVSelfService Event Source " + eSource2 + " does not exist, create it.");
                            EventLog.CreateEventSource(mySourceData2);
                        }
                        else
                        {
                            EventLog.WriteEntry("Application", "AppVSelfService Event Source " + eSource2 + " exists.");
                        }
                    }
                    catch
                    {
                    }

                    EventLogCreationState = true;
                }

                // Set again outside the if, so the flag is true after any call that gets this far,
                // whether or not the setup branch ran.
                EventLogCreationState = true;

            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Application", "CREATE EVENTLOG ERROR: " + ex.Message, EventLogEntryType.Error);
            }

        }
        /// <summary>
        /// Writes msg to the event log when DebugLevel is at most the configured level. With level
        /// 5 configured, calls at levels 1 to 5 are written and levels 6 and above are dropped, so
        /// the level 99 pipe traces need a configured level of 99 or more. The level check reads
        /// M_Configuration outside the try, so calling this before OnStart assigns it throws.
        /// </summary>
        public static void DumpToEventLog(int DebugLevel, string msg)
        {
            if (DebugLevel <= M_Configuration.R_EventLogLevel)
            {
                try
                {
                    if (!EventLogCreationState)
                    {
                        // only do this once, then leave it for life of process
                        InitializeEventLogs();
                    }

                    // Level 1 or lower becomes an Error entry and anything higher an Information
                    // entry. The level is also the event id, so a level 3 message is written with
                    // id 3.
                    if (DebugLevel <= 1)
                        EventLog.WriteEntry(eSource, msg, EventLogEntryType.Error, DebugLevel);
                    else
                        EventLog.WriteEntry(eSource, msg, EventLogEntryType.Information, DebugLevel);
                }
                catch (Exception ex)
                {
                    // A failed write, for example one to a source that was never created, is
                    // reported to the Application log instead; this fallback has no guard of its
                    // own.
                    EventLog.WriteEntry("Application", "WRITE EVENT ERROR: " + ex.Message, EventLogEntryType.Error);
                }
            }

        }

        /// <summary>
        /// Registers a connection group from an XML path through Add-AppvClientConnectionGroup on a
        /// PowerShell instance. It returns the last emitted object, or null on errors, no output or
        /// an exception. Both listeners call it for a connection-group add request before enabling
        /// the group, and in both it runs as the service, not as the user.
        /// </summary>
        private PSObject AddAppVConnectionGroup(string PathToAppGFile)
        {
            string psLine;
            string summaryErrLines;
            PSObject returnResult = null;
            try
            {
                PowerShell ps = PowerShell.Create();

                // Only the log text is quoted; AddParameter passes the path to the cmdlet
                // unchanged.
                psLine = @"Add-AppvClientConnectionGroup -Path " + EncaseInQuotes(PathToAppGFile);
                ps.AddCommand("Add-AppvClientConnectionGroup").AddParameter("Path", PathToAppGFile);

                DumpToEventLog(5, "cmd created " + psLine);

                Collection<PSObject> psOutput = ps.Invoke();

                DumpToEventLog(5, "DetermineIfAddConnGroup_Worked_ViaPS:  num results=" + psOutput.Count.ToString());

                if (ps.HadErrors)
                {
                    foreach (var errorRecord in ps.Streams.Error)
                    {
                        DumpToEventLog(1,  "AddGroup Error Result = " + errorRecord.ToString());
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutput)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                        returnResult = psResult;
                    }
                }

            }
            catch (Exception ex)
            {
                summaryErrLines = "ERROR in AddAppVConnectionGroup: " + ex.Message;
                DumpToEventLog(1, summaryErrLines);
            }


            return returnResult;
        }

        /// <summary>
        /// Instance counterpart of EnableAppVConnGroupAuto, used by the listeners; its log lines
        /// carry no session prefix. With asGlobal false, the group is enabled for the thread's
        /// current identity, so the pipe listener impersonates the requesting session's user first.
        /// </summary>
        public void EnableAppVConnGroup(string GroupID, string GroupVersionId, bool asGlobal)
        {
            string sPSTxt = "";
            string sPSErrTxt = "";

            try
            {
                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();

                Pipeline pipeL = runspace.CreatePipeline();


                Command aCmd1 = new Command("enable-AppVClientConnectionGroup");

                aCmd1.Parameters.Add("GroupId", GroupID);
                aCmd1.Parameters.Add("VersionId", GroupVersionId);

                if (asGlobal)
                    aCmd1.Parameters.Add("Global");

                pipeL.Commands.Add(aCmd1);
                sPSTxt = aCmd1.CommandText;
                // Builds the command line only for the level 5 log entry; a switch such as -Global
                // is followed by an empty value.
                foreach (CommandParameter cp in aCmd1.Parameters)
                {
                    sPSTxt += " -" + cp.Name + " " + cp.Value?.ToString();
                }
                DumpToEventLog(5, "cmd created " + sPSTxt);

                Command aCmd3 = new Command("out-default");
                aCmd3.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                pipeL.Commands.Add(aCmd3);

                Collection<PSObject> psOutputL = pipeL.Invoke();


                DumpToEventLog(5, "DetermineIfEnabled_Worked_ViaPS:  num results=" + psOutputL.Count.ToString());


                if (pipeL.HadErrors)
                {
                    while (pipeL.Error.EndOfPipeline == false)
                    {
                        PSObject oErr = pipeL.Error.Read() as PSObject;
                        if (oErr != null)
                        {
                            sPSErrTxt = "";
                            DumpToEventLog(1,  "EnableAppVConnGroup Error Result=" + oErr.ToString());
                        }
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutputL)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                sPSErrTxt = "ERROR in EnableConnectionGroup: " + ex.Message;
                DumpToEventLog(1,  sPSErrTxt);
            }
        }

        /// <summary>
        /// Disables a client connection group by group id and version id: globally when asGlobal is
        /// true, otherwise for the thread's current identity. The pipe listener impersonates the
        /// session user before the per-user call. Errors are only logged.
        /// </summary>
        public void DisableAppVConnGroup(string GroupID, string GroupVersionId, bool asGlobal)
        {
            string sPSTxt = "";
            string sPSErrTxt = "";

            try
            {
                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();

                Pipeline pipeL = runspace.CreatePipeline();


                Command aCmd1 = new Command("Disable-AppVClientConnectionGroup");

                aCmd1.Parameters.Add("GroupId", GroupID);
                aCmd1.Parameters.Add("VersionId", GroupVersionId);

                if (asGlobal)
                    aCmd1.Parameters.Add("Global");

                pipeL.Commands.Add(aCmd1);
                sPSTxt = aCmd1.CommandText;
                foreach (CommandParameter cp in aCmd1.Parameters)
                {
                    sPSTxt += " -" + cp.Name + " " + cp.Value?.ToString();
                }
                DumpToEventLog(5, "cmd created " + sPSTxt);

                Command aCmd3 = new Command("out-default");
                aCmd3.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                pipeL.Commands.Add(aCmd3);

                Collection<PSObject> psOutputL = pipeL.Invoke();


                DumpToEventLog(5, "DetermineIfDisable_Worked_ViaPS:  num results=" + psOutputL.Count.ToString());


                if (pipeL.HadErrors)
                {
                    while (pipeL.Error.EndOfPipeline == false)
                    {
                        PSObject oErr = pipeL.Error.Read() as PSObject;
                        if (oErr != null)
                        {
                            sPSErrTxt = "";
                            DumpToEventLog(1,  "DisableAppVConnGroup Error Result=" + oErr.ToString());
                        }
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutputL)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                sPSErrTxt = "ERROR in DisableConnectionGroup: " + ex.Message;
                DumpToEventLog(1, sPSErrTxt);
            }
        }


        /// <summary>
        /// Starts the named-pipe listener on a worker thread so that OnStart can return to the
        /// service controller. If the current worker is still busy, nothing new starts; because the
        /// listener loops forever, this holds for as long as it runs.
        /// </summary>
        private void RunBackgroundListener()
        {
            if (BackgroundWorker != null && BackgroundWorker.IsBusy)
            {
                return;
            }
            BackgroundWorker = new BackgroundWorker();
            BackgroundWorker.WorkerSupportsCancellation = false;    // only will be launching one at a time, and concurrency might have some risk
            BackgroundWorker.WorkerReportsProgress = true;
            BackgroundWorker.DoWork += new DoWorkEventHandler(BG_DoWork);
            BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_RunWorkerCompleted);
            // An exception escaping the listener ends the worker; BackgroundWorker then passes it
            // to BG_RunWorkerCompleted in e.Error.
            BackgroundWorker.RunWorkerAsync();
        }

        private void BG_DoWork(object sender, DoWorkEventArgs e)
        {
            InitializeNamedPipeListener();
        }
        private void BG_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

      
        /// <summary>
        /// Serves requests on a TCP port that accepts only loopback connections, one client at a
        /// time. Each Read of up to 2048 bytes is taken as one complete ASCII request split on the
        /// caret character. The request starts with a command word followed by one selector
        /// character, where M means machine scope and anything else user scope. Each request is
        /// answered with OK or ERROR on the same stream. User-scope work impersonates the user of
        /// CurrentSessionId, so every request is refused while that is still -1.
        /// </summary>
        public void InitializeProtocolListener(int port)
        {
            try
            {
                DumpToEventLog(2, "Start listening on port " + port.ToString());

                // Binding to the loopback address means only processes on this computer can
                // connect.
                IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
                server = new TcpListener(ipAddress, port);
                server.Start();
                // One buffer is reused for every read, and only the first i bytes of each read are
                // decoded.
                byte[] bytes = new byte[2048];
                String data = null;

                while (true)
                {
                    DumpToEventLog(5, "Waiting for a connection... ");
                    // Blocks until a client connects; clients are served strictly one after
                    // another, because the next accept happens only after this client closes.
                    TcpClient client = server.AcceptTcpClient();
                    DumpToEventLog(6, "Connected!");

                    data = null;
                    NetworkStream stream = client.GetStream();
                    int i;
                    bool gotIt;
                    bool forMachine = false;
                    // Read returns 0 when the client closes its side, which ends this inner loop.
                    // A request split across two reads would be handled as two separate requests.
                    while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        // Reset for each request; only branches that finish their work set it, and
                        // it alone decides the reply.
                        gotIt = false;
                        // Translate data bytes to a ASCII string.
                        data = System.Text.Encoding.ASCII.GetString(bytes, 0, i);
                        DumpToEventLog(3, "Received: " + data);


                        string[] parms;
                        // Field 0 holds the command word with its selector, and the fields after
                        // it depend on the command; for example, a machine add sends APPVADDM,
                        // then the folder, file name, package id and version id, all separated by
                        // carets.
                        parms = data.Split('^');
                        byte[] reply;
                        // No command word is a prefix of another, so the order of these checks
                        // does not change which branch runs. Each word must be followed by its
                        // selector character.
                        if (data.StartsWith("APPVADD"))
                        {
                            // Index 7 is the character right after the seven-letter word APPVADD.
                            switch (data[7])
                            {
                                case 'M':
                                    forMachine = true;
                                    break;
                                default:
                                    forMachine = false;
                                    break;
                            }


                            // Field 9 goes to AddPackage_AppV as its deployment configuration file
                            // name, and field 10 to PublishPackage_AppV as its user configuration
                            // file name; both stay empty when absent.
                            string appvSecurityDescriptor = "";
                            string conGroupSecurityDescriptor = "";
                            if (parms.Length > 9)
                            {
                                appvSecurityDescriptor = parms[9];
                                if (parms.Length > 10)
                                {
                                    conGroupSecurityDescriptor = parms[10];
                                }
                            }
                            // A value of -1 means no logon has been seen since start, so there is
                            // no session to act for.
                            if(CurrentSessionId != -1)
                            {
                                try
                                {
                                    // The package is added as the service before it is published
                                    // in either scope.
                                    AddPackage_AppV(parms[1], parms[2], appvSecurityDescriptor);
                                    if (forMachine)
                                    {
                                        // A machine publish uses -Global, and PublishPackage_AppV
                                        // then ignores the user configuration passed with it.
                                        PublishPackage_AppV(parms[3], parms[4], parms[1], conGroupSecurityDescriptor, forMachine);

                                        // A request with more than 8 fields also names, in fields
                                        // 7 and 8, a package id and version id to remove after the
                                        // publish, so both fields must then be present.
                                        if (parms.Length > 7)
                                        {
                                            RemovePackage_AppV(parms[7], parms[8]);
                                        }
                                        gotIt = true;
                                    }
                                    else
                                    {
                                        // User scope: the token for CurrentSessionId is duplicated
                                        // and impersonated so the publish is per-user, then
                                        // impersonation is undone before any removal, which runs
                                        // as the service.
                                        IntPtr who = IntPtr.Zero;
                                        IntPtr dom = IntPtr.Zero;
                                        uint bytesReturned = 0;

                                        if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSUserName, out who, out bytesReturned))
                                        {
                                            DumpToEventLog(2, " User=" + who.ToString());
                                            if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSDomainName, out dom, out bytesReturned))
                                            {
                                                DumpToEventLog(2, " Domain=" + dom.ToString());

                                                IntPtr userToken;
                                                if (WTSQueryUserToken(CurrentSessionId, out userToken))
                                                {
                                                    DumpToEventLog(2, " SessionId=" + CurrentSessionId.ToString());

                                                    IntPtr tempToken = IntPtr.Zero;
                                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                                    {
                                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);

                                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                                        if (implerClient_WindowsImpersonationContext != null)
                                                        {
                                                            DumpToEventLog(3, "Impersonation Complete");

                                                            M_CurrentUserWindowsIdentity = preClient_WindowsIdentity;

                                                            // Published while impersonating, so the package is
                                                            // published for the session user.
                                                            PublishPackage_AppV(parms[3], parms[4], parms[1], conGroupSecurityDescriptor, forMachine);

                                                            implerClient_WindowsImpersonationContext.Undo();

                                                            if (parms.Length > 7)
                                                            {
                                                                RemovePackage_AppV(parms[7], parms[8]);
                                                            }
                                                            // OK is sent only when the impersonation context was
                                                            // obtained; any failed token step leaves gotIt
                                                            // false, and the reply is ERROR.
                                                            gotIt = true;
                                                        }
                                                        CloseHandle(tempToken);
                                                    }
                                                    CloseHandle(userToken);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, "Error on AppV ADD: " + ex.Message);
                                }
                            }
                            else
                            {
                                DumpToEventLog(1, "ERROR: Unknown user session.  You must log out and back in after installation.");
                            }
                        }
                        else if (data.StartsWith("MSIXADD"))
                        {
                            // MSIX add: fields 1 and 2 are the folder and the package file name.
                            switch (data[7])
                            {
                                case 'M':
                                    forMachine = true;
                                    break;
                                default:
                                    forMachine = false;
                                    break;
                            }

                            if (CurrentSessionId != -1)
                            {
                                try
                                {
                                    // A machine request provisions the package and then, since
                                    // there is no else, goes on to the per-user install below as
                                    // well.
                                    if(forMachine)
                                    {
                                        AddProvisionedPackage_Msix(parms[1], parms[2]);
                                        gotIt = true;
                                    }

                                    IntPtr who = IntPtr.Zero;
                                    IntPtr dom = IntPtr.Zero;
                                    uint bytesReturned = 0;

                                    if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSUserName, out who, out bytesReturned))
                                    {
                                        DumpToEventLog(2, " User=" + who.ToString());
                                        if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSDomainName, out dom, out bytesReturned))
                                        {
                                            DumpToEventLog(2, " Domain=" + dom.ToString());

                                            IntPtr userToken;
                                            if (WTSQueryUserToken(CurrentSessionId, out userToken))
                                            {
                                                DumpToEventLog(2, " SessionId=" + CurrentSessionId.ToString());

                                                IntPtr tempToken = IntPtr.Zero;
                                                if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                                {
                                                    WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);

                                                    WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                                    if (implerClient_WindowsImpersonationContext != null)
                                                    {
                                                        DumpToEventLog(3, "Impersonation Complete");

                                                        M_CurrentUserWindowsIdentity = preClient_WindowsIdentity;

                                                        // Installed for the impersonated user with no force
                                                        // or resource switches.
                                                        AddPackage_Msix(parms[1], parms[2], false, false, false);

                                                        implerClient_WindowsImpersonationContext.Undo();

                                                        gotIt = true;
                                                    }
                                                    CloseHandle(tempToken);
                                                }
                                                CloseHandle(userToken);
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, "Error on MSIX ADD: " + ex.Message);
                                }
                            }
                            else
                            {
                                DumpToEventLog(1, "ERROR: Unknown user session.  You must log out and back in after installation.");
                            }
                        }
                        else if (data.StartsWith("APPVREMOVE"))
                        {
                            // Unpublishes the package whose id and version id are in fields 1 and
                            // 2, then removes it. The removal runs as the service, after any
                            // impersonation has been undone.
                            switch (data[10])
                            {
                                case 'M':
                                    forMachine = true;
                                    break;
                                default:
                                    forMachine = false;
                                    break;
                            }

                            if (CurrentSessionId != -1)
                            {
                                try
                                {
                                    if(forMachine)
                                    {
                                        UnpublishPackage_AppV(parms[1], parms[2], forMachine);
                                        gotIt = true;
                                        // RemovePackage_AppV logs its errors rather than throwing,
                                        // so its outcome never changes the reply.
                                        RemovePackage_AppV(parms[1], parms[2]);
                                    }
                                    else
                                    {
                                        IntPtr who = IntPtr.Zero;
                                        IntPtr dom = IntPtr.Zero;
                                        uint bytesReturned = 0;

                                        if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSUserName, out who, out bytesReturned))
                                        {
                                            DumpToEventLog(2, " User=" + who.ToString());
                                            if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSDomainName, out dom, out bytesReturned))
                                            {
                                                DumpToEventLog(2, " Domain=" + dom.ToString());

                                                IntPtr userToken;
                                                if (WTSQueryUserToken(CurrentSessionId, out userToken))
                                                {
                                                    DumpToEventLog(2, " SessionId=" + CurrentSessionId.ToString());

                                                    IntPtr tempToken = IntPtr.Zero;
                                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                                    {
                                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);

                                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                                        if (implerClient_WindowsImpersonationContext != null)
                                                        {
                                                            DumpToEventLog(2, "Impersonation Complete");

                                                            M_CurrentUserWindowsIdentity = preClient_WindowsIdentity;

                                                            // Unpublishing happens while impersonating, so it
                                                            // targets the session user's publication; Undo
                                                            // precedes the removal.
                                                            UnpublishPackage_AppV(parms[1], parms[2], forMachine);
                                                            gotIt = true;

                                                            implerClient_WindowsImpersonationContext.Undo();
                                                            RemovePackage_AppV(parms[1], parms[2]);
                                                        }
                                                        CloseHandle(tempToken);
                                                    }
                                                    CloseHandle(userToken);
                                                }
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, "Error on AppV REMOVE: " + ex.Message);
                                }
                            }
                            else
                            {
                                DumpToEventLog(1, "ERROR: Unknown user session.  You must log out and back in after installation.");
                            }
                        }
                        else if (data.StartsWith("MSIXUNINSTALL"))
                        {
                            // Uninstalls the MSIX package whose full name is in field 1. The
                            // selector does not change what is done.
                            switch (data[14])
                            {
                                case 'M':
                                    forMachine = true;
                                    break;
                                default:
                                    forMachine = false;
                                    break;
                            }

                            if (CurrentSessionId != -1)
                            {
                                try
                                {
                                    // gotIt is set before any step, so the reply is OK unless an
                                    // exception escapes.
                                    gotIt = true;
                                    IntPtr who = IntPtr.Zero;
                                    IntPtr dom = IntPtr.Zero;
                                    uint bytesReturned = 0;

                                    if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSUserName, out who, out bytesReturned))
                                    {
                                        DumpToEventLog(2, " User=" + who.ToString());
                                        if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSDomainName, out dom, out bytesReturned))
                                        {
                                            DumpToEventLog(2, " Domain=" + dom.ToString());

                                            IntPtr userToken;
                                            if (WTSQueryUserToken(CurrentSessionId, out userToken))
                                            {
                                                DumpToEventLog(2, " SessionId=" + CurrentSessionId.ToString());

                                                IntPtr tempToken = IntPtr.Zero;
                                                if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                                {
                                                    WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);

                                                    WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                                    if (implerClient_WindowsImpersonationContext != null)
                                                    {
                                                        DumpToEventLog(2, "Impersonation Complete");

                                                        M_CurrentUserWindowsIdentity = preClient_WindowsIdentity;
                                                        gotIt = true;

                                                        // Impersonation is undone before RemovePackage_Msix,
                                                        // so the removal runs as the service.
                                                        implerClient_WindowsImpersonationContext.Undo();
                                                        RemovePackage_Msix(parms[1], false);
                                                    }
                                                    CloseHandle(tempToken);
                                                }
                                                CloseHandle(userToken);
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, "Error on MSIX REMOVE: " + ex.Message);
                                }
                            }
                            else
                            {
                                DumpToEventLog(1, "ERROR: Unknown user session.  You must log out and back in after installation.");
                            }
                        }
                        else if (data.StartsWith("APPVUNPUBLISH"))
                        {
                            // Unpublishes the package in fields 1 and 2, globally for M and
                            // otherwise for the impersonated session user; the package stays
                            // added.
                            switch (data[13])
                            {
                                case 'M':
                                    forMachine = true;
                                    break;
                                default:
                                    forMachine = false;
                                    break;
                            }

                            if (CurrentSessionId != -1)
                            {
                                try
                                {
                                    if(forMachine)
                                    {
                                        UnpublishPackage_AppV(parms[1], parms[2], forMachine);
                                        gotIt = true;
                                    }
                                    else
                                    {
                                        IntPtr who = IntPtr.Zero;
                                        IntPtr dom = IntPtr.Zero;
                                        uint bytesReturned = 0;

                                        if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSUserName, out who, out bytesReturned))
                                        {
                                            DumpToEventLog(2, " User=" + who.ToString());
                                            if (WTSQuerySessionInformation(IntPtr.Zero, CurrentSessionId, WTS_INFO_CLASS.WTSDomainName, out dom, out bytesReturned))
                                            {
                                                DumpToEventLog(2, " Domain=" + dom.ToString());

                                                IntPtr userToken;
                                                if (WTSQueryUserToken(CurrentSessionId, out userToken))
                                                {
                                                    DumpToEventLog(2, " SessionId=" + CurrentSessionId.ToString());

                                                    IntPtr tempToken = IntPtr.Zero;
                                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                                    {
                                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);

                                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                                        if (implerClient_WindowsImpersonationContext != null)
                                                        {
                                                            DumpToEventLog(2, "Impersonation Complete");

                                                            M_CurrentUserWindowsIdentity = preClient_WindowsIdentity;

                                                            UnpublishPackage_AppV(parms[1], parms[2], forMachine);
                                                            gotIt = true;

                                                            implerClient_WindowsImpersonationContext.Undo();
                                                        }
                                                        CloseHandle(tempToken);
                                                    }
                                                    CloseHandle(userToken);
                                                }
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, "Error on AppV Unpublish: " + ex.Message);
                                }
                            }
                            else
                            {
                                DumpToEventLog(1, "ERROR: Unknown user session.  You must log out and back in after installation.");
                            }
                        }
                        else if (data.StartsWith("APPVCGADD"))
                        {
                            // Connection group add. With exactly four fields, field 1 is an XML
                            // path that is registered first; fields 2 and 3 are the group id and
                            // version id to enable, globally for M. Neither step impersonates, so
                            // a user-scope enable applies to the identity the service runs as.
                            switch (data[9])
                            {
                                case 'M':
                                    forMachine = true;
                                    break;
                                default:
                                    forMachine = false;
                                    break;
                            }

                            if (CurrentSessionId != -1)
                            {
                                try
                                {
                                    // A three-field request skips registration and only enables a
                                    // group the client already knows.
                                    if(parms.Length == 4)
                                    {
                                        AddAppVConnectionGroup(parms[1]);
                                    }
                                    EnableAppVConnGroup(parms[2], parms[3], forMachine);
                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, "Error on CGADD: " + ex.Message);
                                }
                            }
                            else
                            {
                                DumpToEventLog(1, "ERROR: Unknown user session.  You must log out and back in after installation.");
                            }
                        }
                        else
                        {
                            DumpToEventLog(1, "ERROR: Unknown protocol request");
                        }

                        if (gotIt)
                            data = "OK";
                        else
                            data = "ERROR";
                        // The reply is a single ASCII word, written on the same connection before
                        // the next read.
                        reply = System.Text.Encoding.ASCII.GetBytes(data);
                        stream.Write(reply, 0, reply.Length);
                        DumpToEventLog(6, "Sent: " + data);
                    }

                    // The client is closed only after it stops sending; the loop then waits for
                    // the next connection.
                    client.Close();
                }
            }
            catch (SocketException ex )
            {
                DumpToEventLog(1, "SocketException: " + ex.Message);
                return;
            }
            finally
            {
                // Runs on every exit, so the port is released.
                server.Stop();
            }
        }

        
        /// <summary>
        /// Serves requests from users' sessions on a named pipe. The pipe allows one instance and
        /// uses message mode, so one client is handled at a time: the loop waits for a connection,
        /// reads one caret-separated request through AVSS_Messaging, acts on it, writes OK or
        /// ERROR, then disconnects and waits again on the same instance. Unlike the TCP listener,
        /// each request carries its own session id in field 0, so requests work before any logon
        /// event has been recorded.
        /// </summary>
        public void InitializeNamedPipeListener()
        {
            // Level 99 trace, written only when the configured level is 99 or higher.
            DumpToEventLog(99, "In InitializeNamedPipeListener()");

            // we need to make sure the users have permissions to write to the pipe
            PipeSecurity ps = new PipeSecurity();
           // Members of the built-in Users group may read and write, so a process in any user
           // session can connect and send requests; the next rule gives the owner SID of the
           // service's process token full control.
           ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

            // give association administrators access to the named pipe
            ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            

            DumpToEventLog(99, "Creating pipeserver...");
            // Arguments: in and out, at most one instance, message transmission, the asynchronous
            // option, 1024-byte in and out buffers, and the access rules above.
            var appPipeServer = new NamedPipeServerStream("PullApps", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 1024, 1024, ps);
            if (appPipeServer != null)
            {
                DumpToEventLog(2, "Start listening on Named Pipe 'PullApps'.");
            }
            else
            {
                DumpToEventLog(1, "ERROR: Named Pipe 'PullApps' creation failed.");
            }

            while(true)
            {
                // Blocks until a client connects; because only one instance exists, other clients
                // wait until Disconnect below.
                appPipeServer.WaitForConnection();
                // Logs the connecting client's user name at level 3.
                DumpToEventLog(3, "Named Pipe 'PullApps' connection made for user " + appPipeServer.GetImpersonationUserName());

                try
                {

                    // Wraps the connected pipe for reading and writing one request and one reply.
                    AVSS_Messaging AVSS_io = new AVSS_Messaging(appPipeServer);
                    DumpToEventLog(4, "Message Stream ready" );

                    bool forMachine = false;

                    // One message is one request: the session id, then the command word with its
                    // selector, then the command's fields, all separated by carets. For example, 3
                    // then APPVADDU then the folder, file name, package id and version id asks for
                    // a user publish in session 3.
                    string data = AVSS_io.ReadString();
                    DumpToEventLog(3, "Message Read" );
                    DumpToEventLog(9, data );

                    string[] parms;
                    parms = data.Split('^');
                    // A field 0 that is not a number throws FormatException, which the outer catch
                    // logs. The client then gets no reply before the pipe is disconnected.
                    int sesId = System.Convert.ToInt32(parms[0]);
                    bool gotIt = false;

                    string replyMessage;



                #region "Process Incoming Message..."
                // Each command word is tested against field 1, and its selector is the character
                // right after the word, so field indexes here are one higher than in the TCP
                // protocol.
                if (parms[1].StartsWith("APPVADD"))
                    {
                        switch (parms[1][7])
                        {
                            case 'M':
                                forMachine = true;
                                break;
                            default:
                                forMachine = false;
                                break;
                        }

                        // Field 6 is passed as the deployment configuration file name for the add,
                        // and field 7 as the user configuration file name for a per-user publish.
                        string appvSecurityDescriptor = "";
                        string conGroupSecurityDescriptor = "";
                        if (parms.Length > 6)
                        {
                            appvSecurityDescriptor = parms[6];
                            if (parms.Length > 7)
                            {
                                conGroupSecurityDescriptor = parms[7];
                            }
                        }

                        try
                        {
                            // The package is added as the service, before any impersonation.
                            AddPackage_AppV(parms[2], parms[3], appvSecurityDescriptor);

                            if (forMachine)
                            {
                                // For machine scope, field 6 is passed as the configuration
                                // argument, but -Global takes precedence in PublishPackage_AppV,
                                // so that argument has no effect.
                                PublishPackage_AppV(parms[4], parms[5], parms[2], appvSecurityDescriptor, forMachine);

                                // More than 8 fields means fields 8 and 9 name a package id and
                                // version id to remove afterwards, so both must be present.
                                if (parms.Length > 8)
                                {
                                    RemovePackage_AppV(parms[8], parms[9]);
                                }
                                gotIt = true;
                            }
                            else
                            {
                                // The session id comes from the request, not from
                                // CurrentSessionId. Only the publish is impersonated; the removal
                                // below runs as the service.
                                IntPtr userToken;
                                if (WTSQueryUserToken(sesId, out userToken))
                                {
                                    IntPtr tempToken = IntPtr.Zero;
                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                    {
                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);
                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                        if (implerClient_WindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, "Impersonation As User in SessionId " + sesId.ToString() + " Ready for publishing");

                                            PublishPackage_AppV(parms[4], parms[5], parms[2], conGroupSecurityDescriptor, forMachine);

                                            implerClient_WindowsImpersonationContext.Undo();
                                            DumpToEventLog(8, "Impersonation As User Cleared");
                                        }
                                        CloseHandle(tempToken);
                                    }
                                    CloseHandle(userToken);
                                }

                                if (parms.Length > 8)
                                {
                                    RemovePackage_AppV(parms[8], parms[9]);
                                }
                                // gotIt is set whether or not the token steps succeeded, so OK
                                // here means only that no exception escaped.
                                gotIt = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            DumpToEventLog(1, "Error on APPVADD: " + ex.Message);
                        }
                    }

                    else if (parms[1].StartsWith("MSIXADD"))
                    {
                        switch (parms[1][7])
                        {
                            case 'M':
                                forMachine = true;
                                break;
                            default:
                                forMachine = false;
                                break;
                        }

                        try
                        {
                            // User scope installs the package for the impersonated user of the
                            // requested session; gotIt is then set whatever the token steps did.
                            if (!forMachine)
                            {
                                IntPtr userToken;
                                if (WTSQueryUserToken(sesId, out userToken))
                                {
                                    IntPtr tempToken = IntPtr.Zero;
                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                    {
                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);
                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                        if (implerClient_WindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, "Impersonation As User in SessionId " + sesId.ToString() + " Ready for publishing");

                                            AddPackage_Msix(parms[2], parms[3], false, false, false);

                                            implerClient_WindowsImpersonationContext.Undo();
                                            DumpToEventLog(8, "Impersonation As User Cleared");
                                        }
                                        CloseHandle(tempToken);
                                    }
                                    CloseHandle(userToken);
                                }

                                gotIt = true;
                            }
                        }

                        catch (Exception ex)
                        {
                            DumpToEventLog(1, "Error on MsixADD: " + ex.Message);
                        }
                    }

                    else if (parms[1].StartsWith("APPVREMOVE"))
                    {
                        // Unpublishes the package in fields 2 and 3, impersonating for user scope,
                        // then removes it as the service in either scope.
                        switch (parms[1][10])
                        {
                            case 'M':
                                forMachine = true;
                                break;
                            default:
                                forMachine = false;
                                break;
                        }

                        try
                        {
                            if (forMachine)
                            {
                                UnpublishPackage_AppV(parms[2], parms[3], forMachine);
                                gotIt = true;
                                RemovePackage_AppV(parms[2], parms[3]);
                            }
                            else
                            {
                                IntPtr userToken;
                                if (WTSQueryUserToken(sesId, out userToken))
                                {
                                    IntPtr tempToken = IntPtr.Zero;
                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                    {
                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);
                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                        if (implerClient_WindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, "Impersonation As User in SessionId " + sesId.ToString() + " Ready for unpublishing prior to removal");

                                            UnpublishPackage_AppV(parms[2], parms[3], forMachine);

                                            implerClient_WindowsImpersonationContext.Undo();
                                            DumpToEventLog(8, "Impersonation As User Cleared");
                                        }
                                        CloseHandle(tempToken);
                                    }
                                    CloseHandle(userToken);
                                }
                                // Runs after Undo, and even when the token steps failed, so the
                                // package is removed regardless of the per-user unpublish.
                                RemovePackage_AppV(parms[2], parms[3]);
                                gotIt = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            DumpToEventLog(1, "Error on App-V REMOVE: " + ex.Message);
                        }
                    }

                    else if (parms[1].StartsWith("MSIXUNINSTALL"))
                    {
                        // Removes the MSIX package whose full name is field 2 for the impersonated
                        // user of the requested session; the selector is read, but both scopes
                        // take the same path.
                        switch (parms[1][13])
                        {
                            case 'M':
                                forMachine = true;
                                break;
                            default:
                                forMachine = false;
                                break;
                        }

                        try
                        {
                            {
                                IntPtr userToken;
                                if (WTSQueryUserToken(sesId, out userToken))
                                {
                                    IntPtr tempToken = IntPtr.Zero;
                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                    {
                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);
                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                        if (implerClient_WindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, "Impersonation As User in SessionId " + sesId.ToString() + " Ready for unpublishing prior to removal");
                                            // Unlike in the TCP listener, the removal runs while
                                            // impersonating, so it targets the session user's
                                            // installation.
                                            RemovePackage_Msix(parms[2], false);

                                            implerClient_WindowsImpersonationContext.Undo();
                                            DumpToEventLog(8, "Impersonation As User Cleared");
                                        }
                                        CloseHandle(tempToken);
                                    }
                                    CloseHandle(userToken);
                                }
                            }
                            // Set after the token block whatever its outcome, so the reply is OK
                            // unless an exception escaped.
                            gotIt = true;

                        }

                        catch (Exception ex)
                        {
                            DumpToEventLog(1, "Error on MSIX UNINSTALL: " + ex.Message);
                        }
                    }

                    else if (parms[1].StartsWith("APPVUNPUBLISH"))
                    {
                        // Unpublishes fields 2 and 3, globally for M and otherwise for the
                        // impersonated session user; the package stays added.
                        switch (parms[1][13])
                        {
                            case 'M':
                                forMachine = true;
                                break;
                            default:
                                forMachine = false;
                                break;
                        }

                        try
                        {
                            if (forMachine)
                            {
                                UnpublishPackage_AppV(parms[2], parms[3], forMachine);
                                gotIt = true;
                            }
                            else
                            {
                                IntPtr userToken;
                                if (WTSQueryUserToken(sesId, out userToken))
                                {
                                    IntPtr tempToken = IntPtr.Zero;
                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                    {
                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);
                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                        if (implerClient_WindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, "Impersonation As User in SessionId " + sesId.ToString() + " Ready for unpublishing");

                                            UnpublishPackage_AppV(parms[2], parms[3], forMachine);

                                            implerClient_WindowsImpersonationContext.Undo();
                                            DumpToEventLog(8, "Impersonation As User Cleared");
                                        }
                                        CloseHandle(tempToken);
                                    }
                                    CloseHandle(userToken);
                                }

                                gotIt = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            DumpToEventLog(1, "Error on Unpublish: " + ex.Message);
                        }
                    }

                    else if (parms[1].StartsWith("APPVCGADD"))
                    {
                        // With exactly five fields, field 2 is an XML path that is registered
                        // first, as the service. Fields 3 and 4 are the group id and version id to
                        // enable, globally for M and otherwise for the impersonated session user.
                        switch (parms[1][9])
                        {
                            case 'M':
                                forMachine = true;
                                break;
                            default:
                                forMachine = false;
                                break;
                        }

                        try
                        {
                            if (parms.Length == 5)
                            {
                                AddAppVConnectionGroup(parms[2]);
                            }
                            if (forMachine)
                            {
                                EnableAppVConnGroup(parms[3], parms[4], forMachine);
                            }
                            else
                            {
                                IntPtr userToken;
                                if (WTSQueryUserToken(sesId, out userToken))
                                {
                                    IntPtr tempToken = IntPtr.Zero;
                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                    {
                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);
                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                        if (implerClient_WindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, "Impersonation As User in SessionId " + sesId.ToString() + " Ready for enable");

                                            // Enabled while impersonating, so the group is enabled
                                            // for the session user.
                                            EnableAppVConnGroup(parms[3], parms[4], forMachine);

                                            implerClient_WindowsImpersonationContext.Undo();
                                            DumpToEventLog(8, "Impersonation As User Cleared");
                                        }
                                        CloseHandle(tempToken);
                                    }
                                    CloseHandle(userToken);
                                }
                            }

                            gotIt = true;
                        }

                        catch (Exception ex)
                        {
                            DumpToEventLog(1, "Error on CGADD: " + ex.Message );
                        }
                    }

                    else if (parms[1].StartsWith("APPVCGDISABLE"))
                    {
                        // Disables the group whose id and version id are fields 2 and 3, globally
                        // for M and otherwise for the impersonated session user.
                        switch (parms[1][13])
                        {
                            case 'M':
                                forMachine = true;
                                break;
                            default:
                                forMachine = false;
                                break;
                        }

                        try
                        {

                            if (forMachine)
                            {
                                DisableAppVConnGroup(parms[2], parms[3], forMachine);
                            }
                            else
                            {
                                IntPtr userToken;
                                if (WTSQueryUserToken(sesId, out userToken))
                                {
                                    IntPtr tempToken = IntPtr.Zero;
                                    if (DuplicateToken(userToken, TOKEN_DUPLICATE, ref tempToken) != 0)
                                    {
                                        WindowsIdentity preClient_WindowsIdentity = new WindowsIdentity(tempToken);
                                        WindowsImpersonationContext implerClient_WindowsImpersonationContext = preClient_WindowsIdentity.Impersonate();
                                        if (implerClient_WindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, "Impersonation As User in SessionId " + sesId.ToString() + " Ready for disable");

                                            DisableAppVConnGroup(parms[2], parms[3], forMachine);

                                            implerClient_WindowsImpersonationContext.Undo();
                                            DumpToEventLog(8, "Impersonation As User Cleared");
                                        }
                                        CloseHandle(tempToken);
                                    }
                                    CloseHandle(userToken);
                                }
                            }
                            gotIt = true;
                        }

                        catch (Exception ex)
                        {
                            DumpToEventLog(1, "Error on CGDISABLE: " + ex.Message);
                        }
                    }
                    else
                    {
                        DumpToEventLog(1, "ERROR: Unknown protocol request");

                    }
                #endregion

                if (gotIt)
                        replyMessage = "OK";
                    else
                        replyMessage = "ERROR";

                    // Exactly one reply is written per request, after all the work is done.
                    AVSS_io.WriteString(replyMessage);
                    DumpToEventLog(6, "Response to Client=" + replyMessage);


                }
                catch (Exception ex)
                {
                    // Any failure while reading, parsing or acting on the request lands here. No
                    // reply is sent, but the loop still disconnects so the single pipe instance
                    // can accept the next client.
                    DumpToEventLog(1, "Error Processing Input on Named Pipe: " + ex.Message);
                }

                DumpToEventLog(7, "Disconnecting pipe connection");
                // Disconnect frees the only pipe instance; without it, WaitForConnection could not
                // accept another client.
                appPipeServer.Disconnect();

            }
        }


        /// <summary>
        /// Unpublishes a package version with Unpublish-AppvClientPackage, machine-wide when
        /// useGlobal is true and otherwise for the identity the thread runs as. Errors are logged
        /// and not reported to the caller.
        /// </summary>
        public static void UnpublishPackage_AppV(string PackageId, string VersionId, bool useGlobal)
        {
            string psLine;
            string summaryErrLines;

            try
            {
                PowerShell ps = PowerShell.Create();

                psLine = "UnPublish-AppvClientPackage -PackageId " + PackageId + " -VersionId " + VersionId;
                ps.AddCommand("UnPublish-AppvClientPackage").AddParameter("PackageId", PackageId).AddParameter("VersionId", VersionId);
                if (useGlobal)
                {
                    psLine += " -Global";
                    ps.AddParameter("Global");
                }

                DumpToEventLog(5, "cmd created " + psLine );

                Collection<PSObject> psOutput = ps.Invoke();

                DumpToEventLog(5, "DetermineIfunPublish_Worked_ViaPS:  num results=" + psOutput.Count.ToString());

                if (ps.HadErrors)
                {
                    foreach (var errorRecord in ps.Streams.Error)
                    {
                        DumpToEventLog(1, "Unpub Error Result = " + errorRecord.ToString());
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutput)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                summaryErrLines = "ERROR in UnpublishPackage_AppV: " + ex.Message;
                DumpToEventLog(1, summaryErrLines);
            }
        }
        /// <summary>
        /// Removes a package version from the client with Remove-AppvClientPackage. Its callers run
        /// it as the service, after any unpublish steps. Errors are only logged.
        /// </summary>
        private static void RemovePackage_AppV(string PackageId, string VersionId)
        {
            string psLine;
            string summaryErrLines;

            try
            {
                PowerShell ps = PowerShell.Create();

                psLine = "Remove-AppvClientPackage -PackageId " + PackageId + " -VersionId " + VersionId;
                ps.AddCommand("Remove-AppvClientPackage").AddParameter("PackageId", PackageId).AddParameter("VersionId", VersionId);

                DumpToEventLog(5, "cmd created " + psLine );

                Collection<PSObject> psOutput = ps.Invoke();

                DumpToEventLog(5, "DetermineIfRemove_Worked_ViaPS:  num results=" + psOutput.Count.ToString());

                if (ps.HadErrors)
                {
                    foreach (var errorRecord in ps.Streams.Error)
                    {
                        DumpToEventLog(1, "Remove Error Result = " + errorRecord.ToString());
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutput)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                summaryErrLines = "ERROR in RemovePackage_AppV: " + ex.Message;
                DumpToEventLog(1, summaryErrLines);
            }
        }

        /// <summary>
        /// Adds an App-V package to the client from the share with Add-AppvClientPackage in a new
        /// runspace, optionally with a deployment configuration file from the same folder. It
        /// returns the last emitted object, or null on errors, no output or an exception.
        /// Publishing is a separate call.
        /// </summary>
        private static PSObject AddPackage_AppV(string Folder, string AppVFile, string DepConfigFile)
        {
            string psStatement;
            string summaryErrLines;
            PSObject returnResult = null;
            try
            {
                string pathSep;
                // A folder starting with a backslash gets a backslash separator; any other folder
                // gets a forward slash.
                if (Folder.StartsWith("\\"))
                {
                    pathSep = "\\";
                }
                else
                {
                    pathSep = "/";
                }

                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();

                Pipeline pipeL = runspace.CreatePipeline();

                Command aCmd2 = new Command("Add-AppvClientPackage");
                aCmd2.Parameters.Add("Path",   Folder + pathSep + AppVFile);
                DumpToEventLog(99, "initParm=" + aCmd2.Parameters[0].Value?.ToString());

                // The existence check runs under the thread's current identity, which for its
                // callers is the service itself. A missing file is only logged, and the add is
                // still attempted.
                FileInfo F_pathSepTestPath = new FileInfo(aCmd2.Parameters[0].Value as string);
                if (F_pathSepTestPath == null || !F_pathSepTestPath.Exists)
                {
                    DumpToEventLog(1, "The requested file is not available.  Often this is because it is on a network fileshare that the local system does not have read access for. Change share permissions to allow 'Domain Computers' to have Read access. File=" + aCmd2.Parameters[0].Value?.ToString());
                }

                if (DepConfigFile != null && DepConfigFile.Length > 0)
                {
                    // The deployment configuration file is joined to the same folder with the same
                    // separator as the package file.
                    aCmd2.Parameters.Add("DynamicDeploymentConfiguration", Folder + pathSep + DepConfigFile);
                }

                pipeL.Commands.Add(aCmd2);
                psStatement = aCmd2.CommandText + " -Path " + Folder + pathSep + AppVFile;
                if (DepConfigFile != null && DepConfigFile.Length > 0)
                {
                    psStatement += " -DynamicDeploymentConfiguration " + DepConfigFile;
                }
                Command aCmd3 = new Command("Out-Default");
                aCmd3.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                pipeL.Commands.Add(aCmd3);

                Collection<PSObject> psOutput = pipeL.Invoke();
                DumpToEventLog(5, "DetermineIfAddPackage_Worked_ViaPS:  num results=" + psOutput.Count.ToString());

                // Each error record is logged at level 1; sPSErrTxt is local to one iteration and
                // is not returned.
                if (pipeL.HadErrors)
                {
                    while (pipeL.Error.EndOfPipeline == false)
                    {
                        string sPSErrTxt = "";
                        PSObject oErr = pipeL.Error.Read() as PSObject;
                        if (oErr != null)
                        {
                            if (sPSErrTxt.Length > 0)
                            {
                                sPSErrTxt += "\n";
                            }
                            sPSErrTxt += oErr.ToString();
                            DumpToEventLog(1, "AddPkg Error Result=" + oErr.ToString());
                        }
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutput)
                    {
                        DumpToEventLog(6, "AddPkg=" + psResult.ToString());
                        // The last output object is kept as the return value.
                        returnResult = psResult;
                    }
                }
            }
            catch (Exception ex)
            {
                summaryErrLines = "ERROR in AddPackage_AppV: " + ex.Message;
                DumpToEventLog(1, summaryErrLines);
            }


            return returnResult;
        }

        /// <summary>
        /// Publishes an added package version with Publish-AppvClientPackage. With useGlobal it
        /// publishes machine-wide and ignores UserConfigFile. Otherwise, a non-empty UserConfigFile
        /// is joined to Folder and passed as -DynamicUserConfigurationPath, so Folder must then be
        /// non-null. Without -Global the publish is for the thread's current identity, which is why
        /// per-user callers impersonate first.
        /// </summary>
        public static void PublishPackage_AppV(string PackageId, string VersionId, string Folder, string UserConfigFile, bool useGlobal)
        {
            string summaryErrLines;
            try
            {
                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();

                Pipeline pipeL = runspace.CreatePipeline();

                Command aCmd2 = new Command("Publish-AppvClientPackage");

                aCmd2.Parameters.Add("PackageId", PackageId);

                aCmd2.Parameters.Add("VersionId", VersionId);
                if (useGlobal)
                {
                    aCmd2.Parameters.Add("Global");
                }
                else if (UserConfigFile != null && UserConfigFile.Length > 0)
                {
                    // A folder beginning with a backslash gets a backslash separator and any other
                    // a forward slash. Callers that pass a null Folder also pass a null
                    // configuration, so they never reach this step.
                    UserConfigFile = Folder + (Folder.StartsWith("\\") ? "\\" : "/") + UserConfigFile;
                    aCmd2.Parameters.Add("DynamicUserConfigurationPath", UserConfigFile);
                }
                pipeL.Commands.Add(aCmd2);
                string psStatement = aCmd2.CommandText + " -PackageId " + PackageId + " -VersionId " + VersionId;
                if(useGlobal)
                {
                    psStatement += " -Global";
                }
                else if (UserConfigFile != null && UserConfigFile.Length > 0)
                {
                    psStatement += " -DynamicUserConfigurationPath " + UserConfigFile;
                }

                Command aCmd3 = new Command("Out-Default");
                aCmd3.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                pipeL.Commands.Add(aCmd3);


                Collection<PSObject> psOutput = pipeL.Invoke();
                // Logged after Invoke, at level 8.
                DumpToEventLog(8, "PublishPackage: " + psStatement);
                DumpToEventLog(5, "DetermineIfPublishPackage_Worked_ViaPS:  num results=" + psOutput.Count.ToString());

                if (pipeL.HadErrors)
                {
                    while (pipeL.Error.EndOfPipeline == false)
                    {
                        string sPSErrTxt = "";
                        PSObject oErr = pipeL.Error.Read() as PSObject;
                        if (oErr != null)
                        {
                            if (sPSErrTxt.Length > 0)
                            {
                                sPSErrTxt += "\n";
                            }
                            sPSErrTxt += oErr.ToString();
                            DumpToEventLog(1, "PublishPkg Error Result=" + oErr.ToString());
                        }
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutput)
                    {
                        DumpToEventLog(6, "PublishPkg=" + psResult.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                summaryErrLines = "ERROR in PublishPackage_AppV: " + ex.Message;
                DumpToEventLog(1, summaryErrLines);
            }
        }
        /// <summary>
        /// Adds and publishes in one PowerShell pipeline. Add-AppvClientPackage runs with -Verbose,
        /// and its output object is piped into Publish-AppvClientPackage, which publishes without
        /// -Global, so for the thread's current identity. Both configuration files are optional and
        /// are joined to Folder with the same separator rule as the package file.
        /// </summary>
        private void AddPackage_AppV(string Folder, string AppVFile, string PackageId, string VersionId, string DepConfigFile, string UserConfigFile)
        {
            string psLine = "";
            string summaryErrLines;


            string pathSep;
            if (Folder.StartsWith("\\"))
            {
                pathSep = "\\";
            }
            else
            {
                pathSep = "/";
            }
            try
            {
                PowerShell ps = PowerShell.Create();

                psLine = @"`$verbosepreference='continue'; Add-AppvClientPackage -Path " + Folder + pathSep + AppVFile;
                ps.AddCommand("Add-AppvClientPackage").AddParameter("Path", Folder + pathSep + AppVFile);
                if (DepConfigFile != null && DepConfigFile.Length > 0)
                {
                    psLine += " -DynamicDeploymentConfiguration " + Folder + pathSep + DepConfigFile;
                    ps.AddParameter("DynamicDeploymentConfiguration", Folder + pathSep + DepConfigFile);
                }
                psLine += " -Verbose";
                ps.AddParameter("Verbose");

                psLine += " | ";

                psLine += "Publish-AppvClientPackage";
                // AddCommand after the first command adds a second pipeline stage, so Publish
                // receives the package object that Add emits.
                ps.AddCommand("Publish-AppvClientPackage");
                if (UserConfigFile != null && UserConfigFile.Length > 0)
                {
                    psLine += " -DynamicUserConfigurationPath " + Folder + pathSep + UserConfigFile;
                    ps.AddParameter("DynamicUserConfigurationPath", Folder + pathSep + UserConfigFile);
                }
                psLine += " -Verbose";
                ps.AddParameter("Verbose");

                DumpToEventLog(5, "cmd created " + psLine);

                Collection<PSObject> psOutput = ps.Invoke();
                DumpToEventLog(5, "DetermineIfAddPublish_Worked_ViaPS:  num results=" + psOutput.Count.ToString());


                if (ps.HadErrors)
                {
                    foreach (var errorRecord in ps.Streams.Error)
                    {
                        DumpToEventLog(1, "AddPubPkg Error Result = " + errorRecord.ToString());
                    }
                }
                else
                {
                    foreach (PSObject psResult in psOutput)
                    {
                        DumpToEventLog(6, "Result=" + psResult.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                summaryErrLines = "ERROR in AddPubPackage: " + ex.Message;
                DumpToEventLog(1, summaryErrLines);
            }
        }

        /// <summary>
        /// Wraps input in double quotes unless it already begins with a single or double quote;
        /// only the first character is checked. For example, a b becomes "a b", while 'a b' is
        /// returned unchanged. Here it is used only to build log text.
        /// </summary>
        public static string EncaseInQuotes(string input)
        {
            if (!input.StartsWith("'") && !input.StartsWith("\""))
            {
                return "\"" + input + "\"";
            }
            return input;
        }
        /// <summary>
        /// Doubles every backslash, so a\b becomes a\\b and a leading pair of backslashes becomes
        /// four.
        /// </summary>
        public static string DoubleUpBackslashes(string input)
        {
            return input.Replace("\\", "\\\\");
        }


        /// <summary>
        /// Applies the buckets that RationalizeX computed for one pass. It walks the App-V families
        /// and acts on each version by its bucket, then does the same for the MSIX families, then
        /// makes a second MSIX pass for Unavailable items whose dependencies the first pass may
        /// have met, and handles connection groups last. It runs as the service; each per-user step
        /// impersonates tempWindowsIdentity and undoes it right after. Each item has its own try,
        /// so one failing item does not stop the rest.
        /// </summary>
        private static void ServiceAutoApply(int SessionId, WindowsIdentity tempWindowsIdentity, UserStructures UserStructs)
        {
            WindowsImpersonationContext userWindowsImpersonationContext = null;
            bool wasDoneWithUser = false;
            bool wasDoneWithMachine = false;
            DumpToEventLog(2, PrintSessionId(SessionId) + " START AutoApply");

            // App-V comes first, so the packages a connection group needs are added and published
            // before ProcessConnectionGroups enables that group.
            foreach (AppVPkgFamily pkgf in UserStructs.appv.PkgsSortedByName.PkgFamiles)
            {
                // Level 14 trace, visible only when the configured level is 14 or higher.
                DumpToEventLog(14, PrintSessionId(SessionId) + " Process App-V Family " + pkgf.PkgName);

                foreach (AllPkgFamilyDisplayItem xx1 in pkgf.PkgVersions)
                {
                    try
                    {
                        DumpToEventLog(14, PrintSessionId(SessionId) + " Process Family Item " + xx1.DisplayName + " " + xx1.Version);
                        switch (xx1.FamilyBucket)
                        {
                            // Obsolete App-V versions are cleaned up only when removal of packages
                            // missing from the share is enabled. They are unpublished from the
                            // user while impersonating, unpublished globally as the service, then
                            // removed when the matching removal setting is on.
                            case FamilyBuckets.Obsolete:
                                if (M_Configuration.R_Do_RemoveMissingFromShare)
                                {
                                    wasDoneWithUser = false;
                                    wasDoneWithMachine = false;

                                    // cItem_appv must be set for this bucket; if it is null,
                                    // reading it throws, and the per-item catch logs the failure.
                                    if (xx1.cItem_appv.IsPublishedToUser)
                                    {
                                        wasDoneWithUser = true;
                                        // Impersonation covers only the unpublish call; the
                                        // context is undone and cleared right after, so the next
                                        // step runs as the service.
                                        userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                        if (userWindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                            // this is in the context of the user
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Unpublishing Package from user: " + xx1.DisplayName + " Version " + xx1.Version);
                                                UnpublishPackage_AppV(xx1.PackageID, xx1.PackageVersionId, false);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Unpublishing Package from user " + xx1.DisplayName + " : " + ex.Message);
                                            }

                                            userWindowsImpersonationContext.Undo();
                                            userWindowsImpersonationContext = null;
                                            DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                        }
                                        else
                                        {
                                            DumpToEventLog(1, PrintSessionId(SessionId) + " Impersonation As User Failed");
                                        }
                                    }

                                    // A global publication is unpublished without impersonation,
                                    // because -Global acts machine-wide.
                                    if (xx1.cItem_appv.IsPublishedGlobally)
                                    {
                                        wasDoneWithMachine = true;
                                        // this is not in the user context
                                        try
                                        {
                                            DumpToEventLog(3, PrintSessionId(SessionId) + " Unpublishing Package from machine: " + xx1.DisplayName + " Version " + xx1.Version);
                                            UnpublishPackage_AppV(xx1.PackageID, xx1.PackageVersionId, true);
                                        }
                                        catch (Exception ex)
                                        {
                                            DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Unpublishing Package from machine " + xx1.DisplayName + " : " + ex.Message);
                                        }
                                    }
                                    // Removal follows unpublishing and needs a matching setting
                                    // for at least one scope. For example, a version published
                                    // only to the user is removed when user removal is on, even if
                                    // machine removal is off.
                                    if ((xx1.cItem_appv.IsPublishedToUser && M_Configuration.R_Do_RemoveUser == true) ||
                                        (xx1.cItem_appv.IsPublishedGlobally && M_Configuration.R_Do_RemoveMachine == true))
                                    {
                                        // this is not in the user context
                                        try
                                        {
                                            DumpToEventLog(3, PrintSessionId(SessionId) + " Removing Package: " + xx1.DisplayName + " Version " + xx1.Version);
                                            RemovePackage_AppV(xx1.PackageID, xx1.PackageVersionId);
                                        }
                                        catch (Exception ex)
                                        {
                                            DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Removing Package " + xx1.DisplayName + " : " + ex.Message);
                                        }
                                    }
                                }
                                break;
                            // Available versions either come with a share item, which is added
                            // from the share and published with its configuration files, or exist
                            // only as a client copy, which is published in place with no
                            // configuration files.
                            case FamilyBuckets.Available:
                                {
                                    if (xx1.uItem_appv != null)
                                    {
                                        // pull it down and add
                                        wasDoneWithUser = false;
                                        wasDoneWithMachine = false;

                                        // Added as the service before any publish, so both the
                                        // machine and the user publish find it on the client.
                                        AddPackage_AppV(xx1.uItem_appv.UNC_Folder, xx1.uItem_appv.AppV_Filename, xx1.uItem_appv.DepCfg_Filename);

                                        // Assignment decides the scope. Machine assignment
                                        // publishes globally, user assignment publishes for the
                                        // impersonated user, and a version that is authorized but
                                        // assigned to neither is still published globally. A
                                        // version assigned both ways is published both ways.
                                        if (xx1.isAssignedToMachine)
                                        {
                                            wasDoneWithMachine = true;
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to machine " + xx1.DisplayName + " Version " + xx1.Version);
                                                // this is not in the user context
                                                PublishPackage_AppV(xx1.uItem_appv.PkgInternal_IDGuid, xx1.uItem_appv.PkgInternal_VersionIDGuid,
                                                    xx1.uItem_appv.UNC_Folder, xx1.uItem_appv.UserCfg_Filename, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to machine " + xx1.DisplayName + ": " + ex.Message);
                                            }
                                        }
                                        // Authorized through some route other than user or machine
                                        // assignment, so it falls back to a global publish.
                                        if (!xx1.isAssignedToMachine && !xx1.isAssignedToUser && xx1.isAssignedSomehow)
                                        {
                                            wasDoneWithMachine = true;
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to machine anyway " + xx1.DisplayName + " Version " + xx1.Version);
                                                // this is not in the user context
                                                PublishPackage_AppV(xx1.uItem_appv.PkgInternal_IDGuid, xx1.uItem_appv.PkgInternal_VersionIDGuid,
                                                    xx1.uItem_appv.UNC_Folder, xx1.uItem_appv.UserCfg_Filename, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to machine " + xx1.DisplayName + ": " + ex.Message);
                                            }
                                        }
                                        if (xx1.isAssignedToUser)
                                        {
                                            wasDoneWithUser = true;
                                            // Impersonation brackets only the publish; Undo
                                            // follows at once, so the next item starts as the
                                            // service.
                                            userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                            if (userWindowsImpersonationContext != null)
                                            {
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                                // this is in the context of the user
                                                try
                                                {
                                                    DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to user " + xx1.DisplayName + " Version " + xx1.Version);
                                                    PublishPackage_AppV(xx1.uItem_appv.PkgInternal_IDGuid, xx1.uItem_appv.PkgInternal_VersionIDGuid,
                                                        xx1.uItem_appv.UNC_Folder, xx1.uItem_appv.UserCfg_Filename, false);
                                                }
                                                catch (Exception ex)
                                                {
                                                    DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to user " + xx1.DisplayName + ": " + ex.Message);
                                                }

                                                userWindowsImpersonationContext.Undo();
                                                userWindowsImpersonationContext = null;
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                            }
                                        }
                                        CheckForDependentConnGroup(SessionId, xx1.uItem_appv.PkgInternal_IDGuid, xx1.uItem_appv.PkgInternal_VersionIDGuid, wasDoneWithUser, wasDoneWithMachine);
                                    }
                                    else
                                    {
                                        // No share item: the version exists only on the client, so
                                        // it is published by its client ids with a null folder and
                                        // configuration.
                                        wasDoneWithUser = false;
                                        wasDoneWithMachine = false;

                                        if (xx1.isAssignedToMachine)
                                        {
                                            wasDoneWithMachine = true;
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to machine " + xx1.DisplayName);
                                                PublishPackage_AppV(xx1.cItem_appv.PackageId, xx1.cItem_appv.VersionId, null, null, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to machine " + xx1.DisplayName + ": " + ex.Message);
                                            }
                                        }
                                        if (!xx1.isAssignedToMachine && !xx1.isAssignedToUser && xx1.isAssignedSomehow)
                                        {
                                            wasDoneWithMachine = true;
                                            // this is not in the user context
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to machine " + xx1.DisplayName);
                                                PublishPackage_AppV(xx1.cItem_appv.PackageId, xx1.cItem_appv.VersionId, null, null, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to machine " + xx1.DisplayName + ": " + ex.Message);
                                            }
                                        }

                                        if (xx1.isAssignedToUser)
                                        {
                                            wasDoneWithUser = true;
                                            userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                            if (userWindowsImpersonationContext != null)
                                            {
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                                // this is in the context of the user
                                                try
                                                {
                                                    DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to user " + xx1.DisplayName);
                                                    PublishPackage_AppV(xx1.cItem_appv.PackageId, xx1.cItem_appv.VersionId, null, null, false);
                                                }
                                                catch (Exception ex)
                                                {
                                                    DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to user " + xx1.DisplayName + ": " + ex.Message);
                                                }

                                                userWindowsImpersonationContext.Undo();
                                                userWindowsImpersonationContext = null;
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                            }
                                        }
                                        CheckForDependentConnGroup(SessionId, xx1.cItem_appv.PackageId, xx1.cItem_appv.VersionId, wasDoneWithUser, wasDoneWithMachine);
                                    }
                                }
                                break;
                            // Upgrade is handled exactly like Available: the version is added from
                            // the share when there is a share item, then published by assignment.
                            case FamilyBuckets.Upgrade:
                                {
                                    if (xx1.uItem_appv != null)
                                    {
                                        // pull it down and add
                                        wasDoneWithUser = false;
                                        wasDoneWithMachine = false;

                                        AddPackage_AppV(xx1.uItem_appv.UNC_Folder, xx1.uItem_appv.AppV_Filename, xx1.uItem_appv.DepCfg_Filename);

                                        if (xx1.isAssignedToMachine)
                                        {
                                            wasDoneWithMachine = true;
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to machine " + xx1.DisplayName + " Version " + xx1.Version);
                                                // this is not in the user context
                                                PublishPackage_AppV(xx1.uItem_appv.PkgInternal_IDGuid, xx1.uItem_appv.PkgInternal_VersionIDGuid,
                                                    xx1.uItem_appv.UNC_Folder, xx1.uItem_appv.UserCfg_Filename, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to machine " + xx1.DisplayName + ": " + ex.Message);
                                            }
                                        }
                                        if (!xx1.isAssignedToMachine && !xx1.isAssignedToUser && xx1.isAssignedSomehow)
                                        {
                                            wasDoneWithMachine = true;
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to machine anyway " + xx1.DisplayName + " Version " + xx1.Version);
                                                // this is not in the user context
                                                PublishPackage_AppV(xx1.uItem_appv.PkgInternal_IDGuid, xx1.uItem_appv.PkgInternal_VersionIDGuid,
                                                    xx1.uItem_appv.UNC_Folder, xx1.uItem_appv.UserCfg_Filename, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to machine " + xx1.DisplayName + ": " + ex.Message);
                                            }
                                        }
                                        if (xx1.isAssignedToUser)
                                        {
                                            wasDoneWithUser = true;
                                            userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                            if (userWindowsImpersonationContext != null)
                                            {
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                                // this is in the context of the user
                                                try
                                                {
                                                    DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to user " + xx1.DisplayName + " Version " + xx1.Version);
                                                    PublishPackage_AppV(xx1.uItem_appv.PkgInternal_IDGuid, xx1.uItem_appv.PkgInternal_VersionIDGuid,
                                                        xx1.uItem_appv.UNC_Folder, xx1.uItem_appv.UserCfg_Filename, false);
                                                }
                                                catch (Exception ex)
                                                {
                                                    DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to user " + xx1.DisplayName + ": " + ex.Message);
                                                }

                                                userWindowsImpersonationContext.Undo();
                                                userWindowsImpersonationContext = null;
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                            }
                                        }

                                        CheckForDependentConnGroup(SessionId, xx1.uItem_appv.PkgInternal_IDGuid, xx1.uItem_appv.PkgInternal_VersionIDGuid, wasDoneWithUser, wasDoneWithMachine);
                                    }
                                    else
                                    {
                                        wasDoneWithUser = false;
                                        wasDoneWithMachine = false;

                                        if (xx1.isAssignedToMachine)
                                        {
                                            wasDoneWithMachine = true;
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to machine " + xx1.DisplayName);
                                                PublishPackage_AppV(xx1.cItem_appv.PackageId, xx1.cItem_appv.VersionId, null, null, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to machine " + xx1.DisplayName + ": " + ex.Message);
                                            }
                                        }
                                        if (!xx1.isAssignedToMachine && !xx1.isAssignedToUser && xx1.isAssignedSomehow)
                                        {
                                            wasDoneWithMachine = true;
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to machine " + xx1.DisplayName);
                                                PublishPackage_AppV(xx1.cItem_appv.PackageId, xx1.cItem_appv.VersionId, null, null, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to machine " + xx1.DisplayName + ": " + ex.Message);
                                            }
                                        }

                                        if (xx1.isAssignedToUser)
                                        {
                                            wasDoneWithUser = true;
                                            userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                            if (userWindowsImpersonationContext != null)
                                            {
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                                // this is in the context of the user
                                                try
                                                {
                                                    DumpToEventLog(3, PrintSessionId(SessionId) + " Publishing Package to user " + xx1.DisplayName);
                                                    PublishPackage_AppV(xx1.cItem_appv.PackageId, xx1.cItem_appv.VersionId, null, null, false);
                                                }
                                                catch (Exception ex)
                                                {
                                                    DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Publishing Packages to user " + xx1.DisplayName + ": " + ex.Message);
                                                }

                                                userWindowsImpersonationContext.Undo();
                                                userWindowsImpersonationContext = null;
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                            }
                                        }
                                        CheckForDependentConnGroup(SessionId, xx1.cItem_appv.PackageId, xx1.cItem_appv.VersionId, wasDoneWithUser, wasDoneWithMachine);
                                    }

                                }
                                break;
                            // Current versions need nothing; only a log entry is written.
                            case FamilyBuckets.Current:
                                DumpToEventLog(3, PrintSessionId(SessionId) + "App-V Package already present " + xx1.DisplayName + " Version " + xx1.Version);
                                break;
                            // Unauthorized versions are unpublished, and removed, only when
                            // unpublishing is enabled; the steps are the same as for Obsolete.
                            case FamilyBuckets.Unauthorized:
                                if (M_Configuration.R_Do_Unpublish)
                                {
                                    wasDoneWithUser = false;
                                    wasDoneWithMachine = false;

                                    if (xx1.cItem_appv.IsPublishedToUser)
                                    {
                                        wasDoneWithUser = true;
                                        userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                        if (userWindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                            // this is in the context of the user
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Unpublishing Package from user: " + xx1.DisplayName + " Version " + xx1.Version);
                                                UnpublishPackage_AppV(xx1.PackageID, xx1.PackageVersionId, false);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Unpublishing Package from user " + xx1.DisplayName + " : " + ex.Message);
                                            }

                                            userWindowsImpersonationContext.Undo();
                                            userWindowsImpersonationContext = null;
                                            DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                        }
                                        else
                                        {
                                            DumpToEventLog(1, PrintSessionId(SessionId) + " Impersonation As User Failed");
                                        }
                                    }

                                    if (xx1.cItem_appv.IsPublishedGlobally)
                                    {
                                        wasDoneWithMachine = true;
                                        // this is not in the user context
                                        try
                                        {
                                            DumpToEventLog(3, PrintSessionId(SessionId) + " Unpublishing Package from machine: " + xx1.DisplayName + " Version " + xx1.Version);
                                            UnpublishPackage_AppV(xx1.PackageID, xx1.PackageVersionId, true);
                                        }
                                        catch (Exception ex)
                                        {
                                            DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Unpublishing Package from machine " + xx1.DisplayName + " : " + ex.Message);
                                        }
                                    }
                                    // Removal needs both a publication in a scope and the removal
                                    // setting for that scope.
                                    if ((xx1.cItem_appv.IsPublishedToUser && M_Configuration.R_Do_RemoveUser == true) ||
                                        (xx1.cItem_appv.IsPublishedGlobally && M_Configuration.R_Do_RemoveMachine == true))
                                    {
                                        // this is not in the user context
                                        try
                                        {
                                            DumpToEventLog(3, PrintSessionId(SessionId) + " Removing Package: " + xx1.DisplayName + " Version " + xx1.Version);
                                            RemovePackage_AppV(xx1.PackageID, xx1.PackageVersionId);
                                        }
                                        catch (Exception ex)
                                        {
                                            DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Removing Package " + xx1.DisplayName + " : " + ex.Message);
                                        }
                                    }
                                }
                                break;
                            // Unavailable versions are left alone here; MSIX ones get a second
                            // look in the dependency pass below.
                            case FamilyBuckets.Unavailable:
                                break;
                            default:
                                DumpToEventLog(3, PrintSessionId(SessionId) + " Unknown package categorization.");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        DumpToEventLog(1, PrintSessionId(SessionId) + " Error Implementing Auto-processing: " + ex.Message);
                    }
                }

            }

            // MSIX pass with the same bucket walk. wasDoneWithUser and wasDoneWithMachine keep
            // whatever values the App-V pass left until a branch resets them.
            foreach (MsixPkgFamily pkgf in UserStructs.msix.PkgsSortedByName.PkgFamiles)
            {
                DumpToEventLog(14, PrintSessionId(SessionId) + " Process Msix Family " + pkgf.PkgName);

                foreach (AllPkgFamilyDisplayItem xx1 in pkgf.PkgVersions)
                {
                    try
                    {
                        DumpToEventLog(14, PrintSessionId(SessionId) + " Process Family Item " + xx1.DisplayName + " " + xx1.Version);
                        switch (xx1.FamilyBucket)
                        {
                            // Obsolete MSIX packages are removed only for the user, while
                            // impersonating; nothing machine-wide is undone.
                            case FamilyBuckets.Obsolete:
                                if (M_Configuration.R_Do_RemoveMissingFromShare)
                                {
                                    wasDoneWithUser = false;
                                    wasDoneWithMachine = false;

                                    if (xx1.cItem_msix.IsPublishedToUser)
                                    {
                                        userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                        if (userWindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                            // this is in the context of the user
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Uninstalling Msix Package from user: " + xx1.DisplayName + " Version " + xx1.Version);

                                                RemovePackage_Msix(xx1.cItem_msix.PackageFullName, false);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Uninstalling Msix Package from user " + xx1.DisplayName + " : " + ex.Message);
                                            }

                                            userWindowsImpersonationContext.Undo();
                                            userWindowsImpersonationContext = null;
                                            DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                        }
                                        else
                                        {
                                            DumpToEventLog(1, PrintSessionId(SessionId) + " Impersonation As User Failed");
                                        }
                                    }
                                }
                                break;
                            case FamilyBuckets.Available:
                                // An Available MSIX version without a share item has nothing to
                                // install from, so it is skipped.
                                if (xx1.uItem_msix == null)
                                    break;
                                try
                                {
                                    // Provisioned machine-wide, as the service, when assigned to
                                    // the machine or when authorized only through some other
                                    // route.
                                    if (xx1.isAssignedToMachine || (!xx1.isAssignedToUser && xx1.isAssignedSomehow))
                                    {
                                        DumpToEventLog(3, PrintSessionId(SessionId) + " Installing Msix Package to machine " + xx1.DisplayName );
                                        AddProvisionedPackage_Msix(xx1.uItem_msix.UNC_Folder, xx1.uItem_msix.Msix_Filename);
                                    }
                                    if (xx1.isAssignedToUser)
                                    {
                                        // A user install needs either no unmet required
                                        // dependency, or dependencies that
                                        // GoFigureIfAlreadyInstalledAsAPlugIn found already met
                                        // and published.
                                        if (xx1.HasUnmetRequiredDependency == false || (xx1.HasUnmetRequiredDependency == true && xx1.HasRequiredDependenciesMetAndIsActuallyPublished))
                                        {
                                            wasDoneWithUser = true;
                                            DumpToEventLog(3, PrintSessionId(SessionId) + " Installing Msix Package to user " + xx1.DisplayName);
                                            userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                            if (userWindowsImpersonationContext != null)
                                            {
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                                // this is in the context of the user
                                                AddPackage_Msix(xx1.uItem_msix.UNC_Folder, xx1.uItem_msix.Msix_Filename, false, false, false);

                                                // Marking the item installed lets the dependency
                                                // pass below count it as present when another
                                                // package lists it. The flags are set without
                                                // checking what AddPackage_Msix returned.
                                                xx1.isPublishedGloballyOrToThisUser = true;
                                                xx1.isAtClient = true;

                                                userWindowsImpersonationContext.Undo();
                                                userWindowsImpersonationContext = null;
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Installing Msix Package" + xx1.DisplayName + ": " + ex.Message);
                                }
                                break;
                            // Upgrade is handled exactly like Available.
                            case FamilyBuckets.Upgrade:
                                if (xx1.uItem_msix == null)
                                    break;
                                try
                                {
                                    if (xx1.isAssignedToMachine || (!xx1.isAssignedToUser && xx1.isAssignedSomehow))
                                    {
                                        DumpToEventLog(3, PrintSessionId(SessionId) + " Installing Msix Package to machine " + xx1.DisplayName );
                                        AddProvisionedPackage_Msix(xx1.uItem_msix.UNC_Folder, xx1.uItem_msix.Msix_Filename);
                                    }
                                    if(xx1.isAssignedToUser)
                                    {
                                        if (xx1.HasUnmetRequiredDependency == false || (xx1.HasUnmetRequiredDependency == true && xx1.HasRequiredDependenciesMetAndIsActuallyPublished))
                                        {
                                            wasDoneWithUser = true;
                                            DumpToEventLog(3, PrintSessionId(SessionId) + " Installing Msix Package to user " + xx1.DisplayName );
                                            userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                            if (userWindowsImpersonationContext != null)
                                            {
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                                // this is in the context of the user
                                                AddPackage_Msix(xx1.uItem_msix.UNC_Folder, xx1.uItem_msix.Msix_Filename, false, false, false);

                                                xx1.isPublishedGloballyOrToThisUser = true;
                                                xx1.isAtClient = true;

                                                userWindowsImpersonationContext.Undo();
                                                userWindowsImpersonationContext = null;
                                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Installing Msix Package" + xx1.DisplayName + ": " + ex.Message);
                                }
                                break;
                            case FamilyBuckets.Current:
                                DumpToEventLog(3, PrintSessionId(SessionId) + "Msix Package already present " + xx1.DisplayName + " Version " + xx1.Version);

                                // Current items that have a client copy also log the plug-in
                                // packages recorded against them.
                                if(xx1.cItem_msix != null)
                                {
                                    foreach (AppxPackage a in xx1.cItem_msix.DependenciesAkaPlugins)
                                    {
                                        DumpToEventLog(3, PrintSessionId(SessionId) + "Msix Dependency already present " + a.PackageFamilyName);
                                    }
                                }
                                break;
                            case FamilyBuckets.Unauthorized:
                                // Unauthorized MSIX packages are removed only from the user, while
                                // impersonating, and only when unpublishing is enabled.
                                if (M_Configuration.R_Do_Unpublish)
                                {
                                    wasDoneWithUser = false;
                                    wasDoneWithMachine = false;

                                    if (xx1.cItem_msix.IsPublishedToUser)
                                    {
                                        wasDoneWithUser = true;
                                        userWindowsImpersonationContext = tempWindowsIdentity.Impersonate();
                                        if (userWindowsImpersonationContext != null)
                                        {
                                            DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                            // this is in the context of the user
                                            try
                                            {
                                                DumpToEventLog(3, PrintSessionId(SessionId) + " Uninstalling MSIX Package from user: " + xx1.DisplayName + " Version " + xx1.Version);

                                                RemovePackage_Msix(xx1.cItem_msix.PackageFullName, false);
                                            }
                                            catch (Exception ex)
                                            {
                                                DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Uninstalling Msix Package from user " + xx1.DisplayName + " : " + ex.Message);
                                            }

                                            userWindowsImpersonationContext.Undo();
                                            userWindowsImpersonationContext = null;
                                            DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                        }
                                        else
                                        {
                                            DumpToEventLog(1, PrintSessionId(SessionId) + " Impersonation As User Failed");
                                        }
                                    }
                                }
                                break;
                            case FamilyBuckets.Unavailable:
                                break;
                            default:
                                DumpToEventLog(3, PrintSessionId(SessionId) + " Unknown package categorization.");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        DumpToEventLog(1, PrintSessionId(SessionId) + " Error Implementing Auto-processing: " + ex.Message);
                    }
                }

            }

            DumpToEventLog(24, PrintSessionId(SessionId) + " Look for stragglers now available ");
            // Dependency pass: looks at MSIX items bucketed Unavailable because of unmet required
            // dependencies, and installs those whose dependencies are now all present, including
            // ones marked present by the installs above.
            foreach (MsixPkgFamily pkgf in UserStructs.msix.PkgsSortedByName.PkgFamiles)
            {
                foreach (AllPkgFamilyDisplayItem xx1 in pkgf.PkgVersions)
                {
                    try
                    {
                        if (xx1.FamilyBucket == FamilyBuckets.Unavailable)
                        {
                            // Only items with a share item to install from and an unmet dependency
                            // qualify.
                            if (xx1.uItem_msix != null && xx1.HasUnmetRequiredDependency)
                            {
                                DumpToEventLog(25, PrintSessionId(SessionId) + " Process Family Item with unmet dependency" + xx1.DisplayName + " " + xx1.Version);

                                // Items already known to be present as a plug-in are skipped.
                                if (xx1.HasRequiredDependenciesMetAndIsActuallyPublished == false)
                                {
                                    // Starts true and turns false at the first dependency not
                                    // found, so an item that lists no dependencies counts as
                                    // satisfied.
                                    bool satisfied = true;
                                    foreach (UncItem_RequiredDependency_Msix dep in xx1.uItem_msix.Dependencies)
                                    {
                                        bool foundIt = false;
                                        foreach (MsixPkgFamily pkgf2 in UserStructs.msix.PkgsSortedByName.PkgFamiles)
                                        {
                                            foreach (AllPkgFamilyDisplayItem xx2 in pkgf2.PkgVersions)
                                            {
                                                if(xx2.cItem_msix != null)
                                                {
                                                    DumpToEventLog(26, PrintSessionId(SessionId) + " check against with client item" + xx2.DisplayName + "\nPackageFullName=" + xx2.cItem_msix.PackageFullName);
                                                    // A dependency matches a client item by
                                                    // PackageFullName or a share item by
                                                    // PkgInternal_FullName, and counts only when that
                                                    // item is published or on the client.
                                                    if (dep.DepdencyPackageName.Equals(xx2.cItem_msix.PackageFullName))
                                                    {
                                                        if (xx2.isPublishedGloballyOrToThisUser || xx2.isAtClient)
                                                        {
                                                            DumpToEventLog(27, PrintSessionId(SessionId) + "clear");
                                                            foundIt = true;
                                                            // This break leaves only the inner version loop; the
                                                            // foundIt check below then leaves the family loop.
                                                            break;
                                                        }
                                                    }
                                                }
                                                if(xx2.uItem_msix != null)
                                                {
                                                    DumpToEventLog(26, PrintSessionId(SessionId) + " check against with unc item" + xx2.DisplayName + "\nPackageFullName=" + xx2.uItem_msix.PkgInternal_FullName);
                                                    if (dep.DepdencyPackageName.Equals(xx2.uItem_msix.PkgInternal_FullName))
                                                    {
                                                        if (xx2.isPublishedGloballyOrToThisUser || xx2.isAtClient)
                                                        {
                                                            DumpToEventLog(27, PrintSessionId(SessionId) + "clear");
                                                            foundIt = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            if (foundIt)
                                                break;
                                        }
                                        // One missing dependency is enough to leave the item
                                        // uninstalled on this pass.
                                        if (!foundIt)
                                        {
                                            satisfied = false;
                                            break;
                                        }
                                    }

                                    // Items are visited in family order, and each install marks
                                    // its item present, so an item can use a dependency installed
                                    // earlier in this same walk but not one installed later. For
                                    // example, if B depends on C and C comes after B, B waits for
                                    // a later pass.
                                    if (satisfied)
                                    {
                                        try
                                        {
                                            DumpToEventLog(3, PrintSessionId(SessionId) + " Installing Msix dependent package to machine " + xx1.DisplayName + " Version " + xx1.Version);
                                            // Not impersonated here, so the install runs as the
                                            // service identity.
                                            PSObject addmsixpkgResults = AddPackage_Msix(xx1.uItem_msix.UNC_Folder, xx1.uItem_msix.Msix_Filename, false, false, false);

                                            // The item is marked published only when the returned
                                            // object has a Name member; a null result leaves it
                                            // unmarked.
                                            if (addmsixpkgResults != null && addmsixpkgResults.Members["Name"] != null)
                                            {
                                                xx1.isPublishedGloballyOrToThisUser = true;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR Installing Msix Package to machine " + xx1.DisplayName + ": " + ex.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DumpToEventLog(1, PrintSessionId(SessionId) + " Error Implementing Auto-processing Dependent Msix Packages: " + ex.Message);
                    }

                }

            }

            DumpToEventLog(21, PrintSessionId(SessionId) + " AutoApply the Connection Groups");
            // Connection groups come last, after all package work, and use the same identity for
            // their per-user enables.
            ProcessConnectionGroups(SessionId, tempWindowsIdentity, UserStructs.appv.ConnectionGroupsSortedByName,
                        UserStructs.appv.Client_ConnGroups, UserStructs.appv.PkgsSortedByName);
            DumpToEventLog(2, PrintSessionId(SessionId) + " END AutoApply");
        }
        /// <summary>
        /// Adds and enables App-V connection groups. Only group versions bucketed Available,
        /// Upgrade or Current are considered. For each, it checks whether every member package's
        /// exact version is assigned to the machine, and whether every one is assigned to the user.
        /// If all are machine-assigned, the group is added when missing and enabled globally; if
        /// all are user-assigned, it is added when missing and enabled for the impersonated user.
        /// Groups in other buckets are left as they are.
        /// </summary>
        private static void ProcessConnectionGroups(int SessionId, WindowsIdentity tempWindowsIdentity, SortedConnectionGroupFamilies ConnectionGroupsSortedByName, List_ClientConnGroups Client_ConnGroups, SortedAppVPkgFamilies PkgsSortedByName)
        {
            WindowsImpersonationContext impersonationContext = null;

            foreach (ConnectionGroupFamily cgrpf in ConnectionGroupsSortedByName.Families)
            {
                DumpToEventLog(17, PrintSessionId(SessionId) + " Family " + cgrpf.ConnectionGroupName);

                foreach (ConnectionGroupFamilyMember familyMember in cgrpf.Members)
                {
                    DumpToEventLog(18, PrintSessionId(SessionId) + " familyMember " + familyMember.GroupVersionId);


                    // all packages known (global or user assigned and available)?
                    bool assignedToAllGlobally = false;
                    bool assignedToAllToUser = false;
                    // Other buckets leave both flags false, so nothing below is done for that
                    // group.
                    if (familyMember.GroupMemberBucket == ConnGroupBuckets.Available ||
                            familyMember.GroupMemberBucket == ConnGroupBuckets.Upgrade ||
                            familyMember.GroupMemberBucket == ConnGroupBuckets.Current)
                    {
                        // Both flags start true, and any package that fails a test clears them; a
                        // group with no member packages keeps both true.
                        assignedToAllGlobally = true;
                        assignedToAllToUser = true;
                        foreach (ConnectionGroupFamilyMemberPackage packageMember in familyMember.Packages)
                        {

                            bool knownGlobally = false;
                            bool knownToUser = false;
                            foreach (AppVPkgFamily pkgf in PkgsSortedByName.PkgFamiles)
                            {
                                try
                                {
                                    // Families are matched by package id, then versions by version
                                    // id.
                                    if (pkgf.PkgId.Equals(packageMember.PackageId))
                                    {
                                        foreach (AllPkgFamilyDisplayItem xx1 in pkgf.PkgVersions)
                                        {
                                            try
                                            {
                                                if (xx1.PackageVersionId.Equals(packageMember.VersionId))
                                                {
                                                    if (xx1.isAssignedToUser)
                                                    {
                                                        knownToUser = true;
                                                    }
                                                    else
                                                        assignedToAllToUser = false;

                                                    // Counts as global when assigned to the machine, or
                                                    // when authorized only through some other route, the
                                                    // same rule ServiceAutoApply uses for global
                                                    // publishes.
                                                    if (xx1.isAssignedToMachine || (!xx1.isAssignedToUser && xx1.isAssignedSomehow))
                                                    {
                                                        knownGlobally = true;
                                                    }
                                                    else
                                                        assignedToAllGlobally = false;
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                catch { }
                            }
                            // A package with no matching family or version leaves its known flags
                            // false, which clears the group-wide flags. For example, with P1
                            // assigned to the user and P2 assigned to the machine, P2 clears the
                            // user flag and P1 clears the machine flag, so the group is neither
                            // added nor enabled.
                            if (!knownGlobally)
                                assignedToAllGlobally = false;
                            if (!knownToUser)
                                assignedToAllToUser = false;
                        }
                    }

                    DumpToEventLog(22, PrintSessionId(SessionId) + " done checking pkg assignments AllG=" + assignedToAllGlobally.ToString() + " AllU=" + assignedToAllToUser.ToString());
                    // client currently assigned?
                    ClientConnGroup_AppV found = null;
                    // A lookup failure is logged, and the group is then treated as not being on
                    // the client.
                    try
                    {
                        found = Client_ConnGroups.FindClientConnGroupByIds(familyMember.ConnectionGroupId, familyMember.GroupVersionId);
                    }
                    catch (Exception ex)
                    {
                        DumpToEventLog(1, PrintSessionId(SessionId) + " ERROR finding ConGroupByIds: " + ex.Message);
                    }

                    bool isPresentAtClient = false;
                    if (found != null)
                    {
                        isPresentAtClient = true;
                    }

                    if (assignedToAllGlobally)
                    {
                        // Here found is null exactly when isPresentAtClient is false. The flag
                        // matters in the user block, where a global add just made suppresses a
                        // second add.
                        if (found == null && !isPresentAtClient)
                        {
                            DumpToEventLog(24, PrintSessionId(SessionId) + " add global");
                            AddAppVConnGroup(SessionId, familyMember.SharePath, familyMember.ConnectionGroupId, familyMember.GroupVersionId);
                            isPresentAtClient = true;
                        }

                        // A group just added is enabled as well, because found is still null.
                        if (found == null || !found.IsEnabledGlobally)
                        {
                            DumpToEventLog(24, PrintSessionId(SessionId) + " enable global");
                            EnableAppVConnGroupAuto(SessionId, familyMember.ConnectionGroupId, familyMember.GroupVersionId, true);
                        }
                    }

                    // user
                    DumpToEventLog(50, PrintSessionId(SessionId) + " Checkpoint");
                    // Runs after the global block; a group assigned both ways is enabled globally
                    // and for the user.
                    if (assignedToAllToUser)
                    {
                        if (found == null && !isPresentAtClient)
                        {
                            DumpToEventLog(24, PrintSessionId(SessionId) + " add user");
                            AddAppVConnGroup(SessionId, familyMember.SharePath, familyMember.ConnectionGroupId, familyMember.GroupVersionId);
                        }

                        // Enables for the user only if the group is not already enabled for the
                        // user; impersonation covers just that call.
                        if (found == null || !found.IsEnabledToUser)
                        {
                            impersonationContext = tempWindowsIdentity.Impersonate();
                            if (impersonationContext != null)
                            {
                                DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Worked");

                                try
                                {
                                    DumpToEventLog(24, PrintSessionId(SessionId) + " enable user");
                                    EnableAppVConnGroupAuto(SessionId, familyMember.ConnectionGroupId, familyMember.GroupVersionId, false);
                                    impersonationContext.Undo();
                                    impersonationContext = null;
                                    DumpToEventLog(8, PrintSessionId(SessionId) + " Impersonation As User Cleared");
                                }
                                catch (Exception ex)
                                {
                                    DumpToEventLog(1, PrintSessionId(SessionId) + " Error enabling connection group for user: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
        }
        private static void CheckForDependentConnGroup(int SessionId, string PackageId, string PkgVersionId, bool asUser, bool asGlobal)
        {
        }


        /// <summary>
        /// Session change notifications reach OnSessionChange only when this is set, and it must be
        /// set before the service starts, which is why it is in the constructor.
        /// </summary>
        public AppVSelfService()
        {
            InitializeComponent();
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Start-up order matters: event sources first, then the configuration that every
        /// DumpToEventLog call needs, then the computer's directory identity. When auto-apply is
        /// off, it only starts the pipe listener. When auto-apply is on, it runs one pass at once
        /// and starts the timer, but only if TimerValue is nonzero, so with zero, passes start only
        /// at logons. The pipe listener is not started when auto-apply is on.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            InitializeEventLogs();
            try
            {
                // A 32-bit process on 64-bit Windows sees x86 here. A missing variable throws into
                // the empty catch and leaves the flag false.
                if ((Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")).ToUpper().Equals("AMD64"))
                    IsThisAnX64OS = true;
            }
            catch { }


            M_Configuration = new ToolConfig();
            DumpToEventLog(2, "AppV_SelfService "
                            + System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString()
                            + " Configuration\r\n"
                            + "   AutoStart=" + M_Configuration.R_AutoApply.ToString() + "\r\n"
                            + "  TimerValue=" + M_Configuration.R_TimerValue.ToString() + "(ms)\r\n"
                            + "       UseAD=" + M_Configuration.R_UseAD.ToString() + "\r\n"
                            + "      App_OU=" + M_Configuration.R_OU + "\r\n"
                            + "      UseAAD=" + M_Configuration.R_UseAAD.ToString() + "\r\n"
                            + "   AadDomain=" + M_Configuration.R_AadDomain + "\r\n"
                            + "AadAppSecret=" + (string.IsNullOrEmpty(M_Configuration.R_AadAppSecret) ? "" : "********") + "\r\n"
                            + " URIPathAppV=" + M_Configuration.R_URI_AppV + "\r\n"
                            + " URIPathMsix=" + M_Configuration.R_URI_Msix + "\r\n"
                            + "    EventLog=" + M_Configuration.R_EventLogLevel.ToString() + "\r\n"
                            + "   UnPublish=" + M_Configuration.R_Do_Unpublish.ToString() + "\r\n"
                            + "  RemoveUser=" + M_Configuration.R_Do_RemoveUser.ToString() + "\r\n"
                            + "RemoveMachin=" + M_Configuration.R_Do_RemoveMachine.ToString() + "\r\n"
                            + "RemoveMissng=" + M_Configuration.R_Do_RemoveMissingFromShare.ToString()
                            );

            M_CurrentMachineName = Environment.MachineName;
            DumpToEventLog(2, "MachineName = " + M_CurrentMachineName);

            if (M_Configuration.R_UseAD)
            {
                // Built only when directory use is enabled; M_adu is then used by every situation
                // gathering.
                M_adu = new ADUtils(M_Configuration.R_OU, M_Configuration.R_EventLogLevel);
                if (M_adu != null)
                {
                    DumpToEventLog(2, "Machine DomainName = " + M_adu.CurrentDomainName);
                    // Retries every second with no limit, so OnStart does not return until both
                    // the computer principal and its group list are available.
                    bool keepAtIt = true;
                    while(keepAtIt)
                    {
                        if (M_CurrentMachineWindowsIdentity == null)
                            M_CurrentMachineWindowsIdentity = M_adu.GetMachineIdentity(M_CurrentMachineName);
                        if (MachinesGroupsPrincipalList == null)
                            MachinesGroupsPrincipalList = M_adu.GetMachineGroupsPrincipals(M_CurrentMachineWindowsIdentity);

                        if (M_CurrentMachineWindowsIdentity != null && MachinesGroupsPrincipalList != null)
                        {
                            keepAtIt = false;   // got both values, get out of here
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }
                else
                {
                    return; // nothing to do 
                }
            }

            // Auto-apply off: the pipe listener lets users request changes, and nothing else runs
            // in the background.
            if (!M_Configuration.R_AutoApply)
            {
                // service is unhappy when taking to long on its main internal process loop_start does exactly what we want, it establishes a process to do the work  and tells the service to go back to waiting
                RunBackgroundListener();
                return; // nothing to do in the auto apply thread until someone tells it
            }

            if (M_Configuration.R_TimerValue != 0)
            {
                // The first pass runs with CurrentSessionId, which is normally still -1 this
                // early.
                RunBackground_ProcLogon(new LogonData() { SessionId = CurrentSessionId, CurrentMachineWindowsIdentity = M_CurrentMachineWindowsIdentity });

                // The setting is multiplied by 1000, so it is in seconds: 300 gives a 300000 ms
                // interval, five minutes. System.Timers.Timer repeats by default and raises
                // Elapsed on a thread-pool thread.
                CheckTimer = new System.Timers.Timer(M_Configuration.R_TimerValue * 1000);
                CheckTimer.Elapsed += OnTimerElapsed;
                CheckTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Only the timer is stopped; the pipe listener and any pass already running are not
        /// touched.
        /// </summary>
        protected override void OnStop()
        {
            if (CheckTimer != null)
            {
                CheckTimer.Enabled = false;
                CheckTimer.Dispose();
                CheckTimer = null;
            }
        }
        /// <summary>
        /// Each tick starts a pass for the most recent logon session only, on a new worker, even if
        /// the previous pass has not finished.
        /// </summary>
        protected static void OnTimerElapsed(Object source, ElapsedEventArgs e)
        {
            if (M_Configuration.R_AutoApply)
            {
                RunBackground_ProcLogon(new LogonData() { SessionId = CurrentSessionId, CurrentMachineWindowsIdentity = M_CurrentMachineWindowsIdentity });
            }
        }
        /// <summary>
        /// Only logons are handled. The newest logon's session replaces CurrentSessionId, which
        /// later timer passes and TCP requests use; logoffs do not reset it.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                if (changeDescription.Reason == SessionChangeReason.SessionLogon)
                {

                    DumpToEventLog(2, "Logon detected. SessionId=" + changeDescription.SessionId.ToString());

                    // Set even when auto-apply is off, so the TCP listener can act for this
                    // session.
                    CurrentSessionId = changeDescription.SessionId;

                    if (M_Configuration.R_AutoApply)
                    {
                        RunBackground_ProcLogon(new LogonData() { SessionId = changeDescription.SessionId, CurrentMachineWindowsIdentity = M_CurrentMachineWindowsIdentity });
                    }

                }
            }
            catch (Exception ex)
            {
                DumpToEventLog(1, "General Exception processing logon: " + ex.Message);
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "PluuApps-Service";
        }




        #region rationalizing_logic

        /// <summary>
        /// Buckets the App-V and MSIX families first; connection groups go last because
        /// RationalizeForConnGroups reads the App-V family buckets those calls set.
        /// </summary>
        private static void RationalizeX(int SessionId, UserStructures UserStructs)
        {

            // App-V Packages
            RationalizeForByName(SessionId, UserStructs.appv.PkgsSortedByName, UserStructs.AD_Ou_AppItems, UserStructs.appv.UNC_AppVPackages, UserStructs.appv.Client_AppV_Packages);

            // Msix Packages
            RationalizeForByName(SessionId, UserStructs.msix.PkgsSortedByName, UserStructs.AD_Ou_AppItems, UserStructs.msix.UNC_MsixPackages, UserStructs.msix.Client_Msix_Packages);


            // ConnGroups
            RationalizeForConnGroups(SessionId, UserStructs.appv.PkgsSortedByName, UserStructs.appv.UNC_AppVConnGroups, UserStructs.appv.Client_ConnGroups, UserStructs.appv.ConnectionGroupsSortedByName);
        }


        /// <summary>
        /// Rebuilds the App-V families from scratch. It clears the sorted collection, feeds it the
        /// directory names (assigned and unassigned alike, each with its user and machine
        /// authorization flags), then the share packages, then the client packages, logs a summary
        /// and assigns buckets.
        /// </summary>
        private static void RationalizeForByName(int SessionId, SortedAppVPkgFamilies PkgsSortedByName_AppV, List_AD_Ou_AppItems AD_Ou_AppItems, List_UNC_AppVPackages UNC_AppV_Packages, List_AppV_Client_Pkgs Client_AppV_Packages)
        {
            int dbg1 = 5 ;
            DumpToEventLog(dbg1, PrintSessionId(SessionId) + " START RationalizeByName for App-V");

            // blow away sorted list
            PkgsSortedByName_AppV.Clear();


            // add AD item
            // these can be extended with more flags as more scenarios of package handling are determined (non-appv, partial-failure to install but success to pull down, etc)
            if (AD_Ou_AppItems != null)
            {
                foreach (AD_Ou_AppItem adoui in AD_Ou_AppItems.itemsAssigned)
                {
                    DumpToEventLog(dbg1+1, PrintSessionId(SessionId) + " AD Assigned " + adoui.Name + " UserAuth=" + adoui.IsUserAuthorized.ToString() + " MachineAuth=" + adoui.IsMachineAuthorized.ToString());
                    // The second argument is true for both directory lists, so assigned and
                    // unassigned names are added the same way and differ only in the authorization
                    // flags they carry.
                    PkgsSortedByName_AppV.Add(adoui.Name, true, adoui.IsUserAuthorized, adoui.IsMachineAuthorized);
                }

                foreach (AD_Ou_AppItem adoui in AD_Ou_AppItems.itemsNotAssigned)
                {
                    DumpToEventLog(dbg1+1, PrintSessionId(SessionId) + " AD NotAssigned " + adoui.Name + " UserAuth=" + adoui.IsUserAuthorized.ToString() + " MachineAuth=" + adoui.IsMachineAuthorized.ToString());
                    PkgsSortedByName_AppV.Add(adoui.Name, true, adoui.IsUserAuthorized, adoui.IsMachineAuthorized);
                }
            }

            // we need to handle...
            // the package not present locally
            // the package present locally but not assigned
            // the package present locally and assigned, but different version

            // add URI items
            foreach (PkgItemUNC_AppV pkitem in UNC_AppV_Packages.pList_AppV)
            {
                // Share packages are added after the directory names and before the client
                // packages.
                PkgsSortedByName_AppV.Add(pkitem, SessionId);
            }

            // add client items
            foreach (PkgItem_AppV pkitem in Client_AppV_Packages.pList_AppV)
            {
                    PkgsSortedByName_AppV.Add(pkitem, SessionId);
            }


            // Log summary, for example Post-Sort: 2 AppV PkgFamiles, followed by one line per
            // family giving its name and a version count such as 3 versions.
            string bbbb = " Post-Sort: " + PkgsSortedByName_AppV.PkgFamiles.Count.ToString() + " AppV PkgFamiles:";
            foreach (AppVPkgFamily pf in PkgsSortedByName_AppV.PkgFamiles)
            {
                bbbb = bbbb + "\n  " + pf.PkgName + " " + pf.PkgVersions.Count.ToString() + " versions.";


            }
            DumpToEventLog(dbg1, PrintSessionId(SessionId) + bbbb);


            // Now we can evaluate against expected assignments
            RationalizeByNamesBucketList(SessionId, PkgsSortedByName_AppV);
        }

        /// <summary>
        /// MSIX counterpart of the App-V overload above, with the same order of sources and the
        /// same final bucketing step.
        /// </summary>
        private static void RationalizeForByName(int SessionId, SortedMsixPkgFamilies PkgsSortedByName_Msix, List_AD_Ou_AppItems AD_Ou_AppItems, List_UNC_MsixPackages UNC_Packages_Msix, List_Msix_Client_Pkgs Client_Msix_Packages)
        {
            int dbg1 = 5;
            DumpToEventLog(dbg1, PrintSessionId(SessionId) + " START RationalizeByName for Msix");

            // blow away sorted list
            PkgsSortedByName_Msix.Clear();


            // add AD item
            // these can be extended with more flags as more scenarios of package handling are determined (non-appv, partial-failure to install but success to pull down, etc)
            if (AD_Ou_AppItems != null)
            {
                foreach (AD_Ou_AppItem adoui in AD_Ou_AppItems.itemsAssigned)
                {
                    DumpToEventLog(dbg1 + 1, PrintSessionId(SessionId) + " AD Assigned " + adoui.Name + " UserAuth=" + adoui.IsUserAuthorized.ToString() + " MachineAuth=" + adoui.IsMachineAuthorized.ToString());
                    PkgsSortedByName_Msix.Add(adoui.Name, true, adoui.IsUserAuthorized, adoui.IsMachineAuthorized);
                }

                foreach (AD_Ou_AppItem adoui in AD_Ou_AppItems.itemsNotAssigned)
                {
                    DumpToEventLog(dbg1 + 1, PrintSessionId(SessionId) + " AD NotAssigned " + adoui.Name + " UserAuth=" + adoui.IsUserAuthorized.ToString() + " MachineAuth=" + adoui.IsMachineAuthorized.ToString());
                    PkgsSortedByName_Msix.Add(adoui.Name, true, adoui.IsUserAuthorized, adoui.IsMachineAuthorized);
                }
            }

            // we need to handle...
            // the package not present locally
            // the package present locally but not assigned
            // the package present locally and assigned, but different version

            // add URI items
            foreach (PkgItemUNC_Msix pkitem in UNC_Packages_Msix.pList_Msix)
            {
                PkgsSortedByName_Msix.Add(pkitem, SessionId);
            }

            // add client items
            foreach (PkgItem_Msix pkitem in Client_Msix_Packages.pList_Msix)
            {
                PkgsSortedByName_Msix.Add(pkitem, SessionId);
            }


            string bbbb = " Post-Sort: " + PkgsSortedByName_Msix.PkgFamiles.Count.ToString() + " Msix PkgFamiles:";
            foreach (MsixPkgFamily pf in PkgsSortedByName_Msix.PkgFamiles)
            {
                bbbb = bbbb + "\n  " + pf.PkgName + " " + pf.PkgVersions.Count.ToString() + " versions.";


            }
            DumpToEventLog(dbg1, PrintSessionId(SessionId) + bbbb);


            // Now we can evaluate against expected assignments
            RationalizeByNamesBucketList(SessionId, PkgsSortedByName_Msix);
        }
        /// <summary>
        /// Assigns a bucket and display text to each App-V version. If any version of a family is
        /// published globally or to this user: in an authorized family, published versions become
        /// Current, and unpublished ones become Upgrade when nothing newer exists or Obsolete
        /// otherwise; in an unauthorized family, published versions become Unauthorized and the
        /// rest are left unchanged. If none is published, the last entry is judged and every
        /// earlier entry becomes Obsolete. Errors are caught for each family.
        /// </summary>
        private static void RationalizeByNamesBucketList(int SessionId, SortedAppVPkgFamilies PkgsSortedByName)
        {
            bool debug = true;

            // go through them, assign each to a bucket
            foreach (AppVPkgFamily pf in PkgsSortedByName.PkgFamiles)
            {
                try
                {
                    // For example, in an authorized family with v1 published and v2 only on the
                    // share with nothing newer, v1 becomes Current and v2 becomes Upgrade, which
                    // ServiceAutoApply then adds and publishes.
                    if (pf.IsAVersionPublishedGloballyOrToThisUser())
                        {
                            // i.e. it has a healthy client assignment, so does not need to be pulled in

                            if (pf.IsAuthorized)
                            {
                                // with status messages saying they match
                                foreach (AllPkgFamilyDisplayItem xx1 in pf.PkgVersions)
                                {
                                    if (xx1.isPublishedGloballyOrToThisUser)
                                    {
                                        // Either way the version stays Current; only the text
                                        // shown to the user changes.
                                        if (xx1.isNewerVersionAvailable)
                                        {
                                            xx1.SuitableDisplayText = "A newer version is available.";
                                        }
                                        else
                                        {
                                            xx1.SuitableDisplayText = "The latest available version is in use.";
                                        }
                                        xx1.FamilyBucket = FamilyBuckets.Current;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET CURRENT A");
                                        }
                                    }
                                    else
                                    {
                                        if (!xx1.isNewerVersionAvailable)
                                        {
                                            xx1.SuitableDisplayText = "Available to upgrade current version.";
                                            xx1.FamilyBucket = FamilyBuckets.Upgrade;
                                            if (debug)
                                            {
                                                DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET UPGRADE B");
                                            }
                                        }
                                        else
                                        {
                                            xx1.SuitableDisplayText = "Obsolete version";
                                            xx1.FamilyBucket = FamilyBuckets.Obsolete;
                                            if (debug)
                                            {
                                                DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET OBSOLETE C");
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // unauthorized
                                foreach (AllPkgFamilyDisplayItem xx1 in pf.PkgVersions)
                                {
                                    if (xx1.isPublishedGloballyOrToThisUser)
                                    {
                                        // The reason text depends on whether a directory group
                                        // existed for the package.
                                        if (!xx1.didAdGroupExist)
                                        {
                                            xx1.SuitableDisplayText = "This package has no authorization (possibly deployed separately).";
                                        }
                                        else
                                        {
                                            xx1.SuitableDisplayText = "This package is no longer authorized for use.";
                                        }
                                        xx1.FamilyBucket = FamilyBuckets.Unauthorized;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET UNAUTHORIZED D");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // i.e. it does not have a client assignment
                            if (pf.IsAuthorized)
                            {
                                // The last entry is the one offered. Authorized families get
                                // Unavailable for a 64-bit package on a non-64-bit process,
                                // Available when a share item exists, and, for a client-only copy,
                                // Obsolete or Available depending on the remove-missing-from-share
                                // setting.
                                if (pf.PkgVersions.Count > 0)
                                {
                                    if (pf.PkgVersions[pf.PkgVersions.Count - 1].uItem_appv != null)
                                    {
                                        // prerequisites_SequencedOnX64 together with IsThisAnX64OS
                                        // false marks the package Unavailable with a 64-bit
                                        // reason.
                                        if (pf.PkgVersions[pf.PkgVersions.Count - 1].uItem_appv.prerequisites_SequencedOnX64 && !IsThisAnX64OS)
                                        {
                                            // special case we need to do at the highest level
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable.";
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable = "Package requires 64-bit OS.";
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;
                                            if (debug)
                                            {
                                                DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET UNAVAILABLE E");
                                            }
                                        }
                                        else
                                        {
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Latest available version at Package Store.";
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Available;
                                            if (debug)
                                            {
                                                DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET AVAILABLE F");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Latest available version, already at client, but not published.";
                                        // With remove-missing-from-share on, a client-only copy is
                                        // treated as Obsolete, and ServiceAutoApply may then
                                        // unpublish and remove it.
                                        if (M_Configuration.R_Do_RemoveMissingFromShare)
                                        {
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Obsolete;
                                            if (debug)
                                            {
                                                DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET OBSOLETE I");
                                            }
                                        }
                                        else
                                        {
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Available;
                                            if (debug)
                                            {
                                                DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET AVAILABLE G");
                                            }
                                        }
                                    }
                                    // Every entry before the last is Obsolete. For example, with
                                    // three entries, indexes 0 and 1 are Obsolete and index 2
                                    // keeps the bucket chosen above.
                                    for (int ix = 0; ix < pf.PkgVersions.Count - 1; ix++)
                                    {
                                        pf.PkgVersions[ix].SuitableDisplayText = "Obsolete";
                                        pf.PkgVersions[ix].FamilyBucket = FamilyBuckets.Obsolete;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[ix].DisplayName + " placed in BUCKET OBSOLETE H");
                                        }
                                    }
                                }
                                else
                                {
                                    // A family with no versions gets a placeholder item marked
                                    // Unavailable with version Unknown; it carries the family's
                                    // authorization flags and is logged.
                                    AllPkgFamilyDisplayItem xx1 = new AllPkgFamilyDisplayItem(pf.PkgName);
                                    xx1.isAssignedToUser = pf.IsAuthorizedAsUser;
                                    xx1.isAssignedToMachine = pf.IsAuthorizedAsMachine;
                                    xx1.isAssignedSomehow = pf.IsAuthorized;
                                    xx1.didAdGroupExist = pf.DidAdGroupExist;
                                    xx1.Version = "Unknown";
                                    xx1.SuitableDisplayText = "Package unavailable.";
                                    xx1.ReasonUnavailable = "Exists in AD but not authorized, but matching package not found anyway.";
                                    xx1.FamilyBucket = FamilyBuckets.Unavailable;
                                    if (debug)
                                    {
                                        DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET UNAVAILABLE I");
                                    }
                                }
                            }
                            else
                            {  // not isAuthd
                                // Unauthorized with no published version: the last entry is
                                // Unavailable, with a reason that depends on whether a directory
                                // group existed and whether a client copy exists; earlier entries
                                // are Obsolete.
                                if (pf.PkgVersions.Count > 0)
                                {
                                    pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable";
                                    if (pf.DidAdGroupExist)
                                    {
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable = "Exists in AD but not authorized, package does exist.";
                                    }
                                    else
                                    {
                                        if (pf.PkgVersions[pf.PkgVersions.Count - 1].cItem_appv != null)
                                        {
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable = "No AD record, is at client but not published for you.";
                                        }
                                        else
                                        {
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable = "No AD record, package does exist at package store.";
                                        }
                                    }
                                    pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;
                                    if (debug)
                                    {
                                        DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET UNAVAILABLE J" +
                                            "\n" + pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable);
                                    }
                                    for (int ix = 0; ix < pf.PkgVersions.Count - 1; ix++)
                                    {
                                        pf.PkgVersions[ix].SuitableDisplayText = "Obsolete";
                                        pf.PkgVersions[ix].FamilyBucket = FamilyBuckets.Obsolete;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[ix].DisplayName + " placed in BUCKET OBSOLETE K");
                                        }
                                    }
                                }
                                else
                                {
                                    AllPkgFamilyDisplayItem xx1 = new AllPkgFamilyDisplayItem(pf.PkgName);
                                    xx1.Version = "Unknown";
                                    xx1.SuitableDisplayText = "Package unavailable";
                                    xx1.ReasonUnavailable = "Unknown";
                                    xx1.FamilyBucket = FamilyBuckets.Unavailable;
                                    if (debug)
                                    {
                                        DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET UNAVAILABLE L");
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // One family's failure is logged, and the loop continues with the next
                        // family.
                        DumpToEventLog(1, PrintSessionId(SessionId) + " RationalizeByNamesBucketList error: " + ex.Message);
                    }
                }
            }

        /// <summary>
        /// MSIX counterpart of the bucketing above. The differences are all in the authorized,
        /// not-published case: the 64-bit test uses the package's architecture text, an unmet
        /// required dependency gives Unavailable, and a package already present as a plug-in of its
        /// dependency becomes Current instead of Available.
        /// </summary>
        private static void RationalizeByNamesBucketList(int SessionId, SortedMsixPkgFamilies PkgsSortedByName)
        {
            bool debug = true;

            // go through them, assign each to a bucket
            foreach (MsixPkgFamily pf in PkgsSortedByName.PkgFamiles)
            {
                try
                {
                    if (pf.IsAVersionPublishedGloballyOrToThisUser())
                    {
                        // i.e. it has a healthy client assignment, so does not need to be pulled in

                        if (pf.IsAuthorized)
                        {
                            // with status messages saying they match
                            foreach (AllPkgFamilyDisplayItem xx1 in pf.PkgVersions)
                            {
                                if (xx1.isPublishedGloballyOrToThisUser)
                                {
                                    if (xx1.isNewerVersionAvailable)
                                    {
                                        xx1.SuitableDisplayText = "A newer version is available.";
                                    }
                                    else
                                    {
                                        xx1.SuitableDisplayText = "The latest available version is in use.";
                                    }
                                    xx1.FamilyBucket = FamilyBuckets.Current;
                                    if (debug)
                                    {
                                        DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET CURRENT A");
                                    }
                                }
                                else
                                {
                                    if (!xx1.isNewerVersionAvailable)
                                    {
                                        xx1.SuitableDisplayText = "Available to upgrade current version.";
                                        xx1.FamilyBucket = FamilyBuckets.Upgrade;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET UPGRADE B");
                                        }
                                    }
                                    else
                                    {
                                        xx1.SuitableDisplayText = "Obsolete version";
                                        xx1.FamilyBucket = FamilyBuckets.Obsolete;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET OBSOLETE C");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // unauthorized
                            foreach (AllPkgFamilyDisplayItem xx1 in pf.PkgVersions)
                            {
                                if (xx1.isPublishedGloballyOrToThisUser)
                                {
                                    if (!xx1.didAdGroupExist)
                                    {
                                        xx1.SuitableDisplayText = "This package has no authorization (possibly deployed separately).";
                                    }
                                    else
                                    {
                                        xx1.SuitableDisplayText = "This package is no longer authorized for use.";
                                    }
                                    xx1.FamilyBucket = FamilyBuckets.Unauthorized;
                                    if (debug)
                                    {
                                        DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET UNAUTHORIZED D");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // i.e. it does not have a client assignment
                        if (pf.IsAuthorized)
                        {
                            if (pf.PkgVersions.Count > 0)
                            {
                                if (pf.PkgVersions[pf.PkgVersions.Count - 1].uItem_msix != null)
                                {
                                    // The architecture is compared without regard to case through
                                    // ToUpper, so x64 and X64 both match, while other values such
                                    // as neutral do not.
                                    if (pf.PkgVersions[pf.PkgVersions.Count - 1].uItem_msix.PkgInternalArchitecture.ToUpper().Equals("X64") && !IsThisAnX64OS)
                                    {
                                        // special case we need to do at the highest level
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable.";
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable = "Package requires 64-bit OS.";
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET UNAVAILABLE E");
                                        }
                                    }
                                    else if (pf.PkgVersions[pf.PkgVersions.Count - 1].HasUnmetRequiredDependency == true)
                                    {
                                        // Items left Unavailable for an unmet dependency are the
                                        // ones ServiceAutoApply revisits in its dependency pass.
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable.";
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable = "Package requires one or more dependent packages.";
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET UNAVAILABLE F");
                                        }
                                    }
                                    else
                                    {
                                        // Sets HasRequiredDependenciesMetAndIsActuallyPublished on
                                        // the last entry, which is read on the next step.
                                        GoFigureIfAlreadyInstalledAsAPlugIn(PkgsSortedByName, pf.PkgVersions[pf.PkgVersions.Count-1]);
                                        if (pf.PkgVersions[pf.PkgVersions.Count - 1].HasRequiredDependenciesMetAndIsActuallyPublished == true)
                                        {
                                            // installed as a plugin
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Is present as an AddOn/PlugIn/Modification Package.";
                                            // Present as a plug-in counts as Current, so
                                            // ServiceAutoApply installs nothing for it.
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Current;
                                            if (debug)
                                            {
                                                DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET AVAILABLE P");
                                            }
                                        }
                                        else
                                        {
                                            // if not present as a plugin
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Latest available version at Package Store.";
                                            pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Available;
                                            if (debug)
                                            {
                                                DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET AVAILABLE G");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Latest available version, already at client, but not published.";
                                    // With remove-missing-from-share on, a client-only MSIX copy
                                    // is Obsolete, and ServiceAutoApply may remove it for the
                                    // user.
                                    if (M_Configuration.R_Do_RemoveMissingFromShare)
                                    {
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Obsolete;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET OBSOLETE J");
                                        }
                                    }
                                    else
                                    {
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Available;
                                        if (debug)
                                        {
                                            DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET AVAILABLE H");
                                        }
                                    }
                                }
                                // All entries before the last are Obsolete, as in the App-V
                                // version.
                                for (int ix = 0; ix < pf.PkgVersions.Count - 1; ix++)
                                {
                                    pf.PkgVersions[ix].SuitableDisplayText = "Obsolete";
                                    pf.PkgVersions[ix].FamilyBucket = FamilyBuckets.Obsolete;
                                    if (debug)
                                    {
                                        DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[ix].DisplayName + " placed in BUCKET OBSOLETE I");
                                    }
                                }
                            }
                            else
                            {
                                AllPkgFamilyDisplayItem xx1 = new AllPkgFamilyDisplayItem(pf.PkgName);
                                xx1.isAssignedToUser = pf.IsAuthorizedAsUser;
                                xx1.isAssignedToMachine = pf.IsAuthorizedAsMachine;
                                xx1.isAssignedSomehow = pf.IsAuthorized;
                                xx1.didAdGroupExist = pf.DidAdGroupExist;
                                xx1.Version = "Unknown";
                                xx1.SuitableDisplayText = "Package unavailable.";
                                xx1.ReasonUnavailable = "Exists in AD but not authorized, but matching package not found anyway.";
                                xx1.FamilyBucket = FamilyBuckets.Unavailable;
                                if (debug)
                                {
                                    DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET UNAVAILABLE J");
                                }
                            }
                        }
                        else
                        {  // not isAuthd
                            if (pf.PkgVersions.Count > 0)
                            {
                                pf.PkgVersions[pf.PkgVersions.Count - 1].SuitableDisplayText = "Package unavailable";
                                if (pf.DidAdGroupExist)
                                {
                                    pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable = "Exists in AD but not authorized, package does exist.";
                                }
                                else
                                {
                                    if (pf.PkgVersions[pf.PkgVersions.Count - 1].cItem_msix != null)
                                    {
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable = "No AD record, is at client but not published for you.";
                                    }
                                    else
                                    {
                                        pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable = "No AD record, package does exist at package store.";
                                    }
                                }
                                pf.PkgVersions[pf.PkgVersions.Count - 1].FamilyBucket = FamilyBuckets.Unavailable;
                                if (debug)
                                {
                                    DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[pf.PkgVersions.Count - 1].DisplayName + " placed in BUCKET UNAVAILABLE K" +
                                        "\n" + pf.PkgVersions[pf.PkgVersions.Count - 1].ReasonUnavailable);
                                }
                                for (int ix = 0; ix < pf.PkgVersions.Count - 1; ix++)
                                {
                                    pf.PkgVersions[ix].SuitableDisplayText = "Obsolete";
                                    pf.PkgVersions[ix].FamilyBucket = FamilyBuckets.Obsolete;
                                    if (debug)
                                    {
                                        DumpToEventLog(7, PrintSessionId(SessionId) + " " + pf.PkgVersions[ix].DisplayName + " placed in BUCKET OBSOLETE L");
                                    }
                                }
                            }
                            else
                            {
                                AllPkgFamilyDisplayItem xx1 = new AllPkgFamilyDisplayItem(pf.PkgName);
                                xx1.Version = "Unknown";
                                xx1.SuitableDisplayText = "Package unavailable";
                                xx1.ReasonUnavailable = "Unknown";
                                xx1.FamilyBucket = FamilyBuckets.Unavailable;
                                if (debug)
                                {
                                    DumpToEventLog(7, PrintSessionId(SessionId) + " " + xx1.DisplayName + " placed in BUCKET UNAVAILABLE M");
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    DumpToEventLog(1, PrintSessionId(SessionId) + " RationalizeByNamesBucketList error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Decides whether an MSIX share item is already installed as a plug-in of a package it
        /// depends on. For each dependency name, it finds families with that exact name, and inside
        /// them any client copy whose plug-in list holds a package named like pkgItem's
        /// DisplayName; the first match sets the flag true and returns. Otherwise, including when
        /// there is no share item, the flag is set false, so every call overwrites it.
        /// </summary>
        private static void GoFigureIfAlreadyInstalledAsAPlugIn(SortedMsixPkgFamilies PkgsSortedByName, AllPkgFamilyDisplayItem pkgItem)
        {
            if (pkgItem.uItem_msix != null)
                { 
                foreach (UncItem_RequiredDependency_Msix dependency in pkgItem.uItem_msix.Dependencies)
                {
                    foreach (MsixPkgFamily pf  in PkgsSortedByName.PkgFamiles)
                    {
                        // Dependencies are matched to families by family name here, whereas the
                        // dependency pass in ServiceAutoApply compares full package names.
                        if (pf.PkgName.Equals(dependency.DepdencyPackageName))
                        {
                            foreach (AllPkgFamilyDisplayItem xx1 in pf.PkgVersions)
                            {
                               if(xx1.cItem_msix != null)
                                {
                                    foreach (AppxPackage a in xx1.cItem_msix.DependenciesAkaPlugins)
                                    {
                                        // For example, share item Plug lists dependency App, and
                                        // family App has a client copy whose plug-ins include a
                                        // package named Plug, so Plug is marked present.
                                        if(a.Name.Equals(pkgItem.DisplayName))
                                        {
                                            pkgItem.HasRequiredDependenciesMetAndIsActuallyPublished = true;
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            pkgItem.HasRequiredDependenciesMetAndIsActuallyPublished = false;
        }

        /// <summary>
        /// Rebuilds the connection group families: share XMLs first, then the groups the client
        /// reports, then each member package is annotated from the App-V families, then every group
        /// version gets a bucket. It must run after the App-V bucketing, whose buckets it copies.
        /// Each group or package is handled in its own try, and failures are skipped without a log
        /// entry.
        /// </summary>
        private static void RationalizeForConnGroups(int SessionId, SortedAppVPkgFamilies t_AppVPkgsSortedByName, List_UNC_AppVConnGroups UncConnGroups, List_ClientConnGroups ClientConnGroups, SortedConnectionGroupFamilies t_ConnectionGroupsSortedByName)
        {
            // blow away connCardSet
            t_ConnectionGroupsSortedByName.Clear();


            // Process all Connection Group XMLs from Share
            foreach (AppVConnGroupUNC ADcg in UncConnGroups.pList_AppV)
            {
                try
                {
                    // Families are keyed by display name and members by version id, so two XMLs
                    // with the same name and version id merge into one member whose package list
                    // comes from the first.
                    ConnectionGroupFamily conngrpf = t_ConnectionGroupsSortedByName.FindFamilyByName(ADcg.DisplayName);
                    if (conngrpf == null)
                    {
                        conngrpf = new ConnectionGroupFamily(ADcg.DisplayName, ADcg.AppConnectionGroupId);
                        t_ConnectionGroupsSortedByName.Add(conngrpf);
                    }
                    ConnectionGroupFamilyMember conngrp = conngrpf.FindMemberByVersionId(ADcg.VersionId);
                    if (conngrp == null)
                    {
                        conngrp = new ConnectionGroupFamilyMember();
                        conngrpf.Members.Add(conngrp);

                        conngrp.ConnectionGroupName = ADcg.DisplayName;
                        conngrp.ConnectionGroupId = ADcg.AppConnectionGroupId;
                        conngrp.GroupVersionId = ADcg.VersionId;
                        conngrp.GroupPriority = ADcg.Priority;

                        // Member packages are copied from the XML only when the member is first
                        // created.
                        foreach (AppVCGItem cgitem in ADcg.Packages)
                        {
                            ConnectionGroupFamilyMemberPackage cgpm = new ConnectionGroupFamilyMemberPackage();
                            cgpm.DisplayName = cgitem.DisplayName;
                            cgpm.PackageId = cgitem.PackageId;
                            cgpm.VersionId = cgitem.VersionId;
                            cgpm.IsOptionalPackage = cgitem.IsOptionalPackage;
                            cgpm.IsOptionalPackageVersion = cgitem.IsOptionalPackageVersion;

                            conngrp.Packages.Add(cgpm);
                        }
                    }
                    conngrp.GroupIsInShare = true;
                    // A folder starting with two backslashes, as a UNC path does, is joined with a
                    // backslash; anything else with a forward slash.
                    if (ADcg.FolderName.StartsWith("\\\\"))
                    {
                        conngrp.SharePath = ADcg.FolderName + "\\" + ADcg.Filename;
                    }
                    else
                    {
                        conngrp.SharePath = ADcg.FolderName + "/" + ADcg.Filename;
                    }
                }
                catch { };
            }

            // Process all Connection Groups reported by client
            foreach (ClientConnGroup_AppV ccg in ClientConnGroups.ccg_appvList)
            {
                try
                {
                    ConnectionGroupFamily conngrpf = t_ConnectionGroupsSortedByName.FindFamilyByName(ccg.DisplayName);
                    if (conngrpf == null)
                    {
                        conngrpf = new ConnectionGroupFamily(ccg.DisplayName, ccg.AppConnectionGroupId);
                        t_ConnectionGroupsSortedByName.Add(conngrpf);
                    }
                    ConnectionGroupFamilyMember conngrp = conngrpf.FindMemberByVersionId(ccg.VersionId);

                    // Unless a share XML already created this member, it exists only on the client
                    // and gets no package list.
                    if (conngrp == null)
                    {
                        // package is at client, but not in share
                        conngrp = new ConnectionGroupFamilyMember();
                        conngrpf.Members.Add(conngrp);

                        conngrp.ConnectionGroupName = ccg.DisplayName;
                        conngrp.ConnectionGroupId = ccg.AppConnectionGroupId;
                        conngrp.GroupVersionId = ccg.VersionId;
                        conngrp.GroupPriority = ccg.Priority;
                    }
                    conngrp.GroupIsAtClient = true;
                }
                catch { };
            }

            // Process all Packages against sorted Family
            foreach (ConnectionGroupFamily conngrpf in t_ConnectionGroupsSortedByName.Families)
            {
                foreach (ConnectionGroupFamilyMember conngrp in conngrpf.Members)
                {
                    foreach (ConnectionGroupFamilyMemberPackage cgpm in conngrp.Packages)
                    {
                        try
                        {
                            // Packages are matched by package id to an App-V family, then by
                            // version id to one version; that version's bucket is copied so the
                            // group bucket can be derived from its members.
                            AppVPkgFamily pkgFamily = t_AppVPkgsSortedByName.FindFamilyByPackageId(cgpm.PackageId);
                            if (pkgFamily != null)
                            {
                                cgpm.IsPackageKnown = true;
                                cgpm.IsPackageAssignedToUser = pkgFamily.IsAuthorizedAsUser;
                                cgpm.IsPackageAssignedToMachine = pkgFamily.IsAuthorizedAsMachine;
                                cgpm.IsPackageAssignedAnyway = pkgFamily.IsAuthorized;

                                AllPkgFamilyDisplayItem pfdi = pkgFamily.FindPFDI_byVersionId(cgpm.VersionId);
                                if (pfdi != null)
                                {
                                    cgpm.IsPackageVersionKnown = true;
                                    cgpm.IsPackageVersionAtClient = pfdi.isAtClient;
                                    cgpm.IsPackageVersionPublishedGloballyOrToThisUser = pfdi.isPublishedGloballyOrToThisUser;
                                    cgpm.IsPackageVersionPublishedToMachine = pfdi.isPublishedGlobally;
                                    cgpm.PackageBucket = pfdi.FamilyBucket;
                                }
                                else
                                {
                                    // An optional package or optional version that is not found
                                    // counts as NotRequired; a required one keeps whatever
                                    // PackageBucket it already held.
                                    if (cgpm.IsOptionalPackageVersion || cgpm.IsOptionalPackage)
                                    {
                                        cgpm.PackageBucket = FamilyBuckets.NotRequired;
                                    }
                                }
                            }
                            else if (cgpm.IsOptionalPackage)
                            {
                                cgpm.PackageBucket = FamilyBuckets.NotRequired;
                            }
                        }
                        catch { };
                    }
                }
            }

            // Process all Packages stati to Group
            foreach (ConnectionGroupFamily conngrpf in t_ConnectionGroupsSortedByName.Families)
            {
                foreach (ConnectionGroupFamilyMember conngrp in conngrpf.Members)
                {
                    int countAvailable = 0;
                    int countCurrent = 0;
                    int countUpgrade = 0;
                    int countUnauthorized = 0;
                    int countUnavailable = 0;
                    int countPreviousVersionExistsJustClearIt = 0;
                    int countNotRequired = 0;
                    // For example, buckets Current, Current and Upgrade give Upgrade, while
                    // Current and NotRequired give Available, because only 1 of 2 is Current.
                    foreach (ConnectionGroupFamilyMemberPackage pkg in conngrp.Packages)
                    {
                        switch (pkg.PackageBucket)
                        {
                            case FamilyBuckets.Available:
                                countAvailable++;
                                break;
                            case FamilyBuckets.Current:
                                countCurrent++;
                                break;
                            case FamilyBuckets.Obsolete:
                                countPreviousVersionExistsJustClearIt++;
                                break;
                            case FamilyBuckets.Unauthorized:
                                countUnauthorized++;
                                break;
                            case FamilyBuckets.Unavailable:
                                countUnavailable++;
                                break;
                            case FamilyBuckets.Upgrade:
                                countUpgrade++;
                                break;
                            case FamilyBuckets.NotRequired:
                                countNotRequired++;
                                break;
                        }
                    }
                    {
                        ConnGroupBuckets bk;
                        // Groups in the share take a bucket from their packages in this priority:
                        // any Unavailable or Obsolete package makes the group Unavailable, then
                        // any Unauthorized, then any Upgrade, then all Current gives Current, and
                        // otherwise Available. Groups no longer in the share are Unauthorized
                        // whether or not the client has them. A group with no packages has 0 of 0
                        // Current and becomes Current.
                        if (conngrp.GroupIsAtClient)
                        {
                            if (conngrp.GroupIsInShare)
                            {
                                if (countUnavailable > 0 || countPreviousVersionExistsJustClearIt > 0)
                                    bk = ConnGroupBuckets.Unavailable;
                                else if (countUnauthorized > 0)
                                    bk = ConnGroupBuckets.Unauthorized;
                                else if (countUpgrade > 0)
                                    bk = ConnGroupBuckets.Upgrade;
                                else if (countCurrent == conngrp.Packages.Count)
                                    bk = ConnGroupBuckets.Current;
                                else
                                    bk = ConnGroupBuckets.Available;
                            }
                            else
                            {
                                // manipulated in client, but not in share any longer
                                bk = ConnGroupBuckets.Unauthorized;
                            }
                        }
                        else if (conngrp.GroupIsInShare)
                        {
                            if (countUnavailable > 0 || countPreviousVersionExistsJustClearIt > 0)
                                bk = ConnGroupBuckets.Unavailable;
                            else if (countUnauthorized > 0)
                                bk = ConnGroupBuckets.Unauthorized;
                            else if (countUpgrade > 0)
                                bk = ConnGroupBuckets.Upgrade;
                            else if (countCurrent == conngrp.Packages.Count)
                                bk = ConnGroupBuckets.Current;
                            else
                                bk = ConnGroupBuckets.Available;
                        }
                        else
                        {
                            // not in share, not at client
                            bk = ConnGroupBuckets.Unauthorized;
                        }
                        // ProcessConnectionGroups acts only on Available, Upgrade and Current, so
                        // the bucket set here decides whether the group is touched at all.
                        conngrp.GroupMemberBucket = bk;
                        DumpToEventLog(13, PrintSessionId(SessionId) + " Group " + conngrp.ConnectionGroupName + " bucket=" + conngrp.GroupMemberBucket.ToString());
                    }
                }
            }
        }

        #endregion rationalize logic



    }
}
