/*
 * Holds the main window's state for AD, Azure AD, share and client package lists and its
 * background workers, turns worker progress into status text, installs App-V packages and
 * connection groups, and fills in missing package icons. BG_ProgressChanged runs each worker's
 * (percent, UserState) report on the UI thread: UserState 1 to 5 picks the panel label and the
 * percent picks the message. AddPackage_AppV and AddAppVConnGroup either run a PowerShell pipeline
 * in-process when M_Configuration.R_AutoApply is set, or pack a caret-separated command string and
 * hand it to ProcessPipeCommunication. The icon worker fills icons first on the sorted package
 * families, then on each display list through GetUncIcon, with GetIconFromUNC doing the
 * per-package archive read. The install methods and the final display step read M_Configuration,
 * so it must be assigned before they run.
 */
using AadIfLibrary;
using AppV_SelfServe.AD;
using AppV_SelfServe.Classes;
using AppV_SelfServe.Lists;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AppV_SelfServe
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window    {
        /// <summary>
        /// Recreated by RunBackground_Icon on every run that is not blocked by a busy instance; it
        /// reports with UserState 5, so its progress drives the final display branch of
        /// BG_ProgressChanged.
        /// </summary>
        private BackgroundWorker BGIcon_BackgroundWorker;       //background worker thread to obtain currenty package icons from share, if no icon is incuded with package

        /// <summary>
        /// Static so the static AddPackage_AppV can read R_AutoApply; every MainWindow instance
        /// shares the one configuration.
        /// </summary>
        public static ToolConfig M_Configuration;

        //Current Windows User
        private System.Security.Principal.WindowsIdentity M_CurrentUserWindowsIdentity;
        private ComputerPrincipal M_CurrentMachineWindowsIdentity;
        public static string M_CurrentMachineName;

        //List of Machine and userProfile Groups, from AD
        //Local version based on initial startup
        //Global version used for 'threaded' background loading
        private ADUtils M_adu;
        private List_AD_Ou_AppItems M_AD_Ou_AppItems;

        //Azure AD security group search
        public AadSecurityGroups M_aadSecurityGroups;

        //Candidate App Packages
        //UNC Share Grouping
        private List_All_UNC_Packages M_UNC_Packages;
        private List_UNC_AppVConnGroups M_UNC_ConnGroups;

        //Client Package Grouping
        private List_All_Client_Pkgs M_Client_Packages;
        private List_ClientAppVConnGroups M_Client_ConnGroups;

        public bool IsThisAnX64OS;

        private BackgroundWorker BGRationalize_BackgroundWorker;    //background worker thread to rationalize all detected App-V/Msix packages, colate available/etc and other packages
        private BackgroundWorker BGClient_BackgroundWorker;         //background worker thread to obtain all current client packages
        private BackgroundWorker BGAD_BackgroundWorker;         //background worker thread to obtain AD info - machine groups and user profile groups from AD - also threaded to obtain UNC profiles which are AD linked
        private BackgroundWorker BGContent_BackgroundWorker;        //background worker thread to obtain content from configured shares

        //Authorization 
        public AadSecurityGroups aadIfSecurityGroups;

        //TempShowUnavailabe and TempShowUnauthorized will be used at 'refresh' time, when their boolean state is turned off (to not show)
        //but present in the child list.  we need to do a display adjustment to show the children at the refresh call for these two lists, keeping the state, but displaying once on that
        //refresh - this div, stays, the status of unavailable/unauthorized shown, are the same as before, but display as child list once
        public bool TempShowUnavailable = false;
        /// <summary>
        /// Both flags are cleared inside BG_ProgressChanged's UserState 5 branch:
        /// TempShowUnauthorized at the first icon step (percent up to 5) and TempShowUnavailable at
        /// the last (above 60), so a one-off display set by a refresh lasts only until the icon
        /// pass finishes.
        /// </summary>
        public bool TempShowUnauthorized = false;

        /// <summary>
        /// Shared ProgressChanged handler for the workers. Each branch tests its thresholds in
        /// rising order, so the first bound the percent does not exceed picks the message; percents
        /// above 100 match no bound and leave the label unchanged.
        /// </summary>
        private void BG_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            int percentComplete = e.ProgressPercentage;
            int whichCtl = 0;
            // A report without UserState leaves whichCtl at 0, which matches no branch, so nothing
            // on screen changes.
            if(e.UserState != null) {
                whichCtl = (int)e.UserState;
            }
            
            //Available Packages
            if(whichCtl == 1) {
               
                    // Example: a report of 45 fails the 10, 20 and 30 tests and passes 50, so the
                    // label reads "Checking AD Application Groups...".
                    if(percentComplete <= 10) {
                        G_AvailableLabelProcessing.Content = "Initializing Active Directory Connection...";
                    } else
                    if(percentComplete <= 20) {
                        G_AvailableLabelProcessing.Content = "Getting Machine Identity...";
                    } else
                    if(percentComplete <= 30) {
                        G_AvailableLabelProcessing.Content = "Getting AD Machine Groups...";
                    } else
                    if(percentComplete <= 50) {
                        G_AvailableLabelProcessing.Content = "Checking AD Application Groups...";
                    } else
                    if(percentComplete <= 60) {
                        G_AvailableLabelProcessing.Content = "Initializing Azure AD Connection...";
                    }else
                        if(percentComplete <= 100) {
                        G_AvailableLabelProcessing.Content = "Checking AD/AAD complete.";
                    }
                
            }
            //Upgradable (UNC Shares) Packages
            if(whichCtl == 2) { 
                    // App-V checking covers 0 to 5 and Msix checking 6 to 50; a report of 30
                    // therefore shows the Msix message.
                    if(percentComplete <= 5) {
                        G_UpgradeLabelProcessing.Content = "Checking share for App-V Packages...";
                    } else
                    if(percentComplete <= 50) {
                        G_UpgradeLabelProcessing.Content = "Checking share for Msix Packages...";
                    } else
                    if(percentComplete <= 100) {
                        G_UpgradeLabelProcessing.Content = "Checking shares for Packages complete.";
                    }
                
            }
            //Current Packages
            if(whichCtl == 3) {
                
                    if(percentComplete <= 5) {
                        G_CurrentLabelProcessing.Content = "Checking for Packages...";
                    }
                    if(percentComplete <= 10) {
                        G_CurrentLabelProcessing.Content = "Checking App-V Client for Packages...";
                    } else
                    if(percentComplete <= 20) {
                        G_CurrentLabelProcessing.Content = "Checking App-V Client for Connection Groups...";
                    } else
                    if(percentComplete <= 30) {
                        G_CurrentLabelProcessing.Content = "Checking Current Msix Packages...";
                    } else
                    if(percentComplete <= 100) {
                        G_CurrentLabelProcessing.Content = "Current Packages checking complete.";
                    }
                
            }
            //Rationalization
            if(whichCtl == 4) {
                
                    // Example: 15 passes neither 5 nor 10 but passes 20, showing "Rationalizing
                    // Msix..."; anything from 41 to 100 shows completion.
                    if(percentComplete <= 5) {
                        G_UnauthorizedLabelProcessing.Content = "Rationalization waiting...";
                    } else
                    if(percentComplete <= 10) {
                        G_UnauthorizedLabelProcessing.Content = "Rationalizing App-V...";
                    } else
                    if(percentComplete <= 20) {
                        G_UnauthorizedLabelProcessing.Content = "Rationalizing Msix...";
                    } else
                    if(percentComplete <= 30) {
                        G_UnauthorizedLabelProcessing.Content = "Rationalizing State...";
                    } else
                    if(percentComplete <= 40) {
                        G_UnauthorizedLabelProcessing.Content = "Rationalizing App-V Connection Groups...";
                    } else
                    if(percentComplete <= 100) {
                        G_UnauthorizedLabelProcessing.Content = "Rationalization complete.";
                    }
                
            }
            //Final object display update
            if(whichCtl == 5) {
                // Exceptions from the visibility or layout updates are caught here and shown in a
                // message box with the percent, so they do not leave the handler.
                try {
                    // The icon worker reports 5 before its App-V pass, so this step applies
                    // R_ShowUnauthorized once per icon run before any icons arrive.
                    if(percentComplete <= 5) {
                        TempShowUnauthorized = false;
                        if(M_Configuration.R_ShowUnauthorized) {
                            // With R_ShowUnauthorized on, only the processing label is made
                            // visible; with it off, the unauthorized package panel is collapsed.
                            G_UnauthorizedLabelProcessing.Visibility = System.Windows.Visibility.Visible;

                        } else {
                            G_UnauthorizedPackages.Visibility = System.Windows.Visibility.Collapsed;
                            // Heights are recomputed after the collapse so the layout reflects the
                            // panel's new visibility.
                            UpdateComponentHeights();
                        }
                        // The messages from here to 60 match BGIcon_DoWork's report points 5, 10,
                        // 20, 30, 40, 50 and 60, each announcing the stage the worker starts next.
                        G_UnavailableLabelProcessing.Content = "Acquiring App-V Icons from Packages...";
                    } else
                    if(percentComplete <= 10) {
                        G_UnavailableLabelProcessing.Content = "Acquiring Msix Icons from Packages...";
                    } else
                    if(percentComplete <= 20) {
                        G_UnavailableLabelProcessing.Content = "Updating Available Package Display...";  
                    } else
                    if(percentComplete <= 30) {
                        G_UnavailableLabelProcessing.Content = "Updating Upgradeable Package Display...";  
                    } else
                    if(percentComplete <= 40) {
                        G_UnavailableLabelProcessing.Content = "Updating Current Package Display...";
                    } else
                    if(percentComplete <= 50) {
                        G_UnavailableLabelProcessing.Content = "Updating UnAuthorized Package Display...";
                    } else
                    if(percentComplete <= 60) {
                        G_UnavailableLabelProcessing.Content = "Updating Unavailable Package Display...";
                    } else
                    if(percentComplete <= 100) {
                        // Reached on the worker's final report of 100, after the unavailable list
                        // has been processed, so the unavailable panel's visibility is settled
                        // only after its icons are set.
                        G_UnavailableLabelProcessing.Content = "Updating Displays complete.";
                        TempShowUnavailable = false;
                        if(M_Configuration.R_ShowUnavailable) {
                            G_UnavailableLabelProcessing.Visibility = System.Windows.Visibility.Visible;

                        } else {
                            G_UnavailablePackages.Visibility = System.Windows.Visibility.Collapsed;
                            UpdateComponentHeights();
                        }

                    }
                } catch (Exception ex) {
                    // The percent in the message identifies which display stage was running when
                    // the exception occurred.
                    MessageBox.Show("Error: Pct=" + percentComplete.ToString() + "%, " + ex.Message, "Error", MessageBoxButton.OK
                        , MessageBoxImage.Error);
                }
            }
        }


        private static System.Diagnostics.EventSourceCreationData mySourceData2;

        //
        //Add App-V connection group via PS
        //
        private void AddAppVConnGroup(string SharePath, bool enableonly, string GroupID, string GroupVersionId, bool asGlobal) {
            // These strings exist only for event-log text. In auto-apply mode one pipeline either
            // adds a group from SharePath or, when enableonly is set, looks up the existing group
            // by GroupID and GroupVersionId, then pipes it into the enable cmdlet (global when
            // asGlobal) and out-default. Without auto-apply the same request goes to
            // ProcessPipeCommunication as one string. Any failure is logged at level 1 and not
            // rethrown, so callers get no result.
            string cmdStr1, cmdstr2, cmdStrEx;
            cmdStr1 = "";
            cmdstr2 = "";
            cmdStrEx = "";
            try {
                // R_AutoApply chooses in-process PowerShell; otherwise the work is delegated
                // through ProcessPipeCommunication.
                if(M_Configuration.R_AutoApply) {
                    // A default runspace is created for this one call; the App-V client cmdlets
                    // must be resolvable inside it for the pipeline to run.
                    Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                    runspace.Open();
                    Pipeline pipeline = runspace.CreatePipeline();

                   

                    Command addCmd;
                    // Adding needs only the path to the group file; the enable-only path needs the
                    // group and version ids so the lookup returns the group that is already known
                    // to the client.
                    if(!enableonly) {
                        addCmd = new Command("Add-AppvClientConnectionGroup");
                        addCmd.Parameters.Add("Path", SharePath);
                    } else {
                        addCmd = new Command("Get-AppVClientConnectionGroup");
                        // A parameter added with a name and no value acts as a switch, here -All.
                        addCmd.Parameters.Add("All");
                        addCmd.Parameters.Add("GroupId", GroupID);
                        addCmd.Parameters.Add("VersionId", GroupVersionId);
                        

                    }
                    
                    // In a pipeline each command's output is the next command's input, so the
                    // group object returned here is what the enable cmdlet receives; it is given
                    // no path or id of its own.
                    pipeline.Commands.Add(addCmd);
                    cmdStr1 = addCmd.CommandText;
                    foreach(CommandParameter param in addCmd.Parameters) {
                        // The cast to object and the null-conditional ToString make a switch with
                        // no value contribute just its name, e.g. "Get-AppVClientConnectionGroup
                        // -All  -GroupId G -VersionId V".
                        cmdStr1 += " -" + param.Name + " " + ((object)param.Value)?.ToString();
                    }
                    DumpToEventlog(5, "cmd1 created " + cmdStr1);

                    //Create Enable Command
                    //
                    //enable-AppvClientConnectionGroup ...
                    Command enCmd = new Command("enable-AppvClientConnectionGroup");

                    if(asGlobal) {
                        // Global enables the group for all users on the machine; without it the
                        // enable applies to the current user.
                        enCmd.Parameters.Add("Global");
                    }
                    pipeline.Commands.Add(enCmd);
                    // The logged text mirrors the parameters by hand, so a change to enCmd's
                    // parameters must be copied here to keep the log accurate.
                    cmdstr2 = enCmd.CommandText;
                    if(asGlobal) {
                        cmdstr2 += " -Global";
                    }
                    DumpToEventlog(5, "cmd2 created " + cmdstr2);

                    //send to output
                    //
                    Command outCmd = new Command("out-default");
                    // Merging error records into the output stream lets out-default receive them
                    // along with normal results.
                    outCmd.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);  // send errors to output
                    pipeline.Commands.Add(outCmd);

                    //run commands
                    //
                    Collection<PSObject> RetObjects = pipeline.Invoke();

                    // Levels passed to DumpToEventlog follow the codes in the EventLogEntryType
                    // class, where 1 is Error.
                    DumpToEventlog(5, "DetermineIfAddEnabled_Worked_ViaPS:  num results=" + RetObjects.Count.ToString());

                    // When the pipeline reports errors, the error reader is drained until it
                    // signals the end, and each record that is a PSObject is logged as an error.
                    if(pipeline.HadErrors) {
                        while(!pipeline.Error.EndOfPipeline) {
                            PSObject PSO = pipeline.Error.Read() as PSObject;
                            if(PSO != null) {
                                DumpToEventlog(1, "AddAppVConnGroup Error Result=" + PSO.ToString());
                            }
                        }
                    } else {
                        foreach(PSObject result in RetObjects) {
                            // Without errors each returned object is logged as text instead.
                            DumpToEventlog(6, "Result=" + result.ToString());
                        }
                    }
                } else {

                    //Build Pipeline Args
                    string scmd = "APPVCGADD";
                    if(asGlobal) {
                        // The suffix marks the scope: asGlobal gives "APPVCGADDM^", otherwise
                        // "APPVCGADDU^".
                        scmd += "M^";
                    } else {
                        scmd += "U^";
                    }
                   
                    // Fields are positional and caret-separated. Example: SharePath P, GroupID G,
                    // GroupVersionId V, global, enable-only gives "APPVCGADDM^P^G^V^ENABLEONLY"; a
                    // caret inside any value would shift the fields.
                    string Margs = scmd + SharePath + "^" + GroupID + "^" + GroupVersionId;
                    if(enableonly) {
                        Margs += "^ENABLEONLY";
                    }
                   
                    //Run Pipeline process
                    //
                    ProcessPipeCommunication(Margs);
                }
               
            } catch(Exception exa) {

                // Exceptions from the runspace, the cmdlets or the pipe hand-off all end here and
                // are only logged.
                cmdStrEx = "ERROR in AddAppVConnGroup: " + exa.Message;
                DumpToEventlog(1, cmdStrEx);
            }
        }

        /// <summary>
        /// Static, so it relies on the static M_Configuration and DumpToEventlog. Auto-apply adds
        /// Folder\AppVFile, with an optional deployment config, and pipes the added package into
        /// publish, either globally or with an optional user config. PackageId and VersionId are
        /// used only in the pipe string.
        /// </summary>
        internal static void AddPackage_AppV(string Folder, string AppVFile, string PackageId, string VersionId,
            string DepConfigFile, string UserConfigFile, bool asGlobal) {


            string cmdStr1, cmdstr2, cmdStrEx;
            cmdStr1 = "";
            cmdstr2 = "";
            cmdStrEx = "";
            try {
                if(M_Configuration.R_AutoApply) {
                    Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                    runspace.Open();
                    Pipeline pipeline = runspace.CreatePipeline();
                    DumpToEventlog(5, "Pipeline created for " + Folder + "\\" + AppVFile);

                    // add-appvclientpackage -path ...
                    Command addCmd = new Command("Add-AppvClientPackage");
                    // Paths are joined with a single backslash, so a Folder ending in a backslash
                    // produces a doubled separator.
                    addCmd.Parameters.Add("Path", Folder + "\\" + AppVFile);
                    // A null or empty DepConfigFile leaves the deployment configuration off; the
                    // same test is repeated below for the logged text.
                    if(DepConfigFile != null && DepConfigFile.Length > 0) {
                        addCmd.Parameters.Add("DynamicDeploymentConfiguration", Folder + "\\" + DepConfigFile);
                    }

                    pipeline.Commands.Add(addCmd);
                    cmdStr1 = addCmd.CommandText + " -Path " + Folder + "\\" + AppVFile;
                    if(DepConfigFile != null && DepConfigFile.Length > 0) {
                        cmdStr1 += " -DynamicDeploymentConfiguration " + Folder + "\\" + DepConfigFile;
                    }
                    DumpToEventlog(5, "cmd1 created " + cmdStr1);
                    //
                    //publish-appvclientpackage -Global ...
                    //
                    Command pubCmd = new Command("Publish-AppvClientPackage");
                    // Global publishing and the user configuration file exclude each other: when
                    // asGlobal is set UserConfigFile is ignored.
                    if(asGlobal) {
                        pubCmd.Parameters.Add("Global");
                    } else {
                        if(UserConfigFile != null && UserConfigFile.Length > 0) {
                            pubCmd.Parameters.Add("DynamicUserConfigurationPath", Folder + "\\" + UserConfigFile);
                        }
                    }

                    // Publish receives the package object emitted by the add cmdlet through the
                    // pipeline, so it needs no package id.
                    pipeline.Commands.Add(pubCmd);
                    cmdstr2 = pubCmd.CommandText;
                    if(asGlobal) {
                        cmdstr2 += " -Global";
                    } else {
                        if(UserConfigFile != null && UserConfigFile.Length > 0) {
                            cmdstr2 += " -DynamicUserConfigurationPath " + Folder + "\\" + UserConfigFile;
                        }
                    }
                    DumpToEventlog(5, "cmd2 created " + cmdstr2);
                    //send output
                    //
                    Command outCmd = new Command("out-default");
                    // Merged errors reach out-default together with normal output.
                    outCmd.MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);  // send errors to output
                    pipeline.Commands.Add(outCmd);
                    //
                    //run commands
                    //
                    Collection<PSObject> RetObjects = pipeline.Invoke();

                    DumpToEventlog(5, "DetermineIfAddPublish_Worked_ViaPS:  num results=" + RetObjects.Count.ToString());

                    // Error records are drained and logged at level 1; otherwise each result is
                    // logged.
                    if(pipeline.HadErrors) {
                        while(!pipeline.Error.EndOfPipeline) {
                            PSObject PSO = pipeline.Error.Read() as PSObject;
                            if(PSO != null) {
                                DumpToEventlog(1, "AddPackage_AppV Error Result=" + PSO.ToString());
                            }
                        }
                    } else {
                        foreach(PSObject result in RetObjects) {
                            DumpToEventlog(6, "Result=" + result.ToString());
                        }
                    }
                } else {

                    //Build Pipeline Args
                    string scmd = "APPVADD";
                    if(asGlobal) {
                        // As with connection groups, M marks a global request and U a user
                        // request.
                        scmd += "M^";
                    } else {
                        scmd += "U^";
                    }
                   
                    // Null config names concatenate as empty text. Example: Folder F, AppVFile
                    // a.appv, ids P and V, no config files, user scope gives
                    // "APPVADDU^F^a.appv^P^V^^".
                    string Margs = scmd + Folder + "^" + AppVFile + "^" + PackageId + "^" + VersionId
                           + "^" + DepConfigFile + "^" + UserConfigFile;

                    //Run Pipeline process
                    //
                    ProcessPipeCommunication(Margs);
                }

            } catch(Exception exa) {

                // Failures are logged only; the caller cannot tell whether the package was added.
                cmdStrEx = "ERROR in AddPackage_AppV: " + exa.Message;
                DumpToEventlog(1, cmdStrEx);
            }
        }
        //
        //cheap flag for double quotes - ready for addappvconngroup pathname with a space in it sometime
        public string EncaseEnParens(string input) {
            // Wraps the input in double quotes with no escaping, e.g. C:\My Pkgs becomes "C:\My
            // Pkgs"; quotes already inside the input pass through unchanged.
            return "\"" + input + "\"";
        }
        //
        //Icons/Icons/Icons/Icons

        private void RunBackground_Icon() {
            // A call made while a run is in progress is dropped, not queued.
            if(BGIcon_BackgroundWorker != null && BGIcon_BackgroundWorker.IsBusy) {
                return;
            }


            // A fresh worker per run means the handlers below are attached once to each instance
            // and never stack up on a reused one.
            BGIcon_BackgroundWorker = new BackgroundWorker();
            BGIcon_BackgroundWorker.WorkerSupportsCancellation = false;
            BGIcon_BackgroundWorker.WorkerReportsProgress = true;
            BGIcon_BackgroundWorker.DoWork += new DoWorkEventHandler(BGIcon_DoWork);
            // Progress goes to the shared handler; every report from BGIcon_DoWork carries
            // UserState 5.
            BGIcon_BackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(BG_ProgressChanged);
            BGIcon_BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGIcon_RunWorkerCompleted);
            BGIcon_BackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and writes icons onto model objects, then onto display items.
        /// Report points 5 through 100 drive BG_ProgressChanged's final display branch.
        /// </summary>
        private void BGIcon_DoWork(object sender, DoWorkEventArgs e) {
            var worker = sender as BackgroundWorker;

            // The report of 5 comes before any icon work, so the unauthorized-panel visibility is
            // set first.
            worker.ReportProgress(5, 5);
            // For each App-V family without an icon, versions are walked from the last index down;
            // the first one in the package store with a share item that yields an icon gives it to
            // the share item, the version and the family, and the walk stops.
            foreach(AppVPkgFamily item in M_AppVPkgsSortedByName.PkgFamiles) {
                if(item.IconImageSource == null) {
                    for(int j = item.PkgVersions.Count - 1; j >= 0; j--) {
                        AllPkgFamilyDisplayItem item2 = item.PkgVersions[j];
                        // Versions that already have an icon, are not in the package store, or
                        // have no share item are skipped.
                        if(item2.IconImageSource == null && item2.isInPackageStore && item2.uItem_appv != null) {
                            ImageSource myIcon = GetIconFromUNC(item2.uItem_appv);
                            if(myIcon != null) {
                                item2.uItem_appv.IconImageSource = myIcon;
                                item2.IconImageSource = myIcon;
                                item.IconImageSource = myIcon;
                                break;
                            }
                        }
                    }
                }

            }//foreach

            worker.ReportProgress(10, 5);
            // Same pass for Msix families, reading icons from their share items.
            foreach(MsixPkgFamily item in M_MsixPkgsSortedByName.PkgFamiles) {
                if(item.IconImageSource == null) {
                    for(int j = item.PkgVersions.Count - 1; j >= 0; j--) {
                        AllPkgFamilyDisplayItem item2 = item.PkgVersions[j];
                        if(item2.IconImageSource == null && item2.isInPackageStore && item2.uItem_msix != null) {
                            ImageSource myIcon = GetIconFromUNC(item2.uItem_msix);
                            if(myIcon != null) {
                                item2.uItem_msix.IconImageSource = myIcon;
                                item2.IconImageSource = myIcon;
                                item.IconImageSource = myIcon;
                                break;
                            }
                        }
                    }
                }

            }//foreach

            //Update Available-UpDate-Current-Unauthorized-Unavailable Lists with icons
            //Note that all iteminstances icons are updated above, but the display object is another instance
            //unfortunately
            worker.ReportProgress(20, 5);
            foreach(AllPkgFamilyDisplayItem dspItem in M_fAvailablePackages) {
                // GetUncIcon catches its own exceptions, so one bad item does not stop the loop.
                GetUncIcon(dspItem);
            }
            worker.ReportProgress(30, 5);
            foreach(AllPkgFamilyDisplayItem dspItem in M_fUpgradablePackages) {
                GetUncIcon(dspItem);
            }
            worker.ReportProgress(40, 5);
            foreach(AllPkgFamilyDisplayItem dspItem in M_fCurrentPackages) {
                GetUncIcon(dspItem);
            }
            worker.ReportProgress(50, 5);
            foreach(AllPkgFamilyDisplayItem dspItem in M_fUnauthorizedPackages) {
                GetUncIcon(dspItem);
                // For unauthorized items with an MSIX client entry, a missing publisher name is
                // read from AppxManifest.xml under the install location.
                if(dspItem.cItem_msix != null) {
                    if(dspItem.cItem_msix.PublisherDisplayName == null) {
                        dspItem.cItem_msix.PublisherDisplayName = GetPublisherDisplayNameFromMsixManifest(dspItem.cItem_msix.InstallLocation + "\\" + "AppxManifest.xml");
                    }
                }
            }

            worker.ReportProgress(60, 5);
            foreach(AllPkgFamilyDisplayItem dspItem in M_fUnavailablePackages) {
                GetUncIcon(dspItem);
                // Same publisher-name fill-in for unavailable items.
                if(dspItem.cItem_msix != null) {
                    if(dspItem.cItem_msix.PublisherDisplayName == null) {
                        dspItem.cItem_msix.PublisherDisplayName = GetPublisherDisplayNameFromMsixManifest(dspItem.cItem_msix.InstallLocation + "\\" + "AppxManifest.xml");
                    }
                }
            }

            // The report of 100 triggers the final step that settles the unavailable panel's
            // visibility.
            worker.ReportProgress(100, 5);

        }//BGIcon_DoWork

        //
        //Update All Detected Packages from the consolidated icons in the PkgFamily items in the Sorted Lists
        //
        private void GetUncIcon(AllPkgFamilyDisplayItem dspItem) {
            // Items that already have an icon are left alone. The order tried is: the newest share
            // item of the same App-V name, else of the same Msix name; with neither, families
            // matched by name and their MSIX manifest logo; finally, for client MSIX items,
            // Assets\StoreLogo.png and then any other PNG in Assets.
            try {
                if(dspItem.IconImageSource == null) {
                    // Once a share item exists, the family searches below are skipped even if the
                    // share lookup found no icon; the last-chance MSIX step still runs.
                    bool uncChecked = false;
                    //UNC Item - was one existed or has been discovered
                    if(dspItem.uItem_appv != null) {
                        uncChecked = true;
                        try {
                            // The lookup is by display name, so the item used can differ from
                            // dspItem.uItem_appv; a null result gives a null icon from
                            // GetIconFromUNC, and nothing is set.
                            PkgItemUNC_AppV itemApp = FindNewest_UncItemByName_AppV(dspItem.DisplayName);
                            ImageSource myIcon = GetIconFromUNC(itemApp);
                            if(myIcon != null) {
                                itemApp.IconImageSource = myIcon;
                                dspItem.IconImageSource = myIcon;
                            }
                        } catch {
                            //continue on
                        }
                    }
                    // Msix share items are tried only when there is no App-V share item.
                    if(!uncChecked && dspItem.uItem_msix != null) {
                        uncChecked = true;
                        try {
                            PkgItemUNC_Msix itemMsix = FindNewest_UncItemByName_Msix(dspItem.DisplayName);
                            ImageSource myIcon = GetIconFromUNC(itemMsix);
                            if(myIcon != null) {
                                itemMsix.IconImageSource = myIcon;
                                dspItem.IconImageSource = myIcon;
                            }
                        } catch {
                            //continue on
                        }
                    }
                    
                    // Reached only when the item has neither share item.
                    if(!uncChecked) {
                        //Brute force search for AppVPkgFamily
                        foreach(AppVPkgFamily item in M_AppVPkgsSortedByName.PkgFamiles) {
                            // Names are compared with exact, case-sensitive equality.
                            if(item.PkgName != null && item.PkgName.Equals(dspItem.DisplayName)) {
                                if(item.IconImageSource != null) {
                                    dspItem.IconImageSource = item.IconImageSource;
                                    // A matching App-V family icon ends the lookup, skipping the
                                    // last-chance step.
                                    return;
                                }
                            }
                        }

                        //Brute force search for MsixPkgFamily
                        if(dspItem.IconImageSource == null) {
                            foreach(MsixPkgFamily item in M_MsixPkgsSortedByName.PkgFamiles) {
                                if(item.PkgName != null && item.PkgName.Equals(dspItem.DisplayName)) {
                                    if(item.IconImageSource != null) {
                                        dspItem.IconImageSource = item.IconImageSource;
                                        return;
                                    } else {
                                        // Only the first version's client MSIX entry is used for
                                        // the manifest logo.
                                        if(item.PkgVersions.Count > 0) {
                                            if(item.PkgVersions[0].cItem_msix != null) {
                                                try {
                                                    string AppxManifestFile = item.PkgVersions[0].cItem_msix.InstallLocation + "\\" + "AppxManifest.xml";
                                                    // A null logo path skips the file attempts and falls
                                                    // through to the break below.
                                                    string iconfile = GetLogoIconFromMsixManifest(AppxManifestFile);
                                                    if(iconfile != null) {
                                                        try {
                                                            string fullpath = item.PkgVersions[0].cItem_msix.InstallLocation + "\\" + iconfile;
                                                            //Normally need to open/close and dispose because of default caching create the default memory cache and lock it:
                                                            //Reference: https://stackoverflow.com/questions/93085/can-i-make-a-file-stream-load-no-lock
                                                            using(Stream fs = new FileStream(fullpath, FileMode.Open, FileAccess.Read)) {
                                                                dspItem.IconImageSource = GetImageFromStream(fs, fullpath);
                                                                if(dspItem.IconImageSource != null) {
                                                                    // A decoded image ends the lookup; a null result
                                                                    // falls through to the break.
                                                                    return;
                                                                }
                                                            }

                                                        } catch {
                                                            //Dig around, see what is there, if anything
                                                            string subdir, logfile;
                                                            // Opening the logo path failed, so files in the same
                                                            // folder that start with the logo's base name are
                                                            // tried. Example: "Assets\StoreLogo.png" gives
                                                            // subdir "\Assets" and base "StoreLogo", so a name
                                                            // such as StoreLogo.scale-100.png matches.
                                                            int slashpos = iconfile.LastIndexOf('\\');
                                                            // A backslash at index 0 counts as no subfolder, and
                                                            // the whole path is used as the file name.
                                                            if(slashpos > 0 && slashpos < iconfile.Length) {
                                                                subdir = "\\" + iconfile.Substring(0, slashpos);
                                                                logfile = iconfile.Substring(slashpos + 1);
                                                            } else {
                                                                subdir = "";
                                                                logfile = iconfile;
                                                            }
                                                            // A file name without a dot makes LastIndexOf return
                                                            // -1 and Substring throw; that exception leaves this
                                                            // catch and is caught by the outer catch, which ends
                                                            // the family search.
                                                            logfile = logfile.Substring(0, logfile.LastIndexOf('.'));
                                                            DirectoryInfo dirInfo = new DirectoryInfo(item.PkgVersions[0].cItem_msix.InstallLocation + subdir);
                                                            foreach(var fi in dirInfo.EnumerateFiles()) {
                                                                if(fi.Name.StartsWith(logfile)) {
                                                                    try {
                                                                        string fullpath = item.PkgVersions[0].cItem_msix.InstallLocation + subdir + "\\" + fi.Name;
                                                                        using(Stream fs = new FileStream(fullpath, FileMode.Open, FileAccess.Read)) {
                                                                            dspItem.IconImageSource = GetImageFromStream(fs, fullpath);
                                                                            if(dspItem.IconImageSource != null) {
                                                                                return;
                                                                            }
                                                                        }


                                                                    } catch {
                                                                        //move on
                                                                    }
                                                                }
                                                            }




                                                        }



                                                    }
                                                    // After the first family with a matching name, the
                                                    // search stops whether or not an icon was found.
                                                    break;

                                                } catch {

                                                    break;
                                                }
                                            }
                                        }
                                        // Also stops when the matching family has no versions or
                                        // its first version has no client MSIX entry.
                                        break;
                                    }
                                }


                            }
                        }
                    }
                    //Last chance - still empty, see if its an empty msix client, PackageFullName somehow bad, 
                    //won't be found, see if we can default to the windows store logo
                    //manifest.Logo is somethingl ike Assets\StoreLogo.png
                    //we'll try that, and then any PNG file in the assets directory, if that doesn't exist either,
                    //we jut go to the blank icon.
                    if((dspItem.IconImageSource == null) && (dspItem.cItem_msix != null)) {
                        Uri tempUri;
                        // The Uri is built outside the try below, so a location that cannot form a
                        // Uri jumps to the outermost catch and skips the Assets scan.
                        tempUri = new Uri(dspItem.cItem_msix.InstallLocation + @"\Assets\StoreLogo.png");
                        try {
                            // OnLoad reads the whole image during decoding; the first frame
                            // becomes the icon.
                            var img = new PngBitmapDecoder(tempUri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            var frm = img.Frames[0];
                            dspItem.IconImageSource = frm;
                        } catch {
                            //continue on to empty, blank icon
                        }
                        if(dspItem.IconImageSource == null) {
                            //Could try to pick any suffcient png file from the asset directory except those with 'splash' somewhere in its name
                            try {
                                string lastLogoTryDir = dspItem.cItem_msix.InstallLocation + @"\Assets";
                                DirectoryInfo dirInfo = new DirectoryInfo(lastLogoTryDir);
                                if(dirInfo != null) {
                                    foreach(var fi in dirInfo.EnumerateFiles()) {
                                        // Names are upper-cased, so the extension test ignores
                                        // case; only names that start with SPLASH are excluded, so
                                        // a name like BigSplash.png is still tried. The first PNG
                                        // that decodes wins.
                                        if(fi.Name != null && fi.Name.ToUpper().EndsWith(".PNG") && !fi.Name.ToUpper().StartsWith("SPLASH")) {
                                            Uri tu = new Uri(lastLogoTryDir + @"\" + fi.Name);
                                            try {
                                                var img = new PngBitmapDecoder(tu, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                                                var frm = img.Frames[0];
                                                dspItem.IconImageSource = frm;
                                                break;
                                            } catch {
                                                //Try the next file
                                            }
                                        }
                                    }
                                }
                            } catch {
                                //Leave a blank icon as default, in this case just drop it off w/out icon setting
                            }
                        }
                    }
                }


            } catch {
                //move on
            }
            // The item leaves with or without an icon; every failure above is absorbed.
            return; //dspitem will have icon assigned or not - move on
        }

        /// <summary>
        /// An existing IconImageSource is returned as is. Otherwise the .appv file is opened as a
        /// zip archive and the entry named by Icons[0] is decoded as an ICO. The result is not
        /// stored here; callers assign it. A null item or any failure returns null.
        /// </summary>
        public ImageSource GetIconFromUNC(PkgItemUNC_AppV uncItem) {
            ImageSource ImageSource = null;
            try {
                if(uncItem != null) {
                    if(uncItem.IconImageSource == null) {
                        // Only the first listed icon entry is read.
                        if(uncItem.Icons.Count > 0) {
                            using(ZipFile prz = new ZipFile(uncItem.UNC_Folder + "\\" + uncItem.AppV_Filename)) {
                                try {
                                    // If the entry is missing, ze is null and the next line
                                    // throws; the catch below turns that into a null result.
                                    ZipEntry ze = prz.GetEntry(uncItem.Icons[0]);
                                    if(ze.IsCompressionMethodSupported()) {

                                        using(Stream s = prz.GetInputStream(ze)) {
                                            //Reference code: https://stackoverflow.com/questions/12918061/show-a-list-of-icons-in-a-icon-file-by-choosing-index-accordingly
                                            IconBitmapDecoder icoDec = new IconBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                                            //get the largest image that is no bigger than 48px - low res monitors take too much cpu to process images bigger
                                            int i = 0;
                                            // Picks the tallest frame no taller than 48. Example:
                                            // frames of 16, 32, 48 and 256 give the 48 frame; if
                                            // every frame is taller than 48, i stays 0 and the
                                            // first frame is returned.
                                            double prhgt = 0.0;
                                            for(int j = 0;j < icoDec.Frames.Count;j++) {
                                                double t = icoDec.Frames[j].Height;
                                                if(t > prhgt && t <= 48.0) {
                                                    prhgt = t;
                                                    i = j;
                                                }
                                            }
                                            ImageSource = icoDec.Frames[i];
                                        }

                                    }
                                } catch {

                                }
                            }
                        }
                    } else {
                        ImageSource = uncItem.IconImageSource;
                    }
                }
            } catch {
                //move on
            }
            return ImageSource;
        }
    }   //MainWindow class
}   //namespace
