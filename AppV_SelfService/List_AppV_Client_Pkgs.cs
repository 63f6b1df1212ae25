/*
 * Runs the App-V cmdlet Get-AppvClientPackage -All in a new PowerShell runspace and turns each
 * returned package object into a PkgItem_AppV in the public list pList_AppV. The constructor fills
 * the list at once, and GetCollection_AppV can be called again to rebuild it. The command text and
 * either a count summary or an error message are left in TheCommand_AppV and TheResult_AppV.
 * Progress is written through AppVSelfService.DumpToEventLog, tagged with the session id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace AppV_SelfService
{
    public class List_AppV_Client_Pkgs
    {
        public List<PkgItem_AppV> pList_AppV = new List<PkgItem_AppV>();
        public string TheCommand_AppV = "";
        public string TheResult_AppV = "";
        /// <summary>
        /// The constructor discards the bool result, so a failure shows only in TheResult_AppV and
        /// a short or empty list.
        /// </summary>
        public List_AppV_Client_Pkgs(int SessionId)
        {
            GetCollection_AppV(SessionId);
        }
        /// <summary>
        /// Returns false when the runspace, the invocation or reading a required property throws;
        /// the list then keeps the packages added before the exception.
        /// </summary>
        public bool GetCollection_AppV(int SessionId)
        {
            bool RetVal = true;
            // Clearing first keeps repeated calls from duplicating entries.
            pList_AppV.Clear();
            try
            {
                AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " Begin Client Collection");

                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();

                Command LcmdAppV = new Command("Get-AppvClientPackage");
                LcmdAppV.Parameters.Add("-All");
                pipeline.Commands.Add(LcmdAppV);
                // Parameters[0] is the -All switch added just above, so the text becomes
                // "Get-AppvClientPackage -All".
                TheCommand_AppV = LcmdAppV.CommandText + " " + LcmdAppV.Parameters[0].Name;
                AppVSelfService.DumpToEventLog(9, AppVSelfService.PrintSessionId(SessionId) + " run " + TheCommand_AppV);
                Collection<PSObject> PSOutput = pipeline.Invoke();
                AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " DetermineIfPkgDeployed_ViaPS:  num results=" + PSOutput.Count);
                // For example, three objects give "3 Packages returned."; the catch below replaces
                // this with the exception message.
                TheResult_AppV = PSOutput.Count + " Packages returned.";
                foreach (PSObject result in PSOutput)
                {
                    AppVSelfService.DumpToEventLog(9, AppVSelfService.PrintSessionId(SessionId) + " Client Pkg Item read");
                    PkgItem_AppV appvPkg = new PkgItem_AppV();
                    // These four reads are not guarded, so a missing member or null value throws
                    // and ends the whole loop through the outer catch.
                    appvPkg.Name = result.Members["Name"].Value.ToString();
                    appvPkg.PackageId = result.Members["PackageId"].Value.ToString();
                    appvPkg.VersionId = result.Members["VersionId"].Value.ToString();
                    appvPkg.Version = result.Members["Version"].Value.ToString();
                    // Each optional value is converted in its own try, so a missing or
                    // unconvertible value leaves that field at its default while the rest of the
                    // package is still read.
                    try { appvPkg.IsPublishedToUser = Convert.ToBoolean(result.Members["IsPublishedToUser"].Value); } catch { }
                    try { appvPkg.IsPublishedGlobally = Convert.ToBoolean(result.Members["IsPublishedGlobally"].Value); } catch { }
                    try { appvPkg.InUse = Convert.ToBoolean(result.Members["InUse"].Value); }
                    catch { }
                    try { appvPkg.PackageSize = Convert.ToUInt32(result.Members["PackageSize"].Value); }
                    catch { }
                    try { appvPkg.PercentLoaded = Convert.ToUInt32(result.Members["PercentLoaded"].Value); }
                    catch { }
                    try { appvPkg.IsLoading = Convert.ToBoolean(result.Members["IsLoading"].Value); }
                    catch { }
                    try { appvPkg.HasAssetIntelligence = Convert.ToBoolean(result.Members["HasAssetIntelligence"].Value); }
                    catch { }

                    try { appvPkg.UNCPath = result.Members["Path"].Value.ToString(); }
                    catch { appvPkg.UNCPath = ""; }

                    // Two-character code: U then G, with a space for each flag that is false;
                    // published only globally gives " G", both gives "UG".
                    string PubState;
                    if (appvPkg.IsPublishedToUser) PubState = "U"; else PubState = " ";
                    if (appvPkg.IsPublishedGlobally) PubState += "G"; else PubState += " ";
                    appvPkg.PubState = PubState;

                    try
                    {
                        // These calls invoke methods on the package object itself; a failure
                        // leaves the cached file name unset.
                        object objCfgFileName = result.Methods["GetDynamicDeploymentConfigurationPath"].Invoke();
                        appvPkg.Cached_DeploymentCfgFileName = objCfgFileName.ToString();

                    }
                    catch { }
                    try
                    {
                        // The argument true fills the global field, and false below fills the
                        // per-user one.
                        object objUsrFileName = result.Methods["GetDynamicUserConfigurationPath"].Invoke(true);
                        appvPkg.Cached_UserCfgFileName_Global = objUsrFileName.ToString();

                    }
                    catch { }
                    try
                    {
                        object objUsrFileName = result.Methods["GetDynamicUserConfigurationPath"].Invoke(false);
                        appvPkg.Cached_UserCfgFileName_User = objUsrFileName.ToString();

                    }
                    catch { }

                    // Items from this list are marked as present at the client, with the content
                    // store and connection group flags starting false.
                    appvPkg.IsAtClient = true;
                    appvPkg.IsInContentStore = false;
                    appvPkg.IsInAnyConnGroup = false;
                    pList_AppV.Add(appvPkg);
                    AppVSelfService.DumpToEventLog(5, AppVSelfService.PrintSessionId(SessionId) + "Client  App-V Pkg Item added to list " + appvPkg.Name + " Version " + appvPkg.Version);

                }
            }
            catch (Exception e)
            {
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + "ClientPkg ERROR = " + e.Message);
                TheResult_AppV = e.Message;
                RetVal = false;
            }
            return RetVal;
        }
    }
}
