/*
 * Holds connection groups by name, each with its member versions. SortedConnectionGroupFamilies
 * keeps Families in name order as long as entries go in through Add.
 */
using System.Collections.Generic;

namespace AppV_SelfServe.Classes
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

        /// <summary>
        /// Compares version ids case-insensitively and returns the first match or null.
        /// </summary>
        public ConnectionGroupFamilyMember FindMemberByVersionId(string versionid)
        {
            foreach (ConnectionGroupFamilyMember cgfm in Members)
            {
                if (cgfm.GroupVersionId.ToUpper().Equals(versionid.ToUpper()))
                {
                    return cgfm;
                }
            }
            return null;
        }
    }

    public class SortedConnectionGroupFamilies
    {
        public List<ConnectionGroupFamily> Families = new List<ConnectionGroupFamily>();

        /// <summary>
        /// Inserts before the first family with a greater name, so equal names keep their arrival
        /// order. Adding "B" to A, B, C puts it between the existing B and C.
        /// </summary>
        public void Add(ConnectionGroupFamily addfamily)
        {
            int position = 0;
            foreach (ConnectionGroupFamily cgf in Families)
            {
                if (cgf.ConnectionGroupName.CompareTo(addfamily.ConnectionGroupName) > 0)
                {
                    Families.Insert(position, addfamily);
                    return;
                }
                position++;
            }
            Families.Add(addfamily);
        }

        /// <summary>
        /// Exact, case-sensitive name match; unlike FindMemberByVersionId, there is no case
        /// folding.
        /// </summary>
        public ConnectionGroupFamily FindFamilyByName(string Name)
        {
            foreach (ConnectionGroupFamily cgf in Families)
            {
                if (Name.Equals(cgf.ConnectionGroupName))
                {
                    return cgf;
                }
            }
            return null;
        }
    }
}
