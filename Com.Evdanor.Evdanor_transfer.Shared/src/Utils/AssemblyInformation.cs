using System;
using System.Reflection;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Information on the running program.
    /// </summary>
    public static class AssemblyInformation
    {
        /// <summary>
        /// Version of the program, the one of this assembly, whatever process hosts it.
        /// </summary>
        public static Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }
}
