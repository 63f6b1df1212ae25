/*
 * Finds the machine's AD domain, binds to it, locates one application OU and collects every group
 * object under it, all inside the constructor. The private steps run as a chain:
 * GetCurrentDomainName, GetADEntryObject, GetApplicationOU, then GetAppObjects. Each step catches
 * and logs its own exception instead of throwing, so directory errors never make construction
 * fail, but MyAppObjects may stay null. CurrentDomainName is kept because GetMachineIdentity later
 * builds its domain context from it. GetMachineIdentity and GetMachineGroupsPrincipals are public
 * and are not called by the constructor.
 */
namespace AppV_SelfServe.AD
{
    using System;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.DirectoryServices.Protocols;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// The domain, this machine's identity and the package groups in the application OU (as 002's AdUtils finds them).
    /// </summary>
    public class ADUtils
    {
        /// <summary>
        /// Read by GetMachineIdentity, so the constructor must have set it before that method is
        /// called.
        /// </summary>
        public string CurrentDomainName = "";
        /// <summary>
        /// Stays null when no domain or no single matching OU is found, or when the group search
        /// fails.
        /// </summary>
        public SearchResultCollection MyAppObjects;
        public DirectoryEntry MyAdEntryObject;

        public ADUtils(string MyAppOUString, int DebugLevel)
        {
            CurrentDomainName = GetCurrentDomainName();
            if (CurrentDomainName.Length > 0)
            {
                MyAdEntryObject = GetADEntryObject(CurrentDomainName);
                DirectoryEntry FoundOUDE = GetApplicationOU(MyAdEntryObject, MyAppOUString);
                if (FoundOUDE != null)
                {
                    MyAppObjects = GetAppObjects(FoundOUDE);
                }
            }
        }

        private string GetCurrentDomainName()
        {
            string retVal = "";
            try
            {
                LdapConnection ldapConnection = new LdapConnection("");
                SearchRequest req = new SearchRequest();
                req.Scope = System.DirectoryServices.Protocols.SearchScope.Base;
                // A base-scope request returns a single entry, and the first entry's dnsHostName
                // attribute holds a DNS host name.
                SearchResponse response = (SearchResponse)ldapConnection.SendRequest(req);
                string dnsName = (string)response.Entries[0].Attributes["dnsHostName"][0];
                // The domain is everything after the first dot, so "dc1.corp.lan" gives
                // "corp.lan". With no dot, IndexOf returns -1 and the whole name is kept.
                retVal = dnsName.Substring(dnsName.IndexOf('.') + 1);
            }
            catch (Exception ex)
            {
                // not in a domain, or the machine has not logged into AD at least once
                MainWindow.DumpToEventlog(2, "No AD domain found: " + ex.Message);
            }
            return retVal;
        }

        public ComputerPrincipal GetMachineIdentity(string machineName)
        {
            try
            {
                // FindByIdentity also returns null when nothing matches, so callers get null both
                // when the machine is not found and when an error occurs.
                PrincipalContext DomainMachineCtx = new PrincipalContext(ContextType.Domain, CurrentDomainName);
                return ComputerPrincipal.FindByIdentity(DomainMachineCtx, machineName);
            }
            catch (Exception ex)
            {
                MainWindow.DumpToEventlog(2, "Machine identity not found in AD: " + ex.Message);
            }
            return null;
        }

        public List<Principal> GetMachineGroupsPrincipals(ComputerPrincipal CurrentMachinePrincipalIdentity)
        {
            List<Principal> GrpList = new List<Principal>();
            try
            {
                // If the principal is null or the enumeration fails partway, the exception is
                // logged and the groups already added are still returned.
                foreach (Principal grp in CurrentMachinePrincipalIdentity.GetGroups())
                {
                    GrpList.Add(grp);
                }
            }
            catch (Exception ex)
            {
                MainWindow.DumpToEventlog(2, "Machine groups not found in AD: " + ex.Message);
            }
            return GrpList;
        }

        private DirectoryEntry GetADEntryObject(string myDomainName)
        {
            DirectoryEntry de = null;
            try
            {
                // RefreshCache forces the bind right away. The entry is created before the bind,
                // so it is returned non-null even when the bind throws, and the later OU search
                // then fails and logs its own error.
                de = new DirectoryEntry("LDAP://" + myDomainName);
                de.RefreshCache();
            }
            catch (Exception ex)
            {
                MainWindow.DumpToEventlog(1, "AD entry " + myDomainName + " not read: " + ex.Message);
            }
            return de;
        }

        private DirectoryEntry GetApplicationOU(DirectoryEntry myDirEntry, string AppOu)
        {
            DirectoryEntry FoundOUDE = null;
            try
            {
                DirectorySearcher cfgSearch = new DirectorySearcher(myDirEntry);
                // A value that begins with "OU=" in any case is taken as a full distinguished
                // name, such as "OU=Apps,DC=corp,DC=lan". Anything else, such as "Apps", is
                // matched against the OU's own name.
                if (AppOu.ToUpper().StartsWith("OU="))
                {
                    cfgSearch.Filter = "(&(objectClass=organizationalUnit)(distinguishedName=" + EscapeLdapFilterValue(AppOu) + "))";
                }
                else
                {
                    cfgSearch.Filter = "(&(objectClass=organizationalUnit)(ou=" + EscapeLdapFilterValue(AppOu) + "))";
                }
                SearchResultCollection results = cfgSearch.FindAll();
                // Zero matches and several matches both give null, so a bare OU name that exists
                // in more than one place does not resolve. A distinguished name matches at most
                // one OU.
                if (results.Count == 1)
                {
                    FoundOUDE = results[0].GetDirectoryEntry();
                }
            }
            catch (Exception ex)
            {
                MainWindow.DumpToEventlog(1, "Application OU " + AppOu + " not found: " + ex.Message);
            }
            return FoundOUDE;
        }

        private SearchResultCollection GetAppObjects(DirectoryEntry MyOuEntry)
        {
            SearchResultCollection CollectedObjects = null;
            try
            {
                DirectorySearcher cfgSearch = new DirectorySearcher(MyOuEntry);
                // DirectorySearcher's default scope is Subtree, so groups in OUs nested below the
                // application OU are collected too.
                cfgSearch.Filter = "(objectClass=group)";
                CollectedObjects = cfgSearch.FindAll();
            }
            catch (Exception ex)
            {
                MainWindow.DumpToEventlog(1, "Package groups not read: " + ex.Message);
            }
            return CollectedObjects;
        }

        /// <summary>
        /// Writes each special filter character as a backslash plus two hex digits, so "Apps (x)*"
        /// becomes "Apps \28x\29\2a" and cannot change the filter's structure. All other characters
        /// pass through unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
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

        // the text form (S-1-5-21-...) of a binary SID
        public string AsGuidString(byte[] ByteArray)
        {
            // Offset 0 means the SID is read from the array's first byte. The result has the same
            // S-1-... form as a WindowsIdentity group SID's ToString, which lets
            // List_AD_Ou_AppItems compare the two as strings.
            return new System.Security.Principal.SecurityIdentifier(ByteArray, 0).ToString();
        }
    }
}
