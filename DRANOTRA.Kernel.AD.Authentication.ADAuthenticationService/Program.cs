/*
 * Entry point that hands one ADAuthService instance to the service manager. ServiceBase.Run blocks
 * until the service stops.
 */
using System.ServiceProcess;

namespace DRANOTRA.Kernel.AD.Authentication.ADAuthenticationService
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ADAuthService()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
