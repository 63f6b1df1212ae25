/*
 * Reads the App-V connection groups known to the local client and keeps them for lookup.
 * List_ClientConnGroups runs the PowerShell cmdlet Get-AppvClientConnectionGroup with -All in a
 * new runspace and turns each returned object into a ClientConnGroup_AppV. The list is rebuilt on
 * every call to GetCollection. TheCommand and TheResult record the text of the command and its
 * outcome for display. AppVConnGroupUNC and AppVCGItem describe a connection group file found in a
 * folder, together with its package entries.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace AppV_SelfService
{
    public class ClientConnGroup_AppV
    {
        /// <summary>
        /// All four flags start false, so any flag that GetCollection cannot read or convert stays
        /// false.
        /// </summary>
        public ClientConnGroup_AppV()
        {
            this.IsEnabledToUser = false;
            this.IsEnabledGlobally = false;
            this.InUse = false;
            this.InUseByCurrentUser = false;
        }

        public string DisplayName { get; set; }
        public string AppConnectionGroupId { get; set; }
        public string VersionId { get; set; }
        public string Priority { get; set; }
        public bool IsEnabledToUser { get; set; }
        public bool IsEnabledGlobally { get; set; }
        public bool InUse { get; set; }
        public bool InUseByCurrentUser { get; set; }
   }

    /// <summary>
    /// One package entry of a connection group, kept in AppVConnGroupUNC.Packages.
    /// </summary>
    public class AppVCGItem
    {
        public string DisplayName;
        public string PackageId;
        public string VersionId;
        public bool IsOptionalPackage;
        public bool IsOptionalPackageVersion;
    }

    public class AppVConnGroupUNC
    {
        public string FolderName { get; set; }
        public string Filename { get; set; }
        public string DisplayName { get; set; }
        public string AppConnectionGroupId { get; set; }
        public string VersionId { get; set; }
        public string Priority { get; set; }

        public List<AppVCGItem> Packages = new List<AppVCGItem>();

        /// <summary>
        /// Only the folder and file name are set here; the group identity fields and Packages are
        /// filled in by the caller.
        /// </summary>
        public AppVConnGroupUNC(string urifolder, string filename)
        {
            this.FolderName = urifolder;
            this.Filename = filename;
        }

        /// <summary>
        /// Always equals the current number of entries in Packages, so it changes as entries are
        /// added.
        /// </summary>
        public int CountOfPackages
        {
            get
            {
                return this.Packages.Count;
            }
        }
    }

    public class List_ClientConnGroups
    {
        public List<ClientConnGroup_AppV> ccg_appvList = new List<ClientConnGroup_AppV>();

        /// <summary>
        /// Set by GetCollection to the command text it ran, for example
        /// "Get-AppvClientConnectionGroup -All".
        /// </summary>
        public string TheCommand = "";
        /// <summary>
        /// Holds either a count message such as "3 Groups returned." or the message of the
        /// exception that stopped the collection.
        /// </summary>
        public string TheResult = "";

        /// <summary>
        /// The success flag returned by GetCollection is discarded, so callers must read TheResult
        /// or ccg_appvList to know the outcome.
        /// </summary>
        public List_ClientConnGroups(int SessionId)
        {
            GetCollection(SessionId);
        }

        /// <summary>
        /// Returns false only when an exception reaches the outer catch; groups added before that
        /// point stay in the list.
        /// </summary>
        public bool GetCollection(int SessionId)
        {
            bool bSuccess = true;

            // Clearing first means a repeated call replaces the earlier contents rather than
            // adding to them.
            ccg_appvList.Clear();

            try
            {
                AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " Begin Client ConnGroup Collection");
                // Each call creates and opens its own runspace from a default configuration before
                // building the pipeline.
                RunspaceConfiguration rsConfig = RunspaceConfiguration.Create();
                Runspace r = RunspaceFactory.CreateRunspace(rsConfig);
                r.Open();
                Pipeline pipeline = r.CreatePipeline();

                Command c_clientPkgs = new Command("Get-AppvClientConnectionGroup");
                c_clientPkgs.Parameters.Add("-All");
                pipeline.Commands.Add(c_clientPkgs);
                // Parameters[0] is the "-All" switch added just above, so the recorded text is the
                // cmdlet name, a space, then "-All".
                this.TheCommand = c_clientPkgs.CommandText + " " + c_clientPkgs.Parameters[0].Name;

                AppVSelfService.DumpToEventLog(9, AppVSelfService.PrintSessionId(SessionId) + " run " + this.TheCommand);
                Collection<PSObject> results = pipeline.Invoke();

                AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " DetermineIfAppVConnGroupDeployed_ViaPS:  num results=" + results.Count.ToString());
                this.TheResult = results.Count.ToString()+" Groups returned.";
                foreach (PSObject result in results)
                {
                    AppVSelfService.DumpToEventLog(9, AppVSelfService.PrintSessionId(SessionId) + " Client AppVConnGroup Item read");
                    ClientConnGroup_AppV ccg_appv = new ClientConnGroup_AppV();

                    // These four members are read without a guard, so a result lacking one of
                    // them, or holding a null value, throws into the outer catch and ends the
                    // collection.
                    ccg_appv.DisplayName = result.Members["Name"].Value.ToString();
                    ccg_appv.AppConnectionGroupId = result.Members["GroupId"].Value.ToString();
                    ccg_appv.VersionId = result.Members["VersionId"].Value.ToString();
                    ccg_appv.Priority = result.Members["Priority"].Value.ToString();

                    // Each flag sits in its own try, so a missing or unconvertible value leaves
                    // only that flag at its default false and the group is still added.
                    try
                    {
                        ccg_appv.IsEnabledToUser = System.Convert.ToBoolean(result.Members["IsEnabledToUser"].Value);
                    }
                    catch { }
                    try
                    {
                        ccg_appv.IsEnabledGlobally = System.Convert.ToBoolean(result.Members["IsEnabledGlobally"].Value);
                    }
                    catch { }                    
                    try
                    {
                        ccg_appv.InUse = System.Convert.ToBoolean(result.Members["InUse"].Value);
                    }
                    catch { }
                    try
                    {
                        ccg_appv.InUseByCurrentUser = System.Convert.ToBoolean(result.Members["InUseByCurrentUser"].Value);
                    }
                    catch { }

                    ccg_appvList.Add(ccg_appv);

                    AppVSelfService.DumpToEventLog(5, AppVSelfService.PrintSessionId(SessionId) + " AppV Client ConnGroup Item added " + ccg_appv.DisplayName);
                }
            }
            catch (Exception ex1)
            {
                // The exception message replaces the count text in TheResult, so a caller sees why
                // the collection stopped.
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " ClientConnGroup_AppV ERROR = " + ex1.Message);
                this.TheResult = ex1.Message;
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Returns the first group whose GroupId and VersionId both match, or null when none does
        /// or the list is empty.
        /// </summary>
        public ClientConnGroup_AppV FindClientConnGroupByIds(string GroupId, string VersionId)
        {
            ClientConnGroup_AppV ret = null;

            foreach (ClientConnGroup_AppV item in this.ccg_appvList)
            {
                try
                {
                    // String.Equals here is ordinal and case-sensitive, so "ABC" does not match
                    // "abc"; an item with a null id throws, the empty catch swallows it, and the
                    // scan moves on to the next item.
                    if (item.AppConnectionGroupId.Equals(GroupId) == true && item.VersionId.Equals(VersionId) == true)
                    {
                        return item;
                    }
                }
                catch { }
            }
            return ret;
        }
    }
}
