/*
 * Single exception type for failed token validation, whose Type property classifies the failure
 * from the wrapped inner exception.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.Runtime.Serialization;

namespace JALMERIX.OpenIDConnect.Token
{
    [Serializable]
#pragma warning disable CA1032 // No public exception constructors
    public class ValidateTokenException : Exception
    {
        public ValidateTokenException()
            : base()
        {
        }

        public ValidateTokenException(string message)
            : base(message)
        {
        }
        public ValidateTokenException(string message, Exception inner)
            : base(message, inner)
        {
        }
        /// <summary>
        /// Serialization constructor, marked obsolete as a warning rather than an error.
        /// </summary>
        [Obsolete("SYSLIB0051,This property is obsolete and will be removed in a future version. ", false)]
        protected ValidateTokenException(
        SerializationInfo info,
        StreamingContext context) : base(info, context)
        { }

        /// <summary>
        /// Order matters: SecurityTokenExpiredException derives from
        /// SecurityTokenValidationException, so expired tokens must be checked first. With no inner
        /// exception the result is Token.
        /// </summary>
        public ValidateTokenExceptionType Type
        {
            get
            {
                if (InnerException is SecurityTokenExpiredException)
                    return ValidateTokenExceptionType.TokenExpired;
                else if (InnerException is SecurityTokenValidationException)
                    return ValidateTokenExceptionType.TokenValidation;
                else if (InnerException is ArgumentException)
                    return ValidateTokenExceptionType.Argument;
                else
                    return ValidateTokenExceptionType.Token;
            }
        }
    }
#pragma warning restore CA1032 // No public exception constructors

    public enum ValidateTokenExceptionType
    {
        /// <summary>
        /// Fallback for any other or missing inner exception, including the validator's own errors,
        /// which have none.
        /// </summary>
        Token,
        Argument,
        TokenExpired,
        TokenValidation
    }
}
