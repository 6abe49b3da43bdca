/*
 * Defines the exact user-facing messages for sign-in, password and directory failures and
 * recognises exceptions that carry one of them. WebFailover uses IsKnownMessageSecurityException
 * to stop trying other URLs and rethrow such an error.
 */
using System;
using System.ServiceModel.Security;


namespace TalreVan.Common
{
    public static class WellKnownErrorMessages
    {
        public const string InvalidUserNameOrPassword = "The username or password is incorrect.";

        public const string PasswordChangeRequired = "You are required to change your password.";

        public const string PasswordDoesNotMatchPolicy = "Unable to update the password. Either the old password is wrong or the value provided for the new password does not meet the length, complexity, or history requirements of the domain.";

        public const string UserLockedOut = "Your login is currently locked out due to a previous failed login. Please try again later or see your system administrator if your account remains locked out after an extended period of time.";

        public const string AdError = "The service is currently unavailable, please try again later.";

        public const string InvalidRequestBody = "The request body is invalid.";
        
        /// <summary>
        /// Exact, case-sensitive match against five of the constants; InvalidRequestBody is not
        /// among them, so that message never counts as known.
        /// </summary>
        private static bool Contains(string message)
        {
            return message == InvalidUserNameOrPassword ||
                   message == PasswordChangeRequired ||
                   message == PasswordDoesNotMatchPolicy ||
                   message == UserLockedOut ||
                   message == AdError;
        }

        /// <summary>
        /// A null exception returns false; for a WebFaultException&lt;string&gt; the Detail string
        /// is compared, which WebFailover fills with the trimmed response body.
        /// </summary>
        public static bool IsKnownMessageSecurityException(Exception ex)
        {
            return
                (ex is MessageSecurityException && Contains(ex.GetUserFriendlyErrorMessage())) ||
                (ex is WebFaultException<string> && Contains(((WebFaultException<string>)ex).Detail));
        }
    }
}
