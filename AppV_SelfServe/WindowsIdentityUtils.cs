using System.Security.Principal;

namespace AppV_SelfServe
{
    /// <summary>
    /// The identity of the user running the window.
    /// </summary>
    public class WindowsIdentityUtils
    {
        public WindowsIdentity UserIdentity = WindowsIdentity.GetCurrent();
    }
}
