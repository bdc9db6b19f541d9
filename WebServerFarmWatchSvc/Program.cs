/*
 * Entry point that passes one WebServerFarmWatchSvc instance to ServiceBase.Run, which blocks
 * while the service control manager runs it.
 */
using System.ServiceProcess;
using System.Messaging;
using Microsoft.Web.Deployment;
using System.Security;
using System.Management;


namespace WebServerFarmWatchSvc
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
                new WebServerFarmWatchSvc()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
