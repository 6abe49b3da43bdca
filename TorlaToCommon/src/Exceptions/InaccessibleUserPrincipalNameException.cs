using System;
using System.Runtime.Serialization;

namespace TorlaToCommon.Exceptions
{
    /// <summary>
    /// Exception to be thrown when a user principal cannot be accessed in Active Directory.
    /// </summary>
    [Serializable]
    public class InaccessibleUserPrincipalNameException : ActiveDirectoryAdapterOperationException
    {
        /// <inheritdoc />
        public InaccessibleUserPrincipalNameException()
            : base("Cannot access user principal in AD.")
        {
        }

        /// <param name="userName">The user principal name that could not be accessed.</param>
        public InaccessibleUserPrincipalNameException(string userName)
            : base(FormattableString.Invariant($"Cannot access user principal for [{userName}] in AD."))
        {
        }

        /// <inheritdoc />
        public InaccessibleUserPrincipalNameException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <inheritdoc />
        protected InaccessibleUserPrincipalNameException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
