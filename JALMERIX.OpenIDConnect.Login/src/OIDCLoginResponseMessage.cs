/*
 * Outcome of a login attempt, built only through two factories. CreateSuccessResponse carries the
 * identity and access tokens with the access token's expiry and leaves Error as None.
 * CreateFailedResponse carries an error kind, an error string and a description, with both tokens
 * empty.
 */
using System;

namespace JALMERIX.OpenIDConnect.Login
{
    public class OIDCLoginResponseMessage
    {
        public enum ErrorType
        {
            None,
            Timeout,
            LoginFailed,
            OperationCanceled,
            Exception
        }

        /// <summary>
        /// Private so that results come only from the factories; the defaults give a success with
        /// no error text.
        /// </summary>
        private OIDCLoginResponseMessage(string idToken, string accessToken, DateTimeOffset accessTokenExpiration, ErrorType error = ErrorType.None, string errorString = "", string errorDescription = "")
        {
            IdentityToken = idToken;
            AccessToken = accessToken;
            Error = error;
            ErrorString = errorString;
            ErrorDescription = errorDescription;
            AccessTokenExpiration = accessTokenExpiration;
        }

        // Add default constructor for serialization
        private OIDCLoginResponseMessage() { }

        public string IdentityToken { get; set; }

        public string AccessToken { get; set; }

        public ErrorType Error { get; set; }

        public string ErrorString { get; set; }

        public string ErrorDescription { get; set; }

        public DateTimeOffset AccessTokenExpiration { get; set; }

        public static OIDCLoginResponseMessage CreateSuccessResponse(string idToken, string accessToken, DateTimeOffset accessTokenExpiration)
        {
            return new OIDCLoginResponseMessage(idToken, accessToken, accessTokenExpiration);
        }

        public static OIDCLoginResponseMessage CreateFailedResponse(ErrorType error, string errorString, string errorDescription)
        {
            // A failure has empty tokens and DateTimeOffset.MinValue as its expiry, so callers
            // should check Error before reading the tokens.
            return new OIDCLoginResponseMessage(string.Empty, string.Empty, DateTimeOffset.MinValue, error, errorString, errorDescription);
        }
    }
}
