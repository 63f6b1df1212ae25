/*
 * Loads the Azure AD application groups for the tenant, client id and secret given as the three
 * arguments, then prints how many were found and, for each, its AadGroup, AadGroupId and
 * comma-joined AadUPNs.
 */
using System;
using AadIfLibrary;

// Usage: mono AadExample.exe TENANT CLIENT_ID CLIENT_SECRET
class Program
{
    static void Main(string[] args)
    {
        AadSecurityGroups groups = new AadSecurityGroups(args[0], args[1], args[2], 3);
        Console.WriteLine(groups.aadSecurityGroups.Count + " Azure AD application groups found.");
        foreach (AadSecurityGroup group in groups.aadSecurityGroups)
        {
            Console.WriteLine(group.AadGroup + " (" + group.AadGroupId + "): " + string.Join(", ", group.AadUPNs));
        }
    }
}
