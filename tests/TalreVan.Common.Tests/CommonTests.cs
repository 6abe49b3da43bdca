/*
 * Checks shared helpers: how GetUserFriendlyErrorMessage extracts text from various exceptions,
 * and which security faults count as well known. It also checks how RDP file lines become typed
 * properties, and how user and computer names on a domain are parsed and printed. Web failures
 * come from a real request to a LoopbackServer answering 400 with a chosen body, so the
 * WebException carries a response to read.
 */
using System;
using System.Net;
using System.ServiceModel.Security;
using System.Threading.Tasks;
using Xunit;

namespace TalreVan.Common.Tests
{
    public class CommonTests
    {
#pragma warning disable SYSLIB0014 // WebRequest: the caller's WebException carries the response stream
        /// <summary>
        /// Each call starts its own server and disposes it once the exception has been caught.
        /// </summary>
        static async Task<WebException> FailedRequest(string body)
        {
            using var server = new LoopbackServer((req, res) => { res.StatusCode = 400; return Task.FromResult(body); });
            return await Assert.ThrowsAsync<WebException>(() => WebRequest.Create(server.Url).GetResponseAsync());
        }
#pragma warning restore SYSLIB0014

        [Fact]
        public async Task UserFriendlyMessage_ReadsJsonOrTextFromWebResponse()
        {
            // The body is a JSON string holding an escaped backslash. JSON decoding leaves the two
            // characters backslash and n, and the helper's unescaping turns them into a real
            // newline.
            Assert.Equal("Bad line\nnext", (await FailedRequest("\"Bad line\\\\nnext\"")).GetUserFriendlyErrorMessage());
            // A body that is not JSON comes back as is, quotes included. The WebException is also
            // found when it is the inner exception of a wrapping Exception.
            Assert.Equal("plain \"text\"", new Exception("outer", await FailedRequest("plain \"text\"")).GetUserFriendlyErrorMessage());
            var html = await FailedRequest("<html><body>Error</body></html>");
            // An HTML body is not used, and the exception's own message is returned instead.
            Assert.Equal(html.Message, html.GetUserFriendlyErrorMessage());
        }

        [Fact]
        public void UserFriendlyMessage_UnescapesLiterals()
        {
            // The verbatim string holds literal escape sequences: \r\n becomes
            // Environment.NewLine, \t a tab, and \\ a single backslash.
            Assert.Equal("a" + Environment.NewLine + "b\tc\\d", new Exception(@"a\r\nb\tc\\d").GetUserFriendlyErrorMessage());
            // For a WebFaultException<string>, the detail string is the result.
            Assert.Equal("detail", new WebFaultException<string>("detail", HttpStatusCode.BadRequest).GetUserFriendlyErrorMessage());
        }

        [Fact]
        public void KnownSecurityMessages_AreRecognised()
        {
            // Recognition needs a known message carried by a MessageSecurityException or a
            // WebFaultException<string>. An unknown message fails, and so does a known message in
            // a plain Exception.
            Assert.True(WellKnownErrorMessages.IsKnownMessageSecurityException(new MessageSecurityException(WellKnownErrorMessages.InvalidUserNameOrPassword)));
            Assert.True(WellKnownErrorMessages.IsKnownMessageSecurityException(new WebFaultException<string>(WellKnownErrorMessages.AdError, HttpStatusCode.ServiceUnavailable)));
            Assert.False(WellKnownErrorMessages.IsKnownMessageSecurityException(new MessageSecurityException("other")));
            Assert.False(WellKnownErrorMessages.IsKnownMessageSecurityException(new Exception(WellKnownErrorMessages.UserLockedOut)));
        }

        [Fact]
        public void RdpFile_ReadsTypedProperties()
        {
            // Each line is name:type:value, and the value keeps any further colons, as in a:b. A
            // lowercase name still maps to its property, an i:1 value reads as true, and a line
            // without colons yields no value.
            var rdp = new RDPFile("full address:s:host.example:3389\r\nGatewayHostname:s:gw\r\ngatewayaccesstoken:s:a:b\r\ndisableconnectionsharing:i:1\r\nbroken line\r\n");
            Assert.Equal("host.example:3389", rdp.FullAddress);
            Assert.Equal("gw", rdp.GatewayHostname);
            Assert.Equal("a:b", rdp.AccessToken);
            Assert.True(rdp.DisableConnectionSharing);
            Assert.Null(rdp.Username);
            Assert.Null(rdp.GetValue("broken line"));
        }

        /// <summary>
        /// Columns are the input and default domain, then the expected Name, Domain, NetBiosDomain
        /// and ToString. The default fills the domain only for a bare name. A NETBIOS prefix keeps
        /// the default out, and an @ form keeps its own domain.
        /// </summary>
        [Theory]
        [InlineData("bob@corp.local", null, "bob", "corp.local", null, "bob@corp.local")]
        [InlineData(@"CORP\bob", "x.local", "bob", null, "CORP", @"CORP\bob")]
        [InlineData("bob", "corp.local", "bob", "corp.local", null, "bob@corp.local")]
        [InlineData("bob", null, "bob", null, null, "bob")]
        public void UserOnDomain_ParsesEachForm(string input, string defaultDomain, string name, string domain, string netBios, string text)
        {
            var user = UserOnDomain.Parse(input, defaultDomain);
            Assert.Equal(new[] { name, domain, netBios, text }, new[] { user.Name, user.Domain, user.NetBiosDomain, user.ToString() });
        }

        [Fact]
        public void UserOnDomain_UsesDefaultDomainOnlyWhenNoneKnown()
        {
            // The argument to ToString supplies a domain only when the parsed user has none; the
            // NETBIOS form is printed unchanged.
            Assert.Equal("bob@other", UserOnDomain.Parse("bob").ToString("other"));
            Assert.Equal(@"CORP\bob", UserOnDomain.Parse(@"CORP\bob").ToString("other"));
            // Equality compares the parsed parts, so bob@corp equals bare bob parsed with default
            // domain corp.
            Assert.Equal(UserOnDomain.Parse("bob@corp"), UserOnDomain.Parse("bob", "corp"));
        }

        [Fact]
        public void ComputerOnDomain_SplitsAtFirstDot()
        {
            // Splits at the first dot only: pc01 and corp.local. Without a dot, Domain is null,
            // and the result equals one built with an explicit null.
            var computer = ComputerOnDomain.Parse("pc01.corp.local");
            Assert.Equal(("pc01", "corp.local"), (computer.Name, computer.Domain));
            Assert.Equal("pc01.corp.local", computer.ToString());
            Assert.Equal("pc01", ComputerOnDomain.Parse("pc01").ToString());
            Assert.Equal(new ComputerOnDomain("pc01", null), ComputerOnDomain.Parse("pc01"));
        }
    }
}
