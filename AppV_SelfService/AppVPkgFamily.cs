/*
 * Gathers the versions of one package into a list kept in ascending version order, and holds the
 * family's authorization flags. Versions arrive either from the client's packages, through the
 * PkgItem_AppV overload, which merges into an entry of the same version, or as ready display
 * items, through the other overload, which always inserts and may set IsAuthorized. Lookups find
 * an entry by version text or by version id, UpdatePFDI replaces an entry in place, and
 * MarkOlderVersions flags every entry below the highest version.
 */
using System;
using System.Collections.Generic;

namespace AppV_SelfService
{
    public class AppVPkgFamily
    {
        public string PkgName;
        public bool DidAdGroupExist;
        public bool IsAuthorizedAsUser;
        public bool IsAuthorizedAsMachine;
        public bool IsAuthorized; // == IsAuthorizedAsMachine || IsAuthorizedAsUser; although if AD is not used, IsAuthorized == true
        public string PkgId;

        /// <summary>
        /// Both AddVersion overloads depend on this list staying sorted from lowest to highest
        /// version.
        /// </summary>
        public List<AllPkgFamilyDisplayItem> PkgVersions = new List<AllPkgFamilyDisplayItem>();

        public void AddVersion(PkgItem_AppV clientItem)
        {
            int insertVersionAtIndex = 0;
            foreach (AllPkgFamilyDisplayItem fi in this.PkgVersions)
            {
                // Versions compare numerically, so 1.10 sorts after 1.9. A malformed version
                // string throws here and is not caught. Example: adding 1.5 to [1.0, 2.0] compares
                // 1.0 and gets -1, so the index becomes 1; it then compares 2.0 and gets 1, giving
                // [1.0, 1.5, 2.0].
                int rc = new Version(fi.Version).CompareTo(new Version(clientItem.Version));
                if (rc == 0)
                {
                    // An equal version is already listed, so the existing entry is marked as
                    // present on the client and takes the client's publishing state instead of a
                    // duplicate being added.
                    fi.cItem_appv = clientItem;
                    fi.isAtClient = true;
                    fi.isPublishedGlobally = clientItem.IsPublishedGlobally;
                    fi.isPublishedGloballyOrToThisUser = clientItem.IsPublishedToUser || clientItem.IsPublishedGlobally;
                    return;
                }
                if (rc > 0)
                {
                    // this new item must be inserted.
                    AllPkgFamilyDisplayItem newFi = new AllPkgFamilyDisplayItem(clientItem);
                    this.PkgVersions.Insert(insertVersionAtIndex, newFi);
                    return;
                }
                insertVersionAtIndex++;
            }
            // add new FamilyItem to the tail
            AllPkgFamilyDisplayItem tailFi = new AllPkgFamilyDisplayItem(clientItem);
            this.PkgVersions.Add(tailFi);
        }

        public void AddVersion(AllPkgFamilyDisplayItem item)
        {
            int insertVersionAtIndex = 0;
            // IsAuthorized is only ever set to true here and never cleared. With AD turned off,
            // every family that receives an item becomes authorized.
            if (item.isAssignedToUser || AppVSelfService.M_Configuration.R_UseAD == false)
            {
                this.IsAuthorized = true;
            }
            foreach (AllPkgFamilyDisplayItem fi in this.PkgVersions)
            {
                // Only a strictly greater version stops the scan, so an equal version is inserted
                // after the existing one and is not merged.
                if (new Version(fi.Version).CompareTo(new Version(item.Version)) > 0)
                {
                    this.PkgVersions.Insert(insertVersionAtIndex, item);
                    return;
                }
                insertVersionAtIndex++;
            }
            this.PkgVersions.Add(item);
        }

        public AllPkgFamilyDisplayItem FindPFDI_byVersion(string version)
        {
            try
            {
                foreach (AllPkgFamilyDisplayItem pfdi in this.PkgVersions)
                {
                    if (pfdi.Version.Equals(version))
                    {
                        return pfdi;
                    }
                }
            }
            catch { }
            return null;
        }

        public AllPkgFamilyDisplayItem FindPFDI_byVersionId(string versionId)
        {
            try
            {
                foreach (AllPkgFamilyDisplayItem pfdi in this.PkgVersions)
                {
                    if (pfdi.PackageVersionId.Equals(versionId))
                    {
                        return pfdi;
                    }
                }
            }
            catch { }
            return null;
        }

        public void UpdatePFDI(AllPkgFamilyDisplayItem pfdiUpdate)
        {
            for (int i = 0; i < this.PkgVersions.Count; i++)
            {
                // The first entry with the same PackageVersionId is replaced; with no match the
                // list is left unchanged.
                if (this.PkgVersions[i].PackageVersionId.Equals(pfdiUpdate.PackageVersionId))
                {
                    this.PkgVersions[i] = pfdiUpdate;
                    return;
                }
            }
        }

        public bool IsAVersionPublishedGloballyOrToThisUser()
        {
            foreach (AllPkgFamilyDisplayItem pfdi in this.PkgVersions)
            {
                // Both conditions must hold: a version that is published but not present at the
                // client does not count.
                if (pfdi.isAtClient == true && pfdi.isPublishedGloballyOrToThisUser == true)
                {
                    return true;
                }
            }
            return false;
        }

        public void MarkOlderVersions()
        {
            // new Version() is 0.0, so any version that parses beats it; the inner catch skips
            // entries that do not parse.
            Version highestVersion = new Version();

            // find the highest version
            try
            {
                foreach (AllPkgFamilyDisplayItem pfdi in this.PkgVersions)
                {
                    try
                    {
                        Version version = new Version(pfdi.Version);
                        if (version > highestVersion)
                        {
                            highestVersion = version;
                        }
                    }
                    catch { }
                }

                // label in each display item whether it is older than highest version
                foreach (AllPkgFamilyDisplayItem pfdi in this.PkgVersions)
                {
                    try
                    {
                        Version version = new Version(pfdi.Version);
                        if (version < highestVersion)
                        {
                            // The flag is only ever set, never cleared. For [1.0, 2.0], only 1.0
                            // is marked, and entries equal to the highest are left as they were.
                            pfdi.isNewerVersionAvailable = true;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
