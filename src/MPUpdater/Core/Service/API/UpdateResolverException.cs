/*
 * Tags an exception with an UpdateResolverErrorReason, so callers can tell resolver failures apart
 * by reason while keeping message and inner-exception chaining.
 */
using System;

namespace MPUpdater.Core.Service.API
{
    public class UpdateResolverException : Exception
    {
        public UpdateResolverErrorReason Reason { get; private set; }

        public UpdateResolverException(UpdateResolverErrorReason reason) : this(reason, string.Empty, null) { }

        /// <summary>
        /// Passes null as the inner exception, so InnerException stays null for this overload.
        /// </summary>
        public UpdateResolverException(UpdateResolverErrorReason reason, string message) : this(reason, message, null) { }

        public UpdateResolverException(UpdateResolverErrorReason reason, string message, Exception innerException) : base(message, innerException)
        {
            Reason = reason;
        }
    }
}
