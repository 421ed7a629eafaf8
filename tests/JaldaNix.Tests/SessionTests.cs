/*
 * Covers sign-in with a user's code, reading claims from the session token, the two captcha login
 * flows, e-mail captcha checks, and discovery of a service from its URL. Sign-in uses the code
 * StandIn.CodeOf gives for that user. The captcha flows run only on a client already signed in
 * through StandIn.SignIn, and each step depends on the one before.
 */
using System.Threading.Tasks;
using JaldaNix;
using Xunit;

namespace JaldaNix.Tests
{
    public class SessionTests
    {
        [Fact]
        public async Task SignInKeepsTheSessionOfTheUserWithThatCode()
        {
            string alice = StandIn.NewUser("alice");
            var client = new JWT("app-1", StandIn.Service.Url);
            client.SetALEMode("Quick");

            // A code that does not belong to the user is refused with -6 rather than an exception.
            // The right code with ':qr' appended yields a JWT, whose 'eyJ' start is the base64url
            // form of an opening JSON header.
            Assert.Equal("-6", await client.FetchJWTToken("wrong-code", alice, "password"));
            string token = await client.FetchJWTToken(StandIn.CodeOf(alice) + ":qr", alice, "password");
            Assert.StartsWith("eyJ", token);
            // The KGT stored in the token matches the service's.
            Assert.Equal(StandIn.Service.Kgt, client.GetKGTFromJWT(token));
            Assert.Equal(alice, client.FetchLoggedInUser());
        }

        [Fact]
        public async Task SessionClaimsAreRead()
        {
            string alice = StandIn.NewUser("alice");
            JWT client = await StandIn.SignIn(alice);

            Assert.Equal(alice, client.FetchLoggedInUser());
            Assert.Equal("DEFAULT", client.FetchClientScope());
            Assert.Equal(StandIn.Service.Url + "/gpt", client.FetchGPTURL());
            Assert.Equal("support@standin.example", client.FetchAPPCONTACT());
            Assert.Equal("app-1", client.FetchAppName());
            Assert.StartsWith("res-", client.FetchResourceIdentity());
            // IsJWTSecure returns text, not a bool. A client that never signed in has no logged-in
            // user and returns an empty string.
            Assert.Equal("false", client.IsJWTSecure());
            Assert.Equal("", new JWT("app-1", StandIn.Service.Url).FetchLoggedInUser());
        }

        [Fact]
        public async Task CaptchaLoginWithTheCaptchaOfTheASKClient()
        {
            string alice = StandIn.NewUser("alice");
            JWT client = await StandIn.SignIn(alice);
            Assert.Equal("Ok", await client.InitiateZaldaDorSessionLogin(alice, "password"));

            // FetchNewCaptcha returns two answers joined by '|': the second solves this ASK-client
            // flow, and the first solves the token-server flow. Offline verification accepts any
            // answer.
            Assert.StartsWith("Error:", client.VerifyLoginOnline("WRONG1"));
            Assert.Equal("Ok", client.VerifyLoginOnline(client.FetchNewCaptcha().Split('|')[1]));
            Assert.Equal("Ok", client.VerifyLoginOffline("any"));
            // Without a signed-in session, starting the captcha login returns -4.
            Assert.Equal("-4", await new JWT("app-1", StandIn.Service.Url).InitiateZaldaDorSessionLogin(alice, "password"));
        }

        [Fact]
        public async Task CaptchaLoginWithTheCaptchaOfTheTokenServer()
        {
            string bob = StandIn.NewUser("bob");
            JWT client = await StandIn.SignIn(bob);
            Assert.Equal("Solve Captcha", await client.VerifySessionCredentials());
            Assert.StartsWith("Error: Login Failed.", await client.VerifyLoginOnline2("WRONG1"));
            Assert.Equal("Ok", await client.InitiateZaldaDorSessionLogin2(bob, "password"));
            // VerifySession without an answer fails until the captcha is solved. After LockSession
            // it returns Ok without one, and after LogoutSession no captcha is left.
            Assert.StartsWith("Error: Login Failed.", await client.VerifySession());
            Assert.Equal("Ok", await client.VerifySession(client.FetchNewCaptcha().Split('|')[0]));

            Assert.True(client.LockSession());
            Assert.Equal("Ok", await client.VerifySession());
            Assert.True(client.LogoutSession());
            Assert.Equal("", client.FetchNewCaptcha());
        }

        [Fact]
        public void CaptchaForEmailIsVerifiedAgainstItsSignature()
        {
            var sender = TokenTests.Resource("mail.example");
            var receiver = TokenTests.Resource("beta.example");
            // The signature is the SHA-512 hex of the receiver name, the e-mail in lower case, the
            // inner value, the answer and the second field, concatenated. It travels with those
            // values, encrypted under 'mail-key' from mail.example to beta.example.
            string signature = JWT.Get512Hash("beta.example" + "carol@example.com" + "inner" + "ANSWER" + "1700000000");
            string code = sender.HEClient.EncryptMessageUsingSharedKey("beta.example", "inner|1700000000|" + signature, "mail-key");

            // The mixed-case e-mail still verifies, so case does not matter. A different answer or
            // a different key fails.
            Assert.True(receiver.VerifyCaptchaForEmail("Carol@Example.com", "ANSWER", "mail-key", code));
            Assert.False(receiver.VerifyCaptchaForEmail("carol@example.com", "OTHER", "mail-key", code));
            Assert.False(receiver.VerifyCaptchaForEmail("carol@example.com", "ANSWER", "another key", code));
        }

        [Fact]
        public async Task DiscoveryAnswersWhatTheServerPublishes()
        {
            var client = new JWT("app-1", StandIn.Service.Url);

            // A service URL with or without a path gets the same answers. Text that is not a URL
            // gives an empty string.
            Assert.Equal(StandIn.Service.TokenServerName, await client.Whois(StandIn.Service.Url + "/home"));
            Assert.Equal(StandIn.Service.Url, await client.Whocontrols(StandIn.Service.Url + "/home"));
            Assert.Equal(StandIn.Service.ClientCode, await client.FetchExternalClientcode(StandIn.Service.Url + "/home"));
            Assert.Equal(StandIn.Service.TokenServerName, await client.Whois(StandIn.Service.Url));
            Assert.Equal(StandIn.Service.ClientCode, await client.FetchExternalClientcode(StandIn.Service.Url + "/"));
            Assert.Equal("", await client.FetchExternalClientcode("not a url"));
        }
    }
}
