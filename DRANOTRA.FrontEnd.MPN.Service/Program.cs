using System.ServiceProcess;

namespace DRANOTRA.FrontEnd.MPN.Service
{
    static class Program
    {
        /// <summary>
        /// Runs the MPN service host; the service manager (here mono-service) starts this process.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new MPNHostService() });
        }
    }
}
