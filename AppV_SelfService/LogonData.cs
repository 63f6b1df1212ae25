/*
 * Plain data holder pairing an integer session id with a ComputerPrincipal.
 */
namespace AppV_SelfService
{
    public class LogonData
    {
        public int SessionId;
        public System.DirectoryServices.AccountManagement.ComputerPrincipal CurrentMachineWindowsIdentity;
    }
}
