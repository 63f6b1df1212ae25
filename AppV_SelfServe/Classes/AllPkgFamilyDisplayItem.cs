/*
 * Wraps one App-V or MSIX package for the WPF package list, pairing the package-store side (the
 * u-prefixed items) with the client-installed side (the c-prefixed items) and deriving the
 * strings, Visibility values and context menu the view shows. Each constructor fills one source
 * object and sets default assignment and publication flags, reading
 * MainWindow.M_Configuration.R_UseAD to decide whether the item starts out as assigned. Every
 * derived property checks which of the four source objects are non-null, usually trying one side
 * first and falling back to the other. DisplayContextMenu builds a fresh menu from FamilyBucket
 * and the assignment flags, and its click handlers call static MainWindow methods to add, upgrade
 * or remove the package, write an event log entry, and then call RunAPass on the main window.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

using Microsoft.Win32;
using System.Management;
using System.Management.Automation;
using System.Windows.Media;

namespace AppV_SelfServe.Classes
{
    /// <summary>
    /// Each of the four source objects is set by at most one constructor, and the others stay null
    /// until calling code sets them through the public setters. Every computed property below
    /// decides what to show by testing which of them are non-null.
    /// </summary>
    public class AllPkgFamilyDisplayItem
    {
        /// <summary>
        /// Set to true only by the two package-store constructors. IsInPackageStore_Visibility
        /// reads it.
        /// </summary>
        public bool isInPackageStore { get; set; }
        public PkgItemUNC_AppV uItem_appv { get; set; }
        public PkgItemUNC_Msix uItem_msix { get; set; }

        /// <summary>
        /// Set to true only by the two client constructors. IsAtClient_Visibility also shows the
        /// client column when HasRequiredDependenciesMetAndIsActuallyPublished is true, even if
        /// this flag is false.
        /// </summary>
        public bool isAtClient { get; set; }
        public PkgItem_AppV cItem_appv { get; set; }
        public PkgItem_Msix cItem_msix { get; set; }

        /// <summary>
        /// Each constructor takes this from the name field of its source object. The context menu
        /// header and DisplayNameAndType both build on it.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Only the App-V constructors fill PackageID and PackageVersionId. For MSIX items both
        /// stay null unless they are set later.
        /// </summary>
        public string PackageID { get; set; }
        public string PackageVersionId { get; set; }
        /// <summary>
        /// Every constructor except the display-name one copies this from its source object.
        /// </summary>
        public string Version { get; set; }

        //MSIX
        public string Publisher { get; set; }

        /// <summary>
        /// The constructors start all of these as false, except isAssignedSomehow, which is true
        /// when AD is not in use. DisplayContextMenu reads the three assignment flags to decide
        /// which App-V add or upgrade entries to offer.
        /// </summary>
        public bool isAssignedToUser { get; set; }
        public bool isAssignedToMachine { get; set; }
        public bool isAssignedSomehow { get; set; }
        /// <summary>
        /// AdGroupMembership_Display reads this flag before it looks at the user and machine
        /// assignment flags.
        /// </summary>
        public bool didAdGroupExist { get; set; }
        /// <summary>
        /// The client constructors copy these three from the client item. All other constructors
        /// leave them false.
        /// </summary>
        public bool isPublishedGlobally { get; set; }               //Appv only
        public bool isPublishedToThisUser { get; set; }             //Appv only
        public bool isPublishedGloballyOrToThisUser { get; set; }   //Appv only
        /// <summary>
        /// The constructors start these at false and empty strings.
        /// </summary>
        public bool isNewerVersionAvailable { get; set; }
        public string UpgradeVersion { get; set; }
        public string ReasonUnavailable { get; set; }
        public string SuitableDisplayText { get; set; }
        /// <summary>
        /// The constructors set IconImage to null. IconImageSource is not set anywhere in this
        /// class.
        /// </summary>
        public Image IconImage { get; set; }
        public ImageSource IconImageSource { get; set; }            //Msix
        /// <summary>
        /// Walks the store-side MSIX dependency list and returns true at the first entry whose
        /// DependencyIsPresentAtClient is false. For example, with dependencies [present, missing]
        /// it returns true on the second entry. It returns false when there is no store-side MSIX
        /// item, when the list is empty, or when every entry is present. The list must not be null
        /// whenever uItem_msix is set.
        /// </summary>
        public bool HasUnmetRequiredDependency
        {
            get
            {
                Boolean allTrue = false;
                if(uItem_msix!=null)
                {
                    foreach(UncItem_RequiredDependency_Msix req in uItem_msix.Dependencies)
                    {
                       if(req.DependencyIsPresentAtClient==false)
                        {
                            return true;
                        }
                    }  
                }
                return allTrue;
            }
        }
        /// <summary>
        /// Only set from outside this class. When true, it makes the client column visible and lets
        /// UninstallThisPackageClick remove a store-side MSIX package by its internal full name
        /// when no client item exists.
        /// </summary>
        public bool HasRequiredDependenciesMetAndIsActuallyPublished { get; set; }
        /// <summary>
        /// App-V is tested first, so an item holding both kinds gets "(App-V)". For example, "Foo"
        /// with uItem_appv set gives "Foo (App-V)". An item with no source objects keeps the
        /// trailing space, giving "Foo ".
        /// </summary>
        public string DisplayNameAndType
        {
            get
            {
                string dat = DisplayName + " ";
                if(cItem_appv != null || uItem_appv != null)
                {
                    dat += "(App-V)";
                }
                else if (cItem_msix != null || uItem_msix != null)
                {
                    dat += "(MSIX)";
                }
                return dat;
            }
        }

        /// <summary>
        /// Chooses the context menu entries in DisplayContextMenu and the detail window colours in
        /// ViewThisPackageClick.
        /// </summary>
        public FamilyBuckets FamilyBucket { get; set; }

        //Appv only displays
        public Visibility AppVDepCfg_Visibiility { 
             get 
             { 
                 if(uItem_appv!=null && uItem_appv.DepCfg_Filename!=null && uItem_appv.DepCfg_Filename.Length>0)
                 {
                     return Visibility.Visible;
                 }
                 else if (cItem_appv != null)
                 {
                     if (cItem_appv.Cached_DeploymentCfgFileName != null && cItem_appv.Cached_DeploymentCfgFileName.Length > 0)
                     {
                         return Visibility.Visible;
                     }
                     else
                     {
                         return Visibility.Collapsed;
                     }
                 }
                 else
                 {
                     return Visibility.Collapsed;
                 }
             }
        }
        /// <summary>
        /// Uses the same store-first order as the visibility above and returns only the part after
        /// the last backslash. For example, "dir\sub\cfg.xml" gives "cfg.xml". A bare name is
        /// returned unchanged, and the result is the empty string when neither side has a name.
        /// </summary>
        public string AppVDepCfg_Display
        {
            get
            {
                if (uItem_appv != null && uItem_appv.DepCfg_Filename != null && uItem_appv.DepCfg_Filename.Length > 0)
                {
                    if (uItem_appv.DepCfg_Filename.Contains("\\"))
                    {
                        return uItem_appv.DepCfg_Filename.Substring(uItem_appv.DepCfg_Filename.LastIndexOf("\\")+1);
                    }
                    else
                    {
                        return uItem_appv.DepCfg_Filename;
                    }
                }
                else if (cItem_appv != null && cItem_appv.Cached_DeploymentCfgFileName != null && cItem_appv.Cached_DeploymentCfgFileName.Length > 0)
                {
                    if (cItem_appv.Cached_DeploymentCfgFileName.Contains("\\"))
                    {
                        return cItem_appv.Cached_DeploymentCfgFileName.Substring(cItem_appv.Cached_DeploymentCfgFileName.LastIndexOf("\\") + 1);
                    }
                    else
                    {
                        return cItem_appv.Cached_DeploymentCfgFileName;
                    }
                }
                else
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// The store-side user config name is checked first. For a client item it is visible if any
        /// one of three cached names is non-empty: the cached deployment config, the user-level
        /// user config, or the global user config. It is collapsed when there is no App-V item.
        /// </summary>
        public Visibility AppVUserCfg_Visibiility
        {
            get
            {
                if (uItem_appv != null && uItem_appv.UserCfg_Filename != null && uItem_appv.UserCfg_Filename.Length > 0)
                {
                    return Visibility.Visible;
                }
                else if (cItem_appv != null)
                {
                    if (cItem_appv.Cached_DeploymentCfgFileName != null && cItem_appv.Cached_DeploymentCfgFileName.Length > 0)
                    {
                        return Visibility.Visible;
                    }
                    else if (cItem_appv.Cached_UserCfgFileName_User != null && cItem_appv.Cached_UserCfgFileName_User.Length > 0)
                    {
                        return Visibility.Visible;
                    }
                    else if (cItem_appv.Cached_UserCfgFileName_Global != null && cItem_appv.Cached_UserCfgFileName_Global.Length > 0)
                    {
                        return Visibility.Visible;
                    }
                    else
                    {
                        return Visibility.Collapsed;
                    }
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Store side first. On the client side, the user-level cached user config wins over the
        /// global one. Whichever name is chosen is cut down to the text after its last backslash.
        /// </summary>
        public string AppVUserCfg_Display
        {
            get
            {
                if (uItem_appv != null && uItem_appv.UserCfg_Filename != null && uItem_appv.UserCfg_Filename.Length > 0)
                {
                    if (uItem_appv.UserCfg_Filename.Contains("\\"))
                    {
                        return uItem_appv.UserCfg_Filename.Substring(uItem_appv.UserCfg_Filename.LastIndexOf("\\") + 1);
                    }
                    else
                    {
                        return uItem_appv.UserCfg_Filename;
                    }
                }
                else if (cItem_appv != null)
                {
                    // When both cached names exist, the user-level name is shown and the global
                    // one is ignored.
                    if (cItem_appv.Cached_UserCfgFileName_User != null && cItem_appv.Cached_UserCfgFileName_User.Length > 0)
                    {
                        if (cItem_appv.Cached_UserCfgFileName_User.Contains("\\"))
                        {
                            return cItem_appv.Cached_UserCfgFileName_User.Substring(cItem_appv.Cached_UserCfgFileName_User.LastIndexOf("\\") + 1);
                        }
                        else
                        {
                            return cItem_appv.Cached_UserCfgFileName_User;
                        }
                    }
                    else if (cItem_appv.Cached_UserCfgFileName_Global != null && cItem_appv.Cached_UserCfgFileName_Global.Length > 0)
                    {
                        if (cItem_appv.Cached_UserCfgFileName_Global.Contains("\\"))
                        {
                            return cItem_appv.Cached_UserCfgFileName_Global.Substring(cItem_appv.Cached_UserCfgFileName_Global.LastIndexOf("\\") + 1);
                        }
                        else
                        {
                            return cItem_appv.Cached_UserCfgFileName_Global;
                        }
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }
        }

        //Some MSIX prerequisite lists
        public Visibility DependenciesAkaPlugins_Visibility  //Client package prerequisites
        {
            get 
            {
                if(cItem_msix!=null)
                {
                    if(cItem_msix.DependenciesAkaPlugins.Count==0) //Not a plugin!
                    {
                        return Visibility.Collapsed;
                    }
                    else 
                    {
                        return Visibility.Visible;
                    }
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Joins the Name of each client-side dependency with newlines. For example, packages A and
        /// B give "A\nB". It returns "None." when there is no client MSIX item or the list is
        /// empty.
        /// </summary>
        public string DependenciesAkaPlugins_Display
        {
            get
            {
                string toret = "";
                if(cItem_msix!=null)
                {
                    foreach (Microsoft.Windows.Appx.PackageManager.Commands.AppxPackage i in cItem_msix.DependenciesAkaPlugins)
                    {
                        if (toret.Length > 0)
                            toret += "\n";
                        toret += i.Name;
                    }  
                }
                if (toret.Length > 0) return toret;
                else return "None.";
            }
        }
        /// <summary>
        /// Same rule as the client-side list above, but applied to the store-side MSIX dependency
        /// list, which must not be null when uItem_msix is set.
        /// </summary>
        public Visibility Dependencies_Visibility
        {
            get
            {
                if (uItem_msix != null)
                {

                    if (uItem_msix.Dependencies.Count == 0) //Not an addon!
                    {
                        return Visibility.Collapsed;
                    }
                    else
                    {
                        return Visibility.Visible;
                    }
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Joins each store-side dependency's DepdencyPackageName with newlines, using the same
        /// separator rule and "None." fallback as DependenciesAkaPlugins_Display.
        /// </summary>
        public string Dependencies_Display
        {
            get
            {
                string toret = "";
                if (uItem_msix != null)
                {
                    foreach (UncItem_RequiredDependency_Msix i in uItem_msix.Dependencies)
                    {
                        if (toret.Length > 0)
                            toret += "\n";
                        toret += i.DepdencyPackageName;
                    }
                }
                if (toret.Length > 0) return toret;
                else return "None.";
            }
        }
        //General display columns
        public Visibility IsInPackageStore_Visibility { 
            // Maps isInPackageStore directly to Visible or Collapsed.
            get 
            {
                if (isInPackageStore) return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Only store-side MSIX items have a filename to show here. Every other item gets the empty
        /// string.
        /// </summary>
        public string PackageStoreFile_Display
        {
            get
            {
                if (uItem_msix != null) return uItem_msix.Msix_Filename;
                else return "";  //shouldnt be useful for appv
            }
        }

        /// <summary>
        /// Visible for a client item, or for a store-side item that outside code has flagged as
        /// published with its dependencies met.
        /// </summary>
        public Visibility IsAtClient_Visibility
        { 
            get 
            { 
                if (isAtClient || HasRequiredDependenciesMetAndIsActuallyPublished) return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Only a client MSIX item supplies a folder. Both of the other branches return the empty
        /// string.
        /// </summary>
        public string ClientFolder_Display
        {
            get
            {
                if (cItem_msix != null) return cItem_msix.InstallLocation;
                else if (HasRequiredDependenciesMetAndIsActuallyPublished) return "";
                else return "";  //shouldnt be useful for appv
            }
        }
        
        /// <summary>
        /// User assignment takes precedence over machine assignment. With AD disabled, the
        /// constructors leave didAdGroupExist false, so this shows "False" unless the flag is set
        /// elsewhere.
        /// </summary>
        public string AdGroupMembership_Display
        {
            get
            {
                if (didAdGroupExist)
                {
                    if (isAssignedToUser)
                        return "Assigned to User.";
                    else if (isAssignedToMachine)
                        return "Assigned to Machine.";
                    else
                        return "Group exists but not assigned.";
                }
                else
                {
                    return "False";
                }
                    
            }
        }

        /// <summary>
        /// Tries the client MSIX item first, then the store-side one. App-V rows get the empty
        /// string, and the click handlers append this value to their event log messages.
        /// </summary>
        public string PackageDisplayName_Display
        {
            get
            {
                if (cItem_msix != null) return cItem_msix.PackageDisplayName;
                if (uItem_msix != null) return uItem_msix.PkgInternal_DisplayName;
                else return "";  //shouldnt be useful for appv
            }
        }
        /// <summary>
        /// Client item first, then store item, the same precedence as PackageDisplayName_Display.
        /// </summary>
        public string PackageFullName_Display
        {
            get
            {
                if (cItem_msix != null) return cItem_msix.PackageFullName;
                if (uItem_msix != null) return uItem_msix.PkgInternal_FullName;
                else return "";  //shouldnt be useful for appv
            }
        }
        /// <summary>
        /// Client item first, then store item, the same precedence as PackageDisplayName_Display.
        /// </summary>
        public string PackageFamilyName_Display
        {
            get
            {
                if (cItem_msix != null) return cItem_msix.PackageFamilyName;
                if (uItem_msix != null) return uItem_msix.PkgInternal_FamilyName;
                else return "";  //shouldnt be useful for appv
            }
        }
        /// <summary>
        /// Unlike the three properties above, this one tries the store item first. When both MSIX
        /// items exist, the store-side publisher is shown.
        /// </summary>
        public string PublisherName_Display
        {
            get
            {
                if (uItem_msix != null) return uItem_msix.PkgInternal_Publisher;
                if (cItem_msix != null) return cItem_msix.Publisher;
                else return "";  //shouldnt be useful for appv
            }
        }
        /// <summary>
        /// Also tries the store item first, matching PublisherName_Display.
        /// </summary>
        public string PublisherDisplayName_Display
        {
            get
            {
                if (uItem_msix != null) return uItem_msix.PkgInternal_PublisherDisplayName;
                if (cItem_msix != null) return cItem_msix.PublisherDisplayName;
                else return "";  //shouldnt be useful for appv
            }
        }
        /// <summary>
        /// The client item's own architecture string is preferred. For a store-only item it is
        /// derived from the sequencing flag: true gives "x64" and false gives "x86".
        /// </summary>
        public string Architecture_Display
        {
            get
            {
                if (cItem_msix != null) return cItem_msix.Architecture;
                // The first else belongs to the inner flag test and the second to the null check,
                // so items with no MSIX object get the empty string.
                if (uItem_msix != null) if (uItem_msix.prerequisites_SequencedOnX64) return "x64"; else return "x86";
                else return "";  //shouldnt be useful for appv
            }
        }
        

        //Functions
        public ContextMenu DisplayContextMenu
        {
            // Builds a new ContextMenu on every read, so the menu always reflects the current
            // FamilyBucket and flags. Each action item gets this object as its DataContext, and
            // its Click goes to an instance handler of this object, so a click always acts on this
            // row. The setter ignores its value.
            get
            {
                ContextMenu cm = new ContextMenu();

                //First, the header of the pop-up menu
                MenuItem hitm = new MenuItem();
                // The first item is a bold heading showing the package name, and it has no Click
                // handler.
                hitm.Header = DisplayName + " options:";
                hitm.Margin = new Thickness(-35, 0, 0, 0);
                hitm.FontWeight = FontWeights.Bold;
                cm.Items.Add(hitm);

                //Next the View Details menu item
                MenuItem VDEtim = new MenuItem();
                VDEtim.Header = "View Package Details";
                // The view-details item is created before the switch and added at the end of every
                // case, so it is always the last entry.
                VDEtim.Click += ViewThisPackageClick;
                VDEtim.DataContext = this;

                
                switch (FamilyBucket)
                {
                    case FamilyBuckets.Available:
                        // For App-V, the user and machine entries are independent, so an item
                        // assigned both ways shows both. The third test covers items that count as
                        // assigned but to neither target.
                        if (uItem_appv!=null)
                        {
                            if (isAssignedToUser)
                            {
                                MenuItem INUSERtim = new MenuItem();
                                INUSERtim.Header = "Add/Publish (User)";
                                INUSERtim.Click += InstallThisPackageClick;
                                INUSERtim.DataContext = this;
                                cm.Items.Add(INUSERtim);
                            }

                            if (isAssignedToMachine)
                            {
                                MenuItem INMACHINEtim = new MenuItem();
                                INMACHINEtim.Header = "Add/Publish (Machine)";
                                INMACHINEtim.Click += InstallThisPackageClick;
                                INMACHINEtim.DataContext = this;
                                cm.Items.Add(INMACHINEtim);
                            }

                            // For example, with AD off the constructor sets isAssignedSomehow true
                            // and both specific flags false, so only "Add/Publish (User)" is
                            // offered.
                            if (!isAssignedToUser && !isAssignedToMachine && isAssignedSomehow)
                            {
                                //Need to install in User mode
                                MenuItem INUSERtim = new MenuItem();
                                INUSERtim.Header = "Add/Publish (User)";
                                INUSERtim.Click += InstallThisPackageClick;
                                INUSERtim.DataContext = this;
                                cm.Items.Add(INUSERtim);
                            }
                        }
                        else if (uItem_msix!=null)
                        {
                            

                                // MSIX items always get a single user install entry, with no
                                // assignment check.
                                MenuItem INUSERtim = new MenuItem();
                                INUSERtim.Header = "Install (User)";
                                INUSERtim.Click += InstallThisPackageClick;
                                INUSERtim.DataContext = this;
                                cm.Items.Add(INUSERtim);
                            
                        }
                        cm.Items.Add(VDEtim);
                        break;

                    // Mirrors the Available case, with Upgrade headers wired to
                    // UpgradeThisPackageClick.
                    case FamilyBuckets.Upgrade:
                        if (uItem_appv != null)
                        {

                            if (isAssignedToUser)
                            {
                                MenuItem INUSERtim = new MenuItem();
                                INUSERtim.Header = "Upgrade (User)";
                                INUSERtim.Click += UpgradeThisPackageClick;
                                INUSERtim.DataContext = this;
                                cm.Items.Add(INUSERtim);
                            }

                            if (isAssignedToMachine)
                            {
                                MenuItem INMACHINEtim = new MenuItem();
                                INMACHINEtim.Header = "Upgrade (Machine)";
                                INMACHINEtim.Click += UpgradeThisPackageClick;
                                INMACHINEtim.DataContext = this;
                                cm.Items.Add(INMACHINEtim);
                            }

                            if (!isAssignedToUser && !isAssignedToMachine && isAssignedSomehow)
                            {
                                //Need to install in User mode
                                MenuItem INUSERtim = new MenuItem();
                                INUSERtim.Header = "Upgrade (User)";
                                INUSERtim.Click += UpgradeThisPackageClick;
                                INUSERtim.DataContext = this;
                                cm.Items.Add(INUSERtim);
                            }
                        }
                        else if (uItem_msix != null)
                        {

                            
                            
                            // Store-side MSIX items get a single user upgrade entry, again without
                            // checking assignment.
                            MenuItem INtim1 = new MenuItem();
                            INtim1.Header = "Install Upgrade (User)";
                            INtim1.Click += UpgradeThisPackageClick;
                            INtim1.DataContext = this;
                            cm.Items.Add(INtim1);

                        }

                        cm.Items.Add(VDEtim);
                        break;

                    case FamilyBuckets.Current:

                        // Current, Obsolete and Unauthorized all offer the same user uninstall
                        // entry followed by view details.
                        MenuItem UNtim2 = new MenuItem();
                        UNtim2.Header = "Uninstall (User)";
                        UNtim2.Click += UninstallThisPackageClick;
                        UNtim2.DataContext = this;
                        cm.Items.Add(UNtim2);

                        cm.Items.Add(VDEtim);
                        break;

                    case FamilyBuckets.Obsolete:

                        MenuItem UNtim3 = new MenuItem();
                        UNtim3.Header = "Uninstall (User)";
                        UNtim3.Click += UninstallThisPackageClick;
                        UNtim3.DataContext = this;
                        cm.Items.Add(UNtim3);
                        cm.Items.Add(VDEtim);
                        break;

                    case FamilyBuckets.Unauthorized:
                        MenuItem UNtimU = new MenuItem();
                        UNtimU.Header = "Uninstall (User)";
                        UNtimU.Click += UninstallThisPackageClick;
                        UNtimU.DataContext = this;
                        cm.Items.Add(UNtimU);
                        cm.Items.Add(VDEtim);
                        break;

                    // Any other bucket, such as NotRequired or Unavailable, gets only the
                    // view-details entry after the heading.
                    default:
                        cm.Items.Add(VDEtim);
                        break;
                }
                return cm;
            }
            set
            { }
        }

        /// <summary>
        /// Decides machine or user mode only from the clicked item's header text, so the
        /// "(Machine)" wording in DisplayContextMenu and the test below must stay in step. App-V is
        /// tried before MSIX, and both use the store-side item. RunAPass is called after the try
        /// block, so the list refreshes whether the add succeeded or failed.
        /// </summary>
        private void InstallThisPackageClick(object sender, System.EventArgs e)
        {
            System.Windows.Controls.MenuItem mnu = (System.Windows.Controls.MenuItem)sender;

            Boolean machineModeInstall = false;
            if (mnu.Header.ToString().Contains("(Machine)"))
                machineModeInstall = true;

            try
            {
                if (uItem_appv != null)
                {
                    MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Information, "User Request to Install AppV Package " + PackageDisplayName_Display);

                    // Passes the store folder, package file, package and version IDs, and both
                    // config filenames, which may be null or empty.
                    MainWindow.AddPackage_AppV(uItem_appv.UNC_Folder, uItem_appv.AppV_Filename, uItem_appv.PkgInternal_IDGuid,
                    uItem_appv.PkgInternal_VersionIDGuid, uItem_appv.DepCfg_Filename, uItem_appv.UserCfg_Filename, machineModeInstall);
                }
                else if (uItem_msix != null)
                {
                    MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Information, "User Request to Install MSIX Package " + PackageDisplayName_Display);
                    // MSIX install is passed only the store folder and filename, with false as the
                    // last argument, whatever the header says.
                    MainWindow.AddPackage_Msix(uItem_msix.UNC_Folder, uItem_msix.Msix_Filename, false);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the method goes on to refresh.
                MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Error, "Error Installing Package: " + ex.Message);
            }

            ((MainWindow)Application.Current.MainWindow).RunAPass();

        }
        /// <summary>
        /// Performs the same AddPackage calls as InstallThisPackageClick, with the same store-side
        /// arguments and the same header-based machine-mode test. Here the sender cast is inside
        /// the try, so a bad sender is logged instead of thrown. The refresh runs after the try in
        /// every case.
        /// </summary>
        private void UpgradeThisPackageClick(object sender, System.EventArgs e)
        {
            try
            {
                System.Windows.Controls.MenuItem mnu = (System.Windows.Controls.MenuItem)sender;

                Boolean machineModeInstall = false;
                if (mnu.Header.ToString().Contains("(Machine)"))
                    machineModeInstall = true;

                if (uItem_appv != null)
                {
                    MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Information, "User Request to Upgrade AppV Package " + PackageDisplayName_Display);

                    MainWindow.AddPackage_AppV(uItem_appv.UNC_Folder, uItem_appv.AppV_Filename, uItem_appv.PkgInternal_IDGuid,
                    uItem_appv.PkgInternal_VersionIDGuid, uItem_appv.DepCfg_Filename, uItem_appv.UserCfg_Filename, machineModeInstall);
                }
                else if (uItem_msix != null)
                {
                    MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Information, "User Request to Upgrade with MSIX Package " + PackageDisplayName_Display);
                    MainWindow.AddPackage_Msix(uItem_msix.UNC_Folder, uItem_msix.Msix_Filename, false);
                }
            }
            catch (Exception ex)
            {
                MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Error, "Error Upgrading Package: " + ex.Message);
            }

            ((MainWindow)Application.Current.MainWindow).RunAPass();

        }
        /// <summary>
        /// Removes the client-side package, trying App-V first (by PackageId and VersionId) and
        /// then MSIX (by its full name). If there is no client item, it removes a store-side MSIX
        /// package flagged as published by its internal full name. When none of these apply,
        /// nothing is removed, but the refresh still runs.
        /// </summary>
        private void UninstallThisPackageClick(object sender, System.EventArgs e)
        {
            //Handle the uninstall when clicked

            System.Windows.Controls.MenuItem mnu = (System.Windows.Controls.MenuItem)sender;

            // Uses the same header-text test as the install handler.
            Boolean machineModeInstall = false;
            if (mnu.Header.ToString().Contains("(Machine)"))
                machineModeInstall = true;


            try
            {
                if (cItem_appv != null)
                {
                    MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Information, "User Request to Remove AppV Package " + PackageDisplayName_Display);

                    // Removal uses the client item's IDs, not the store item's.
                    MainWindow.RemovePackage_AppV(cItem_appv.PackageId, cItem_appv.VersionId, machineModeInstall);
                }
                else if (cItem_msix != null)
                {
                    MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Information, "User Request to Uninstall MSIX Package " + PackageDisplayName_Display);
                    MainWindow.UninstallPackage_Msix(cItem_msix.PackageFullName, false);
                }
                else if (HasRequiredDependenciesMetAndIsActuallyPublished && uItem_msix != null)
                {
                    MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Information, "User Request to Uninstall MSIX Package AddOn" + PackageDisplayName_Display);
                    MainWindow.UninstallPackage_Msix(uItem_msix.PkgInternal_FullName, false);
                }
            }
            catch  (Exception ex)
            {
                MainWindow.DumpToEventlog(MainWindow.EventLogEntryType.Error, "Error UnInstalling Package: " + ex.Message);
            }

            ((MainWindow)Application.Current.MainWindow).RunAPass();

        }
        /// <summary>
        /// Only MSIX rows open a detail window, so for App-V rows the click does nothing. Every
        /// exception, including one thrown while building or showing the window, is swallowed with
        /// no logging.
        /// </summary>
        private void ViewThisPackageClick(object sender, System.EventArgs e)
        {
            //Handle the view details click
            try
            {
                System.Windows.Controls.MenuItem mnu = (System.Windows.Controls.MenuItem)sender;

                if (uItem_msix != null || cItem_msix != null)
                {

                    System.Windows.Media.SolidColorBrush DetailWindowBackgroundBrush = null;
                    System.Windows.Media.SolidColorBrush DetailWindowForegroundBrush = null;

                    // Every background is fully opaque (alpha 255) and every foreground is half
                    // transparent (alpha 128). A bucket with no case here leaves both brushes null
                    // when they are passed to the detail window.
                    switch (FamilyBucket)
                    {
                        case FamilyBuckets.Available:
                            DetailWindowBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 128, 160, 255));
                            DetailWindowForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 255, 255, 255));
                            break;
                        case FamilyBuckets.Current:
                            DetailWindowBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 224, 255, 224));
                            DetailWindowForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 0, 0, 0));
                            break;
                        // NotRequired, Obsolete and Unauthorized share the same colour pair.
                        case FamilyBuckets.NotRequired:
                            DetailWindowBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 48, 48));
                            DetailWindowForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 0, 0, 0));
                            break;
                        case FamilyBuckets.Obsolete:
                            DetailWindowBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 48, 48));
                            DetailWindowForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 0, 0, 0));
                            break;
                        case FamilyBuckets.Unauthorized:
                            DetailWindowBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 48, 48));
                            DetailWindowForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 0, 0, 0));
                            break;
                        case FamilyBuckets.Unavailable:
                            DetailWindowBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0));
                            DetailWindowForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 255, 255, 255));
                            break;
                        case FamilyBuckets.Upgrade:
                            DetailWindowBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 224));
                            DetailWindowForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 0, 0, 0));
                            break;
                    }
                    // The detail window gets this item itself along with the chosen brushes.
                    DetailItem.MsixFamilyItemDetail md = new DetailItem.MsixFamilyItemDetail(this, DetailWindowBackgroundBrush, DetailWindowForegroundBrush);
                    md.ShowActivated = true;
                    md.Show();
                }
                
            }
            catch
            {
                //Dont care if there is an exception
            }
        }


        /// <summary>
        /// Builds an item with no source object, used by calling code to set fields directly. Like
        /// every constructor, it reads the static MainWindow.M_Configuration, so that configuration
        /// must exist before any item is created.
        /// </summary>
        public AllPkgFamilyDisplayItem(string displayname)
        {
            DisplayName = displayname;
            // Without AD, items count as assigned, so DisplayContextMenu still offers a user add
            // or upgrade entry for App-V. With AD, every assignment flag starts false until the
            // group checks set them.
            if (!MainWindow.M_Configuration.R_UseAD)
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = true;
                didAdGroupExist = false;
            }
            else
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = false;
                didAdGroupExist = false;
            }

            // Neither location flag is set, so both location columns stay collapsed unless the
            // flags are set later.
            isInPackageStore = false;
            isAtClient = false;

            isPublishedGlobally = false;
            isPublishedToThisUser = false;
            isPublishedGloballyOrToThisUser = false;
            isNewerVersionAvailable = false;


            IconImage = null;

            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }

        /// <summary>
        /// A package-store App-V item. It copies the name, package ID, version ID and version from
        /// the store item and marks the item as being in the package store.
        /// </summary>
        public AllPkgFamilyDisplayItem(PkgItemUNC_AppV uncItem)
        {
            uItem_appv = uncItem;

            DisplayName = uncItem.PkgInternal_Name;
            if (!MainWindow.M_Configuration.R_UseAD)
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = true;
                didAdGroupExist = false;
            }
            else
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = false;
                didAdGroupExist = false;
            }

            isInPackageStore = true;
            isAtClient = false;

            isPublishedGlobally = false;
            isPublishedToThisUser = false;
            isPublishedGloballyOrToThisUser = false;

            IconImage = null;

            PackageID = uncItem.PkgInternal_IDGuid;
            PackageVersionId = uncItem.PkgInternal_VersionIDGuid;
            Version = uncItem.PkgInternal_Version;
            isNewerVersionAvailable = false;

            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }
        /// <summary>
        /// A package-store MSIX item. It copies the name and version, but leaves PackageID and
        /// PackageVersionId null.
        /// </summary>
        public AllPkgFamilyDisplayItem(PkgItemUNC_Msix uncItem)
        {
            uItem_msix = uncItem;

            DisplayName = uncItem.PkgInternal_Name;
            if (!MainWindow.M_Configuration.R_UseAD)
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = true;
                didAdGroupExist = false;
            }
            else
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = false;
                didAdGroupExist = false;
            }

            isInPackageStore = true;
            isAtClient = false;

            isPublishedGlobally = false;
            isPublishedToThisUser = false;
            isPublishedGloballyOrToThisUser = false;

            IconImage = null;
           
            Version = uncItem.PkgInternal_Version;
            isNewerVersionAvailable = false;
            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }
        /// <summary>
        /// A client-installed App-V item. It takes the name, IDs, version and publication state
        /// from the client package and marks the item as present at the client.
        /// </summary>
        public AllPkgFamilyDisplayItem(PkgItem_AppV clientItem)
        {
            cItem_appv = clientItem;
            DisplayName = clientItem.Name;
            if (!MainWindow.M_Configuration.R_UseAD)
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = true;
                didAdGroupExist = false;
            }
            else
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = false;
                didAdGroupExist = false;
            }

            isInPackageStore = false;
            isAtClient = true;

            isPublishedGlobally = clientItem.IsPublishedGlobally;
            isPublishedToThisUser = clientItem.IsPublishedToUser;
            // The combined flag is the OR of the two. For example, published globally but not to
            // the user gives true.
            isPublishedGloballyOrToThisUser = clientItem.IsPublishedToUser || clientItem.IsPublishedGlobally;

            IconImage = null;

            PackageID = clientItem.PackageId;
            PackageVersionId = clientItem.VersionId;
            Version = clientItem.Version;
            isNewerVersionAvailable = false;

            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }
        /// <summary>
        /// A client-installed MSIX item. It takes its name from PackageDisplayName and copies the
        /// version and publication state. PackageID and PackageVersionId stay null.
        /// </summary>
        public AllPkgFamilyDisplayItem(PkgItem_Msix clientItem)
        {
            cItem_msix = clientItem;
            DisplayName = clientItem.PackageDisplayName;
            if (!MainWindow.M_Configuration.R_UseAD)
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = true;
                didAdGroupExist = false;
            }
            else
            {
                isAssignedToUser = false;
                isAssignedToMachine = false;
                isAssignedSomehow = false;
                didAdGroupExist = false;
            }

            isInPackageStore = false;
            isAtClient = true;

            isPublishedGlobally = clientItem.IsPublishedGlobally;
            isPublishedToThisUser = clientItem.IsPublishedToUser;
            isPublishedGloballyOrToThisUser = clientItem.IsPublishedToUser || clientItem.IsPublishedGlobally;

            IconImage = null;
            Version = clientItem.Version;
            isNewerVersionAvailable = false;

            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }
    }
}
