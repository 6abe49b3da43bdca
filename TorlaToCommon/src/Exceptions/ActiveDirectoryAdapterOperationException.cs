/*
 * Common base of the adapter's exceptions; the not-found, inaccessible, SAM-name and
 * already-exists errors derive from it, so callers can catch it alone.
 */
using System;
using System.Runtime.Serialization;

namespace TorlaToCommon.Exceptions
{
    /// <summary>
    /// Exception throw whenever someth goes wrong with the <see cref="ActiveDirectoryAdapter"/>.
    /// </summary>
    [Serializable]
    public class ActiveDirectoryAdapterOperationException : Exception
    {
        public ActiveDirectoryAdapterOperationException()
        {
        }

        public ActiveDirectoryAdapterOperationException(string message)
            : base(message)
        {
        }

        public ActiveDirectoryAdapterOperationException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <summary>
        /// Serialization constructor, passing stored state to Exception for the Serializable type.
        /// </summary>
        protected ActiveDirectoryAdapterOperationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
