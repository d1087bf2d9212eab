using System.ServiceProcess;

namespace Telranor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Creating the service runs all ConverterManager setup before the service control
            // manager is contacted.
            ServiceBase[] ServicesToRun = new ServiceBase[]
			{ 
                new PhilipsEcgConverterService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
