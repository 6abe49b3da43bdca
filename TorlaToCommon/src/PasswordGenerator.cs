using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorlaToCommon
{
    /// <summary>
    /// Generates passwords following several rules.
    /// </summary>
    public static class PasswordGenerator
    {
        /// <summary>
        /// This field is populated per thread.
        /// </summary>
        [ThreadStatic] private static RandomNumberGenerator random;

        /// <summary>
        /// Generates a password.
        /// </summary>
        /// <param name="length">
        /// The maximum length of the password to generate.
        /// </param>
        /// <returns>
        /// A <see cref="string"/> representing the generated password.
        /// </returns>
        public static string GeneratePassword(byte length)
        {
            if (length < 4)
            {
                length = 4;
            }

            var password = string.Empty;

            random = random ?? RandomNumberGenerator.Create();

            var lowerCaseChars = new[] { 'a', 'b', 'c', 'd', 'e', 'f', 'g', 'h', 'i', 'j', 'k', 'm', 'n', 'p', 'q', 'r', 's', 't', 'u', 'v', 'w', 'x', 'y', 'z' };
            var upperCaseChars = new[] { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z' };
            var numericChars = new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
            var allValidChars = lowerCaseChars.Concat(upperCaseChars).Concat(numericChars).ToArray();

            // Each character before the closing digit is used once, case aside, so no more can be asked for.
            var distinctChars = allValidChars.Select(char.ToUpperInvariant).Distinct().Count();
            if (length > distinctChars)
            {
                length = (byte)distinctChars;
            }

            password += upperCaseChars[NextRandom(0, upperCaseChars.Length - 1)];

            var letter = lowerCaseChars[NextRandom(0, lowerCaseChars.Length - 1)];
            while (password[0] - letter.ToString(CultureInfo.InvariantCulture).ToUpperInvariant()[0] == 0)
            {
                letter = lowerCaseChars[NextRandom(0, lowerCaseChars.Length - 1)];
            }

            password += letter;

            while (password.Length <= length - 2)
            {
                letter = allValidChars[NextRandom(0, allValidChars.Length - 1)];

                if (!password.ToUpperInvariant().Contains(letter.ToString(CultureInfo.InvariantCulture).ToUpperInvariant()))
                {
                    if (password[password.Length - 1].ToString(CultureInfo.InvariantCulture).ToUpperInvariant()[0] - letter.ToString(CultureInfo.InvariantCulture).ToUpperInvariant()[0] != 1)
                    {
                        password += letter;
                    }
                }
            }

            password += numericChars[NextRandom(0, numericChars.Length - 1)];

            return password;
        }

        /// <summary>
        /// Returns a cryptographically random integer that is at least <paramref name="minValue"/>
        /// and at most <paramref name="maxValue"/>.
        /// </summary>
        private static int NextRandom(int minValue, int maxValue)
        {
            random = random ?? RandomNumberGenerator.Create();

            var range = (uint)(maxValue - minValue + 1);
            if (range == 0)
            {
                return minValue;
            }

            var limit = uint.MaxValue - uint.MaxValue % range;
            var bytes = new byte[4];
            uint value;
            do
            {
                random.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            }
            while (value >= limit);

            return (int)(minValue + value % range);
        }

        /// <summary>
        /// Generates a new password that can be used as a password in CargoWise for an Active Directory user
        /// or an Internal user account.
        /// </summary>
        /// <param name="encryptionKey">The program <see cref="CargoWiseCryptography"/> encryption used to scramble the encrypted result.</param>
        /// <param name="strKey">Any string argument used to provide a password.</param>
        /// <param name="length">The maximum length of newly generated password. If password is shorter, then the actual length will be used.</param>
        /// <returns>New CargoWise password.</returns>
        public static string GenerateUserPassword(byte[] encryptionKey, string strKey, int length)
        {
            var newKey = GenerateUserPassword(encryptionKey, strKey);
            return newKey.Substring(0, newKey.Length > length ? length : newKey.Length);
        }

        /// <summary>
        /// Generates new password that can be used as a password in CargoWise for an Active Directory user
        /// or an Internal user account.
        /// </summary>
        /// <param name="encryptionKey">The program <see cref="CargoWiseCryptography"/> encryption used to scramble the encrypted result.</param>
        /// <param name="strKey">Any string argument used to provide a password.</param>
        /// <returns>New CargoWise password.</returns>
        public static string GenerateUserPassword(byte[] encryptionKey, string strKey)
        {
            var tmp = "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".ToLowerInvariant().Replace("-", string.Empty).Substring(5, 16);
            return "R3t" + new CargoWiseCryptography(encryptionKey, cargoWiseIv: Encoding.ASCII.GetBytes(tmp)).Encrypt(strKey)
                .Substring(6).Replace("=", string.Empty)
                .Replace("/", string.Empty)
                .Replace("+", string.Empty)
                .Replace("-", string.Empty)
                .Replace(".", string.Empty)
                .Replace(",", string.Empty)
                .Replace("\\", string.Empty)
                .Replace("?", string.Empty);
        }

        /// <summary>
        /// Generates new password that can be used as a password in CargoWise for an Active Directory user
        /// or an Internal user account.
        /// </summary>
        /// <param name="encryptionKey">The program <see cref="CargoWiseCryptography"/> encryption used to scramble the encrypted result.</param>
        /// <param name="text">Any string argument used to provide a password.</param>
        /// <returns>New CargoWise password.</returns>
        public static string GenerateProcessControllerPassword(byte[] encryptionKey, string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            var current = text;
            var prefix = "R3t";
            if (text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                prefix = "M6q";

                if (text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    prefix = "U7y";
                }
            }

            var length = text.Length;

            for (var i = 0; i < 100; i++)
            {
                var tmp = "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".ToLowerInvariant().Replace("-", string.Empty).Substring(5, 16);
                var result = new CargoWiseCryptography(encryptionKey, cargoWiseIv: Encoding.ASCII.GetBytes(tmp)).Encrypt("Q4w" + current);
                result = prefix
                         + result.Replace("=", string.Empty)
                             .Replace("/", string.Empty)
                             .Replace("+", string.Empty)
                             .Replace("-", string.Empty)
                             .Replace(".", string.Empty)
                             .Replace(",", string.Empty)
                             .Replace("\\", string.Empty)
                             .Replace("?", string.Empty);

                var theLowercase = result.ToLowerInvariant();
                var isABuildKey = true;

                for (var j = 0; j <= length - 3; j++)
                {
                    if (theLowercase.Contains(text.Substring(j, 3).ToLowerInvariant()))
                    {
                        isABuildKey = false;
                        break;
                    }
                }

                if (isABuildKey)
                {
                    return result;
                }

                current = result.Substring(3, length);
            }

            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Error when generating process controller password for '{0}'", text));
        }
    }
}
