using System;
using System.Runtime.Serialization;

namespace TorlaToCommon.Exceptions
{
    /// <summary>
    /// Exception to be thrown when a CargoWise user principal is not found in Active Directory.
    /// </summary>
    [Serializable]
    public class UserPrincipalNotFoundException : ActiveDirectoryAdapterOperationException
    {
        /// <inheritdoc />
        public UserPrincipalNotFoundException()
            : this("Cannot find user in domain.")
        {
        }

        /// <inheritdoc />
        public UserPrincipalNotFoundException(string message)
            : base(message)
        {
        }

        /// <param name="userName">The user name related to this <see cref="UserPrincipalNotFoundException"/>.</param>
        /// <param name="domain">The AD domain in which the user could not be found.</param>
        public UserPrincipalNotFoundException(string userName, string domain)
            : base(FormattableString.Invariant($"Cannot find user {userName} in {domain} domain"))
        {
        }

        /// <inheritdoc />
        public UserPrincipalNotFoundException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <inheritdoc />
        protected UserPrincipalNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
