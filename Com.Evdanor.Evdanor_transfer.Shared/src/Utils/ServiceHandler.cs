using System.IdentityModel.Selectors;
using System.ServiceProcess;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Provide several method for managing services
    /// </summary>
    public static class ServiceHandler
    {
        /// <summary>
        /// Check if a service is running
        /// </summary>
        /// <param name="svcName">Service name to check</param>
        /// <returns></returns>
        public static bool IsRunning(string svcName)
        {

            try
            {
                var svc = new ServiceController(svcName);
                return (svc.Status == ServiceControllerStatus.Running);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if a service is stopped
        /// </summary>
        /// <param name="svcName">Service name to check</param>
        /// <returns></returns>
        public static bool IsStopped(string svcName)
        {
            try
            {
                var svc = new ServiceController(svcName);
                return (svc.Status == ServiceControllerStatus.Stopped);
            }
            catch
            {
                //Service not installed or not accessible
                return false;
            }
        }

        /// <summary>
        /// Start a service
        /// </summary>
        /// <param name="svcName">Service to start</param>
        public static void Start(string svcName)
        {
            // Only a Stopped service is started. A running service, one in a pending state, or one
            // that cannot be found is silently skipped.
            if (!IsStopped(svcName))
                return;
            var svc = new ServiceController(svcName);
            svc.Start();
        }

        /// <summary>
        /// Stop a service
        /// </summary>
        /// <param name="svcName">Service to stop</param>
        public static void Stop(string svcName)
        {
            // Any state other than Running throws, including a missing service or one still
            // starting.
            if (!IsRunning(svcName))
                throw new ServiceNotStartedException("Service not started, can not stop it !");
            var svc = new ServiceController(svcName);
            svc.Stop();
        }

    }
}
