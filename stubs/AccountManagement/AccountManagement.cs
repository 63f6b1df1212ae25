// Stand-in for System.DirectoryServices.AccountManagement (Mono has none), used only when not building on Windows.
// It stands in for a domain controller that cannot be reached here: a Domain PrincipalContext fails
// as it does on a machine outside any domain, so nothing is ever found through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            if (contextType == ContextType.Domain)
            {
                // Every Domain context throws here; the real one throws only when no domain
                // controller answers.
                throw new PrincipalServerDownException("The server could not be contacted.");
            }
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public abstract class Principal
    {
        public PrincipalContext Context { get; protected set; }
        public SecurityIdentifier Sid { get; protected set; }
        public string Name { get; protected set; }

        public bool IsMemberOf(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            // Always false here and GetGroups is empty; the real ones query the directory.
            return false;
        }

        public PrincipalSearchResult<Principal> GetGroups()
        {
            return new PrincipalSearchResult<Principal>();
        }
    }

    public class GroupPrincipal : Principal
    {
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            // Every FindByIdentity here gives null; the real ones do so only when nothing matches.
            return null;
        }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return null;
        }
    }

    public class ComputerPrincipal : Principal
    {
        public static ComputerPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return null;
        }
    }
}
