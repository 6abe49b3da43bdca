namespace TorlaToCommon
{
    /// <summary>
    /// Defines an interface to access Active Directory.
    /// </summary>
    public interface IActiveDirectoryAdapter
    {
        /// <summary>
        /// Checks if a user exists in Active Directory.
        /// </summary>
        /// <param name="principalName">The Primary Account Name (<c>UserPrincipalName</c>).</param>
        /// <param name="domain">The Domain.</param>
        /// <param name="userName">The User Name.</param>
        /// <param name="password">The Password.</param>
        /// <returns>True if the user exists in Active Directory. False otherwise.</returns>
        bool UserExists(string principalName, string domain, string userName = null, string password = null);

        /// <summary>
        /// Creates a new user in Active Directory.
        /// </summary>
        /// <param name="principalName">The Primary Account Name (<c>UserPrincipalName</c>).</param>
        /// <param name="principalPassword">The password of the new user.</param>
        /// <param name="ouLdapPath">The LDAP path of the organizational unit.</param>
        /// <param name="domain">The Domain.</param>
        /// <param name="userName">The User Name.</param>
        /// <param name="password">The Password.</param>
        void CreateUser(string principalName, string principalPassword, string ouLdapPath, string domain, string userName = null, string password = null);

        /// <summary>
        /// Deletes a user in Active Directory.
        /// </summary>
        /// <param name="principalName">The Primary Account Name (<c>UserPrincipalName</c>).</param>
        /// <param name="domain">The Domain.</param>
        /// <param name="userName">The User Name.</param>
        /// <param name="password">The Password.</param>
        void DeleteUser(string principalName, string domain, string userName = null, string password = null);

        /// <summary>
        /// Updates a user password in Active Directory.
        /// </summary>
        /// <param name="principalName">The Primary Account Name (<c>UserPrincipalName</c>).</param>
        /// <param name="principalPassword">The New Password of the user.</param>
        /// <param name="domain">The Domain.</param>
        /// <param name="userName">The User Name.</param>
        /// <param name="password">The Account Password.</param>
        void UpdateUserPassword(string principalName, string principalPassword, string domain, string userName = null, string password = null);

        /// <summary>
        /// Validates a user's Password based on where a user exists in Active Directory.
        /// </summary>
        /// <param name="principalName">The Primary Account Name (<c>UserPrincipalName</c>).</param>
        /// <param name="principalPassword">The Password of the user.</param>
        /// <param name="domain">The Domain.</param>
        /// <param name="userName">The User Name.</param>
        /// <param name="password">The Account Password.</param>
        /// <returns>True if the password is valid, False otherwise.</returns>
        bool ValidateUserPassword(string principalName, string principalPassword, string domain, string userName = null, string password = null);

        /// <summary>
        /// Determines whether a (AD application) user is a member of an AD group.
        /// </summary>
        /// <param name="principalName">The Primary Account Name (UserPrincipalName).</param>
        /// <param name="groupName">The Active Directory group name.</param>
        /// <param name="domain">The Domain.</param>
        /// <param name="userName">The User Name.</param>
        /// <param name="password">The Account Password.</param>
        /// <returns>True if the user is a member of the specified group; false otherwise.</returns>
        bool UserIsInGroup(string principalName, string groupName, string domain, string userName = null, string password = null);

        /// <summary>
        /// Adds a (AD application) user as a member of an AD group.
        /// </summary>
        /// <param name="principalName">The Primary Account Name (UserPrincipalName).</param>
        /// <param name="groupName">The Active Directory group name.</param>
        /// <param name="domain">The Domain.</param>
        /// <param name="userName">The User Name.</param>
        /// <param name="password">The Account Password.</param>
        void AddUserToGroup(string principalName, string groupName, string domain, string userName = null, string password = null);
    }
}
