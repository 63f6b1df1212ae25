/*
 * Reads an MSIX AppX manifest from a stream into a manifest object, and keeps package families in
 * a list sorted by name, each family holding its versions in ascending version order.
 * SortedMsixPkgFamilies.Add is fed from assignment results, share (UNC) package items, local
 * client items and ready-made display items. Each overload walks the sorted list and either merges
 * into the family whose name compares equal, inserts a new family before the first greater name,
 * or appends. Families combine versions through AddVersion, FindPFDI_byVersion and UpdatePFDI, and
 * MarkOlderVersions flags each parseable version below the highest. The remaining classes are data
 * holders whose Visibility and Display properties are computed for WPF binding.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace AppV_SelfServe.Classes
{
    /// <summary>
    /// Parses the manifest once, in the constructor. Afterwards the public manifest field holds
    /// whatever identity, properties and target device family values were found; anything not found
    /// keeps whatever the Manifest type initialises it to.
    /// </summary>
    public class Msix_AppXManifest
    {

        /// <summary>
        /// Filled in place by the constructor and the Parse methods, so callers read it only after
        /// construction has finished.
        /// </summary>
        public MsixAppXManifest.Manifest manifest = new MsixAppXManifest.Manifest();


        /// <summary>
        /// Reads the stream forward once, node by node. Element names are matched after ToUpper, so
        /// letter case is ignored. XmlReader.Name includes any namespace prefix, so a prefixed
        /// element falls to the default branch. The outer try/catch swallows every exception,
        /// including malformed XML, and leaves the manifest partly filled with whatever was read
        /// before the failure.
        /// </summary>
        public Msix_AppXManifest(System.IO.Stream fs)
        {
            try
            {
                // With default reader settings the XmlReader does not close fs when disposed, so
                // the caller keeps ownership of the stream.
                using (XmlReader xR = XmlReader.Create(fs))
                {
                    while (xR.Read())
                    {
                        switch (xR.NodeType)
                        {
                            // Only element start nodes are acted on. A self-closing element
                            // produces just this one node, so its attributes are still read here.
                            case XmlNodeType.Element:
                                switch (xR.Name.ToUpper())
                                {
                                    // Container elements are passed over without logging, and the
                                    // loop then reads their children. Any child that matches no
                                    // case here, such as one under Applications or Capabilities,
                                    // reaches the default branch and is logged.
                                    case "PACKAGE":
                                        break;
                                    case "CAPABILITIES":
                                        break;
                                    case "APPLICATIONS":
                                        break;
                                    case "RESOURCES":
                                        break;

                                    case "IDENTITY":
                                        {
                                            // GetAttribute returns null for a missing attribute
                                            // instead of throwing, so an absent Version leaves
                                            // null in the manifest. The separate try blocks keep
                                            // one failing assignment from skipping the others.
                                            if (xR.HasAttributes)
                                            {
                                                try { manifest.identity.Name = xR.GetAttribute("Name"); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Identity.Name ERR=" + e.Message); }
                                                try { manifest.identity.Publisher = xR.GetAttribute("Publisher"); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Identity.Publisher ERR=" + e.Message); }
                                                try { manifest.identity.Version = xR.GetAttribute("Version"); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Identity.Version ERR=" + e.Message); }
                                                try { manifest.identity.ProcessorArchitecture = xR.GetAttribute("ProcessorArchitecture"); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Identity.PackageId ERR=" + e.Message); }
                                            }
                                        }
                                        break;

                                    case "PROPERTIES":
                                        {
                                            // ReadSubtree hands ParseProperties a reader limited
                                            // to this element and its descendants. That reader's
                                            // first Read lands on the Properties element itself,
                                            // which is why ParseProperties has a PROPERTIES case.
                                            try { ParseProperties(xR.ReadSubtree()); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Properties ERR=" + e.Message); }
                                        }
                                        break;

                                    case "DEPENDENCIES":
                                        {
                                            // Same subtree handoff as for Properties. A read
                                            // failure inside ParseDependencies or
                                            // ParseTargetDeviceFamily surfaces here, because those
                                            // methods have no catch around their Read calls.
                                            try { ParseDependencies(xR.ReadSubtree()); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Resources ERR=" + e.Message); }
                                        }
                                        break;

                                    default:
                                        // Logged at level 11 for every element name not handled
                                        // above; read errors in this class are logged at level 10.
                                        MainWindow.DumpToEventlog(11, "Msix_AppXManifest: Unknown element=" + xR.Name);
                                        break;
                                }
                                break;

                            // The remaining node types, text and end tags included, are consumed
                            // without effect. Element text is read only through
                            // ReadElementContentAsString inside ParseProperties.
                            case XmlNodeType.Attribute:
                                break;
                            case XmlNodeType.Text:
                                break;
                            case XmlNodeType.CDATA:
                                break;
                            case XmlNodeType.EntityReference:
                                break;
                            case XmlNodeType.Entity:
                                break;
                            case XmlNodeType.ProcessingInstruction:
                                break;
                            case XmlNodeType.EndElement:
                                break;
                            case XmlNodeType.XmlDeclaration:
                                break;
                        }
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Walks one Properties subtree and copies four known child values into
        /// manifest.properties; every other child element is logged as unknown.
        /// ReadElementContentAsString returns the element's text and moves the reader past its end
        /// tag. It throws if the element holds child elements, and the matching catch logs that.
        /// </summary>
        private void ParseProperties(XmlReader xP)
        {
            while (xP.Read())
            {
                switch (xP.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xP.Name.ToUpper())
                        {
                            // The subtree reader starts on the Properties element itself; skipping
                            // it here keeps the parent from being logged as unknown.
                            case "PROPERTIES":
                                break;

                            case "DISPLAYNAME":
                                {
                                    try { manifest.properties.DisplayName = xP.ReadElementContentAsString(); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Properties.DisplayName ERR=" + e.Message); }
                                }
                                break;

                            case "PUBLISHERDISPLAYNAME":
                                {
                                    try { manifest.properties.PublisherDisplayName = xP.ReadElementContentAsString(); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Properties.PublisherDisplayName ERR=" + e.Message); }
                                }
                                break;

                            case "DESCRIPTION":
                                {
                                    try { manifest.properties.Description = xP.ReadElementContentAsString(); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Properties.Description ERR=" + e.Message); }
                                }
                                break;

                            case "LOGO":
                                {
                                    try { manifest.properties.Logo = xP.ReadElementContentAsString(); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:Properties.Logo ERR=" + e.Message); }
                                }
                                break;

                            default:
                                MainWindow.DumpToEventlog(11, "Msix_AppXManifest:Properties Unknown element=" + xP.Name);
                                break;
                        }
                        break;

                    case XmlNodeType.Attribute:
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Walks the Dependencies subtree and hands each TargetDeviceFamily element to
        /// ParseTargetDeviceFamily through a further ReadSubtree. Other child elements are only
        /// logged as unknown.
        /// </summary>
        private void ParseDependencies(XmlReader xR)
        {

            while (xR.Read())
            {
                switch (xR.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xR.Name.ToUpper())
                        {
                            // Reached on the first Read, because a subtree reader starts on the
                            // element it was created from.
                            case "DEPENDENCIES":
                                break;

                            case "TARGETDEVICEFAMILY":
                                {
                                    // Only attributes of the target device family are read, so the
                                    // nested reader does all the work once it reaches the element.
                                    ParseTargetDeviceFamily(xR.ReadSubtree());
                                }
                                break;

                            default:
                                MainWindow.DumpToEventlog(11, "Msix_AppXManifest: Unknown element=" + xR.Name);
                                break;
                        }
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Copies the Name, MaxVersionTested and MinVersion attributes into
        /// manifest.Dependencies.TargetDeviceFamily. If the manifest lists several
        /// TargetDeviceFamily elements, each call writes the same single object, so the values of
        /// the last one read are kept.
        /// </summary>
        void ParseTargetDeviceFamily(XmlReader xR)
        {
            while (xR.Read())
            {
                switch (xR.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xR.Name.ToUpper())
                        {
                            // Reached on the first Read of the nested subtree reader, which starts
                            // on the element it was created from.
                            case "TARGETDEVICEFAMILY":
                                {
                                    if (xR.HasAttributes)
                                    {
                                        try { manifest.Dependencies.TargetDeviceFamily.Name = xR.GetAttribute("Name"); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:TargetDeviceFamily.Name ERR=" + e.Message); }
                                        try { manifest.Dependencies.TargetDeviceFamily.MaxVersionTested = xR.GetAttribute("MaxVersionTested"); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:TargetDeviceFamily.MaxVersionTested ERR=" + e.Message); }
                                        try { manifest.Dependencies.TargetDeviceFamily.MinVersion = xR.GetAttribute("MinVersion"); } catch (Exception e) { MainWindow.DumpToEventlog(10, "Msix_AppXManifest:TargetDeviceFamily.MinVersion ERR=" + e.Message); }
                                    }
                                }
                                break;

                            // Any child element under the target device family lands here and is
                            // only logged.
                            default:
                                MainWindow.DumpToEventlog(11, "Msix_AppXManifest: Unknown element=" + xR.Name);
                                break;
                        }
                        break;

                    default:
                        break;
                }
            }
        }

    }

    /// <summary>
    /// One named package family and its versions. Both AddVersion overloads keep PkgVersions in
    /// ascending version order and place entries with a null Version ahead of versioned ones. The
    /// family-level authorization flags are copied onto versions by SortedMsixPkgFamilies.
    /// </summary>
    public class MsixPkgFamily
    {
        /// <summary>
        /// Sort key for SortedMsixPkgFamilies.PkgFamiles; every Add overload compares against it
        /// with string.CompareTo, so it must be non-null for each family in that list.
        /// </summary>
        public string PkgName;
        /// <summary>
        /// Replaced by the icon of each share item merged through
        /// SortedMsixPkgFamilies.Add(PkgItemUNC_Msix), so the last one merged wins.
        /// </summary>
        public System.Windows.Media.ImageSource IconImageSource { get; set; }

        public bool DidAdGroupExist;
        public bool IsAuthorizedAsUser;
        public bool IsAuthorizedAsMachine;
        /// <summary>
        /// AddVersion(AllPkgFamilyDisplayItem) sets this true when the added item is assigned to
        /// the user or R_UseAD is false, and never sets it back to false.
        /// SortedMsixPkgFamilies.Add(name, ...) overwrites it with the user-or-machine result.
        /// </summary>
        public bool IsAuthorized;
        /// <summary>
        /// FindFamilyByPackageId compares this case-insensitively. It is set from PackageID for
        /// share items but from PackageVersionId for client and display items.
        /// </summary>
        public string PkgId; //used for matching connection groups
        public List<AllPkgFamilyDisplayItem> PkgVersions = new List<AllPkgFamilyDisplayItem>();


        public void AddVersion(PkgItem_Msix clientItem)
        {

            int i = 0;
            foreach (AllPkgFamilyDisplayItem item in PkgVersions)
            {
                if (item.Version != null)
                {
                    int result = new Version(item.Version).CompareTo(clientItem.Version == null ? null : new Version(clientItem.Version));

                    // See if this is a duplicate version
                    if (result == 0)
                    {
                        item.cItem_msix = clientItem;
                        item.isAtClient = true;

                        // Matching a local copy marks it as published to this user and clears the
                        // global flag, whatever the entry held before.
                        item.isPublishedGlobally = false;
                        item.isPublishedToThisUser = true;
                        item.isPublishedGloballyOrToThisUser = true;

                        return;
                    }

                    // See if we should insert it before this item
                    if (result > 0)
                    {
                        AllPkgFamilyDisplayItem pkgItem = new AllPkgFamilyDisplayItem(clientItem);
                        PkgVersions.Insert(i, pkgItem);
                        return;
                    }

                    // Continue (no insertion, no duplicate version found)
                }
                else // No Version Information On item
                {
                    // Two missing versions count as the same version, so the first null-version
                    // entry absorbs the client item.
                    if (clientItem.Version == null)
                    {
                        item.cItem_msix = clientItem;
                        item.isAtClient = true;

                        item.isPublishedGlobally = false;
                        item.isPublishedToThisUser = true;
                        item.isPublishedGloballyOrToThisUser = true;

                        return;
                    }
                }

                i++;
            }

            // Still here?  Append.
            AllPkgFamilyDisplayItem pItem = new AllPkgFamilyDisplayItem(clientItem);
            // Reached when no entry matched or compared higher, including when the list is empty;
            // the new display item becomes the last entry.
            PkgVersions.Add(pItem);
        }

        /// <summary>
        /// Inserts an already built display item in ascending version order without merging. An
        /// equal version does not stop the walk, so a duplicate goes after the existing entries of
        /// that version. A null-version item goes in at index 0 whether the first entry is
        /// versioned or not. The family's authorization is updated from the item before any
        /// insertion.
        /// </summary>
        public void AddVersion(AllPkgFamilyDisplayItem item)
        {
            int i = 0;

            // With R_UseAD false, every version added here makes the family authorized; this
            // method only raises IsAuthorized and never lowers it.
            if ((item.isAssignedToUser == true) | (MainWindow.M_Configuration.R_UseAD == false))
            {
                this.IsAuthorized = true;
            }

            foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
            {
                if (pfdi.Version != null) // Valid Version String
                {
                    int result = new Version(pfdi.Version).CompareTo(item.Version == null ? null : new Version(item.Version));

                    // See if we should insert it before this item
                    if (result > 0)
                    {
                        PkgVersions.Insert(i, item);
                        return;
                    }

                    // Continue (no insertion, no duplicate version found)
                }
                else // Valid pfdi has no version info?
                {
                    // With two nulls the new item is placed before the existing null-version entry
                    // rather than replacing it.
                    if (item.Version == null) // Most likely situation.  Two nulls
                    {
                        PkgVersions.Insert(i, item);
                        return;
                    }
                    // Continue (no insertion, no duplicate version found)
                }

                i++;
            }

            //item was not inserted with above, and is ready to append to the list
            PkgVersions.Add(item);
        }

        /// <summary>
        /// Returns the first entry whose Version string equals the argument exactly, using ordinal,
        /// case-sensitive string equality, so 1.0 does not match 1.0.0.0. A null argument matches
        /// the first null-version entry; when nothing matches the result is null.
        /// </summary>
        public AllPkgFamilyDisplayItem FindPFDI_byVersion(string version)
        {
            try
            {
                foreach (AllPkgFamilyDisplayItem item in PkgVersions)
                {
                    if (item.Version == null)
                    {
                        if (version == null)
                        {
                            return item;
                        }
                    }
                    else
                    {
                        if (item.Version.Equals(version) == true)
                        {
                            return item;
                        }
                    }
                }
                return null;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Same lookup keyed on PackageVersionId, with null matching null.
        /// </summary>
        public AllPkgFamilyDisplayItem FindPFDI_byVersionId(string versionId)
        {
            try
            {
                foreach (AllPkgFamilyDisplayItem item in PkgVersions)
                {
                    if (item.PackageVersionId == null)
                    {
                        if (versionId == null)
                        {
                            return item;
                        }
                    }
                    else
                    {
                        if (item.PackageVersionId.Equals(versionId) == true)
                        {
                            return item;
                        }
                    }
                }
                return null;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Stores the update at the index of the first entry whose PackageVersionId equals the
        /// update's, with null matching null, so the version order is kept. If no entry matches,
        /// the list is left unchanged.
        /// </summary>
        public void UpdatePFDI(AllPkgFamilyDisplayItem pfdiUpdate)
        {
            for (int i = 0; i < PkgVersions.Count; i++)
            {
                if (PkgVersions[i].PackageVersionId == null)
                {
                    if (pfdiUpdate.PackageVersionId == null)
                    {
                        // Found the item, replace it
                        PkgVersions[i] = pfdiUpdate;
                        return;
                    }
                }
                else if (PkgVersions[i].PackageVersionId.Equals(pfdiUpdate.PackageVersionId))
                {
                    // Found the item, replace it
                    PkgVersions[i] = pfdiUpdate;
                    return;
                }

            }
        }

        /// <summary>
        /// True as soon as one version is both present at the client and published globally or to
        /// this user; an empty list gives false.
        /// </summary>
        public bool IsAVersionPublishedGloballyOrToThisUser()
        {

            foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
            {
                if (pfdi.isAtClient == true)
                {
                    if (pfdi.isPublishedGloballyOrToThisUser == true)
                    {
                        return true;
                    }
                }
            }
            return false; // No version (even one) was found
        }

        public void MarkOlderVersions()
        {
            Version highest = new Version();
            try
            {
                foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
                {
                    try
                    {
                        if (pfdi.Version != null)
                        {
                            Version workingVersion = new Version(pfdi.Version);
                            if (workingVersion > highest)
                            {
                                highest = workingVersion;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                foreach (AllPkgFamilyDisplayItem pfdi in PkgVersions)
                {
                    try
                    {
                        if (pfdi.Version != null)
                        {
                            Version workingVersion = new Version(pfdi.Version);

                            if (workingVersion < highest)
                            {
                                pfdi.isNewerVersionAvailable = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds PkgFamiles in ascending PkgName order by string.CompareTo, which uses the current
    /// culture. Each Add overload relies on that order, stopping at the first equal name to merge
    /// or the first greater name to insert before it, with i tracking the position. Assignment data
    /// only sets family flags, while share, client and display items become versions that pick up
    /// or default those flags.
    /// </summary>
    public class SortedMsixPkgFamilies
    {
        //Fed from user assignments
        public void Add(string name, bool adgroupexist, bool authorizedAsUser, bool authorizedAsMachine)
        {
            // Records assignment results for a family by name. An existing family gets all four
            // flags overwritten; otherwise a new family with no versions is inserted at its sorted
            // place or appended. IsAuthorized is the OR of the user and machine flags, and this
            // overload does not consult R_UseAD. Example: with families Alpha and Gamma, adding
            // Beta compares above Alpha so i becomes 1, then below Gamma, so Beta is inserted at
            // index 1.
            int sLL = 10; //SortedListLogLevel
            MainWindow.DumpToEventlog(sLL, "START SortedPkgFamiles.Add(" + name + ", AD=" + adgroupexist.ToString() + ", 2User=" + authorizedAsUser.ToString() + ", 2Machine=" + authorizedAsMachine.ToString() + ")");
            int i = 0; // Index used to insert element
            foreach (MsixPkgFamily pkgfamily in this.PkgFamiles)
            {
                // A null name compares below every non-null string, so it is inserted at index 0.
                int result = pkgfamily.PkgName.CompareTo(name);

                if (result == 0) // Found it
                {
                    MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: Found Name Match to Family  " + pkgfamily.PkgName);
                    pkgfamily.DidAdGroupExist = adgroupexist;
                    pkgfamily.IsAuthorizedAsUser = authorizedAsUser;
                    pkgfamily.IsAuthorizedAsMachine = authorizedAsMachine;
                    if (authorizedAsUser | authorizedAsMachine)
                    { pkgfamily.IsAuthorized = true; }
                    else
                    { pkgfamily.IsAuthorized = false; }
                    return;
                }

                if (result > 0) // We need to insert the item now,
                {
                    MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: INSERT");
                    MsixPkgFamily newPkgFamily = new MsixPkgFamily();
                    newPkgFamily.PkgName = name;
                    newPkgFamily.DidAdGroupExist = adgroupexist;
                    newPkgFamily.IsAuthorizedAsUser = authorizedAsUser;
                    newPkgFamily.IsAuthorizedAsMachine = authorizedAsMachine;
                    if (authorizedAsUser | authorizedAsMachine)
                    { newPkgFamily.IsAuthorized = true; }
                    else
                    { newPkgFamily.IsAuthorized = false; }
                    this.PkgFamiles.Insert(i, newPkgFamily);
                    return;
                }
                i++;
            }

            // Still here? stick it at the end of the list.
            MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: append");
            MsixPkgFamily appendPkgFamily = new MsixPkgFamily();
            appendPkgFamily.PkgName = name;
            appendPkgFamily.DidAdGroupExist = adgroupexist;
            appendPkgFamily.IsAuthorizedAsUser = authorizedAsUser;
            appendPkgFamily.IsAuthorizedAsMachine = authorizedAsMachine;
            if (authorizedAsUser | authorizedAsMachine)
            { appendPkgFamily.IsAuthorized = true; }
            else
            { appendPkgFamily.IsAuthorized = false; }
            PkgFamiles.Add(appendPkgFamily);
        }

        //Fed from UNC
        public void Add(PkgItemUNC_Msix uItem)
        {
            // Turns a share package into a display item and files it under the family whose
            // PkgName equals PkgInternal_Name. On a match, family flags are copied onto the item
            // only where they are true, the family icon is taken from the item, and the item is
            // added as a version before older versions are re-marked. A new family is named and
            // keyed from the display item's DisplayName and PackageID, and its authorization comes
            // only from R_UseAD.
            int sLL = 10; //SortedListLogLevel
            MainWindow.DumpToEventlog(sLL, "START SortedPkgFamiles.Add(uItem" + uItem.PkgInternal_Name + " " + uItem.PkgInternal_Version + ")");

            int i = 0; // Index used to insert element

            // Built once before the walk, so the same object is used in whichever branch runs.
            AllPkgFamilyDisplayItem pfdi = new AllPkgFamilyDisplayItem(uItem);

            foreach (MsixPkgFamily pkgfamily in this.PkgFamiles)
            {
                int result = pkgfamily.PkgName.CompareTo(uItem.PkgInternal_Name);

                if (result == 0) // Found it
                {
                    MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: Found Name Match to Family  " + pkgfamily.PkgName);
                    if (pkgfamily.IsAuthorizedAsUser) { pfdi.isAssignedToUser = true; }
                    if (pkgfamily.IsAuthorizedAsMachine) { pfdi.isAssignedToMachine = true; }
                    if (pkgfamily.IsAuthorized) { pfdi.isAssignedSomehow = true; }
                    if (pkgfamily.DidAdGroupExist) { pfdi.didAdGroupExist = true; }

                    // Each merged share item overwrites the family icon, so the icon of the last
                    // one added is the one kept.
                    pkgfamily.IconImageSource = pfdi.IconImageSource;

                    pkgfamily.AddVersion(pfdi);
                    // Re-marking after each merge flags an older version as soon as a newer one
                    // joins the family.
                    pkgfamily.MarkOlderVersions();
                    return;
                }

                if (result > 0) // We need to insert the item now, 
                {
                    MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: INSERT");
                    MsixPkgFamily newPkgFamily = new MsixPkgFamily();
                    newPkgFamily.PkgName = pfdi.DisplayName;
                    newPkgFamily.PkgId = pfdi.PackageID;
                    newPkgFamily.PkgVersions.Add(pfdi);
                    // With no assignment data for this name, the family and item are authorized
                    // only when R_UseAD is false, and the user and machine flags are cleared on
                    // both.
                    if (MainWindow.M_Configuration.R_UseAD == false)
                    {
                        newPkgFamily.IsAuthorized = true;
                        pfdi.isAssignedSomehow = true;
                    }
                    else
                    {
                        newPkgFamily.IsAuthorized = false;
                        pfdi.isAssignedSomehow = false;
                    }
                    newPkgFamily.IsAuthorizedAsUser = false;
                    pfdi.isAssignedToUser = false;
                    newPkgFamily.IsAuthorizedAsMachine = false;
                    pfdi.isAssignedToMachine = false;
                    PkgFamiles.Insert(i, newPkgFamily);
                    return;
                }
                i++;
            }

            // Still here? stick it at the end of the list.
            MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: APPEND");
            MsixPkgFamily appendPkgFamily = new MsixPkgFamily();
            appendPkgFamily.PkgName = pfdi.DisplayName;
            appendPkgFamily.PkgId = pfdi.PackageID;
            appendPkgFamily.PkgVersions.Add(pfdi);
            if (MainWindow.M_Configuration.R_UseAD == false)
            {
                appendPkgFamily.IsAuthorized = true;
                pfdi.isAssignedSomehow = true;
            }
            else
            {
                appendPkgFamily.IsAuthorized = false;
                pfdi.isAssignedSomehow = false;
            }
            appendPkgFamily.IsAuthorizedAsUser = false;
            pfdi.isAssignedToUser = false;
            appendPkgFamily.IsAuthorizedAsMachine = false;
            pfdi.isAssignedToMachine = false;
            PkgFamiles.Add(appendPkgFamily);
        }

        // Fed from local client items
        public void Add(PkgItem_Msix cItem)
        {
            // Merges a locally installed package by PackageDisplayName. For a known family it
            // looks for an entry with exactly the same version string and marks it present at the
            // client. If there is none, it falls back to MsixPkgFamily.AddVersion(PkgItem_Msix),
            // which compares parsed versions and can still merge or insert. Otherwise a new family
            // holding a single display item flagged as at the client is inserted at its sorted
            // place or appended.
            int sLL = 10; //SortedListLogLevel

            int i = 0; // Index used to insert element
            MainWindow.DumpToEventlog(sLL, "START SortedPkgFamiles.Add(cItem" + cItem.PackageDisplayName + " " + cItem.Version + ")");
            foreach (MsixPkgFamily pkgfamily in this.PkgFamiles)
            {
                int result = pkgfamily.PkgName.CompareTo(cItem.PackageDisplayName);

                if (result == 0) // Found it
                {
                    MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: Found Match to Family " + pkgfamily.PkgName);

                    // See if PFDI sorted with matching PkgName for version match
                    AllPkgFamilyDisplayItem foundPFDI = pkgfamily.FindPFDI_byVersion(cItem.Version);
                    if (foundPFDI != null)
                    {
                        MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: Found Match to Family PFDI " + foundPFDI.PackageVersionId);
                        // Unlike AddVersion(PkgItem_Msix), this path sets
                        // isPublishedGloballyOrToThisUser but leaves isPublishedToThisUser as it
                        // was.
                        foundPFDI.cItem_msix = cItem;
                        foundPFDI.isAtClient = true;
                        foundPFDI.isPublishedGlobally = false;
                        foundPFDI.isPublishedGloballyOrToThisUser = true;

                        // UpdatePFDI stores foundPFDI at the first index whose PackageVersionId
                        // matches its own.
                        pkgfamily.UpdatePFDI(foundPFDI);
                        pkgfamily.MarkOlderVersions();
                    }
                    else
                    {
                        MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: Was different than UNC versions.");
                        // AddVersion parses versions, so a string that differs only in form, such
                        // as 01.2 against 1.2, is still merged there as an equal version.
                        pkgfamily.AddVersion(cItem);
                        pkgfamily.MarkOlderVersions();
                    }
                    MainWindow.DumpToEventlog(sLL, "END SortedPkgFamiles.Add(cItem)");
                    return;
                }

                if (result > 0) // We need to insert the item now
                {
                    MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: New Family not in AD/UNC, insert.");
                    // A family created here is keyed by PackageVersionId, so FindFamilyByPackageId
                    // matches client-only families on that value.
                    AllPkgFamilyDisplayItem thispfdi = new AllPkgFamilyDisplayItem(cItem);
                    thispfdi.isAtClient = true;
                    if (MainWindow.M_Configuration.R_UseAD == false)
                    { thispfdi.isAssignedSomehow = true; }
                    else
                    { thispfdi.isAssignedSomehow = false; }
                    thispfdi.isAssignedToMachine = false;
                    thispfdi.isAssignedToUser = false;

                    MsixPkgFamily newPkgFamily = new MsixPkgFamily();
                    newPkgFamily.PkgName = thispfdi.DisplayName;
                    newPkgFamily.PkgId = thispfdi.PackageVersionId;
                    newPkgFamily.PkgVersions.Add(thispfdi);
                    newPkgFamily.IsAuthorized = thispfdi.isAssignedSomehow;
                    newPkgFamily.IsAuthorizedAsMachine = thispfdi.isAssignedToMachine;
                    newPkgFamily.IsAuthorizedAsUser = thispfdi.isAssignedToUser;
                    this.PkgFamiles.Insert(i, newPkgFamily);

                    pkgfamily.MarkOlderVersions();

                    MainWindow.DumpToEventlog(sLL, "END SortedPkgFamiles.Add(cItem)");
                    return;
                }
                i++;
            }

            // Still here? stick it at the end of the list.
            MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: New Family not in AD/UNC, append.");

            AllPkgFamilyDisplayItem appendPfdi = new AllPkgFamilyDisplayItem(cItem);
            appendPfdi.isAtClient = true;
            if (MainWindow.M_Configuration.R_UseAD == false)
            { appendPfdi.isAssignedSomehow = true; }
            else
            { appendPfdi.isAssignedSomehow = false; }
            appendPfdi.isAssignedToMachine = false;
            appendPfdi.isAssignedToUser = false;

            MsixPkgFamily appendPkgFamily = new MsixPkgFamily();
            appendPkgFamily.PkgName = appendPfdi.DisplayName;
            appendPkgFamily.PkgId = appendPfdi.PackageVersionId;
            appendPkgFamily.PkgVersions.Add(appendPfdi);
            appendPkgFamily.IsAuthorized = appendPfdi.isAssignedSomehow;
            appendPkgFamily.IsAuthorizedAsMachine = appendPfdi.isAssignedToMachine;
            appendPkgFamily.IsAuthorizedAsUser = appendPfdi.isAssignedToUser;
            this.PkgFamiles.Add(appendPkgFamily);
            MainWindow.DumpToEventlog(sLL, "END SortedPkgFamiles.Add(cItem)");
        }


        /// <summary>
        /// Files a ready-made display item by DisplayName. On a match, the item's four assignment
        /// flags are overwritten with the family's (the share overload only sets them when true),
        /// and the item is added through AddVersion without re-marking older versions. A new family
        /// takes PkgName and PkgId from the item and authorization only from R_UseAD, leaving the
        /// item's user and machine flags as they came.
        /// </summary>
        public void Add(AllPkgFamilyDisplayItem item)
        {
            int sLL = 10; //SortedListLogLevel
            MainWindow.DumpToEventlog(sLL, "START SortedPkgFamiles.Add(dItem" + item.DisplayName + ")");

            int i = 0; // Index used to insert element
            foreach (MsixPkgFamily pkgfamily in this.PkgFamiles)
            {
                int result = pkgfamily.PkgName.CompareTo(item.DisplayName);

                if (result == 0) // Found it
                {
                    MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: Found Match to family " + pkgfamily.PkgName);
                    item.isAssignedToUser = pkgfamily.IsAuthorizedAsUser;
                    item.isAssignedToMachine = pkgfamily.IsAuthorizedAsMachine;
                    item.isAssignedSomehow = pkgfamily.IsAuthorized;
                    item.didAdGroupExist = pkgfamily.DidAdGroupExist;

                    pkgfamily.AddVersion(item);
                    return;
                }

                if (result > 0) // We need to insert the item now, 
                {
                    MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: INSERT");
                    MsixPkgFamily newPkgFamily = new MsixPkgFamily();
                    newPkgFamily.PkgName = item.DisplayName;
                    newPkgFamily.PkgId = item.PackageVersionId;

                    if (MainWindow.M_Configuration.R_UseAD == false)
                    {
                        newPkgFamily.IsAuthorized = true;
                        item.isAssignedSomehow = true;
                    }
                    else
                    {
                        newPkgFamily.IsAuthorized = false;
                        item.isAssignedSomehow = false;
                    }
                    newPkgFamily.PkgVersions.Add(item);
                    this.PkgFamiles.Insert(i, newPkgFamily);
                    return;
                }
                i++;
            }

            // Still here? stick it at the end of the list.
            MainWindow.DumpToEventlog(sLL + 1, "SortedPkgFamiles.Add: append");
            MsixPkgFamily appendPkgFamily = new MsixPkgFamily();
            appendPkgFamily.PkgName = item.DisplayName;
            appendPkgFamily.PkgId = item.PackageVersionId;

            if (MainWindow.M_Configuration.R_UseAD == false)
            {
                appendPkgFamily.IsAuthorized = true;
                item.isAssignedSomehow = true;
            }
            else
            {
                appendPkgFamily.IsAuthorized = false;
                item.isAssignedSomehow = false;
            }
            appendPkgFamily.PkgVersions.Add(item);
            this.PkgFamiles.Add(appendPkgFamily);
        }


        /// <summary>
        /// Linear search comparing PkgId case-insensitively through ToUpper, skipping families
        /// whose PkgId is null. A null packageid throws at the first non-null PkgId; the catch logs
        /// that at level 1 and null is returned. If no family has a PkgId, null comes back without
        /// an error.
        /// </summary>
        public MsixPkgFamily FindFamilyByPackageId(string packageid)
        {
            int sLL = 10; //SortedListLogLevel
            MainWindow.DumpToEventlog(sLL, "START FindFamilyByPackageId(" + packageid + ")");
            try
            {
                foreach (MsixPkgFamily family in PkgFamiles)
                {
                    if (family.PkgId != null)
                    {
                        MainWindow.DumpToEventlog(sLL, "Test against " + family.PkgName + " " + family.PkgId);
                        if (family.PkgId.ToUpper().Equals(packageid.ToUpper()))
                        {
                            MainWindow.DumpToEventlog(sLL, "MATCH");
                            return family;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.DumpToEventlog(1, "FindFamilyByPackageId ERROR: " + e.Message);
            }
            MainWindow.DumpToEventlog(sLL, "NO MATCH");
            return null;
        }

        /// <summary>
        /// Kept in ascending PkgName order by the Add overloads, whose early stop at the first
        /// greater name depends on it. A family placed out of order by other code could make a
        /// later Add insert a second family with the same name.
        /// </summary>
        public List<MsixPkgFamily> PkgFamiles = new List<MsixPkgFamily>();
    }

    /// <summary>
    /// Names one dependency that a share package requires. DependencyIsPresentAtClient is left null
    /// by the constructor, a third state besides true and false until something sets it.
    /// </summary>
    public class UncItem_RequiredDependency_Msix
    {

        public string DepdencyPackageName { get; set; }
        public bool? DependencyIsPresentAtClient { get; set; }

        public UncItem_RequiredDependency_Msix(string name)
        {
            DepdencyPackageName = name;
        }
    }

    /// <summary>
    /// Data for one MSIX file found in a share folder, filled through the Add methods or the public
    /// fields; the Visibility and Display properties are computed on each read for binding.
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
        public string PkgInternal_Publisher;
        public string PkgInternal_PublisherDisplayName;

        public System.Windows.Controls.Image IconImage;

        public System.Windows.Media.ImageSource IconImageSource;

        public List<string> Icons = new List<string>();
        public bool prerequisites_SequencedOnX64;

        /// <summary>
        /// Always Collapsed, so a control bound to it stays hidden for this item type.
        /// </summary>
        public System.Windows.Visibility AppVDepCfg_Visibiility
        {
            get { return System.Windows.Visibility.Collapsed; }
        }

        /// <summary>
        /// Likewise always Collapsed.
        /// </summary>
        public System.Windows.Visibility AppVUserCfg_Visibiility
        {
            get { return System.Windows.Visibility.Collapsed; }
        }

        public List<UncItem_RequiredDependency_Msix> Dependencies = new List<UncItem_RequiredDependency_Msix>();

        /// <summary>
        /// Collapsed when the dependency list is empty, Visible otherwise.
        /// </summary>
        public System.Windows.Visibility Dependencies_Visibility
        {
            get
            {
                if (Dependencies.Count == 0)
                { return System.Windows.Visibility.Collapsed; }
                return System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Joins dependency names with newlines: names A and B give A, a newline, then B. An empty
        /// list gives an empty string.
        /// </summary>
        public string Dependencies_Display
        {
            get
            {
                string d = "";
                foreach (UncItem_RequiredDependency_Msix dependency in Dependencies)
                {
                    if (d.Length > 0) { d += "\n"; }
                    d += dependency.DepdencyPackageName;
                }
                return d;
            }
        }

        /// <summary>
        /// Only the folder is needed up front; the file name and package strings stay null until
        /// set later.
        /// </summary>
        public PkgItemUNC_Msix(string folder)
        {
            UNC_Folder = folder;
        }

        /// <summary>
        /// Each Add method here overwrites its single field rather than collecting values.
        /// </summary>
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
    /// Describes an MSIX package found on the client. The constructor clears the three state flags,
    /// and UNCPath reads Unknown until a caller sets it.
    /// </summary>
    public class PkgItem_Msix
    {
        public string UNCPath { get; set; } = "Unknown";
        public string PackageDisplayName { get; set; }
        public string PackageFullName { get; set; }
        public string PackageFamilyName { get; set; }
        public string Version { get; set; }
        public string Architecture { get; set; }
        public string InstallLocation { get; set; }
        public string Publisher { get; set; }
        public string PublisherDisplayName { get; set; }
        public bool IsPublishedGlobally { get; set; }
        public bool IsPublishedToUser { get; set; }

        public bool IsAtClient { get; set; }  // redundant, but for future expansion maybe to differentiate AllUsers vs single cUser
        /// <summary>
        /// Starts as an empty list, so the Visibility and Display getters below work before
        /// anything is added.
        /// </summary>
        public List<Microsoft.Windows.Appx.PackageManager.Commands.AppxPackage> DependenciesAkaPlugins { get; set; } = new List<Microsoft.Windows.Appx.PackageManager.Commands.AppxPackage>();

        /// <summary>
        /// Case-insensitive check for X64. Architecture must be set before this is read, because a
        /// null value throws in ToUpper.
        /// </summary>
        public bool bIsx64
        {
            get
            {
                if (Architecture.ToUpper().Equals("X64"))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Collapsed when no dependencies were recorded, Visible otherwise.
        /// </summary>
        public System.Windows.Visibility DependenciesAkaPlugins_Visibility
        {
            get
            {
                if (DependenciesAkaPlugins.Count == 0)
                { return System.Windows.Visibility.Collapsed; }
                return System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Joins the Name of each AppxPackage with newlines, in the same format as
        /// Dependencies_Display on the share item.
        /// </summary>
        public string DependenciesAkaPlugins_Display
        {
            get
            {
                string d = "";
                foreach (Microsoft.Windows.Appx.PackageManager.Commands.AppxPackage dependency in DependenciesAkaPlugins)
                {
                    if (d.Length > 0) { d += "\n"; }
                    d += dependency.Name;
                }
                return d;
            }
        }


        public PkgItem_Msix()
        {
            IsAtClient = false;
            IsPublishedGlobally = false;
            IsPublishedToUser = false;

        }

    }

    /// <summary>
    /// Holds the identifiers and state flags of one connection group as seen on the client;
    /// VersionId and Priority are kept as strings. The constructor starts all four flags false.
    /// </summary>
    public class ClientConnGroup_AppV
    {
        public string DisplayName { get; set; }
        public string AppConnectionGroupId { get; set; }
        public string VersionId { get; set; }
        public string Priority { get; set; }
        public bool IsEnabledToUser { get; set; }
        public bool IsEnabledGlobally { get; set; }
        public bool InUse { get; set; }
        public bool InUseByCurrentUser { get; set; }

        public ClientConnGroup_AppV()
        {
            IsEnabledToUser = false;
            IsEnabledGlobally = false;
            InUse = false;
            InUseByCurrentUser = false;
        }

    }

    /// <summary>
    /// One package inside a connection group member. It combines family-level facts (known,
    /// assigned, at client) with facts about the specific package version the group references, and
    /// is sorted into a FamilyBuckets value.
    /// </summary>
    public class ConnectionGroupFamilyMemberPackage
    {
        public string DisplayName;
        public string PackageId;   // Matches to this property on MsixPkgFamily
        public string VersionId;
        public bool IsPackageKnown;  // This is an overall item, not a denote to a specific version of Connection Group
        public bool IsOptionalPackage;
        public bool IsOptionalPackageVersion;
        public bool IsPackageVersionKnown; // This is for the specific version of the Connection Group
        public bool IsPackageAssignedToUser;
        public bool IsPackageAssignedToMachine;
        public bool IsPackageAssignedAnyway;
        public bool IsPackageAtClient;
        public bool IsPackageVersionAtClient;
        public bool IsPackageVersionPublishedGloballyOrToThisUser;
        public bool IsPackageVersionPublishedToMachine;
        public bool IsPackageVersionPublishedToUser;

        public FamilyBuckets PackageBucket;
    }

    /// <summary>
    /// One version of a connection group: its identifiers, priority, location and state flags, the
    /// ConnGroupBuckets value it falls in, and the packages it contains.
    /// </summary>
    public class ConnectionGroupFamilyMember
    {
        public string ConnectionGroupName;        // Matches on this prpoerty to MsixPkgFamilies
        public string ConnectionGroupId;
        public string GroupVersionId;
        public string GroupPriority;
        public bool GroupIsInShare;
        public bool GroupIsAtClient;
        public bool GroupIsEnabledToUser;
        public bool GroupIsEnabledGlobally;

        public ConnGroupBuckets GroupMemberBucket;

        /// <summary>
        /// Starts as an empty string rather than null, so it can be concatenated or compared
        /// without a null check.
        /// </summary>
        public string SharePath = "";

        /// <summary>
        /// Starts empty; callers add one entry per package in the group.
        /// </summary>
        public List<ConnectionGroupFamilyMemberPackage> Packages = new List<ConnectionGroupFamilyMemberPackage>();

    }

}
