/*
 * Entry point that hands one service instance to the Windows service control manager.
 */
using RalnotoService;
using System.ServiceProcess;

namespace RalnotoService
{
    static class Program
    {
        static void Main()
        {
            // ServiceBase.Run blocks until the service stops, so Main ends only after the service
            // has stopped.
            ServiceBase.Run(new ServiceBase[] { new RalnotoService() });
        }
    }
}
