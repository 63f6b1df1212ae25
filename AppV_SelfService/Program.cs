/*
 * Starts the process as a Windows service hosting AppVSelfService.
 */
using System.ServiceProcess;

namespace AppV_SelfService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new AppVSelfService());
        }
    }
}
