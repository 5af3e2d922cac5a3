/*
 * Wraps an error in an exception that also carries a ConfigurationErrorReason, so catch sites can
 * branch on the reason rather than on the message text.
 */
using System;

namespace MPUpdater.Core.Service.API
{
    public class ConfigurationException : Exception
    {
        public ConfigurationErrorReason Reason { get; private set; }

        /// <summary>
        /// Forwards an empty message and a null inner exception, so Message is an empty string
        /// rather than the default text.
        /// </summary>
        public ConfigurationException(ConfigurationErrorReason reason) : this(reason, string.Empty, null) { }

        public ConfigurationException(ConfigurationErrorReason reason, string message) : this(reason, message, null) { }

        public ConfigurationException(ConfigurationErrorReason reason, string message, Exception innerException) : base(message, innerException)
        {
            Reason = reason;
        }
    }
}
