/*
 * This entry point hands one MainService instance to the service control manager through
 * ServiceBase.Run.
 */
using System.ServiceProcess;

namespace TrustLoginADConnector
{
    internal static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun =
            {
                new MainService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
