/*
 * Collects the packages installed on this client by running PowerShell cmdlets in a local runspace
 * and turning each returned object into a package item. GetAppVCollection fills pList_AppV from
 * Get-AppvClientPackage -All. GetMsixCollection fills pList_Msix from Get-AppxPackage, adding each
 * dependency as its own entry ahead of the package that lists it. Both methods write the command
 * text to TheCommand and a count or an exception message to TheResult, and return false only when
 * an exception reaches their outer catch. The lists are only appended to, so calling a method
 * twice on one instance adds every item again.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using AppV_SelfServe.Classes;
using Microsoft.Windows.Appx.PackageManager.Commands;
using System.Collections.ObjectModel;

namespace AppV_SelfServe.Lists
{
    /// <summary>
    /// Callers run one or both Get methods and then read the public lists and the two strings.
    /// </summary>
    class List_All_Client_Pkgs
    {
        /// <summary>
        /// Filled by GetAppVCollection in the order the cmdlet returns the packages.
        /// </summary>
        public System.Collections.Generic.List<PkgItem_AppV> pList_AppV = new System.Collections.Generic.List<PkgItem_AppV>();
        /// <summary>
        /// Filled by GetMsixCollection; dependency entries come before the package that declared
        /// them.
        /// </summary>
        public System.Collections.Generic.List<PkgItem_Msix> pList_Msix = new System.Collections.Generic.List<PkgItem_Msix>();
        public string TheCommand = "";
        /// <summary>
        /// Stays empty until a Get method runs.
        /// </summary>
        public string TheResult = "";

        public List_All_Client_Pkgs()
        {
            this.pList_AppV.Clear();
            this.pList_Msix.Clear();
        }

        //***********************************************************************************************************************
        // Source:  calls PowerShell Get-AppvClientPackage
        //          property type are all strings and conversions to bool and other types are made 
        // ThePkgType, PackageId,Name (appCode),VersionId, Version, IntegrationMode, IsPublishedToUser, IsPublishedGlobally, InUse, PackageSize, PercentLoaded, IsLoading, HasAssetIntelligence

        public bool GetAppVCollection()
        {
            // Becomes false only in the outer catch.
            bool ret = true;
            try
            {
                MainWindow.DumpToEventlog(8, "Begin Client Collection");
                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();
                MainWindow.DumpToEventlog(9, "Runspace open");

                Pipeline pipeline = runspace.CreatePipeline();
                MainWindow.DumpToEventlog(9, "Pipeline created");

                Command GetPkgs = new Command("Get-AppvClientPackage");
                // The parameter is added by name with no value, so it acts as a switch, and
                // TheCommand reads "Get-AppvClientPackage -All".
                GetPkgs.Parameters.Add("-All");
                pipeline.Commands.Add(GetPkgs);
                this.TheCommand = GetPkgs.CommandText + " " + GetPkgs.Parameters[0].Name;

                MainWindow.DumpToEventlog(9, "Readytorun");
                // Invoke runs synchronously; a terminating error jumps to the outer catch before
                // any item is added.
                Collection<PSObject> PSOutput = pipeline.Invoke();
                MainWindow.DumpToEventlog(8, "DetermineIfPkgDeployed_ViaPS:  num results=" + PSOutput.Count.ToString());
                // For example, 12 returned objects give "12 Packages returned."
                this.TheResult = PSOutput.Count.ToString() + " Packages returned.";

                PkgItem_AppV it;
                foreach (PSObject result in PSOutput)
                {
                    MainWindow.DumpToEventlog(9, "Client Pkg Item read");
                    it = new PkgItem_AppV();
                    // These four properties are read without a guard, so a missing member or null
                    // value ends the whole collection in the outer catch, and items already added
                    // stay in the list.
                    it.Name = result.Members["Name"].Value.ToString();
                    it.PackageId = result.Members["PackageId"].Value.ToString();
                    it.VersionId = result.Members["VersionId"].Value.ToString();
                    it.Version = result.Members["Version"].Value.ToString();
                    // Each conversion has its own empty catch, so a failed conversion leaves that
                    // field unset here and the item is still added.
                    try { it.IsPublishedToUser = System.Convert.ToBoolean(result.Members["IsPublishedToUser"].Value); } catch { };
                    try { it.IsPublishedGlobally = System.Convert.ToBoolean(result.Members["IsPublishedGlobally"].Value); } catch { };
                    try { it.InUse = System.Convert.ToBoolean(result.Members["InUse"].Value); } catch { };
                    try { it.PackageSize = System.Convert.ToUInt32(result.Members["PackageSize"].Value); } catch { };
                    try { it.PercentLoaded = System.Convert.ToUInt32(result.Members["PercentLoaded"].Value); } catch { };
                    try { it.IsLoading = System.Convert.ToBoolean(result.Members["IsLoading"].Value); } catch { };
                    try { it.HasAssetIntelligence = System.Convert.ToBoolean(result.Members["HasAssetIntelligence"].Value); } catch { };
                    try { it.UNCPath = result.Members["Path"].Value.ToString(); } catch { it.UNCPath = ""; }

                    // PubState is two characters: U or a space, then G or a space. User only gives
                    // "U ", global only gives " G", both give "UG" and neither gives two spaces.
                    string s1;
                    if (it.IsPublishedToUser)
                        s1 = "U";
                    else
                        s1 = " ";
                    if (it.IsPublishedGlobally)
                        s1 = s1 + "G";
                    else
                        s1 = s1 + " ";
                    it.PubState = s1;

                    try
                    {
                        // The method is called on the PowerShell object by name. Any failure,
                        // including a null return, leaves the cached name unset.
                        object ret0 = result.Methods["GetDynamicDeploymentConfigurationPath"].Invoke();
                        it.Cached_DeploymentCfgFileName = ret0.ToString();
                    }
                    catch { };
                    try
                    {
                        // The result with argument true is stored as the Global file name, and the
                        // result with false, below, as the User file name.
                        object[] args1 = new object[] { (Object)(true) };
                        object ret1 = result.Methods["GetDynamicUserConfigurationPath"].Invoke(args1);
                        it.Cached_UserCfgFileName_Global = ret1.ToString();
                    }
                    catch { };
                    try
                    {
                        object[] args2 = new object[] { (Object)(false) };
                        object ret2 = result.Methods["GetDynamicUserConfigurationPath"].Invoke(args2);
                        it.Cached_UserCfgFileName_User = ret2.ToString();
                    }
                    catch { };
                    // These location flags are fixed here: the item was found on the client, and
                    // this method links it to no content store or connection group.
                    it.IsAtClient = true;
                    it.IsInContentStore = false;
                    it.IsInAnyConnGroup = false;
                    pList_AppV.Add(it);
                    MainWindow.DumpToEventlog(5, "Client  Pkg Item added " + it.Name + " Version " + it.Version);
                }
            }
            catch (Exception ex)
            {
                // TheResult is replaced by the message, so the count text from this run is lost.
                MainWindow.DumpToEventlog(1, "ClientPkg ERROR = " + ex.Message);
                this.TheResult = ex.Message;
                ret = false;
            }
            return ret;
        }

        //***********************************************************************************************************************
        // Source:  calls PowerShell Get-AppxPackage
        //          property type are all strings and conversions to bool and other types are made 
        // ThePkgType, PackageId,Name 
        // Version
        public bool GetMsixCollection()
        {
            bool ret = true;
            try
            {
                MainWindow.DumpToEventlog(8, "Begin Msix Client Collection");
                Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                runspace.Open();
                MainWindow.DumpToEventlog(9, "Runspace open");

                Pipeline pipeline = runspace.CreatePipeline();
                MainWindow.DumpToEventlog(9, "Pipeline created");

                Command GetPkgs = new Command("Get-AppxPackage");
                pipeline.Commands.Add(GetPkgs);
                // No parameters are added, so TheCommand is just the cmdlet name.
                this.TheCommand = GetPkgs.CommandText;

                MainWindow.DumpToEventlog(9, "Readytorun");
                Collection<PSObject> PSOutput = pipeline.Invoke();
                MainWindow.DumpToEventlog(8, "DetermineIfPkgDeployed_ViaPS:  num results=" + PSOutput.Count.ToString());
                this.TheResult = PSOutput.Count.ToString() + " Packages returned.";

                PkgItem_Msix it;
                foreach (PSObject result in PSOutput)
                {
                    // Read without a guard; a missing member ends the collection in the outer
                    // catch.
                    string Publisher = result.Members["PublisherId"].Value.ToString();
                    string Name = result.Members["Name"].Value.ToString();
                    string Version = result.Members["Version"].Value.ToString();
                    // Entries whose PublisherId exactly matches one of three fixed values are
                    // logged and skipped before any item is built. The comparison is ordinal and
                    // case-sensitive.
                    if (Publisher.Equals("8wekyb3d8bbwe") || Publisher.Equals("cw5n1h2txyewy") || Publisher.Equals("kzf8qxf38zg5c"))
                    {
                        MainWindow.DumpToEventlog(5, "Client Msix Pkg Item skipped " + Name + " Version " + Version);
                        continue;
                    }

                    MainWindow.DumpToEventlog(9, "Client Msix Pkg Item read");
                    it = new PkgItem_Msix();
                    it.PackageDisplayName = Name;
                    it.PackageFamilyName = result.Members["PackageFamilyName"].Value.ToString();
                    it.PackageFullName = result.Members["PackageFullName"].Value.ToString();
                    it.Version = Version;
                    // Only InstallLocation falls back to an empty string. A failure on
                    // Architecture or Publisher ends the whole collection.
                    try { it.InstallLocation = result.Members["InstallLocation"].Value.ToString(); } catch { it.InstallLocation = ""; }
                    it.Architecture = result.Members["Architecture"].Value.ToString();
                    it.Publisher = result.Members["Publisher"].Value.ToString();
                    try
                    {
                        object property3 = result.Members["Dependencies"].Value;
                        // The cast needs an AppxPackage array. If it fails, or a step in the loop
                        // throws, the rest of the dependencies are skipped, earlier ones stay
                        // added, and the package itself is still added below.
                        AppxPackage[] l1 = (AppxPackage[])property3;
                        if (l1 != null && l1.Length > 0)
                        {
                            for (int i = 0; i < l1.Length; i++)
                            {
                                // Each dependency is kept on the parent item and also listed as
                                // its own entry in pList_Msix.
                                it.DependenciesAkaPlugins.Add(l1[i]);
                                PkgItem_Msix dependency_it = new PkgItem_Msix();
                                dependency_it.PackageDisplayName = l1[i].Name;
                                dependency_it.PackageFamilyName = l1[i].PackageFamilyName;
                                dependency_it.PackageFullName = l1[i].PackageFullName;
                                dependency_it.Version = l1[i].Version;
                                dependency_it.InstallLocation = l1[i].InstallLocation;
                                // The dependency takes the parent's architecture rather than
                                // reading its own.
                                dependency_it.Architecture = it.Architecture;
                                dependency_it.Publisher = l1[i].Publisher;
                                dependency_it.IsAtClient = true;
                                dependency_it.IsPublishedToUser = true;
                                // A package with two dependencies produces the order dep1, dep2,
                                // package. A dependency shared by several packages appears once
                                // for each of them.
                                pList_Msix.Add(dependency_it);
                            }
                        }
                    }
                    catch { };
                    // Every added MSIX item is marked as present and published to the user.
                    it.IsAtClient = true;
                    it.IsPublishedToUser = true;
                    pList_Msix.Add(it);
                    MainWindow.DumpToEventlog(5, "Client Msix Pkg Item added " + it.PackageDisplayName + " Version " + it.Version);
                }
            }
            catch (Exception ex)
            {
                // This handles errors the same way as the App-V collection and returns false.
                MainWindow.DumpToEventlog(1, "ClientPkg ERROR = " + ex.Message);
                this.TheResult = ex.Message;
                ret = false;
            }
            return ret;
        }

    }
}
