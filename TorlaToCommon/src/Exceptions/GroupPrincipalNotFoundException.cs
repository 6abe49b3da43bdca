using System;
using System.Runtime.Serialization;

namespace TorlaToCommon.Exceptions
{
    /// <summary>
    /// Exception to be thrown when a group principal is not found in Active Directory.
    /// </summary>
    [Serializable]
    public class GroupPrincipalNotFoundException : ActiveDirectoryAdapterOperationException
    {
        /// <inheritdoc />
        public GroupPrincipalNotFoundException()
            : this("Cannot find group in domain.")
        {
        }

        /// <inheritdoc />
        public GroupPrincipalNotFoundException(string message)
            : base(message)
        {
        }

        /// <param name="groupName">The name of the group that could not be found.</param>
        /// <param name="domain">The AD domain in which the group could not be found.</param>
        public GroupPrincipalNotFoundException(string groupName, string domain)
            : base(FormattableString.Invariant($"Cannot find group {groupName} in {domain} domain"))
        {
        }

        /// <inheritdoc />
        public GroupPrincipalNotFoundException(string message, Exception exception)
            : base(message, exception)
        {
        }

        /// <inheritdoc />
        protected GroupPrincipalNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
