/*
 * Tests PasswordGenerator: random passwords for length bounds, character positions and
 * case-insensitive uniqueness, and key-derived passwords for stability, trimming and prefix rules.
 * The AES class is found by reflection as the one assembly class whose name ends in
 * "Cryptography". It is built with a key, null and the shared Iv, and its output is checked
 * against the platform Aes in CBC mode.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TorlaToCommon.Tests
{
    public class PasswordTests
    {
        /// <summary>
        /// Thirty-two bytes make an AES-256 key; Iv is sixteen bytes, one AES block.
        /// </summary>
        static readonly byte[] Key = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
        static readonly byte[] Iv = Encoding.ASCII.GetBytes("fedcba9876543210");

        // The AES class of 017 (…Cryptography.cs), created as PasswordGenerator creates it.
        static dynamic NewAes(byte[] key) => Activator.CreateInstance(
            typeof(PasswordGenerator).Assembly.GetTypes().Single(t => t.IsClass && t.Name.EndsWith("Cryptography")), key, null, Iv);

        [Fact]
        public void GeneratePassword_FollowsRules()
        {
            var password = PasswordGenerator.GeneratePassword(12);
            Assert.Equal(12, password.Length);
            Assert.True(char.IsUpper(password[0]));
            Assert.True(char.IsLower(password[1]));
            Assert.True(char.IsDigit(password[^1]));
            // The trailing digit is dropped and case folded, so one letter used in both cases
            // counts as a repeat.
            var body = password.Substring(0, password.Length - 1).ToUpperInvariant();
            Assert.Equal(body.Length, body.Distinct().Count());
        }

        [Fact]
        public void GeneratePassword_ReachesLastCharacterOfEachSet()
        {
            // Two thousand samples make it very likely that a pick unable to reach the last
            // element of a set would show up as no 'Z' or no '9'.
            var passwords = Enumerable.Range(0, 2000).Select(_ => PasswordGenerator.GeneratePassword(4)).ToList();
            Assert.Contains(passwords, p => p[0] == 'Z');
            Assert.Contains(passwords, p => p[^1] == '9');
        }

        [Fact]
        public void GeneratePassword_RaisesShortLengthToFour()
        {
            Assert.Equal(4, PasswordGenerator.GeneratePassword(1).Length);
        }

        [Fact]
        public void GeneratePassword_LowersLongLengthToDistinctCharacters()
        {
            // The ten-second wait makes a generator that cannot fill forty distinct characters
            // fail instead of hang.
            var password = Task.Run(() => PasswordGenerator.GeneratePassword(40));
            Assert.True(password.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(35, password.Result.Length);
        }

        [Fact]
        public void Aes_EncryptsUnicodeTextWithCbcAndDecryptsIt()
        {
            var aes = NewAes(Key);
            string encrypted = aes.Encrypt("p@ss wörd");
            using var reference = Aes.Create();
            reference.Key = Key;
            // EncryptCbc pads with PKCS7 by default over UTF-16 bytes, so equality pins both
            // encoding and padding.
            Assert.Equal(Convert.ToBase64String(reference.EncryptCbc(Encoding.Unicode.GetBytes("p@ss wörd"), Iv)), encrypted);
            Assert.Equal("p@ss wörd", (string)aes.Decrypt(encrypted));
            Assert.Equal(string.Empty, (string)aes.Decrypt(string.Empty));
        }

        [Fact]
        public void Aes_RefusesKeyOfWrongLength()
        {
            // Activator wraps constructor exceptions in TargetInvocationException; ten bytes is
            // none of 16, 24 or 32.
            var ex = Assert.Throws<System.Reflection.TargetInvocationException>(() => NewAes(new byte[10]));
            Assert.IsType<ArgumentException>(ex.InnerException);
        }

        [Fact]
        public void GenerateUserPassword_IsStableAndTrimmed()
        {
            var password = PasswordGenerator.GenerateUserPassword(Key, "alice");
            Assert.Equal(password, PasswordGenerator.GenerateUserPassword(Key, "alice"));
            Assert.NotEqual(password, PasswordGenerator.GenerateUserPassword(Key, "bob"));
            Assert.StartsWith("R3t", password);
            Assert.DoesNotContain(password, c => "=/+".Contains(c));
            // The length argument yields a prefix of the default-length result.
            Assert.Equal(password.Substring(0, 8), PasswordGenerator.GenerateUserPassword(Key, "alice", 8));
        }

        [Fact]
        public void GenerateProcessControllerPassword_SharesNoTripletWithText()
        {
            const string text = "ControllerName";
            var password = PasswordGenerator.GenerateProcessControllerPassword(Key, text);
            Assert.StartsWith("R3t", password);
            // For "ControllerName", fourteen characters, j runs 0 to 11, covering all twelve
            // three-character windows.
            for (var j = 0; j <= text.Length - 3; j++)
            {
                Assert.DoesNotContain(text.Substring(j, 3).ToLowerInvariant(), password.ToLowerInvariant());
            }

            // Text containing "R3t" forces the "M6q" prefix, since "R3t" would share a triplet
            // with it.
            Assert.StartsWith("M6q", PasswordGenerator.GenerateProcessControllerPassword(Key, "xR3tx"));
            Assert.Throws<ArgumentNullException>(() => PasswordGenerator.GenerateProcessControllerPassword(Key, null));
        }
    }
}
