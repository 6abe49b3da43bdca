using System;
using System.Runtime.Serialization;

namespace TorlaToCommon.Exceptions
{
    /// <summary>
    /// Exception to be thrown when a valid SamAccountName cannot be generated.
    /// </summary>
    [Serializable]
    public class SamAccountNameException : ActiveDirectoryAdapterOperationException
    {
        /// <inheritdoc />
        public SamAccountNameException()
            : base("Unable to find a valid SAM-Account-Name.")
        {
        }

        /// <inheritdoc />
        public SamAccountNameException(string userName)
            : base(FormattableString.Invariant($"Unable to find a valid SAM-Account-Name for user {userName}."))
        {
        }

        /// <inheritdoc />
        public SamAccountNameException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <inheritdoc />
        protected SamAccountNameException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
