/*
 * Wraps Active Directory user and group management over a fresh, disposed PrincipalContext per
 * call, built from the given domain and service credentials. CreateUser is the longest path: it
 * derives the account name from the principal name, asks the finder for a free SAM account name,
 * creates the entry under the given OU over LDAP, sets its password, then polls until the new user
 * can be found before setting account flags. The other methods look users up by user principal
 * name and groups by SAM account name, and throw the adapter's own exceptions when either is
 * missing.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading.Tasks;
using TorlaToCommon.Exceptions;

// ReSharper disable InconsistentNaming
namespace TorlaToCommon
{
    public class ActiveDirectoryAdapter : IActiveDirectoryAdapter
    {
        private readonly ISamAccountNameFinder samAccountNameFinder;

        /// <summary>
        /// The finder gets this adapter so that its uniqueness checks call back into UserExists
        /// with the same domain and credentials.
        /// </summary>
        public ActiveDirectoryAdapter()
        {
            samAccountNameFinder = new SamAccountNameFinder(this);
        }

        /// <summary>
        /// Polls until the user is found, for up to one minute in total: attempts = ceil(60000 /
        /// 250) = 240 lookups, each followed by a 250 ms blocking wait, before it throws.
        /// </summary>
        private static UserPrincipal RepeatedlyAccessUserPrincipal(string principalName, PrincipalContext pc)
        {
            var maximumWaitDuration = TimeSpan.FromMinutes(1);
            var sleepDuration = TimeSpan.FromMilliseconds(250);
            var attempts = Convert.ToInt32(Math.Ceiling(maximumWaitDuration.TotalMilliseconds/sleepDuration.TotalMilliseconds));

            for (var attempt = 0; attempt < attempts; attempt++)
            {
                var user = UserPrincipal.FindByIdentity(pc, IdentityType.UserPrincipalName, principalName);
                if (user != null)
                {
                    return user;
                }

                Task.Delay(sleepDuration).GetAwaiter().GetResult();
            }
            throw new InaccessibleUserPrincipalNameException(principalName);
        }



        /// <summary>
        /// Returns true when any user principal name match is found; the found principal is
        /// disposed before returning.
        /// </summary>
        public bool UserExists(string principalName, string domain, string userName, string password)
        {
            using (var pc = new PrincipalContext(ContextType.Domain, domain, userName, password))
            {
                using var user = UserPrincipal.FindByIdentity(pc, IdentityType.UserPrincipalName, principalName);
                return user != null;
            }
        }

        public void CreateUser(string principalName, string principalPassword, string ouLdapPath, string domain, string userName, string password)
        {
            // A null principalName passes this test, because null < 0 is false, and is caught by
            // the null check below instead; for example "user1@domain" gives the account name
            // "user1".
            if (principalName?.IndexOf('@') < 0)
            {
                throw new ArgumentException("The principal name has no '@'.", nameof(principalName));
            }

            var accountName = principalName?.Remove(principalName.IndexOf('@'));
            if (accountName == null)
            {
                throw new ArgumentNullException(nameof(principalName));
            }
            using (var pc = new PrincipalContext(ContextType.Domain, domain, userName, password))
            {
                using (var ouAd = new DirectoryEntry("LDAP://" + ouLdapPath, userName, password))
                {
                    using (var newUser = ouAd.Children.Add("CN=" + accountName, "user"))
                    {
                        // The SAM name can differ from the CN, because the finder replaces illegal
                        // characters, cuts it to 20 characters and appends a number when a name is
                        // taken.
                        newUser.Properties["sAMAccountName"].Value = samAccountNameFinder.FindSamAccountName(accountName, domain, userName, password);
                        newUser.Properties["displayName"].Value = accountName;
                        newUser.Properties["UserPrincipalName"].Value = principalName;
                        // A commit failing with the extended error code matched below is turned
                        // into UserAlreadyExistsException; any other directory failure propagates
                        // unchanged.
                        try
                        {
                            newUser.CommitChanges();
                        }
                        catch (DirectoryServicesCOMException ex) when (ex.ExtendedError == 1316)
                        {
                            throw new UserAlreadyExistsException(principalName, domain, ex);
                        }

                        // The entry has already been committed once, so it exists in the directory
                        // before the password is set and the entry is committed again.
                        newUser.Invoke("SetPassword", new object[] { principalPassword });
                        newUser.CommitChanges();

                        // The new user is fetched through the principal API with retries, since it
                        // may not be found straight after the commits; the account flags are then
                        // set and saved.
                        using var theUser = RepeatedlyAccessUserPrincipal(principalName, pc);
                        theUser.GivenName = accountName;
                        theUser.Enabled = true;
                        theUser.PasswordNeverExpires = true;
                        theUser.UserCannotChangePassword = true;
                        theUser.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Deleting a user that cannot be found does nothing and raises no error.
        /// </summary>
        public void DeleteUser(string principalName, string domain, string userName, string password)
        {
            using (var pc = new PrincipalContext(ContextType.Domain, domain, userName, password))
            {
                using var user = UserPrincipal.FindByIdentity(pc, IdentityType.UserPrincipalName, principalName);
                user?.Delete();
            }
        }

        /// <summary>
        /// Unlike DeleteUser, a missing user is reported with UserPrincipalNotFoundException.
        /// </summary>
        public void UpdateUserPassword(string principalName, string principalPassword, string domain, string userName, string password)
        {
            using (var pc = new PrincipalContext(ContextType.Domain, domain, userName, password))
            {
                using var user = UserPrincipal.FindByIdentity(pc, IdentityType.UserPrincipalName, principalName);
                if (user == null)
                {
                    throw new UserPrincipalNotFoundException(principalName, domain);
                }

                user.SetPassword(principalPassword);
                user.Save();
            }
        }

        /// <summary>
        /// The service credentials only open the context; the check itself is made with
        /// principalName and principalPassword.
        /// </summary>
        public bool ValidateUserPassword(string principalName, string principalPassword, string domain, string userName, string password)
        {
            using (var principalContext = new PrincipalContext(ContextType.Domain, domain, userName, password))
            {
                return principalContext.ValidateCredentials(principalName, principalPassword);
            }
        }

        /// <summary>
        /// The user is looked up by user principal name but the group by SAM account name; both
        /// must exist or a not-found exception is thrown before membership changes.
        /// </summary>
        public void AddUserToGroup(string principalName, string groupName, string domain, string userName = null, string password = null)
        {
            using (var prcontext = new PrincipalContext(ContextType.Domain, domain, userName, password))
            {
                using var user = UserPrincipal.FindByIdentity(prcontext, IdentityType.UserPrincipalName, principalName);
                if (user == null)
                {
                    throw new UserPrincipalNotFoundException(principalName, domain);
                }

                using (var group = GroupPrincipal.FindByIdentity(prcontext, IdentityType.SamAccountName, groupName))
                {
                    if (group == null)
                    {
                        throw new GroupPrincipalNotFoundException(groupName, domain);
                    }

                    group.Members.Add(user);
                    group.Save();
                }
            }
        }

        /// <summary>
        /// Read-only counterpart of AddUserToGroup, with the same lookups and the same exceptions
        /// for a missing user or group.
        /// </summary>
        public bool UserIsInGroup(string principalName, string groupName, string domain, string userName = null, string password = null)
        {

            using (var prcontext = new PrincipalContext(ContextType.Domain, domain, userName, password))
            {
                using var user = UserPrincipal.FindByIdentity(prcontext, IdentityType.UserPrincipalName, principalName);
                if (user == null)
                {
                    throw new UserPrincipalNotFoundException(principalName, domain);
                }

                using (var group = GroupPrincipal.FindByIdentity(prcontext, IdentityType.SamAccountName, groupName))
                {
                    if (group == null)
                    {
                        throw new GroupPrincipalNotFoundException(groupName, domain);
                    }

                    return group.Members.Contains(user);
                }
            }
        }
    }
}
