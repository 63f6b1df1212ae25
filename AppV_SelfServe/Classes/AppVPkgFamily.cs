/*
 * Merges package data from three feeds into one alphabetical list of package families, each
 * holding its versions in ascending order. The three SortedAppVPkgFamilies.Add overloads do this:
 * one records AD assignment flags for a name, one adds a version found on the share, and one adds
 * a version the client reports. All three place families through InsertPosition. Call order
 * matters: a share version copies the family's assignment flags only at the moment it is added, so
 * those flags reach it only if the assignment Add for that name ran first. Each version added to
 * an existing family is followed by MarkOlderVersions.
 */
using System;
using System.Collections.Generic;

namespace AppV_SelfServe.Classes
{
    public class AppVPkgFamily
    {
        public string PkgName;
        public System.Windows.Media.ImageSource IconImageSource { get; set; }

        public bool DidAdGroupExist;
        public bool IsAuthorizedAsUser;
        public bool IsAuthorizedAsMachine;
        public bool IsAuthorized; // == IsAuthorizedAsMachine || IsAuthorizedAsUser; although if AD is not used, IsAuthorized == true
        public string PkgId; //used for matching connection groups
        public List<AllPkgFamilyDisplayItem> PkgVersions = new List<AllPkgFamilyDisplayItem>();

        /// <summary>
        /// Merges a client-reported version into the ascending list. An equal version marks the
        /// existing entry as present at the client and copies its publishing flags; any other
        /// version goes before the first higher one, or at the end. With 1.0 and 2.0 listed, 1.5 is
        /// inserted at index 1. Version strings must parse as System.Version (at least
        /// major.minor), or the constructor throws to the caller.
        /// </summary>
        public void AddVersion(PkgItem_AppV clientItem)
        {
            int i = 0;
            foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
            {
                int result = new Version(pfdi.Version).CompareTo(new Version(clientItem.Version));
                if (result == 0)
                {
                    pfdi.cItem_appv = clientItem;
                    pfdi.isAtClient = true;
                    pfdi.isPublishedGlobally = clientItem.IsPublishedGlobally;
                    pfdi.isPublishedToThisUser = clientItem.IsPublishedToUser;
                    pfdi.isPublishedGloballyOrToThisUser = clientItem.IsPublishedToUser || clientItem.IsPublishedGlobally;
                    return;
                }
                if (result > 0)
                {
                    PkgVersions.Insert(i, new AllPkgFamilyDisplayItem(clientItem));
                    return;
                }
                i++;
            }
            PkgVersions.Add(new AllPkgFamilyDisplayItem(clientItem));
        }

        /// <summary>
        /// Unlike the client overload, this does not merge an equal version. Only a strictly higher
        /// version stops the walk, so adding 2.0 to [1.0, 2.0] gives [1.0, 2.0, 2.0]. This method
        /// only ever sets IsAuthorized to true and never clears it.
        /// </summary>
        public void AddVersion(AllPkgFamilyDisplayItem item)
        {
            int i = 0;
            if (item.isAssignedToUser || MainWindow.M_Configuration.R_UseAD == false)
            {
                IsAuthorized = true;
            }
            foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
            {
                if (new Version(pfdi.Version).CompareTo(new Version(item.Version)) > 0)
                {
                    PkgVersions.Insert(i, item);
                    return;
                }
                i++;
            }
            PkgVersions.Add(item);
        }

        /// <summary>
        /// Returns the first version whose PackageVersionId equals versionId exactly,
        /// case-sensitive, or null.
        /// </summary>
        public AllPkgFamilyDisplayItem FindPFDI_byVersionId(string versionId)
        {
            foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
            {
                if (versionId.Equals(pfdi.PackageVersionId))
                {
                    return pfdi;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when some version is both present at the client and published globally
        /// or to this user. An empty family gives false.
        /// </summary>
        public bool IsAVersionPublishedGloballyOrToThisUser()
        {
            foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
            {
                if (pfdi.isAtClient && pfdi.isPublishedGloballyOrToThisUser)
                {
                    return true;
                }
            }
            return false;
        }

        public void MarkOlderVersions()
        {
            // the versions are a.b.c.d: the highest version is the newest
            Version highestVersion = new Version();
            foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
            {
                try { Version version = new Version(pfdi.Version); if (version > highestVersion) { highestVersion = version; } } catch { }
            }
            foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
            {
                try
                {
                    if (new Version(pfdi.Version) < highestVersion)
                    {
                        pfdi.isNewerVersionAvailable = true;
                    }
                }
                catch { }
            }
        }
    }

    public class SortedAppVPkgFamilies
    {
        public List<AppVPkgFamily> PkgFamiles = new List<AppVPkgFamily>();

        /// <summary>
        /// Returns the index of the first family whose name is not less than name, using a
        /// current-culture comparison. Inserting there keeps the list sorted, and if that family's
        /// name equals name, the family already exists. With "Alpha" and "Gamma" listed, "Beta"
        /// gives 1.
        /// </summary>
        private int InsertPosition(string name)
        {
            int i = 0;
            while (i < PkgFamiles.Count && PkgFamiles[i].PkgName.CompareTo(name) < 0)
            {
                i++;
            }
            return i;
        }

        private AppVPkgFamily NewFamily(string name, int position)
        {
            AppVPkgFamily family = new AppVPkgFamily();
            family.PkgName = name;
            PkgFamiles.Insert(position, family);
            return family;
        }

        //Fed from user assignments
        public void Add(string name, bool adgroupexist, bool authorizedAsUser, bool authorizedAsMachine)
        {
            int sLL = 10; //SortedListLogLevel
            MainWindow.DumpToEventlog(sLL, "START SortedAppVPkgFamiles.Add(" + name + ", AD=" + adgroupexist.ToString() + ", 2User=" + authorizedAsUser.ToString() + ", 2Machine=" + authorizedAsMachine.ToString() + ")");
            // An existing family keeps its versions, and only its four assignment flags are
            // overwritten, so a later call for the same name replaces the earlier values.
            int i = InsertPosition(name);
            AppVPkgFamily family = (i < PkgFamiles.Count && PkgFamiles[i].PkgName == name) ? PkgFamiles[i] : NewFamily(name, i);
            family.DidAdGroupExist = adgroupexist;
            family.IsAuthorizedAsUser = authorizedAsUser;
            family.IsAuthorizedAsMachine = authorizedAsMachine;
            family.IsAuthorized = authorizedAsUser || authorizedAsMachine;
        }

        //Fed from UNC
        public void Add(PkgItemUNC_AppV uItem)
        {
            int sLL = 10; //SortedListLogLevel
            MainWindow.DumpToEventlog(sLL, "START SortedAppVPkgFamiles.Add(uItem " + uItem.PkgInternal_Name + " " + uItem.PkgInternal_Version + ")");
            AllPkgFamilyDisplayItem pfdi = new AllPkgFamilyDisplayItem(uItem);
            pfdi.IconImageSource = uItem.IconImageSource;
            int i = InsertPosition(uItem.PkgInternal_Name);
            // On a name match, the new display item takes the family's assignment flags. The
            // family keeps the first PkgId it received, and its icon is replaced only when this
            // item brings one.
            if (i < PkgFamiles.Count && PkgFamiles[i].PkgName == uItem.PkgInternal_Name)
            {
                AppVPkgFamily family = PkgFamiles[i];
                MainWindow.DumpToEventlog(sLL + 1, "SortedAppVPkgFamiles.Add: Found Name Match to Family " + family.PkgName);
                pfdi.isAssignedToUser = family.IsAuthorizedAsUser;
                pfdi.isAssignedToMachine = family.IsAuthorizedAsMachine;
                pfdi.isAssignedSomehow = family.IsAuthorized;
                pfdi.didAdGroupExist = family.DidAdGroupExist;
                if (family.PkgId == null)
                {
                    family.PkgId = uItem.PkgInternal_IDGuid;
                }
                family.IconImageSource = uItem.IconImageSource ?? family.IconImageSource;
                family.AddVersion(pfdi);
                family.MarkOlderVersions();
                return;
            }
            // A new family holds a single version, so nothing is older yet. Its IsAuthorized comes
            // from the display item's own flag.
            AppVPkgFamily newFamily = NewFamily(uItem.PkgInternal_Name, i);
            newFamily.PkgId = uItem.PkgInternal_IDGuid;
            newFamily.IconImageSource = uItem.IconImageSource;
            newFamily.IsAuthorized = pfdi.isAssignedSomehow;
            newFamily.PkgVersions.Add(pfdi);
        }

        //Fed from the client
        public void Add(PkgItem_AppV cItem)
        {
            int sLL = 10; //SortedListLogLevel
            MainWindow.DumpToEventlog(sLL, "START SortedAppVPkgFamiles.Add(cItem " + cItem.Name + " " + cItem.Version + ")");
            int i = InsertPosition(cItem.Name);
            if (i < PkgFamiles.Count && PkgFamiles[i].PkgName == cItem.Name)
            {
                AppVPkgFamily family = PkgFamiles[i];
                MainWindow.DumpToEventlog(sLL + 1, "SortedAppVPkgFamiles.Add: Found Name Match to Family " + family.PkgName);
                if (family.PkgId == null)
                {
                    family.PkgId = cItem.PackageId;
                }
                // Merges into an equal version when one exists instead of adding a second entry.
                family.AddVersion(cItem);
                family.MarkOlderVersions();
                return;
            }
            AllPkgFamilyDisplayItem pfdi = new AllPkgFamilyDisplayItem(cItem);
            AppVPkgFamily newFamily = NewFamily(cItem.Name, i);
            newFamily.PkgId = cItem.PackageId;
            newFamily.IsAuthorized = pfdi.isAssignedSomehow;
            newFamily.PkgVersions.Add(pfdi);
        }

        public AppVPkgFamily FindFamilyByPackageId(string packageid)
        {
            foreach (AppVPkgFamily family in PkgFamiles)
            {
                // Matches PkgId case-insensitively, skips families that have no id, and returns
                // the first match.
                if (family.PkgId != null && family.PkgId.ToUpper().Equals(packageid.ToUpper()))
                {
                    return family;
                }
            }
            return null;
        }
    }
}
