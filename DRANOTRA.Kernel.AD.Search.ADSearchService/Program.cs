using System.ServiceProcess;

namespace DRANOTRA.Kernel.AD.Search.ADSearchService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] {new ADSearchService()};
            // Blocks until the service control manager stops every service in the array.
            ServiceBase.Run(servicesToRun);
        }
    }
}
