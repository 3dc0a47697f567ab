using Com.Evdanor.Evdanor_transfer.Utils;

namespace Com.Evdanor.Evdanor_transfer.Logging
{
    /// <summary>
    /// One logger for the whole process; any code may swap Log for another ILogger.
    /// </summary>
    public class LoggerManager
    {
        /// <summary>
        /// The reference to the instanciation of Nlogger, not currently dynamic.
        /// </summary>
        public static ILogger Log = new Nlogger();
    }
}
