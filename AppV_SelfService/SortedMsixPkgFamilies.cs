/*
 * Keeps MSIX package families sorted by name, each with its versions sorted numerically, and
 * merges in authorization records, share packages, client packages and prebuilt display items. For
 * an existing family, the package Add overloads pass versions to MsixPkgFamily.AddVersion and then
 * MarkOlderVersions, except where a client package fills in a share-only entry directly; otherwise
 * they create a family in name order holding just that version. Family assignment flags are copied
 * onto a version only by the share and display-item overloads, and only into an existing family,
 * so authorization records must be added first for versions to carry them. Families created by
 * package adds count as authorized when AppVSelfService.M_Configuration.R_UseAD is false.
 */
using System;
using System.Collections.Generic;

namespace AppV_SelfService
{
    /// <summary>
    /// Names one package that a share MSIX package depends on. The constructor does not set
    /// DependencyIsPresentAtClient, so it stays null until assigned and can hold null, true or
    /// false.
    /// </summary>
    public class UncItem_RequiredDependency_Msix
    {
        public UncItem_RequiredDependency_Msix(string name)
        {
            DepdencyPackageName = name;
        }

        public string DepdencyPackageName { get; set; }
        public bool? DependencyIsPresentAtClient { get; set; }
    }
    /// <summary>
    /// Plain holder for one MSIX package read from a share folder. Each Add method only assigns, so
    /// a later call overwrites an earlier one, and fields never assigned stay null. Icons and
    /// Dependencies start as empty lists. PkgInternal_Name and PkgInternalArchitecture have no
    /// setter method and are assigned directly.
    /// </summary>
    public class PkgItemUNC_Msix
    {
        public string UNC_Folder;
        public string Msix_Filename;
        public string PkgInternal_Name;
        public string PkgInternal_DisplayName;
        public string PkgInternal_FullName;
        public string PkgInternal_FamilyName;
        public string PkgInternal_Version;
        public string PkgInternalArchitecture;
        public List<string> Icons = new List<string>();
        public List<UncItem_RequiredDependency_Msix> Dependencies = new List<UncItem_RequiredDependency_Msix>();
        public PkgItemUNC_Msix(string folder)
        {
            UNC_Folder = folder;
        }
        public void AddMsixFileName(string msixfilename)
        {
            Msix_Filename = msixfilename;
        }
        public void AddDisplayName(string displayname)
        {
            PkgInternal_DisplayName = displayname;
        }
        public void AddFullName(string fullname)
        {
            PkgInternal_FullName = fullname;
        }
        public void AddFamilyName(string familyname)
        {
            PkgInternal_FamilyName = familyname;
        }
        public void AddVersion(string version)
        {
            PkgInternal_Version = version;
        }
    }
    /// <summary>
    /// One package family. PkgVersions is kept in ascending System.Version order, so index 0 is the
    /// oldest version. The four flags describe assignment of the family as a whole. IsAuthorized is
    /// set by the Add methods of SortedMsixPkgFamilies and may also be raised by AddVersion.
    /// </summary>
    public class MsixPkgFamily
    {
        public string PkgName;
        public bool DidAdGroupExist;
        public bool IsAuthorizedAsUser;
        public bool IsAuthorizedAsMachine;
        public bool IsAuthorized;
        public string PkgId;
        public List<AllPkgFamilyDisplayItem> PkgVersions = new List<AllPkgFamilyDisplayItem>();
        public void AddVersion(PkgItem_Msix clientItem)
        {
            int position = 0;
            foreach (AllPkgFamilyDisplayItem item in PkgVersions)
            {
                int iCompare = new Version(item.Version).CompareTo(new Version(clientItem.Version));
                if (iCompare == 0)
                {
                    // update client info
                    item.cItem_msix = clientItem;
                    item.isAtClient = true;
                    item.isPublishedGlobally = clientItem.IsPublishedGlobally;
                    // A version counts as available to this user when it is published either to
                    // the user or globally.
                    item.isPublishedGloballyOrToThisUser = clientItem.IsPublishedToUser || clientItem.IsPublishedGlobally;
                    return;
                }
                if (iCompare > 0)
                {

                    AllPkgFamilyDisplayItem poItem = new AllPkgFamilyDisplayItem(clientItem);
                    PkgVersions.Insert(position, poItem);
                    return;
                }
                position++;
            }

            AllPkgFamilyDisplayItem pkgItem_to_add = new AllPkgFamilyDisplayItem(clientItem);
            PkgVersions.Add(pkgItem_to_add);
        }
        /// <summary>
        /// Inserts a display item before the first larger version. There is no equality check, so
        /// an equal version lands after the existing ones and both remain. IsAuthorized is only
        /// raised here: it becomes true when the item is assigned to the user or AD is not in use,
        /// and it is never lowered.
        /// </summary>
        public void AddVersion(AllPkgFamilyDisplayItem item)
        {
            int position = 0;
            if (item.isAssignedToUser || (!AppVSelfService.M_Configuration.R_UseAD))
            {
                IsAuthorized = true;
            }
            foreach (AllPkgFamilyDisplayItem base_item in PkgVersions)
            {
                if (new Version(base_item.Version).CompareTo(new Version(item.Version)) > 0)
                {
                    PkgVersions.Insert(position, item);
                    return;
                }
                position++;
            }
            PkgVersions.Add(item);
        }
        public AllPkgFamilyDisplayItem FindPFDI_byVersion(string version)
        {
            try
            {
                foreach (AllPkgFamilyDisplayItem base_item in PkgVersions)
                {
                    if (base_item.Version.Equals(version))
                    {
                        return base_item;
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Same search keyed on PackageVersionId, with the same null result on no match or on an
        /// exception.
        /// </summary>
        public AllPkgFamilyDisplayItem FindPFDI_byVersionId(string versionId)
        {
            try
            {
                foreach (AllPkgFamilyDisplayItem base_item in PkgVersions)
                {
                    if (base_item.PackageVersionId.Equals(versionId))
                    {
                        return base_item;
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Puts the replacement at the index of the first item with the same PackageVersionId. It
        /// keeps that item's place, so the version order is not rechecked. With no matching id the
        /// list is unchanged.
        /// </summary>
        public void UpdatePFDI(AllPkgFamilyDisplayItem pfdiUpdate)
        {
            for(int I = 0; I < PkgVersions.Count; I++)
            {
                if(PkgVersions[I].PackageVersionId.Equals(pfdiUpdate.PackageVersionId))
                {
                    PkgVersions[I] = pfdiUpdate;
                    return;
                }
            }
        }
        /// <summary>
        /// True as soon as one version is both on the client and published globally or to this
        /// user; an empty family gives false.
        /// </summary>
        public bool IsAVersionPublishedGloballyOrToThisUser()
        {
            foreach (AllPkgFamilyDisplayItem pkgI in PkgVersions)
            {
                if (pkgI.isAtClient && pkgI.isPublishedGloballyOrToThisUser)
                {
                    return true;
                }
            }
            return false;
        }
        public void MarkOlderVersions()
        { // MSIX Version number is a.b.c.d
            // find largest v number
            Version vLatest = new Version();
            try
            {
                foreach (AllPkgFamilyDisplayItem allItem in PkgVersions)
                {
                    try
                    {
                        Version vi = new Version(allItem.Version);
                        if(vi > vLatest)
                        {
                            vLatest = vi;
                        }
                    }
                    catch { }
                }
                foreach (AllPkgFamilyDisplayItem allItem in PkgVersions)
                {
                    try
                    {
                        Version vi = new Version(allItem.Version);
                        if(vi < vLatest)
                        {
                            allItem.isNewerVersionAvailable = true;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
    /// <summary>
    /// PkgFamiles stays in ascending PkgName order by string.CompareTo, which is culture-sensitive.
    /// Every Add scans linearly: an equal name updates that family, the first greater name marks
    /// where a new family is inserted, and reaching the end appends. Example: with Alpha and Gamma
    /// present, adding Beta passes Alpha, finds Gamma greater at position 1, and inserts there.
    /// </summary>
    public class SortedMsixPkgFamilies
    {
        public List<MsixPkgFamily> PkgFamiles = new List<MsixPkgFamily>();
        public void Clear()
        {
            PkgFamiles.Clear();
        }
        /// <summary>
        /// Records authorization for a family by name. An existing family has all three flags
        /// overwritten; otherwise a family with no versions and no PkgId is created in order.
        /// IsAuthorized is the OR of the user and machine flags, so false and false give false
        /// whatever R_UseAD says. Version items already in the family keep their own flags.
        /// </summary>
        public void Add(string name, bool adgroupexist, bool authorizedAsUser, bool authorizedAsMachine)
        {
            int position = 0;
            foreach (MsixPkgFamily item in PkgFamiles)
            {
                int iCompare = item.PkgName.CompareTo(name);
                if (iCompare == 0)
                {
                    item.DidAdGroupExist = adgroupexist;
                    item.IsAuthorizedAsUser = authorizedAsUser;
                    item.IsAuthorizedAsMachine = authorizedAsMachine;
                    if (authorizedAsUser | authorizedAsMachine)
                    {
                        item.IsAuthorized = true;
                    }
                    else
                    {
                        item.IsAuthorized = false;
                    }
                    return;
                }
                if (iCompare > 0)
                {

                    MsixPkgFamily poItem = new MsixPkgFamily();
                    poItem.PkgName = name;
                    poItem.DidAdGroupExist = adgroupexist;
                    poItem.IsAuthorizedAsUser = authorizedAsUser;
                    poItem.IsAuthorizedAsMachine = authorizedAsMachine;
                    if (authorizedAsUser | authorizedAsMachine)
                    {
                        poItem.IsAuthorized = true;
                    }
                    else
                    {
                        poItem.IsAuthorized = false;
                    }
                    PkgFamiles.Insert(position, poItem);
                    return;
                }
                position++;
            }
            MsixPkgFamily pkgItem_to_add = new MsixPkgFamily();
            pkgItem_to_add.PkgName = name;
            pkgItem_to_add.DidAdGroupExist = adgroupexist;
            pkgItem_to_add.IsAuthorizedAsUser = authorizedAsUser;
            pkgItem_to_add.IsAuthorizedAsMachine = authorizedAsMachine;
            if (authorizedAsUser | authorizedAsMachine)
            {
                pkgItem_to_add.IsAuthorized = true;
            }
            else
            {
                pkgItem_to_add.IsAuthorized = false;
            }
            PkgFamiles.Add(pkgItem_to_add);
        }
        /// <summary>
        /// Adds a share package as a version item built from it. The family is matched on
        /// PkgInternal_Name, but a new family is named after the built item's DisplayName and given
        /// its PackageID, and later adds are matched against that name.
        /// </summary>
        public void Add(PkgItemUNC_Msix uItem_msix, int SessionId)
        { // using new unc_msix 
            int nDebugLevel_Msg = 5;
            AppVSelfService.DumpToEventLog(nDebugLevel_Msg, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add(unc_msix " + uItem_msix.PkgInternal_Name + " " + uItem_msix.PkgInternal_Version + ")");
            int position = 0;
            AllPkgFamilyDisplayItem base_Item = new AllPkgFamilyDisplayItem(uItem_msix);
            foreach (MsixPkgFamily item in PkgFamiles)
            {
                int iCompare = item.PkgName.CompareTo(uItem_msix.PkgInternal_Name);
                if (iCompare == 0) 
                {
                    // KNOWN PACKAGE NAME
                    AppVSelfService.DumpToEventLog(nDebugLevel_Msg + 1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is known item");
                    // add authorization to new object
                    if (item.IsAuthorizedAsUser)
                    {
                        base_Item.isAssignedToUser = true;
                    }
                    if (item.IsAuthorizedAsMachine)
                    {
                        base_Item.isAssignedToMachine = true;
                    }
                    if (item.IsAuthorized)
                    {
                        base_Item.isAssignedSomehow = true;
                    }
                    if (item.DidAdGroupExist)
                    {
                        base_Item.didAdGroupExist = true;
                    }
                    // AddVersion does not merge equal versions, so adding the same share package
                    // twice leaves two entries for that version.
                    item.AddVersion(base_Item);
                    item.MarkOlderVersions();
                    return;
                }
                if (iCompare > 0) // there is place here (before this item) to insert this as NEW package family
                {
                    AppVSelfService.DumpToEventLog(nDebugLevel_Msg + 1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown, insert");

                    MsixPkgFamily poItem = new MsixPkgFamily();
                    poItem.PkgName = base_Item.DisplayName;
                    poItem.PkgId = base_Item.PackageID;
                    poItem.PkgVersions.Add(base_Item);
                    // A first-seen family is authorized only when AD is not in use. The user and
                    // machine flags start false on both the family and the item.
                    if(!AppVSelfService.M_Configuration.R_UseAD)
                    {
                        poItem.IsAuthorized = true;
                        base_Item.isAssignedSomehow = true;
                    }
                    else
                    {
                        poItem.IsAuthorized = false;
                        base_Item.isAssignedSomehow = false;
                    }
                    poItem.IsAuthorizedAsUser = false;
                    base_Item.isAssignedToUser = false;
                    poItem.IsAuthorizedAsMachine = false;
                    base_Item.isAssignedToMachine = false;
                    PkgFamiles.Insert(position, poItem);
                        return;
                }
                position++;
            }
            // did NOT return, IS new item so add at the end
            AppVSelfService.DumpToEventLog(nDebugLevel_Msg + 1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown, add");

            // No family name compared greater, so the new family goes last, with the same
            // authorization rule as the insert branch.
            MsixPkgFamily item_to_add = new MsixPkgFamily();
            item_to_add.PkgName = base_Item.DisplayName;
            item_to_add.PkgId = base_Item.PackageID;
            item_to_add.PkgVersions.Add(base_Item);
            if (!AppVSelfService.M_Configuration.R_UseAD)
            {
                item_to_add.IsAuthorized = true;
                base_Item.isAssignedSomehow = true;
            }
            else
            {
                item_to_add.IsAuthorized = false;
                base_Item.isAssignedSomehow = false;
            }
            item_to_add.IsAuthorizedAsUser = false;
            base_Item.isAssignedToUser = false;
            item_to_add.IsAuthorizedAsMachine = false;
            base_Item.isAssignedToMachine = false;
            PkgFamiles.Add(item_to_add);
        }
        /// <summary>
        /// Merges a package found on the client, matched on PackageDisplayName. Each family step
        /// sits in a try block, so an exception is logged at level 1 and the scan continues with
        /// the next family, with position advanced.
        /// </summary>
        public void Add(PkgItem_Msix cItem_msix, int SessionId)
        {
            int nDebugLevel_Msg = 5;
            AppVSelfService.DumpToEventLog(nDebugLevel_Msg, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add(cItem_msix " + cItem_msix.PackageDisplayName + " " + cItem_msix.Version + ")");
            int position = 0;
            foreach (MsixPkgFamily item in PkgFamiles)
            {
                try
                {
                    int iCompare = item.PkgName.CompareTo(cItem_msix.PackageDisplayName);
                    if (iCompare == 0) // KNOWN ITEM
                    {
                        AppVSelfService.DumpToEventLog(nDebugLevel_Msg+1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is known item.");
                        // An exact string version match with no client data is a share-only entry.
                        // It receives the client details here, while its share fields stay
                        // untouched.
                        AllPkgFamilyDisplayItem alreadyKnownItem = item.FindPFDI_byVersion(cItem_msix.Version);
                        if(alreadyKnownItem != null)
                        {
                            if (alreadyKnownItem.cItem_msix == null) // known from UNC 
                            {
                                // used to assume that if version is known then already found in UNC, not true if UNC has placed a prohibitive package, and user was on-watch for it
                                // now checking if alreadyKnown has cItem_msix - if not this is new and can use it
                                AppVSelfService.DumpToEventLog(nDebugLevel_Msg + 2, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is replacement known version to known item.");
                                alreadyKnownItem.cItem_msix = cItem_msix;
                                alreadyKnownItem.isAtClient = true;
                                alreadyKnownItem.isPublishedGlobally = cItem_msix.IsPublishedGlobally;
                                alreadyKnownItem.isPublishedGloballyOrToThisUser = cItem_msix.IsPublishedGlobally || cItem_msix.IsPublishedToUser;
                                // don't alter UNC fields
                            }
                            else // alreadyKnown has been tagged w/a client from client list
                            {
                                AppVSelfService.DumpToEventLog(nDebugLevel_Msg + 2, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is known version to known item.");
                                AppVSelfService.DumpToEventLog(nDebugLevel_Msg + 2, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown version to known item.");
                                // The version already has client data, so AddVersion finds the
                                // first numerically equal item and overwrites its client details
                                // with this package.
                                item.AddVersion(cItem_msix);
                                item.MarkOlderVersions();
                            }
                        }
                        else
                        {
                                AppVSelfService.DumpToEventLog(nDebugLevel_Msg + 2, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is additional architecture known version to known item.");
                                // With no exact string match, AddVersion still merges into a
                                // numerically equal version; otherwise it inserts a new item in
                                // order.
                                item.AddVersion(cItem_msix);
                                item.MarkOlderVersions();
                        }
                        return;
                    }
                    if (iCompare > 0) // there is place here (before this item) to insert this as NEW package family
                    {
                        AppVSelfService.DumpToEventLog(nDebugLevel_Msg + 1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown, insert");
                        AllPkgFamilyDisplayItem newItem = new AllPkgFamilyDisplayItem(cItem_msix);
                        newItem.isAtClient = true;
                        if (!AppVSelfService.M_Configuration.R_UseAD)
                        {
                            newItem.isAssignedSomehow = true;
                        }
                        else
                        {
                            newItem.isAssignedSomehow = false;
                        }
                        newItem.isAssignedToMachine = false;
                        newItem.isAssignedToUser = false;
                        MsixPkgFamily poItem = new MsixPkgFamily();
                        poItem.PkgName = newItem.DisplayName;
                        // Here the family id comes from PackageVersionId, whereas the share
                        // overload uses PackageID.
                        poItem.PkgId = newItem.PackageVersionId;
                        poItem.PkgVersions.Add(newItem);
                        // The family flags copy the new item's, so both start with the same
                        // authorization.
                        poItem.IsAuthorized = newItem.isAssignedSomehow;
                        poItem.IsAuthorizedAsMachine = newItem.isAssignedToMachine;
                        poItem.IsAuthorizedAsUser = newItem.isAssignedToUser;
                        PkgFamiles.Insert(position, poItem);
                        return;
                    }
                } catch(Exception e)
                {
                    AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add exception: " + e.Message);
                }
                position++;
            }
            // did NOT return, IS new item so add at the end
            AppVSelfService.DumpToEventLog(nDebugLevel_Msg + 1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown, add");

            // Same construction as the insert branch, but appended because no family name compared
            // greater.
            AllPkgFamilyDisplayItem item_to_add = new AllPkgFamilyDisplayItem(cItem_msix);
            item_to_add.isAtClient = true;
            if (!AppVSelfService.M_Configuration.R_UseAD)
            {
                item_to_add.isAssignedSomehow = true;
            }
            else
            {
                item_to_add.isAssignedSomehow = false;
            }
            item_to_add.isAssignedToMachine = false;
            item_to_add.isAssignedToUser = false;
            MsixPkgFamily p2 = new MsixPkgFamily();
            p2.PkgName = item_to_add.DisplayName;
            p2.PkgId = item_to_add.PackageVersionId;
            p2.PkgVersions.Add(item_to_add);
            p2.IsAuthorized = item_to_add.isAssignedSomehow;
            p2.IsAuthorizedAsMachine = item_to_add.isAssignedToMachine;
            p2.IsAuthorizedAsUser = item_to_add.isAssignedToUser;
            PkgFamiles.Add(p2);
        }
        /// <summary>
        /// Adds a prebuilt display item. For a known family, all four assignment flags on the item
        /// are overwritten from the family, false values included, before AddVersion places it. For
        /// a new family only isAssignedSomehow is set, from R_UseAD; the item's user and machine
        /// flags are left as they came, and the family's stay false.
        /// </summary>
        public void Add(AllPkgFamilyDisplayItem item)
        { // for "Advertised" packages, these might contain MULTIPLE versions of the same app
            // but advertised items do not AUTOMATICALLY show as such
            // need to insert them as "different versions" and set IsNewerVersionAvailable appropriately
            int position = 0;
            foreach (MsixPkgFamily pfamily in PkgFamiles)
            {
                int iCompare = pfamily.PkgName.CompareTo(item.DisplayName);
                if (iCompare == 0)
                {
                    // set authorization
                    item.isAssignedToUser = pfamily.IsAuthorizedAsUser;
                    item.isAssignedToMachine = pfamily.IsAuthorizedAsMachine;
                    item.isAssignedSomehow = pfamily.IsAuthorized;
                    item.didAdGroupExist = pfamily.DidAdGroupExist;
                    pfamily.AddVersion(item);
                    pfamily.MarkOlderVersions();
                    return;
                }
                if (iCompare > 0) // there is place here (before this item) to insert this as NEW package family
                {
                    MsixPkgFamily poItem = new MsixPkgFamily();
                    poItem.PkgName = item.DisplayName;
                    poItem.PkgId = item.PackageVersionId;
                    if (!AppVSelfService.M_Configuration.R_UseAD)
                    {
                        poItem.IsAuthorized = true;
                        item.isAssignedSomehow = true;
                    }
                    else
                    {
                        poItem.IsAuthorized = false;
                        item.isAssignedSomehow = false;
                    }
                    poItem.PkgVersions.Add(item);
                    PkgFamiles.Insert(position, poItem);
                    return;
                }
                position++;
            }
            // did NOT return, IS new item so add at the end

            MsixPkgFamily item_to_add = new MsixPkgFamily();
            item_to_add.PkgName = item.DisplayName;
            item_to_add.PkgId = item.PackageVersionId;
            if (!AppVSelfService.M_Configuration.R_UseAD)
            {
                item_to_add.IsAuthorized = true;
                item.isAssignedSomehow = true;
            }
            else
            {
                item_to_add.IsAuthorized = false;
                item.isAssignedSomehow = false;
            }
            item_to_add.PkgVersions.Add(item);
            PkgFamiles.Add(item_to_add);
        }
    }
    /// <summary>
    /// Display record for one package. The constructor sets DisplayName and clears the six status
    /// flags, leaving PackageID, PackageVersionId, Version, UpgradeVersion, ReasonUnavailable and
    /// SuitableDisplayText null.
    /// </summary>
    public class OrganizedPackageItem
    {
        public string DisplayName { get; set; }
        public string PackageID { get; set; } // as named by APPV 
        public string PackageVersionId { get; set; }
        public string Version { get; set; }
        public bool isAssignedToUser { get; set; } // this item appears in a published set
        public bool isInPackageStore { get; set; } // this item appears in APPV content store
        public bool isAtClient { get; set; } // this item appears in APPV client db
        public bool isPublishedGlobally { get; set; } // a client db entry happens to be published globally
        public bool isPublishedGloballyOrToThisUser { get; set; }
        public bool isNewerVersionAvailable { get; set; }
        public string UpgradeVersion { get; set; }
        public string ReasonUnavailable { get; set; }
        public string SuitableDisplayText { get; set; }
        public OrganizedPackageItem(string displayname)
        {
            DisplayName = displayname;
            isAssignedToUser = false;
            isInPackageStore = false;
            isAtClient = false;
            isPublishedGlobally = false;
            isPublishedGloballyOrToThisUser = false;
            isNewerVersionAvailable = false;
        }
    }

}
