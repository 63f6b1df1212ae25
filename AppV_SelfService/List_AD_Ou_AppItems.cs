/*
 * Sorts the App-V package groups found in Active Directory into those the current user or machine
 * belongs to and those it does not. The constructor does all the work. It takes the user's domain
 * from the Windows identity, then reads each directory object's cn and objectSid. Membership is
 * tested by group name first, then by comparing SIDs against the user's token groups or the
 * machine group list held on AppVSelfService. Results land in two public lists that callers read
 * after construction, and an object that throws is logged and skipped.
 */
namespace AppV_SelfService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.DirectoryServices.AccountManagement;
    using System.Timers;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Result record for one AD package group: its cn plus whether the user, the machine or both
    /// matched; items in itemsNotAssigned have both flags false.
    /// </summary>
    public class AD_Ou_AppItem
    {
        public string Name;
        public bool IsUserAuthorized;
        public bool IsMachineAuthorized;
        public AD_Ou_AppItem(string theName, bool theUserAuthorization, bool theMachineAuthorization)
        {
            this.Name = theName;
            this.IsUserAuthorized = theUserAuthorization;
            this.IsMachineAuthorized = theMachineAuthorization;
        }
    }


    public class List_AD_Ou_AppItems
    {
        /// <summary>
        /// Filled only by the constructor: an object with at least one flag true goes here, and
        /// every other object read without error goes to itemsNotAssigned, so the two lists never
        /// share an object.
        /// </summary>
        public List<AD_Ou_AppItem> itemsAssigned = new List<AD_Ou_AppItem>();
        public List<AD_Ou_AppItem> itemsNotAssigned = new List<AD_Ou_AppItem>();

        public List_AD_Ou_AppItems(int SessionId, ADUtils adu, ComputerPrincipal CurrentMachineWindowsIdentity, System.Security.Principal.WindowsIdentity CurrentUserWindowsIdentity, int DebugLevel)
        {
            // clear old data
            this.itemsAssigned.Clear();
            this.itemsNotAssigned.Clear();

            // With a null ADUtils or an empty MyAppObjects nothing is queried and both lists stay
            // empty.
            if (adu != null)
            {
                if ((adu.MyAppObjects != null) && (adu.MyAppObjects.Count > 0))
                {
                    // determine "domain name" of user
                    string QQID = null;
                    PrincipalContext context = null;
                    UserPrincipal user = null;
                    if (CurrentUserWindowsIdentity != null)
                    {
                        QQID = CurrentUserWindowsIdentity.Name.Substring(0, CurrentUserWindowsIdentity.Name.IndexOf('\\'));
                        context = new PrincipalContext(ContextType.Domain, QQID);
                        user = UserPrincipal.FindByIdentity(context, CurrentUserWindowsIdentity.Name);
                    }

                    // The summary counts are logged at level 5, per-object tracing below at level
                    // 8 and failures at level 1.
                    AppVSelfService.DumpToEventLog(5, AppVSelfService.PrintSessionId(SessionId) + " " + adu.MyAppObjects.Count.ToString() + " Package Groups found in AD to process.");
                    if (CurrentUserWindowsIdentity != null)
                    {
                        AppVSelfService.DumpToEventLog(5, AppVSelfService.PrintSessionId(SessionId) + " User is member of " + CurrentUserWindowsIdentity.Groups.Count.ToString() + " Groups.");
                    }
                    AppVSelfService.DumpToEventLog(5, AppVSelfService.PrintSessionId(SessionId) + " Machine is member of " + AppVSelfService.MachinesGroupsPrincipalList.Count().ToString() + " Groups.");

                    // Walk the pkg groups
                    // check if the identity is a member of a package object (e.g. AD Group)
                    for (int appcount = 0; appcount < adu.MyAppObjects.Count; appcount++)
                    {
                        // Both flags restart false for every object, so a match on one group never
                        // carries into the next.
                        bool IsUserAuthorized = false;
                        bool IsMachineAuthorized = false;

                        try
                        {
                            AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " object " + appcount.ToString() + " (" + adu.MyAppObjects[appcount].Path + ") is to be checked.");

                            // Get details about this object and dump to App Log
                            System.DirectoryServices.DirectoryEntry de = adu.MyAppObjects[appcount].GetDirectoryEntry();

                            // cn is the group name used for the name-based tests and stored as the
                            // item Name; objectSid is read as raw bytes and turned into a string
                            // by adu.AsGuidString for the SID comparisons below.
                            object obGpoFriendlyName = de.InvokeGet("cn");
                            byte[] SidBytes = (byte[])de.InvokeGet("objectsid");
                            string objectSidString = adu.AsGuidString(SidBytes);

                            /* Get user and machine authorization seperately */
                            if (user != null)
                            {
                                // Reached only when a user identity was given and FindByIdentity
                                // found a principal; otherwise IsUserAuthorized stays false.
                                AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " check against user");

                                // request a user authorization
                                if (user.IsMemberOf(context, IdentityType.Name, obGpoFriendlyName.ToString()))
                                {
                                    AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " Direct Match on User ");
                                    IsUserAuthorized = true;
                                }
                                else
                                {
                                    // It's possible they're group was called samething as their username... so compare the Sid to indicated "In-Direct" Group membership
                                    for (int x = 0; x < CurrentUserWindowsIdentity.Groups.Count; x++)
                                    {
                                        // Fallback when the name test fails: the token's group
                                        // SIDs, which include nested memberships, are compared as
                                        // strings with the object's SID string, and the first hit
                                        // ends the scan.
                                        if (objectSidString.Equals(CurrentUserWindowsIdentity.Groups[x].ToString()))
                                        {
                                            AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " InDirect match on User");
                                            IsUserAuthorized = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            // request a machine authorization
                            AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " check against machine");
                            // The machine is checked in the domain named by adu.CurrentDomainName;
                            // this assignment replaces the user's context, so from the second
                            // object on the user name test also runs against this context.
                            context = new PrincipalContext(ContextType.Domain, adu.CurrentDomainName);

                            if (CurrentMachineWindowsIdentity != null)
                            {
                                // Same two-step order as for the user: a name match first, then a
                                // SID match against the shared
                                // AppVSelfService.MachinesGroupsPrincipalList.
                                if (CurrentMachineWindowsIdentity.IsMemberOf(context, IdentityType.Name, obGpoFriendlyName.ToString()))
                                {
                                    AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " Direct match on machine");
                                    IsMachineAuthorized = true;
                                }
                                else
                                {
                                    foreach (System.DirectoryServices.AccountManagement.Principal thisGroup in AppVSelfService.MachinesGroupsPrincipalList)
                                    {
                                        string tempGid = thisGroup.Sid.ToString();
                                        if (objectSidString.Equals(tempGid))
                                        {
                                            AppVSelfService.DumpToEventLog(8, AppVSelfService.PrintSessionId(SessionId) + " InDirect match on machine");
                                            IsMachineAuthorized = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            // Either match is enough to assign the package group; both flags are
                            // kept so a caller can tell whether the user, the machine or both
                            // qualified.
                            if ((IsUserAuthorized) || (IsMachineAuthorized))
                            {
                                // process AssignedAppPackages
                                this.itemsAssigned.Add(new AD_Ou_AppItem(obGpoFriendlyName.ToString(), IsUserAuthorized, IsMachineAuthorized));
                            }
                            else
                            {
                                // process NotAssignedAppPackages
                                this.itemsNotAssigned.Add(new AD_Ou_AppItem(obGpoFriendlyName.ToString(), IsUserAuthorized, IsMachineAuthorized));
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one object, such as a null cn, is logged at level 1 and
                            // that object lands in neither list; the loop then goes on with the
                            // next object.
                            AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " AD error: " + ex.Message);
                        }

                    }
                }
            }
        }
    }
}
