/*
 * Holds one group's name, id, UPN list and two match flags, all set once in the constructor; the
 * list keeps the caller's own instance, so later changes to it remain visible.
 */
using System.Collections.Generic;

namespace AadIfLibrary
{
    public class AadSecurityGroup
    {
        public string AadGroup { get; }
        public string AadGroupId { get; }
        public bool MatchesUser { get; }
        public bool MatchesMachine { get; }
        public List<string> AadUPNs { get; }

        public AadSecurityGroup(string Aad_Group, string Aad_GroupId, List<string> Aad_UPNs, bool matchuser, bool matchmachine)
        {
            AadGroup = Aad_Group;
            AadGroupId = Aad_GroupId;
            MatchesUser = matchuser;
            MatchesMachine = matchmachine;
            AadUPNs = Aad_UPNs;
        }

    }
}
