/*
 * Records one AD group by name, with whether the current user and whether this machine were found
 * to be members.
 */
namespace AppV_SelfServe.Lists
{
    public class AD_Ou_AppItem
    {
        public string Name;
        public bool IsUserAuthorized;
        public bool IsMachineAuthorized;

        public AD_Ou_AppItem(string theName, bool theUserAuthorization, bool theMachineAuthorization)
        {
            Name = theName;
            IsUserAuthorized = theUserAuthorization;
            IsMachineAuthorized = theMachineAuthorization;
        }
    }
}
