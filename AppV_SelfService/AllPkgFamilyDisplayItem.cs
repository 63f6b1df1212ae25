/*
 * Holds one row of the self-service package list, joining what is known about a package family
 * from the package store (App-V or MSIX) and from the local client inventory. Each constructor
 * takes a single source and copies its name, version and, where available, IDs and publishing
 * state. It also sets isInPackageStore or isAtClient to match that source. The other source,
 * assignment results, upgrade and availability fields stay at their defaults for later code to
 * fill. Assignment flags are seeded from the shared AppVSelfService.M_Configuration.R_UseAD
 * setting at construction time.
 */
using System;
using System.Linq;

namespace AppV_SelfService
{
    /// <summary>
    /// A constructor fills at most one of the four source references below; the rest stay null
    /// until set through their properties.
    /// </summary>
    public class AllPkgFamilyDisplayItem
    {
        // true if the property has a value from Unc package information
        public bool isInPackageStore { get; set; }
        /// <summary>
        /// Set only by the App-V package-store constructor; stays null for MSIX and client-only
        /// items.
        /// </summary>
        public PkgItemUNC_AppV uItem_appv { get; set; }
        public PkgItemUNC_Msix uItem_msix { get; set; }

        // true if the property has a value from local client package inventory information
        public bool isAtClient { get; set; }
        /// <summary>
        /// Set only by the App-V client constructor; cItem_msix is likewise set only by the MSIX
        /// client constructor.
        /// </summary>
        public PkgItem_AppV cItem_appv { get; set; }
        public PkgItem_Msix cItem_msix { get; set; }

        // properties populated by inspection of package store and local client package inventory
        public string DisplayName { get; set; }
        public string PackageID { get; set; }
        public string PackageVersionId { get; set; }
        public string Version { get; set; }

        // properties determined by package manager & validation server AD group membership
        public bool isAssignedToUser { get; set; }
        public bool isAssignedToMachine { get; set; }
        /// <summary>
        /// Starts true when AD is not in use, so the item counts as assigned without any group
        /// lookup; with AD it starts false.
        /// </summary>
        public bool isAssignedSomehow { get; set; }
        public bool didAdGroupExist { get; set; }

        // Items comparted for an appv package vs an msix package
        public bool isPublishedGlobally { get; set; }
        /// <summary>
        /// Filled only by the client constructors, as the OR of the client item's user and global
        /// publishing flags.
        /// </summary>
        public bool isPublishedGloballyOrToThisUser { get; set; }

        /// <summary>
        /// No constructor sets HasRequiredDependenciesMetAndIsActuallyPublished; it keeps the bool
        /// default false until assigned.
        /// </summary>
        public bool isNewerVersionAvailable { get; set; }
        public string UpgradeVersion { get; set; }
        public bool HasRequiredDependenciesMetAndIsActuallyPublished { get; set; }
        public string ReasonUnavailable { get; set; }

        // where to display the package for the family
        public string SuitableDisplayText { get; set; }

        /// <summary>
        /// True when the MSIX store record lists at least one dependency whose
        /// DependencyIsPresentAtClient is false. For example, with dependencies flagged present,
        /// missing, present, the loop stops at the second and returns true. It is recomputed on
        /// each read, so it follows later changes to those flags.
        /// </summary>
        public bool HasUnmetRequiredDependency
        {
            get
            {
                bool bDepIsPresent = false;
                // Items without an MSIX store record, such as App-V or client-only items, always
                // report false here; an empty dependency list also gives false.
                if (uItem_msix != null)
                {
                    foreach (UncItem_RequiredDependency_Msix urdmsix in uItem_msix.Dependencies)
                    {
                        if (urdmsix.DependencyIsPresentAtClient == false)
                        {
                            // Despite its name, the local flag records that a missing dependency
                            // was found, which is the property's result.
                            bDepIsPresent = true;
                            // One missing dependency is enough, so the rest of the list is not
                            // checked.
                            break;
                        }
                    }
                }
                return bDepIsPresent;
            }
        }

        public FamilyBuckets FamilyBucket {get; set;}

        // Special case where AD group does not exist, so there must be SOME group with which it 
        // is associated and we must know who the assignee is.
        public AllPkgFamilyDisplayItem(string displayname)
        {
            // Only the name is set here; IDs, Version and all four source references stay null,
            // and both location flags are false.
            DisplayName = displayname;
            // R_UseAD is read at construction, so items built before a configuration change keep
            // the old assignment defaults.
            if (AppVSelfService.M_Configuration.R_UseAD == false)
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
            isAtClient = false;

            isPublishedGlobally = false;
            isPublishedGloballyOrToThisUser = false;

            isNewerVersionAvailable = false;
            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }

        // Constructor for an item where package store "unc_appv" is known but package is not at client.
        public AllPkgFamilyDisplayItem(PkgItemUNC_AppV uncItem)
        {
            uItem_appv = uncItem;

            DisplayName = uncItem.PkgInternal_Name;
            if (AppVSelfService.M_Configuration.R_UseAD == false)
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

            // Store-based items start unpublished; publishing state comes only from client
            // inventory.
            isInPackageStore = true;
            isAtClient = false;

            // The App-V store record supplies package and version IDs, so later code can match
            // this item against client App-V records.
            PackageID = uncItem.PkgInternal_IDGuid;
            PackageVersionId = uncItem.PkgInternal_VersionIDGuid;
            Version = uncItem.PkgInternal_Version;

            isPublishedGlobally = false;
            isPublishedGloballyOrToThisUser = false;

            isNewerVersionAvailable = false;
            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }

        // Constructor for an item where package store "uItem_msix" is known but package is not at client.
        public AllPkgFamilyDisplayItem(PkgItemUNC_Msix uncItem)
        {
            uItem_msix = uncItem;

            // The MSIX store record gives a name and version only; PackageID and PackageVersionId
            // stay null for this item.
            DisplayName = uncItem.PkgInternal_Name;

            if (AppVSelfService.M_Configuration.R_UseAD == false)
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

            Version = uncItem.PkgInternal_Version;

            isPublishedGlobally = false;
            isPublishedGloballyOrToThisUser = false;

            isNewerVersionAvailable = false;
            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }

        // Constructor for an item where only client item information is available.
        public AllPkgFamilyDisplayItem(PkgItem_AppV clientItem)
        {
            cItem_appv = clientItem;

            // Client App-V items use the client Name rather than a store name, so a later merge
            // with a store record may leave a different DisplayName.
            DisplayName = clientItem.Name;

            if (AppVSelfService.M_Configuration.R_UseAD == false)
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
            // Example: IsPublishedToUser true and IsPublishedGlobally false gives
            // isPublishedGlobally false but isPublishedGloballyOrToThisUser true.
            isPublishedGloballyOrToThisUser = clientItem.IsPublishedToUser || clientItem.IsPublishedGlobally;

            // APPV stuff
            PackageID = clientItem.PackageId;
            PackageVersionId = clientItem.VersionId;
            Version = clientItem.Version;

            isNewerVersionAvailable = false;
            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }

        // Constructor for an item where only client item information is available.
        public AllPkgFamilyDisplayItem(PkgItem_Msix clientItem) 
        {
            cItem_msix = clientItem;

            // MSIX client items take PackageDisplayName, unlike the App-V client constructor,
            // which uses Name.
            DisplayName = clientItem.PackageDisplayName;

            if (AppVSelfService.M_Configuration.R_UseAD == false)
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
            isPublishedGloballyOrToThisUser = clientItem.IsPublishedToUser || clientItem.IsPublishedGlobally;

            // Only Version is copied from the MSIX client record; PackageID and PackageVersionId
            // stay null, as in the MSIX store constructor.
            Version = clientItem.Version;

            isNewerVersionAvailable = false;
            UpgradeVersion = "";
            ReasonUnavailable = "";
            SuitableDisplayText = "";
        }
    }
}
