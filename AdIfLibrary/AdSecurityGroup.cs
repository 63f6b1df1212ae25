/*
 * Works out which directory groups stored under one chosen organizational unit apply to the
 * signed-in Windows user and to the local computer, and sorts them into assigned and not-assigned
 * lists. AdSecurityGroups builds a new AdUtils that fills two fresh lists, and swaps them in only
 * if construction returns. AdUtils first finds the domain name, the computer and user principals
 * and a bound domain root entry. Its Refresh then finds the OU, lists the groups beneath it and
 * tests each group by name and by SID. Lookup failures are caught at nearly every step, so a
 * failed lookup shortens or empties the lists instead of raising.
 */
using System.Collections.Generic;
using System;
using System.Net;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Text;

namespace AdIfLibrary
{
    /// <summary>
    /// Result for one group: its cn, plus whether the current user and the current machine were
    /// found to be members; Refresh puts entries with at least one true flag in the assigned list
    /// and entries with both false in the not-assigned list.
    /// </summary>
    public class AdSecurityGroup
    {
        public string AdGroup { get; }
        public bool MatchesUser { get; }
        public bool MatchesMachine { get; }
        public AdSecurityGroup(string Ad_Group, bool matchuser, bool matchmachine)
        {
            AdGroup = Ad_Group;
            MatchesUser = matchuser;
            MatchesMachine = matchmachine;
        }
    }

    public class AdSecurityGroups
    {
        private List<AdSecurityGroup> _adSecurityGroups_assigned = new List<AdSecurityGroup>();
        /// <summary>
        /// Returns the live list object; after a successful refresh a new list replaces it, so a
        /// caller that kept the earlier reference still sees the old entries.
        /// </summary>
        public List<AdSecurityGroup> adSecurityGroups_assigned
        {
            get { return _adSecurityGroups_assigned; }
        }
        private List<AdSecurityGroup> _adSecurityGroups_notAssigned = new List<AdSecurityGroup>();
        public List<AdSecurityGroup> adSecurityGroups_notAssigned
        {
            get { return _adSecurityGroups_notAssigned; }
        }
        /// <summary>
        /// Keeps the AdUtils from the last refresh whose constructor returned, since the assignment
        /// is skipped when construction throws.
        /// </summary>
        public AdUtils M_adu;

        /// <summary>
        /// The refresh result is ignored here, so if the first refresh fails both lists stay empty.
        /// </summary>
        public AdSecurityGroups(string OuName, int EventLogLevel)
        {
            RefreshSecurityGroups(OuName, EventLogLevel);
        }

        /// <summary>
        /// Builds into local lists so that both published lists are replaced together; returns
        /// false only when the AdUtils constructor throws, and then the previous lists and M_adu
        /// are kept.
        /// </summary>
        public bool RefreshSecurityGroups(string OuName, int EventLogLevel)
        {
            List<AdSecurityGroup> t_adSecurityGroups_assigned = new List<AdSecurityGroup>();
            List<AdSecurityGroup> t_adSecurityGroups_notAssigned = new List<AdSecurityGroup>();
            try
            {
                // The AdUtils constructor runs Refresh, which appends the classified groups to
                // these two lists.
                M_adu = new AdUtils(OuName, t_adSecurityGroups_assigned, t_adSecurityGroups_notAssigned, EventLogLevel);
            }
            catch
            {
                return false;
            }
            // Both swaps happen only after construction has returned, so readers never see one new
            // list paired with one old list.
            _adSecurityGroups_assigned = t_adSecurityGroups_assigned;
            _adSecurityGroups_notAssigned = t_adSecurityGroups_notAssigned;
            return true;
        }
    }

    /// <summary>
    /// Use these on Windows Server (not Azure AD Domain-joined) OR Be sure to post as a general warning to not include built-in AD group names since they can change/conflict with ADIF's builtin names
    /// </summary>
    public class AdUtils
    {
        public string _LastError;
        /// <summary>
        /// Either a distinguished name starting with "OU=" (any case) or a plain ou value;
        /// GetApplicationOU picks the search filter from this.
        /// </summary>
        private string DesiredOuName = "";

        public string CurrentDomainName = "";
        public string CurrentMachineName = "";
        public ComputerPrincipal CurrentMachinePrincipalIdentity;
        /// <summary>
        /// Replaced by Refresh with the machine's groups; until then it is empty.
        /// </summary>
        public List<Principal> MachinesGroupsPrincipalList = new List<Principal>();
        private PrincipalContext CurrentMachinePrincipalContext;

        private WindowsIdentity CurrentUserWindowsIdentity;
        private string CurrentUserDomainName = "";
        private PrincipalContext CurrentUserPrincipalContext;

        public DirectoryEntry MyAdEntryObject;

        /// <summary>
        /// Discovery order matters: the domain and host names gate everything else, the machine and
        /// user principals supply the contexts for membership checks, and the domain root entry is
        /// the search base for the OU. If either name is empty the principal fields stay null and
        /// Refresh adds nothing.
        /// </summary>
        public AdUtils(string MyAppOUString, List<AdSecurityGroup> t_adSecurityGroups_assigned, List<AdSecurityGroup> t_adSecurityGroups_notAssigned, int DebugLevel)
        {
            _LastError = "";
            DesiredOuName = MyAppOUString;
            CurrentDomainName = "";
            CurrentMachineName = "";
            try
            {
                CurrentDomainName = GetCurrentDomainName();
                CurrentMachineName = GetCurrentMachineName();
                if ((CurrentDomainName.Length > 0) && (CurrentMachineName.Length > 0))
                {
                    CurrentMachinePrincipalIdentity = GetMachineIdentity(CurrentMachineName);
                    if (CurrentMachinePrincipalIdentity != null)
                    {
                        // This context is reused by every machine IsMemberOf call in Refresh.
                        CurrentMachinePrincipalContext = CurrentMachinePrincipalIdentity.Context;
                    }
                    CurrentUserWindowsIdentity = GetUserIdentity();
                    if (CurrentUserWindowsIdentity != null)
                    {
                        CurrentUserDomainName = CurrentUserWindowsIdentity.Name.Substring(0, CurrentUserWindowsIdentity.Name.IndexOf('\\'));
                        CurrentUserPrincipalContext = new PrincipalContext(ContextType.Domain, CurrentUserDomainName);
                    }
                    MyAdEntryObject = GetADEntryObject(CurrentDomainName);
                }
                // Runs even when the names are empty; Refresh's own guard then makes it a no-op.
                Refresh(t_adSecurityGroups_assigned, t_adSecurityGroups_notAssigned, DebugLevel);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends to the given lists and never clears them, so calling it twice with the same
        /// lists duplicates entries; RefreshSecurityGroups avoids this by passing new lists each
        /// time.
        /// </summary>
        public void Refresh(List<AdSecurityGroup> t_adSecurityGroups_assigned, List<AdSecurityGroup> t_adSecurityGroups_notAssigned, int DebugLevel)
        {
            DirectoryEntry FoundOUDE = null;
            SearchResultCollection ResultCollection = null;
            try
            {
                if ((CurrentDomainName.Length > 0) && (CurrentMachineName.Length > 0))
                {
                    if (CurrentMachinePrincipalIdentity != null)
                    {
                        MachinesGroupsPrincipalList = GetMachineGroupsPrincipals();
                    }
                    if (MyAdEntryObject != null)
                    {
                        // Returns null unless exactly one OU matches, in which case nothing is
                        // added.
                        FoundOUDE = GetApplicationOU(MyAdEntryObject, DesiredOuName, DebugLevel);
                        if (FoundOUDE != null)
                        {
                            ResultCollection = GetAppObjects(FoundOUDE);
                            // If GetAppObjects failed and returned null, reading Count throws and
                            // the outer catch ends the refresh with nothing added.
                            if (ResultCollection.Count > 0)
                            {
                                // Looked up once per refresh; if the user isn't found it is null
                                // and every group's user flag stays false.
                                UserPrincipal CurrentUser = UserPrincipal.FindByIdentity(CurrentUserPrincipalContext, CurrentUserWindowsIdentity.Name);
                                for (int i = 0; i < ResultCollection.Count; i++)
                                {
                                    // A group whose cn or objectsid can't be read, or whose checks
                                    // throw, is skipped entirely and appears in neither list.
                                    try
                                    {
                                        DirectoryEntry TestADPackageGroup = ResultCollection[i].GetDirectoryEntry();
                                        object TestADGroupObject = TestADPackageGroup.InvokeGet("cn");
                                        byte[] ADGroupObject_objectsid_BYTE = (byte[])TestADPackageGroup.InvokeGet("objectsid");
                                        // The SID string is only used to compare against the
                                        // user's token group SIDs in the fallback below.
                                        string ADGroupObject_objectsid_STR = AsGuidString(ADGroupObject_objectsid_BYTE);
                                        bool IsCurrentUserInThisAdGroup = false;
                                        bool IsCurrentMachineInThisAdGroup = false;
                                        if (CurrentUser != null)
                                        {
                                            // First test: directory membership by the group's cn
                                            // within the user's domain context.
                                            if (CurrentUser.IsMemberOf(CurrentUserPrincipalContext, IdentityType.Name, TestADGroupObject.ToString()))
                                            {
                                                IsCurrentUserInThisAdGroup = true;
                                            }
                                            else
                                            {
                                                // Fallback over the SIDs in the user's Windows
                                                // token: each is resolved as a domain group, and the
                                                // target counts as matched if that SID equals the
                                                // target's SID string or that group is itself a
                                                // member of the target by name.
                                                for (int j = 0; j < CurrentUserWindowsIdentity.Groups.Count; j++)
                                                {
                                                    // SIDs that don't resolve to a domain group, or
                                                    // whose lookup throws, are passed over and the loop
                                                    // continues.
                                                    try
                                                    { // SID here is using Binary SID String | Well known SIDs -- https://learn.microsoft.com/en-us/windows/win32/secauthz/well-known-sids
                                                        GroupPrincipal grp = GroupPrincipal.FindByIdentity(CurrentUserPrincipalContext, IdentityType.Sid, CurrentUserWindowsIdentity.Groups[j].ToString());
                                                        if (grp != null)
                                                        {
                                                            if ((ADGroupObject_objectsid_STR.Equals(CurrentUserWindowsIdentity.Groups[j].ToString())) || ((grp.IsMemberOf(CurrentUserPrincipalContext, IdentityType.Name, TestADGroupObject.ToString()))))
                                                            {
                                                                IsCurrentUserInThisAdGroup = true;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                            }
                                        }
                                        // If the machine principal was not found this call throws,
                                        // so the per-group catch drops the group from both lists.
                                        if (CurrentMachinePrincipalIdentity.IsMemberOf(CurrentMachinePrincipalContext, IdentityType.Name, TestADGroupObject.ToString()))
                                        {
                                            IsCurrentMachineInThisAdGroup = true;
                                        }
                                        else
                                        {
                                            // Fallback: the machine counts as a member when any
                                            // group it belongs to is itself a member of the target
                                            // group.
                                            foreach (Principal p in MachinesGroupsPrincipalList)
                                            {
                                                if (p.IsMemberOf(CurrentMachinePrincipalContext, IdentityType.Name, TestADGroupObject.ToString()))
                                                {
                                                    IsCurrentMachineInThisAdGroup = true;
                                                    break;
                                                }
                                            }
                                        }

                                        // Both flags are already computed, so the
                                        // non-short-circuit | just selects the list; e.g. user
                                        // true and machine false goes to assigned with MatchesUser
                                        // true and MatchesMachine false.
                                        if (IsCurrentUserInThisAdGroup | IsCurrentMachineInThisAdGroup)
                                        {
                                            t_adSecurityGroups_assigned.Add(new AdSecurityGroup(TestADGroupObject.ToString(), IsCurrentUserInThisAdGroup, IsCurrentMachineInThisAdGroup));
                                        }
                                        else
                                        {
                                            t_adSecurityGroups_notAssigned.Add(new AdSecurityGroup(TestADGroupObject.ToString(), IsCurrentUserInThisAdGroup, IsCurrentMachineInThisAdGroup));
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// An LdapConnection with an empty server uses the default directory server, and a
        /// base-scope search with no DN reads its root entry. The host label is dropped from
        /// dnsHostName, e.g. "host1.a.b" gives "a.b"; with no dot, IndexOf gives -1, plus one is 0,
        /// and the whole name is returned. Any failure returns an empty string, which stops the
        /// constructor's lookups.
        /// </summary>
        private string GetCurrentDomainName()
        {
            string retVal = "";
            try
            {
                LdapConnection ldapConnection = new LdapConnection("");
                SearchRequest req = new SearchRequest();
                req.Scope = System.DirectoryServices.Protocols.SearchScope.Base;
                SearchResponse response = (SearchResponse)ldapConnection.SendRequest(req);
                string dnsName = (string)response.Entries[0].Attributes["dnsHostName"][0];
                retVal = dnsName.Substring(dnsName.IndexOf('.') + 1);
            }
            catch
            {
                // Fails if the local machine User has not logged into AD atleast once (e.g. in Azure AD domain-joined machines)
                // https://superuser.com/questions/295501/get-current-domain-in-scripting
            }
            return retVal;
        }

        /// <summary>
        /// The same value is used to find the computer principal and as the "CN=" prefix in
        /// IsMachineAMemberWalk.
        /// </summary>
        private string GetCurrentMachineName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// Returns null when FindByIdentity finds no computer by this name or when the domain
        /// context can't be created.
        /// </summary>
        private ComputerPrincipal GetMachineIdentity(string machineName)
        {
            try
            {
                PrincipalContext DomainMachineCtx = new PrincipalContext(ContextType.Domain, CurrentDomainName);
                ComputerPrincipal machine = ComputerPrincipal.FindByIdentity(DomainMachineCtx, machineName);
                return machine;
            }
            catch
            {
                // Fails if the local machine User has not logged into AD atleast once
                // or if using Azure AD (AzureAD = machine is not a part of the AD domain)
                // https://superuser.com/questions/295501/get-current-domain-in-scripting
            }
            return null;
        }

        /// <summary>
        /// Null on failure; the constructor then leaves the user domain and context unset.
        /// </summary>
        private WindowsIdentity GetUserIdentity()
        {
            WindowsIdentity CurrentUser = null;
            try
            {
                CurrentUser = WindowsIdentity.GetCurrent(); //from System.Security.Principal
            }
            catch
            {
            }
            return CurrentUser;
        }

        /// <summary>
        /// If RefreshCache throws, the constructed but unbound entry is still returned, so
        /// Refresh's null check passes and the later search fails inside GetApplicationOU's catch,
        /// yielding no OU.
        /// </summary>
        private DirectoryEntry GetADEntryObject(string myDomainName)
        {
            DirectoryEntry de = null;
            try
            {
                de = new DirectoryEntry("LDAP://" + myDomainName);
                de.RefreshCache();
            }
            catch
            {
            }
            return de;
        }

        /// <summary>
        /// This version creates a list of the applicable groups only.
        /// </summary>
        /// <returns></returns>
        public List<Principal> GetMachineGroupsPrincipals()
        {
            List<Principal> GrpList = new List<Principal>();
            try
            {
                foreach (Principal grp in CurrentMachinePrincipalIdentity.GetGroups())
                {
                    GrpList.Add(grp);
                }
            }
            catch
            {
            }
            return GrpList;
        }

        /// <summary>
        /// Use this method to find the AppGroups in the targeted AD OU
        /// </summary>
        /// <param name="myDirEntry"></param>
        /// <returns></returns>
        private DirectoryEntry GetApplicationOU(DirectoryEntry myDirEntry, string AppOu, int DebugLevel)
        {
            DirectoryEntry FoundOUDE = null;
            try
            {
                DirectorySearcher cfgSearch = new DirectorySearcher(myDirEntry);
                if (AppOu.ToUpper().StartsWith("OU="))
                {
                    cfgSearch.Filter = "(&(objectClass=organizationalUnit)(distinguishedName=" + EscapeLdapFilterValue(AppOu) + " ))";
                }
                if (!(AppOu.ToUpper().StartsWith("OU=")))
                {
                    cfgSearch.Filter = "(&(objectClass=organizationalUnit)(ou=" + EscapeLdapFilterValue(AppOu) + "))";
                }
                var results = cfgSearch.FindAll();
                if (results.Count == 1)
                {
                    FoundOUDE = results[0].GetDirectoryEntry();
                }
            }
            catch
            {
            }
            return FoundOUDE;
        }

        /// <summary>
        /// DirectorySearcher searches the whole subtree by default, so groups in child OUs below
        /// the application OU are returned too; null on failure.
        /// </summary>
        private SearchResultCollection GetAppObjects(DirectoryEntry MyOuEntry)
        {
            SearchResultCollection CollectedObjects = null;
            try
            {
                // https://stackoverflow.com/questions/4030568/c-sharp-querying-for-objects-in-the-global-catalog/4030800#4030800
                DirectorySearcher cfgSearch = new DirectorySearcher(MyOuEntry);
                cfgSearch.Filter = "(objectClass=group)";
                CollectedObjects = cfgSearch.FindAll();
            }
            catch
            {
            }
            return CollectedObjects;
        }

        /// <summary>
        /// This will walk all the groups the AD member has been given explicitly by-name
        /// This only works if the User has logged into the AD domain atleast once
        /// </summary>
        /// <param name="MyDomainDE"></param>
        /// <param name="CurrentUserIdentity"></param>
        /// <param name="AppPkgOuDe"></param>
        /// <param name="DebugLevel"></param>
        /// <returns></returns>
        private bool IsUserAMemberWalk(DirectoryEntry MyDomainDE, WindowsIdentity CurrentUserIdentity, DirectoryEntry AppPkgOuDe, int DebugLevel, int offSet)
        {
            bool retval = false;
            string appendSpace = "         ";
            for (int i = 0; i < offSet; i++) { appendSpace = appendSpace + " "; }
            if (DebugLevel > 5)
            {
                try
                {
                    object ADPackageGroupobj = AppPkgOuDe.InvokeGet("cn");
                }
                catch
                {
                }
            }
            try
            {
                byte[] ADGroupObject_objectsid_BYTE = (byte[])AppPkgOuDe.InvokeGet("objectsid");
                string ADGroupObject_objectsid_STR = AsGuidString(ADGroupObject_objectsid_BYTE);
                // A direct SID match returns at once without reading the member list.
                for (int i = 0; i < CurrentUserIdentity.Groups.Count; i++) //Also look inside each of the current user's AD Groups
                {
                    if (ADGroupObject_objectsid_STR.Equals(CurrentUserIdentity.Groups[i].ToString())) return (true);
                }
                var ADUsers = AppPkgOuDe.Properties["member"];
                int ADUsersCount = ADUsers.Count;
                string myDomainName = CurrentUserIdentity.Name.Substring(0, CurrentUserIdentity.Name.IndexOf('\\'));
                string CurrentUserUserName = CurrentUserIdentity.Name.Substring(CurrentUserIdentity.Name.IndexOf('\\') + 1);
                for (int i = 0; i < ADUsersCount; i++)
                {
                    // Matches only when the DN starts with "CN=USER1," and contains "DC=DOM,"
                    // after upper-casing, so the domain label has to be followed by another DN
                    // component.
                    string ADUsers_LineObjectString = (string)ADUsers[i];
                    // Find out if this line is called the same name as myself (NOTE - this is the fastest - now can do recursive parent testing)
                    if (ADUsers_LineObjectString.ToUpper().StartsWith("CN=" + CurrentUserUserName.ToUpper() + ",") && ADUsers_LineObjectString.ToUpper().Contains("DC=" + myDomainName.ToUpper() + ","))
                    {
                        retval = true;
                        break;
                    }
                    else
                    {
                        // Otherwise the member DN is looked up across the domain and only the
                        // first result is used.
                        DirectorySearcher ADUserObject_search = new DirectorySearcher(MyDomainDE);
                        ADUserObject_search.Filter = "(distinguishedName=" + EscapeLdapFilterValue(ADUsers_LineObjectString.ToString()) + ")";
                        SearchResultCollection ADUserObject_results = ADUserObject_search.FindAll();
                        if (ADUserObject_results.Count > 0)
                        {
                            DirectoryEntry TestADSubPackageGroup = ADUserObject_results[0].GetDirectoryEntry();
                            // Recursion only continues while offSet is below 16 and rises by 4
                            // each level, so calls at 0, 4, 8 and 12 may descend and a call at 16
                            // stops, giving at most four nested levels below the starting group.
                            if ((TestADSubPackageGroup.Properties["objectsid"].Count > 0) && (offSet < 16) && (IsUserAMemberWalk(MyDomainDE, CurrentUserIdentity, TestADSubPackageGroup, DebugLevel, (offSet + 4))) == true) //If the nested ADGroup is matching (then its the memberOf for the current user/machine)
                            {
                                retval = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return retval;
        }

        /// <summary>
        /// This will walk all the groups the AD member has been given explicitly by-name and also by SID
        /// This only works if the Machine has logged into the AD domain atleast once
        /// </summary>
        /// <param name="MyDomainDE"></param>
        /// <param name="CurrentMachineWindowsIdentity"></param>
        /// <param name="AppPkgOuDe"></param>
        /// <param name="DebugLevel"></param>
        /// <returns></returns>
        private bool IsMachineAMemberWalk(DirectoryEntry MyDomainDE, ComputerPrincipal CurrentMachineWindowsIdentity, PrincipalSearchResult<Principal> MachineGroups, DirectoryEntry AppPkgOuDe, int DebugLevel, int offSet)
        {
            bool retval = false;
            string appendSpace = "         ";
            for (int i = 0; i < offSet; i++) { appendSpace = appendSpace + " "; }
            if (DebugLevel > 5)
            {
                try
                {
                    object ADPackageGroupobj = AppPkgOuDe.InvokeGet("cn");
                }
                catch
                {
                }
            }
            try
            {
                byte[] ADGroupObject_objectsid_BYTE = (byte[])AppPkgOuDe.InvokeGet("objectsid");
                string ADGroupObject_objectsid_STR = AsGuidString(ADGroupObject_objectsid_BYTE);
                // A group whose SID equals the machine's own SID counts as a match.
                string ADUserObject_objectsid_STR = CurrentMachineWindowsIdentity.Sid.ToString();
                if (ADGroupObject_objectsid_STR.Equals(ADUserObject_objectsid_STR))
                {
                    return true;
                }
                // MachineGroups is enumerated again on every call, including each recursive one.
                foreach (Principal ADComputerObjectGroup in MachineGroups)
                {
                    string ADComputerObjectGroup_Sid_STR = ADComputerObjectGroup.Sid.ToString();
                    if (ADGroupObject_objectsid_STR.Equals(ADComputerObjectGroup_Sid_STR)) return (true);
                }
                var ADMembers = AppPkgOuDe.Properties["member"];
                int ADMembersCount = ADMembers.Count;
                for (int i = 0; i < ADMembersCount; i++)
                {
                    // The name test uses the CurrentMachineName and CurrentDomainName fields
                    // rather than the parameters, with the same "CN=...," prefix and "DC=...,"
                    // substring rule as the user walk.
                    string ADMembers_LineObjectString = (string)ADMembers[i];
                    // Find out if this line is called the same name as myself (NOTE - this is the fastest - now can do recursive parent testing)
                    if (ADMembers_LineObjectString.ToUpper().StartsWith("CN=" + CurrentMachineName.ToUpper() + ",") && ADMembers_LineObjectString.ToUpper().Contains("DC=" + CurrentDomainName.ToUpper() + ","))
                    {
                        retval = true;
                        break;
                    }
                    else
                    {
                        DirectorySearcher ADUserObject_search = new DirectorySearcher(MyDomainDE);
                        ADUserObject_search.Filter = "(distinguishedName=" + EscapeLdapFilterValue(ADMembers_LineObjectString.ToString()) + ")";
                        SearchResultCollection ADUserObject_results = ADUserObject_search.FindAll();
                        if (ADUserObject_results.Count > 0)
                        {
                            DirectoryEntry TestADSubPackageGroup = ADUserObject_results[0].GetDirectoryEntry();
                            // Same depth limit as the user walk: at most four nested levels below
                            // the starting group.
                            if ((TestADSubPackageGroup.Properties["objectsid"].Count > 0) && (offSet < 16) && (IsMachineAMemberWalk(MyDomainDE, CurrentMachineWindowsIdentity, MachineGroups, TestADSubPackageGroup, DebugLevel, (offSet + 4))) == true) //If the nested ADGroup is matching (then its the memberOf for the current user/machine)
                            {
                                retval = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return retval;
        }

        /// <summary>
        /// Replaces backslash, asterisk, both parentheses and NUL with a backslash and two hex
        /// digits, e.g. "a(b)" becomes "a\28b\29"; all other characters pass through unchanged and
        /// null comes back as null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return value;
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Builds a dash-separated string from a binary SID: byte 0, then the authority from bytes
        /// 1 to 6, then the number of 32-bit values given by byte 7. Any exception is caught and
        /// the text built so far is returned, so a null array gives just "S-".
        /// </summary>
        private string AsGuidString(byte[] ByteArray)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("S-");
            try
            {
                //S-1-#-##   #-#   #-#-#-#-#-#-#-#-#-#-#-#-# ...
                sb.Append(ByteArray[0].ToString());
                Int32 subAuthCount;
                // When byte 5 or 6 is nonzero, bytes 1 to 6 are written as "\XX" hex pairs instead
                // of a number.
                if (((ByteArray[6] != 0) || (ByteArray[5] != 0)))
                {
                    sb.Append("-");
                    for (int i = 1; i <= 6; i++)
                    {
                        sb.AppendFormat(@"\{0}", ByteArray[i].ToString("X2"));
                    }
                }
                else
                {
                    // Otherwise bytes 1 to 4 are combined low byte first, e.g. bytes 1..4 of
                    // 2,1,0,0 give 2 + 256 = 258.
                    long iVal = (ByteArray[1] + (ByteArray[2] << 8) + (ByteArray[3] << 16) + (ByteArray[4] << 24));
                    sb.Append("-");
                    sb.Append(iVal.ToString());
                }
                // The count comes from byte 7, e.g. a count of 2 reads values at offsets 8 and 12.
                subAuthCount = Convert.ToInt32(ByteArray[7]);
                Int32 subAuthPosition = 0;
                for (int i = 0; i < subAuthCount; i++)
                {
                    subAuthPosition = 8 + (i * 4);
                    // Read in the platform's byte order; an array shorter than the count implies
                    // throws, and the catch keeps only the values read so far.
                    uint subAuth = BitConverter.ToUInt32(ByteArray, subAuthPosition);
                    sb.Append("-");
                    sb.Append(subAuth.ToString());
                }
            }
            catch
            {
            }
            return sb.ToString();
        }
    }
}
