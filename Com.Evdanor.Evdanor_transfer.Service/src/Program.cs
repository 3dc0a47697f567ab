/*
 * Process entry point: hands one transfer service instance to ServiceBase.Run, which lets the
 * Service Control Manager drive its start and stop.
 */
using System.ServiceProcess;

namespace Com.Evdanor.Evdanor_transfer.Service
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new EvdanorTransfer()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
