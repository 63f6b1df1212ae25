/*
 * Keeps one entry per package family in a list sorted ascending by PkgName, and merges in data
 * from several sources: authorization by name, packages found in the package store, packages
 * present on the client, and ready-made display items. Every Add overload walks the list with
 * String.CompareTo. A match updates that family, the first family that sorts after the name marks
 * the insert position, and reaching the end appends. Each family holds its versions as
 * AllPkgFamilyDisplayItem entries, and adding to a known family is followed by MarkOlderVersions.
 * Because the name-based Add changes only family fields, assignment flags reach version items only
 * when those items are added after it.
 */
using System;
using System.Collections.Generic;

namespace AppV_SelfService
{
    public class SortedAppVPkgFamilies
    {
        /// <summary>
        /// Ascending order by PkgName is kept by every Add overload; adding to this list directly
        /// would break the insert-position scan.
        /// </summary>
        public List<AppVPkgFamily> PkgFamiles = new List<AppVPkgFamily>();

        public void Clear()
        {
            this.PkgFamiles.Clear();
        }

        /// <summary>
        /// Records the AD and authorization state of a family by name. It creates the family with
        /// no versions and no PkgId if it does not exist yet.
        /// </summary>
        public void Add(string name, bool adgroupexist, bool authorizedAsUser, bool authorizedAsMachine)
        {
            // Counts the families that sort before the name. For example, with ["Alpha", "Gamma"]
            // and name "Beta", Alpha gives a negative result, so the position becomes 1; Gamma
            // gives a positive result, so "Beta" is inserted at 1.
            int insertPosition = 0;
            foreach (AppVPkgFamily pf in this.PkgFamiles)
            {
                int rc = pf.PkgName.CompareTo(name);
                if (rc == 0)
                {
                    pf.DidAdGroupExist = adgroupexist;
                    pf.IsAuthorizedAsUser = authorizedAsUser;
                    pf.IsAuthorizedAsMachine = authorizedAsMachine;
                    // A family counts as authorized when either the user or the machine
                    // authorization is set; both false gives false.
                    if(authorizedAsUser || authorizedAsMachine)
                    {
                        pf.IsAuthorized = true;
                    }
                    else
                    {
                        pf.IsAuthorized = false;
                    }
                    return;
                }
                else if (rc > 0)
                {
                    // The first family whose name sorts after the new name has been reached, so
                    // inserting here keeps the list sorted.
                    AppVPkgFamily newFamilyItem = new AppVPkgFamily();
                    newFamilyItem.PkgName = name;
                    newFamilyItem.DidAdGroupExist = adgroupexist;
                    newFamilyItem.IsAuthorizedAsUser = authorizedAsUser;
                    newFamilyItem.IsAuthorizedAsMachine = authorizedAsMachine;
                    if (authorizedAsUser || authorizedAsMachine)
                    {
                        newFamilyItem.IsAuthorized = true;
                    }
                    else
                    {
                        newFamilyItem.IsAuthorized = false;
                    }
                    this.PkgFamiles.Insert(insertPosition, newFamilyItem);
                    return;
                }
                insertPosition++;
            }
            // No family sorted after the name, so the new family belongs at the end.
            AppVPkgFamily newFamily = new AppVPkgFamily();
            newFamily.PkgName = name;
            newFamily.DidAdGroupExist = adgroupexist;
            newFamily.IsAuthorizedAsUser = authorizedAsUser;
            newFamily.IsAuthorizedAsMachine = authorizedAsMachine;
            if (authorizedAsUser || authorizedAsMachine)
            {
                newFamily.IsAuthorized = true;
            }
            else
            {
                newFamily.IsAuthorized = false;
            }
            this.PkgFamiles.Add(newFamily);
        }

        // add an item that is in the package store unc
        public void Add(PkgItemUNC_AppV uItem_appv, int SessionId)
        {
            // Adds a package found in the package store as a version of its family. The position
            // is decided by comparing the family name with PkgInternal_Name.
            int TID = 5;
            AppVSelfService.DumpToEventLog(TID, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add(unc_appv " + uItem_appv.PkgInternal_Name + " " + uItem_appv.PkgInternal_Version + ")");

            int insertPosition = 0;
            // The display item is built before the scan so that, on a match, the family's
            // assignment flags can be copied onto it before it is added.
            AllPkgFamilyDisplayItem itemForVersion = new AllPkgFamilyDisplayItem(uItem_appv);

            foreach (AppVPkgFamily pf in this.PkgFamiles)
            {
                int rc = pf.PkgName.CompareTo(uItem_appv.PkgInternal_Name);
                if (rc == 0)
                {
                    AppVSelfService.DumpToEventLog(TID+1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is known item");
                    // Only true flags are copied; a false family flag leaves the value the display
                    // item got from its constructor.
                    if (pf.IsAuthorizedAsUser == true)
                    {
                        itemForVersion.isAssignedToUser = true;
                    }
                    if (pf.IsAuthorizedAsMachine == true)
                    {
                        itemForVersion.isAssignedToMachine = true;
                    }
                    if (pf.IsAuthorized == true)
                    {
                        itemForVersion.isAssignedSomehow = true;
                    }
                    if (pf.DidAdGroupExist == true)
                    {
                        itemForVersion.didAdGroupExist = true;
                    }
                    // PkgId is filled from the first package that supplies one and is not
                    // overwritten later.
                    if(pf.PkgId == null)
                    {
                        pf.PkgId = uItem_appv.PkgInternal_IDGuid;
                    }
                    // MarkOlderVersions runs after every version is added, so the relative marking
                    // of versions reflects the new one.
                    pf.AddVersion(itemForVersion);
                    pf.MarkOlderVersions();
                    return;
                }
                else if (rc > 0)
                {
                    AppVSelfService.DumpToEventLog(TID + 1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown, insert");
                    AppVPkgFamily familyItem = new AppVPkgFamily();
                    familyItem.PkgName = itemForVersion.DisplayName;
                    familyItem.PkgId = itemForVersion.PackageID;
                    familyItem.PkgVersions.Add(itemForVersion);
                    // With AD off, every new family and its first version count as assigned; with
                    // AD on, they start unassigned.
                    if (AppVSelfService.M_Configuration.R_UseAD == false)
                    {
                        familyItem.IsAuthorized = true;
                        itemForVersion.isAssignedSomehow = true;
                    }
                    else
                    {
                        familyItem.IsAuthorized = false;
                        itemForVersion.isAssignedSomehow = false;
                    }

                    familyItem.IsAuthorizedAsUser = false;
                    itemForVersion.isAssignedToUser = false;
                    familyItem.IsAuthorizedAsMachine = false;
                    itemForVersion.isAssignedToMachine = false;
                    this.PkgFamiles.Insert(insertPosition, familyItem);
                    return;
                }
                insertPosition++;
            }
            AppVSelfService.DumpToEventLog(TID + 1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown, add");
            AppVPkgFamily newFamily = new AppVPkgFamily();
            newFamily.PkgName = itemForVersion.DisplayName;
            newFamily.PkgId = itemForVersion.PackageID;
            newFamily.PkgVersions.Add(itemForVersion);
            if (AppVSelfService.M_Configuration.R_UseAD == false)
            {
                newFamily.IsAuthorized = true;
                itemForVersion.isAssignedSomehow = true;
            }
            else
            {
                newFamily.IsAuthorized = false;
                itemForVersion.isAssignedSomehow = false;
            }
            newFamily.IsAuthorizedAsUser = false;
            itemForVersion.isAssignedToUser = false;
            newFamily.IsAuthorizedAsMachine = false;
            itemForVersion.isAssignedToMachine = false;

            this.PkgFamiles.Add(newFamily);
        }

        // add an item that is on the client
        public void Add (PkgItem_AppV cItem_appv, int SessionId)
        {
            // Adds a package present on the client. A version already known from another source is
            // updated in place; otherwise it becomes a new version or a new family.
            int TID = 5;
            AppVSelfService.DumpToEventLog(TID, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add(cItem_appv " + cItem_appv.Name + " " + cItem_appv.Version + ")");

            int insertPosition = 0;
            foreach (AppVPkgFamily pf in this.PkgFamiles)
            {
                // An exception while handling one family is logged, and the scan moves on to the
                // next family with the insert position still advanced.
                try
                {
                    int rc = pf.PkgName.CompareTo(cItem_appv.Name);
                    if (rc == 0)
                    {
                        AppVSelfService.DumpToEventLog(TID+1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is known item");

                        // A match on version means the same package was already added, for example
                        // from the package store, so the client data is attached to that entry
                        // rather than duplicated.
                        AllPkgFamilyDisplayItem pfdi = pf.FindPFDI_byVersion(cItem_appv.Version);
                        if (pfdi != null)
                        {
                            AppVSelfService.DumpToEventLog(TID+2, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is known version to known item.");
                            pfdi.cItem_appv = cItem_appv;
                            pfdi.isAtClient = true;
                            pfdi.isPublishedGlobally = cItem_appv.IsPublishedGlobally;
                            // True when either flag is true; for example, IsPublishedGlobally
                            // false and IsPublishedToUser true gives true.
                            pfdi.isPublishedGloballyOrToThisUser = (cItem_appv.IsPublishedGlobally || cItem_appv.IsPublishedToUser);
                            if (pf.PkgId == null)
                            {
                                pf.PkgId = cItem_appv.PackageId;
                            }
                            pf.UpdatePFDI(pfdi);
                            pf.MarkOlderVersions();
                        }
                        else
                        {
                            AppVSelfService.DumpToEventLog(TID+2, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown version to known item.");
                            // This overload of AddVersion takes the client item itself, and no
                            // display item is built here.
                            pf.AddVersion(cItem_appv);

                            pf.MarkOlderVersions();
                        }
                        return;
                    }
                    else if (rc > 0)
                    {
                        AppVSelfService.DumpToEventLog(TID+1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown, insert");
                        // A new family built from a client item starts with isAtClient true and
                        // with user and machine assignment false; only the AD setting decides
                        // isAssignedSomehow.
                        AllPkgFamilyDisplayItem pfdi = new AllPkgFamilyDisplayItem(cItem_appv);
                        pfdi.isAtClient = true;
                        if (AppVSelfService.M_Configuration.R_UseAD == false)
                        {
                            pfdi.isAssignedSomehow = true;
                        }
                        else
                        {
                            pfdi.isAssignedSomehow = false;
                        }
                        pfdi.isAssignedToMachine = false;
                        pfdi.isAssignedToUser = false;

                        AppVPkgFamily familyItem = new AppVPkgFamily();
                        familyItem.PkgName = pfdi.DisplayName;
                        familyItem.PkgId = pfdi.PackageID;
                        familyItem.PkgVersions.Add(pfdi);
                        // The family-level flags are copied from the new display item, so the
                        // family and its first version agree.
                        familyItem.IsAuthorized = pfdi.isAssignedSomehow;
                        familyItem.IsAuthorizedAsMachine = pfdi.isAssignedToMachine;
                        familyItem.IsAuthorizedAsUser = pfdi.isAssignedToUser;
                        this.PkgFamiles.Insert(insertPosition, familyItem);
                        return;
                    }
                }
                catch (Exception exi)
                {
                    AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add exception: " + exi.Message);
                }
                insertPosition++;
            }
            AppVSelfService.DumpToEventLog(TID+1, AppVSelfService.PrintSessionId(SessionId) + "ServicePkgFamily.Add is unknown, add");
            // Same as the insert branch above, except the new family goes at the end because no
            // existing family sorts after it.
            AllPkgFamilyDisplayItem pfdiLast = new AllPkgFamilyDisplayItem(cItem_appv);
            pfdiLast.isAtClient = true;
            if (AppVSelfService.M_Configuration.R_UseAD == false)
            {
                pfdiLast.isAssignedSomehow = true;
            }
            else
            {
                pfdiLast.isAssignedSomehow = false;
            }
            pfdiLast.isAssignedToMachine = false;
            pfdiLast.isAssignedToUser = false;

            AppVPkgFamily familyItemLast = new AppVPkgFamily();
            familyItemLast.PkgName = pfdiLast.DisplayName;
            familyItemLast.PkgId = pfdiLast.PackageID;
            familyItemLast.PkgVersions.Add(pfdiLast);
            familyItemLast.IsAuthorized = pfdiLast.isAssignedSomehow;
            familyItemLast.IsAuthorizedAsMachine = pfdiLast.isAssignedToMachine;
            familyItemLast.IsAuthorizedAsUser = pfdiLast.isAssignedToUser;
            this.PkgFamiles.Add(familyItemLast);
        }

        /// <summary>
        /// Adds an already built display item. The scan compares the family name with the item's
        /// DisplayName.
        /// </summary>
        public void Add(AllPkgFamilyDisplayItem item)
        {
            int insertFamilyAtIndex = 0;
            foreach (AppVPkgFamily pf in this.PkgFamiles)
            {
                int rc = pf.PkgName.CompareTo(item.DisplayName);
                if (rc == 0)
                {
                    // Here all four flags are copied from the family, false values included, so
                    // the item's own assignment values are replaced.
                    item.isAssignedToUser = pf.IsAuthorizedAsUser;
                    item.isAssignedToMachine = pf.IsAuthorizedAsMachine;
                    item.isAssignedSomehow = pf.IsAuthorized;
                    item.didAdGroupExist = pf.DidAdGroupExist;
                    pf.AddVersion(item);
                    pf.MarkOlderVersions();
                    return;
                }
                else if (rc > 0)
                {
                    // With AD off, the new family and the item count as assigned; with AD on, both
                    // start unassigned.
                    AppVPkgFamily newFamily = new AppVPkgFamily();
                    newFamily.PkgName = item.DisplayName;
                    newFamily.PkgId = item.PackageVersionId;
                    if (AppVSelfService.M_Configuration.R_UseAD == false)
                    {
                        newFamily.IsAuthorized = true;
                        item.isAssignedSomehow = true;
                    }
                    else
                    {
                        newFamily.IsAuthorized = false;
                        item.isAssignedSomehow = false;
                    }
                    newFamily.PkgVersions.Add(item);
                    this.PkgFamiles.Insert(insertFamilyAtIndex, newFamily);
                    return;
                }
                insertFamilyAtIndex++;
            }
            // add at the end of the list
            AppVPkgFamily tFamily = new AppVPkgFamily();
            tFamily.PkgName = item.DisplayName;
            tFamily.PkgId = item.PackageVersionId;
            if (AppVSelfService.M_Configuration.R_UseAD == false)
            {
                tFamily.IsAuthorized = true;
                item.isAssignedSomehow = true;
            }
            else
            {
                tFamily.IsAuthorized = false;
                item.isAssignedSomehow = false;
            }
            tFamily.PkgVersions.Add(item);
            this.PkgFamiles.Add(tFamily);
        }

        /// <summary>
        /// Returns the first family whose PkgId matches, ignoring case, or null when none matches.
        /// </summary>
        public AppVPkgFamily FindFamilyByPackageId(string packageid)
        {
            try
            {
                foreach (AppVPkgFamily fam in this.PkgFamiles)
                {
                    // Families with no PkgId yet are skipped. A null packageid makes ToUpper
                    // throw, and the empty catch then turns that into a null result.
                    if ((fam.PkgId != null) && (fam.PkgId.ToUpper().Equals(packageid.ToUpper())))
                    {
                        return fam;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
