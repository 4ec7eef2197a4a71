using System.ServiceProcess;

namespace DRANOTRA.Kernel.Calendar.CalService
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
				new CalendarService() 
			};
            // Blocks until the service control manager stops every service in the array; only one
            // service is hosted here.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
