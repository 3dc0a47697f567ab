using System;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Thrown when a service that should be running is not.
    /// </summary>
    public class ServiceNotStartedException : Exception
    {
        public ServiceNotStartedException(string message) : base(message)
        {
        }
    }
}
