/*
 * Builds AdSecurityGroups from the first argument, then prints the current domain name, each
 * assigned group with its MatchesUser and MatchesMachine flags, and the count of groups not
 * assigned.
 */
using System;
using AdIfLibrary;

// Usage: mono AdExample.exe "OU=Apps,DC=contoso,DC=com"
class Program
{
    static void Main(string[] args)
    {
        AdSecurityGroups groups = new AdSecurityGroups(args[0], 3);
        Console.WriteLine("Domain: '" + groups.M_adu.CurrentDomainName + "'");
        foreach (AdSecurityGroup group in groups.adSecurityGroups_assigned)
        {
            Console.WriteLine("assigned: " + group.AdGroup + " user=" + group.MatchesUser + " machine=" + group.MatchesMachine);
        }
        Console.WriteLine(groups.adSecurityGroups_notAssigned.Count + " application groups not assigned to this user or machine.");
    }
}
