using System;
using System.DirectoryServices;
using System.Runtime.Serialization;

namespace TorlaToCommon.Exceptions
{
    /// <summary>
    /// Exception to be thrown whenever the CargoWise user already exists in AD.
    /// </summary>
    [Serializable]
    public class UserAlreadyExistsException : ActiveDirectoryAdapterOperationException
    {
        /// <inheritdoc />
        public UserAlreadyExistsException()
            : this("User already exists in the domain.")
        {
        }

        /// <inheritdoc />
        public UserAlreadyExistsException(string message)
            : base(message)
        {
        }

        /// <param name="userName">The user name of the CargoWise user.</param>
        /// <param name="domain">The domain in which the CargoWise user is located.</param>
        /// <param name="exception">The culprit exception.</param>
        internal UserAlreadyExistsException(string userName, string domain, DirectoryServicesCOMException exception)
            : this(FormattableString.Invariant($"User {userName} already exists in {domain} domain"), exception)
        {
        }

        /// <inheritdoc />
        public UserAlreadyExistsException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <inheritdoc />
        protected UserAlreadyExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
