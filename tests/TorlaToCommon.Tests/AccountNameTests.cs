/*
 * Tests SamAccountNameFinder with an in-memory adapter that answers only UserExists, recording
 * each name asked about and reporting names in Taken as existing. The finder tries the cleaned
 * base name first, then appends 1, 2, 3 and so on until a name is free. It shortens the base so
 * the result stays within twenty characters, and it throws SamAccountNameException when x and x1
 * to x1000 are all taken. The last test checks how ADInstanceFlags packs an application type and a
 * specific-host flag into an integer.
 */
using System;
using System.Collections.Generic;
using TorlaToCommon.Exceptions;
using Xunit;

namespace TorlaToCommon.Tests
{
    public class AccountNameTests
    {
        sealed class FakeAdapter : IActiveDirectoryAdapter
        {
            /// <summary>
            /// Compared case-insensitively, so a taken "John" also blocks "john".
            /// </summary>
            public readonly HashSet<string> Taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> Tried = new List<string>();

            public bool UserExists(string principalName, string domain, string userName = null, string password = null)
            {
                Tried.Add(principalName);
                return Taken.Contains(principalName);
            }

            /// <summary>
            /// These members throw, so a call to any of them from the finder fails the test.
            /// </summary>
            public void CreateUser(string principalName, string principalPassword, string ouLdapPath, string domain, string userName = null, string password = null) => throw new NotSupportedException();
            public void DeleteUser(string principalName, string domain, string userName = null, string password = null) => throw new NotSupportedException();
            public void UpdateUserPassword(string principalName, string principalPassword, string domain, string userName = null, string password = null) => throw new NotSupportedException();
            public bool ValidateUserPassword(string principalName, string principalPassword, string domain, string userName = null, string password = null) => throw new NotSupportedException();
            public bool UserIsInGroup(string principalName, string groupName, string domain, string userName = null, string password = null) => throw new NotSupportedException();
            public void AddUserToGroup(string principalName, string groupName, string domain, string userName = null, string password = null) => throw new NotSupportedException();
        }

        [Fact]
        public void FreeName_IsTakenAsIs()
        {
            Assert.Equal("john", new SamAccountNameFinder(new FakeAdapter()).FindSamAccountName("john", "corp", null, null));
        }

        [Fact]
        public void TakenNames_AreNumberedFromTheBaseName()
        {
            // Tried shows the order: the plain name first, then numbers counting up from 1 with no
            // gaps.
            var adapter = new FakeAdapter { Taken = { "john", "john1", "john2" } };
            Assert.Equal("john3", new SamAccountNameFinder(adapter).FindSamAccountName("john", "corp", null, null));
            Assert.Equal(new[] { "john", "john1", "john2", "john3" }, adapter.Tried);
        }

        [Fact]
        public void Name_IsCleanedAndKeptWithinTwentyCharacters()
        {
            var adapter = new FakeAdapter { Taken = { "abcdefghijklmnopqrst" } };
            var finder = new SamAccountNameFinder(adapter);
            // The 23-character input is cut to its first 20 characters, which are taken. For the
            // suffix 1 the base drops to 19 characters, so the result is still 20 long.
            Assert.Equal("abcdefghijklmnopqrs1", finder.FindSamAccountName("abcdefghijklmnopqrstuvw", "corp", null, null));
            // The @ and / become underscores and the trailing dots are dropped, giving a_b_c.
            Assert.Equal("a_b_c", finder.FindSamAccountName("a@b/c..", "corp", null, null));
        }

        [Fact]
        public void NoFreeName_Throws()
        {
            var adapter = new FakeAdapter();
            adapter.Taken.Add("x");
            // Takes x and every name from x1 to x1000, so no candidate the finder tries is free.
            for (var i = 1; i <= 1000; i++) adapter.Taken.Add("x" + i);
            Assert.Throws<SamAccountNameException>(() => new SamAccountNameFinder(adapter).FindSamAccountName("x", "corp", null, null));
            // A null base name gives ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new SamAccountNameFinder(adapter).FindSamAccountName(null, "corp", null, null));
        }

        [Fact]
        public void InstanceFlags_CarryTypeAndSpecificHost()
        {
            var flags = new ADInstanceFlags(ADApplicationType.RDP2008, true);
            // RDP2008 with a specific host packs to 6, and unpacking 6 gives back both the type
            // and the flag.
            Assert.Equal(6, flags.ToInt32());
            Assert.True(ADInstanceFlags.FromInt32(6).IsSpecificHost);
            Assert.Equal(ADApplicationType.RDP2008, ADInstanceFlags.FromInt32(6).ADApplicationType);
            // The explicit cast from int reads the same parts as FromInt32: 1 gives no specific
            // host and the type RDPAny.
            Assert.False(((ADInstanceFlags)1).IsSpecificHost);
            Assert.Equal(ADApplicationType.RDPAny, ((ADInstanceFlags)1).ADApplicationType);
        }
    }
}
