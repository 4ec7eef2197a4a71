using System.ServiceProcess;

namespace DRANOTRA.Kernel.Chat.LPChatService
{
    /// <summary>
    /// Process entry point that registers the single chat service with the service control manager.
    /// </summary>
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
				new ChatService() 
			};
            // Blocks until every listed service has stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
