using System.ServiceProcess;

using DRANOTRA.Kernel.LiveData.LiveDataService;

namespace DRANOTRA.Kernel.LiveData.LiveDataService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new LiveDataService() 
			};
            // Blocks until the service control manager stops every service in the array.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
