/*
 * Exception type for proxy errors, with the usual empty, message and message-plus-inner-cause
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    [Serializable]
    public class ProxyException : Exception
    {
        public ProxyException()
        {
        }

        public ProxyException(string message) : base(message)
        {
        }

        public ProxyException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor, letting the [Serializable] exception be rebuilt from
        /// SerializationInfo.
        /// </summary>
        protected ProxyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
