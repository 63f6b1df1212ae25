/*
 * Groups connection groups into families, each with a name, an id and a list of members, and keeps
 * the families in a list ordered by name as they are added. Every lookup is a linear scan that
 * returns the first match or null. Id lookups ignore case by upper-casing both sides, while the
 * name lookup is exact, and any exception during a search also yields null.
 */
using System;
using System.Collections.Generic;

namespace AppV_SelfService
{
    public class ConnectionGroupFamily
    {
        public string ConnectionGroupName;
        public string ConnectionGroupId;
        public List<ConnectionGroupFamilyMember> Members = new List<ConnectionGroupFamilyMember>();

        public ConnectionGroupFamily(string Connectiongroupname, string Connectiongroupid)
        {
            ConnectionGroupName = Connectiongroupname;
            ConnectionGroupId = Connectiongroupid;
        }

        public ConnectionGroupFamilyMember FindMemberByVersionId(string versionid)
        {
            try
            {
                foreach (ConnectionGroupFamilyMember cgfm in this.Members)
                {
                    // Both sides are upper-cased for a case-insensitive match; a null id on either
                    // side throws, is swallowed below, and the method returns null.
                    if (cgfm.GroupVersionId.ToUpper().Equals(versionid.ToUpper()))
                    {
                        return cgfm;
                    }
                }
            }
            catch
            {
                // ignore any exception
            }
            return null;
        }
    }

    public class SortedConnectionGroupFamilies
    {
        public List<ConnectionGroupFamily> Families = new List<ConnectionGroupFamily>();

        public void Clear()
        {
            this.Families.Clear();
        }

        public void Add(ConnectionGroupFamily addfamily)
        {
            int position = 0;
            foreach (ConnectionGroupFamily cgf in this.Families)
            {
                // Inserts before the first family whose name sorts after the new one, using
                // culture-sensitive CompareTo; equal names go after existing ones, so adding B to
                // [A, B, C] gives [A, B, B, C].
                if (cgf.ConnectionGroupName.CompareTo(addfamily.ConnectionGroupName) > 0)
                {
                    this.Families.Insert(position, addfamily);
                    // Returning right away matters, because continuing the foreach after Insert
                    // would throw on the modified list.
                    return;
                }
                position++;
            }
            // Reached when the list is empty or no name sorts after the new one.
            this.Families.Add(addfamily);
        }

        public ConnectionGroupFamily FindFamilyById(string GroupId)
        {
            try
            {
                foreach (ConnectionGroupFamily cgf in this.Families)
                {
                    if(GroupId.ToUpper().Equals(cgf.ConnectionGroupId.ToUpper()))
                    {
                        return cgf;
                    }
                }
            }
            catch
            {
                // ignore any exception
            }

            return null;
        }

        public ConnectionGroupFamily FindFamilyByName(string Name)
        {
            try
            {
                foreach (ConnectionGroupFamily cgf in this.Families)
                {
                    // Exact, case-sensitive match, unlike the id lookups.
                    if (Name.Equals(cgf.ConnectionGroupName))
                    {
                        return cgf;
                    }
                }
            }
            catch
            {
                // ignore any exception
            }

            return null;
        }
    }
}
