/*
 * Carries a HardwareTasksErrorReason with the exception so handlers can react to the kind of
 * failure; every constructor ends in the three-argument one.
 */
using System;

namespace MPUpdater.Core.Service.API
{
    public class HardwareTasksException : Exception
    {
        public HardwareTasksErrorReason Reason { get; private set; }

        public HardwareTasksException(HardwareTasksErrorReason reason) : this(reason, string.Empty, null) { }

        public HardwareTasksException(HardwareTasksErrorReason reason, string message) : this(reason, message, null) { }

        /// <summary>
        /// Reason is set only here, and the private setter keeps other classes from changing it
        /// after construction.
        /// </summary>
        public HardwareTasksException(HardwareTasksErrorReason reason, string message, Exception innerException) : base(message, innerException)
        {
            Reason = reason;
        }
    }
}
