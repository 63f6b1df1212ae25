/*
 * Builds a list of MSIX packages installed for the account this process runs as, by running
 * Get-AppXPackage twice in in-process PowerShell runspaces. The constructor fills the list at
 * once, and GetCollection_Msix can be called again to rebuild it from empty. The first pass adds
 * every package, each one preceded by one entry per dependency. The second pass is filtered to
 * optional packages and adds only those whose display name is not already listed. TheCommand_Msix
 * and TheResult_Msix end up describing the last pass that ran.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace AppV_SelfService
{
    public class List_Msix_Client_Pkgs
    {
        #region Class_Members

        /// <summary>
        /// Filled by GetCollection_Msix. It can hold repeated entries, because a dependency shared
        /// by several packages is added once per parent in the first pass.
        /// </summary>
        public List<PkgItem_Msix> pList_Msix = new List<PkgItem_Msix>();
        public string TheCommand_Msix = "";
        /// <summary>
        /// Holds either a count message or, after a failure, the exception text. The optional pass
        /// overwrites whatever the first pass left here.
        /// </summary>
        public string TheResult_Msix = "";
        #endregion

        #region Constructor
        public List_Msix_Client_Pkgs(
            int SessionId
            )
        {
            // SessionId is only used to tag log messages; the query itself is not tied to that
            // session.
            GetCollection_Msix(SessionId);
        }
        #endregion

        #region Support_Functions
        /// <summary>
        /// Issue powershell command "Get-AppXPackage" to get the list of MSIX packages on the client
        /// Filter results to populate PkgItem_Msix values
        /// </summary>
        /// <param name="SessionId"></param>
        /// <returns></returns>
        public bool GetCollection_Msix(
            int SessionId   // session of logged in user
            )
        {
            // Stays true unless either pass throws. A failure in the first pass still lets the
            // optional pass run, and the method then returns false even if that pass succeeds.
            bool retval = true;

            // Clearing first means a repeat call rebuilds the list rather than appending to it.
            pList_Msix.Clear();

            // MSIX single user
            try
            {
                AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " Begin Client Msix Collection");

                // Without a -User parameter, Get-AppXPackage reports packages for the account that
                // runs this process.
                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();
                Command commandGetPackages = new Command("Get-AppXPackage");
                pipeline.Commands.Add(commandGetPackages);
                TheCommand_Msix = commandGetPackages.CommandText;
                AppVSelfService.DumpToEventLog(9, AppVSelfService.PrintSessionId(SessionId) + " run " + TheCommand_Msix);
                // Invoke runs synchronously and returns one PSObject per package; the members read
                // below are looked up by name on each one.
                Collection<PSObject> results = pipeline.Invoke();
                AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " DetermineIfPkgDeployed_ViaPS:  num results=" + results.Count.ToString());
                TheResult_Msix = results.Count.ToString() + " Packages returned.";

                foreach (PSObject outputItem in results)
                {
                    AppVSelfService.DumpToEventLog(9, AppVSelfService.PrintSessionId(SessionId) + " Client Msix Pkg Item read");
                    PkgItem_Msix item = new PkgItem_Msix();
                    // If Name, PackageFullName, PackageFamilyName, Version or Architecture is
                    // missing or null, ToString throws and the outer catch ends the whole first
                    // pass, keeping the entries added so far.
                    item.PackageDisplayName = outputItem.Members["Name"].Value.ToString();
                    AppVSelfService.DumpToEventLog(10, AppVSelfService.PrintSessionId(SessionId) + "ClientPkg Msix Item name " + item.PackageDisplayName);

                    item.PackageFullName = outputItem.Members["PackageFullName"].Value.ToString();
                    item.PackageFamilyName = outputItem.Members["PackageFamilyName"].Value.ToString();
                    item.Version = outputItem.Members["Version"].Value.ToString();
                    item.Architecture = outputItem.Members["Architecture"].Value.ToString();
                    // InstallLocation alone is optional: a missing or null value becomes an empty
                    // string and the package is still listed.
                    try
                    {
                        item.InstallLocation = outputItem.Members["InstallLocation"].Value.ToString();
                    }
                    catch
                    {
                        item.InstallLocation = "";
                    }

                    // Dependent Packages, aka Plugins
                    try
                    {
                        // The cast throws when Dependencies holds anything other than an
                        // AppxPackage array. That is logged, and the parent package is still added
                        // below.
                        Microsoft.Windows.Appx.PackageManager.Commands.AppxPackage[] plugIns =
                            (Microsoft.Windows.Appx.PackageManager.Commands.AppxPackage[])outputItem.Members["Dependencies"].Value;
                        if (plugIns != null && plugIns.Length > 0)
                        {
                            foreach (Microsoft.Windows.Appx.PackageManager.Commands.AppxPackage datum in plugIns)
                            {
                                AppVSelfService.DumpToEventLog(10, AppVSelfService.PrintSessionId(SessionId) + "ClientPkg Msix Dependency Item read " + datum.Name);
                                item.DependenciesAkaPlugins.Add(datum);

                                /// dependencies or plugins need to be surfaced in the pList_Msix list too
                                PkgItem_Msix plugInPkg = new PkgItem_Msix();
                                // Each dependency becomes its own list entry, added before its
                                // parent, so a package with two dependencies yields three entries.
                                // The dependency takes the parent's architecture rather than its
                                // own.
                                plugInPkg.PackageDisplayName = datum.Name;
                                plugInPkg.PackageFamilyName = datum.PackageFamilyName;
                                plugInPkg.PackageFullName = datum.PackageFullName;
                                plugInPkg.Version = datum.Version;
                                plugInPkg.InstallLocation = datum.InstallLocation;
                                plugInPkg.Architecture = item.Architecture;
                                plugInPkg.IsAtClient = true;
                                plugInPkg.IsPublishedToUser = true;
                                pList_Msix.Add(plugInPkg);

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + "ClientPkg Msix Dependency ERROR = " + ex.Message);
                    }
                    item.IsAtClient = true;
                    item.IsPublishedToUser = true;

                    pList_Msix.Add(item);
                    AppVSelfService.DumpToEventLog(5, AppVSelfService.PrintSessionId(SessionId) + "Client  Msix Pkg Item added to list " + item.PackageDisplayName +
                        " Version " + item.Version);

                }
            }
            catch (Exception e)
            {
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + "ClientPkg Msix ERROR = " + e.Message);
                TheResult_Msix = e.Message;
                retval = false;
            }

            // try again to get installed optional msix pkgs
            // OPTIONAL packages - just add the on to the list if not a duplicate
            try
            {
                AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " Begin Client Msix 'Optional' Collection");

                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();
                Pipeline pipeline = runspace.CreatePipeline();
                Command commandGetPackages = new Command("Get-AppXPackage");
                // CommandText holds only the command name, so the logged command text does not
                // show this Optional filter.
                commandGetPackages.Parameters.Add("-PackageTypeFilter", "Optional");
                pipeline.Commands.Add(commandGetPackages);
                TheCommand_Msix = commandGetPackages.CommandText;
                AppVSelfService.DumpToEventLog(9, AppVSelfService.PrintSessionId(SessionId) + " run " + TheCommand_Msix);
                Collection<PSObject> results = pipeline.Invoke();
                AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " DetermineIfPkgDeployed_ViaPS:  num results=" + results.Count.ToString());
                // When this pass succeeds, it overwrites any error message left in TheResult_Msix
                // by the first pass.
                TheResult_Msix = results.Count.ToString() + " Packages returned.";

                foreach (PSObject outputItem in results)
                {
                    PkgItem_Msix item = new PkgItem_Msix();
                    item.PackageDisplayName = outputItem.Members["Name"].Value.ToString();
                    AppVSelfService.DumpToEventLog(10, AppVSelfService.PrintSessionId(SessionId) + "ClientPkg Msix Optional Item name " + item.PackageDisplayName);

                    // Duplicates are judged by display name alone, against everything listed so
                    // far, including dependency entries; version and architecture are not
                    // compared. A name match skips the package entirely.
                    bool check_dups = false;
                    foreach (PkgItem_Msix chk in pList_Msix)
                    {
                        if (chk.PackageDisplayName.Equals(item.PackageDisplayName))
                        {
                            check_dups = true;
                            break;
                        }
                    }
                    if (!check_dups)
                    {
                        // Only non-duplicates read the remaining members, so a missing member on a
                        // skipped package cannot throw.
                        item.PackageFullName = outputItem.Members["PackageFullName"].Value.ToString();
                        item.PackageFamilyName = outputItem.Members["PackageFamilyName"].Value.ToString();
                        item.Version = outputItem.Members["Version"].Value.ToString();
                        item.Architecture = outputItem.Members["Architecture"].Value.ToString();
                        try
                        {
                            item.InstallLocation = outputItem.Members["InstallLocation"].Value.ToString();
                        }
                        catch
                        {
                            item.InstallLocation = "";
                        }
                        item.IsAtClient = true;
                        item.IsPublishedToUser = true;


                        pList_Msix.Add(item);
                        AppVSelfService.DumpToEventLog(5, AppVSelfService.PrintSessionId(SessionId) + "Client  Msix Pkg Optional Item added to list " + item.PackageDisplayName +
                            " Version " + item.Version);
                    }

                }
            }
            catch (Exception e)
            {
                // A failure here leaves the first pass's entries in place and only marks the call
                // as failed.
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + "ClientPkg Msix Optional ERROR = " + e.Message);
                TheResult_Msix = e.Message;
                retval = false;
            }
            return retval;
        }
        #endregion
    }
    }
