using System.ServiceProcess;

namespace DRANOTRA.Kernel.AD.Photos.PhotoService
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
				new PhotoToSQLService()
			};
            // Blocks until the service control manager stops the service; only PhotoToSQLService
            // is hosted.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
