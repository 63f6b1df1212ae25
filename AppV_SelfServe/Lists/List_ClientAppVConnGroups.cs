/*
 * Reads every connection group the App-V client knows by running Get-AppvClientConnectionGroup
 * -All in a fresh PowerShell runspace, then turns each result object into a ClientConnGroup_AppV
 * in ccg_appvList. All work happens in the constructor, and errors are logged rather than thrown,
 * so a caller may get a partial or empty list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using AppV_SelfServe.Classes;

namespace AppV_SelfServe.Lists
{
    /// <summary>
    /// The connection groups on this App-V client (Get-AppvClientConnectionGroup -All).
    /// </summary>
    public class List_ClientAppVConnGroups
    {
        public List<ClientConnGroup_AppV> ccg_appvList = new List<ClientConnGroup_AppV>();

        public List_ClientAppVConnGroups()
        {
            try
            {
                MainWindow.DumpToEventlog(8, "Begin Client ConnGroup Collection");
                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();
                Command getGroups = new Command("Get-AppvClientConnectionGroup");
                getGroups.Parameters.Add("-All");
                pipeline.Commands.Add(getGroups);
                Collection<PSObject> results = pipeline.Invoke();
                MainWindow.DumpToEventlog(8, "DetermineIfAppVConnGroupDeployed_ViaPS:  num results=" + results.Count.ToString());
                foreach (PSObject result in results)
                {
                    ClientConnGroup_AppV ccg_appv = new ClientConnGroup_AppV();
                    // Name, GroupId, VersionId and Priority are required. A missing or null value
                    // throws, ends the loop in the outer catch, and keeps only the groups added
                    // before it. Priority is stored as text.
                    ccg_appv.DisplayName = result.Members["Name"].Value.ToString();
                    ccg_appv.AppConnectionGroupId = result.Members["GroupId"].Value.ToString();
                    ccg_appv.VersionId = result.Members["VersionId"].Value.ToString();
                    ccg_appv.Priority = result.Members["Priority"].Value.ToString();
                    // Each flag is read in its own try, so a bad value leaves only that field
                    // unchanged. A null value converts to false.
                    try { ccg_appv.IsEnabledToUser = Convert.ToBoolean(result.Members["IsEnabledToUser"].Value); } catch { }
                    try { ccg_appv.IsEnabledGlobally = Convert.ToBoolean(result.Members["IsEnabledGlobally"].Value); } catch { }
                    try { ccg_appv.InUse = Convert.ToBoolean(result.Members["InUse"].Value); } catch { }
                    try { ccg_appv.InUseByCurrentUser = Convert.ToBoolean(result.Members["InUseByCurrentUser"].Value); } catch { }
                    ccg_appvList.Add(ccg_appv);
                    MainWindow.DumpToEventlog(5, "AppV Client ConnGroup Item added " + ccg_appv.DisplayName);
                }
                runspace.Close();
            }
            catch (Exception ex)
            {
                MainWindow.DumpToEventlog(1, "ClientConnGroup_AppV ERROR = " + ex.Message);
            }
        }
    }
}
