/*
 * Sorts every group that ADUtils collected into itemsAssigned or itemsNotAssigned, all within the
 * constructor, by testing whether the signed-in user or this machine belongs to it. The user is
 * tested by direct membership first, then through each group SID in the user's Windows token. The
 * machine is tested by direct membership first, then through the groups in
 * MainWindow.MachinesGroupsPrincipalList, which must be filled before this runs. Any exception
 * while testing a group is logged, and that group goes into neither list.
 */
using AadIfLibrary;
using AppV_SelfServe.AD;
using AppV_SelfServe.Classes;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace AppV_SelfServe.Lists
{
    public class List_AD_Ou_AppItems
    {
        public System.Collections.Generic.List<AD_Ou_AppItem> itemsAssigned = new System.Collections.Generic.List<AD_Ou_AppItem>();
        public System.Collections.Generic.List<AD_Ou_AppItem> itemsNotAssigned = new System.Collections.Generic.List<AD_Ou_AppItem>();

        public List_AD_Ou_AppItems(ADUtils adu, AadSecurityGroups aadSecurityGroups, System.DirectoryServices.AccountManagement.ComputerPrincipal CurrentMachineWindowsIdentity, System.Security.Principal.WindowsIdentity CurrentUserWindowsIdentity, int DebugLevel)
        {
            this.itemsAssigned.Clear();
            this.itemsNotAssigned.Clear();
            // Without collected AD groups, the whole AD pass is skipped.
            if (adu != null && adu.MyAppObjects != null && adu.MyAppObjects.Count > 0)
            {
                MainWindow.DumpToEventlog(7, "BACKGROUNDAD: APPITEMS(AD) start");

                string userDomain = CurrentUserWindowsIdentity.Name.Substring(0, CurrentUserWindowsIdentity.Name.IndexOf(@"\"));
                PrincipalContext pc = new PrincipalContext(ContextType.Domain, userDomain);
                MainWindow.DumpToEventlog(7, "BACKGROUNDAD: APPITEMS PrincipalContext");

                // FindByIdentity returns null when the name is not found in that domain, and the
                // user checks below are then skipped.
                UserPrincipal up = UserPrincipal.FindByIdentity(pc, CurrentUserWindowsIdentity.Name);
                MainWindow.DumpToEventlog(7, "BACKGROUNDAD: APPITEMS UserPrincipal");

                for (int i = 0; i < adu.MyAppObjects.Count; i++)
                {
                    try
                    {
                        MainWindow.DumpToEventlog(7, "Check1");
                        DirectoryEntry de = adu.MyAppObjects[i].GetDirectoryEntry();
                        MainWindow.DumpToEventlog(7, "Check2");
                        // cn serves as the group's name for the name-based IsMemberOf calls and
                        // for the AD_Ou_AppItem. objectsid is the group's binary SID, turned into
                        // S-1-... text so it can be compared with token SIDs.
                        Object obVal = de.InvokeGet("cn");
                        MainWindow.DumpToEventlog(8, "Checking AD Group " + obVal.ToString());


                        byte[] objectSid = (byte[])de.InvokeGet("objectsid");
                        string str_objectSid = adu.AsGuidString(objectSid);

                        bool InUser = false;
                        bool InMachine = false;

                        if (up != null) // do not look for users if this is being run as a local system account
                        {
                            if (up.IsMemberOf(pc, IdentityType.Name, obVal.ToString()))
                            {
                                MainWindow.DumpToEventlog(8, "Direct Match on User");
                                InUser = true;
                            }
                            else
                            {
                                // Token groups are tried one at a time. A group counts if its SID
                                // is the OU group's own SID, or if that token group is itself a
                                // member of the OU group. The first hit ends the loop.
                                for (int k = 0; k < CurrentUserWindowsIdentity.Groups.Count; k++)
                                {
                                    // Lookup failures for one token SID are swallowed so the
                                    // remaining SIDs are still tried.
                                    try
                                    {
                                        GroupPrincipal grpprincipal = GroupPrincipal.FindByIdentity(pc, IdentityType.Sid, CurrentUserWindowsIdentity.Groups[k].ToString());
                                        if (grpprincipal != null)
                                        {
                                            if (str_objectSid.Equals(CurrentUserWindowsIdentity.Groups[k].ToString()) || grpprincipal.IsMemberOf(pc, IdentityType.Name, obVal.ToString()))
                                            {
                                                MainWindow.DumpToEventlog(8, "InDirect match on User");
                                                InUser = true;
                                                break;
                                            }
                                            MainWindow.DumpToEventlog(58, "Not InDirect match on User: " + str_objectSid + " vs " + CurrentUserWindowsIdentity.Groups[k].ToString() + " = " + grpprincipal.Name);
                                        }
                                        else
                                        {
                                            MainWindow.DumpToEventlog(58, "Not InDirect match on User: " + str_objectSid + " vs " + CurrentUserWindowsIdentity.Groups[k].ToString());
                                        }
                                    }
                                    catch { };
                                }
                            }
                        }

                        // The machine is looked up in the user's domain context. If
                        // CurrentMachineWindowsIdentity is null, this throws, and the group ends
                        // up in neither list.
                        if (CurrentMachineWindowsIdentity.IsMemberOf(pc, IdentityType.Name, obVal.ToString()))
                        {
                            MainWindow.DumpToEventlog(8, "Direct match on machine");
                            InMachine = true;
                        }
                        else
                        {
                            // With an empty MachinesGroupsPrincipalList, only direct machine
                            // membership counts.
                            foreach (System.DirectoryServices.AccountManagement.Principal grp in MainWindow.MachinesGroupsPrincipalList)
                            {
                                if (grp.IsMemberOf(pc, IdentityType.Name, obVal.ToString()))
                                {
                                    MainWindow.DumpToEventlog(8, "InDirect match on machine");
                                    InMachine = true;
                                    break;
                                }
                                MainWindow.DumpToEventlog(58, "Not InDirect match on machine: " + str_objectSid + " vs " + grp.Name);
                            }
                        }

                        // A group goes to itemsAssigned if either the user or the machine matched,
                        // and the two flags record which one did.
                        if (InUser || InMachine)
                        {
                            this.itemsAssigned.Add(new AD_Ou_AppItem(obVal.ToString(), InUser, InMachine));
                        }
                        else
                        {
                            this.itemsNotAssigned.Add(new AD_Ou_AppItem(obVal.ToString(), InUser, InMachine));
                        }
                    }
                    catch (System.Exception exc)
                    {
                        MainWindow.DumpToEventlog(1, "AD error: " + exc.Message);
                    }
                }
                MainWindow.DumpToEventlog(7, "BACKGROUNDAD: APPITEMS(AD) end");
            }
            if (aadSecurityGroups != null && aadSecurityGroups.aadSecurityGroups != null && aadSecurityGroups.aadSecurityGroups.Count > 0)
            {
                MainWindow.DumpToEventlog(7, "BACKGROUNDAD: APPITEMS(AAD) start");
                for (int i = 0; i < aadSecurityGroups.aadSecurityGroups.Count; i++)
                {
                    try
                    {
                        MainWindow.DumpToEventlog(8, "Checking AAD Group " + aadSecurityGroups.aadSecurityGroups[i].AadGroup);

                    }
                    catch (System.Exception exc)
                    {
                        MainWindow.DumpToEventlog(1, "AAD error: " + exc.Message);
                    }
                }
                MainWindow.DumpToEventlog(7, "BACKGROUNDAD: APPITEMS(AAD) end");
            }
        }
    }
}
